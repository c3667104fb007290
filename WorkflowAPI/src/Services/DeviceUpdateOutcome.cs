using System.Collections.Generic;

namespace WorkflowAPI.Services
{
    /// <summary>
    /// The result of one device's memory bank write, with the banks that the DCS did not write.
    /// </summary>
    public class DeviceUpdateOutcome
    {
        public string deviceId { get; set; }
        public string deviceNfcId { get; set; }
        public string deviceDaliId { get; set; }
        public string status { get; set; }
        public string message { get; set; }
        public string description { get; set; }
        public List<string> failedMemoryBankIds { get; set; }
    }
}

/*
 * Response bodies sharing status, message and description, each with a different payload filled by
 * MessageCode.
 */
using FeaturesConfiguration;
using System.Collections.Generic;

namespace WorkflowAPI.ResponseHandler.Utilities
{
    /// <summary>
    /// deviceIds holds only the two ids per device, from MessageCode.GetDeviceIds.
    /// </summary>
    public class StatusCodeDeviceIds
    {
        public string status { get; set; }
        public string message { get; set; }
        public string description { get; set; }
        public IEnumerable<IDeviceIds> deviceIds { get; set; }

    }
    /// <summary>
    /// details carries the IDevice objects themselves, as passed to GetStatusCodeDetails.
    /// </summary>
    public class  StatusCodeError
     {
        public string status { get; set; }
        public string message { get; set; }
        public string description { get; set; }
        public IEnumerable<IDevice> details { get; set; }

    }

    /// <summary>
    /// Each details entry repeats the same featuresConfiguration alongside one device's ids and
    /// metadata.
    /// </summary>
    public class StatusCodeAllDevicesFeaturesConfig
    {
        public string status { get; set; }
        public string message { get; set; }
        public string description { get; set; }
        public IEnumerable<IDevicesFeaturesConfig> details { get; set; }

    }
    public class StatusCodeAllDevices
    {
        public string status { get; set; }
        public string message { get; set; }
        public string description { get; set; }
        public IEnumerable<IDevices> details { get; set; }

    }
}

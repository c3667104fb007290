using Newtonsoft.Json.Linq;

namespace FeaturesConfiguration
{
    public interface IDeviceIds
    {
        string deviceNfcId { get; set; }
        string deviceDaliId { get; set; }
    }

    /// <summary>
    /// Each interface adds to the one before: first the ids, then the metadata, then, in
    /// IDevicesFeaturesConfig, the features configuration.
    /// </summary>
    public interface IDevices : IDeviceIds
    {
        DeviceMetadata deviceMetadata { get; set; }
    }

    public interface IDevice : IDevices
    {
    }

    public interface IDevicesFeaturesConfig : IDevices
    {
        JToken featuresConfiguration { get; set; }
    }

    public class DeviceIds : IDeviceIds
    {
        public string deviceNfcId { get; set; }
        public string deviceDaliId { get; set; }
    }

    /// <summary>
    /// An entry of the DCS inventory list: the device ids alone.
    /// </summary>
    public class DeviceId : DeviceIds
    {
    }

    public class Devices : DeviceIds, IDevices
    {
        public DeviceMetadata deviceMetadata { get; set; }
    }

    public class Device : Devices, IDevice
    {
        /// <summary>
        /// The id that the DCS paths use: the NFC id, else the DALI id.
        /// </summary>
        public string GetDeviceId()
        {
            // An empty NFC id also counts as missing; when both ids are empty, the DALI value is
            // returned as is, which may be null.
            return string.IsNullOrEmpty(deviceNfcId) ? deviceDaliId : deviceNfcId;
        }
    }

    public class DevicesFeaturesConfig : Devices, IDevicesFeaturesConfig
    {
        public JToken featuresConfiguration { get; set; }
    }

    public class DeviceFeatureConfig : DevicesFeaturesConfig
    {
    }

    /// <summary>
    /// ValidateScannedDevice compares these three fields with the scanned payload.
    /// </summary>
    public class DeviceMetadata
    {
        public string deviceName { get; set; }
        public string device12nc { get; set; }
        public string deviceSwVersion { get; set; }
    }

    public class ReaderPeripheralProperty
    {
        public string peripheralId { get; set; }
        public string peripheralInterface { get; set; }
        public string peripheralType { get; set; }
    }
}

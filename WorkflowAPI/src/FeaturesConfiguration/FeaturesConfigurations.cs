using System;
using System.IO;
using Newtonsoft.Json;

namespace FeaturesConfiguration
{
    /// <summary>
    /// The one stored features configuration, kept as a JSON file beside the program so that it
    /// survives a restart of the service.
    /// </summary>
    public class FeaturesConfigurations
    {
        private static readonly string StorePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FeaturesConfiguration.json");

        // <returns>The stored configuration, or null when none is stored</returns>
        public DevicePayloadToDCSWithToken GetFeaturesConfiguration()
        {
            return File.Exists(StorePath) ? JsonConvert.DeserializeObject<DevicePayloadToDCSWithToken>(File.ReadAllText(StorePath)) : null;
        }

        public bool CreateFeaturesConfiguration(DevicePayloadToDCSWithToken featuresConfiguration)
        {
            try
            {
                File.WriteAllText(StorePath, JsonConvert.SerializeObject(featuresConfiguration));
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public bool DeleteFeaturesConfiguration()
        {
            if (!File.Exists(StorePath))
            {
                return false;
            }
            File.Delete(StorePath);
            return true;
        }
    }
}

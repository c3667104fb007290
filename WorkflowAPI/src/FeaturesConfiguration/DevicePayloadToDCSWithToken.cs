using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FeaturesConfiguration
{
    /// <summary>
    /// The features configuration that a client posts and that is written to each device. The
    /// whole configuration is sent on to the DCS, so members the code does not name are kept in
    /// the extension data of each part and serialized back unchanged.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(NewtonsoftJsonConverter<DevicePayloadToDCSWithToken>))]
    public class DevicePayloadToDCSWithToken : PassThroughObject
    {
        public string deviceName { get; set; }
        public string device12nc { get; set; }
        public string deviceSwVersion { get; set; }
        public string iv { get; set; }
        public string @interface { get; set; }
        public JToken owp { get; set; }
        public ConfigurationMetadata metadata { get; set; }
        public ProductionSettings productionSettings { get; set; }
        public EncryptedData pwmDevice { get; set; }
        public List<MemoryBankAll> properties { get; set; }
        public DirectConfiguration directConfiguration { get; set; }
        public PwmDeviceConfiguration pwmDeviceConfiguration { get; set; }
        public List<FormattedProperty> formattedProperties { get; set; }
        public JToken featuresConfiguration { get; set; }
    }

    /// <summary>
    /// Keeps the JSON members that a class does not declare, so that they are written out again.
    /// </summary>
    public abstract class PassThroughObject
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> additionalData { get; set; }
    }

    public class ConfigurationMetadata : PassThroughObject
    {
        public string configurationID { get; set; }
    }

    public class EncryptedData : PassThroughObject
    {
        public string ciphertext { get; set; }
    }

    public class ProductionSettings : PassThroughObject
    {
        public EncryptedData box { get; set; }
    }

    public class DirectConfiguration : PassThroughObject
    {
        public List<MemoryBankAll> properties { get; set; }
    }

    public class PwmDeviceConfiguration
    {
        public string pwmDeviceType { get; set; }
        public List<MemoryBankAll> readMemoryBanks { get; set; }
        public List<AocCurrent2PwmConversion> aocCurrent2PwmConversionTable { get; set; }
    }

    public class AocCurrent2PwmConversion
    {
        public int aocCurrent { get; set; }
        public int pulseWidth { get; set; }
    }

    public class PwmResponseWrapper
    {
        public PwmDeviceConfiguration pwmDevice { get; set; }
    }

    public class FormattedProperty
    {
        public string memoryBankId { get; set; }
        public string memoryBankName { get; set; }
        public Dictionary<string, object> parameters { get; set; }
    }

    /// <summary>
    /// RestSharp writes JSON bodies with System.Text.Json; this has it write the configuration
    /// as Json.NET does everywhere else, extension data included.
    /// </summary>
    public class NewtonsoftJsonConverter<T> : System.Text.Json.Serialization.JsonConverter<T>
    {
        public override T Read(ref System.Text.Json.Utf8JsonReader reader, System.Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
        {
            using (var document = System.Text.Json.JsonDocument.ParseValue(ref reader))
                return JsonConvert.DeserializeObject<T>(document.RootElement.GetRawText());
        }

        public override void Write(System.Text.Json.Utf8JsonWriter writer, T value, System.Text.Json.JsonSerializerOptions options)
        {
            writer.WriteRawValue(JsonConvert.SerializeObject(value));
        }
    }
}

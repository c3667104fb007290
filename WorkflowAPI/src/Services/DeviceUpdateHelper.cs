/*
 * Drives memory-bank writes to devices through the DCS REST service and turns its replies into
 * status strings, per-device outcomes or thrown HttpResponseExceptions. A caller can check scanned
 * data against the configured devices first. It can also gather corrupt bank ids with one GET per
 * device and then find the ids that no configured property covers. The write methods send one PUT
 * per device. For NFC PWM devices whose reply names type PWM-ALO, they then POST to read the
 * formatted banks and PUT a PWM and AOC payload. featureConfig is shared and changed across
 * devices, so values stored for one device are serialized into the next device's PUT.
 */
using FeaturesConfiguration;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using WorkflowAPI.ResponseHandler;
using WorkflowAPI.ResponseHandler.Utilities;

namespace WorkflowAPI.Services
{
    public static class DeviceUpdateHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(DeviceUpdateHelper));
        /// <summary>
        /// These are the reply messages, compared case-insensitively, that count as a successful
        /// write. HandleFinalResponse and BuildDeviceOutcome throw for any other message, including
        /// a missing one.
        /// </summary>
        private static readonly HashSet<string> AllowedMessages = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "OK", "Partial content", "Created" };

        // Validate scanned devices against the configured ones.
        // Any mismatch yields "Forbidden".
        public static string ValidateScannedDevice(DevicePayloadToDCSWithToken nfcDeviceAesProperty, List<FeaturesConfiguration.Device> deviceList)
        {
            // Stays empty when deviceList is empty or every device matches. The loop does not stop
            // at a mismatch, so a later matching device cannot reset the result.
            string statusCode = string.Empty;
            foreach (FeaturesConfiguration.Device device in deviceList)
            {
                // Plain == on strings is ordinal and case-sensitive, so "Lamp" against "lamp"
                // counts as a mismatch.
                if (nfcDeviceAesProperty.deviceName != device.deviceMetadata.deviceName
                    || nfcDeviceAesProperty.device12nc != device.deviceMetadata.device12nc
                    || nfcDeviceAesProperty.deviceSwVersion != device.deviceMetadata.deviceSwVersion)
                {
                    statusCode = "Forbidden";
                }
            }
            return statusCode;
        }

        /// <summary>
        /// Get the memory bank ids that are flagged as corrupt for every scanned device.
        /// </summary>
        public static async Task<HashSet<string>> GetCorruptedMemoryBankIdsAsync(
            HttpRequestMessage request,
            string dcsServerUrl,
            string peripheralId,
            string peripheralInterface,
            List<FeaturesConfiguration.Device> deviceList)
        {
            // Ids are merged across devices case-insensitively, so "114-0" reported by two devices
            // appears once.
            var corruptIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // One client serves every device's GET, and the requests run one after another.
            using (var client = new RestClient(dcsServerUrl))
            {
                foreach (FeaturesConfiguration.Device device in deviceList)
                {
                    string deviceId = device.GetDeviceId();
                    var checkRequest = new RestRequest(
                        $"device/v1/{peripheralInterface}/{peripheralId}/{deviceId}/memorybanks/corrupt", Method.Get);

                    RestResponse checkResponse = await client.ExecuteGetAsync(checkRequest);

                    // A device with an empty reply contributes no ids and does not fail the call.
                    if (string.IsNullOrEmpty(checkResponse.Content))
                        continue;

                    // A body that is not valid JSON throws JsonReaderException out of this method.
                    // A valid non-object body, such as an array, is ignored.
                    JToken parsed = JToken.Parse(checkResponse.Content);

                    if (parsed is JObject corruptJson)
                    {
                        if (corruptJson["memoryBanks"] is JArray memoryBanks)
                        {
                            foreach (JToken bankToken in memoryBanks)
                            {
                                // Entries without memoryBankId cast to null and are skipped.
                                string id = (string)bankToken["memoryBankId"];
                                if (!string.IsNullOrEmpty(id))
                                    corruptIds.Add(id);
                            }
                        }
                        else
                        {
                            // An object without a memoryBanks array is read as a DCS error. If its
                            // status is empty, the device is skipped without an error.
                            StatusCode responseErrorObject = JsonConvert.DeserializeObject<StatusCode>(checkResponse.Content);
                            if (responseErrorObject != null && !string.IsNullOrEmpty(responseErrorObject.status))
                            {
                                StatusCode updatedStatusCode = new MessageCode()
                                    .GetStatusCode(responseErrorObject.status, responseErrorObject.message, responseErrorObject.description);
                                string statusPrefix = responseErrorObject.status.Split('.')[0];
                                // The code before the first dot becomes the HTTP status: "404.3"
                                // gives 404, while "abc" falls back to 400.
                                int statusInt = int.TryParse(statusPrefix, out int tmpStatus) ? tmpStatus : 400;
                                // Throwing here leaves the loop, so ids gathered from earlier
                                // devices are discarded.
                                throw new HttpResponseException(request.CreateResponse((HttpStatusCode)statusInt, updatedStatusCode));
                            }
                        }
                    }
                }
            }

            return corruptIds;
        }

        /// <summary>
        /// Corrupt ids that no configured memory bank property covers.
        /// </summary>
        public static IReadOnlyList<string> GetUncoveredCorruptedMemoryBankIds(
            HashSet<string> corruptIds,
            DevicePayloadToDCSWithToken featureConfig)
        {
            // Null or empty input returns an empty array before featureConfig is looked at.
            if (corruptIds == null || corruptIds.Count == 0)
                return Array.Empty<string>();

            // Ids from both the top-level and the direct-configuration properties count as
            // covered. A null featureConfig covers nothing, so every corrupt id comes back.
            var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (featureConfig?.properties != null)
            {
                foreach (var property in featureConfig.properties)
                    if (!string.IsNullOrEmpty(property.memoryBankId))
                        covered.Add(property.memoryBankId);
            }
            if (featureConfig?.directConfiguration?.properties != null)
            {
                foreach (var property in featureConfig.directConfiguration.properties)
                    if (!string.IsNullOrEmpty(property.memoryBankId))
                        covered.Add(property.memoryBankId);
            }

            // Example: corrupt {"114-0", "149-0"} with a property for "114-0" yields ["149-0"].
            // Matching ignores case, and the order follows the hash set's enumeration.
            return corruptIds.Where(id => !covered.Contains(id)).ToList();
        }

        /// <summary>
        /// Writes featureConfig to each device in turn and returns the message of the last device's
        /// reply, such as "OK". It returns an empty string for an empty list or an empty successful
        /// body. A device whose reply is not allowed throws and stops the remaining devices.
        /// </summary>
        public static async Task<string> UpdateMemoryBanks(HttpRequestMessage request, string dcsServerUrl, string peripheralId, string peripheralInterface, List<FeaturesConfiguration.Device> deviceList, DevicePayloadToDCSWithToken featureConfig, bool isNfc = true, bool verify = false)
        {
            string statusCode = string.Empty;

            using (var client = new RestSharp.RestClient(dcsServerUrl))
            {
                foreach (FeaturesConfiguration.Device device in deviceList)
                {
                    string deviceId = device.GetDeviceId();

                    // First request to the memorybanks endpoint
                    RestSharp.RestResponse initialUpdateResponse = await UpdateMemoryBanksAll(client, peripheralId, peripheralInterface, deviceId, featureConfig, verify);

                    // The PWM path runs only after a successful PUT, only for NFC calls, and only
                    // when featureConfig carries a pwmDevice. Otherwise the reply goes straight to
                    // HandleFinalResponse.
                    if (initialUpdateResponse.IsSuccessful && isNfc && featureConfig.pwmDevice != null)
                    {
                        if (!string.IsNullOrEmpty(featureConfig.pwmDevice.ciphertext))
                        {
                            featureConfig.pwmDeviceConfiguration = JsonConvert.DeserializeObject<PwmDeviceConfiguration>(initialUpdateResponse.Content);
                            // The PUT reply is read as a wrapper with the PWM configuration under
                            // pwmDevice. The unwrapped value is what stays stored and what
                            // IsPwmAloDevice reads.
                            var updateResponse = JsonConvert.DeserializeObject<PwmResponseWrapper>(initialUpdateResponse.Content);
                            featureConfig.pwmDeviceConfiguration = updateResponse.pwmDevice;

                            // Only a PWM-ALO type gets the formatted read-and-write. Other types
                            // keep the stored configuration and go on to the final check.
                            if (IsPwmAloDevice(featureConfig))
                            {
                                // Second request to the memorybanks/formatted endpoint
                                await UpdateFormattedMemoryBanks(request, client, peripheralId, peripheralInterface, deviceId, featureConfig);
                            }
                        }
                        else
                        {
                            // A pwmDevice with no ciphertext fails the whole request with 400.17,
                            // even though the PUT itself already succeeded.
                            var errorCode = new MessageCode().GetStatusCode("400.17", "Bad request", "Malformed input data");
                            throw new HttpResponseException(request.CreateResponse(HttpStatusCode.BadRequest, errorCode));
                        }
                    }

                    // statusCode is overwritten each round, so only the last device's message is
                    // returned.
                    statusCode = await HandleFinalResponse(request, initialUpdateResponse);
                }
            }

            return statusCode;
        }

        /// <summary>
        /// Same as UpdateMemoryBanks but returns the outcome of every device, including
        /// the memory banks that were reported as failed.
        /// </summary>
        public static async Task<IList<DeviceUpdateOutcome>> UpdateMemoryBanksWithOutcomes(HttpRequestMessage request, string dcsServerUrl, string peripheralId, string peripheralInterface, List<FeaturesConfiguration.Device> deviceList, DevicePayloadToDCSWithToken featureConfig, bool isNfc = true, bool verify = false)
        {
            // Errors are thrown just as in UpdateMemoryBanks, so one rejected device discards the
            // outcomes already collected.
            var outcomes = new List<DeviceUpdateOutcome>();

            using (var client = new RestSharp.RestClient(dcsServerUrl))
            {
                foreach (FeaturesConfiguration.Device device in deviceList)
                {
                    string deviceId = device.GetDeviceId();

                    RestSharp.RestResponse initialUpdateResponse = await UpdateMemoryBanksAll(client, peripheralId, peripheralInterface, deviceId, featureConfig, verify);

                    if (initialUpdateResponse.IsSuccessful && isNfc && featureConfig.pwmDevice != null)
                    {
                        if (!string.IsNullOrEmpty(featureConfig.pwmDevice.ciphertext))
                        {
                            featureConfig.pwmDeviceConfiguration = JsonConvert.DeserializeObject<PwmDeviceConfiguration>(initialUpdateResponse.Content);
                            var updateResponse = JsonConvert.DeserializeObject<PwmResponseWrapper>(initialUpdateResponse.Content);
                            featureConfig.pwmDeviceConfiguration = updateResponse.pwmDevice;

                            if (IsPwmAloDevice(featureConfig))
                            {
                                await UpdateFormattedMemoryBanks(request, client, peripheralId, peripheralInterface, deviceId, featureConfig);
                            }
                        }
                        else
                        {
                            var errorCode = new MessageCode().GetStatusCode("400.17", "Bad request", "Malformed input data");
                            throw new HttpResponseException(request.CreateResponse(HttpStatusCode.BadRequest, errorCode));
                        }
                    }

                    // Each outcome is built from the first PUT reply. The formatted POST and PUT
                    // only affect it by throwing on failure.
                    outcomes.Add(BuildDeviceOutcome(request, device, initialUpdateResponse));
                }
            }

            return outcomes;
        }

        /// <summary>
        /// Builds one device's outcome from its PUT reply: the ids come from the Device, and
        /// status, message and failed banks come from the body.
        /// </summary>
        private static DeviceUpdateOutcome BuildDeviceOutcome(HttpRequestMessage request, FeaturesConfiguration.Device device, RestResponse apiResponse)
        {
            var outcome = new DeviceUpdateOutcome
            {
                deviceId = device.GetDeviceId(),
                deviceNfcId = device.deviceNfcId,
                deviceDaliId = device.deviceDaliId,
                failedMemoryBankIds = new List<string>()
            };

            // An empty body from a successful write is still counted as an outcome. It carries the
            // HTTP status code, such as "200", and is not checked against the allowed messages; from
            // a failed write it throws a 500.
            if (string.IsNullOrWhiteSpace(apiResponse.Content))
            {
                if (!apiResponse.IsSuccessful)
                    throw new HttpResponseException(request.CreateResponse(HttpStatusCode.InternalServerError, new MessageCode().GetStatusCode("500", "Server error", "Error occurred during execution")));
                outcome.status = ((int)apiResponse.StatusCode).ToString();
                outcome.message = apiResponse.StatusDescription;
                _logger.Info($"DCS memorybanks PUT deviceId={outcome.deviceId} httpStatus={apiResponse.StatusCode} empty body");
                return outcome;
            }

            JToken json;
            try
            {
                json = JToken.Parse(apiResponse.Content);
            }
            catch (JsonReaderException)
            {
                // A body that is not JSON does not throw here. status stays null and the raw text
                // goes into description.
                outcome.message = "Invalid JSON";
                outcome.description = apiResponse.Content;
                _logger.Warn($"DCS memorybanks PUT deviceId={outcome.deviceId} returned non-JSON body: {apiResponse.Content}");
                return outcome;
            }

            if (!(json is JObject obj))
            {
                // A JSON value that is not an object, such as an array, is stored compactly as the
                // message and skips the allowed-message check.
                outcome.message = json.ToString(Formatting.None);
                _logger.Info($"DCS memorybanks PUT deviceId={outcome.deviceId} non-object body={outcome.message}");
                return outcome;
            }

            // Missing fields cast to null.
            outcome.status = (string)obj["status"];
            outcome.message = (string)obj["message"];
            outcome.description = (string)obj["description"];

            // Memory banks reported as skipped or failed.
            if (obj["memorybankIds"] is JArray banks)
            {
                // Entries without a memoryBankId are dropped. The list is filled before the check
                // below, so it reaches the caller only when the message is allowed.
                foreach (JToken bank in banks)
                {
                    string bankId = (string)bank["memoryBankId"];
                    if (!string.IsNullOrEmpty(bankId))
                        outcome.failedMemoryBankIds.Add(bankId);
                }
            }

            // A null message is tested as empty, which is never in the allowed set.
            if (!AllowedMessages.Contains(outcome.message ?? string.Empty))
            {
                // Any other result fails the whole request immediately.
                int statusCode = 400;
                if (!string.IsNullOrWhiteSpace(outcome.status))
                {
                    // Example: status "409.2" sends 409. A non-numeric or missing status keeps
                    // 400.
                    string statusPrefix = outcome.status.Split('.')[0];
                    if (int.TryParse(statusPrefix, out int parsed))
                        statusCode = parsed;
                }
                _logger.Error($"DCS memorybanks PUT deviceId={outcome.deviceId} status={outcome.status} message={outcome.message} desc={outcome.description}");
                var statusCodeObject = new MessageCode().GetStatusCode(outcome.status, outcome.message, outcome.description);
                throw new HttpResponseException(request.CreateResponse((HttpStatusCode)statusCode, statusCodeObject));
            }

            _logger.Info($"DCS memorybanks PUT deviceId={outcome.deviceId} status={outcome.status} message={outcome.message} failedBanks=[{string.Join(",", outcome.failedMemoryBankIds)}]");
            return outcome;
        }

        private static bool IsPwmAloDevice(DevicePayloadToDCSWithToken config)
        {
            // A null configuration or type gives false. The match ignores case, so "pwm-alo" also
            // qualifies.
            return config.pwmDeviceConfiguration?.pwmDeviceType?.Equals("PWM-ALO", StringComparison.OrdinalIgnoreCase) == true;
        }

        private static async Task<RestResponse> UpdateMemoryBanksAll(RestClient client, string peripheralId, string peripheralInterface, string deviceId, DevicePayloadToDCSWithToken featureConfig, bool verify = false)
        {
            // The whole featureConfig is serialized, including any pwmDeviceConfiguration or
            // formattedProperties stored while handling an earlier device.
            var updateMemoryRequest = new RestRequest($"device/v1/{peripheralInterface}/{peripheralId}/{deviceId}/memorybanks", Method.Put)
                .AddBody(JsonConvert.SerializeObject(featureConfig));
            // Only the DALI interface, matched case-insensitively, gets a verify query parameter.
            // Other interfaces ignore verify.
            if (string.Equals(peripheralInterface, "dali", StringComparison.OrdinalIgnoreCase))
                updateMemoryRequest.AddQueryParameter("verify", verify ? "true" : "false");
            return await client.ExecutePutAsync(updateMemoryRequest);
        }

        private static async Task UpdateFormattedMemoryBanks(HttpRequestMessage request, RestClient client, string peripheralId, string peripheralInterface, string deviceId, DevicePayloadToDCSWithToken featureConfig)
        {
            // readMemoryBanks comes from the PUT reply the caller stored and must not be null. Its
            // ids are posted to ask DCS for those banks in formatted form.
            var memoryBanksList = featureConfig.pwmDeviceConfiguration.readMemoryBanks
                .Select(bank => new Memorybankid<string>(bank.memoryBankId))
                .ToList();
            var memoryBanksObject = new MemoryBankDetailsForFormatting<List<Memorybankid<string>>>(memoryBanksList);

            var formattedRequest = new RestRequest($"device/v1/{peripheralInterface}/{peripheralId}/{deviceId}/memorybanks/formatted", Method.Post)
                .AddHeader("Content-Type", "application/json")
                .AddJsonBody(memoryBanksObject);

            RestResponse formattedResponse = await client.ExecuteAsync(formattedRequest);
            // A failed POST throws through ThrowHttpError, so nothing is written to the device.
            if (!formattedResponse.IsSuccessful)
            {
                ThrowHttpError(request, formattedResponse);
            }

            var formattedResult = JsonConvert.DeserializeObject<DevicePayloadToDCSWithToken>(formattedResponse.Content);
            // A null or empty result leaves formattedProperties null, which BuildPwmUpdatePayload
            // treats as having no AOC data.
            featureConfig.formattedProperties = formattedResult?.formattedProperties;

            // Calculate PWM
            var pulseWidth = PwmCalculator.CalculatePulseWidth(featureConfig);
            // Both PWM values are computed after formattedProperties has been stored on
            // featureConfig, which is the object PwmCalculator receives.
            var enablePwm = PwmCalculator.ShouldEnablePwmControl(featureConfig);

            // Build PWM payload and write it to the formatted memory banks
            var pwmPayload = BuildPwmUpdatePayload(featureConfig, pulseWidth, enablePwm);

            // The PUT goes to the same formatted endpoint as the POST and carries the payload
            // built from the values just read.
            var pwmRequest = new RestRequest($"device/v1/{peripheralInterface}/{peripheralId}/{deviceId}/memorybanks/formatted", Method.Put)
                .AddHeader("Content-Type", "application/json")
                .AddJsonBody(pwmPayload);

            RestResponse pwmResponse = await client.ExecuteAsync(pwmRequest);
            // A failed PUT also throws. Success returns nothing, so the caller's check of the
            // first PUT reply decides the result.
            if (!pwmResponse.IsSuccessful)
            {
                ThrowHttpError(request, pwmResponse);
            }
        }

        /// <summary>
        /// Turns a PUT reply into the caller's status string. It returns the message for an allowed
        /// object and compact JSON text for other values. It returns an empty string for an empty
        /// successful body or an object that converts to null.
        /// </summary>
        public static async Task<string> HandleFinalResponse(HttpRequestMessage request, RestResponse apiResponse)
        {
            // An empty body from a failed write is a 500, not a success.
            if (string.IsNullOrWhiteSpace(apiResponse.Content))
            {
                if (!apiResponse.IsSuccessful)
                    throw new HttpResponseException(request.CreateResponse(HttpStatusCode.InternalServerError, new MessageCode().GetStatusCode("500", "Server error", "Error occurred during execution")));
                return string.Empty;
            }

            try
            {
                JToken parsed = JToken.Parse(apiResponse.Content);
                if (parsed is JObject obj)
                {
                    var statusObject = obj.ToObject<StatusCodeMBAll>();

                    if (statusObject == null)
                        return string.Empty;

                    // Example: message "Partial content" passes and is returned, while "Not found"
                    // with status "404.1" throws a 404.
                    if (!AllowedMessages.Contains(statusObject.message ?? string.Empty))
                    {
                        // Non "OK/Partial content/Created" results fail the whole request.
                        int statusCode = 400;
                        if (!string.IsNullOrWhiteSpace(statusObject.status))
                        {
                            string statusPrefix = statusObject.status.Split('.')[0];
                            if (int.TryParse(statusPrefix, out int parsedValue))
                                statusCode = parsedValue;
                        }

                        var statusCodeObject = new MessageCode().GetStatusCode(statusObject.status, statusObject.message, statusObject.description);
                        throw new HttpResponseException(request.CreateResponse((HttpStatusCode)statusCode, statusCodeObject));
                    }

                    return statusObject.message ?? string.Empty;
                }
                else
                {
                    return parsed.ToString(Formatting.None);
                }
            }
            catch (JsonReaderException)
            {
                // Only invalid JSON reaches this handler. The HttpResponseException thrown for a
                // disallowed message passes through the catch unchanged.
                throw new HttpResponseException(request.CreateErrorResponse(HttpStatusCode.BadRequest, "Invalid JSON format."));
            }
        }

        private static void ThrowHttpError(HttpRequestMessage request, RestResponse response)
        {
            // Expects the body to be a JSON status object whose status starts with a numeric code,
            // so "500.2" gives 500. A non-numeric prefix makes Convert.ToInt32 throw
            // FormatException instead.
            var error = JsonConvert.DeserializeObject<StatusCode>(response.Content);
            var customError = new MessageCode().GetStatusCode(error.status, error.message, error.description);
            throw new HttpResponseException(request.CreateResponse((HttpStatusCode)Convert.ToInt32(error.status.Split('.')[0]), customError));
        }

        private static DevicePayloadToDCSWithToken BuildPwmUpdatePayload(DevicePayloadToDCSWithToken baseConfig, int pulseWidth, bool enable)
        {
            // Read current AOC (memory bank 114) values from formatted response
            var aoc = baseConfig.formattedProperties?.FirstOrDefault(p => p.memoryBankId == "114-0" || p.memoryBankName == "AOC");
            // Without an AOC entry or its parameters, the payload writes current 0 and enabled
            // true.
            int aocCurrent = 0;
            bool aocEnabled = true;
            if (aoc != null && aoc.parameters != null)
            {
                // Convert.ToInt32 and Convert.ToBoolean accept the Int64, bool or string values a
                // deserialized dictionary holds. For example, parameters {current: 350, enabled:
                // false} are written back as 350 and false.
                if (aoc.parameters.TryGetValue("current", out var curObj))
                    aocCurrent = Convert.ToInt32(curObj);
                if (aoc.parameters.TryGetValue("enabled", out var enObj))
                    aocEnabled = Convert.ToBoolean(enObj);
            }

            // Only the listed header fields are copied from baseConfig, and properties are not, so
            // the PUT carries just the two formatted banks.
            return new DevicePayloadToDCSWithToken
            {
                deviceName = baseConfig.deviceName,
                device12nc = baseConfig.device12nc,
                deviceSwVersion = baseConfig.deviceSwVersion,
                @interface = baseConfig.@interface,
                iv = baseConfig.iv,
                metadata = baseConfig.metadata,
                owp = baseConfig.owp,
                formattedProperties = new List<FormattedProperty>
                {
                    new FormattedProperty
                    {
                        // Bank 149-0 gets the computed PWM values, while 114-0 rewrites the AOC
                        // values read above unchanged.
                        memoryBankId = "149-0",
                        memoryBankName = "PWM control setting",
                        parameters = new Dictionary<string, object>
                        {
                            { "enabled" , enable},
                            { "pulseWidth" , pulseWidth},
                        }
                    },
                    new FormattedProperty
                    {
                        memoryBankId = "114-0",
                        memoryBankName = "AOC",
                        parameters = new Dictionary<string, object>
                        {
                            { "enabled", aocEnabled },
                            { "current", aocCurrent }
                        }
                    }
                }
            };
        }
    }
}

/*
 * Pushes a stored features configuration to every device behind one or more peripherals, through a
 * device-control backend whose base URL is the DCSURL app setting. A comma-separated list of
 * peripheral IDs is resolved to interfaces in parallel. If no ID resolves, the request gets 404.
 * If one resolves, it goes through the single-peripheral flow, which turns every problem into an
 * HTTP error. If several resolve, they go through a parallel flow that silently skips a peripheral
 * whose data is missing, unreadable, mismatched or corrupt. Both flows load the configuration and
 * answer 304 when it carries no device identity. They then fetch the device list, require every
 * device to match the configured name, 12NC and software version, and, for NFC, refuse corrupt
 * memory banks the configuration does not cover. Each device then gets a memory bank PUT, NFC
 * PWM-ALO devices get an extra read and write of formatted memory banks, and the write status
 * messages decide between 200, 206 and an empty 200.
 */
using FeaturesConfiguration;
using WorkflowAPI.ResponseHandler;
using WorkflowAPI.ResponseHandler.Utilities;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using WorkflowAPI.Services;
using FeaturesConfigurationClass = FeaturesConfiguration.FeaturesConfigurations;

namespace WorkflowAPI.Controllers.FeaturesConfiguration
{
    /// <summary>
    /// Every route below sits under mowfapi/device/v1, so the first action's full path is
    /// mowfapi/device/v1/{peripheralId}/features.
    /// </summary>
    [RoutePrefix("mowfapi/device/v1")]
    public class UpdateFeaturesController : ApiController
    {
        /// <summary>
        /// Opened once per controller instance. Each backend call reads the DCSURL entry from its
        /// AppSettings, so that key must exist or the .Value access throws.
        /// </summary>
        private System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        /// <summary>
        /// Maps a peripheral ID to the interface name used in backend URLs, such as nfc or dali. A
        /// null or empty result is treated as not found by every caller here.
        /// </summary>
        private readonly IPeripheralResolver _peripheralResolver = new WorkflowAPI.Services.PeripheralResolver();

        /// <summary>
        /// peripheralId may hold several comma-separated IDs. verify is bound from the query string
        /// and is only sent on to the backend for dali peripherals.
        /// </summary>
        [HttpPut]
        [Route("{peripheralId}/features")]
        public async Task<IHttpActionResult> UpdateFeaturesConfiguration(string peripheralId, [FromBody] DevicePayloadToDCSWithToken deviceConfig, bool verify = false)
        {
            // Delegates directly to ExecuteParallelUpdate, which resolves the interface internally
            return await ExecuteParallelUpdate(peripheralId, string.Empty, deviceConfig, verify);
        }

        /// <summary>
        /// The route constraint rejects a last segment equal to box, so .../features/box is not
        /// bound to this action. Any other non-empty segment arrives as expectedDevices.
        /// </summary>
        [HttpPut]
        [Route("{peripheralId}/features/{expectedDevices:regex(^(?!box$).+$)}")]
        public async Task<IHttpActionResult> UpdateFeaturesConfiguration(string peripheralId, string expectedDevices, [FromBody] DevicePayloadToDCSWithToken deviceConfig, bool verify = false)
        {
            // Delegates directly to ExecuteParallelUpdate, which resolves the interface internally
            return await ExecuteParallelUpdate(peripheralId, expectedDevices, deviceConfig, verify);
        }

        /// <summary>
        /// Catches a PUT on .../features with no peripheral segment and always answers 400 with
        /// code 400.1.
        /// </summary>
        [HttpPut]
        [Route("features")]
        public IHttpActionResult UpdateFeaturesConfigFilter()
        {
            ResponseHandler.Utilities.StatusCode invalidInput = new MessageCode().GetStatusCode("400.1", "Bad request", "Peripheral id missing");
            return Content(System.Net.HttpStatusCode.BadRequest, invalidInput);
        }

        /// <summary>
        /// Resolves every ID, then picks a flow by how many resolved. The expectedDevices value
        /// only reaches the single-peripheral flow.
        /// </summary>
        private async Task<IHttpActionResult> ExecuteParallelUpdate(string peripheralId, string expectedDevices, DevicePayloadToDCSWithToken deviceConfig, bool verify = false)
        {
            // Example: " a, ,b,," splits to " a", " " and "b", trims to "a", "" and "b", and the
            // filter leaves "a" and "b". A value with no usable ID gives an empty list, no resolve
            // calls and the 404 below.
            List<string> peripheralIdList = peripheralId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                                        .Select(id => id.Trim())
                                                        .Where(id => !string.IsNullOrEmpty(id))
                                                        .ToList();

            // Case-insensitive keys merge IDs that are equal apart from case, so an ID given twice
            // is updated once. IDs that do not resolve are left out without any error.
            var resolved = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Step 1: Parallel cache resolution for all peripheral IDs before any device calls
            var resolveTasks = peripheralIdList.Select(async pId =>
            {
                // Resolver calls run concurrently, one per listed ID including duplicates. An
                // exception from any of them escapes through Task.WhenAll and ends the request
                // before any device call is made.
                string iface = await _peripheralResolver.ResolvePeripheralInterfaceAsync(pId);
                if (!string.IsNullOrEmpty(iface))
                    resolved[pId] = iface;
            });
            await Task.WhenAll(resolveTasks);

            // 404 is returned only when no ID resolved. A partly resolved list goes on with the
            // resolved IDs.
            if (resolved.Count == 0)
            {
                var notFound = new MessageCode().GetStatusCode("404", "Not found", "Peripheral not found");
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.NotFound, notFound));
            }

            // A single resolved peripheral uses the single-interface flow
            if (resolved.Count == 1)
            {
                // The key is the trimmed ID as the client wrote it and the value is its interface.
                // This path answers 403, 409 or the backend's error where the parallel flow would
                // skip.
                KeyValuePair<string, string> singleEntry = resolved.First();
                return await UpdateDeviceFeaturesConfiguration(singleEntry.Value, singleEntry.Key, expectedDevices, deviceConfig, verify);
            }

            // Step 2: Shared result collectors across parallel tasks
            var allDevices = new ConcurrentBag<Device>();
            // These bags are filled concurrently by the tasks below. They hold the devices of each
            // written peripheral, one status message per written peripheral, and every
            // HttpResponseException raised.
            var statuses = new ConcurrentBag<string>();
            var errors = new ConcurrentBag<HttpResponseException>();

            // Step 3: Fetch features configuration ONCE before any parallel tasks
            var featureConfig = new FeaturesConfigurationClass().GetFeaturesConfiguration();

            // The configuration is read once and shared by all tasks, which only read it and
            // mutate their own copies. As in the single flow, 304 is returned when it is null or
            // has none of 12NC, name, software version and iv. For example, a configuration with
            // only iv set goes on.
            if (featureConfig == null || (string.IsNullOrEmpty(featureConfig.device12nc) && string.IsNullOrEmpty(featureConfig.deviceName) && string.IsNullOrEmpty(featureConfig.deviceSwVersion) && string.IsNullOrEmpty(featureConfig.iv)))
            {
                return StatusCode(System.Net.HttpStatusCode.NotModified);
            }

            // Step 4: Parallel pass across each peripheral — match behavior of single-interface flow
            var tasks = resolved.Select(async entry =>
            {
                // Only HttpResponseException is collected. Any other exception faults this task
                // and is rethrown by the Task.WhenAll await below.
                try
                {
                    string peripheralInterface = entry.Value;
                    string pId = entry.Key;
                    // Compared ignoring case, so NFC or Nfc also get the corruption check and the
                    // PWM follow-up.
                    bool isNfc = peripheralInterface.Equals("nfc", StringComparison.OrdinalIgnoreCase);

                    // Each peripheral task builds and disposes its own RestClient, and passes it
                    // to the helpers so all calls for one peripheral share it.
                    string peripheralUrl = config.AppSettings.Settings["DCSURL"].Value;
                    using (RestClient client = new RestClient(peripheralUrl))
                    {
                        RestRequest request = new RestRequest($"peripheral/v1/{peripheralInterface}/{pId}/devices?refresh=true", Method.Get);
                        RestResponse apiResponse = await client.ExecuteGetAsync(request);

                        // A missing body, a non-JSON or non-array body or an empty device list
                        // drops this peripheral silently. Nothing goes into statuses or errors for it.
                        if (apiResponse.Content == null)
                        {
                            return;
                        }

                        JToken parsedContent;
                        try
                        {
                            parsedContent = JToken.Parse(apiResponse.Content);
                        }
                        catch (JsonReaderException)
                        {
                            return;
                        }
                        // A JSON object body, which the single flow relays as a backend error with
                        // its own status, is dropped here like any other non-array body.
                        if (!(parsedContent is JArray))
                        {
                            return;
                        }

                        List<Device> deviceList = JsonConvert.DeserializeObject<List<Device>>(apiResponse.Content);
                        if (deviceList == null || deviceList.Count == 0)
                        {
                            return;
                        }

                        // Centralized scan validation: skip this peripheral if the device specification does not match
                        var scanValidation = ValidateScannedDevice(featureConfig, deviceList);
                        // One mismatching device is enough to skip every device of this
                        // peripheral, where the single flow answers 403.
                        if (scanValidation == "Forbidden")
                        {
                            return;
                        }

                        // Build per-peripheral config copy so parallel writes don't corrupt each other
                        DevicePayloadToDCSWithToken localConfig = JsonConvert.DeserializeObject<DevicePayloadToDCSWithToken>(
                            JsonConvert.SerializeObject(featureConfig));
                        // Only directConfiguration is taken from the request body; everything else
                        // comes from the stored configuration. The success response below is built
                        // from the shared featureConfig, so this override and the PWM data written
                        // into localConfig do not appear in it.
                        if (deviceConfig != null && deviceConfig.directConfiguration != null)
                            localConfig.directConfiguration = deviceConfig.directConfiguration;

                        // NFC-only dirty bit validation
                        bool proceedToMemoryBanks = isNfc ? await ValidateDirtyBitsParallel(client, pId, peripheralInterface, deviceList, localConfig) : true;
                        // A peripheral with uncovered corrupt banks is skipped with no status,
                        // where the single flow answers 409.
                        if (!proceedToMemoryBanks) return;

                        // Holds the last device's message. A rejected device write throws and ends
                        // this peripheral's loop, and the earlier devices of that peripheral stay
                        // written.
                        string nfcStatusCode = await UpdateMemoryBanksParallel(client, pId, peripheralInterface, deviceList, localConfig, isNfc, verify);

                        // Devices are recorded only after every write for the peripheral has
                        // returned, so allDevices lists only peripherals that got through.
                        statuses.Add(nfcStatusCode);
                        foreach (var d in deviceList) allDevices.Add(d);
                    }
                }
                catch (HttpResponseException httpEx)
                {
                    errors.Add(httpEx);
                }
            });

            // After all tasks finish, any collected HttpResponseException takes precedence over
            // success. ConcurrentBag does not keep insertion order, so with several failures it is
            // not defined which one is rethrown.
            await Task.WhenAll(tasks);

            // If any peripheral threw, re-throw the first error downstream, so a failed
            // peripheral is never reported as success
            if (errors.Count > 0)
                throw errors.First();

            // Empty when every peripheral was skipped, which ends in the bodiless 200 at the end.
            var writtenDevices = allDevices.ToList();
            if (writtenDevices.Count > 0)
            {
                // The Partial content test is case-sensitive, while the OK/Created test is not.
                // Example: statuses OK and Partial content give 206. Statuses OK and an empty
                // string, from a write with an empty body, match neither test and fall through to
                // a bodiless 200.
                bool anyPartial = statuses.Any(s => s == "Partial content");
                bool allOk = statuses.All(s => s.Equals("OK", StringComparison.OrdinalIgnoreCase) || s.Equals("Created", StringComparison.OrdinalIgnoreCase));

                if (allOk)
                {
                    // The configuration echo is added only when featuresConfiguration has entries.
                    // In both response shapes, the device list covers every device of every
                    // written peripheral.
                    if (featureConfig.featuresConfiguration != null && featureConfig.featuresConfiguration.Count() > 0)
                    {
                        StatusCodeAllDevicesFeaturesConfig success = new MessageCode().GetStatusCodeAllDevices("200", "Ok", "Request succeeded", writtenDevices, featureConfig);
                        return Ok(success);
                    }
                    else
                    {
                        StatusCodeAllDevices success = new MessageCode().GetStatusCodeAllDevices("200", "Ok", "Request succeeded", writtenDevices);
                        return Ok(success);
                    }
                }
                else if (anyPartial)
                {
                    if (featureConfig.featuresConfiguration != null && featureConfig.featuresConfiguration.Count() > 0)
                    {
                        StatusCodeAllDevicesFeaturesConfig partial = new MessageCode().GetStatusCodeAllDevices("206", "Partial content", "Not all memory bank(s) updated", writtenDevices, featureConfig);
                        return Ok(partial);
                    }
                    else
                    {
                        StatusCodeAllDevices partial = new MessageCode().GetStatusCodeAllDevices("206", "Partial content", "Not all memory bank(s) updated", writtenDevices);
                        return Ok(partial);
                    }
                }
            }

            // Reached when nothing was written, or when the statuses are neither all OK/Created
            // nor include Partial content.
            return Ok();
        }

        /// <summary>
        /// Same corruption rule as ValidateDirtyBits, but on the caller's client. An unparsable
        /// body yields true here instead of an error.
        /// </summary>
        private async Task<bool> ValidateDirtyBitsParallel(RestClient client, string peripheralId, string peripheralInterface, List<Device> deviceList, DevicePayloadToDCSWithToken featureConfig)
        {
            // Starts true and only ever turns false, and the loop keeps checking the remaining
            // devices after that. For each device, the backend's corrupt memory bank list is read,
            // and a bank passes when its ID appears in properties or in
            // directConfiguration.properties. Example: corrupt banks A and B with only A
            // configured leaves one of two, so the result is false. A null body, a JSON array, or
            // a missing or empty memoryBanks list counts as no corruption.
            bool status = true;
            foreach (var device in deviceList)
            {
                string deviceId = device.GetDeviceId();
                var corruptRequest = new RestRequest($"device/v1/{peripheralInterface}/{peripheralId}/{deviceId}/memorybanks/corrupt", Method.Get);
                var dirtyBitsResponse = await client.ExecuteGetAsync(corruptRequest);
                if (dirtyBitsResponse.Content != null)
                {
                    var jTokenCorrupt = JToken.Parse(dirtyBitsResponse.Content);
                    if (jTokenCorrupt is JObject)
                    {
                        var deviceMemoryBanks = JsonConvert.DeserializeObject<DeviceMemoryBanks>(dirtyBitsResponse.Content);
                        if (deviceMemoryBanks != null && deviceMemoryBanks.memoryBanks != null && deviceMemoryBanks.memoryBanks.Count() > 0)
                        {
                            var validBanks = deviceMemoryBanks.memoryBanks
                                .Where(x => (featureConfig.properties != null && featureConfig.properties.Any(y => y.memoryBankId == x.memoryBankId)) ||
                                             (featureConfig.directConfiguration != null && featureConfig.directConfiguration.properties != null && featureConfig.directConfiguration.properties.Any(z => z.memoryBankId == x.memoryBankId)))
                                .ToList();
                            if (validBanks.Count != deviceMemoryBanks.memoryBanks.Count()) status = false;
                        }
                    }
                }
            }
            return status;
        }

        private async Task<string> UpdateMemoryBanksParallel(RestClient client, string peripheralId, string peripheralInterface, List<Device> deviceList, DevicePayloadToDCSWithToken featureConfig, bool isNfc, bool verify = false)
        {
            // Writes each device in turn and keeps only the last device's status message. Unlike
            // UpdateMemoryBanks, an NFC configuration whose pwmDevice has no ciphertext skips the
            // PWM step instead of answering 400.17.
            string statusCode = string.Empty;
            foreach (var device in deviceList)
            {
                string deviceId = device.GetDeviceId();
                var initialUpdateResponse = await UpdateMemoryBanksAll(client, peripheralId, peripheralInterface, deviceId, featureConfig, verify);
                if (initialUpdateResponse.IsSuccessful && isNfc && featureConfig.pwmDevice != null && !string.IsNullOrEmpty(featureConfig.pwmDevice.ciphertext))
                {
                    // The value set here is replaced just below by the wrapper's pwmDevice member,
                    // so the write response is effectively read as an object holding a pwmDevice
                    // member.
                    featureConfig.pwmDeviceConfiguration = JsonConvert.DeserializeObject<PwmDeviceConfiguration>(initialUpdateResponse.Content);
                    var updateResponse = JsonConvert.DeserializeObject<PwmResponseWrapper>(initialUpdateResponse.Content);
                    // pwmDeviceConfiguration, and any formattedProperties set by
                    // UpdateFormattedMemoryBanks, stay on this config and are serialized into the
                    // next device's PUT body.
                    featureConfig.pwmDeviceConfiguration = updateResponse.pwmDevice;
                    if (IsPwmAloDevice(featureConfig))
                        await UpdateFormattedMemoryBanks(client, peripheralId, peripheralInterface, deviceId, featureConfig);
                }
                statusCode = await HandleFinalResponse(initialUpdateResponse);
            }
            return statusCode;
        }

        /// <summary>
        /// Resolves one ID or throws 404, using the same empty-result rule as the parallel
        /// resolution step.
        /// </summary>
        private async Task<string> ResolveInterfaceOrThrow(string peripheralId)
        {
            var resolvedInterface = await _peripheralResolver.ResolvePeripheralInterfaceAsync(peripheralId);
            if (string.IsNullOrEmpty(resolvedInterface))
            {
                var notFound = new MessageCode().GetStatusCode("404", "Not found", "Peripheral not found");
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.NotFound, notFound));
            }
            return resolvedInterface;
        }


        /// <summary>
        /// Single-peripheral flow: every failure becomes an HttpResponseException, and the response
        /// lists the devices of this one peripheral. peripheralInterface must be non-null, because
        /// it is compared with nfc below.
        /// </summary>
        public async Task<IHttpActionResult> UpdateDeviceFeaturesConfiguration(string peripheralInterface, string peripheralId, string expectedDevices, DevicePayloadToDCSWithToken deviceConfig, bool verify = false)
        {
            List<DeviceFeatureConfig> devicesFeatureConfig = new List<DeviceFeatureConfig>();
            DevicePayloadToDCSWithToken featureConfig = new FeaturesConfigurationClass().GetFeaturesConfiguration();
            // By operator precedence this reads as null, or non-null with all four identity fields
            // empty. Both cases give 304.
            if (featureConfig == null || featureConfig != null && string.IsNullOrEmpty(featureConfig.device12nc) && string.IsNullOrEmpty(featureConfig.deviceName) && string.IsNullOrEmpty(featureConfig.deviceSwVersion) && string.IsNullOrEmpty(featureConfig.iv))
            {
                return StatusCode(System.Net.HttpStatusCode.NotModified);
            }

            string peripheralUrl = config.AppSettings.Settings["DCSURL"].Value;
            using (RestClient client = new RestClient(peripheralUrl))
            {
                RestRequest request = new RestRequest($"peripheral/v1/{peripheralInterface}/{peripheralId}/devices?refresh=true", Method.Get);
                // A null body gives the 500 below. An array is a device list, a JSON object is a
                // backend error relayed with its own status, and any other JSON value ends in a
                // bodiless 200.
                RestResponse apiResponse = await client.ExecuteGetAsync(request);
                if (apiResponse.Content != null)
                {
                    var jToken = JToken.Parse(apiResponse.Content);
                    if (jToken is JArray)
                    {
                        List<Device> deviceList = JsonConvert.DeserializeObject<List<Device>>(apiResponse.Content);
                        // An empty device array also ends in the bodiless 200 below.
                        if (deviceList.Count > 0)
                        {
                            // Use centralized scan validation helper
                            var validationResult = ValidateScannedDevice(featureConfig, deviceList);
                            // Any mismatching device gives 403, with the scanned device list in
                            // the error details.
                            if (validationResult == "Forbidden")
                            {
                                StatusCodeError error = new MessageCode().GetStatusCodeDetails("403", "Forbidden", "Configuration does not meet the actual device specification", deviceList);
                                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.Forbidden, error));
                            }
                            else
                            {
                                // Only directConfiguration is taken from the request. It replaces
                                // the stored one before the corruption check, so its properties
                                // also count as covering corrupt banks.
                                if (deviceConfig != null && deviceConfig.directConfiguration != null)
                                    featureConfig.directConfiguration = deviceConfig.directConfiguration;
                                // The corrupt memory bank check runs for NFC peripherals only.
                                bool isNfc = peripheralInterface.Equals("nfc", StringComparison.OrdinalIgnoreCase);
                                bool proceedToMemoryBanks = isNfc ? await ValidateDirtyBits(peripheralId, peripheralInterface, deviceList, featureConfig) : true;
                                if (proceedToMemoryBanks)
                                {
                                    // The status is the last device's message. An empty string,
                                    // from an empty write body, matches neither branch below and
                                    // ends in a bodiless 200.
                                    string status = await UpdateMemoryBanks(peripheralId, peripheralInterface, deviceList, featureConfig, isNfc, verify);
                                    // OK and Created are matched in any case; Partial content is
                                    // matched only exactly.
                                    if (status.ToUpper() == "OK" || status.ToUpper() == "CREATED")
                                    {
                                        if (featureConfig.featuresConfiguration != null && featureConfig.featuresConfiguration.Count() > 0)
                                        {
                                            StatusCodeAllDevicesFeaturesConfig success = new MessageCode().GetStatusCodeAllDevices("200", "Ok", "Request succeeded", deviceList, featureConfig);
                                            return Ok(success);
                                        }
                                        else
                                        {
                                            StatusCodeAllDevices success = new MessageCode().GetStatusCodeAllDevices("200", "Ok", "Request succeeded", deviceList);
                                            return Ok(success);
                                        }
                                    }
                                    else if (status == "Partial content")
                                    {
                                        if (featureConfig.featuresConfiguration != null && featureConfig.featuresConfiguration.Count() > 0)
                                        {
                                            StatusCodeAllDevicesFeaturesConfig partial = new MessageCode().GetStatusCodeAllDevices("206", "Partial content", "Not all memory bank(s) updated", deviceList, featureConfig);
                                            return Ok(partial);
                                        }
                                        else
                                        {
                                            StatusCodeAllDevices partial = new MessageCode().GetStatusCodeAllDevices("206", "Partial content", "Not all memory bank(s) updated", deviceList);
                                            return Ok(partial);
                                        }
                                    }
                                }
                                else
                                {
                                    // Reached when an NFC device has a corrupt bank the
                                    // configuration does not cover. No memory bank has been
                                    // written at this point.
                                    ResponseHandler.Utilities.StatusCode invalidInput = new MessageCode().GetStatusCode("409.1", "Conflict", "Device has data corruption");
                                    throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.Conflict, invalidInput));
                                }
                            }
                        }
                    }
                    else if (jToken is JObject)
                    {
                        // The backend error is relayed: a status such as 404.3 gives HTTP 404,
                        // with the full status string in the body.
                        var errorResponse = JsonConvert.DeserializeObject<ResponseHandler.Utilities.StatusCode>(apiResponse.Content);
                        ResponseHandler.Utilities.StatusCode invalidInput = new MessageCode().GetStatusCode(errorResponse.status, errorResponse.message, errorResponse.description);
                        throw new HttpResponseException(Request.CreateResponse((HttpStatusCode)Convert.ToInt32(errorResponse.status.Split('.')[0]), invalidInput));
                    }
                    return Ok();
                }
                else
                {
                    ResponseHandler.Utilities.StatusCode invalidInput = new MessageCode().GetStatusCode("500", "Server error", "Error occurred during execution");
                    throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, invalidInput));
                }
            }
        }
        /// <summary>
        /// Returns "Forbidden" when a scanned device does not match the configured device name, 12NC or software version.
        /// </summary>
        private string ValidateScannedDevice(DevicePayloadToDCSWithToken nfcDeviceAesProperty, List<Device> deviceList)
        {
            // Compares with ordinal string equality, so two nulls match but 1.0 and 1.00 do not,
            // and iv is not compared. A later matching device does not clear an earlier mismatch.
            // When every device matches, the result is an empty string.
            string statusCode = string.Empty;
            foreach (var item in deviceList)
            {
                if (nfcDeviceAesProperty.deviceName != item.deviceMetadata.deviceName ||
                    nfcDeviceAesProperty.device12nc != item.deviceMetadata.device12nc ||
                    nfcDeviceAesProperty.deviceSwVersion != item.deviceMetadata.deviceSwVersion)
                {
                    statusCode = "Forbidden";
                }
            }
            return statusCode;
        }

        private async Task<bool> ValidateDirtyBits(string peripheralId, string peripheralInterface, List<Device> deviceList, DevicePayloadToDCSWithToken featureConfig)
        {
            // Same coverage rule as the parallel check, on a client this method creates and
            // disposes. When the object body deserializes to null, it is relayed as a backend
            // error with the status prefix as the HTTP code.
            bool status = true;
            string peripheralUrl = config.AppSettings.Settings["DCSURL"].Value;
            using (RestClient client = new RestClient(peripheralUrl))
            {
                foreach (var device in deviceList)
                {
                    string deviceId = device.GetDeviceId();
                    RestRequest corruptRequest = new RestRequest($"device/v1/{peripheralInterface}/{peripheralId}/{deviceId}/memorybanks/corrupt", Method.Get);
                    RestResponse dirtyBitsResponse = await client.ExecuteGetAsync(corruptRequest);
                    if (dirtyBitsResponse.Content != null)
                    {
                        JToken jTokenCorrupt = JToken.Parse(dirtyBitsResponse.Content);
                        if (jTokenCorrupt is JObject)
                        {
                            DeviceMemoryBanks deviceMemoryBanks = JsonConvert.DeserializeObject<DeviceMemoryBanks>(dirtyBitsResponse.Content);
                            if (deviceMemoryBanks != null)
                            {
                                if (deviceMemoryBanks.memoryBanks != null)
                                {
                                    if (deviceMemoryBanks.memoryBanks.Count() > 0)
                                    {
                                        List<MemoryBankAll> memoryBanks = deviceMemoryBanks.memoryBanks
                                       .Where(x =>
                                           (featureConfig.properties != null && featureConfig.properties.Any(y => y.memoryBankId == x.memoryBankId)) ||
                                           (featureConfig.directConfiguration != null && featureConfig.directConfiguration.properties != null && featureConfig.directConfiguration.properties.Any(z => z.memoryBankId == x.memoryBankId))
                                       ).ToList();
                                        if (memoryBanks.Count != deviceMemoryBanks.memoryBanks.Count())
                                            status = false;
                                    }
                                }
                            }
                            else
                            {
                                ResponseHandler.Utilities.StatusCode response = JsonConvert.DeserializeObject<ResponseHandler.Utilities.StatusCode>(dirtyBitsResponse.Content);
                                ResponseHandler.Utilities.StatusCode error = new MessageCode().GetStatusCode(response.status, response.message, response.description);
                                throw new HttpResponseException(Request.CreateResponse((HttpStatusCode)Convert.ToInt32(response.status.Split('.')[0]), error));
                            }
                        }
                    }
                   
                }
            }
            return status;
        }

        private async Task<string> UpdateMemoryBanks(string peripheralId, string peripheralInterface, List<Device> deviceList, DevicePayloadToDCSWithToken featureConfig, bool isNfc = true, bool verify = false)
        {
            // All devices share one client created here. For an NFC write whose configuration has
            // a pwmDevice, an empty ciphertext throws 400.17 only after that device's PUT has
            // already succeeded, and earlier devices stay written. isNfc defaults to true when a
            // caller omits it.
            string statusCode = string.Empty;
            string peripheralUrl = config.AppSettings.Settings["DCSURL"].Value;
            using (RestClient client = new RestClient(peripheralUrl))
            {
                foreach (var device in deviceList)
                {
                    string deviceId = device.GetDeviceId();
                    var initialUpdateResponse = await UpdateMemoryBanksAll(client, peripheralId, peripheralInterface, deviceId, featureConfig, verify);
                    if (initialUpdateResponse.IsSuccessful && isNfc && featureConfig.pwmDevice != null)
                    {
                        if (!string.IsNullOrEmpty(featureConfig.pwmDevice.ciphertext))
                        {
                            featureConfig.pwmDeviceConfiguration = JsonConvert.DeserializeObject<PwmDeviceConfiguration>(initialUpdateResponse.Content);
                            var updateResponse = JsonConvert.DeserializeObject<PwmResponseWrapper>(initialUpdateResponse.Content);
                            featureConfig.pwmDeviceConfiguration = updateResponse.pwmDevice;

                            // Check if the device is PWM-ALO
                            if (IsPwmAloDevice(featureConfig))
                            {
                                await UpdateFormattedMemoryBanks(client, peripheralId, peripheralInterface, deviceId, featureConfig);
                            }
                        }
                        else
                        {
                            var badRequestResponse = new MessageCode().GetStatusCode("400.17", "Bad request", "Malformed input data");
                            throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.BadRequest, badRequestResponse));
                        }
                    }
                   // A write whose message is not OK, Created or Partial content throws here and
                   // stops the loop. Otherwise only the last device's message is returned.
                   statusCode = await HandleFinalResponse(initialUpdateResponse);
                }
                return statusCode;
            }
        }

        private bool IsPwmAloDevice(DevicePayloadToDCSWithToken config)
        {
            // The parameter hides the config field inside this method. A missing configuration or
            // device type returns false, and the type match ignores case.
            var pwmConfig = config.pwmDeviceConfiguration;
            if (pwmConfig == null)
            {
                return false;
            }

            return pwmConfig.pwmDeviceType?.Equals("PWM-ALO", StringComparison.OrdinalIgnoreCase) == true;
        }

        private async Task<RestResponse> UpdateMemoryBanksAll(RestClient client, string peripheralId, string peripheralInterface, string deviceId, DevicePayloadToDCSWithToken featureConfig, bool verify = false)
        {
            // The body is the JSON text of the whole configuration, including any
            // pwmDeviceConfiguration and formattedProperties left over from an earlier device. The
            // response is returned whatever its status; callers test IsSuccessful and pass it to
            // HandleFinalResponse.
            var request = new RestRequest($"device/v1/{peripheralInterface}/{peripheralId}/{deviceId}/memorybanks", Method.Put)
                .AddBody(JsonConvert.SerializeObject(featureConfig));

            // DALI-specific query parameter telling the backend whether to perform
            // read-back verification after the PUT.
            if (string.Equals(peripheralInterface, "dali", StringComparison.OrdinalIgnoreCase))
            {
                request.AddQueryParameter("verify", verify ? "true" : "false");
            }

            return await client.ExecutePutAsync(request);
        }

        private async Task UpdateFormattedMemoryBanks(RestClient client, string peripheralId, string peripheralInterface, string deviceId, DevicePayloadToDCSWithToken featureConfig)
        {
            // Reads the formatted values of the banks listed in
            // pwmDeviceConfiguration.readMemoryBanks, then writes the PWM control and AOC banks
            // from them. Example: read banks X and Y give the body
            // {"idNames":[{"memoryBankId":X},{"memoryBankId":Y}]}.
            var memoryBankIds = featureConfig.pwmDeviceConfiguration.readMemoryBanks
            .Select(bank => new { memoryBankId = bank.memoryBankId })
            .ToList();

            var idsobject = new { idNames = memoryBankIds };

            // Build POST /formatted request with JSON body
            var formattedRequest = new RestRequest($"device/v1/{peripheralInterface}/{peripheralId}/{deviceId}/memorybanks/formatted", Method.Post)
                .AddHeader("Content-Type", "application/json")
                .AddJsonBody(idsobject);

            var getFormattedResponse = await client.ExecuteAsync(formattedRequest);

            // ThrowHttpError always throws, so a failed read stops here and no PWM write is sent.
            if (!getFormattedResponse.IsSuccessful)
                ThrowHttpError(getFormattedResponse);

            // Parse the formatted memory banks response
            var parsedFormatted = JsonConvert.DeserializeObject<DevicePayloadToDCSWithToken>(getFormattedResponse.Content);
            // A null parse leaves formattedProperties null, which makes the payload below fall
            // back to current 0 and enabled true.
            featureConfig.formattedProperties = parsedFormatted?.formattedProperties;

            // Calculate pulse width and enable flag
            int pulseWidth = PwmCalculator.CalculatePulseWidth(featureConfig);
            bool enablePwmCont = PwmCalculator.ShouldEnablePwmControl(featureConfig);

            // Build PWM payload
            var pwmUpdatePayload = BuildPwmUpdatePayload(featureConfig, pulseWidth, enablePwmCont);

            // Send PUT to /formatted to apply PWM settings
            var pwmUpdateRequest = new RestRequest($"device/v1/{peripheralInterface}/{peripheralId}/{deviceId}/memorybanks/formatted", Method.Put)
                .AddHeader("Content-Type", "application/json")
                .AddJsonBody(pwmUpdatePayload);

            var updateFormattedResponse = await client.ExecuteAsync(pwmUpdateRequest);

            // A failed write is relayed as the backend's error. On success nothing is returned,
            // and the caller goes on to HandleFinalResponse with the earlier memory bank PUT
            // response.
            if (!updateFormattedResponse.IsSuccessful)
                ThrowHttpError(updateFormattedResponse);
        }

        /// <summary>
        /// Turns the write response into a status message. An empty body gives an empty string, or
        /// a 500 when the write failed, a message outside AllowedMessages throws, and valid JSON
        /// that is not an object is returned as compact text.
        /// </summary>
        private async Task<string> HandleFinalResponse(RestResponse apiResponse)
        {
            // A blank body from a successful write gives an empty status, which callers treat as
            // neither success nor partial.
            if (string.IsNullOrWhiteSpace(apiResponse.Content))
            {
                if (!apiResponse.IsSuccessful)
                    throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, new MessageCode().GetStatusCode("500", "Server error", "Error occurred during execution")));
                return string.Empty;
            }

            try
            {
                var jsonToken = JToken.Parse(apiResponse.Content);
                if (jsonToken is JObject jsonObject)
                {
                    var statusCodeMBAll = jsonObject.ToObject<StatusCodeMBAll>();
                    if (statusCodeMBAll == null)
                        return string.Empty;
                    // A missing message counts as an empty one and is rejected.
                    if (!AllowedMessages.Contains(statusCodeMBAll.message ?? string.Empty))
                    {
                        // The HTTP code comes from the part before the first dot: status 409.2
                        // gives 409, and a missing or non-numeric status keeps 400.
                        int exceptionStatus = 400;
                        if (!string.IsNullOrWhiteSpace(statusCodeMBAll.status))
                        {
                            string statusPart = statusCodeMBAll.status.Split('.')[0];
                            if (int.TryParse(statusPart, out int parsed))
                                exceptionStatus = parsed;
                        }
                        var statusCode = new MessageCode().GetStatusCode(statusCodeMBAll.status, statusCodeMBAll.message, statusCodeMBAll.description);
                        throw new HttpResponseException(Request.CreateResponse((HttpStatusCode)exceptionStatus, statusCode));
                    }

                    // Return the message so caller can check for PWM/Partial content
                    return statusCodeMBAll.message ?? string.Empty;
                }
                // Example: a body of [1, 2] returns [1,2], which none of the callers' status tests
                // match.
                return jsonToken.ToString(Formatting.None);
            }
            catch (JsonReaderException)
            {
                // Only JSON syntax errors land here; the HttpResponseException thrown above passes
                // through unchanged.
                throw new HttpResponseException(Request.CreateErrorResponse(System.Net.HttpStatusCode.BadRequest, "Invalid JSON format."));
            }
        }

        private void ThrowHttpError(RestResponse response)
        {
            // Expects a JSON error object whose status starts with a number, such as 400.17, which
            // becomes the HTTP code. The full status, message and description go into the body,
            // and the method always throws.
            var err = JsonConvert.DeserializeObject<ResponseHandler.Utilities.StatusCode>(response.Content);
            var statusCode = new MessageCode().GetStatusCode(err.status, err.message, err.description);
            throw new HttpResponseException(Request.CreateResponse((HttpStatusCode)Convert.ToInt32(err.status.Split('.')[0]), statusCode));
        }

        /// <summary>
        /// Write messages accepted ignoring case. Any other message from a memory bank write
        /// becomes an error in HandleFinalResponse.
        /// </summary>
        private static readonly HashSet<string> AllowedMessages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "OK", "Partial content", "Created" };

        private DevicePayloadToDCSWithToken BuildPwmUpdatePayload(
        DevicePayloadToDCSWithToken baseConfig,
        int pulseWidth,
        bool enable)
        {
            // The AOC bank is found by ID 114-0 or by name AOC, and its current and enabled values
            // are echoed back unchanged. Without it they default to 0 and true.
            var pwmProperty = baseConfig.formattedProperties?
                .FirstOrDefault(p =>
                    p.memoryBankId == "114-0" ||
                    p.memoryBankName == "AOC");


            int current = 0;
            bool enabled = true;
            if (pwmProperty != null && pwmProperty.parameters != null)
            {
                if (pwmProperty.parameters.TryGetValue("current", out var currentObj))
                    current = Convert.ToInt32(currentObj);
                if (pwmProperty.parameters.TryGetValue("enabled", out var enabledObj))
                    enabled = Convert.ToBoolean(enabledObj);
            }

            // Only name, 12NC, software version, interface, iv, metadata and owp are copied;
            // properties, directConfiguration and the PWM members are left out, so the PUT carries
            // exactly two formatted banks. Example: AOC current 350 and enabled false, with pulse
            // width 20 and enable true, give 149-0 with enabled true and pulseWidth 20, and 114-0
            // with enabled false and current 350.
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
                memoryBankId = "149-0",
                memoryBankName = "PWM control setting",
                parameters = new Dictionary<string,object>
                {
                    { "enabled", enable     },
                    { "pulseWidth", pulseWidth}
                }
            },
            new FormattedProperty
            {
                memoryBankId = "114-0",
                memoryBankName = "AOC",
                parameters = new Dictionary<string,object>
                {
                    { "enabled", enabled },
                    { "current", current }
                }
            }
                }
            };
        }
    }
}

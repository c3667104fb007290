/*
 * Gathers the devices of one or more peripherals by asking the DCS backend about each one in
 * parallel and merging the answers. The comma-separated ids are parsed, each is resolved to an
 * interface through the peripheral resolver, and one GET per resolved peripheral is sent to the
 * DCS URL from the application settings. Successful array answers are pooled into thread-safe
 * bags. Error objects are kept aside and used only when no peripheral returned any data. A
 * separate action answers the devices path that has no peripheral id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using FeaturesConfiguration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using WorkflowAPI.ResponseHandler;
using WorkflowAPI.ResponseHandler.Utilities;
using WorkflowAPI.Services;

namespace WorkflowAPI.Controllers.Peripheral
{
    [RoutePrefix("mowfapi/peripheral/v1")]
    /** <remarks>API Controller Class</remarks>
     * <version>DCS 2.0</version>
     * <permission cref="System.Web.Http.ApiController">Public Class</permission>
    */
    public class GetDevicesController : ApiController
    {
        /// <summary>
        /// Opened from the executable's configuration whenever a controller is created; Web API
        /// makes a controller per request, so the file is read per request.
        /// </summary>
        private Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

        private readonly IPeripheralResolver _peripheralResolver;

        public GetDevicesController()
        {
            _peripheralResolver = new PeripheralResolver();
        }

        [Route("{peripheralId}/devices")]
        [HttpGet]
        // GET: Get Devices for one or more peripherals
        // <param name="peripheralId"> Comma separated peripheral Ids</param>
        // <param name="inventory"> Inventory query param (true/false)</param>
        // <param name="refresh"> Refresh query param (true/false)</param>
        // <returns>The response includes a list of devices, with each device listed with details such as deviceId, deviceName, deviceSerialNumber etc</returns>
        public async Task<IHttpActionResult> GetDevices(string peripheralId, string inventory = null, string refresh = null)
        {
            string DCSServerUrl = config.AppSettings.Settings["DCSURL"].Value;

            // 1. Split the input into a list
            var ids = ParsePeripheralIds(peripheralId);

            // 2. Resolve Interfaces
            var peripheralMap = await ResolvePeripheralsAsync(ids);

            // Ids that resolve to no interface are dropped, so 404 comes only when none resolves,
            // e.g. "a,b" with both unknown; one known id is enough to go on.
            if (peripheralMap.Count == 0)
            {
                MessageCode messageCodePeripheral = new MessageCode();
                StatusCode statusCodePeripheral = messageCodePeripheral.GetStatusCode("404", "Not found", "Peripheral not found");
                return Content(HttpStatusCode.NotFound, statusCodePeripheral);
            }

            // Prepare Query Params
            bool isInventory = inventory == "true";
            // Only the exact lowercase string "true" switches a flag on; "True" or "1" count as
            // false.
            bool isRefresh = refresh == "true";

            var allDevices = new ConcurrentBag<Device>();
            var allDeviceIds = new ConcurrentBag<DeviceId>();
            var dcsErrors = new ConcurrentBag<StatusCode>();

            // 3. Execute Parallel Requests to DCS
            var tasks = peripheralMap.Select(async (rp) =>
            {
                using (var client = new RestClient(DCSServerUrl))
                {
                    // Construct URL
                    var queryParams = new List<string>();
                    if (isInventory) queryParams.Add("inventory=true");
                    if (isRefresh) queryParams.Add("refresh=true");
                    // With neither flag set, refresh=true is still sent: no flags give
                    // "refresh=true", inventory alone gives "inventory=true", both give
                    // "inventory=true&refresh=true".
                    if (queryParams.Count == 0) queryParams.Add("refresh=true");

                    string queryString = string.Join("&", queryParams);
                    // The path puts the resolved interface first and the peripheral id second,
                    // e.g. peripheral/v1/{interface}/{id}/devices.
                    var restRequest = new RestRequest($"peripheral/v1/{rp.Value}/{rp.Key}/devices?{queryString}", Method.Get);

                    RestResponse response = await client.ExecuteGetAsync(restRequest);

                    if (response.Content != null)
                    {
                        JToken token;
                        try
                        {
                            token = JToken.Parse(response.Content);
                        }
                        catch (JsonReaderException)
                        {
                            // A body that is not JSON, such as an error page, drops this
                            // peripheral like a missing body, and the others are still merged.
                            return;
                        }
                        // An array is success data and an object is an error report; any other
                        // JSON token, such as a bare string, adds nothing for this peripheral.
                        if (token is JArray)
                        {
                            // Response is Array -> Success
                            if (isInventory)
                            {
                                var deviceIds = JsonConvert.DeserializeObject<List<DeviceId>>(response.Content);
                                if (deviceIds != null) foreach (var d in deviceIds) allDeviceIds.Add(d);
                            }
                            else
                            {
                                var devices = JsonConvert.DeserializeObject<List<Device>>(response.Content);
                                if (devices != null) foreach (var d in devices) allDevices.Add(d);
                            }
                        }
                        else if (token is JObject)
                        {
                            // Response is Error Object
                            var errorObj = JsonConvert.DeserializeObject<StatusCode>(response.Content);
                            // Error objects without a status are ignored, so they cannot become
                            // the reported error below.
                            if (errorObj != null && !string.IsNullOrWhiteSpace(errorObj.status))
                            {
                                dcsErrors.Add(errorObj);
                            }
                        }
                    }
                }
            });

            // All peripherals are awaited before any bag is read, so the bags are complete here.
            await Task.WhenAll(tasks);

            // 4. Process Results
            if (isInventory)
            {
                // Any data wins: if at least one peripheral returned entries, errors from the
                // others are dropped and the merged list, in no defined order, is returned with
                // 200.
                if (allDeviceIds.Count > 0) return Ok(allDeviceIds.ToList());
            }
            else
            {
                if (allDevices.Count > 0) return Ok(allDevices.ToList());
            }

            // If we reach here, we have no success data.
            // Check if we have an error to report.
            var firstError = dcsErrors.FirstOrDefault();
            // ConcurrentBag has no defined order, so with several errors the one reported is not
            // fixed.
            if (firstError != null)
            {
                MessageCode msgCode = new MessageCode();
                StatusCode codeStatus = msgCode.GetStatusCode(firstError.status, firstError.message, firstError.description);

                // The HTTP code is the part of status before the first dot, so "404.1" gives 404;
                // a status that is not a number, such as "n/a", falls back to 404.
                int statusCode = int.TryParse(firstError.status.Split('.')[0], out int res) ? res : 404;
                return Content((HttpStatusCode)statusCode, codeStatus);
            }

            // Fallback Generic Error
            MessageCode msgCodeGeneric = new MessageCode();
            // Reached when every peripheral returned an empty array, no body, unparsable JSON or
            // an error without status.
            StatusCode codeStatusGeneric = msgCodeGeneric.GetStatusCode("500", "Server error", "Error occurred during execution");
            return Content(HttpStatusCode.InternalServerError, codeStatusGeneric);
        }

        [Route("devices")]
        [HttpGet]
        public IHttpActionResult GetDevicesFilter()
        {
            MessageCode messageCode = new MessageCode();
            // The sub-code "400.1" stays in the body while the HTTP status is plain 400.
            StatusCode statusCode = messageCode.GetStatusCode("400.1", "Bad request", "Peripheral id missing");
            return Content(HttpStatusCode.BadRequest, statusCode);
        }

        // Helper: Parse comma separated IDs into a list
        private List<string> ParsePeripheralIds(string peripheralId)
        {
            // Empty pieces are dropped by the split and again after trimming, so " a, ,b," gives
            // ["a","b"].
            return peripheralId
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => id.Trim())
                .Where(id => !string.IsNullOrEmpty(id))
                .ToList();
        }

        private async Task<Dictionary<string, string>> ResolvePeripheralsAsync(List<string> peripheralIds)
        {
            // Keys ignore case, so "A" and "a" end up as one entry holding whichever write came
            // last, and a repeated id is sent to DCS only once.
            var results = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var tasks = peripheralIds.Select(async pId =>
            {
                string iFace = await _peripheralResolver.ResolvePeripheralInterfaceAsync(pId);
                if (!string.IsNullOrEmpty(iFace))
                {
                    results[pId] = iFace;
                }
            });

            await Task.WhenAll(tasks);
            return results.ToDictionary(kv => kv.Key, kv => kv.Value);
        }

    }
}

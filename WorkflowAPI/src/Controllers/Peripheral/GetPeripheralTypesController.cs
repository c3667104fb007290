/*
 * Fetches the list of peripheral types from the DCS backend and relays it. A non-empty JSON array
 * is returned with 200. An empty array or an error object becomes a 404 with sub-code 404.1, and a
 * response with no content becomes a 500.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using WorkflowAPI.ResponseHandler;
using WorkflowAPI.ResponseHandler.Utilities;
using FeaturesConfiguration;

namespace WorkflowAPI.Controllers.Peripheral
{
    /** <remarks>API Controller Class</remarks>
     * <version>DCS 2.0</version>
     * <permission cref="System.Web.Http.ApiController">Public Class</permission>
    */
    [RoutePrefix("mowfapi/peripheral/v1")]
    public class GetPeripheralTypesController : ApiController
    {
        /// <summary>
        /// Read from the executable's configuration when the controller is created; its DCSURL
        /// setting supplies the backend base address.
        /// </summary>
        private Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

        [Route("types")]
        [HttpGet]
        // GET: Get Peripheral Types
        // <returns>The response will be shown with peripheralTypes</returns>
        public async Task<IHttpActionResult> GetPeripheralTypes()
        {
            List<ReaderPeripheralProperty> peripheralProperties = new List<ReaderPeripheralProperty>();          
            string DCSServerUrl = config.AppSettings.Settings["DCSURL"].Value;
            using (var client = new RestClient(DCSServerUrl))
            {
                var peripheralTypesRequest = new RestRequest("peripheral/v1/types", Method.Get);
                // The timeout is 1000 seconds, about 16.7 minutes, so a stalled backend can hold
                // this request that long.
                peripheralTypesRequest.Timeout = TimeSpan.FromSeconds(1000);
                RestResponse peripheralTypesResponse = await client.ExecuteGetAsync(peripheralTypesRequest);
                // Content is null only when nothing came back.
                if (peripheralTypesResponse.Content != null)
                {
                    JToken responsePayload;
                    try
                    {
                        responsePayload = JToken.Parse(peripheralTypesResponse.Content);
                    }
                    catch (JsonReaderException)
                    {
                        // An empty or non-JSON body, such as an error page, is a backend error.
                        responsePayload = new JObject();
                    }
                    // Any JSON token other than an array or object, such as a bare number, skips
                    // both branches and yields 200 with an empty list.
                    if (responsePayload is JArray)
                    {
                        List<ReaderPeripheralProperty> peripheralTypes = JsonConvert.DeserializeObject<List<ReaderPeripheralProperty>>(peripheralTypesResponse.Content);
                        // Deserializing "[]" gives an empty list, which is reported as 404.1
                        // rather than as an empty 200.
                        if (peripheralTypes.Count > 0)
                            peripheralProperties = peripheralTypes;
                        else
                        {
                            MessageCode messageCodePeripheral = new MessageCode();
                            StatusCode codeStatusPeripheral = messageCodePeripheral.GetStatusCode("404.1", "Not found", "Peripheral not found");
                            // Thrown rather than returned; Web API turns the exception into the
                            // 404 response it carries.
                            throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.NotFound, codeStatusPeripheral));
                        }
                    }
                    else if (responsePayload is JObject)
                    {
                        // This branch also catches the empty JObject set when the body did not
                        // parse, so a malformed answer ends as 404.1 here.
                        MessageCode messageCodePeripheral = new MessageCode();
                        StatusCode codeStatusPeripheral = messageCodePeripheral.GetStatusCode("404.1", "Not found", "Peripheral not found");
                        throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.NotFound, codeStatusPeripheral));
                    }
                    return Ok(peripheralProperties);
                }
                else
                {
                    // This is the only explicit 500; every parsed reply ends in 200 or 404 above.
                    MessageCode messageCode = new MessageCode();
                    StatusCode statusCode = messageCode.GetStatusCode("500", "Server error", "Error occurred during execution");
                    return Content(HttpStatusCode.InternalServerError, statusCode);
                }

            }
        }
    }
}

/*
 * Handles saving and removing the single stored features configuration for a device over HTTP. A
 * POST needs a content type and a body, accepts only a json subtype, deletes any stored
 * configuration and then creates the new one. A DELETE removes the stored configuration unless
 * none is held. Both answer 204 on success and a status body built by MessageCode on failure. A
 * catch-all action answers 400 to POST or DELETE on shortened or truncated paths under the same
 * prefix.
 */
using log4net;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using WorkflowAPI.ResponseHandler;
using WorkflowAPI.ResponseHandler.Utilities;
using FeaturesConfiguration;
using System.Net.Http.Headers;

namespace WorkflowAPI.Controllers.FeaturesConfiguration
{
    /** <remarks>API Controller Class</remarks>
     * <version>DCS 2.0</version>
     * <permission cref="System.Web.Http.ApiController">Public Class</permission>
    */
    [RoutePrefix("mowfapi/device/v1")]
    public class FeaturesConfigurationController : ApiController
    {
        [Route("features/configuration")]
        [HttpPost]
        // POST: Save Features Configuration
        public Task<IHttpActionResult> UploadFeaturesConfiguraiton([FromBody] DevicePayloadToDCSWithToken nfcDeviceAesPropertyForWrite)
        {
            // The method is not async, so each HttpResponseException below is raised synchronously
            // and Web API sends the response it carries instead of a Task result.
            MediaTypeHeaderValue contetType = Request.Content.Headers.ContentType;
            // Either missing rejects here, so a request with a header but no body is not saved.
            if (contetType == null || nfcDeviceAesPropertyForWrite == null)
            {
                MessageCode messageCodeRequest = new MessageCode();
                StatusCode codeStatusRequest = messageCodeRequest.GetStatusCode("400", "Bad request", "Request not supported");
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.BadRequest, codeStatusRequest));
            }
            // MediaType holds only the type and subtype without parameters, so "application/json;
            // charset=utf-8" yields "json".
            string mediaType = contetType.MediaType.Split(new[] { '/' })[1];
            if (!CheckFeaturesConfigurationMediaType(mediaType))
            {
                MessageCode messageCode = new MessageCode();
                StatusCode codeStatus = messageCode.GetStatusCode("415", "Unsupported Media Type", "Configuration not of the correct data format");
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.UnsupportedMediaType, codeStatus));
            }

            // Any stored configuration is removed first so that at most one exists after the save.
            // A failed create answers 500.
            if (CheckFeaturesConfigurationAvailable())
            {
                new FeaturesConfigurations().DeleteFeaturesConfiguration();
            }

            bool featuresConfigurationStatus = new FeaturesConfigurations().CreateFeaturesConfiguration(nfcDeviceAesPropertyForWrite);
            if (!featuresConfigurationStatus)
            {
                StatusCode codeStatusCreate = new MessageCode().GetStatusCode("500", "Server error", "Error occurred during execution");
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, codeStatusCreate));
            }

            // 204 carries no body, so a client sees success only through the status.
            return Task.FromResult<IHttpActionResult>(StatusCode(HttpStatusCode.NoContent));
        }

        // Check Features Configration MediaType
        // <returns>Response status</returns>
        private bool CheckFeaturesConfigurationMediaType(string contetType)
        {
            bool featuresConfigurationStatus = true;
            // Only the subtype is compared, without case, so "application/json" and
            // "application/JSON" pass but "application/merge-patch+json" is refused with 415.
            if (!string.Equals(contetType, "json", StringComparison.OrdinalIgnoreCase))
            {
                featuresConfigurationStatus = false;
            }
            return featuresConfigurationStatus;
        }

        // Check is there any existing Features configuration available
        // <returns>Response status</returns>
        private bool CheckFeaturesConfigurationAvailable()
        {
            bool isConfigAvailable = false;
            // Any non-null stored object counts as available, so an object whose fields are all
            // empty is still deleted before a POST, unlike the DELETE action below, which treats
            // it as absent.
            DevicePayloadToDCSWithToken storedFeaturesConfigurtionKeys = new FeaturesConfigurations().GetFeaturesConfiguration();
            if (storedFeaturesConfigurtionKeys != null)
            {
                isConfigAvailable = true;
            }
            return isConfigAvailable;
        }
        // DELETE: Delete Features Configuration
        [Route("features/configuration")]
        [HttpDelete]
        public IHttpActionResult DeleteFeaturesConfiguration()
        {
            DevicePayloadToDCSWithToken losDCSConfig = new FeaturesConfigurations().GetFeaturesConfiguration();
            // A stored object whose four identifying fields are all empty counts as no
            // configuration, and the client sees a bare 304.
            if (losDCSConfig == null || (losDCSConfig != null && string.IsNullOrEmpty(losDCSConfig.device12nc) && string.IsNullOrEmpty(losDCSConfig.deviceName) && string.IsNullOrEmpty(losDCSConfig.deviceSwVersion) && string.IsNullOrEmpty(losDCSConfig.iv)))
            {
                return StatusCode(HttpStatusCode.NotModified);
            }
            // Only reached when at least one of the four fields is set, so a false result means a
            // held configuration could not be removed and is answered 500.
            bool status = new FeaturesConfigurations().DeleteFeaturesConfiguration();
            if (!status)
            {
                StatusCode codeStatusDelete = new MessageCode().GetStatusCode("500", "Server error", "Error occurred during execution");
                // This action returns results rather than throwing, so the 500 is built with
                // Content and still carries the same StatusCode body shape as the POST errors.
                return Content(HttpStatusCode.InternalServerError, codeStatusDelete);
            }
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// These routes sit under mowfapi/device/v1 and cover near misses of
        /// features/configuration, such as features/config or a bare configuration; POST or DELETE
        /// on them gets 400 with the same "Request not supported" body as a missing header or body.
        /// </summary>
        [Route("configuration")]
        [Route("configuratio")]
        [Route("config")]
        [Route("features/config")]
        [Route("features/configuratio")]
        [HttpPost]
        [HttpDelete]
        public IHttpActionResult FeaturesConfiguraitonFilter()
        {
            MessageCode messageCode = new MessageCode();
            StatusCode statusCode = messageCode.GetStatusCode("400", "Bad request", "Request not supported");
            return Content(HttpStatusCode.BadRequest, statusCode);
        }
    }
}

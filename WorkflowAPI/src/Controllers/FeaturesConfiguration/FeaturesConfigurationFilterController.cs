/*
 * Answers 400 with a "Request not supported" status body to POST or DELETE on paths under
 * mowfapi/device that lack the v1 segment, such as features/configuration, or that stop at v1
 * itself.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using WorkflowAPI.ResponseHandler.Utilities;
using WorkflowAPI.ResponseHandler;
using log4net;

namespace WorkflowAPI.Controllers.FeaturesConfiguration
{
    [RoutePrefix("mowfapi/device")]
    /** <remarks>API Controller Class</remarks>
     * <version>DCS 2.0</version>
     * <permission cref="System.Web.Http.ApiController">Public Class</permission>
    */
    public class FeaturesConfigurationFilterController : ApiController
    {

        [Route("v1")]
        [Route("features")]
        [Route("features/configuration")]
        [Route("features/configuratio")]
        [Route("features/config")]
        [Route("configuration")]
        [Route("configuratio")]
        [Route("config")]
        [HttpPost]
        [HttpDelete]
        public IHttpActionResult FeaturesConfiguraitonFilter()
        {
            MessageCode messageCode = new MessageCode();
            StatusCode statusCode = messageCode.GetStatusCode("400", "Bad request", "Request not supported");
            // The body comes from MessageCode with code "400", matching the catch-all in the v1
            // controller, so both sets of near-miss paths look alike to a client.
            return Content(HttpStatusCode.BadRequest, statusCode);
        }

    }
}

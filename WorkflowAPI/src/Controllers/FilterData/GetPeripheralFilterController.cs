/*
 * Two Web API controllers catch GET requests on paths under mowfapi/peripheral and mowfapi/server
 * that have no working handler. Each one answers with HTTP 400 and a MessageCode body saying the
 * request is not supported.
 */
using System.Net;
using System.Web.Http;
using WorkflowAPI.Controllers.Server;
using WorkflowAPI.ResponseHandler;
using WorkflowAPI.ResponseHandler.Utilities;

namespace WorkflowAPI.Controllers.FilterData
{
    /// <summary>
    /// Include the API for informational HTTP GET request to WorkflowAPI
    /// </summary>
    [RoutePrefix("mowfapi/peripheral")]
    public class GetPeripheralFilterController : ApiController
    {

        /// <summary>
        /// Every listed route maps to this one action, including the empty one that is
        /// mowfapi/peripheral itself, so each of these paths gets the same rejection.
        /// </summary>
        [HttpGet]
        [Route("")]
        [Route("device")]
        [Route("v1/device")]
        [Route("type")]
        [Route("v1/type")]
        [Route("devices")]
        [Route("types")]
        [Route("v1")]
        public IHttpActionResult GetPeripheralTypesFilter()
        {
            // GetStatusCode takes the code as a string; the HTTP status set on the next line has
            // to be kept in step with this "400" by hand.
            var response = new MessageCode().GetStatusCode("400", "Bad request", "Request not supported");
            return Content(HttpStatusCode.BadRequest, response);
        }

    }


    /// <summary>
    /// Include the API for informational HTTP GET request to WorkflowAPI
    /// </summary>
    [RoutePrefix("mowfapi/server")]
    public class GetServerFilterController : ApiController
    {
        /// <summary>
        /// These routes stop short of v1/status, which GetServerStatusController serves at
        /// mowfapi/server/v1/status; a request to mowfapi/server/status is answered here instead.
        /// </summary>
        [HttpGet]
        [Route("")]
        [Route("status")]
        [Route("v1")]
        [Route("v1/statu")]
        [Route("statu")]
        public IHttpActionResult GetServerStatusFilter()
        {
            var response = new MessageCode().GetStatusCode("400", "Bad request", "Request not supported");
            return Content(HttpStatusCode.BadRequest, response);
        }
    }
}

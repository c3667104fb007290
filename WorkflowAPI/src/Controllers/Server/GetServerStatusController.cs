using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using WorkflowAPI.ResponseHandler;
using WorkflowAPI.ResponseHandler.Utilities;
using RestSharp;
using System.Net.WebSockets;
using System.Threading;

namespace WorkflowAPI.Controllers.Server
{
    /// <summary>
    /// Inclued the API for GET request to WorkflowAPI for get the Server Status like Active and Down
    /// </summary>
    [RoutePrefix("mowfapi/server/v1")]
    public class GetServerStatusController : ApiController
    {
        private System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);


        /// <summary>
        ///  Request the server status default method
        /// </summary>
        /// <header>accept = "application/json || application/xml"</header>
        /// <returns>Json/XML String</returns>
        [HttpGet]
        [Route("status")]
        public async Task<IHttpActionResult> GetServerStatus()
        {
            try
            {
                var WorkflowServerStatus = GetWorkflowServerStatus();
                var DCSServerStatus = await GetDCSServerStatus();

                //Create the server status list for the response
                ServerStatus statusResponse = CreateServerStatusList(WorkflowServerStatus, DCSServerStatus);

                // Return Server Status list
                return Ok(statusResponse);
            }
            catch (Exception)
            {
                return Content(HttpStatusCode.BadRequest, "Could not get the response from the server!");
            }
        }

        /// <summary>
        /// A helper method that fetches the Workflow Service Status
        /// </summary>
        /// <returns></returns>
        private ServerStatus GetWorkflowServerStatus()
        {
            var response = new WorkflowServiceDetails().GetServerStatus(true);

            if (response == null)
            {
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not get the response from the server!"));
            }

            return response;
        }

        /// <summary>
        /// A helper method that fetchs the DCS Service  Status
        /// </summary>
        /// <returns></returns>
        private async Task<ServerStatus> GetDCSServerStatus()
        {
            ServerStatus response = new ServerStatus();
            var url = config.AppSettings.Settings["DCSURL"].Value;
            using (var client = new RestClient(url))
            {
                var request = new RestRequest("server/v1/status", Method.Get);
                request.Timeout = TimeSpan.FromSeconds(1000);

                var result = await client.ExecuteGetAsync(request);

                if (!result.IsSuccessful)
                {
                    response = new WorkflowServiceDetails().GetServerStatus(false);
                    if (response == null)
                    {
                        throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, "Could not get the response from the server!"));
                    }
                }
                else
                {
                    response.serverStatus = Enum.GetName(typeof(Status), Status.Active);
                }
            }
            return response;
        }

        /// <summary>
        /// A helper method that creates a List of Server Status
        /// </summary>
        private ServerStatus CreateServerStatusList(ServerStatus WorkflowServerStatus, ServerStatus DCSServerStatus)
        {

            ServerStatus serverStatus = null;
            if (DCSServerStatus != null && DCSServerStatus.serverStatus == Enum.GetName(typeof(Status), Status.SecondaryServerError))
            {
                DCSServerStatus.serverStatus = "Secondary server error";
                serverStatus = DCSServerStatus;
            }
            else
            {
                serverStatus = WorkflowServerStatus;
            }

            return serverStatus;
        }
    }
}

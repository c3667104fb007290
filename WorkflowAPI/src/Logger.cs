/*
 * Action filter that turns a 404 with an empty body, as returned by an action, into a 400 response
 * whose JSON body carries status "400", "Bad request" and "Request not supported".
 */
using System.Web.Http.Filters;
using System.Net;
using Newtonsoft.Json;
using System.Net.Http;
using WorkflowAPI.ResponseHandler.Utilities;
using WorkflowAPI.ResponseHandler;

namespace WorkflowAPI
{
    public class Logger : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            if (actionExecutedContext.Response != null && actionExecutedContext.Response.Content == null && actionExecutedContext.Response.StatusCode == HttpStatusCode.NotFound)
            {
                var statusCode = new MessageCode().GetStatusCode("400", "Bad request","Request not supported");
                               
                    // Throwing HttpResponseException makes Web API send this 400 instead of the
                    // 404; any other response passes on to the base filter.
                    throw new System.Web.Http.HttpResponseException(
                   actionExecutedContext.Request.CreateResponse(HttpStatusCode.BadRequest, statusCode)
                   );
               
            }

            base.OnActionExecuted(actionExecutedContext);
        }
    }
}

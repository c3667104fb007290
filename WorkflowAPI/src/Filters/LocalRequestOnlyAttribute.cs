/*
 * Lets a request reach its action only when Web API marks it as local.
 */
using System.Web.Http;
using System.Web.Http.Controllers;


namespace WorkflowAPI.Filters
{
    public class LocalRequestOnlyAttribute: AuthorizeAttribute
    {
        protected override bool IsAuthorized(HttpActionContext context)
        {
            return context.RequestContext.IsLocal;
        }
    }
}

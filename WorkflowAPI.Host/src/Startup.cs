/*
 * Serves requests through Web API in the OWIN pipeline, with the routes and settings that
 * WebApiConfig registers.
 */
using System.Web.Http;
using Microsoft.Owin;
using Owin;

namespace WorkflowAPI.Host
{
    public class Startup
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            HttpConfiguration config = new HttpConfiguration();
            WebApiConfig.Register(config);

            appBuilder.UseWebApi(config);
        }
    }
}

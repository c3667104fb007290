using System.Configuration;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Filters;
using System.Web.Http.Tracing;
using System.Web.Http.Cors;
using WorkflowAPI.ResponseHandler.Utilities;

namespace WorkflowAPI
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            //Log Writer Configuration
            log4net.Config.XmlConfigurator.Configure();
            //Assign service for custom printing mechanism
            config.Services.Replace(typeof(ITraceWriter),new WorkflowApiTracer());
            config.Filters.Add(new Filters.LocalRequestOnlyAttribute());
            // Only the origins in the CorsOrigins setting may call the API from a web page.
            EnableCorsAttribute cors = new EnableCorsAttribute(ConfigurationManager.AppSettings["CorsOrigins"], "*", "*");
            config.EnableCors(cors);
            // Web API configuration and services
            //Added to Enable API Routing with attribute routing
            config.MapHttpAttributeRoutes();

            //Route Path registration
            config.Routes.MapHttpRoute(
            name: "DefaultApi",
            routeTemplate: "api/{controller}/{action}/{id}",
            defaults: new { id = RouteParameter.Optional}
            );
        }
    }
}

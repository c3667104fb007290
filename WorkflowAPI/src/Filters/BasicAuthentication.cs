using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace WorkflowAPI.Filters
{
    /// <summary>
    /// OnAuthorization intercepts request before hitting the controller..and hence it is ideal
    /// for basic authentication
    /// </summary>
    public class BasicAuthentication : AuthorizationFilterAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            //if requestContext doesnot have header
            var authHeader = actionContext.Request.Headers.Authorization;

            if (authHeader!=null)
            {
                //Get Access Token
                var authenticationToken = actionContext.Request.Headers.Authorization.Parameter;
                //Decode the access token using Base64Decoding and get user name and password
                var decodedAuthenticationToken = Encoding.UTF8.GetString(
                                                 Convert.FromBase64String(authenticationToken));
                var userNamePasswordArray = decodedAuthenticationToken.Split(':');
                var userName = userNamePasswordArray[0];
                var password = userNamePasswordArray[1];

                //Check the username and password
                bool isValid = IsAuthorizedUser(userName,password);
                if (isValid)
                {
                    var principal = new GenericPrincipal(new GenericIdentity(userName), null);
                    Thread.CurrentPrincipal = principal;
                    return;
                }

            }
            //Unauthorized
            HandleUnauthorized(actionContext);
            return;
        }

        #region Private Methods

        /// <summary>
        /// Checks the given credentials against the UserName and Password settings
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool IsAuthorizedUser(string userName, string password)
        {
            return userName == ConfigurationManager.AppSettings["UserName"] && password == ConfigurationManager.AppSettings["Password"];
        }

        /// <summary>
        /// Unauthorized Response
        /// </summary>
        /// <param name="actionContext"></param>
        private static void HandleUnauthorized(HttpActionContext actionContext)
        {
            actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized);
            actionContext.Response.Headers.Add("WWW-Authenticate", "Basic Scheme='Data' location = 'http://localhost:");
        }

        #endregion

    }
}

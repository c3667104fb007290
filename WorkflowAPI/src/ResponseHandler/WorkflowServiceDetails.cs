/*
 * Reports this service's fixed name, version and lifecycle, with a status chosen by whether
 * IsDCSActive is true.
 */
using System;
using WorkflowAPI.Controllers.Server;
using WorkflowAPI.ResponseHandler.Utilities;

namespace WorkflowAPI.ResponseHandler
{
    public class WorkflowServiceDetails : GetServerStatusController
    {
        

        public ServerStatus GetServerStatus(bool IsDCSActive)
        {
            ServerStatus server = new ServerStatus();
            server.serverName = "MOWFAPI G2";
            server.serverSwVersion = "2.1.0";
            server.serverSwLifecycle = "Released";
            // Enum.GetName gives the member name as text, so serverStatus is "Active" or
            // "SecondaryServerError".
            server.serverStatus = IsDCSActive ? Enum.GetName(typeof(Status), Status.Active) : Enum.GetName(typeof(Status), Status.SecondaryServerError);
            return server;

        }
            
    }

}

/*
 * Server description returned as status; WorkflowServiceDetails.GetServerStatus fills all four
 * strings.
 */
using Newtonsoft.Json;

namespace WorkflowAPI.ResponseHandler.Utilities
{
    public class ServerStatus
    {
        public string serverName { get; set; }

        public string serverSwVersion { get; set; }

        public string serverSwLifecycle { get; set; }

        public string serverStatus { get; set; }
    }
}

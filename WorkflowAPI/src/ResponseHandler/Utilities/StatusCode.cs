/*
 * Basic response body of status, message and description, built by MessageCode.GetStatusCode.
 */
using System;

namespace WorkflowAPI.ResponseHandler.Utilities
{
    public class StatusCode
    {
        public String status { get; set; }
        public string message { get; set; }
        public string description { get; set; }
    }
}

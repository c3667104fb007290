/*
 * Response body that adds the memory bank list built by MessageCode.GetStatusCodeMBAll;
 * memorybankIds is null when no list was given.
 */
using FeaturesConfiguration;
using System;
using System.Collections.Generic;

namespace WorkflowAPI.ResponseHandler.Utilities
{
    public class StatusCodeMBAll
    {
        public String status { get; set; }
        public string message { get; set; }
        public string description { get; set; }
        public IEnumerable<MemoryBankAll> memorybankIds { get; set; }
    }
}

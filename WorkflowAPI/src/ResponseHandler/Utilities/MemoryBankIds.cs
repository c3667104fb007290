/*
 * Holds memory bank ids as a list of string-keyed string dictionaries.
 */
using System.Collections.Generic;

namespace WorkflowAPI.ResponseHandler.Utilities
{
    public class MemoryBankIds
    {
         public List<Dictionary<string,string>> memoryBankIds;
    }
}

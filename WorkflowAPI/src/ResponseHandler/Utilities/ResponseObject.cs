/*
 * Result shape with a success flag, a message and memoryBankIds as one string.
 */
namespace WorkflowAPI.ResponseHandler.Utilities
{
    public class ResponseObject
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public string memoryBankIds { get; set; }
    }
}

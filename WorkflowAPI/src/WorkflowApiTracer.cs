/*
 * Web API trace writer that sends each trace record to log4net as a semicolon-separated
 * category;operator;message line.
 */
using System;
using System.Net.Http;
using System.Web.Http.Tracing;

namespace WorkflowAPI
{
    public class WorkflowApiTracer : ITraceWriter
    {
        static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(WorkflowApiTracer));

        public void Trace(HttpRequestMessage request, string category, TraceLevel level, Action<TraceRecord> traceAction)
        {
            TraceRecord rec = new TraceRecord(request, category, level);
            // The caller's action may set the record's message, operator and exception before it
            // is written.
            traceAction(rec);

            //use rec to write the log
            WriteLog(rec);
        }

        static void WriteLog(TraceRecord rec)
        {
            if (rec.Exception == null)
            {
                var msg = rec.Category + ";" + rec.Operator + ";" + rec.Message;
                _logger.Info(msg);
            }
            else
            {
                // Environment.StackTrace is the stack at logging time, not the exception's; the
                // exception itself goes to log4net separately.
                var msg = rec.Category + ";" + rec.Operator + ";" + rec.Message + ";" + Environment.StackTrace;
                _logger.Error(msg, rec.Exception);
            }
        }
    }
}

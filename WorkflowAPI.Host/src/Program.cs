/*
 * Runs the workflow API as a Windows service through Topshelf, which builds a WorkflowService and
 * calls its Start and Stop as the service starts and stops.
 */
using System;
using Topshelf;

namespace WorkflowAPI.Host
{
    internal class Program
    {
        private static void Main()
        {
            try
            {
                HostFactory.Run(hostConfig =>
                {
                    hostConfig.Service<WorkflowService>(serviceConfig =>
                    {
                        serviceConfig.ConstructUsing(name => new WorkflowService());
                        serviceConfig.WhenStarted(tc => tc.Start());
                        serviceConfig.WhenStopped(tc => tc.Stop());
                    });
                    hostConfig.RunAsLocalSystem();

                    hostConfig.SetDescription("This is a Workflow API hosted in a Windows Service");
                    hostConfig.SetDisplayName("Workflow Service");
                    hostConfig.SetServiceName("WorkflowService");
                });
            }
            catch (Exception ex)
            {
                // An exception during host setup or running ends the process immediately and
                // passes the exception on to the failure report.
                Environment.FailFast("Program.cs", ex);
                throw;
            }
        }
    }
}

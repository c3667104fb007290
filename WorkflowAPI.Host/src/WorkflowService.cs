/*
 * Opens the OWIN web host on Start and keeps its handle so that Stop can dispose it.
 */
using System;
using System.Configuration;
using Microsoft.Owin.Hosting;

namespace WorkflowAPI.Host
{
    public class WorkflowService
    {
        private IDisposable _server;

        public void Start()
        {
            var address = ConfigurationManager.AppSettings["Port"];
            // A missing or empty Port setting falls back to 2023, and the + binds every host name.
            var baseAddress = "http://+:" + (string.IsNullOrEmpty(address) ? "2023" : address) + "/";

            // Start OWIN host
            _server = WebApp.Start<Startup>(url: baseAddress);
        }

        public void Stop()
        {
            _server?.Dispose();
        }
    }
}

// Stand-in for Topshelf, which is not served here: HostFactory.Run with the configurator calls
// that the host program makes. It runs the service as a console program: constructs it, starts
// it, waits for Control+C, then stops it.
using System;
using System.Threading;

namespace Topshelf
{
    public static class HostFactory
    {
        public static void Run(Action<HostConfigurator> configureCallback)
        {
            var configurator = new HostConfigurator();
            configureCallback(configurator);
            configurator.RunService();
        }
    }

    public class HostConfigurator
    {
        private string _serviceName;
        private Action<string> _run;

        public void Service<T>(Action<ServiceConfigurator<T>> configureCallback)
        {
            var service = new ServiceConfigurator<T>();
            configureCallback(service);
            _run = service.Run;
        }

        public void RunAsLocalSystem()
        {
        }

        public void SetDescription(string description)
        {
        }

        public void SetDisplayName(string name)
        {
        }

        public void SetServiceName(string name)
        {
            _serviceName = name;
        }

        internal void RunService()
        {
            _run(_serviceName);
        }
    }

    public class ServiceConfigurator<T>
    {
        private Func<string, T> _factory;
        private Action<T> _start;
        private Action<T> _stop;

        public void ConstructUsing(Func<string, T> serviceFactory)
        {
            _factory = serviceFactory;
        }

        public void WhenStarted(Action<T> start)
        {
            _start = start;
        }

        public void WhenStopped(Action<T> stop)
        {
            _stop = stop;
        }

        internal void Run(string serviceName)
        {
            T service = _factory(serviceName);
            _start(service);
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            Console.WriteLine("The " + serviceName + " service is now running, press Control+C to exit.");
            stopped.WaitOne();
            _stop(service);
        }
    }
}

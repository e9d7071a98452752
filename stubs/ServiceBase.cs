// Stand-in for System.ServiceProcess.ServiceBase on systems without the Windows service control manager.
// Run starts each service, waits until Stop() is called or the process gets SIGTERM or SIGINT, then stops
// each service and returns, so that Main ends.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceBase : System.ComponentModel.Component
    {
        private static readonly ManualResetEventSlim stopRequested = new ManualResetEventSlim(false);

        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        /// <summary>
        /// Asks Run to stop the services; safe from any thread and more than once.
        /// </summary>
        public void Stop()
        {
            stopRequested.Set();
        }

        public static void Run(ServiceBase[] services)
        {
            using (PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal))
            using (PosixSignalRegistration interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal))
            {
                foreach (ServiceBase service in services)
                {
                    service.OnStart(new string[0]);
                }
                stopRequested.Wait();
                foreach (ServiceBase service in services)
                {
                    // As the service control manager does, a failed stop is reported and the others still stop.
                    try
                    {
                        service.OnStop();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Failed to stop service " + service.ServiceName + ": " + e);
                        Environment.ExitCode = 1;
                    }
                }
            }
        }

        private static void OnSignal(PosixSignalContext context)
        {
            context.Cancel = true;
            stopRequested.Set();
        }
    }
}

using System.ServiceProcess;

namespace VK011CSVSvc
{
  static class Program
    {
        /// <summary>
        /// The main entry point for the service.
        /// </summary>
        static void Main()
        {
            // Runs DCS as the single service in this process.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new DCS() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}

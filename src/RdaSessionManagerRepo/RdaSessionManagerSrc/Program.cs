using System.ServiceProcess;

namespace RdaSessionManager
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new RdaSessionManager() 
            };
            // Registers the service with the service control manager and blocks until it stops.
            ServiceBase.Run(ServicesToRun);
        }
    }
}

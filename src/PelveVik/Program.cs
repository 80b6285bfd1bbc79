using System.ServiceProcess;

namespace PelveVik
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
				new EvsavoMonitoring() 
			};
            // Blocks until stopped; works only when started by the Service Control Manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}

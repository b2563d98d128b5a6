/*
 * Hands a single FTDILatencyAdjusterService instance to the Service Control Manager;
 * ServiceBase.Run blocks until the service stops.
 */
using System.ServiceProcess;

namespace FTDILatencyAdjuster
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
                                    new FTDILatencyAdjusterService()
                                };
            ServiceBase.Run(ServicesToRun);
        }
    }
}

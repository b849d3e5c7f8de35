/*
 * Runs one Service instance under the Windows service control manager, which then calls its start
 * and stop handlers.
 */
using System.ServiceProcess;

namespace Valvoro.Service
{
    static class Program
    {
        /// <summary>
        /// Main
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new Service() 
            };
            // Blocks until the hosted service stops.
            ServiceBase.Run(ServicesToRun);
        }
    }
}

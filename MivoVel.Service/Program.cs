/*
 * Starts the service process only when no other process holds the global named mutex. A second
 * copy returns at once without running the service.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using MivoVel.Engine.Utilities;

namespace MivoVel.Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            bool singleInstance = false;

            var namedMutex =
                new Mutex(true,
                    AppSettings.DA_UPDATER_SERVICE_MUTEX_NAME,
                    out singleInstance);

            if (!singleInstance) return;

            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new DADMService() 
			};

            ServiceBase.Run(ServicesToRun);

            // Keeps the mutex reachable, and so held, for as long as the service runs.
            GC.KeepAlive(namedMutex);

            namedMutex.ReleaseMutex();
        }
    }
}

using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using IxleRel.Logging;

namespace IxleRel
{
    static class Program
    {
        /// <summary>
        /// Seconds the -protectedrestart process waits for the old service to stop.
        /// </summary>
        private const int RestartWaitSeconds = 180;

        static void Main(string[] args)
        {
            // Writes log4net.config when missing, before the first logger reads it.
            LogUpdateChecker.GetLogUpdater().SetLoggingPatternConverters();

            // EngineController.CallProtectedRestart starts this executable with -protectedrestart
            // while the service stops: start the service again once it has stopped.
            if (args.Contains("-protectedrestart", StringComparer.OrdinalIgnoreCase))
            {
                var scm = new SCM();
                for (int i = 0; i < RestartWaitSeconds && !scm.StartService(); i++)
                {
                    Thread.Sleep(1000);
                }
                return;
            }

            ServiceBase.Run(new EAService());
        }
    }
}

/*
 * Hooks the current AppDomain's unhandled-exception and unload events, logging through a log4net
 * logger named after the domain. The constructor attaches both handlers. On unload, the stored
 * engine is given the domain's friendly name, and then both handlers are detached. Unhandled
 * exceptions are logged at Error unless they are recognised as part of a system shutdown.
 */
namespace BribeTro
{
    using System;
    using System.Security.Policy;
    using log4net;

    public class AppDomainHelper
    {
        private IEAEngine engine;
        /// <summary>
        /// The logger takes the domain's friendly name, so entries from different domains can be
        /// told apart.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(AppDomain.CurrentDomain.FriendlyName);

        /// <summary>
        /// Blocking parameterless construction means handlers are attached only through the engine
        /// constructor.
        /// </summary>
        private AppDomainHelper()
        {
        }

        public AppDomainHelper(IEAEngine engine)
        {
            this.engine = engine;

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
        }

        /// <summary>
        /// Runs when the domain unloads. Detaching both handlers afterwards stops the domain's
        /// event lists from holding this instance. A null engine is tolerated, and then only
        /// logging happens.
        /// </summary>
        private void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            log.Info($"CurrentDomain_DomainUnload {AppDomain.CurrentDomain.FriendlyName}:{AppDomain.CurrentDomain.Id}");

            if (engine != null)
            {
                engine.PluginUnloading(AppDomain.CurrentDomain.FriendlyName);
            }

            log.Info("Removing AppDomain event handlers");
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.DomainUnload -= CurrentDomain_DomainUnload;
        }

        /// <summary>
        /// Static, so it cannot reach the engine. It fetches the logger again and wraps everything
        /// in a catch-all, so a logging failure cannot raise a second exception from inside the
        /// handler.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                var log = LogManager.GetLogger(AppDomain.CurrentDomain.FriendlyName);

                log.Info("Unhandled Exception..");

                // ExceptionObject need not be an Exception; in that case the else branch logs the
                // object's ToString text.
                var ex = e.ExceptionObject as Exception;

                if (ex != null)
                {
                    // if system is shutting down, only log this as info so we don't cause Nebula to error
                    if (ex.IsSystemShutdownInProgress())
                    {
                        log.Info($"A system shutdown is in progress - App Domain:{AppDomain.CurrentDomain.FriendlyName} " +
                                 $"CLR IsTerminating:{e.IsTerminating}");
                    }
                    else
                    {
                        log.Error($"Unhandled Exception caught. App Domain:{AppDomain.CurrentDomain.FriendlyName} " +
                                  $"CLR IsTerminating:{e.IsTerminating}", ex);
                    }
                }
                else
                {
                    log.Error($"Unhandled Exception caught. App Domain:{AppDomain.CurrentDomain.FriendlyName} " +
                              $"CLR IsTerminating:{e.IsTerminating}\r\n" +
                              $"{e.ExceptionObject}");
                }
            }
            catch
            {
            }
        }


    }
}

/*
 * Hosts an engine assembly two AppDomain levels below the caller so that it can be loaded and
 * later unloaded while the process keeps running. CreateProxy first tears down any earlier proxy.
 * It then creates an "EAEngineProxy" domain, builds the nested EngineProxy inside it, and has that
 * proxy load the engine into a further "EAEngine" domain from an Engine subfolder. Host calls
 * cross into the proxy by remoting, and the proxy forwards them to the engine after testing which
 * versioned controller interfaces the engine implements. DestroyProxy reverses this order, and all
 * state lives in one private static instance.
 */
using System;
using EAControllerDomain;
using log4net;
using System.IO;
using System.Reflection;
using EACommon.Security;

namespace IxleRel
{
    class EngineDomainProxy
    {
        private static readonly ILog log = LogManager.GetLogger("EngineDomainProxy");
        /// <summary>
        /// Sole instance, guaranteed by the private constructor; it holds the current proxy domain
        /// and the remote proxy reference used by both static methods.
        /// </summary>
        private static EngineDomainProxy _instance = new EngineDomainProxy();
        private IEAEngineProxy engineProxy;
        private AppDomain adEngineProxy;
        /// <summary>
        /// Overwritten with the calling domain at the start of every CreateProxy call.
        /// </summary>
        public static AppDomain adDefault = null;
        private EngineDomainProxy()
        {
        }

        public static IEAEngineControllerV8 CreateProxy(out bool engineAssemblyNotFound)
        {
            adDefault = AppDomain.CurrentDomain;
            // Unloads any domains from an earlier call before their references are overwritten;
            // otherwise the old domains would stay loaded with nothing left to unload them.
            DestroyProxy();
            // The entry assembly's folder becomes the private probing path of the new domain.
            string appPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            AppDomainSetup adSetup = new AppDomainSetup();
            adSetup.ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            adSetup.ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            adSetup.LoaderOptimization = LoaderOptimization.MultiDomainHost;
            adSetup.PrivateBinPath = appPath;
            _instance.adEngineProxy = AppDomain.CreateDomain("EAEngineProxy", AppDomain.CurrentDomain.Evidence, adSetup);
            _instance.adEngineProxy.UnhandledException += AdEngineProxy_UnhandledException;

            Type proxyType = typeof(EngineProxy);
            // CreateInstanceFrom returns an ObjectHandle, and Unwrap yields a transparent proxy
            // because EngineProxy derives from MarshalByRefObject, so every later call executes
            // inside the new domain.
            object obj = _instance.adEngineProxy.CreateInstanceFrom(proxyType.Assembly.Location, proxyType.FullName).Unwrap();
            _instance.engineProxy = (IEAEngineProxy)obj;
            // When the flag comes back true no engine object was created and the engine field
            // stays null, so forwarded calls that dereference it cannot be used.
            _instance.engineProxy.LoadEngine(out engineAssemblyNotFound);
            return _instance.engineProxy;
        }

        private static void AdEngineProxy_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            log.Error("AdEngineProxy_UnhandledException " + e.ToString());
        }

        /// <summary>
        /// Unloads the inner engine domain through the proxy while the proxy domain is still alive,
        /// then unloads the proxy domain itself; the null checks make a repeated call a no-op.
        /// </summary>
        public static void DestroyProxy()
        {
            if (_instance.engineProxy != null)
            {
                log.Debug($"Unloading Engine, from : {AppDomain.CurrentDomain.FriendlyName}");
                _instance.engineProxy.UnloadEngine();
                log.Debug("After unload engine app domain");
                _instance.engineProxy = null;
                log.Debug("After _instance.engineProxy = null");
            }
            if (_instance.adEngineProxy != null)
            {
                log.Debug("Unloading Engine Proxy");
                AppDomain.Unload(_instance.adEngineProxy);
                _instance.adEngineProxy = null;
                log.Debug("GC Collect");
                // Collecting and then waiting for finalizers lets objects that still referred to
                // the unloaded domains be cleaned up before the method returns.
                GC.Collect();
                log.Debug("GC Collected");
                GC.WaitForPendingFinalizers();
                log.Debug("Finished Waiting for finalizers");
            }
        }

        /// <summary>
        /// Lives in the EAEngineProxy domain and acts as the only gateway to the engine, which sits
        /// one domain further down.
        /// </summary>
        private class EngineProxy : MarshalByRefObject, IEAEngineProxy, IEAEngineControllerV8
        {
            private static readonly ILog log = LogManager.GetLogger("EngineProxy");
            private IEAEngineController engine;
            private AppDomain adEngine;

            public EngineProxy()
            {
                // The constructor runs inside the proxy domain, so this logs unhandled exceptions
                // raised in that domain.
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            }

            // This ensures that the service instance stays alive forever
            public override object InitializeLifetimeService() { return null; }
            public string Name
            {
                get
                {
                    return "EngineProxy";
                }
            }

            public bool IsProtectedService
            {
                get
                {
                    // Yields false both when no engine is loaded and when the engine does not
                    // implement IEAEngineControllerV5.
                    return (engine as IEAEngineControllerV5)?.IsProtectedService == true;
                }
            }

            private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
            {
                log.Info("Unhandled Exception..");
                Exception ex = e.ExceptionObject as Exception;
                if (ex != null)
                    log.Error($"Unhandled Exception caught. App Domain:{AppDomain.CurrentDomain.FriendlyName} IsTerminating:{e.IsTerminating}", ex);
                else
                    log.Error($"Unhandled Exception caught. App Domain:{AppDomain.CurrentDomain.FriendlyName} IsTerminating:{e.IsTerminating}\r\n{e.ExceptionObject}");
            }

            public void LoadEngine(out bool engineAssemblyNotFound)
            {
                // The executing assembly is this one, so the engine is looked for in an Engine
                // folder beside it.
                string currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string enginePath = Path.Combine(currentPath, "Engine");

                // The domain is created before the existence check, so even when the DLL is
                // missing adEngine is set and UnloadEngine can still unload it.
                adEngine = AppDomain.CreateDomain("EAEngine", AppDomain.CurrentDomain.Evidence, new AppDomainSetup
                {
                    ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
                    ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile,
                    LoaderOptimization = LoaderOptimization.MultiDomainHost,
                    PrivateBinPath = @"Engine" // For minitor. In order that Engine assemble can be loaded.
                });
                string engineAssemblyFile = Path.Combine(enginePath, "EAEngine.dll");
                engineAssemblyNotFound = !File.Exists(engineAssemblyFile);
                if (engineAssemblyNotFound)
                {
                    log.Error($"Engine Assembly missing");
                    return;
                }

                FileVerifier fv = new FileVerifier();
                // The file is passed to FileVerifier before any type is created from it, so
                // instantiation only follows once that call has returned.
                fv.SOLSALIXVerify(engineAssemblyFile);
                // Held only through the base controller interface; the forwarding methods below
                // test at call time which newer interfaces the same object also implements.
                engine = (IEAEngineController)adEngine.CreateInstanceFromAndUnwrap(engineAssemblyFile, "EAEngine.EAEngine");
            }

            public void UnloadEngine()
            {
                // The engine reference is dropped before its domain is unloaded, and adEngine is
                // cleared afterwards.
                engine = null;
                AppDomain.Unload(adEngine);
                adEngine = null;
            }

            public ITaskWaitable InitializeAsync(IEAHost host)
            {
                return engine.InitializeAsync(host);
            }

            public void Configure(ISettingsParser settings, string dataFolder, string rootFolder)
            {
                // Forwards with a null host, so both overloads go through the same version check.
                Configure(null, settings, dataFolder, rootFolder);
            }

            public void Configure(IEAHost host, ISettingsParser settings, string dataFolder, string rootFolder)
            {
                // Only an IEAEngineControllerV2 engine receives the host; older engines are
                // configured without it.
                if (engine is IEAEngineControllerV2)
                    (engine as IEAEngineControllerV2).Configure(host, settings, dataFolder, rootFolder);
                else
                    engine.Configure(settings, dataFolder, rootFolder);
            }

            public ITaskWaitable StopAsync()
            {
                return engine.StopAsync();
            }

            public void OnShutdown()
            {
                engine.OnShutdown();
            }

            public void Resume()
            {
                // Resume is optional for engines; when it is unsupported the call is logged and
                // has no other effect.
                if (engine is IEAEngineHandlesResume)
                    (engine as IEAEngineHandlesResume).Resume();
                else
                    log.Info("Raw engine does not support resume");
            }

            public void OnSessionChanged(int sessionId)
            {
                if (engine is IEAEngineHandlesSessionChanges)
                    (engine as IEAEngineHandlesSessionChanges).OnSessionChanged(sessionId);
                else
                    log.Info("Raw engine does not support SessionChanged");
            }

            public string GetUninstallPassword()
            {
                // Returns null when the engine lacks IEAEngineControllerV4, so callers have to
                // handle a null password.
                if (engine is IEAEngineControllerV4 engineV4)
                {
                    log.Info("Uninstall password received in engine controller.");
                    return engineV4.GetUninstallPassword();
                }
                log.Info("Unexpected engine controller version. Uninstall password is null.");
                return null;
            }

            public string GetAccountToken()
            {
                if (engine is IEAEngineControllerV4 engineV4)
                {
                    var accountToken = engineV4.GetAccountToken();
                    log.Info("Account token received in engine controller.");
                    return accountToken;
                }
                else
                    log.Info("Unexpected engine controller version. Account token is null.");
                return null;
            }

            /// <summary>
            /// Unlike the int overload, this one does no type test, so the direct cast throws
            /// InvalidCastException when the engine does not implement
            /// IEAEngineHandlesSessionChangesV2.
            /// </summary>
            public void OnSessionChanged(object sender, SessionChangeDetails description)
            {
                ((IEAEngineHandlesSessionChangesV2)engine).OnSessionChanged(sender, description);
            }

            /// <summary>
            /// Ignored without any log entry when the engine lacks IEAEngineControllerV6.
            /// </summary>
            public void SetServicesPipeTimeout(int minutes)
            {
                if (engine is IEAEngineControllerV6 engineV6)
                    engineV6.SetServicesPipeTimeout(minutes);
            }

            /// <summary>
            /// Returns false both when the monitor call itself reports false and when
            /// IEAEngineControllerV7 is absent.
            /// </summary>
            public bool StartServiceMonitor()
            {
                if (engine is IEAEngineControllerV7 engineV7)
                    return engineV7.StartServiceMonitor();
                else
                    log.Info("EngineController does not support IEAEngineControllerV7 interface");
                return false;
            }

            /// <summary>
            /// Returns false both when the engine reports false and when IEAEngineControllerV8 is
            /// absent.
            /// </summary>
            public bool IsSupportToolUninstalling()
            {
                if (engine is IEAEngineControllerV8 engineV8)
                    return engineV8.IsSupportToolUninstalling();
                else
                    log.Info("EngineController does not support IEAEngineControllerV8 interface");
                return false;
            }
        }
    }
}

using EAEngine.Native.Advapi32;
using EACommon.Utils;
using log4net;
using Microsoft.Win32;
using System;
using System.ServiceProcess;

namespace EAEngine.ELAM.Recovery
{
    /// <summary>
    /// This class contains methods to restart the EA service.
    /// </summary>
    public class RecoverService : IDisposable
    {
        /// <summary>
        /// Tell consumers that a reboot will soon be required
        /// </summary>
        public bool RebootRequired { get; private set; }

        readonly IAdvapi32 _advApi32;
        readonly IRegistryKeyWrap _keyMaster;
        readonly IServiceProtectionManagerFactory _protectionFactory;
        readonly IServiceControllerWrapper _serviceControl;       
        readonly string _serviceName;
        static readonly ILog logger = LogManager.GetLogger("RecoverService");

        // These methods are only here for unit tests, so we can mock out variables
        internal IAdvapi32 GetAdvApi32() { return _advApi32; }
        internal IRegistryKeyWrap GetRegistryKeyWrap() { return _keyMaster; }
        internal IServiceProtectionManagerFactory GetServiceProtectionFactory() { return _protectionFactory; }
        internal IServiceControllerWrapper GetServiceControllerWrapper() { return _serviceControl; }

        /// <summary>
        /// Create a new instance of the RecoverService class.
        /// </summary>
        public RecoverService(string serviceName) : this(serviceName, null, null, null, null)  { }  //for production code

        /// <summary>
        /// Create a new instance of the RecoverService class (use ONLY for unit tests).
        /// </summary>
        internal RecoverService(string serviceName, IAdvapi32 advApi32, IServiceControllerWrapper serviceControl,
            IServiceProtectionManagerFactory protectionHelper, IRegistryKeyWrap registryWrapper)
        {
            // The name is stored before the check, so a null or empty name still throws
            // ArgumentNullException, even for an empty string.
            _serviceName = serviceName;

            if (string.IsNullOrEmpty(serviceName))
                throw new ArgumentNullException("serviceName", "A valid service name must be supplied");

            // Each null dependency falls back to the production implementation, so the public
            // constructor gets real native, registry and service-control objects.
            _advApi32 = advApi32 ?? new Advapi32(new Native.WindowsKernel.FormatMessageHelper());
            _keyMaster = registryWrapper ?? new RegistryKeyWrap(Registry.LocalMachine);
            _protectionFactory = protectionHelper ?? new ServiceProtectionManagerFactory();            
            _serviceControl = serviceControl ?? new ServiceControllerWrapper();
        }

        /// <summary>
        /// Make the EA service run again or, if that is not possible, reset its protection.
        /// Returns TRUE if the service runs or its protection was reset; RebootRequired tells whether a reboot is needed.
        /// </summary>
        public bool Recover()
        {
            // The helper is disposed on every return path, including the early returns below.
            using (var helper = _protectionFactory.Create(_advApi32, _serviceControl))
            {
                //Get info about the service
                if (!helper.Open(_serviceName))
                {
                    logger.Warn("Cannot open the service");
                    // Returning false leaves RebootRequired unchanged from any earlier call.
                    return false;   //We can't get info about the EA service because it is missing?!
                }

                //Check if the service is running, if it is don't try to do anything
                if (helper.GetStatus(_serviceName) == ServiceControllerStatus.Running)
                {
                    logger.Info("Service is running, all is well.");
                    RebootRequired = false;
                    return true;
                }

                //If service isn't blocked by AM, just start it
                if (!helper.IsServiceAntiMalwareProtected)
                {
                    logger.Info("Service exists but is not protected, try to start");
                    try
                    {
                        // A start that does not reach Running within 30 seconds is expected to
                        // throw, which falls through to resetting protection.
                        helper.Start(_serviceName, TimeSpan.FromSeconds(30));
                        logger.Info("Service started successfully");
                        RebootRequired = false;
                        return true;
                    }
                    catch (Exception e)
                    {
                        logger.Error("Unable to start service", e);
                    }
                }

                // Reached when the service is anti-malware protected or starting it failed;
                // protection is then cleared and a reboot is flagged.
                return ResetServiceProtection();
            }
        }

        /// <summary>
        /// Set the Registry to no longer be ELAM protecting the EA service.
        /// </summary>
        internal bool ResetServiceProtection()
        {
            // Service keys live under HKLM because the key wrapper defaults to
            // Registry.LocalMachine.
            var keyLocation = @"SYSTEM\CurrentControlSet\Services\" + _serviceName;
            try
            {
                logger.Debug("Open " + keyLocation);
                var serviceRegKey = _keyMaster.OpenSubKey(keyLocation);
                if (serviceRegKey == null)
                {
                    logger.Debug("Key does not exist, reinstall service");
                    // A missing key counts as success but RebootRequired is not set, so callers
                    // must reinstall rather than reboot.
                    return true;    //because the key doesn't exist, there is no point in continuing and reinstall the service
                }
                // Writing 0 as a DWORD clears launch protection; the change only takes effect
                // after a reboot.
                serviceRegKey.SetValue("LaunchProtected", 0, RegistryValueKind.DWord);

                // Validate we wrote the key properly
                if ((int) serviceRegKey.GetValue("LaunchProtected") != 0)
                {                    
                    // A nonzero read-back falls through to return false; a missing or non-integer
                    // value throws in the cast and is caught below.
                    logger.Warn("I am unable to reset the registry key, the service must be manually recovered");
                }
                else
                {                  
                    RebootRequired = true;
                    return true;
                }        
            }
            catch (Exception ex)
            {
                logger.Error($"There was an unexpected error while attempting to reset the service protection {ex}");
            }
            return false;
        }

        /// <summary>
        /// That Recover service has no resources to clean up.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

/*
 * Turns the service's anti-malware protection on or off and keeps Windows security catalog files
 * installed in the system CatRoot folder. Each public protection call creates a service protection
 * manager from the factory, disposes it when done, and goes through ApplyServiceProtectionPolicy,
 * which refuses to enable protection while the engine reports an ELAM bad state. Enabling first
 * installs the registered catalogs, then adds protection; catalog failures are logged and do not
 * block it. InstallCatalogIfDifferent resyncs one catalog and skips the work when the installed
 * copy has the same SHA-256 hash.
 */
using log4net;
using EAEngine.Native.Advapi32;
using EAEngine.Native.WindowsKernel;
using System;
using System.IO;
using System.Collections;
using System.Security.Cryptography;
using SystemInterface.IO;

namespace EAEngine.ELAM
{
    internal class ElamProtectionManager
    {
        private static readonly ILog log = LogManager.GetLogger("ElamProtectionManager");

        /// <summary>
        /// Filled on the first read of CatalogPath and reused for the life of the instance.
        /// </summary>
        private string _cachedCatalogPath;

        private readonly IServiceProtectionManagerFactory _serviceProtectionManagerFactory;
        private readonly ISecurityCatalogManagerFactory _securityCatalogManagerFactory;
        private readonly IServiceControllerWrapper _serviceControllerWrapper;
        private readonly IWinKernel32 _winKernel32;
        private readonly IAdvapi32 _advApi32;
        private readonly ICatalogFiles _catalogFiles;
        private readonly IFile _fileWrap;

        /// <summary>
        /// Collaborators are injected so native calls, service control and file checks can be
        /// substituted; nothing is opened here.
        /// </summary>
        public ElamProtectionManager(IServiceProtectionManagerFactory serviceProtectionManagerFactory, ISecurityCatalogManagerFactory securityCatalogManagerFactory, IServiceControllerWrapper serviceControllerWrapper, IWinKernel32 winKernel32, IAdvapi32 advApi32, ICatalogFiles catalogFiles, IFile fileWrap)
        {
            _serviceProtectionManagerFactory = serviceProtectionManagerFactory;
            _securityCatalogManagerFactory = securityCatalogManagerFactory;
            _serviceControllerWrapper = serviceControllerWrapper;
            _winKernel32 = winKernel32;
            _advApi32 = advApi32;
            _catalogFiles = catalogFiles;
            _fileWrap = fileWrap;
        }

        /// <summary>
        /// Takes the enable flag from the policy's ProtectService value; a null policy or null
        /// inner policy counts as false and so requests removal. Returns true only when the
        /// protection state was changed; any exception is logged and gives false.
        /// </summary>
        public bool AddServiceProtectionByPolicy(EAPolicy policy)
        {
            try
            {
                log.Info("AddServiceProtectionByPolicy");

                // The manager is disposed once the policy is applied, even when applying throws.
                using (var serviceProtectionManager = _serviceProtectionManagerFactory.Create(_advApi32, _serviceControllerWrapper))
                    return ApplyServiceProtectionPolicy("MBEndpointAgent", serviceProtectionManager, policy?.policy?.ProtectService ?? false);
            }
            catch (Exception ex)
            {
                log.Error("AddServiceProtectionByPolicy error", ex);
            }
            return false;
        }
        /// <summary>
        /// Same path with protection forced on; returns false when, for example, a bad state blocks
        /// it, the service cannot be opened, it is already protected, or the ELAM driver is
        /// missing.
        /// </summary>
        public bool AddServiceProtection()
        {
            try
            {
                log.Info("AddServiceProtection");

                using (var serviceProtectionManager = _serviceProtectionManagerFactory.Create(_advApi32, _serviceControllerWrapper))
                    return ApplyServiceProtectionPolicy("MBEndpointAgent", serviceProtectionManager, true);
            }
            catch (Exception ex)
            {
                log.Error("AddServiceProtection error", ex);
            }
            return false;
        }

        /// <summary>
        /// The bad-state check only blocks enabling, so removal is always attempted; the result is
        /// discarded and errors are only logged.
        /// </summary>
        public void RemoveServiceProtection()
        {
            try
            {
                log.Info("RemoveServiceProtection");

                using (var serviceProtectionManager = _serviceProtectionManagerFactory.Create(_advApi32, _serviceControllerWrapper))
                    ApplyServiceProtectionPolicy("MBEndpointAgent", serviceProtectionManager, false);
            }
            catch (Exception ex)
            {
                log.Error("RemoveServiceProtection error", ex);
            }
        }

        /// <summary>
        /// Applies the policy to a service.
        /// </summary>
        private bool ApplyServiceProtectionPolicy(string serviceName, IServiceProtectionManager serviceProtectionManager, bool enableProtection)
        {
            // Only a Key of 0 or more counts as a bad state here. With enableProtection false the
            // whole condition is false, so disabling still proceeds in a bad state.
            if (EAEngine.IsELAMInABadState().Key > -1 & enableProtection)
            {
                log.Info("Bad state detected, ignore setting");
                return false;
            }

            // Stays false when the service cannot be opened or is already in the requested state,
            // e.g. enable requested and already protected.
            var applicationChanged = false;

            if (serviceProtectionManager.Open(serviceName))
            {
                var isProtected = serviceProtectionManager.IsServiceAntiMalwareProtected;

                log.Info($"EnableProtection: {enableProtection} | isProtected: {isProtected}");

                if (enableProtection && !isProtected)
                {
                    // Without the ELAM driver protection cannot be added, so nothing changes and
                    // false is returned.
                    if (serviceProtectionManager.isELAMDriverPresent)
                    {
                        log.Info("Able to protect -- driver present");
                        try
                        {
                            // Catalogs go in before AddProtection; a failure here is logged and
                            // protection is still attempted.
                            AddSecurityCatalogs();
                        }
                        catch (Exception ex)
                        {
                            log.Error("AddSecurityCatalogs error", ex);
                        }
                        try
                        {
                            serviceProtectionManager.AddProtection();
                            // Set only after AddProtection returns without throwing, so a thrown
                            // failure leaves the result false.
                            applicationChanged = true;
                        }
                        catch (Exception ex)
                        {
                            log.Error("AddSecurityCatalogs error", ex);
                        }
                    }
                    else
                    {
                        log.Info("Unable to protect -- driver not present");
                    }
                }
                else if (!enableProtection && isProtected)
                {
                    try
                    {
                        // Set before the call, so the method reports a change even when
                        // RemoveProtection returns false or throws.
                        applicationChanged = true;
                        if (!serviceProtectionManager.RemoveProtection())
                        {
                            log.Warn("Unable to remove protection. May require a machine restart.");
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("RemoveProtection error", ex);
                    }
                }
            }
            return applicationChanged;
        }

        /// <summary>
        /// Catalog folder under the Windows folder's System32\CatRoot, named by the
        /// DriverActionVerify GUID in braced "B" format; installed catalogs are looked up here by
        /// file name.
        /// </summary>
        private string CatalogPath
        {
            get
            {
                // The path will not change while this class is alive
                if (!string.IsNullOrEmpty(_cachedCatalogPath))
                {
                    return _cachedCatalogPath;
                }

                _cachedCatalogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    @"System32", @"CatRoot", SecurityCatalogManager.DriverActionVerify.ToString("B"));

                return _cachedCatalogPath;
            }
        }

        /// <summary>
        /// Installs every registered catalog, replacing any installed catalog with the same file
        /// name. Each path has its own try block, so one missing or failing catalog does not stop
        /// the rest, and nothing is reported to the caller.
        /// </summary>
        private void AddSecurityCatalogs()
        {
            log.Info("Adding catalog files.");

            using (var securityCatalogManager = _securityCatalogManagerFactory.Create(_winKernel32))
            {
                // Walk through the catalog files
                foreach (var catalogFilePath in _catalogFiles.Items)
                {
                    try
                    {
                        log.Debug("Checking for catalogs in '" + CatalogPath + "'");

                        var catalogFileName = Path.GetFileName(catalogFilePath);
                        // Attempt to find the file in the catalog directory.
                        var possibleCatalog = Path.Combine(CatalogPath, catalogFileName);

                        log.Debug("Attempting to load catalog '" + catalogFilePath + "'");

                        // A registered path missing on disk is skipped with a warning before any
                        // installed copy is touched.
                        if (!_fileWrap.Exists(catalogFilePath))
                        {
                            log.Warn("Unable to locate catalog '" + catalogFilePath + "'");
                            continue;
                        }

                        log.Info("Catalog '" + catalogFilePath + "' located");

                        // The installed copy is matched by file name only: C:\a\x.cat and
                        // D:\b\x.cat both map to CatalogPath\x.cat, so the later one in the list
                        // replaces the earlier. Removal passes the bare file name, the same name
                        // later given to AddCatalog.
                        if (_fileWrap.Exists(possibleCatalog))
                        {
                            log.Debug("Catalog with this name currently exists in the library, attempt to remove");
                            // Remove the catalog before re-adding it
                            securityCatalogManager.RemoveCatalog(catalogFileName);

                            log.Info("Catalog '" + catalogFilePath + "' removed");
                        }

                        // Add the catalog
                        securityCatalogManager.AddCatalog(catalogFilePath, Path.GetFileName(catalogFilePath));
                    }
                    catch (Exception ex)
                    {
                        log.Error("Failed to add Catalog '" + catalogFilePath + "'", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Installs one catalog only when it is missing or differs from the installed copy of the
        /// same name. Returns true when the hashes already match or when AddCatalog returns true.
        /// Returns false when the source is missing, removing the old copy fails, or anything
        /// throws. With force set the hash check is skipped and an existing copy is always removed
        /// and re-added.
        /// </summary>
        public bool InstallCatalogIfDifferent(string catFilePath, bool force = false)
        {
            log.Info($"Resync catalog file {catFilePath}.");

            try
            {
                if (!_fileWrap.Exists(catFilePath))
                {
                    return false;
                }

                using (var securityCatalogManager = _securityCatalogManagerFactory.Create(_winKernel32))
                {
                    var catalogFileName = Path.GetFileName(catFilePath);
                    var currentCatalog = Path.Combine(CatalogPath, catalogFileName);

                    // With no installed copy the catalog is added directly, with no remove step.
                    if (_fileWrap.Exists(currentCatalog))
                    {
                        if (!force)
                        {
                            try
                            {
                                // Both files are read whole into memory and hashed; equal digests
                                // mean identical content, so the installed copy is kept and true
                                // is returned.
                                using (var sha256 = new SHA256CryptoServiceProvider())
                                {
                                    var hash = sha256.ComputeHash(File.ReadAllBytes(catFilePath));
                                    var currentHash = sha256.ComputeHash(File.ReadAllBytes(currentCatalog));

                                    if (StructuralComparisons.StructuralEqualityComparer.Equals(hash, currentHash))
                                    {
                                        return true;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // A hashing failure is treated as a mismatch, and the code falls
                                // through to replace the catalog.
                                log.Debug("Failed to compute hashes, assuming replacement", e);
                            }
                        }

                        try
                        {
                            log.Debug($"Removing catalog {catalogFileName}");
                            securityCatalogManager.RemoveCatalog(catalogFileName);
                        }
                        catch (Exception e)
                        {
                            log.Error("Failed to remove Catalog '" + currentCatalog + "'", e);
                            // A failed removal ends the resync with false, and the new catalog is
                            // not added.
                            return false;
                        }
                    }

                    log.Debug($"Adding catalog {catFilePath}");
                    // The method's result is AddCatalog's own result.
                    return securityCatalogManager.AddCatalog(catFilePath, catalogFileName);
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to add Catalog '" + catFilePath + "'", ex);
                return false;
            }
        }

        /// <summary>
        /// Removes each registered catalog whose file still exists on disk; missing paths are
        /// skipped and per-item failures are logged without stopping the loop.
        /// </summary>
        private void RemoveSecurityCatalogs()
        {
            using (var securityCatalogManager = _securityCatalogManagerFactory.Create(_winKernel32))
            {
                foreach (var catalogFilePath in _catalogFiles.Items)
                {
                    try
                    {
                        log.Info($"Attempt to load catalog '{catalogFilePath}'");

                        if (!_fileWrap.Exists(catalogFilePath))
                        {
                            log.Warn($"Unable to locate Catalog '{catalogFilePath}'");
                            // Can't remove it if it dosen't exist!
                            continue;
                        }

                        securityCatalogManager.RemoveCatalog(catalogFilePath);
                    }
                    catch (Exception ex)
                    {
                        log.Error($"Failed to remove Catalog '{catalogFilePath}'", ex);
                    }
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BribeTro;
using EAEngine.Boomerang;
using EAEngine.Compression;
using EAEngine.Rpc;
using EAEngine.SiriusIntegration;
using EAEngine.SoftwareUpdates;
using EAEngine.SystemIO;
using log4net;

namespace EAEngine.Policies
{
    /// <summary>
    /// Applies a machine policy to the plugins: each enabled package's plugin is loaded from
    /// Plugins\&lt;folder&gt; (installed from the update server when missing), initialised with the
    /// package's policy and subscribed to the commands it names; plugins no longer in the policy
    /// are unloaded. A plugin's folder is the one holding the known assembly of the package.
    /// </summary>
    internal class PolicyHandler : IPolicyHandler
    {
        private static readonly ILog log = LogManager.GetLogger("PolicyHandler");
        private readonly IEAEngineInternal engine;
        private readonly IBoomerangHandler boomerang;
        private readonly IPluginFactory pluginFactory;
        private readonly ISiriusWrapper siriusWrapper;
        private readonly IDecompressor decompressor;
        private readonly ISoftwareUpdateControl softwareUpdateControl;
        private readonly IDirectoryInfoFactory directoryInfoFactory;
        private readonly Dictionary<string, string> appliedPolicies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly SemaphoreSlim applying = new SemaphoreSlim(1, 1);

        public PolicyHandler(IEAEngineInternal engine, IBoomerangHandler boomerang, IPluginFactory pluginFactory, ISiriusWrapper siriusWrapper,
            IDecompressor decompressor, ISoftwareUpdateControl softwareUpdateControl, IDirectoryInfoFactory directoryInfoFactory)
        {
            this.engine = engine;
            this.boomerang = boomerang;
            this.pluginFactory = pluginFactory;
            this.siriusWrapper = siriusWrapper;
            this.decompressor = decompressor;
            this.softwareUpdateControl = softwareUpdateControl;
            this.directoryInfoFactory = directoryInfoFactory;
        }

        /// <summary>
        /// Plugins hosted in their own process; this engine loads its plugins in AppDomains.
        /// </summary>
        public IList<IHostPluginData> HostPlugins { get; } = new List<IHostPluginData>();

        public string UnloadedDir => Path.Combine(engine.DataFolder, "Unloaded");

        public bool UpdateCheckRequired(EAPolicy policy)
        {
            return policy != null && !softwareUpdateControl.PauseUpdates;
        }

        public async Task<PolicyResult> ProcessMachinePolicy(EAPolicy policy, CancellationToken cancelToken)
        {
            var result = new PolicyResult();
            await applying.WaitAsync(cancelToken);
            try
            {
                var wanted = new Dictionary<string, Package>(StringComparer.OrdinalIgnoreCase);
                foreach (var package in policy.packages.Where(p => p.Enabled != false))
                {
                    var folder = FindPluginFolder(package) ?? await InstallPlugin(package, cancelToken);
                    if (folder == null)
                    {
                        log.Warn($"No plugin is installed for {package.ProductName}");
                        result.RetryLater = true;
                        continue;
                    }
                    wanted[folder] = package;
                }

                foreach (var loaded in pluginFactory.GetPlugins().Where(p => !wanted.ContainsKey(p.Key)).ToList())
                {
                    log.Info($"Unloading {loaded.Key}: not in the policy any more");
                    boomerang.Unsubscribe(loaded.Value.Plugin.Name);
                    appliedPolicies.Remove(loaded.Key);
                    pluginFactory.UnloadPlugin(loaded.Key);
                }

                foreach (var entry in wanted)
                {
                    result.IsCanceled = cancelToken.IsCancellationRequested;
                    if (result.IsCanceled)
                    {
                        break;
                    }
                    ApplyPackage(entry.Key, entry.Value);
                }
                return result;
            }
            finally
            {
                applying.Release();
            }
        }

        /// <summary>
        /// Loads the plugin if needed and hands it the package's policy when that changed.
        /// </summary>
        private bool ApplyPackage(string folder, Package package)
        {
            try
            {
                var plugin = pluginFactory.GetPlugin(folder);
                if (plugin != null && appliedPolicies.TryGetValue(folder, out var applied) && applied == package.Policy)
                {
                    return true;
                }
                if (plugin == null)
                {
                    plugin = pluginFactory.LoadPlugin(folder);
                    if (plugin == null)
                    {
                        log.Warn($"Plugin of {package.ProductName} could not be loaded from {folder}");
                        return false;
                    }
                }
                var commands = plugin.Initialize((IEAEngine)engine, package.Policy);
                boomerang.Subscribe(plugin.Name, commands, plugin.NotifySyncResult);
                appliedPolicies[folder] = package.Policy;
                log.Info($"Plugin {plugin.Name} {plugin.PluginVersion} of {package.ProductName} initialised");
                return true;
            }
            catch (Exception ex)
            {
                log.Error($"Plugin of {package.ProductName} could not be started", ex);
                return false;
            }
        }

        private static IEnumerable<string> PackageNames(Package package)
        {
            return (package.SiriusOsPackages ?? Enumerable.Empty<Sirius_Os_Package>())
                .Select(p => p.SiriusPackageName).Where(n => !string.IsNullOrEmpty(n));
        }

        /// <summary>
        /// The folder under Plugins whose known assembly belongs to one of the package's update
        /// packages, or the folder named after such a package; null when none is installed.
        /// </summary>
        private string FindPluginFolder(Package package)
        {
            var names = PackageNames(package).ToList();
            if (!names.Any() || !directoryInfoFactory.CreateInstance(engine.PluginFolder).Exists)
            {
                return null;
            }
            foreach (var folder in Directory.GetDirectories(engine.PluginFolder))
            {
                var name = Path.GetFileName(folder);
                var known = global::EAEngine.PluginFactory.KnownAssemblies.FirstOrDefault(a => File.Exists(Path.Combine(folder, a)));
                if (known != null && global::EAEngine.PluginFactory.ProductPackageMap.TryGetValue(known, out var packageName) && names.Contains(packageName))
                {
                    return name;
                }
                if (names.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    return name;
                }
            }
            return null;
        }

        /// <summary>
        /// Installs the newest offered version of the package into Plugins\&lt;package name&gt;.
        /// </summary>
        private async Task<string> InstallPlugin(Package package, CancellationToken cancelToken)
        {
            foreach (var name in PackageNames(package))
            {
                try
                {
                    var response = await siriusWrapper.GetPackageUpdate(name, null, true, cancelToken);
                    var available = response?.Manifest?.Packages?.FirstOrDefault(p => p.Name == name)?.AvailablePackages?.FirstOrDefault();
                    if (available == null)
                    {
                        continue;
                    }
                    var file = await siriusWrapper.Download(available, cancelToken);
                    var folder = Path.Combine(engine.PluginFolder, name);
                    Directory.CreateDirectory(folder);
                    decompressor.Extract(file, folder);
                    File.Delete(file);
                    log.Info($"Installed {name} {available.Semver}");
                    return name;
                }
                catch (Exception ex)
                {
                    log.Warn($"Could not install {name}", ex);
                }
            }
            return null;
        }

        /// <summary>
        /// Asks the update server for newer versions of the policy's plugins; newer ones are
        /// downloaded, and installed once their plugin is unloaded, so the policy is applied again.
        /// </summary>
        public async Task<PolicyResult> CheckForUpdates(EAPolicy policy, CancellationToken cancelToken)
        {
            var result = new PolicyResult();
            var installed = new Dictionary<string, Version>();
            var folders = new Dictionary<string, string>();
            foreach (var package in policy.packages.Where(p => p.Enabled != false))
            {
                var folder = FindPluginFolder(package);
                var version = folder == null ? null : pluginFactory.GetPluginVersion(folder);
                foreach (var name in PackageNames(package).Where(n => version != null))
                {
                    installed[name] = version;
                    folders[name] = folder;
                }
            }
            result.SiriusResponse = await siriusWrapper.GetPluginVersionInfo(policy.packages, installed, cancelToken);
            foreach (var package in result.SiriusResponse?.Manifest?.Packages ?? new Sirius.Package[0])
            {
                if (!installed.TryGetValue(package.Name, out var version))
                {
                    continue;
                }
                var newer = package.AvailablePackages?.FirstOrDefault(a => VersionFormatter.IsSiriusVersionNewer(version, a.Semver));
                if (newer == null)
                {
                    continue;
                }
                result.PluginUpdatesAvailable = true;
                var folder = folders[package.Name];
                var staging = Path.Combine(UnloadedDir, folder);
                try
                {
                    var file = await siriusWrapper.Download(newer, cancelToken);
                    if (Directory.Exists(staging))
                    {
                        Directory.Delete(staging, true);
                    }
                    Directory.CreateDirectory(staging);
                    decompressor.Extract(file, staging);
                    File.Delete(file);

                    var plugin = pluginFactory.GetPlugin(folder);
                    if (plugin != null)
                    {
                        boomerang.Unsubscribe(plugin.Name);
                        pluginFactory.UnloadPlugin(folder);
                    }
                    appliedPolicies.Remove(folder);
                    var target = Path.Combine(engine.PluginFolder, folder);
                    foreach (var source in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
                    {
                        var destination = Path.Combine(target, source.Substring(staging.Length + 1));
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        File.Copy(source, destination, true);
                    }
                    Directory.Delete(staging, true);
                    log.Info($"Updated {package.Name} to {newer.Semver}");
                }
                catch (Exception ex)
                {
                    log.Warn($"Update of {package.Name} to {newer.Semver} failed", ex);
                    engine.AddFailedPackage(package.Name, Configuration.EASettingsKeys.FailedPackages);
                }
            }
            return result;
        }

        public void UninstallAllPlugins()
        {
            boomerang.UnsubscribeAll();
            appliedPolicies.Clear();
            pluginFactory.UninstallPlugins();
        }

        /// <summary>
        /// Reloads the plugin of the product with its policy package.
        /// </summary>
        public bool AttemptToRecoverPlugin(string productName, CancellationToken cancelToken)
        {
            var package = engine.EAPolicy?.packages.FirstOrDefault(p => string.Equals(p.ProductName, productName, StringComparison.OrdinalIgnoreCase));
            var folder = package == null ? null : FindPluginFolder(package);
            if (folder == null || cancelToken.IsCancellationRequested)
            {
                return false;
            }
            log.Info($"Recovering the plugin of {productName}");
            var plugin = pluginFactory.GetPlugin(folder);
            if (plugin != null)
            {
                boomerang.Unsubscribe(plugin.Name);
                pluginFactory.UnloadPlugin(folder);
            }
            appliedPolicies.Remove(folder);
            return ApplyPackage(folder, package);
        }
    }
}

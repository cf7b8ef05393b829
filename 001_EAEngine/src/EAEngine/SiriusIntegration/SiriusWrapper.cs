/*
 * Builds update checks for the Sirius service and downloads the packages it offers. The
 * constructor configures one SiriusClient from the app settings. Every check goes through Check:
 * it always sends the engine's package name, version, OS version and machine id, adds the
 * installed packages the calling query picked and replaces a null answer with EmptyResponse. Each
 * package entry is tagged with Channel when the request is built. Channel comes from an in-memory
 * policy value, which ResetSiriusChannel clears, or else from the configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using EACommon.Utils;
using EAEngine.Utils;
using log4net;
using NebulaCommunication;
using Sirius;

namespace EAEngine.SiriusIntegration
{
    /// <summary>
    /// The engine's side of the update server: which newer packages the server offers for what is
    /// installed here, in the agent's channel, and their downloads (checked against their SHA-256).
    /// </summary>
    internal class SiriusWrapper : ISiriusWrapper
    {
        /// <summary>
        /// Order matters: index 0 ("stable") is the fallback in Channel. Matching in
        /// SetSiriusChannel is case-sensitive, so "Stable" is rejected.
        /// </summary>
        public static readonly string[] ValidSiriusChannels = { "stable", "beta", "alpha" };
        private const string PolicySource = "policy";
        private const string ConfigurationSource = "configuration";
        private static readonly ILog log = LogManager.GetLogger("SiriusWrapper");
        private readonly IEAEngineInternal engine;
        private readonly IAppSettingsConfiguration appSettings;
        private readonly SiriusClient client;
        /// <summary>
        /// Kept only in memory. While it is set, it hides the configured channel.
        /// </summary>
        private string policyChannel;

        public SiriusWrapper(IEAEngineInternal engine, IAppSettingsConfiguration appSettings, IClientFactory clientFactory)
        {
            this.engine = engine;
            this.appSettings = appSettings;
            // The settings must be the concrete AppSettingsConfiguration, otherwise the cast
            // throws InvalidCastException.
            var config = ((AppSettingsConfiguration)appSettings).GetSiriusConfigData();
            client = new SiriusClient { Host = new Uri(config.BaseAddress), ConsumerApiToken = config.Token };
            if (clientFactory != null)
            {
                // The client's HTTP handler is replaced only when a factory is given.
                client.SetBaseHttpHandler(clientFactory.GetBaseHandler());
            }
            ClientFileVersion = typeof(SiriusClient).Assembly.GetName().Version.ToString();
        }

        public string ClientFileVersion { get; set; }

        /// <summary>
        /// One shared instance with an empty package list, returned whenever the server answers
        /// null.
        /// </summary>
        public UpdateResponse EmptyResponse { get; } = new UpdateResponse { Manifest = new Manifest { Packages = new Sirius.Package[0] } };

        /// <summary>
        /// A channel set by the policy wins over the one in the configuration; "stable" otherwise.
        /// </summary>
        public string Channel
        {
            get
            {
                if (!string.IsNullOrEmpty(policyChannel))
                {
                    return policyChannel;
                }
                var configured = appSettings.Get(AppSettingsConfiguration.SiriusChannel);
                // For example, policy unset and configuration "beta" gives "beta"; both unset
                // gives "stable".
                return string.IsNullOrEmpty(configured) ? ValidSiriusChannels[0] : configured;
            }
        }

        public string ChannelSource => !string.IsNullOrEmpty(policyChannel) ? PolicySource : ConfigurationSource;

        public void SetSiriusChannel(string channel, bool fromPolicy)
        {
            // An unknown channel changes neither the policy nor the configuration value.
            if (!ValidSiriusChannels.Contains(channel))
            {
                log.Warn($"Ignoring unknown update channel '{channel}'");
                return;
            }
            if (fromPolicy)
            {
                policyChannel = channel;
            }
            else
            {
                // If a policy channel is set, Channel keeps returning it until ResetSiriusChannel
                // clears it.
                appSettings.Set(AppSettingsConfiguration.SiriusChannel, channel);
            }
        }

        public void ResetSiriusChannel()
        {
            policyChannel = null;
        }

        public Task<UpdateResponse> GetPluginVersionInfo(IEnumerable<global::EAEngine.Package> policyPackages, Dictionary<string, Version> installedPlugins, CancellationToken cancellationToken)
        {
            // The names come from every policy package's Sirius OS packages; null lists and empty
            // names are skipped, and each name is listed once. For example, a name missing from
            // installedPlugins is reported with a null version.
            var installed = policyPackages
                .SelectMany(p => p.SiriusOsPackages ?? Enumerable.Empty<Sirius_Os_Package>())
                .Select(p => p.SiriusPackageName)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Select(n => Installed(n, installedPlugins != null && installedPlugins.TryGetValue(n, out var v) ? v : null));
            return Check(installed, false, cancellationToken);
        }

        /// <summary>
        /// Also asks for the user modules' packages (user agent, runtime): the engine updates them from
        /// the same answer (ProcessSiriusModulesUpdateResponse).
        /// </summary>
        public Task<UpdateResponse> GetServiceAndEngineVersionInfo(CancellationToken cancellationToken)
        {
            // With no modules manager or no modules, only the engine and the service are listed.
            var modules = engine.ModulesManager?.Modules?.Values.Select(m => Installed(m.PackageName, m.Version)) ?? Enumerable.Empty<InstalledPackage>();
            return Check(new[] { Installed(engine.EnginePackageName, engine.Version), Installed(engine.ServicePackageName, engine.ServiceVersion) }.Concat(modules), false, cancellationToken);
        }

        public Task<UpdateResponse> GetPackageUpdate(string packageName, Version currentVersion, bool ignoreMetering, CancellationToken cancellationToken)
        {
            return Check(new[] { Installed(packageName, currentVersion) }, ignoreMetering, cancellationToken);
        }

        private InstalledPackage Installed(string name, Version version)
        {
            // A null version is sent as 0.0.0. Channel is read here, so all entries of one request
            // carry the channel in force when it is built.
            return new InstalledPackage { name = name, semver = (version ?? new Version(0, 0, 0)).GetSiriusFormat(), channel = Channel };
        }

        private async Task<UpdateResponse> Check(IEnumerable<InstalledPackage> installed, bool ignoreMetering, CancellationToken cancellationToken)
        {
            var request = new UpdateRequest
            {
                product = engine.EnginePackageName,
                build = engine.Version.ToString(),
                semver = engine.Version.GetSiriusFormat(),
                os_version = Environment.OSVersion.Version.ToString(),
                installation_token = engine.MachineId,
                installed_packages = installed.ToArray()
            };
            // The lazy package sequence is enumerated by ToArray when the request is built, and a
            // null server answer becomes EmptyResponse.
            return await client.CheckForUpdates(request, ignoreMetering, cancellationToken) ?? EmptyResponse;
        }

        /// <summary>
        /// Downloads into the engine's Downloads folder under the package's file name; a file whose
        /// SHA-256 differs from the manifest's is deleted and refused.
        /// </summary>
        public async Task<string> Download(AvailablePackage package, CancellationToken cancellationToken)
        {
            // GetFileName drops any directory part of the manifest's name. If nothing is left, a
            // new GUID names the file instead.
            var name = Path.GetFileName(package.FileHash?.OriginalFilename ?? string.Empty);
            var file = Path.Combine(engine.GetDownloadDirectory(), string.IsNullOrEmpty(name) ? Guid.NewGuid().ToString() : name);
            // File.Create overwrites an earlier download of the same name.
            using (var stream = File.Create(file))
            {
                await client.DownloadFile(new Uri(package.FileHash.Url), stream, cancellationToken);
            }
            // The hash is checked only when the manifest gives one; otherwise the file is returned
            // as downloaded.
            if (!string.IsNullOrEmpty(package.Sha256))
            {
                string hash;
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(file))
                {
                    // BitConverter gives "AB-CD-…", and removing the dashes leaves uppercase hex.
                    // The comparison ignores case, so a lowercase manifest hash still matches.
                    hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
                }
                if (!string.Equals(hash, package.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // The file is deleted before throwing, so a mismatched download does not stay
                    // in the folder.
                    File.Delete(file);
                    throw new InvalidDataException($"Download of {name} does not match its SHA-256");
                }
            }
            log.Info($"Downloaded {name} {package.Semver}");
            return file;
        }
    }
}

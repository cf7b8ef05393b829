/*
 * Creates a diagnostics zip. Log files, an agent.json snapshot of engine state and, when it can be
 * read, a registry.json are written into a unique temporary folder. That folder is zipped into the
 * destination and then deleted. Collect reports progress through an optional callback and returns
 * the zip path. CollectPreUninstallLogs runs the same collection synchronously into the data
 * folder's Uninstall subfolder, with no web client or boomerang handler.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EAEngine.Boomerang;
using EAEngine.Exclusions;
using EAEngine.Http;
using log4net;
using log4net.Appender;
using Newtonsoft.Json;

namespace EAEngine.Collectors
{
    /// <summary>
    /// Packs what support needs into one zip: the agent's logs, versions, policy and schedule
    /// etags, the names of the stored settings, exclusion count and the agent's registry keys.
    /// </summary>
    internal class DiagnosticCollector : IDiagnosticsCollector
    {
        private static readonly ILog log = LogManager.GetLogger("DiagnosticCollector");
        /// <summary>
        /// Root key passed to RegistryCollector.
        /// </summary>
        private static readonly string[] RegistryKeys = { @"HKEY_LOCAL_MACHINE\SOFTWARE\Draberia\EPA" };
        private readonly IEAEngineInternal engine;
        private readonly IBoomerangHandler boomerang;
        private readonly IPluginFactory pluginFactory;
        private readonly IHostExclusions hostExclusions;
        private readonly CancellationToken cancelToken;

        public DiagnosticCollector(IEAEngineInternal engine, IEAWebClientFactory webClientFactory, IBoomerangHandler boomerang,
            IPluginFactory pluginFactory, IHostExclusions hostExclusions, CancellationToken cancelToken)
        {
            this.engine = engine;
            this.boomerang = boomerang;
            this.pluginFactory = pluginFactory;
            this.hostExclusions = hostExclusions;
            this.cancelToken = cancelToken;
        }

        /// <summary>
        /// Returns the path of the zip.
        /// </summary>
        public async Task<string> Collect(string destinationFolder, string fileName, string userTempFolder, string diagType, Action<string> statusCallback)
        {
            // Each run gets its own folder under the user temp folder, or the system temp path
            // when none is given. The GUID in "N" format is 32 hex digits, so parallel runs do not
            // collide.
            var work = Path.Combine(string.IsNullOrEmpty(userTempFolder) ? Path.GetTempPath() : userTempFolder, "diag-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                statusCallback?.Invoke("Collecting logs");
                var logs = Directory.CreateDirectory(Path.Combine(work, "Logs")).FullName;
                foreach (var logFile in LogFiles())
                {
                    // Files are copied flat into Logs by file name, so two log folders holding the
                    // same name would collide.
                    CopyShared(logFile, Path.Combine(logs, Path.GetFileName(logFile)));
                }

                statusCallback?.Invoke("Collecting agent state");
                // Fields from null collaborators come out as null. For example, boomerang_running
                // is null in a pre-uninstall collection. Only setting names are written, not their
                // values.
                var state = new
                {
                    diag_type = diagType,
                    collected = DateTime.UtcNow.ToString("o"),
                    versions = engine.GetVersionInfos(),
                    machine_id = engine.MachineId,
                    nebula_machine_id = engine.NebulaMachineId,
                    policy_etag = engine.EAPolicy?.ETag,
                    schedules = engine.GetScheduledCommandEtags(),
                    plugins = pluginFactory?.GetPlugins().Select(p => p.Key),
                    boomerang_running = boomerang?.IsRunning,
                    setting_names = engine.Settings.AllSettingKeys,
                    plugin_alerts = engine.PluginAlerts,
                    exclusions_etag = hostExclusions?.CurrentEtag
                };
                File.WriteAllText(Path.Combine(work, "agent.json"), JsonConvert.SerializeObject(state, Formatting.Indented));

                statusCallback?.Invoke("Collecting registry");
                try
                {
                    // A registry failure is logged, and the zip is still made without
                    // registry.json.
                    var registry = await new RegistryCollector().Collect(RegistryKeys, cancelToken);
                    File.WriteAllText(Path.Combine(work, "registry.json"), JsonConvert.SerializeObject(registry, Formatting.Indented));
                }
                catch (Exception ex)
                {
                    log.Info("Registry could not be collected", ex);
                }

                Directory.CreateDirectory(destinationFolder);
                // The default name carries the UTC time as 14 digits (yyyyMMddHHmmss).
                var zip = Path.Combine(destinationFolder, string.IsNullOrEmpty(fileName) ? $"diag-{DateTime.UtcNow:yyyyMMddHHmmss}.zip" : fileName);
                if (File.Exists(zip))
                {
                    // ZipFile.CreateFromDirectory throws when the target already exists, so an
                    // earlier zip of the same name is replaced.
                    File.Delete(zip);
                }
                ZipFile.CreateFromDirectory(work, zip);
                statusCallback?.Invoke("Diagnostics collected");
                return zip;
            }
            finally
            {
                // The work folder is removed whether or not the zip was made. A failure to remove
                // it is only logged.
                try { Directory.Delete(work, true); }
                catch (Exception ex) { log.Debug("Could not remove " + work, ex); }
            }
        }

        /// <summary>
        /// Before an uninstall the diagnostics are kept in the data folder's "Uninstall" folder.
        /// </summary>
        public static void CollectPreUninstallLogs(IEAEngineInternal engine)
        {
            try
            {
                // No web client or boomerang handler is passed; the collection does not use the
                // first, and a missing second only nulls boomerang_running.
                var collector = new DiagnosticCollector(engine, null, null, engine.PluginFactory, engine.HostExclusions, CancellationToken.None);
                // Blocks on the task. Any failure, wrapped by .Result, is logged below and never
                // rethrown, so the uninstall goes on.
                var zip = collector.Collect(Path.Combine(engine.DataFolder, "Uninstall"), "pre-uninstall.zip", null, "uninstall", null).Result;
                log.Info("Pre-uninstall diagnostics in " + zip);
            }
            catch (Exception ex)
            {
                log.Warn("Pre-uninstall diagnostics could not be collected", ex);
            }
        }

        private static string[] LogFiles()
        {
            // Takes each file appender's file together with every file in its folder whose name
            // starts with it, which picks up rolled files such as "agent.log.1". A folder that
            // does not exist adds nothing, and Distinct drops files that several appenders share.
            return LogManager.GetAllRepositories()
                .SelectMany(r => r.GetAppenders().OfType<FileAppender>())
                .Select(a => a.File)
                .Where(f => !string.IsNullOrEmpty(f))
                .SelectMany(f => Directory.Exists(Path.GetDirectoryName(f)) ? Directory.GetFiles(Path.GetDirectoryName(f), Path.GetFileName(f) + "*") : new string[0])
                .Distinct()
                .ToArray();
        }

        // Log files are still open for writing by the logger.
        private static void CopyShared(string source, string destination)
        {
            // ReadWrite and Delete sharing let the copy open a file the logger still holds open
            // for writing.
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var output = File.Create(destination))
            {
                input.CopyTo(output);
            }
        }
    }
}

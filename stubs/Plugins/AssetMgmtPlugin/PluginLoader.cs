// Stand-in for a plug-in product (the engine's plug-ins are other products): it loads like one
// (EAPluginLoader.PluginLoader : IEAPluginLoader in Plugins\AssetMgmtPlugin) and does the
// plug-in's part plainly. It takes its package policy and the commands it names; a scan command
// walks the scan path and reports scan start, progress and results back through IEAEngine; an
// asset refresh posts this machine's facts; every result is posted through the engine. It
// subscribes to the engine's exclusions: a scan skips the folders excluded from malware protection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BribeTro;
using BribeTro.Payloads;
using log4net;
using NebulaExclusions.DataContract;
using NebulaExclusions.Host;
using NebulaExclusions.Store;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EAPluginLoader
{
    public class PluginLoader : MarshalByRefObject, IEAPluginLoader
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public IEAPlugin GetInstance()
        {
            return new StandInPlugin();
        }
    }

    public class StandInPlugin : MarshalByRefObject, IEAPlugin, INotifyExclusionsChanged
    {
        public const string ThreatScan = "command.threat.scan";
        public const string AssetRefresh = "command.asset.refresh";
        public const string Cancel = "command.cancel";
        public const string CheckInProgress = "command.check.inprogress";
        private const int ProgressEvery = 100;
        private static readonly ILog log = LogManager.GetLogger("StandInPlugin");
        private IEAEngine engine;
        private JObject policy = new JObject();
        private volatile bool cancelled;
        private volatile string[] excludedFolders = new string[0];

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string Name => "AssetMgmtPlugin";

        public Version PluginVersion => GetType().Assembly.GetName().Version;

        [Obsolete]
        public Version SDKVersion => typeof(IEAPlugin).Assembly.GetName().Version;

        public Dictionary<string, string> SDKVersions => new Dictionary<string, string> { { "bribetro", typeof(IEAPlugin).Assembly.GetName().Version.ToString() } };

        public PluginState PluginState { get; private set; } = PluginState.Initializing;

        public bool NotifySyncResult => false;

        /// <summary>
        /// The package policy comes as JSON text; the plugin handles the commands it returns.
        /// </summary>
        public IEnumerable<string> Initialize(IEAEngine engine, string jsonPolicy)
        {
            this.engine = engine;
            policy = string.IsNullOrWhiteSpace(jsonPolicy) ? new JObject() : JObject.Parse(jsonPolicy);
            (engine as IProvideExclusionsRegistrar)?.ExclusionsRegistrar?.SubscribeToExclusionChanges(Name, this);
            PluginState = PluginState.Idle;
            log.Info($"Stand-in plugin initialised with policy {policy.ToString(Formatting.None)}");
            return new[] { ThreatScan, AssetRefresh, Cancel, CheckInProgress };
        }

        public CommandCompletion Command(CommandContext context, string jsonCmd)
        {
            log.Info($"Command {context.Command} ({context.UuId})");
            switch (context.Command)
            {
                case ThreatScan:
                    return Scan(context);
                case AssetRefresh:
                    engine.PostResultsToNebulaAsync(context, ResultType.ASSET_INFORMATION, JsonConvert.SerializeObject(new
                    {
                        name = engine.Machine.GetName(),
                        os = engine.Machine.GetOSInfo(),
                        network = engine.Machine.GetNameAndNics(),
                        asset_refresh_minutes = (int?)policy["asset_refresh_minutes"]
                    }));
                    return CommandCompletion.Success();
                case Cancel:
                    cancelled = true;
                    return CommandCompletion.Success();
                case CheckInProgress:
                    // The data names the command asked about; a failure says it is running.
                    return context.Data == ThreatScan && PluginState == PluginState.Scanning ? CommandCompletion.Errors("A scan is in progress") : CommandCompletion.Success();
                default:
                    return CommandCompletion.UnKnown();
            }
        }

        /// <summary>
        /// Walks the scan path (the command's ScanCommand scan_settings.scan_path, else the policy's
        /// default_scan_settings.scan_path, else the engine's data folder) and counts its files outside the excluded folders.
        /// With scan_path_from_list_file the scan path is a list file naming the files and folders to scan, one a line.
        /// </summary>
        private CommandCompletion Scan(CommandContext context)
        {
            cancelled = false;
            var settings = string.IsNullOrWhiteSpace(context.Data) ? null : JsonConvert.DeserializeObject<ScanCommand>(context.Data)?.Settings;
            var path = settings?.ScanPath ?? (string)policy["default_scan_settings"]?["scan_path"] ?? engine.DataFolder;
            var paths = new[] { path };
            var scanEvents = engine as IEAEngineSupportTrayIPCScanEvents;
            var progress = new ScanProgressPayload
            {
                InitiatingCommand = context,
                InitiatingUserSID = context.InitiatingUserSID,
                Status = ScanStatus.ScanStarted,
                StartTime = DateTime.UtcNow.ToString("o"),
                Phase = ScanPhaseEnum.ScanFileSystem
            };
            PluginState = PluginState.Scanning;
            scanEvents?.FireScannerStateChanged(PluginState);
            scanEvents?.FireScanProgressUpdate(progress);

            var started = DateTime.UtcNow;
            progress.Status = ScanStatus.InProgress;
            try
            {
                var excluded = excludedFolders;
                if (settings?.ScanPathFromListFile == true)
                {
                    paths = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
                }
                foreach (var file in paths.SelectMany(p => Directory.Exists(p) ? Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories) : File.Exists(p) ? new[] { p } : Enumerable.Empty<string>()))
                {
                    if (excluded.Any(folder => file.StartsWith(folder, StringComparison.Ordinal)))
                    {
                        continue;
                    }
                    if (cancelled)
                    {
                        break;
                    }
                    progress.ItemsScanned++;
                    progress.CurrentScanObject = file;
                    if (progress.ItemsScanned % ProgressEvery == 0)
                    {
                        progress.Elapsed = (int)(DateTime.UtcNow - started).TotalSeconds;
                        scanEvents?.FireScanProgressUpdate(progress);
                    }
                }
                progress.Status = cancelled ? ScanStatus.Cancelled : ScanStatus.Clean;
            }
            catch (Exception ex)
            {
                log.Warn("Scan of " + path + " failed", ex);
                progress.Status = ScanStatus.Error;
            }
            progress.Elapsed = (int)(DateTime.UtcNow - started).TotalSeconds;
            progress.StopTime = DateTime.UtcNow.ToString("o");
            progress.Phase = ScanPhaseEnum.Complete;
            scanEvents?.FireScanProgressUpdate(progress);
            PluginState = PluginState.Idle;
            scanEvents?.FireScannerStateChanged(PluginState);

            var results = JsonConvert.SerializeObject(new
            {
                status = progress.Status.ToString(),
                scan_path = string.Join(";", paths),
                items_scanned = progress.ItemsScanned,
                threats_found = progress.NumberThreatsFound,
                elapsed_seconds = progress.Elapsed
            });
            engine.PostResultsToNebulaAsync(context, ResultType.THREAT_SCAN_RESULT, results);
            (engine as IEAEngineSupportTrayIPCResultsEvents)?.FireCommandResults(new CommandResultsPayload { Command = context, Result = results });
            return progress.Status == ScanStatus.Error ? CommandCompletion.Errors(new[] { "Scan failed" }) : CommandCompletion.Success();
        }

        public void OnExclusionChanged(IExclusionStorage storage)
        {
            excludedFolders = storage.Exclusions
                .Where(e => e.Type == ExclusionType.ExclusionTypePathFolder && e.ExcludeFrom?.MalwareProtection == true)
                .Select(e => e.Value.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).ToArray();
            log.Info($"Exclusions {storage.Etag}: {string.Join(", ", excludedFolders)}");
        }

        public void NebulaSyncResult(string json)
        {
            log.Debug("Sync result " + json);
        }

        public void NebulaFetchResults(string json, Guid fetchId)
        {
            log.Debug($"Fetch {fetchId}: {json}");
        }

        public void Stop()
        {
            cancelled = true;
            PluginState = PluginState.None;
            log.Info("Stand-in plugin stopped");
        }

        public void UninstallCleanup()
        {
            log.Info("Stand-in plugin uninstalled");
        }
    }
}

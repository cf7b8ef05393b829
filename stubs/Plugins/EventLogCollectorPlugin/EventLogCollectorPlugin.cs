// Stand-in for a process-hosted plug-in product (the Event Log Collector, package
// epa.win.plugin.eventlogcollector): EAPluginHost.exe loads it and hands it an IEAEngine that
// calls the engine over gRPC. It uploads the log files written since its last upload: on start
// and then every upload_minutes, the newest lines of each *.log file in the log folder go to the
// server as an EVENTLOG_UPLOAD result; the time of the upload is kept in the engine's settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BribeTro;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EventLogCollector
{
    public class EventLogCollectorPlugin : IEAPlugin
    {
        private const string LastUploadKey = "LastUpload";
        private const int LinesPerFile = 20;
        private const int TailBytes = 64 * 1024;
        private static readonly ILog log = LogManager.GetLogger("EventLogCollectorPlugin");
        private IEAEngine engine;
        private string logFolder;
        private Timer timer;

        public string Name => "EventLogCollectorPlugin";

        public Version PluginVersion => GetType().Assembly.GetName().Version;

        [Obsolete]
        public Version SDKVersion => typeof(IEAPlugin).Assembly.GetName().Version;

        public Dictionary<string, string> SDKVersions => new Dictionary<string, string> { { "bribetro", typeof(IEAPlugin).Assembly.GetName().Version.ToString() } };

        public PluginState PluginState { get; private set; } = PluginState.Initializing;

        public bool NotifySyncResult => false;

        /// <summary>
        /// The policy may name the log folder ("log_folder", default /var/log) and the upload
        /// interval ("upload_minutes", default 60).
        /// </summary>
        public IEnumerable<string> Initialize(IEAEngine engine, string jsonPolicy)
        {
            this.engine = engine;
            var policy = string.IsNullOrWhiteSpace(jsonPolicy) ? new JObject() : JObject.Parse(jsonPolicy);
            logFolder = (string)policy["log_folder"] ?? "/var/log";
            var minutes = (int?)policy["upload_minutes"] ?? 60;
            timer = new Timer(_ => Upload(), null, TimeSpan.Zero, TimeSpan.FromMinutes(minutes));
            PluginState = PluginState.Idle;
            return Enumerable.Empty<string>();
        }

        private void Upload()
        {
            try
            {
                var settings = (IEAEngineSettingsStore)engine;
                var since = DateTime.TryParse(settings.Get(this, LastUploadKey), null, System.Globalization.DateTimeStyles.RoundtripKind, out var last) ? last : DateTime.MinValue;
                var now = DateTime.UtcNow;
                var files = new DirectoryInfo(logFolder).EnumerateFiles("*.log")
                    .Where(f => f.LastWriteTimeUtc > since)
                    .Select(f => new { file = f.FullName, modified = f.LastWriteTimeUtc.ToString("o"), lines = LastLines(f) })
                    .ToList();
                var context = new CommandContext { UuId = Guid.NewGuid().ToString(), Timestamp = now.ToString("o"), Command = "command.eventlog.upload" };
                engine.PostResultsToNebulaAsync(context, ResultType.EVENTLOG_UPLOAD, JsonConvert.SerializeObject(new { log_folder = logFolder, since = since.ToString("o"), files }));
                settings.Save(this, LastUploadKey, now.ToString("o"));
                log.Info($"Uploaded {files.Count} log files of {logFolder}");
            }
            catch (Exception ex)
            {
                log.Warn("Event log upload failed", ex);
            }
        }

        private static string[] LastLines(FileInfo file)
        {
            try
            {
                using (var stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                {
                    stream.Seek(Math.Max(0, stream.Length - TailBytes), SeekOrigin.Begin);
                    var lines = new Queue<string>();
                    for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    {
                        lines.Enqueue(line);
                        if (lines.Count > LinesPerFile)
                        {
                            lines.Dequeue();
                        }
                    }
                    return lines.ToArray();
                }
            }
            catch (Exception ex)
            {
                return new[] { "unreadable: " + ex.Message };
            }
        }

        public CommandCompletion Command(CommandContext context, string jsonCmd)
        {
            return CommandCompletion.UnKnown();
        }

        public void NebulaSyncResult(string json)
        {
        }

        public void NebulaFetchResults(string json, Guid fetchId)
        {
            log.Info($"Fetch {fetchId}: {json}");
        }

        public void Stop()
        {
            timer?.Dispose();
            PluginState = PluginState.None;
            log.Info("Event log collector stopped");
        }

        public void UninstallCleanup()
        {
            log.Info("Event log collector uninstalled");
        }
    }
}

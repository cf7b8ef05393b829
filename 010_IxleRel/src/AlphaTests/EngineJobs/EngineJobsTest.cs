using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BribeTro;
using BribeTro.Payloads;
using EACmd;
using EACmd.Pipes;
using EACommon.Pipes;
using EACommon.Utils;
using EATray.Pipes;
using EAEngine;
using EAEngine.Exclusions;
using EAEngine.Scheduler;
using Microsoft.Win32;
using NebulaExclusions.Store;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using StandIns;

namespace AlphaTests.EngineJobs
{
    /// <summary>
    /// The engine's running jobs, each from its own trigger, with the service (mono-service out/IxleRel.exe)
    /// started once against the stand-in server. The stand-in's data gives the machine a schedule due every
    /// minute, an update check every minute, an excluded folder; what the engine does is
    /// read from the stand-in's record, the scheduler's SQLite store, the exclusion store and a pipe client.
    /// </summary>
    [TestFixture]
    [NonParallelizable]
    public class EngineJobsTest
    {
        /// <summary>
        /// Account token given to the service; it also names the folder holding Schedules.db and
        /// forms part of the exclusion store's key.
        /// </summary>
        private const string Account = "engine-jobs-account";
        /// <summary>
        /// The server schedule's id; the engine's results carry it as command_context.schedule_id
        /// and its stored trigger is looked up as Command/trig_ followed by the id and _1.
        /// </summary>
        private const string ScheduleId = "engine-jobs-asset-refresh";
        /// <summary>
        /// Settings overwritten in setup and restored in teardown; InitialScanDate is among them so
        /// clearing it does not carry over to later runs.
        /// </summary>
        private static readonly string[] Keys =
        {
            AppSettingsConfiguration.NebulaUri, AppSettingsConfiguration.SiriusUri, AppSettingsConfiguration.AccountToken, AppSettingsConfiguration.InitialScanDate
        };
        /// <summary>
        /// The agent's shared data folder, where the tests read exclusions.dat, the log file and
        /// the per-account Schedules.db.
        /// </summary>
        private static readonly string AgentData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Draberia Endpoint Agent");

        private string data;
        private string lockFile;
        private int port;
        private StandInServer server;
        private Process service;
        /// <summary>
        /// Values of Keys before setup; a null is written back as an empty string.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> previous;

        [OneTimeSetUp]
        public void StartTheServiceAgainstTheStandIn()
        {
            var repo = new DirectoryInfo(TestContext.CurrentContext.TestDirectory);
            while (!File.Exists(Path.Combine(repo.FullName, "Security.sln")))
            {
                repo = repo.Parent;
            }
            var output = Path.Combine(repo.FullName, "out");
            data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // The checked-in data file is loaded and edited in memory, then written to the
            // fixture's data folder, so the repository copy is left unchanged.
            var standIn = JObject.Parse(File.ReadAllText(Path.Combine(repo.FullName, "stubs", "StandInServer", "StandInData", "standin.json")));
            standIn["policy"]["contents"]["policy"]["sirius_update_schedule"] = "FREQ=MINUTELY;INTERVAL=1";
            // A DTSTART in the past with a minutely rule makes the schedule due at the next
            // minute, within the waits of the tests.
            standIn["schedules"] = JArray.FromObject(new[]
            {
                new { id = ScheduleId, name = "Asset refresh", command = "command.asset.refresh", command_data = "{}", rrule = "FREQ=MINUTELY;INTERVAL=1;DTSTART=20250101T000000", etag = ScheduleId + ":1", recover = false }
            });
            // The exclusion must be an absolute folder of this run, so the scan test can tell an
            // excluded file from a scanned one.
            standIn["exclusions"][0]["value"] = Path.Combine(data, "scan", "excluded");
            File.WriteAllText(Path.Combine(data, "standin.json"), standIn.ToString());
            // One file outside and one inside the excluded folder: a scan of data/scan that
            // honours the exclusion reports one item, not two.
            Directory.CreateDirectory(Path.Combine(data, "scan", "excluded"));
            File.WriteAllText(Path.Combine(data, "scan", "scanned.txt"), "scanned");
            File.WriteAllText(Path.Combine(data, "scan", "excluded", "skipped.txt"), "skipped");
            // Port 0 lets the OS pick a free loopback port, released at once for the StandInServer
            // to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            lockFile = Path.Combine(data, "IxleRel.lock");

            var settings = AppSettingsConfiguration.Instance;
            previous = Keys.ToDictionary(k => k, k => settings.Get(k));
            server = new StandInServer(port, data);
            server.Start();
            settings.Set(AppSettingsConfiguration.NebulaUri, $"http://127.0.0.1:{port}");
            settings.Set(AppSettingsConfiguration.SiriusUri, $"http://127.0.0.1:{port}");
            settings.Set(AppSettingsConfiguration.AccountToken, Account);
            // The initial scan runs once per installation: this one has had none.
            settings.Set(AppSettingsConfiguration.InitialScanDate, string.Empty);
            // Flushed before the service starts so it reads the new URIs, token and cleared date
            // rather than the old ones.
            FlushRegistry();
            var start = new ProcessStartInfo("mono-service", $"-l:{lockFile} -d:{output} {Path.Combine(output, "IxleRel.exe")}") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            service = Process.Start(start);
            // Every test needs an engine with its policy applied, so setup blocks here for up to
            // 120 seconds and fails the whole fixture on timeout.
            WaitFor("the policy applied", r => Posts(r, "/api/v1/machine/events").Any(p => (string)p["event_name"] == "event.policy.applied"), 120);
        }

        [OneTimeTearDown]
        public void StopTheService()
        {
            try
            {
                if (service != null && File.Exists(lockFile))
                {
                    // The posts still queued go out first, so no later start sends them to a server that no longer knows them.
                    SpinWait.SpinUntil(() =>
                    {
                        // Counts posts, waits two seconds and counts again; the wait ends when no
                        // post arrived in that window or after 20 seconds.
                        var posts = ((JArray)Record()["posts"]).Count;
                        Thread.Sleep(2000);
                        return ((JArray)Record()["posts"]).Count == posts;
                    }, TimeSpan.FromSeconds(20));
                    Process.Start("kill", $"-TERM {File.ReadAllText(lockFile).Trim()}").WaitForExit();
                    // SIGTERM comes first for a clean stop; if the lock file is still there after
                    // 60 seconds, SIGKILL ends the process.
                    if (!SpinWait.SpinUntil(() => !File.Exists(lockFile), TimeSpan.FromSeconds(60)))
                    {
                        Process.Start("kill", $"-KILL {File.ReadAllText(lockFile).Trim()}").WaitForExit();
                    }
                }
            }
            finally
            {
                // The finally block runs even if stopping failed, so the server's port is
                // released, settings restored and flushed, and the data folder deleted.
                server?.Dispose();
                foreach (var key in Keys)
                {
                    AppSettingsConfiguration.Instance.Set(key, previous[key] ?? string.Empty);
                }
                FlushRegistry();
                Directory.Delete(data, true);
            }
        }

        [Test]
        public void ServerScheduleIsAStoredTriggerThatFiresIntoTheCommandPath()
        {
            // The plug-in's asset refresh result carries the schedule it ran for.
            WaitFor("the scheduled asset refresh", r => Posts(r, EAEngine.EAEngine.ResultsApiUrl)
                .Any(p => (string)p["command_context"]?["schedule_id"] == ScheduleId && (string)p["command_context"]?["command"] == "command.asset.refresh"), 150);

            // The trigger's group is Command and its name is built from the schedule id, so it is
            // looked up by that exact text.
            Assert.That(StoredTriggers(), Does.Contain($"Command/trig_{ScheduleId}_1"));
        }

        [Test]
        public void SchedulesChangedOnTheServerReachTheStoreAtTheNextSync()
        {
            // The setup schedule is resent so each replacement list keeps it; only the added daily
            // scan differs between the two PUTs.
            var schedule = new { id = ScheduleId, name = "Asset refresh", command = "command.asset.refresh", command_data = "{}", rrule = "FREQ=MINUTELY;INTERVAL=1;DTSTART=20250101T000000", etag = ScheduleId + ":1", recover = false };
            var added = new { id = "engine-jobs-daily-scan", name = "Daily scan", command = "command.threat.scan", command_data = "{}", rrule = "FREQ=DAILY;INTERVAL=1;DTSTART=20250101T030000", etag = "engine-jobs-daily-scan:1", recover = true };

            // The PUT replaces the whole schedule list; the engine picks it up at a later sync,
            // which the 30-second waits allow for.
            ReplaceSchedules(new object[] { schedule, added });
            Assert.IsTrue(SpinWait.SpinUntil(() => StoredTriggers().Contains("Command/trig_engine-jobs-daily-scan_1"), TimeSpan.FromSeconds(30)), "the added schedule is stored");

            ReplaceSchedules(new object[] { schedule });
            Assert.IsTrue(SpinWait.SpinUntil(() => !StoredTriggers().Contains("Command/trig_engine-jobs-daily-scan_1"), TimeSpan.FromSeconds(30)), "the dropped schedule is removed");
            // Dropping one schedule must leave the other one's trigger in place.
            Assert.That(StoredTriggers(), Does.Contain($"Command/trig_{ScheduleId}_1"));
        }

        [Test]
        public void EngineJobsFireOnTheirTriggers()
        {
            // The update check on the policy's schedule (every minute here) fires again and again.
            WaitFor("two update checks", r => ((JArray)r["update_checks"]).Count >= 2, 150);
            // The initial scan (a threat scan with no settings of its own) fires once and is done.
            WaitFor("the initial scan's result", r => Posts(r, EAEngine.EAEngine.ResultsApiUrl)
                .Any(p => (string)p["command_context"]?["command"] == "command.threat.scan" && string.IsNullOrEmpty((string)p["command_context"]?["data"])
                          && IsResult(p, ResultType.THREAT_SCAN_RESULT)), 60);

            var triggers = StoredTriggers();
            // Has.None.Contains fails if any stored trigger name holds the text, so a leftover
            // initial-scan, policy-retry or warning trigger fails the test.
            Assert.That(triggers, Does.Contain("DEFAULT/trig_EngineCheckSirius_1"));
            Assert.That(triggers, Has.None.Contains("EngineInitialScan"));
            // The server gave the policy and registered the machine: no retries, no warnings.
            Assert.That(triggers, Has.None.Contains("EngineRefreshPolicy"));
            Assert.That(triggers, Has.None.Contains("EngineRegFailWarn"));
        }

        [Test]
        public void UserJobFromEACmdIsStoredAndFires()
        {
            // Upload count taken first, so only an upload made after this command satisfies the
            // wait.
            var uploads = ((JArray)Record()["uploads"]).Count;
            // Local time 20 seconds ahead, formatted as an rrule DTSTART; with COUNT=1 the job
            // fires once at that moment.
            var due = DateTime.Now.AddSeconds(20).ToString("yyyyMMdd'T'HHmmss");

            Assert.That(RunEACmd("-schedulediag", "-upload", $"-rrule=FREQ=MINUTELY;COUNT=1;DTSTART={due}"), Is.EqualTo(ExitCode.Success));
            // The job row holds the job class's assembly-qualified name, hence the comma after the
            // full type name.
            Assert.That(Stored("SELECT JOB_CLASS_NAME FROM QRTZ_JOB_DETAILS"), Has.Some.StartsWith(typeof(ScheduledUserJob).FullName + ","));

            WaitFor("the scheduled diagnostics upload", r => ((JArray)r["uploads"]).Count > uploads, 90);
        }

        [Test]
        public void ExclusionRefreshFromTheServerIsStoredEncryptedAndToldToThePlugin()
        {
            // The new machine's sync names the exclusions' etag: no refresh job is queued.
            // The store's key: the machine's server id (the stand-in's answer to the registration) and the account token.
            var key = (string)Record()["registrations"].Last()["machine_id"] + Account;
            var io = new IOWrapperImpl();
            var file = Path.Combine(AgentData, "exclusions.dat");
            IExclusionStorage stored = null;
            // Polls every half second for up to 60 seconds until the file holds the excluded
            // folder and a non-empty etag.
            Assert.IsTrue(SpinWait.SpinUntil(() =>
            {
                Thread.Sleep(500);
                // A store reads its file once, when it is made, and drops a file it cannot read: a copy is read.
                var copy = Directory.CreateDirectory(Path.Combine(data, "exclusions")).FullName;
                // The file may be missing or empty while the service writes it; then stored stays
                // null and the poll repeats.
                stored = File.Exists(file) && new FileInfo(file).Length > 0
                    ? new ExclusionStore(new ExclusionEncryptor(() => key, io, new AESEncryption()), io, Path.GetDirectoryName(CopyTo(file, copy))).Load() : null;
                return stored?.Exclusions?.Any(e => e.Value == Path.Combine(data, "scan", "excluded")) == true && !string.IsNullOrEmpty(stored.Etag);
            }, TimeSpan.FromSeconds(60)), "exclusions.dat holds the server's exclusions and their etag");
            // The raw file must not show the folder name as plain text, which shows the exclusions
            // are stored encrypted.
            Assert.IsFalse(File.ReadAllText(Path.Combine(AgentData, "exclusions.dat")).Contains("excluded"));

            // The plug-in was told: its scan leaves the excluded folder out.
            var scan = QueueJob("command.threat.scan", JsonConvert.SerializeObject(new { scan_settings = new { scan_path = Path.Combine(data, "scan") } }));
            // Matches only this job's results through the id QueueJob returned, which comes back
            // as the command's uuid, so scans from other tests do not count.
            Func<JObject, bool> scanResult = p => (string)p["command_context"]?["uuid"] == scan && IsResult(p, ResultType.THREAT_SCAN_RESULT);
            var results = WaitFor("the scan's results", r => Posts(r, EAEngine.EAEngine.ResultsApiUrl).Any(scanResult), 60);
            var scanned = JObject.Parse((string)Posts(results, EAEngine.EAEngine.ResultsApiUrl).Single(scanResult)["data"]);
            // data/scan holds scanned.txt plus skipped.txt in the excluded folder; an
            // items_scanned of 1 shows the excluded file was left out.
            Assert.AreEqual(1, (int)scanned["items_scanned"]);
        }

        [Test]
        public void DiagnosticsCommandUploadsItsZipToTheServersUrl()
        {
            var uploads = ((JArray)Record()["uploads"]).Count;

            Assert.That(RunEACmd("-diag", "-upload"), Is.EqualTo(ExitCode.Success));

            // The last upload in the record is this one, since the count grew past the one taken
            // before the command.
            var upload = WaitFor("the diagnostics upload", r => ((JArray)r["uploads"]).Count > uploads, 60)["uploads"].Last();
            Assert.AreEqual("application/zip", (string)upload["content_type"]);
            // saved_as is the path where the StandInServer kept the upload, so the zip is opened
            // from disk.
            using (var zip = ZipFile.OpenRead((string)upload["saved_as"]))
            {
                // Entry names may use backslashes, so they are normalised to forward slashes
                // before comparing.
                var entries = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
                Assert.That(entries, Has.Some.EqualTo("Logs/EndpointAgent.txt"));
                Assert.That(entries, Has.Some.EqualTo("agent.json"));
            }
        }

        [Test]
        public void AgentInfoRefreshPostsTheAgentInfo()
        {
            // Count taken before the command, so only a new agent_info post ends the wait.
            var posts = Posts(Record(), "/api/v1/machine/agent_info").Count();

            Assert.That(RunEACmd("-refreshagentinfo"), Is.EqualTo(ExitCode.Success));

            WaitFor("the agent info", r => Posts(r, "/api/v1/machine/agent_info").Count() > posts, 30);
        }

        [Test]
        public void LoggingLevelCommandChangesTheLevelAndPostsTheEvent()
        {
            var log = Path.Combine(AgentData, "Logs", "EndpointAgent.txt");
            // Log length before the change; only text written after this offset is searched for
            // debug lines.
            var logged = new FileInfo(log).Length;
            try
            {
                Assert.That(RunEACmd("-setlogging=DEBUG"), Is.EqualTo(ExitCode.Success));

                WaitFor("the logging level event", r => Posts(r, EAEngine.EAEngine.ResultsApiUrl)
                    .Any(p => IsResult(p, ResultType.DaBoomerang) && ((string)p["data"]).Contains("event.logging.changed") && ((string)p["data"]).Contains("\"level\":\"debug\"")), 30);
                // A new subscriber is told the service's current log4net level.
                var level = ReadEvents(new[] { "event.logging.level_update" }, client => { }, e => (string)e["type_name"] == typeof(LoggingLevelPayload).FullName).Last();
                // The message is a serialized PayloadContainer; its Data.Level is the level the
                // service reports.
                Assert.AreEqual(LoggingLevel.Debug, PayloadContainer<LoggingLevelPayload>.DeserializeThis((string)level["message"]).Data.Level);
                // The service's log file now takes its debug lines.
                var service = $"[{File.ReadAllText(lockFile).Trim()}";
                Assert.IsTrue(SpinWait.SpinUntil(() => ReadFrom(log, logged).Split('\n').Any(l => l.Contains(service) && l.Contains(" DEBUG ")), TimeSpan.FromSeconds(30)), "debug lines in the log");
            }
            finally
            {
                // INFO is set again even when an assertion failed, so later tests and runs do not
                // log at debug level.
                RunEACmd("-setlogging=INFO");
            }
        }

        [Test]
        public void SubscribedPipeClientGetsTrayEventsAsTheTrayReadsThem()
        {
            // The scan is sent over the pipe with a fresh uuid, which the progress events carry
            // back as their initiating command.
            var scan = new CommandContext { UuId = Guid.NewGuid().ToString(), Command = "command.threat.scan", Data = JsonConvert.SerializeObject(new { scan_settings = new { scan_path = Path.Combine(data, "scan") } }) };

            var parser = new EAEngine.Pipes.EnvelopeParser();
            // The wanted line is the scan's result envelope; reading stops at it.
            Func<JObject, bool> scanResult = e => (string)e["type_name"] == typeof(EAEngine.Pipes.CommandContextWithResults).FullName
                && JsonConvert.DeserializeObject<EAEngine.Pipes.CommandContextWithResults>((string)e["message"]).ResultType == ResultType.THREAT_SCAN_RESULT;
            var events = ReadEvents(new[] { "event.options.update_endpoint_interface", "event.registration.status_update", "event.scan.progress_update" },
                client => client.Send(scan), scanResult, TimeSpan.FromSeconds(3));

            // The tray's own envelope parsing: the interface options and scan progress are payloads, the registration its toast's.
            var envelopes = events.Select(e => parser.GetEnvelope(e.ToString(Formatting.None))).ToList();
            Assert.That(envelopes.Where(e => e.TypeName == "EAEngine.Policies.EndpointUIOptions" && e.IsPayload()), Is.Not.Empty);
            Assert.That(envelopes.Where(e => e.IsRegistrationDetailsPayload() && !e.IsPayload()), Is.Not.Empty);
            var progress = envelopes.Where(e => e.TypeName == typeof(ScanProgressPayload).FullName).ToList();
            Assert.That(progress.Select(e => e.IsPayload()), Is.Not.Empty.And.All.True);
            Assert.AreEqual(scan.UuId, PayloadContainer<ScanProgressPayload>.DeserializeThis(progress.First().Message).Data.InitiatingCommand.UuId);
            // The command's result comes once, however many events the client subscribed to.
            Assert.AreEqual(1, events.Count(scanResult));
        }

        /// <summary>
        /// A pipe client as the tray is one: it subscribes to events, sends, and reads Envelope lines up to the one wanted.
        /// </summary>
        private static System.Collections.Generic.List<JObject> ReadEvents(string[] subscriptions, Action<EnginePipeClient> send, Func<JObject, bool> wanted, TimeSpan linger = default(TimeSpan))
        {
            // The client's MessageReceived handler adds lines to a blocking collection, which this
            // method consumes in order.
            var lines = new BlockingCollection<string>();
            using (var client = new EnginePipeClient())
            using (var reading = new CancellationTokenSource())
            {
                client.MessageReceived += lines.Add;
                Assert.IsTrue(client.Connect(), "connected to the engine's pipes");
                // Reading is started before anything is sent over the pipe.
                client.ReadMessages(reading.Token);
                if (subscriptions.Any())
                {
                    client.Send(new SubscriptionPayload { Subscriptions = subscriptions.ToList() });
                }
                send(client);
                try
                {
                    var read = new System.Collections.Generic.List<JObject>();
                    // Waits up to 60 seconds in all; if the wanted line never comes, the token is
                    // cancelled and the enumeration throws, failing the test.
                    foreach (var line in lines.GetConsumingEnumerable(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token))
                    {
                        read.Add(JObject.Parse(line));
                        if (wanted(read.Last()))
                        {
                            break;
                        }
                    }
                    // And what follows it for a while.
                    Thread.Sleep(linger);
                    // With the default linger of zero, only lines already queued are added;
                    // TryTake never waits.
                    while (lines.TryTake(out var more))
                    {
                        read.Add(JObject.Parse(more));
                    }
                    return read;
                }
                finally
                {
                    // Signals the reading started with this token to stop before the client and
                    // token source are disposed.
                    reading.Cancel();
                }
            }
        }

        /// <summary>
        /// Runs the EACmd program's logic in this process with a fresh PipeService, disposed when
        /// it returns, and hands back its exit code.
        /// </summary>
        private static ExitCode RunEACmd(params string[] args)
        {
            using (var pipeService = new PipeService())
            {
                return Program.Run(args, pipeService);
            }
        }

        /// <summary>
        /// A server job for the machine, handed out at its next sync; returns the job's id.
        /// </summary>
        private string QueueJob(string command, string jobData)
        {
            // Jobs are queued for the latest registration's machine id; the server's reply carries
            // the new job's id.
            var machine = (string)Record()["registrations"].Last()["machine_id"];
            using (var web = new WebClient())
            {
                return (string)JObject.Parse(web.UploadString($"http://127.0.0.1:{port}/stand-in/jobs/{machine}", JsonConvert.SerializeObject(new { command, data = jobData })))["id"];
            }
        }

        private void ReplaceSchedules(object[] schedules)
        {
            using (var web = new WebClient())
            {
                // PUT replaces the whole schedule list on the StandInServer.
                web.UploadString($"http://127.0.0.1:{port}/stand-in/schedules", "PUT", JsonConvert.SerializeObject(schedules));
            }
        }

        private JObject Record()
        {
            using (var web = new WebClient())
            {
                return JObject.Parse(web.DownloadString($"http://127.0.0.1:{port}/stand-in/record"));
            }
        }

        /// <summary>
        /// Polls the record every half second until seen holds or the time runs out, failing the
        /// test with the given description; returns the record that satisfied it.
        /// </summary>
        private JObject WaitFor(string what, Func<JObject, bool> seen, int seconds)
        {
            JObject record = null;
            Assert.IsTrue(SpinWait.SpinUntil(() =>
            {
                Thread.Sleep(500);
                record = Record();
                return seen(record);
            }, TimeSpan.FromSeconds(seconds)), "the stand-in saw " + what);
            return record;
        }

        /// <summary>
        /// The bodies the engine posted to a path (results and events are JSON bodies).
        /// </summary>
        private static System.Collections.Generic.IEnumerable<JObject> Posts(JObject record, string path)
        {
            // Bodies that are not JSON objects are dropped.
            return record["posts"].Where(p => (string)p["path"] == path).Select(p => p["body"] as JObject).Where(b => b != null);
        }

        /// <summary>
        /// The triggers in the scheduler's SQLite store, as group/name.
        /// </summary>
        private static System.Collections.Generic.List<string> StoredTriggers()
        {
            // SQLite's || joins group and name, as in Command/trig_engine-jobs-asset-refresh_1.
            return Stored("SELECT TRIGGER_GROUP || '/' || TRIGGER_NAME FROM QRTZ_TRIGGERS");
        }

        /// <summary>
        /// A column of the scheduler's SQLite store, read through Mono's own SQLite provider.
        /// </summary>
        private static System.Collections.Generic.List<string> Stored(string query)
        {
            // The connection type is loaded by name through reflection and used only as a
            // DbConnection; the second argument makes a missing assembly throw.
            var type = Type.GetType("Mono.Data.Sqlite.SqliteConnection, Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", true);
            // Read Only=True keeps the test from writing to the service's per-account store.
            using (var connection = (DbConnection)Activator.CreateInstance(type, $"Data Source={Path.Combine(AgentData, Account, "Schedules.db")};Read Only=True"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    using (var reader = command.ExecuteReader())
                    {
                        var values = new System.Collections.Generic.List<string>();
                        while (reader.Read())
                        {
                            // GetString expects a text column; each query here selects one.
                            values.Add(reader.GetString(0));
                        }
                        return values;
                    }
                }
            }
        }

        private static string ReadFrom(string file, long offset)
        {
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Clamped to the length, so a file that shrank since the offset was taken is read
                // from its end and gives an empty string; the share flags let the service keep
                // writing the log.
                stream.Position = Math.Min(offset, stream.Length);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private static string CopyTo(string file, string folder)
        {
            var copy = Path.Combine(folder, Path.GetFileName(file));
            // Overwrites the previous copy, since the exclusions poll copies on every pass.
            File.Copy(file, copy, true);
            return copy;
        }

        private static bool IsResult(JObject post, ResultType type)
        {
            // result_type may be posted as a number or as the enum's name; THREAT_SCAN_RESULT
            // matches either its numeric value as text or the text THREAT_SCAN_RESULT.
            return (string)post["result_type"] == ((int)type).ToString() || (string)post["result_type"] == type.ToString();
        }

        private static void FlushRegistry()
        {
            // Mono writes registry changes to disk later; the service must read them now.
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Draberia\EPA", true))
            {
                // OpenSubKey returns null when the key does not exist, and the flush is then
                // skipped.
                key?.Flush();
            }
        }
    }
}

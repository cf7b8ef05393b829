using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EACommon.Utils;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using StandIns;

namespace AlphaTests.Engine
{
    /// <summary>
    /// The service (mono-service out/IxleRel.exe) loads out/Engine/EAEngine.dll in its AppDomains and the engine
    /// starts against the stand-in server: the machine registers, the policy is fetched and loads the stand-in
    /// plug-ins (one in an AppDomain, one in its own process, EAPluginHost), the pipe server answers, a job from
    /// the server runs in the plug-in; SIGTERM stops it.
    /// </summary>
    [TestFixture]
    public class EngineStartTest
    {
        /// <summary>
        /// The settings this test overwrites; their earlier values are read into a dictionary
        /// before the change and written back in the finally block.
        /// </summary>
        private static readonly string[] Keys = { AppSettingsConfiguration.NebulaUri, AppSettingsConfiguration.SiriusUri, AppSettingsConfiguration.AccountToken };

        [Test]
        public void ServiceStartsTheEngineWhichRegistersAndLoadsThePolicysPlugin()
        {
            // Walks up from the test's output folder until a folder holding Security.sln is found;
            // that folder is taken as the repository root, and the service binaries come from its
            // out folder.
            var repo = new DirectoryInfo(TestContext.CurrentContext.TestDirectory);
            while (!File.Exists(Path.Combine(repo.FullName, "Security.sln")))
            {
                repo = repo.Parent;
            }
            var output = Path.Combine(repo.FullName, "out");
            // A fresh random folder under the temp path keeps this run's data file, lock file and
            // scanned files apart from any other run; it is deleted in the finally block.
            var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.Copy(Path.Combine(repo.FullName, "stubs", "StandInServer", "StandInData", "standin.json"), Path.Combine(data, "standin.json"));
            // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped at
            // once so the StandInServer can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // mono-service is given this path with -l:, and the test later reads the service's
            // process id from it and treats its removal as a clean stop.
            var lockFile = Path.Combine(data, "IxleRel.lock");
            var settings = AppSettingsConfiguration.Instance;
            // Snapshot of the current values so the finally block can restore them; a null value
            // is restored as an empty string.
            var previous = Keys.ToDictionary(k => k, k => settings.Get(k));
            // Stays null if setup fails before Process.Start, which tells the finally block that
            // no service needs killing.
            Process service = null;
            using (var server = new StandInServer(port, data))
            {
                try
                {
                    server.Start();
                    // Both server URIs point at the same local port, so registration, policy, job
                    // and result traffic all land on the StandInServer and show up in its record.
                    settings.Set(AppSettingsConfiguration.NebulaUri, $"http://127.0.0.1:{port}");
                    settings.Set(AppSettingsConfiguration.SiriusUri, $"http://127.0.0.1:{port}");
                    settings.Set(AppSettingsConfiguration.AccountToken, "alpha-tests-account");
                    // Mono writes registry changes to disk later; the service must read them now.
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Draberia\EPA", true))
                    {
                        key.Flush();
                    }
                    // -l: sets the lock file and -d: the working directory, so the service runs
                    // from out; MONO_IOMAP=all lets Mono resolve paths regardless of case and
                    // slash direction.
                    var start = new ProcessStartInfo("mono-service", $"-l:{lockFile} -d:{output} {Path.Combine(output, "IxleRel.exe")}") { UseShellExecute = false };
                    start.EnvironmentVariables["MONO_IOMAP"] = "all";
                    service = Process.Start(start);

                    // The engine tells the server once it applied the policy.
                    JObject record = null;
                    // Polls every half second for up to 120 seconds, downloading the whole record
                    // on each pass; the last record read is kept for the assertions below, and a
                    // timeout makes SpinUntil return false, failing the test.
                    Assert.IsTrue(SpinWait.SpinUntil(() =>
                    {
                        Thread.Sleep(500);
                        record = JObject.Parse(new WebClient().DownloadString($"http://127.0.0.1:{port}/stand-in/record"));
                        // A post whose body is not a JSON object gives null through the as-cast
                        // and the null-conditional, so it never matches.
                        return record["posts"].Any(p => (string)(p["body"] as JObject)?["event_name"] == "event.policy.applied");
                    }, TimeSpan.FromSeconds(120)));
                    // Asked only after the policy is applied, since the plug-ins listed are the
                    // ones that policy loads; AskOverThePipe keeps retrying for up to 30 seconds
                    // while the pipe server is not answering.
                    var versions = AskOverThePipe("command.engine.versions", TimeSpan.FromSeconds(30));

                    // Single fails the test unless the record holds exactly one registration for
                    // this run.
                    Assert.AreEqual("alpha-tests-account", (string)record["registrations"].Single()["request"]["account_token"]);
                    // The versions reply is a JSON array of objects with Name and Version; the
                    // in-process plug-in is matched by name only, the hosted one by name and
                    // version together.
                    CollectionAssert.Contains(JObject.Parse(versions)["versions"].Select(v => (string)v["Name"]).ToList(), "AssetMgmtPlugin");
                    // The Event Log Collector (a 2.x plug-in) runs in EAPluginHost.exe: the engine asks its name and version over its pipe.
                    CollectionAssert.Contains(JObject.Parse(versions)["versions"].Select(v => $"{v["Name"]} {v["Version"]}").ToList(), "EventLogCollectorPlugin 2.0.0.0");

                    // A scan job from the server reaches the plug-in through the engine's sync, and its results come back.
                    var scanned = Directory.CreateDirectory(Path.Combine(data, "scanned")).FullName;
                    // Two files in a fresh folder give a known count: the scan result must report
                    // items_scanned of 2.
                    File.WriteAllText(Path.Combine(scanned, "a.txt"), "a");
                    File.WriteAllText(Path.Combine(scanned, "b.txt"), "b");
                    // The StandInServer queues jobs per machine, keyed by the machine_id it
                    // recorded for the registration.
                    var machineId = (string)record["registrations"].Single()["machine_id"];
                    // The job's data is itself a JSON string inside the job object, so
                    // scan_settings is serialized twice.
                    new WebClient().UploadString($"http://127.0.0.1:{port}/stand-in/jobs/{machineId}",
                        new JObject { ["command"] = "command.threat.scan", ["data"] = new JObject { ["scan_settings"] = new JObject { ["scan_path"] = scanned } }.ToString() }.ToString());
                    JToken results = null;
                    // Keeps the first post whose body names command.threat.scan in its
                    // command_context and carries the scan result type; a missing result_type
                    // casts to null and does not match.
                    Assert.IsTrue(SpinWait.SpinUntil(() =>
                    {
                        Thread.Sleep(500);
                        record = JObject.Parse(new WebClient().DownloadString($"http://127.0.0.1:{port}/stand-in/record"));
                        results = record["posts"].Select(p => p["body"] as JObject)
                            .FirstOrDefault(b => (string)b?["command_context"]?["command"] == "command.threat.scan" && (int?)b["result_type"] == (int)BribeTro.ResultType.THREAT_SCAN_RESULT);
                        return results != null;
                    }, TimeSpan.FromSeconds(60)));
                    // The result's data field is a JSON string, so it is parsed again to read
                    // items_scanned.
                    Assert.AreEqual(2, (int)JObject.Parse((string)results["data"])["items_scanned"]);
                    // The hosted plug-in's upload reached the server through the engine's gRPC server.
                    Assert.IsTrue(record["posts"].Any(p => (int?)(p["body"] as JObject)?["result_type"] == (int)BribeTro.ResultType.EVENTLOG_UPLOAD));

                    // The pid read from the lock file is the service process, so SIGTERM asks the
                    // hosted service itself to stop.
                    var pid = File.ReadAllText(lockFile).Trim();
                    Process.Start("kill", $"-TERM {pid}").WaitForExit();
                    // A clean stop removes the lock file within 60 seconds; otherwise the
                    // assertion fails and the finally block kills the process.
                    Assert.IsTrue(SpinWait.SpinUntil(() => !File.Exists(lockFile), TimeSpan.FromSeconds(60)));
                    // The service's own registry writes reach the disk when its process ends.
                    SpinWait.SpinUntil(() => !Directory.Exists("/proc/" + pid), TimeSpan.FromSeconds(30));
                }
                finally
                {
                    // Runs only when a service was started and its lock file still exists, that is
                    // when it did not stop on SIGTERM or the test failed earlier; SIGKILL then
                    // ends it so it does not outlive the test.
                    if (service != null && File.Exists(lockFile))
                    {
                        Process.Start("kill", $"-KILL {File.ReadAllText(lockFile).Trim()}").WaitForExit();
                    }
                    foreach (var key in Keys)
                    {
                        // Restored before the flush below, so the earlier values reach the disk
                        // before the test ends.
                        settings.Set(key, previous[key] ?? string.Empty);
                    }
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Draberia\EPA", true))
                    {
                        key?.Flush();
                    }
                    // Deleted last, after any service has been killed, so no process is still
                    // writing its lock file or data here.
                    Directory.Delete(data, true);
                }
            }
        }

        /// <summary>
        /// The engine's pipe protocol: read from MBEA2_R, write one JSON envelope line to MBEA2_W; the reply
        /// carries the command's results.
        /// </summary>
        internal static string AskOverThePipe(string command, TimeSpan timeout)
        {
            // One deadline covers every attempt; each failed attempt waits a second before the
            // next.
            var until = DateTime.UtcNow + timeout;
            while (true)
            {
                try
                {
                    // The read pipe is connected first with a one-second limit, then the write
                    // pipe with up to 30 seconds; both are disposed after each attempt, so a retry
                    // connects from scratch.
                    using (var fromEngine = new NamedPipeClientStream(".", "MBEA2_R", PipeDirection.In))
                    {
                        fromEngine.Connect(1000);
                        using (var toEngine = new NamedPipeClientStream(".", "MBEA2_W", PipeDirection.Out))
                        {
                            toEngine.Connect(30000);
                            // The command goes into a context object with a new uuid, serialized
                            // to a string and then wrapped as the message of an envelope naming
                            // its type; the trailing newline ends the envelope line.
                            var context = JsonConvert.SerializeObject(new { uuid = Guid.NewGuid().ToString(), command });
                            var line = JsonConvert.SerializeObject(new { type_name = "BribeTro.CommandContext", message = context }) + "\n";
                            var bytes = System.Text.Encoding.UTF8.GetBytes(line);
                            toEngine.Write(bytes, 0, bytes.Length);
                            toEngine.Flush();
                            // ReadLine blocks until a whole reply line arrives; a null reply means
                            // the pipe ended first, and the loop tries again.
                            var reply = new StreamReader(fromEngine).ReadLine();
                            if (reply != null)
                            {
                                // Envelope{message: CommandContextWithResults{json: the command's results}}
                                var message = JObject.Parse((string)JObject.Parse(reply)["message"]);
                                // The json field is itself a string and is returned as is for the
                                // caller to parse.
                                return (string)message["json"];
                            }
                        }
                    }
                }
                catch (Exception) when (DateTime.UtcNow < until)
                {
                }
                // Before the deadline the exception filter swallows connect and read failures so
                // the loop retries; an exception thrown after it is not caught and reaches the
                // caller, and a null reply past the deadline ends here in a TimeoutException.
                if (DateTime.UtcNow >= until)
                {
                    throw new TimeoutException("The engine's pipe server did not answer " + command);
                }
                Thread.Sleep(1000);
            }
        }
    }
}

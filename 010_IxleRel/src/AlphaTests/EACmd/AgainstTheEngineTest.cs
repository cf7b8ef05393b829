/*
 * Starts the agent service under mono-service against a StandInServer on a free loopback port. It
 * then runs EACmd commands in a fixed order and checks exit codes, printed text and what the
 * server recorded. OneTimeSetUp writes an edited copy of the server's data into a fresh folder,
 * points the shared app settings at the server after saving their earlier values, launches the
 * service, and waits until the server has received a policy-applied event. OneTimeTearDown stops
 * the service through the pid in the lock file, disposes the server, restores the settings and
 * deletes the folder. The last test stops the service itself, so teardown checks that the lock
 * file still exists before signalling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EACmd;
using EACommon.Utils;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using StandIns;

namespace AlphaTests.EACmd
{
    /// <summary>
    /// EACmd's commands, one per family, through the real pipes against the engine the service
    /// (mono-service out/IxleRel.exe) starts with the stand-in server; the stand-in's policy sets
    /// a tamper protection password and a sync every 300 s. Service and EACmd get their own TMPDIR, where the pipes and
    /// mono-service's lock file are, so no other agent on the machine answers.
    /// </summary>
    [TestFixture, NonParallelizable]
    public class AgainstTheEngineTest
    {
        /// <summary>
        /// The tests send Password in clear and expect it to verify against PasswordHash, so
        /// changing one needs a new hash of the other.
        /// </summary>
        private const string Password = "secret";
        // BCrypt hash of Password, as the management server puts it in the policy.
        private const string PasswordHash = "$2a$11$sbnZasjQef.r4PkVOQMsjeOBdlGeDjwMH2IDMmkBhDT9LybInT9W.";
        /// <summary>
        /// These are the settings the fixture overwrites. Their earlier values go into previous at
        /// setup and are written back at teardown, with null written back as an empty string.
        /// </summary>
        private static readonly string[] Keys = { AppSettingsConfiguration.NebulaUri, AppSettingsConfiguration.SiriusUri, AppSettingsConfiguration.AccountToken };

        private string output;
        /// <summary>
        /// A per-run folder holding the server's data file, the tmp folder, the scan folders and
        /// the diagnostics zip. Teardown deletes it with everything in it.
        /// </summary>
        private string data;
        /// <summary>
        /// The TMPDIR given to both the service and EACmd, so EACmd reaches this service's pipes.
        /// </summary>
        private string temp;
        // Where EACmd's service control looks for the running service.
        private string lockFile;
        private StandInServer server;
        private string serverUri;
        private Dictionary<string, string> previous;
        /// <summary>
        /// The record fetched when setup saw the policy applied. Tests read registrations from this
        /// snapshot, not from later posts.
        /// </summary>
        private JObject record;

        [OneTimeSetUp]
        public void StartTheService()
        {
            // Output walks up from the test directory to the folder holding Security.sln and
            // returns its out folder, so its parent is the repository root.
            var repo = Path.GetDirectoryName(EACmdProcess.Output);
            output = EACmdProcess.Output;
            data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            temp = Directory.CreateDirectory(Path.Combine(data, "tmp")).FullName;
            lockFile = Path.Combine(temp, "IxleRel.exe.lock");
            // The checked-in data file is only read. The edited copy is written into data, the
            // folder handed to StandInServer.
            var standIn = JObject.Parse(File.ReadAllText(Path.Combine(repo, "stubs", "StandInServer", "StandInData", "standin.json")));
            // The policy.contents.policy path must already exist in the file. Indexing a missing
            // key yields null, and the next index then throws NullReferenceException.
            standIn["policy"]["contents"]["policy"]["endpoint_tamper_protection"] = new JObject { ["uninstall_password"] = PasswordHash };
            // Jobs queued at the stand-in wait for the engine's next sync.
            standIn["polling_interval_seconds"] = 300;
            File.WriteAllText(Path.Combine(data, "standin.json"), standIn.ToString());

            // Binding port 0 makes the OS choose a free port, which is read and released at once
            // so the server can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            serverUri = $"http://127.0.0.1:{port}";
            server = new StandInServer(port, data);
            server.Start();
            var settings = AppSettingsConfiguration.Instance;
            // The current values are saved before being overwritten, for restoring in teardown.
            previous = Keys.ToDictionary(k => k, k => settings.Get(k));
            settings.Set(AppSettingsConfiguration.NebulaUri, $"http://127.0.0.1:{port}");
            settings.Set(AppSettingsConfiguration.SiriusUri, $"http://127.0.0.1:{port}");
            settings.Set(AppSettingsConfiguration.AccountToken, "alpha-tests-account");
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Draberia\EPA", true))
            {
                key.Flush();
            }

            // mono-service is given the lock file with -l and the working directory with -d. It
            // detaches the service, so WaitForExit returns when the launcher exits while the
            // service keeps running. Its pid is in lockFile, which teardown reads.
            var start = new ProcessStartInfo("mono-service", $"-l:{lockFile} -d:{output} {Path.Combine(output, "IxleRel.exe")}") { UseShellExecute = false };
            // MONO_IOMAP=all makes Mono tolerate Windows-style paths (backslashes, case
            // differences), the same as for EACmd.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["TMPDIR"] = temp;
            Process.Start(start).WaitForExit();
            // Polls every half second for up to 120 s until some post's body has event_name
            // event.policy.applied. The later tests depend on that policy, password included,
            // being in force.
            Assert.IsTrue(SpinWait.SpinUntil(() =>
            {
                Thread.Sleep(500);
                record = Record();
                // Bodies that are not JSON objects drop out through the as cast and the
                // null-conditional.
                return record["posts"].Any(p => (string)(p["body"] as JObject)?["event_name"] == "event.policy.applied");
            }, TimeSpan.FromSeconds(120)), "The engine did not apply the stand-in's policy");
        }

        [OneTimeTearDown]
        public void StopTheService()
        {
            // After StopServiceStopsItWithThePassword the lock file is gone, so there is no pid to
            // signal.
            if (File.Exists(lockFile))
            {
                var pid = File.ReadAllText(lockFile).Trim();
                // Sends SIGTERM by pid, then waits up to 60 s for /proc/<pid> to disappear, which
                // means the process has ended.
                Process.Start("kill", $"-TERM {pid}").WaitForExit();
                SpinWait.SpinUntil(() => !Directory.Exists("/proc/" + pid), TimeSpan.FromSeconds(60));
            }
            // server and previous are null if setup failed before setting them. In that case the
            // server is skipped and every key is cleared to an empty string.
            server?.Dispose();
            var settings = AppSettingsConfiguration.Instance;
            foreach (var key in Keys)
            {
                settings.Set(key, previous?[key] ?? string.Empty);
            }
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Draberia\EPA", true))
            {
                key?.Flush();
            }
            Directory.Delete(data, true);
        }

        /// <summary>
        /// Passes the service's TMPDIR so EACmd's pipes reach this service.
        /// </summary>
        private (ExitCode, string) Run(params string[] args) => EACmdProcess.Run(temp, args);

        /// <summary>
        /// Each call makes a new request and returns everything the server has recorded so far,
        /// registrations and posts together.
        /// </summary>
        private JObject Record() => JObject.Parse(new WebClient().DownloadString(serverUri + "/stand-in/record"));

        // The scan results the stand-in received for the command that matches.
        private JObject ScanResult(Func<JToken, bool> command)
        {
            // Polls every half second for up to 30 s for the first post whose result_type is a
            // threat scan result and whose command_context the predicate accepts. If none arrives,
            // the assertion fails the test.
            JObject result = null;
            SpinWait.SpinUntil(() =>
            {
                Thread.Sleep(500);
                result = Record()["posts"].Select(p => p["body"] as JObject)
                    .FirstOrDefault(b => (int?)b?["result_type"] == (int)BribeTro.ResultType.THREAT_SCAN_RESULT && command(b["command_context"]));
                return result != null;
            }, TimeSpan.FromSeconds(30));
            Assert.That(result, Is.Not.Null, "the scan's results reached the server");
            // The result's data field is itself a JSON string, so it is parsed a second time.
            return JObject.Parse((string)result["data"]);
        }

        /// <summary>
        /// Order fixes the sequence because every test shares one running service and the last test
        /// stops it.
        /// </summary>
        [Test, Order(1)]
        public void VersionsNameTheEngineAndThePlugin()
        {
            var (exitCode, printed) = Run("-versions");

            Assert.That(exitCode, Is.EqualTo(ExitCode.Success));
            Assert.That(printed, Does.Contain("Engine: ").And.Contain("AssetMgmtPlugin: "));
        }

        [Test, Order(2)]
        public void MachineIdsAreTheRegisteredOnes()
        {
            var (exitCode, printed) = Run("-getmachineids");

            Assert.That(exitCode, Is.EqualTo(ExitCode.Success));
            // The printed machine id must equal machine_id of the latest registration the server
            // recorded.
            Assert.That(printed, Does.Contain("Nebula Machine Id: " + (string)record["registrations"].Last()["machine_id"]));
            // The account id comes with the engine's sync.
            Assert.That(printed, Does.Match(@"Account Id: \S+"));
        }

        [Test, Order(3)]
        public void UninstallPasswordIsVerifiedAndAWrongOneRefusesASecuredCommand()
        {
            // The clear Password verifies against the policy hash and a wrong one gives
            // InvalidPassword. With a wrong password, a secured command such as -resetnebulaid is
            // refused with AccessDenied.
            Assert.That(Run("-verifypassword", "-password=" + Password).Item1, Is.EqualTo(ExitCode.Success));
            Assert.That(Run("-verifypassword", "-password=wrong").Item1, Is.EqualTo(ExitCode.InvalidPassword));
            Assert.That(Run("-resetnebulaid", "-password=wrong").Item1, Is.EqualTo(ExitCode.AccessDenied));
        }

        [Test, Order(4)]
        public void AccountTokenIsComparedWithTheEngines()
        {
            // The account token the service sent in its latest registration request.
            var registered = (string)record["registrations"].Last()["request"]["account_token"];

            Assert.That(Run("-verifyaccounttoken=" + registered).Item1, Is.EqualTo(ExitCode.Success));
            // Any other token is a CommandFailure, not an argument error.
            Assert.That(Run("-verifyaccounttoken=another-account").Item1, Is.EqualTo(ExitCode.CommandFailure));
        }

        [Test, Order(5)]
        public void ScansRunInThePlugin()
        {
            Assert.That(Run("-assetscan").Item1, Is.EqualTo(ExitCode.Success));
            Assert.That(Run("-threatscan").Item1, Is.EqualTo(ExitCode.Success));

            // -scan sends a list file: the plug-in scans the folder it names, not the one beside it.
            var listed = Directory.CreateDirectory(Path.Combine(data, "listed")).FullName;
            Directory.CreateDirectory(Path.Combine(data, "unlisted"));
            File.WriteAllText(Path.Combine(listed, "a.txt"), "a");
            File.WriteAllText(Path.Combine(listed, "b.txt"), "b");
            File.WriteAllText(Path.Combine(data, "unlisted", "c.txt"), "c");
            var list = Path.Combine(data, "list.txt");
            // The list file names only the listed folder, one path per line.
            File.WriteAllText(list, listed + Environment.NewLine);

            Assert.That(Run("-scan=" + list).Item1, Is.EqualTo(ExitCode.Success));
            // Picks the scan whose command_context data mentions list.txt. An items_scanned of 2
            // means a.txt and b.txt were scanned and c.txt in unlisted was not.
            Assert.AreEqual(2, (int)ScanResult(c => ((string)c?["data"])?.Contains("list.txt") == true)["items_scanned"]);
        }

        [Test, Order(6)]
        public void SyncNowRunsTheServersJobsAtOnce()
        {
            // Setup set polling to 300 s, so without -syncnow the queued job could wait that long,
            // far beyond ScanResult's 30 s.
            var scanned = Directory.CreateDirectory(Path.Combine(data, "synced")).FullName;
            File.WriteAllText(Path.Combine(scanned, "a.txt"), "a");
            var machineId = (string)record["registrations"].Last()["machine_id"];
            // Queues a threat scan job for this machine at the server. The response carries the
            // job id, which the scan result's command_context uuid must match.
            var job = JObject.Parse(new WebClient().UploadString($"{serverUri}/stand-in/jobs/{machineId}", new JObject
            {
                ["command"] = "command.threat.scan",
                ["data"] = new JObject { ["scan_settings"] = new JObject { ["scan_path"] = scanned } }.ToString(),
            }.ToString()));

            Assert.That(Run("-syncnow").Item1, Is.EqualTo(ExitCode.Success));
            // The synced folder holds one file, so items_scanned must be 1.
            Assert.AreEqual(1, (int)ScanResult(c => (string)c?["uuid"] == (string)job["id"])["items_scanned"]);
        }

        [Test, Order(7)]
        public void DiagnosticsAreCollectedInTheGivenFolder()
        {
            // data held no zip before this test, so exactly one zip must appear, and the printed
            // text must name its full path.
            var (exitCode, printed) = Run("-diag", "-path=" + data);

            Assert.That(exitCode, Is.EqualTo(ExitCode.Success));
            Assert.That(Directory.GetFiles(data, "*.zip"), Has.Length.EqualTo(1));
            Assert.That(printed, Does.Contain(Directory.GetFiles(data, "*.zip").Single()));
        }

        [Test, Order(8)]
        public void CommandsTheEngineRefusesAreCommandFailures()
        {
            // Both command lines parse but the engine refuses them: an unknown setting name, and
            // -firewallstop=2 even with the right password. Each must give CommandFailure, not
            // InvalidArguments or AccessDenied.
            Assert.That(Run("-updatesettings", "-setting=NoSuchSetting=1").Item1, Is.EqualTo(ExitCode.CommandFailure));
            Assert.That(Run("-firewallstop=2", "-password=" + Password).Item1, Is.EqualTo(ExitCode.CommandFailure));
        }

        [Test, Order(9)]
        public void StopServiceStopsItWithThePassword()
        {
            // Stopping with the password removes the lock file, which tells teardown there is
            // nothing left to kill.
            Assert.That(Run("-stopservice", "-password=" + Password).Item1, Is.EqualTo(ExitCode.Success));
            Assert.That(File.Exists(lockFile), Is.False);
        }
    }
}

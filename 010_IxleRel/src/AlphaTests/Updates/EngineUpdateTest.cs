using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AssemblyName = System.Reflection.AssemblyName;
using AlphaTests.Engine;
using EACommon.Utils;
using Microsoft.Win32;
using Mono.Cecil;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using StandIns;

namespace AlphaTests.Updates
{
    /// <summary>
    /// The agent, run from a copy of out/, is told to update now; the stand-in update server offers a newer
    /// engine package (out/Engine with EAEngine.dll at a higher version), the engine downloads it and hands it
    /// to the host, which swaps Engine/ and loads the new version. A broken package is rolled back.
    /// </summary>
    [TestFixture]
    public class EngineUpdateTest
    {
        private static readonly string[] Keys = { AppSettingsConfiguration.NebulaUri, AppSettingsConfiguration.SiriusUri, AppSettingsConfiguration.AccountToken };
        private string _root;
        private string _data;
        private int _port;
        // The lock file of the host's own service control (IxleRel.SCM): a restart of the service finds it there.
        private readonly string _lockFile = Path.Combine(Path.GetTempPath(), "IxleRel.exe.lock");

        [SetUp]
        public void SetUp()
        {
            var repo = new DirectoryInfo(TestContext.CurrentContext.TestDirectory);
            while (!File.Exists(Path.Combine(repo.FullName, "Security.sln")))
            {
                repo = repo.Parent;
            }
            var temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            _root = Path.Combine(temp, "agent");
            _data = Directory.CreateDirectory(Path.Combine(temp, "standin")).FullName;
            Process.Start("cp", $"-r \"{Path.Combine(repo.FullName, "out")}\" \"{_root}\"").WaitForExit();
            File.Copy(Path.Combine(repo.FullName, "stubs", "StandInServer", "StandInData", "standin.json"), Path.Combine(_data, "standin.json"));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        [TearDown]
        public void TearDown()
        {
            Directory.Delete(Path.GetDirectoryName(_root), true);
        }

        [Test]
        public void UpdateNowSwapsTheEngineAndTheNewVersionRuns()
        {
            OfferEnginePackage("1.0.1", engine => engine.Name.Version = new Version(1, 0, 1, 0));

            var versions = RunAgent(() =>
            {
                EngineStartTest.AskOverThePipe("command.machine.update.now", TimeSpan.FromSeconds(30));
                var version = WaitForEngineVersion("1.0.1.0");
                // The host's update ends when the new engine has started (it applies the policy again).
                WaitForPolicyApplied(2);
                return version;
            });

            Assert.AreEqual("1.0.1.0", versions);
            Assert.AreEqual(new Version(1, 0, 1, 0), AssemblyName.GetAssemblyName(Path.Combine(_root, "Engine", "EAEngine.dll")).Version);
            Assert.IsTrue(File.Exists(Path.Combine(UnloadedEngineFolder, "EAEngine.dll")), "the old engine is kept for a rollback");
        }

        [Test]
        public void BrokenEnginePackageIsRolledBack()
        {
            // The package's engine assembly lacks the engine class: the host cannot load it.
            OfferEnginePackage("1.0.1", engine => engine.MainModule.GetType("EAEngine.EAEngine").Name = "NoEngine");

            var versions = RunAgent(() =>
            {
                EngineStartTest.AskOverThePipe("command.machine.update.now", TimeSpan.FromSeconds(30));
                // The host puts the old engine back and restarts the service, which loads it.
                Assert.IsTrue(SpinWait.SpinUntil(() => Directory.Exists(Path.Combine(_root, "Engine_bad")), TimeSpan.FromSeconds(90)));
                return WaitForEngineVersion("1.0.0.0");
            });

            Assert.AreEqual("1.0.0.0", versions);
            using (var bad = AssemblyDefinition.ReadAssembly(Path.Combine(_root, "Engine_bad", "EAEngine.dll")))
            {
                Assert.IsNull(bad.MainModule.GetType("EAEngine.EAEngine"));
            }
        }

        private static string UnloadedEngineFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Draberia Endpoint Agent", "Cache", "unloaded", "Engine");

        /// <summary>
        /// updates/epa.win.engine/stable/&lt;semver&gt;/engine.zip: the agent's Engine folder, its EAEngine.dll
        /// changed by the given edit.
        /// </summary>
        private void OfferEnginePackage(string semver, Action<AssemblyDefinition> edit)
        {
            var folder = Directory.CreateDirectory(Path.Combine(_data, "updates", "epa.win.engine", "stable", semver)).FullName;
            using (var zip = ZipFile.Open(Path.Combine(folder, "engine.zip"), ZipArchiveMode.Create))
            {
                foreach (var file in Directory.GetFiles(Path.Combine(_root, "Engine")).Where(f => Path.GetFileName(f) != "EAEngine.dll"))
                {
                    zip.CreateEntryFromFile(file, Path.GetFileName(file));
                }
                using (var engine = zip.CreateEntry("EAEngine.dll").Open())
                {
                    using (var assembly = AssemblyDefinition.ReadAssembly(Path.Combine(_root, "Engine", "EAEngine.dll")))
                    using (var written = new MemoryStream())
                    {
                        edit(assembly);
                        assembly.Write(written);
                        written.WriteTo(engine);
                    }
                }
            }
        }

        private static string WaitForEngineVersion(string expected)
        {
            string version = null;
            SpinWait.SpinUntil(() =>
            {
                try
                {
                    var versions = JObject.Parse(EngineStartTest.AskOverThePipe("command.engine.versions", TimeSpan.FromSeconds(5)));
                    version = (string)versions["versions"].First(v => (string)v["Name"] == "Engine")["Version"];
                }
                catch (Exception)
                {
                    Thread.Sleep(1000);
                }
                return version == expected;
            }, TimeSpan.FromSeconds(150));
            return version;
        }

        /// <summary>
        /// Runs the service from the copy against the stand-in server until the engine applied its policy,
        /// then the job; the service is stopped afterwards and the settings put back.
        /// </summary>
        private string RunAgent(Func<string> job)
        {
            var settings = AppSettingsConfiguration.Instance;
            var previous = Keys.ToDictionary(k => k, k => settings.Get(k));
            using (var server = new StandInServer(_port, _data))
            {
                try
                {
                    server.Start();
                    settings.Set(AppSettingsConfiguration.NebulaUri, $"http://127.0.0.1:{_port}");
                    settings.Set(AppSettingsConfiguration.SiriusUri, $"http://127.0.0.1:{_port}");
                    settings.Set(AppSettingsConfiguration.AccountToken, "alpha-tests-account");
                    FlushSettings();
                    var start = new ProcessStartInfo("mono-service", $"-l:{_lockFile} -d:{_root} {Path.Combine(_root, "IxleRel.exe")}") { UseShellExecute = false };
                    start.EnvironmentVariables["MONO_IOMAP"] = "all";
                    Process.Start(start);
                    WaitForPolicyApplied(1);
                    return job();
                }
                finally
                {
                    StopService();
                    foreach (var key in Keys)
                    {
                        settings.Set(key, previous[key] ?? string.Empty);
                    }
                    FlushSettings();
                }
            }
        }

        private void WaitForPolicyApplied(int times)
        {
            Assert.IsTrue(SpinWait.SpinUntil(() =>
            {
                Thread.Sleep(500);
                var record = JObject.Parse(new WebClient().DownloadString($"http://127.0.0.1:{_port}/stand-in/record"));
                return record["posts"].Count(p => (string)(p["body"] as JObject)?["event_name"] == "event.policy.applied") >= times;
            }, TimeSpan.FromSeconds(120)));
        }

        private void StopService()
        {
            if (File.Exists(_lockFile))
            {
                Process.Start("kill", $"-TERM {File.ReadAllText(_lockFile).Trim()}").WaitForExit();
                if (!SpinWait.SpinUntil(() => !File.Exists(_lockFile), TimeSpan.FromSeconds(60)))
                {
                    Process.Start("kill", $"-KILL {File.ReadAllText(_lockFile).Trim()}").WaitForExit();
                    File.Delete(_lockFile);
                }
            }
        }

        // Mono writes registry changes to disk later; the service must read them now.
        private static void FlushSettings()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Draberia\EPA", true))
            {
                key?.Flush();
            }
        }
    }
}

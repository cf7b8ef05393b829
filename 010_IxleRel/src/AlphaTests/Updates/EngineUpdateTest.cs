using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using AssemblyName = System.Reflection.AssemblyName;
using AlphaTests.Engine;
using Mono.Cecil;
using Newtonsoft.Json.Linq;
using NUnit.Framework;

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
        private string _root;
        private string _data;

        [SetUp]
        public void SetUp()
        {
            _data = AgentRun.StandInData(null);
            _root = Path.Combine(_data, "agent");
            Process.Start("cp", $"-r \"{Path.Combine(AgentRun.Repository, "out")}\" \"{_root}\"").WaitForExit();
        }

        [TearDown]
        public void TearDown()
        {
            Directory.Delete(_data, true);
        }

        [Test]
        public void UpdateNowSwapsTheEngineAndTheNewVersionRuns()
        {
            OfferEnginePackage("1.0.1", engine => engine.Name.Version = new Version(1, 0, 1, 0));

            string versions;
            using (var agent = new AgentRun(_root, _data))
            {
                agent.WaitForPolicyApplied(1);
                EngineStartTest.AskOverThePipe("command.machine.update.now", TimeSpan.FromSeconds(30));
                versions = WaitForEngineVersion("1.0.1.0");
                // The host's update ends when the new engine has started (it applies the policy again).
                agent.WaitForPolicyApplied(2);
            }

            Assert.AreEqual("1.0.1.0", versions);
            Assert.AreEqual(new Version(1, 0, 1, 0), AssemblyName.GetAssemblyName(Path.Combine(_root, "Engine", "EAEngine.dll")).Version);
            Assert.IsTrue(File.Exists(Path.Combine(UnloadedEngineFolder, "EAEngine.dll")), "the old engine is kept for a rollback");
        }

        [Test]
        public void BrokenEnginePackageIsRolledBack()
        {
            // The package's engine assembly lacks the engine class: the host cannot load it.
            OfferEnginePackage("1.0.1", engine => engine.MainModule.GetType("EAEngine.EAEngine").Name = "NoEngine");

            string versions;
            using (var agent = new AgentRun(_root, _data))
            {
                agent.WaitForPolicyApplied(1);
                EngineStartTest.AskOverThePipe("command.machine.update.now", TimeSpan.FromSeconds(30));
                // The host puts the old engine back and restarts the service, which loads it.
                Assert.IsTrue(SpinWait.SpinUntil(() => Directory.Exists(Path.Combine(_root, "Engine_bad")), TimeSpan.FromSeconds(90)));
                versions = WaitForEngineVersion("1.0.0.0");
            }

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
    }
}

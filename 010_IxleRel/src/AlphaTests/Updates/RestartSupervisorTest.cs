using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BribeTro;
using EAControllerDomain;
using EAEngine;
using EAEngine.Configuration;
using EAEngine.Policies;
using NUnit.Framework;
using SystemWrapper.IO;

namespace AlphaTests.Updates
{
    /// <summary>
    /// The restart counting rule: restarts are counted in the engine's settings, so the count outlives the
    /// engine that asked; up to two restarts the host restarts the service, the next request asks for a reboot
    /// (the tray prompt when the policy lets users postpone it, only the announcement when the policy says no
    /// reboot) and the count starts again.
    /// </summary>
    [TestFixture]
    public class RestartSupervisorTest
    {
        private string _folder;
        private IEASafeSettings _settings;
        private Host _host;
        private Rebooter _rebooter;

        private class Host : IEAHost
        {
            public readonly List<string> Restarts = new List<string>();
            public string RootFolder => null;
            public string DataFolder => null;
            public Version HostVersion => null;
            public void UpdateEngine(string newVersionLocation) { }
            public void UpdateService(string newVersionLocation) { }
            public void RequestHostRestart(string reason) => Restarts.Add(reason);
            public void RequestStop() { }
        }

        private class Rebooter : IRebooter
        {
            public int Prompts;
            public int Announcements;
            public void Reboot(IEAEngine engine, string product, string message, bool? allowPostpone, string rrule, CommandContext context, RebootReasons reasons) => Prompts++;
            public void PostRebootRequiredEventWithoutRebooting(IEAEngine engine, RebootReasons reasons) => Announcements++;
        }

        [SetUp]
        public void SetUp()
        {
            _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var store = new SettingsStore(new DirectoryWrap(), new FileWrap(), Path.Combine(_folder, "eaSettings.dat"),
                new AESEncryption { Key = Encoding.UTF8.GetBytes(new string('k', 32)) }, true);
            _settings = new EASafeSettings(new EASettings(store), store);
            _host = new Host();
            _rebooter = new Rebooter();
        }

        [TearDown]
        public void TearDown()
        {
            Directory.Delete(_folder, true);
        }

        // Each restart brings up a new engine, with a new supervisor over the same settings.
        private RestartSupervisor Supervisor(bool? noReboot) =>
            new RestartSupervisor(null, _host, _settings, _rebooter) { RebootSettings = new RebootSettings { NoReboot = noReboot, AllowPostponeReboot = true } };

        [Test]
        public void TwoRestartsThenTheRebootPrompt()
        {
            Assert.IsTrue(Supervisor(false).RequestARestart("first"));
            Assert.IsTrue(Supervisor(false).RequestARestart("second"));
            Assert.AreEqual(2, _settings.GetIntegerSetting(RestartSupervisor.RestartKey));

            var third = Supervisor(false);
            Assert.IsTrue(third.RequestARestart("third"));

            CollectionAssert.AreEqual(new[] { "first", "second" }, _host.Restarts);
            Assert.AreEqual(1, _rebooter.Prompts);
            Assert.IsTrue(third.RebootPending);
            Assert.AreEqual(0, _settings.GetIntegerSetting(RestartSupervisor.RestartKey));
            // While the reboot is pending nothing more is restarted or counted.
            Assert.IsTrue(third.RequestARestart("fourth"));
            Assert.AreEqual(2, _host.Restarts.Count);
            Assert.AreEqual(0, _settings.GetIntegerSetting(RestartSupervisor.RestartKey));
        }

        [Test]
        public void PastTheLimitWithoutAPolicyRebootOnlyAnnounced()
        {
            _settings.SaveIntegerSetting(RestartSupervisor.RestartKey, RestartSupervisor.RestartMax);
            var supervisor = Supervisor(null);

            Assert.IsFalse(supervisor.RequestARestart("restart"));

            Assert.IsEmpty(_host.Restarts);
            Assert.AreEqual(0, _rebooter.Prompts);
            Assert.AreEqual(1, _rebooter.Announcements);
            Assert.IsTrue(supervisor.RebootRequired);
            Assert.AreEqual(0, _settings.GetIntegerSetting(RestartSupervisor.RestartKey));
        }

        [Test]
        public void UncountedRestartsStillFollowTheCount()
        {
            _settings.SaveIntegerSetting(RestartSupervisor.RestartKey, RestartSupervisor.RestartMax);
            Assert.IsTrue(Supervisor(false).RequestARestart("uncounted", true));
            Assert.AreEqual(1, _host.Restarts.Count);
            Assert.AreEqual(RestartSupervisor.RestartMax, _settings.GetIntegerSetting(RestartSupervisor.RestartKey));

            _settings.SaveIntegerSetting(RestartSupervisor.RestartKey, RestartSupervisor.RestartMax + 1);
            Assert.IsTrue(Supervisor(false).RequestARestart("uncounted", true));
            Assert.AreEqual(1, _host.Restarts.Count);
            Assert.AreEqual(1, _rebooter.Prompts);
        }
    }
}

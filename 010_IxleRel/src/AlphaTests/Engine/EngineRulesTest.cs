/*
 * Builds raw policy JSON in memory and checks three engine rules without starting the engine. The
 * first is which packages EAPolicy keeps and what it adds to them. The second is how
 * DetermineEngineRebootSettings merges the packages' default scan reboot settings into
 * RestartSupervisor and back into the Asset Manager package. The third is how RestartSupervisor
 * counts restart requests and turns the third counted one into a reboot or a reboot-required
 * report. Private members are reached by reflection. Host, Rebooter and MemoryStore record calls
 * and settings in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BribeTro;
using EAControllerDomain;
using EAEngine;
using EAEngine.Configuration;
using EAEngine.Policies;
using Newtonsoft.Json.Linq;
using NUnit.Framework;

namespace AlphaTests.Engine
{
    /// <summary>
    /// The rules the engine's start rests on: which policy packages reach the plug-ins, how the packages'
    /// reboot settings are merged, and when a restart request becomes a reboot.
    /// </summary>
    [TestFixture]
    public class EngineRulesTest
    {
        /// <summary>
        /// Produces the envelope EAPolicy parses, an etag plus contents serialized as a string. A
        /// null tamperPassword leaves out the endpoint_tamper_protection block entirely.
        /// </summary>
        private static string Policy(string tamperPassword, params JObject[] packages)
        {
            var policy = new JObject
            {
                ["sirius_update_schedule"] = "FREQ=HOURLY;INTERVAL=6",
                ["endpoint_interface_options"] = new JObject { ["display_rtp_events"] = true }
            };
            if (tamperPassword != null)
            {
                policy["endpoint_tamper_protection"] = new JObject { ["uninstall_password"] = tamperPassword };
            }
            var contents = new JObject { ["status"] = "ok", ["schema_version"] = "1.0", ["policy"] = policy, ["packages"] = new JArray(packages) };
            return new JObject { ["etag"] = "rules:1", ["contents"] = contents.ToString() }.ToString();
        }

        /// <summary>
        /// Each OS entry's package name joins the OS and the product with spaces removed and
        /// lower-cased, for example "windows" and "Asset Manager" give epa.windows.assetmanager. A
        /// null enabled omits the key.
        /// </summary>
        private static JObject Package(string product, bool? enabled, JObject policy, params string[] operatingSystems)
        {
            var package = new JObject
            {
                ["product_name"] = product,
                ["schema_version"] = "1.0",
                ["policy"] = policy ?? new JObject(),
                ["sirius_os_packages"] = new JArray(operatingSystems.Select(os => new JObject { ["operating_system"] = os, ["sirius_package_name"] = "epa." + os + "." + product.Replace(" ", "").ToLowerInvariant() }))
            };
            if (enabled != null)
            {
                package["enabled"] = enabled.Value;
            }
            return package;
        }

        [Test]
        public void PolicyKeepsEnabledPackagesWithWindowsUpdatePackagesAndGivesEndpointProtectionTheTamperPassword()
        {
            // Asset Manager has no enabled key and runs on windows and mac, Incident Response is
            // disabled, Mac Only has no windows entry, and Endpoint Protection is enabled on
            // windows.
            var raw = Policy("hash-of-password",
                Package("Asset Manager", null, null, "windows", "mac"),
                Package("Incident Response", false, null, "windows"),
                Package("Mac Only", true, null, "mac"),
                Package("Endpoint Protection", true, new JObject { ["rtp_settings"] = new JObject() }, "windows"));

            var policy = new EAPolicy(raw, new global::EAEngine.EAEngine());

            // The disabled package and the one without a windows entry are dropped, a missing
            // enabled key counts as enabled, and input order is kept.
            CollectionAssert.AreEqual(new[] { "Asset Manager", "Endpoint Protection" }, policy.packages.Select(p => p.ProductName).ToArray());
            // Asset Manager's mac entry is removed, leaving only windows.
            CollectionAssert.AreEqual(new[] { "windows" }, policy.packages.First().SiriusOsPackages.Select(p => p.OperatingSystem).ToArray());
            // The policy's tamper password is written into Endpoint Protection's package policy as
            // tamper_protection_password.
            Assert.AreEqual("hash-of-password", (string)JObject.Parse(policy.packages.Last().Policy)["tamper_protection_password"]);
            Assert.AreEqual("rules:1", policy.ETag);
        }

        [Test]
        public void RebootSettingsOfAllPackagesAreMergedAndWrittenIntoTheAssetManagerPackage()
        {
            // Asset Manager sets only a reboot message. Endpoint Protection sets no_reboot true,
            // allow_postpone_reboot false and its own message, and the assertions expect its
            // values, message included, in the merged result.
            var raw = Policy(null,
                Package("Asset Manager", true, new JObject { ["default_scan_settings"] = new JObject { ["reboot_message"] = "asset" } }, "windows"),
                Package("Endpoint Protection", true, new JObject { ["default_scan_settings"] = new JObject { ["no_reboot"] = true, ["allow_postpone_reboot"] = false, ["reboot_message"] = "protection" } }, "windows"));
            var engine = new global::EAEngine.EAEngine();
            var policy = new EAPolicy(raw, engine);
            var supervisor = new RestartSupervisor(engine, null, null, null);
            // The private method's result is read back through this supervisor, so it is put into
            // the engine's private restartSupervisor field first.
            typeof(global::EAEngine.EAEngine).GetField("restartSupervisor", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(engine, supervisor);

            // Called by reflection. If the method is renamed, GetMethod returns null and this line
            // throws.
            typeof(global::EAEngine.EAEngine).GetMethod("DetermineEngineRebootSettings", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(engine, new object[] { policy });

            Assert.AreEqual(true, supervisor.RebootSettings.NoReboot);
            Assert.AreEqual(false, supervisor.RebootSettings.AllowPostponeReboot);
            Assert.AreEqual("protection", supervisor.RebootSettings.RebootMessage);
            // The merged values are also written into Asset Manager's package policy under
            // default_scan_settings.
            var assetSettings = JObject.Parse(policy.packages.First().Policy)["default_scan_settings"];
            Assert.AreEqual(true, (bool)assetSettings["no_reboot"]);
            Assert.AreEqual(false, (bool)assetSettings["allow_postpone_reboot"]);
            Assert.AreEqual("protection", (string)assetSettings["reboot_message"]);
        }

        private class Host : IEAHost
        {
            /// <summary>
            /// Each restart reason, in call order.
            /// </summary>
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
            public int Reboots;
            public int RebootRequiredEvents;
            public void Reboot(IEAEngine engine, string product, string message, bool? allowPostpone, string rrule, CommandContext context, RebootReasons reasons) => Reboots++;
            public void PostRebootRequiredEventWithoutRebooting(IEAEngine engine, RebootReasons reasons) => RebootRequiredEvents++;
        }

        private class MemoryStore : ISettingsStore
        {
            /// <summary>
            /// Save and Load both copy the dictionary, so a caller's later changes never reach the
            /// stored copy, and the stored copy never reaches the caller.
            /// </summary>
            private Dictionary<string, string> saved = new Dictionary<string, string>();
            public void Save(Dictionary<string, string> settings) => saved = new Dictionary<string, string>(settings);
            public Dictionary<string, string> Load() => new Dictionary<string, string>(saved);
            public void Refresh(ref Dictionary<string, string> settings) => settings = Load();
            public void Clean() => saved.Clear();
            public void SetEncryptor(IEncryption encryptor) { }
        }

        /// <summary>
        /// With noReboot null, the third counted restart only posts a reboot-required event and
        /// sets RebootRequired. With false it reboots and RebootRequired stays false.
        /// </summary>
        [TestCase(null, 0, 1, TestName = "ThirdRestartAsksForARebootButPolicyWithoutNoRebootOnlyReportsIt")]
        [TestCase(false, 1, 0, TestName = "ThirdRestartRebootsWhenPolicyAllowsIt")]
        public void TwoRestartsGoToTheHostAndTheThirdBecomesAReboot(bool? noReboot, int reboots, int rebootRequiredEvents)
        {
            var host = new Host();
            var rebooter = new Rebooter();
            var store = new MemoryStore();
            var supervisor = new RestartSupervisor(null, host, new EASafeSettings(new EASettings(store), store), rebooter)
            {
                RebootSettings = new RebootSettings { NoReboot = noReboot }
            };

            supervisor.RequestARestart("first");
            // A suppressed request reaches the host uncounted, so "first" and "second" are counts
            // 1 and 2 and "third" is count 3.
            supervisor.RequestARestart("not counted", suppressRestartCounter: true);
            supervisor.RequestARestart("second");
            supervisor.RequestARestart("third");

            // The third counted request never reaches the host.
            CollectionAssert.AreEqual(new[] { "first", "not counted", "second" }, host.Restarts);
            Assert.AreEqual(reboots, rebooter.Reboots);
            Assert.AreEqual(rebootRequiredEvents, rebooter.RebootRequiredEvents);
            // In both cases the count is back to 0 after the third request.
            Assert.AreEqual(0, supervisor.RestartCount);
            Assert.AreEqual(noReboot == null, supervisor.RebootRequired);
        }
    }
}

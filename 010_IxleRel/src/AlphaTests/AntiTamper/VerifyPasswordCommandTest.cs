/*
 * Runs VerifyUninstallPasswordCommand against a real EAEngine configured in a fresh temporary
 * folder. A tamper-protection policy is injected into the engine's private policy field. Each call
 * serializes an ExternalCommand into a command context and executes the command with a BCrypt fake
 * that accepts only "right" and a file verifier that accepts everything. It then reads the outcome
 * back from the context's error code. The single test checks the Verified and
 * VerifyUninstallAttempts settings after a wrong password, two probes and the right password, in
 * that order, because the attempt count carries over from call to call.
 */
using System.IO;
using System.Reflection;
using BribeTro;
using EACommon.Security;
using EAEngine;
using EAEngine.Commands;
using EAEngine.DataContract;
using EAEngine.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NUnit.Framework;

namespace AlphaTests.AntiTamper
{
    /// <summary>
    /// The engine's check of the tamper protection password: only a checked password counts as
    /// verified, and a probe without one neither verifies nor clears the failed attempts.
    /// </summary>
    [TestFixture]
    public class VerifyPasswordCommandTest
    {
        private string folder;
        private global::EAEngine.EAEngine engine;

        [SetUp]
        public void SetUp()
        {
            // A random folder name gives each test its own data and root folder, which TearDown
            // deletes along with its contents.
            folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            engine = new global::EAEngine.EAEngine();
            engine.Configure((EAControllerDomain.ISettingsParser)null, folder, folder);
            // The endpoint_tamper_protection block gives the engine a tamper-protection password.
            // Its value "hash" is never compared, because PlainCrypt ignores the hash argument.
            var policy = new JObject { ["sirius_update_schedule"] = "FREQ=HOURLY", ["endpoint_tamper_protection"] = new JObject { ["uninstall_password"] = "hash" } };
            var contents = new JObject { ["status"] = "ok", ["schema_version"] = "1.0", ["policy"] = policy, ["packages"] = new JArray() };
            // EAPolicy takes an envelope whose contents are a JSON string, not a nested object.
            // Setting it by reflection avoids any server sync. If the field is renamed, GetField
            // returns null and SetValue throws at setup.
            typeof(global::EAEngine.EAEngine).GetField("policy", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(engine, new EAPolicy(new JObject { ["etag"] = "1", ["contents"] = contents.ToString() }.ToString(), engine));
        }

        [TearDown]
        public void TearDown()
        {
            // The engine is shut down first, then the folder is deleted recursively with
            // everything the engine wrote into it.
            engine.OnShutdown();
            Directory.Delete(folder, true);
        }

        private VerifyUninstallPasswordCommand.ExitCode Verify(string commandLine)
        {
            // ExecutablePath stays fixed; only CommandLine changes between calls.
            var context = new CommandContext { Command = VerifyUninstallPasswordCommand.Command, Data = JsonConvert.SerializeObject(new ExternalCommand { ExecutablePath = "mbstcmd.exe", CommandLine = commandLine }) };
            new VerifyUninstallPasswordCommand(engine, new PlainCrypt(), new AnyFile(), context).Execute();
            // Execute reports its result through context.ErrorCode, which is cast to the command's
            // ExitCode enum for the assertions.
            return (VerifyUninstallPasswordCommand.ExitCode)context.ErrorCode;
        }

        [Test]
        public void OnlyTheRightPasswordVerifiesAndAProbeKeepsTheFailedAttempts()
        {
            // A wrong password gives InvalidPassword and raises the failed-attempt count to 1, as
            // checked below.
            Assert.AreEqual(VerifyUninstallPasswordCommand.ExitCode.InvalidPassword, Verify("/epapassword=wrong"));
            // A command line holding only VerifyOnlyFlag carries no password. It gets
            // TamperProtectionEnabled, leaves Verified False and keeps the count at 1 rather than
            // resetting it.
            Assert.AreEqual(VerifyUninstallPasswordCommand.ExitCode.TamperProtectionEnabled, Verify(VerifyUninstallPasswordCommand.VerifyOnlyFlag));
            Assert.AreEqual("False", engine.Settings.GetSetting("Verified"));
            Assert.AreEqual("1", engine.Settings.GetSetting("VerifyUninstallAttempts"));
            // A command line with neither the flag nor a password gets the same answer and also
            // leaves the count at 1.
            Assert.AreEqual(VerifyUninstallPasswordCommand.ExitCode.TamperProtectionEnabled, Verify("mbstcmd.exe /cleanup"));
            Assert.AreEqual("1", engine.Settings.GetSetting("VerifyUninstallAttempts"));

            // The right password succeeds, sets Verified to True and resets the count to 0. The
            // count therefore holds only the failures since the last success.
            Assert.AreEqual(VerifyUninstallPasswordCommand.ExitCode.Success, Verify("/epapassword=right"));
            Assert.AreEqual("True", engine.Settings.GetSetting("Verified"));
            Assert.AreEqual("0", engine.Settings.GetSetting("VerifyUninstallAttempts"));
        }

        /// <summary>
        /// Ignores the hash and accepts only the text "right", so the outcome depends on the
        /// command line alone.
        /// </summary>
        private class PlainCrypt : IBCrypt
        {
            public bool Verify(string text, string hash) => text == "right";
        }

        /// <summary>
        /// Every check returns without error or reports success, so file verification never decides
        /// the result here.
        /// </summary>
        private class AnyFile : IFileVerifier
        {
            public void Verify(string file) { }
            public void Verify(Assembly assembly) { }
            public void SOLSALIXVerify(string file) { }
            public bool SOLSALIXVerifyProcess(uint processID) => true;
            public TrustResult VerifyWithRevocationList(string file, bool checkOnlineRevocation) => TrustResult.Success;
        }
    }
}

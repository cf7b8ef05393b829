/*
 * Checks that UninstallProtection lets an uninstall through only when the password on a running
 * uninstaller's command line matches the engine's BCrypt hash. The engine is a protected service
 * holding that hash. The test starts a real process whose arguments carry the password and calls
 * ProcessUninstallCall while that process is alive. It kills the process afterwards. The nested
 * engine class answers the password, account token, protection and support-tool queries, and
 * throws NotSupportedException from every other member.
 */
using System;
using System.Diagnostics;
using EAControllerDomain;
using IxleRel.AntiTamper;
using NUnit.Framework;

namespace AlphaTests.AntiTamper
{
    /// <summary>
    /// With tamper protection on, a running uninstaller's command line carries the password, which
    /// is checked against the engine's BCrypt hash.
    /// </summary>
    [TestFixture]
    public class UninstallProtectionTest
    {
        [TestCase("s3cret", true)]
        [TestCase("guess", false)]
        public void TheUninstallersPasswordDecides(string password, bool allowed)
        {
            // The hash is made from "s3cret" on each run, so that case must be accepted and
            // "guess" refused. BCrypt salts every hash, so the hash text changes between runs but
            // still verifies the same password.
            var engine = new ProtectedEngine(BCrypt.Net.BCrypt.HashPassword("s3cret"));
            // A shell waiting on its input stands for the uninstaller; its arguments are in /proc.
            var start = new ProcessStartInfo("/bin/sh", $"-c \"read line\" EndpointAgent.exe /quiet password={password}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true
            };
            using (Process uninstaller = Process.Start(start))
            {
                try
                {
                    // The check has to run inside the try while the shell is alive, because the
                    // password exists only in that process's arguments.
                    Assert.AreEqual(allowed, new UninstallProtection(engine).ProcessUninstallCall(true));
                }
                finally
                {
                    // Kill in the finally ends the shell even when the assertion fails. Without
                    // it, read would keep the shell waiting on redirected standard input that
                    // nothing writes to.
                    uninstaller.Kill();
                }
            }
        }

        /// <summary>
        /// The hash comes from the constructor, IsProtectedService is true and
        /// IsSupportToolUninstalling is false, which leaves the password as the deciding input. Any
        /// call to the members that throw fails the test at once.
        /// </summary>
        private class ProtectedEngine : IEAEngineControllerV8
        {
            private readonly string _passwordHash;

            public ProtectedEngine(string passwordHash)
            {
                _passwordHash = passwordHash;
            }

            public string GetUninstallPassword() => _passwordHash;
            public string GetAccountToken() => "ACCOUNT_TOKEN_PLACEHOLDER";
            public bool IsProtectedService => true;
            public bool IsSupportToolUninstalling() => false;
            public ITaskWaitable InitializeAsync(IEAHost host) => throw new NotSupportedException();
            public void Configure(ISettingsParser settings, string dataFolder, string rootFolder) => throw new NotSupportedException();
            public void Configure(IEAHost host, ISettingsParser settings, string dataFolder, string rootFolder) => throw new NotSupportedException();
            public ITaskWaitable StopAsync() => throw new NotSupportedException();
            public void OnShutdown() => throw new NotSupportedException();
            public void SetServicesPipeTimeout(int minutes) => throw new NotSupportedException();
            public bool StartServiceMonitor() => throw new NotSupportedException();
        }
    }
}

/*
 * Runs the recovery tool's Main against an empty IxleRel.exe in a fresh temporary folder. One test
 * lets the tool write a config, then corrupts it beside two backups and expects the valid backup
 * to be restored and the invalid one deleted. The other removes the registry token for the run,
 * checks the exit code and checks that the minimal config it writes is encrypted yet loads. The
 * registry value is put back in a finally block.
 */
using System.Configuration;
using System.IO;
using System.Xml;
using ConfigurationRecoveryTool;
using Microsoft.Win32;
using NUnit.Framework;

namespace AlphaTests.Recovery
{
    /// <summary>
    /// The recovery tool puts back the service's config from its backups, or writes a minimal encrypted one.
    /// </summary>
    [TestFixture]
    public class ConfigurationRecoveryTest
    {
        /// <summary>
        /// Registry path under HKLM holding the AccountToken value that the second test takes away
        /// and restores.
        /// </summary>
        private const string TokenKey = @"System\CurrentControlSet\Services\LanvaRo\Parameters";
        private string folder;
        private string exe;

        [SetUp]
        public void SetUp()
        {
            folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            exe = Path.Combine(folder, "IxleRel.exe");
            // The tool is handed this path, and the config it reads and writes is that path plus
            // .config.
            File.WriteAllText(exe, "");
        }

        [TearDown]
        public void TearDown() => Directory.Delete(folder, true);

        [Test]
        public void CorruptConfigIsReplacedByTheFirstValidBackupAndFailedBackupsAreDeleted()
        {
            // A first run with no config and no backups makes the tool write a minimal config,
            // which is kept as the valid content.
            Program.Main(new[] { exe });
            var valid = File.ReadAllText(exe + ".config");
            File.WriteAllText(exe + ".config.1.bak", "");
            File.WriteAllText(exe + ".config.2.bak", "");
            // The tool tries the backups in the order the file system lists them: the first is made the bad one.
            var backups = new DirectoryInfo(folder).GetFiles("IxleRel.exe.config.*.bak");
            File.WriteAllText(backups[0].FullName, "<configuration><appSettings><add key=\"a\" value=\"1\" /></appSettings></configuration>");
            File.WriteAllText(backups[1].FullName, valid);
            // A truncated XML document makes the current config unparseable, so the tool has to
            // turn to the backups.
            File.WriteAllText(exe + ".config", "<configuration><appSett");

            // This run also passes the folder that holds the backups.
            Program.Main(new[] { exe, folder });

            Assert.That(File.ReadAllText(exe + ".config"), Is.EqualTo(valid));
            // The first backup, holding a single setting, is deleted; the second, whose content
            // was restored, stays on disk.
            Assert.That(File.Exists(backups[0].FullName), Is.False);
            Assert.That(File.Exists(backups[1].FullName), Is.True);
        }

        [Test]
        public void WithoutBackupsAMinimalConfigIsWrittenWithEncryptedAppSettingsThatLoad()
        {
            // Without an account token in the registry the service is not restarted.
            object token;
            using (var key = Registry.LocalMachine.OpenSubKey(TokenKey, true))
            {
                token = key?.GetValue("AccountToken");
                // Deleted with throwOnMissingValue false, and key? covers a missing key, so a
                // machine without either still runs the test.
                key?.DeleteValue("AccountToken", false);
            }

            try
            {
                Assert.That(Program.Main(new[] { exe }), Is.EqualTo(ExitCode.ERROR_BAD_CONFIGURATION));
            }
            finally
            {
                // Only a token that existed before is written back; CreateSubKey opens the key or
                // creates it.
                if (token != null)
                {
                    using (var key = Registry.LocalMachine.CreateSubKey(TokenKey))
                    {
                        key.SetValue("AccountToken", token);
                    }
                }
            }

            var doc = new XmlDocument();
            doc.Load(exe + ".config");
            // DataProtectionConfigurationProvider is the DPAPI-based protected-configuration
            // provider, so appSettings holds cipher text, not plain keys.
            Assert.That(doc.SelectSingleNode("/configuration/appSettings/@configProtectionProvider")?.Value, Is.EqualTo("DataProtectionConfigurationProvider"));
            Assert.That(doc.SelectSingleNode("/configuration/appSettings").InnerXml, Does.Contain("<CipherValue>").And.Not.Contain("log4net"));
            // Opening through ConfigurationManager decrypts the section, showing that the
            // encrypted settings still load.
            var settings = ConfigurationManager.OpenExeConfiguration(exe).AppSettings.Settings;
            Assert.That(settings["log4net.Config"].Value, Is.EqualTo("log4net.config"));
            Assert.That(settings["log4net.Config.Watch"].Value, Is.EqualTo("True"));
        }
    }
}

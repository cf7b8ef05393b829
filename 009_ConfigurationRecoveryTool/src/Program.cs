/*
 * Recovers a service's XML configuration file, which sits next to a given executable. Main runs a
 * fixed sequence. It refuses to act while the service named by LanvaRoName is running, then grades
 * the current config with GetConfigState. If the config is not Valid, it tries each matching
 * backup through TryBackup, which swaps the backup in and rolls back on failure. When no backup
 * passes, it writes a built-in minimal config and encrypts its appSettings, then restarts the
 * service only if an account token is found in the registry. Each outcome maps to an ExitCode
 * constant.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Linq;

namespace ConfigurationRecoveryTool
{
    /// <summary>
    /// Ordered from worst to best. GetConfigState and TryBackup return one of these, and only Valid
    /// lets Main restart the service.
    /// </summary>
    public enum ConfigState
    {
        Corrupt = 0,
        MissingCriticalInfo = 1,
        Valid = 2
    };
    public class Program
    {
        /// <summary>
        /// Used both as the Windows service name and as the key name under Services in the
        /// registry, so the two must match.
        /// </summary>
        private const string LanvaRoName = "LanvaRo";

        /// <summary>
        /// Returns 0 on success, otherwise one of the ExitCode constants. args[0] is the executable
        /// path and args[1] an optional backup folder.
        /// </summary>
        public static int Main(string[] args)
        {
            FileLogger.LogInformation("Begin configuration recovery operation", true);

            // Every early return sets exitCode first, because the finally block logs this variable
            // and runs on those returns too.
            int exitCode = ExitCode.ERROR_SUCCESS;
            try
            {
                #region VALIDATE ARGUMENTS
                if (args == null || args.Length < 1)
                {
                    FileLogger.ConsoleLog("[path to exe] [Optional path to backup folder]");
                    FileLogger.ConsoleLog("Backup filename format [exe].config.#.bak");
                    exitCode = ExitCode.ERROR_INVALID_PARAMETER;
                    return exitCode;
                }
                #endregion

                #region CHECK SERVICE
                // A service that does not exist, or whose existence can't be checked, counts as
                // stopped, so recovery goes ahead.
                if (!IsServiceStopped(LanvaRoName))
                {
                    FileLogger.LogInformation(string.Format("The Draberia Endpoint Agent service is still running"), true);
                    FileLogger.ConsoleLog("Please stop the Draberia Endpoint Agent service before running this program");
                    exitCode = ExitCode.ERROR_DEPENDENT_SERVICES_RUNNING;
                    return exitCode;
                }
                #endregion

                #region VALIDATE EXE & CONFIG PATHS
                string exePath = args[0];
                FileInfo exeFile = new FileInfo(exePath);
                // The config path is the full executable path plus ".config", so C:\App\agent.exe
                // gives C:\App\agent.exe.config.
                string configPath = string.Format(@"{0}.config", exeFile.FullName);

                var configState = ConfigState.Valid;

                if (!exeFile.Exists)
                {
                    FileLogger.ConsoleLog("Incorrect path to exe");
                    exitCode = ExitCode.ERROR_BAD_PATHNAME;
                    return exitCode;
                }

                // A missing config is treated like a corrupt one, so the backup search runs.
                if (!File.Exists(configPath))
                {
                    configState = ConfigState.Corrupt;
                    FileLogger.LogInformation(string.Format("Configuration file \"{0}\" not found", configPath), true);
                }
                else
                {
                    configState = GetConfigState(exePath);
                }

                #endregion

                #region CONFIG IS GOOD RESTART
                // A Valid config is left untouched. If the service fails to start, the exception
                // lands in the catch below.
                if (configState == ConfigState.Valid)
                {
                    FileLogger.LogInformation("Config looks good, not replacing", true);
                    StartService();
                    return exitCode;
                }
                #endregion

                #region MULTIPLE REPAIR TRIES
                //The first parameter to the exe is where the exe is installed
                //The second argument to the exe can be the path to where backups live, use that path
                //              if it is given.

                string backupFolder = Path.GetDirectoryName(exePath);
                // The second argument is used only if it names an existing directory; otherwise
                // the executable's own folder is searched.
                if (args.Length > 1)
                {
                    if (!string.IsNullOrEmpty(args[1]) && Directory.Exists(args[1]))
                    {
                        backupFolder = args[1];
                    }
                }

                // GetDirectoryName returns an empty string for a bare name such as "agent.exe", so
                // the current directory is used then.
                if (string.IsNullOrWhiteSpace(backupFolder))
                {
                    backupFolder = ".\\";
                }

                //Look in the correct location for backups
                FileLogger.LogInformation(string.Format("Looking for backup in {0}", backupFolder), true);

                // Stays Corrupt if no backup file matches, which sends control to the
                // minimal-config path.
                ConfigState lastState = ConfigState.Corrupt;

                DirectoryInfo di = new DirectoryInfo(backupFolder);

                // For exeFile.Name "agent.exe" the pattern is "agent.exe.config.*.bak", matching
                // for example "agent.exe.config.1.bak". The file system does not promise an order,
                // so whichever valid match comes first wins.
                foreach (var file in di.GetFiles(string.Format("{0}.config.*.bak", exeFile.Name), SearchOption.TopDirectoryOnly))
                {
                    FileLogger.LogInformation(string.Format("Checking backup file {0}", file.FullName), true);
                    // On Valid the backup is kept and the loop stops. Any other result means
                    // TryBackup has put the previous config back, and the rejected backup is
                    // deleted so it is not tried again.
                    if ((lastState = TryBackup(exeFile.FullName, configPath, file.FullName)) == ConfigState.Valid || !file.Exists)
                    {
                        break;
                    }

                    MakeFileWritable(file);
                    file.Delete();
                }

                // lastState holds only the result of the last backup tried.
                if (lastState == ConfigState.MissingCriticalInfo)
                {
                    FileLogger.LogWarning("Configuration was restored from backup, but backup missing critical information", true);
                }

                if (lastState == ConfigState.Valid)
                {
                    FileLogger.LogInformation("Configuration successfully restored from backup, start the service", true);
                    StartService();
                    return exitCode;
                }
                #endregion

                #region BACKUPS FAILED, GENERATE A NEW CONFIG

                FileLogger.LogInformation("No valid backup configuration was found, writing a new configuration file", true);

                // Reached when no backup passed. Any existing config is deleted and replaced by
                // the built-in one.
                if (WriteMinimalCleanConfig(configPath))
                {
                    FileLogger.LogInformation("Minimal configuration written, attempting to restart the service", true);
                    FileLogger.ConsoleLog("Determining if service can be restarted");
                    // The new config carries no account token, so the service is restarted only
                    // when the token is still stored in the registry.
                    string token = ReadAccountTokenFromRegistry();

                    if (string.IsNullOrEmpty(token))
                    {
                        FileLogger.LogError("Unable to locate the account token", true);
                        FileLogger.ConsoleLog("You must uninstall and reinstall this endpoint. If you are unable to reinstall this endpoint, please contact Draberia support.");
                    }
                    else
                    {
                        FileLogger.LogInformation("Account token located, restart the service", true);
                        StartService();
                        return exitCode;
                    }
                }
                else
                {
                    FileLogger.LogError("Unable to generate new configuration file.", true);
                    FileLogger.ConsoleLog("Please contact Draberia support for additional assistance");
                }

                // Both failure branches of the minimal-config step fall through to here.
                exitCode = ExitCode.ERROR_BAD_CONFIGURATION;
                #endregion
            }
            catch (Exception ex)
            {
                // Any exception, including a failed start or a failed backup deletion, ends here.
                // The message text goes only to the log file.
                FileLogger.ConsoleLog("An unexpected error occurred");
                FileLogger.LogError(string.Format("An unexpected error occurred: {0}", ex.Message), false);
                exitCode = ExitCode.ERROR_UNHANDLED_EXCEPTION;
            }
            finally
            {
                FileLogger.LogInformation(string.Format("Configuration recovery operation complete - ({0})", exitCode), true);
            }

            return exitCode;
        }

        /// <summary>
        /// Sends a start request and blocks until the service is Running. WaitForStatus throws a
        /// timeout exception after 30 seconds, which Main reports as an unhandled error.
        /// </summary>
        private static void StartService()
        {
            using (ServiceController sc = new ServiceController(LanvaRoName))
            {
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                FileLogger.LogInformation(@"Service successfully started, verify the service is running properly", true);
            }
        }

        /// <summary>
        /// Returns null when the service's Parameters key or its AccountToken value is missing. The
        /// caller treats null and empty alike.
        /// </summary>
        private static string ReadAccountTokenFromRegistry()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\" + LanvaRoName + @"\Parameters"))
            {
                if (key != null)
                {
                    return key?.GetValue("AccountToken")?.ToString();
                }
                else
                {
                    FileLogger.LogError("Cannot open the CurrentControlSet key for the Endpoint Agent. This message is normal during installation.", true);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true once the file is written. A later failure to encrypt it is only logged by
        /// EnsureAppSettingsEncrypted and still counts as success.
        /// </summary>
        private static bool WriteMinimalCleanConfig(string configFile)
        {
            bool rVal = false;

            try
            {
                FileInfo fileInfo = new FileInfo(configFile);
                // The read-only flag is cleared first because deleting a read-only file throws.
                if (fileInfo.Exists)
                {
                    MakeFileWritable(fileInfo);
                    fileInfo.Delete();
                }

                // WriteAllLines writes each line as is. The appSettings keys here are what
                // GetConfigState later requires to be present and encrypted.
                string[] lines =
                {
                @"<?xml version=""1.0"" encoding=""utf-8""?>",
                @"<configuration>",
                @"<configSections>",
                @"<sectionGroup name=""common"">",
                @"<section name=""logging"" type=""Common.Logging.ConfigurationSectionHandler, Common.Logging""/>",
                @"</sectionGroup>",
                @"</configSections>",
                @"<startup>",
                @"<supportedRuntime version=""v4.0"" sku="".NETFramework,Version=v4.5.2""/>",
                @"<supportedRuntime version=""v4.0"" sku="".NETFramework,Version=v4.0""/>",
                @"</startup>",
                @"<appSettings>",
                @"<add key=""log4net.Config"" value=""log4net.config"" />",
                @"<add key=""log4net.Config.Watch"" value=""True"" />",
                @"</appSettings>",
                @"<common>",
                @"<logging>",
                @"<factoryAdapter type=""Common.Logging.Log4Net.Log4NetLoggerFactoryAdapter, Common.Logging.Log4Net1215"">",
                @"<arg key=""configType"" value=""INLINE""/>",
                @"</factoryAdapter>",
                @"</logging>",
                @"</common>",                
		        @"<runtime>",
		        @"<assemblyBinding xmlns=""urn:schemas-microsoft-com:asm.v1"">",
		        @"<dependentAssembly>",
                @"<assemblyIdentity name=""System.Runtime"" publicKeyToken=""b03f5f7f11d50a3a"" culture=""neutral"" />",
                @"<bindingRedirect oldVersion=""0.0.0.0-2.6.10.0"" newVersion=""2.6.10.0"" />",
		        @"</dependentAssembly>",
		        @"<dependentAssembly>",
                @"<assemblyIdentity name=""System.Threading.Tasks"" publicKeyToken=""b03f5f7f11d50a3a"" culture=""neutral"" />",
                @"<bindingRedirect oldVersion=""0.0.0.0-2.6.10.0"" newVersion=""2.6.10.0"" />",
		        @"</dependentAssembly>",
		        @"<dependentAssembly>",
                @"<assemblyIdentity name=""Newtonsoft.Json"" publicKeyToken=""30ad4fe6b2a6aeed"" culture=""neutral"" />",
                @"<bindingRedirect oldVersion=""0.0.0.0-13.0.3.9"" newVersion=""13.0.3.9"" />",
                @"</dependentAssembly>",
                @"<dependentAssembly>",
                @"<assemblyIdentity name=""System.Data.SQLite"" publicKeyToken=""db937bc2d44ff139"" culture=""neutral"" />",
                @"<bindingRedirect oldVersion=""0.0.0.0-1.0.109.0"" newVersion=""1.0.109.0"" />",
                @"</dependentAssembly>",
                @"<dependentAssembly>",
                @"<assemblyIdentity name=""log4net"" publicKeyToken=""669E0DDF0BB1AA2A"" culture=""neutral"" />",
                @"<bindingRedirect oldVersion=""0.0.0.0-2.0.12.0"" newVersion=""2.0.12.0"" />",
                @"</dependentAssembly>",
		        @"<dependentAssembly>",
                @"<assemblyIdentity name=""Common.Logging.Core"" publicKeyToken=""af08829b84f0328e"" culture=""neutral"" />",
                @"<bindingRedirect oldVersion=""0.0.0.0-3.4.1.0"" newVersion=""3.4.1.0"" />",
                @"</dependentAssembly>",
		        @"<dependentAssembly>",
                @"<assemblyIdentity name=""Common.Logging"" publicKeyToken=""af08829b84f0328e"" culture=""neutral"" />",
                @"<bindingRedirect oldVersion=""0.0.0.0-3.4.1.0"" newVersion=""3.4.1.0"" />",
                @"</dependentAssembly>",
		        @"</assemblyBinding>",
		        @"</runtime>",                
                @"</configuration>"
                };

                // Creates or overwrites the file. The XML stays plaintext until the next step
                // encrypts appSettings.
                File.WriteAllLines(configFile, lines);

                EnsureAppSettingsEncrypted(configFile);

                rVal = true;
            }
            catch (Exception ex)
            {
                FileLogger.LogError("Failed to write the minimal configuration file", true);
                FileLogger.LogError(string.Format("{0}", ex), false);
            }

            return rVal;
        }

        /// <summary>
        /// We look up the account token in the appSettings section, so that section must exist and be encrypted
        /// </summary>
        private static void EnsureAppSettingsEncrypted(string filename)
        {
            try
            {
                // OpenExeConfiguration expects the executable path, so ".config" is stripped:
                // C:\App\agent.exe.config becomes C:\App\agent.exe.
                Configuration config = ConfigurationManager.OpenExeConfiguration(Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename)));
                ConfigurationSection section = config.AppSettings;

                // A section that is already protected is left alone, so a second run does not save
                // the file again.
                if (section.SectionInformation.IsProtected == false)
                {
                    // DPAPI encryption ties the section to this machine; ForceSave makes Save
                    // write it even though no setting changed. Mono writes an unchanged section as
                    // empty in the default Modified mode (and fails to encrypt it), so there the
                    // whole file is saved.
                    section.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
                    section.SectionInformation.ForceSave = true;
                    config.Save(Environment.OSVersion.Platform == PlatformID.Unix ? ConfigurationSaveMode.Full : ConfigurationSaveMode.Modified);
                }
            }
            catch (Exception e)
            {
                FileLogger.LogError("Unable to ensure AppSettings section is encrypted", true);
                FileLogger.LogError(string.Format("{0}", e), false);
            }
        }

        /// <summary>
        /// Grades a config in two passes. First, as raw XML, appSettings must hold an encrypted
        /// CipherData node. Then ConfigurationManager must decrypt it and find at least one key.
        /// Any exception in either pass yields Corrupt.
        /// </summary>
        private static ConfigState GetConfigState(string exePath)
        {
            string configPath = string.Format(@"{0}.config", exePath);

            try
            {
                using (StreamReader reader = new StreamReader(configPath))
                {
                    XmlDocument doc = new XmlDocument();
                    // Load throws on malformed XML, and the catch turns that into Corrupt.
                    doc.Load(reader);

                    // Plaintext appSettings, or none at all, give no match here and count as
                    // MissingCriticalInfo even if they hold keys.
                    var accountTokenNodes = doc.SelectNodes("/configuration/appSettings/EncryptedData/CipherData");
                    if (accountTokenNodes == null || accountTokenNodes.Count == 0)
                    {
                        FileLogger.LogError("Configuration file is valid, but it is missing critical information", true);
                        return ConfigState.MissingCriticalInfo;
                    }
                }
            }
            catch (Exception e)
            {
                FileLogger.LogError(string.Format("Config invalid: {0}", e.Message), false);
                return ConfigState.Corrupt;
            }

            try
            {
                // Reading the settings makes the protected section decrypt, so a section that
                // can't be decrypted on this machine throws and becomes Corrupt.
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(exePath);

                if (configuration.RootSectionGroup == null) { }
                var sectionGroups = configuration.SectionGroups;
                var sections = configuration.Sections;
                var appSettingsSection = configuration.AppSettings;
                var appSettingKeys = configuration.AppSettings.Settings.AllKeys;

                // A section that decrypts to no keys is still missing the token.
                if (appSettingKeys.Length == 0)
                {
                    FileLogger.LogError("Configuration file is valid, but it is missing critical information", true);
                    return ConfigState.MissingCriticalInfo;
                }

                return ConfigState.Valid;
            }
            catch (Exception e)
            {
                FileLogger.LogError(string.Format("Config invalid: {0}", e.Message), false);
                return ConfigState.Corrupt;
            }
        }

        /// <summary>
        /// Clears only the read-only flag. A failure is logged as a warning, and the caller's
        /// delete or move then goes ahead and may throw.
        /// </summary>
        private static void MakeFileWritable(FileSystemInfo file)
        {
            try
            {
                if ((file.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    file.Attributes &= ~FileAttributes.ReadOnly;
                }
            }
            catch (Exception ex)
            {
                FileLogger.LogWarning(string.Format("Unable to make {0} writable, {1}", file.Name, ex), true);
            }
        }
        /// <summary>
        /// Swaps the backup into the config path, grades it, and keeps it only if Valid; otherwise
        /// it restores the previous config from the .tmp copy. Returns Corrupt if a file operation
        /// throws before grading.
        /// </summary>
        private static ConfigState TryBackup(string exePath, string orig, string backup)
        {
            ConfigState state = ConfigState.Corrupt;
            try
            {
                //move original config to .tmp
                string tempPath = string.Format("{0}.tmp", orig);

                // A .tmp left from an earlier run is removed first, since File.Move throws when
                // the destination exists.
                if (File.Exists(tempPath))
                {
                    MakeFileWritable(new FileInfo(tempPath));
                    File.Delete(tempPath);
                }

                if (File.Exists(orig))
                {
                    MakeFileWritable(new FileInfo(orig));
                    File.Move(orig, tempPath);
                }

                //copy backup to config
                if (File.Exists(backup))
                {
                    MakeFileWritable(new FileInfo(backup));
                    // Copying without overwrite works because orig was just moved away. If the
                    // backup is missing, orig stays absent and grading returns Corrupt.
                    File.Copy(backup, orig);
                }

                // On Valid the .tmp holding the old config is discarded, so nothing remains to
                // roll back to.
                if ((state = GetConfigState(exePath)) == ConfigState.Valid)
                {
                    if (File.Exists(tempPath))
                    {
                        MakeFileWritable(new FileInfo(tempPath));
                        File.Delete(tempPath);
                    }

                    return state;
                }

                // The rejected copy is deleted first so the old config can move back under its
                // name.
                if (File.Exists(orig))
                {
                    File.Delete(orig);
                }

                if (File.Exists(tempPath))
                {
                    File.Move(tempPath, orig);
                }
            }
            catch (Exception ex)
            {
                FileLogger.LogError("Unexpected error during backup tries", true);
                FileLogger.LogError(string.Format("{0}", ex), false);
            }

            return state;
        }

        /// <summary>
        /// Returns false both when no service has that name and when listing services fails.
        /// </summary>
        private static bool DoesServiceExist(string serviceName)
        {
            try
            {
                return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName) != null;
            }
            catch (Exception e)
            {
                FileLogger.ConsoleLog(string.Format("Unable to check if {0} service exists", serviceName));
                FileLogger.LogError(string.Format("Unable to check is service exists {0}", e), false);
            }

            return false;
        }

        /// <summary>
        /// Waits at most 5 seconds for Stopped. WaitForStatus throws on timeout, and any exception
        /// there counts as not stopped.
        /// </summary>
        private static bool IsServiceStopped(string serviceName)
        {
            bool isStopped = true;

            if (DoesServiceExist(serviceName))
            {
                FileLogger.LogInformation(string.Format("Checking if {0} service is stopped...", LanvaRoName), true);

                using (ServiceController sc = new ServiceController(serviceName))
                {
                    try
                    {
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
                    }
                    catch
                    {
                        isStopped = false;
                    }
                }
            }

            FileLogger.LogInformation(string.Format("Service is {0}", isStopped ? "Stopped" : "Not Stopped"), true);
            return isStopped;
        }
    }
}

/*
 * Prepares an installed endpoint agent for system imaging. It makes sure the agent service is
 * running, runs a command-line tool with "-sysprep" and waits for the service to stop. It then
 * blanks machine-identity settings in a config file next to this assembly and deletes the contents
 * of the Plugins folder and the program data folder. ConfigureLogging must run first, because it
 * sets the shared _logPath and _loggingEnabled that Log uses and that the delete walk checks so it
 * spares the live log file.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace EASysprep
{
    public class SysprepRunner
    {
        private const int UninstallerSuccessCode = 0;
        /// <summary>
        /// Set by RunPrep from ConfigureLogging's result; while false, Log writes nothing, so a
        /// null _logPath is never used.
        /// </summary>
        private static bool _loggingEnabled;
        /// <summary>
        /// Keys in the agent's appSettings whose values CleanConfig blanks; keys not present in the
        /// config are skipped by the intersection.
        /// </summary>
        private static readonly string[] SettingsToClean = new[]
        {
            "NebulaMachineId"
        };
        private const string LogFileName = "MBEASysprep.log";
        private const string MBEndpointAgentName = "MBEndpointAgent";
        private const string MBCloudExeName = "IxleRel.exe";
        private const string EACmdExeName = "EACmd.exe";
        private const string EndpointAgentFolderName = "Draberia Endpoint Agent";
        /// <summary>
        /// Holds the log file that ConfigureLogging actually created, or null; CleanDirectory
        /// compares full paths against it so the live log is not deleted.
        /// </summary>
        private static string _logPath = null;

        /// <summary>
        /// Returns 0 on success and 1 on any exception; the exception details reach only the log,
        /// which RunPrep writes before rethrowing.
        /// </summary>
        public static uint Sysprep32()
        {
            try
            {
                RunPrep();
                return UninstallerSuccessCode;
            }
            catch
            {
                return 1;
            }
        }

        private static bool TryToCreateLogFile(string pathToTest)
        {
            try
            {
                var directory = Path.GetDirectoryName(pathToTest);
                if (!String.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // File.Create truncates an existing log, so each run starts with an empty file;
                // disposing the handle lets later appends reopen it.
                using (File.Create(pathToTest))
                {
                    Log("Log file create successfully");
                }

                return true;
            }
            catch (Exception ex)
            {
                // Reported on stderr because no log file exists yet; returning false lets
                // ConfigureLogging try the next location.
                Console.Error.WriteLine(ex);
                return false;
            }
        }
        private static void RunPrep()
        {
            _loggingEnabled = ConfigureLogging();
            Log("***** START *****");
            try
            {
                // The service must be running before the tool is invoked; StartService throws if
                // the service does not exist, which aborts the run.
                StartService(MBEndpointAgentName);
                // Blocks until the tool exits; the service is then expected to stop on its own,
                // and the next call waits for that.
                Process.Start(Path.Combine(GetProgramFilesFolder(), "UserAgent", EACmdExeName), "-sysprep").WaitForExit();
                WaitForServiceToStop(MBEndpointAgentName);

                // The config file and the Plugins folder are located beside this assembly, not
                // under the Program Files path used for the tool.
                var platformRoot = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                LogFormat("Installation Folder: {0}", platformRoot);

                CleanConfig(Path.Combine(platformRoot, MBCloudExeName));
                CleanDirectory(Path.Combine(platformRoot, "Plugins"));
                CleanProgramDataDirectories();

                Log("***** Finished *****");
            }
            catch (Exception ex)
            {
                LogFormat("Error {0}", ex);
                // Rethrown so Sysprep32 reports failure.
                throw;
            }
        }

        private static void StartService(string serviceName)
        {
            if (DoesServiceExist(serviceName))
            {
                using (var service = new ServiceController(serviceName))
                {
                    LogFormat("Service Status : {0}", service.Status);
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        Log(serviceName + " service is not running. Starting it.");
                        service.Start();
                        // If 60 seconds pass first, WaitForStatus throws, which also ends the run
                        // through RunPrep's rethrow.
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                        if (service.Status != ServiceControllerStatus.Running)
                        {
                            Log("Could not start " + serviceName + " service");
                            throw new Exception("Unable to start " + serviceName + " service");
                        }
                    }
                }
                Log(serviceName + " service started");
            }
            else
            {
                Log(serviceName + " service does not exist");
                throw new Exception(serviceName + " service does not exist");
            }
        }

        private static void WaitForServiceToStop(string serviceName)
        {
            // Unlike StartService, a missing service is not an error here, and nothing is logged.
            if (DoesServiceExist(serviceName))
            {
                using (var service = new ServiceController(serviceName))
                {
                    LogFormat("Service Status : {0}", service.Status);
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                        if (service.Status != ServiceControllerStatus.Stopped)
                        {
                            Log("Could not stop " + serviceName + " service");
                            throw new Exception("Unable to stop " + serviceName + " service");
                        }
                    }
                }
                Log(serviceName + " service stopped");
            }
        }

        private static bool DoesServiceExist(string serviceName)
        {
            // Exact, case-sensitive comparison with each service's ServiceName.
            return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName) != null;
        }

        private static string GetProgramFilesFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), EndpointAgentFolderName);
        }

        private static string GetProgramDataFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), EndpointAgentFolderName);
        }

        private static string GetTempFolder()
        {
            // Uses the root of the Windows drive, e.g. C:\ when Windows is in C:\Windows, giving
            // C:\Draberia SysPrep.
            return Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)), "Draberia SysPrep");
        }

        /// <summary>
        /// Tries the program data Logs folder, then the install Logs folder, then the temp folder,
        /// and stops at the first location where the file can be created. If all three fail,
        /// _logPath is null and logging stays off.
        /// </summary>
        private static bool ConfigureLogging()
        {
            _logPath = Path.Combine(GetProgramDataFolder(), "Logs", LogFileName);
            if (TryToCreateLogFile(_logPath))
            {
                return true;
            }

            _logPath = Path.Combine(GetProgramFilesFolder(), "Logs", LogFileName);
            if (TryToCreateLogFile(_logPath))
            {
                return true;
            }

            _logPath = Path.Combine(GetTempFolder(), LogFileName);
            if (TryToCreateLogFile(_logPath))
            {
                return true;
            }

            _logPath = null;
            return false;
        }

        private static void Log(string message)
        {
            if (_loggingEnabled)
            {
                // Each call opens, appends and closes the file, and prefixes the message with
                // local time.
                File.AppendAllText(_logPath, $"{DateTime.Now}:{message}{Environment.NewLine}");
            }
        }

        private static void LogFormat(string format, params object[] parameters)
        {
            Log(string.Format(format, parameters));
        }

        private static void CleanConfig(string exePath)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(exePath);
            // Evaluated lazily, both by the loop and by Count below. For example, if the config
            // holds NebulaMachineId, one entry is cleaned; if not, zero are, but the file is still
            // saved.
            var validSettings = config.AppSettings.Settings.AllKeys.Intersect(SettingsToClean);
            foreach (var setting in validSettings)
            {
                config.AppSettings.Settings[setting].Value = "";
            }

            config.Save();
            LogFormat("Cleaned {0} config file entries in {1}.config", validSettings.Count(), exePath);
        }

        private static void CleanDirectory(string directory)
        {
            if (Directory.Exists(directory))
            {
                // Passing false keeps the Plugins folder itself and removes only its contents.
                CleanDirectory(new DirectoryInfo(directory), false);
            }
        }

        private static void CleanProgramDataDirectories()
        {
            DirectoryInfo directory = new DirectoryInfo(GetProgramDataFolder());

            if (directory.Exists)
            {
                // Each top-level entry gets removeDir false, so top-level files are deleted and
                // top-level folders are emptied but kept.
                foreach (var info in directory.GetFileSystemInfos())
                {
                    CleanDirectory(info, false);
                }
            }
        }

        /// <summary>
        /// Empties directories depth-first; removeDir decides whether the emptied directory itself
        /// is then removed, and nested calls always pass true.
        /// </summary>
        private static void CleanDirectory(FileSystemInfo fileSystemInfo, bool removeDir)
        {
            // Plain string equality, so the skip applies only when the full path matches _logPath
            // exactly.
            if (fileSystemInfo.FullName == _logPath)
            {
                return;
            }

            // recursivly go down our tree and delete all the files and directories
            DirectoryInfo dirInfo = fileSystemInfo as DirectoryInfo;
            if (dirInfo != null)
            {
                foreach (var info in dirInfo.GetFileSystemInfos())
                {
                    CleanDirectory(info, true);
                }

                if (removeDir)
                {
                    // This non-recursive Delete throws if anything is left inside, for example a
                    // file that could not be removed, and unlike file errors this is not caught.
                    dirInfo.Delete();
                    LogFormat("Directory Removed: {0}", fileSystemInfo.FullName);
                }
                return;
            }

            try
            {
                // delete the file
                fileSystemInfo.Attributes = FileAttributes.Normal;
                fileSystemInfo.Delete();
                LogFormat("File Removed: {0}", fileSystemInfo.FullName);
            }
            catch (Exception e)
            {
                // File errors are logged and the walk continues with the next entry.
                LogFormat("File could not be removed: {0}, error: {1}", fileSystemInfo.FullName, e);
            }
        }
    }
}

/*
 * Adds assembly binding redirects for System.Data.SQLite and Quartz to the runtime section of an
 * application configuration file, if they are missing. CreateDefaultAppConfigFile can first write
 * a minimal file that has an empty assemblyBinding element. UpdateAppConfigXml then holds a named
 * mutex while it reads the section's raw XML and inserts each missing redirect. It saves after
 * each insert through ConfigurationSave, which briefly clears a read-only flag on the file.
 * Failures are logged rather than thrown, so callers get no signal from UpdateAppConfigXml.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using log4net;

namespace IxleRel.Updating
{
    public class AssemblyUpdater : IAppConfigUpdater
    {
        #region Private properties
        /// <summary>
        /// Public so that other code updating the same configuration file can open the same named
        /// mutex and serialise with this class.
        /// </summary>
        public const string MB_EA_APP_CONFIG_MUTEX_NAME = "MB_EA_APP_CONFIG";
        private static readonly ILog log = LogManager.GetLogger("SqliteAssemblyUpdater");
        private static readonly string assemblyBindingSection = "runtime";
        /// <summary>
        /// Matched as a case-insensitive substring of the raw XML, so any existing SQLite redirect,
        /// whatever its version, counts as present and is left unchanged.
        /// </summary>
        private static readonly string SqliteAssemblyName = "name=\"System.Data.SQLite\"";
        private static readonly string SqliteAssemblyVersion = "1.0.109.0";
        private static readonly string SqliteAssemblyInfoXml = 
            "      <dependentAssembly>" + Environment.NewLine +
            "        <assemblyIdentity name=\"System.Data.SQLite\" publicKeyToken=\"db937bc2d44ff139\" culture=\"neutral\" />" + Environment.NewLine +
            "        <bindingRedirect oldVersion=\"0.0.0.0-" + SqliteAssemblyVersion + "\" newVersion=\"" + SqliteAssemblyVersion + "\" />" + Environment.NewLine +
            "     </dependentAssembly>";
        #endregion

        private const string quartzAssemblyName = "name=\"Quartz\"";
        private const string quartzAssemblyVersion = "3.0.7.0";
        /// <summary>
        /// Inserted text for the Quartz redirect, built the same way from quartzAssemblyVersion.
        /// </summary>
        private static readonly string quartzAssemblyInfoXml =
            "<dependentAssembly>" + Environment.NewLine +
            "        <assemblyIdentity name=\"Quartz\" publicKeyToken=\"f6b8c98a402cc8a4\" culture=\"neutral\" />" + Environment.NewLine +
            "        <bindingRedirect oldVersion=\"0.0.0.0-"+quartzAssemblyVersion+"\" newVersion=\""+quartzAssemblyVersion+"\" />" + Environment.NewLine +
            "      </dependentAssembly>";

        public AssemblyUpdater()
        {
        }

        public void UpdateAppConfigXml(string configFilePath)
        {
            try
            {
                // We're updating an app config setting so lock the app config file in a mutex
                using (Mutex appConfigMutex = new Mutex(false, MB_EA_APP_CONFIG_MUTEX_NAME))
                {
                    // No timeout is given, so this waits until the other holder releases the
                    // mutex. An abandoned mutex is still owned by this thread once the wait
                    // returns, so it is treated as acquired and released below.
                    if (WaitForAppConfigMutex(appConfigMutex))
                    {
                        // Maps the given path as the exe configuration, so any file can be edited
                        // rather than the running application's own configuration.
                        Configuration config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configFilePath }, ConfigurationUserLevel.None);
                        ConfigurationSection section = config.GetSection(assemblyBindingSection);

                        try
                        {
                            if (section != null)
                            {
                                // If the section has no closing assemblyBinding tag, IndexOf below
                                // gives -1 and Insert throws. That lands in the outer catch after
                                // the finally block has released the mutex, so nothing is saved.
                                string rawXml = section.SectionInformation.GetRawXml();

                                if (rawXml.IndexOf(SqliteAssemblyName, StringComparison.OrdinalIgnoreCase) == -1)
                                {
                                    log.Info("Adding Sqlite assembly redirect to the runtime section in the application configuration file");
                                    // The redirect goes just before the first closing
                                    // assemblyBinding tag, making it the last dependentAssembly
                                    // inside that element.
                                    int index = rawXml.IndexOf("</assemblyBinding>", StringComparison.OrdinalIgnoreCase);
                                    string updatedXml = rawXml.Insert(index, SqliteAssemblyInfoXml);
                                    section.SectionInformation.SetRawXml(updatedXml);

                                    ConfigurationSave(config);
                                }

                                // Raw XML is read again so that the Quartz check and insert work
                                // on the text that already holds any SQLite redirect just set, and
                                // don't overwrite it.
                                rawXml = section.SectionInformation.GetRawXml();

                                if (rawXml.IndexOf(quartzAssemblyName, StringComparison.OrdinalIgnoreCase) == -1)
                                {
                                    log.Info("Adding Quartz assembly redirect to the runtime section in the application configuration file");
                                    int index = rawXml.IndexOf("</assemblyBinding>", StringComparison.OrdinalIgnoreCase);
                                    string updatedXml = rawXml.Insert(index, quartzAssemblyInfoXml);
                                    section.SectionInformation.SetRawXml(updatedXml);

                                    ConfigurationSave(config);
                                }
                            }
                        }
                        finally
                        {
                            // Runs only when the wait succeeded, so the mutex is released only by
                            // the thread that owns it, including after a failed save or insert.
                            appConfigMutex.ReleaseMutex();
                        }
                    }
                    else
                    {
                        throw new Exception("Mutex wait one returned false on UpdateAppConfigXml");
                    }
                }
            }
            catch (Exception e)
            {
                // Every error, including a failed mutex wait, file access or malformed section,
                // ends here and is logged at Info level without being rethrown.
                log.Info("Unable to add the assemblies redirect to the runtime section in the application configuration file", e);
            }
        }

        /// <summary>
        /// Writes a config file holding only the runtime section's assemblyBinding, which
        /// UpdateAppConfigXml adds the redirects to; an existing file is left as it is.
        /// </summary>
        public bool CreateDefaultAppConfigFile(string configFilePath)
        {
            try
            {
                if (!File.Exists(configFilePath))
                {
                    File.WriteAllText(configFilePath,
                        "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Environment.NewLine +
                        "<configuration>" + Environment.NewLine +
                        "  <runtime>" + Environment.NewLine +
                        "    <assemblyBinding xmlns=\"urn:schemas-microsoft-com:asm.v1\">" + Environment.NewLine +
                        "    </assemblyBinding>" + Environment.NewLine +
                        "  </runtime>" + Environment.NewLine +
                        "</configuration>" + Environment.NewLine);
                }
                // True both when the file already existed and when it was just written. False only
                // when the existence check or write threw.
                return true;
            }
            catch (Exception e)
            {
                log.Info("Unable to create the default application configuration file", e);
                return false;
            }
        }

        /// <summary>
        /// WaitOne without a timeout blocks until the mutex is free. An abandoned mutex counts as
        /// acquired because the calling thread owns it once the exception is raised.
        /// </summary>
        private static bool WaitForAppConfigMutex(Mutex mutex)
        {
            try
            {
                return mutex.WaitOne();
            }
            catch (AbandonedMutexException e)
            {
                log.Info("The application configuration mutex was abandoned by a previous holder", e);
                return true;
            }
        }

        /// <summary>
        /// Saves the configuration even when the file is marked read-only. It clears the flag,
        /// saves, then sets the flag again, keeping every other attribute as read before the save.
        /// </summary>
        private void ConfigurationSave(Configuration config)
        {
            FileAttributes attributes = File.GetAttributes(config.FilePath);
            bool hasReadOnly = attributes.HasFlag(FileAttributes.ReadOnly);
            if (hasReadOnly)
            {
                attributes &= ~FileAttributes.ReadOnly;
                File.SetAttributes(config.FilePath, attributes);
            }

            // Writes the whole configuration, including the raw XML set on the section, back to
            // config.FilePath.
            config.Save();

            if (hasReadOnly)
            {
                attributes |= FileAttributes.ReadOnly;
                File.SetAttributes(config.FilePath, attributes);
            }
        }
    }
}

/*
 * Reads and edits the appSettings section of the running executable's configuration file in
 * memory, and writes it back under a named mutex so that processes using the same name don't save
 * at once. Set, Get and RemoveKey work on a cached settings collection, and nothing reaches the
 * file until Save. Save first rotates numbered backups of the current file, then saves and asks
 * the framework to reload the section. Refresh rereads the file and drops unsaved edits, and
 * CleanBackups deletes the backups.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;

namespace EACommon.Utils
{
    public class AppSettingsConfiguration : KeyValueConfigurationCollection, IAppSettingsConfiguration
    {
        /// <summary>
        /// Loaded configuration of the executable; its FilePath is also the base name for every
        /// backup file.
        /// </summary>
        private Configuration config;
        /// <summary>
        /// Settings collection of config; it must be reassigned whenever config is, as the
        /// constructor and Refresh do.
        /// </summary>
        private KeyValueConfigurationCollection appSettings;
        /// <summary>
        /// Highest backup number kept: files run from .1.bak (newest) to .5.bak (oldest).
        /// </summary>
        private const int maxBackups = 5;

        // Mutex name
        public const string MB_EA_APP_CONFIG_MUTEX_NAME = "MB_EA_APP_CONFIG";

        // Key names of account settings:
        public const string AccountToken = "AccountToken"; // string
        public const string NebulaUri = "NebulaUri"; // string
        public const string ProxyServer = "Proxy.Server"; // string
        public const string ProxyPort = "Proxy.Port"; // int
        public const string ProxyUser = "Proxy.User"; // string
        public const string ProxyPassword = "Proxy.Password"; // string
        public const string ProxyBypassOnLocal = "Proxy.BypassOnLocal"; // bool
        public const string SiriusToken = "SiriusToken"; // string
        public const string SiriusUri = "SiriusUri"; // string
        public const string SiriusChannel = "SiriusChannel"; // string
        public const string MB3PluginSiriusChannel = "MB3PluginSiriusChannel"; // string
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("AppSettingsConfiguration");
        public const string Log4NetConfig = "log4net.Config";
        public const string Log4NetConfigWatch = "log4net.Config.Watch";
        public const string ArkUri = "ArkUri";
        public const string NebulaMachineId = "NebulaMachineId";

        public IEnumerable<string> AllSettingKeys
        {
            get { return config.AppSettings.Settings.AllKeys; }
        }

        public AppSettingsConfiguration()
        {
            // None opens the application's own config file, not a per-user one.
            config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            appSettings = config.AppSettings.Settings;
        }

        /// <summary>
        /// Removing first makes this replace an existing value rather than add to it.
        /// </summary>
        public void Set(string key, string value)
        {
            if (appSettings[key] != null)
                appSettings.Remove(key);
            appSettings.Add(key, value);
        }

        /// <summary>
        /// Returns null when the key is absent or its value is null.
        /// </summary>
        public string Get(string key)
        {
            object value = null;
            if (appSettings[key] != null)
            {
                var element = appSettings[key];
                if (element != null && element.Value != null)
                    value = element.Value.ToString();
            }
            return (string)value;
        }

        public void RemoveKey(string key)
        {
            if (appSettings[key] != null)
                appSettings.Remove(key);
        }

        /// <summary>
        /// The mutex is held across backup, save and refresh, so another process can't rotate
        /// backups or write the file midway.
        /// </summary>
        public void Save()
        {
            using (Mutex mutex = new Mutex(false, MB_EA_APP_CONFIG_MUTEX_NAME))
            {
                // WaitOne with no timeout blocks until the other process releases the lock; if
                // that process died holding it, this thread owns it all the same and releases it
                // below.
                bool owned;
                try
                {
                    owned = mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    owned = true;
                }
                if (owned)
                {
                    try
                    {
                        // Backup runs before saving so .1.bak holds the file's previous contents;
                        // a failed backup is only logged and the save still goes ahead.
                        Backup();
                        config.Save(); // file is saved first, to disk
                        // when the timing is right - framework checks the last modified time of that file
                        // and if it had changed - reload the appsettings configuration (not immediately)
                        ConfigurationManager.RefreshSection("appSettings");
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        private void Backup()
        {
            try
            {
                string backupPath;

                // Going from highest to lowest frees each target first: with .1 to .5 present, .5
                // is deleted, then .4→.5, .3→.4, .2→.3, .1→.2, leaving .1 free for the copy.
                // Missing numbers are skipped.
                for (int i = maxBackups; i > 0; i--)
                {
                    backupPath = string.Format("{0}.{1}.bak", config.FilePath, i);
                    if (File.Exists(backupPath))
                    {
                        if (i == maxBackups)
                            // remove last one
                            File.Delete(backupPath);

                        else
                        {
                            // rotate it
                            string newBackupPath = string.Format("{0}.{1}.bak", config.FilePath, i+1);
                            File.Move(backupPath, newBackupPath);
                        }
                    }
                }

                // last backup with ".1.bak"
                backupPath = config.FilePath+".1.bak";
                // If .1.bak still exists, for example after a failed move, the copy throws and the
                // catch below turns it into a warning.
                File.Copy(config.FilePath, backupPath);
            }
            catch (Exception ex)
            {
                log.Warn("Could not backup config file", ex);
            }
        }

        /// <summary>
        /// Unsaved Set and RemoveKey changes are discarded.
        /// </summary>
        public void Refresh()
        {
            config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            appSettings = config.AppSettings.Settings;
        }

        public void CleanBackups()
        {
            try
            {
                string configDir = Path.GetDirectoryName(config.FilePath);
                string configFileName = Path.GetFileName(config.FilePath);

                // Matches files named like "<config file name>.<anything>.bak" beside the config
                // file.
                var allBackups = Directory.GetFiles(configDir, configFileName + ".*.bak");
                foreach (var backup in allBackups)
                    File.Delete(backup);
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown, so callers can't tell if backups remain.
                log.Error("Could not delete back up config", ex);
            }
        }
    }
}

/*
 * Stores string key/value pairs in the appSettings section of the running executable's
 * configuration file and reads them back. Save opens the configuration, writes each supplied key
 * and then saves the file once. Load returns every appSettings entry as a new dictionary. Both
 * methods log a failure and rethrow it, so callers always see the exception.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace NebulaCommunication.Auth
{
    public class AppConfigAuthTokenSettingsStore : IAuthTokenSettingsStore
    {
        private static readonly ILog logger = LogManager.GetLogger("NebCommSettingsStore");
        public void Save(Dictionary<string, string> settings)
        {
            try
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                foreach (var item in settings)
                {
                    // An existing entry is removed before Add, so the saved entry holds exactly
                    // the supplied value.
                    if (config.AppSettings.Settings[item.Key] != null)
                    {
                        config.AppSettings.Settings.Remove(item.Key);
                    }
                    config.AppSettings.Settings.Add(item.Key, item.Value);
                }
                // Written once after the loop, so the file is updated only if every key was
                // applied without error.
                config.Save();
            }
            catch (Exception ex)
            {
                logger.Error("Error saving settings to default nebula communications store", ex);
                throw;
            }
        }

        public Dictionary<string, string> Load()
        {
            Dictionary<string, string> result = null;
            try
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = config.AppSettings.Settings;

                // An empty appSettings section yields an empty dictionary. Because failures
                // rethrow, result is never returned as null.
                result = config.AppSettings.Settings.AllKeys
                    .ToDictionary(key => key, key => settings[key].Value);
            }
            catch (Exception ex)
            {
                logger.Error("Error loading settings from default nebula communications store", ex);
                throw;
            }

            return result;
        }
    }
}

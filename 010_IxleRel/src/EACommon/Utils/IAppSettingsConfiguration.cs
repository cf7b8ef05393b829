using System.Linq;

namespace EACommon.Utils
{
    /// <summary>
    /// Reads and writes application settings; Set and Get work on single keys by name.
    /// </summary>
    public interface IAppSettingsConfiguration
    {
        AppSettingsConfiguration Instance { get; }

        void Set(string key, string value);

        string Get(string key);

        /// <summary>
        /// Downloads the current configuration settings and saves them to a .reg file.  This excludes anything in the registry and system hives (which are protected)
        /// </summary>
        /// <param name="regFileName">Name of the .reg file to export settings to.</param>
        void SaveDecryptedRegistrySettings(string regFileName);

        /// <summary>
        /// Scrubs the config file of all settings, optionally removing those specified in SettingsToKeep
        /// </summary>
        /// <param name="settingsToKeep">A list of settings to keep when cleaning the config</param>
        /// <param name="removeSettings">If true, all settings are removed except those in SettingsToKeep</param>
        /// <returns>True if the file is cleaned correctly</returns>
        bool CleanConfig(string[] settingsToKeep, bool removeSettings = false ,bool persist = false);

        /// <summary>
        /// Returns all Sirius data from the config file
        /// </summary>
        /// <returns>A SiriusData object containing the sirius settings from the config file</returns>
        SiriusData GetSiriusConfigData();

        void ImportAppConfigSettings();
    }
}

/*
 * Exposes a System.Configuration.Configuration through IConfiguration, forwarding appSettings
 * access, the file path and saving to the wrapped object.
 */
using System.Configuration;

namespace EACommon.Utils
{
    /// <summary>
    /// Wrapper for ConfigurationManager.Configuration
    /// </summary>
    public class ConfigurationWrap : IConfiguration
    {
        private readonly System.Configuration.Configuration _configuration;

        public ConfigurationWrap(System.Configuration.Configuration configuration)
        {
            _configuration = configuration;
        }

        public AppSettingsSection AppSettings
        {
            // Returns the live section: edits to its Settings reach the file only when Save or
            // SaveAs is called.
            get { return _configuration.AppSettings; }
        }

        public string FilePath
        {
            get { return _configuration.FilePath; }
        }

        public void Save()
        {
            _configuration.Save();
        }

        public void SaveAs(string filename)
        {
            _configuration.SaveAs(filename);
        }
    }
}

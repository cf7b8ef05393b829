/*
 * Forwards calls to the static ConfigurationManager through IConfigurationManager: an opened exe
 * configuration is returned inside a ConfigurationWrap, and section refreshes pass straight
 * through.
 */
using System.Configuration;

namespace EACommon.Utils
{
    public class ConfigurationManagerWrap : IConfigurationManager
    {
        public IConfiguration OpenExeConfiguration(System.Configuration.ConfigurationUserLevel userLevel)
        {
            return new ConfigurationWrap(ConfigurationManager.OpenExeConfiguration(userLevel));
        }

        public void RefreshSection(string sectionName)
        {
            ConfigurationManager.RefreshSection(sectionName);
        }
    }
}

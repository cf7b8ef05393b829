/*
 * Passes calls through to the static ConfigurationManager and wraps each opened configuration in
 * ConfigurationWrap, so callers depend only on IConfiguration.
 */
using System.Configuration;

namespace EACommon.Utils
{
    public class ConfigurationManagerWrap : IConfigurationManager
    {
        public IConfiguration OpenExeConfiguration(ConfigurationUserLevel userLevel)
        {
            return new ConfigurationWrap(ConfigurationManager.OpenExeConfiguration(userLevel));
        }

        public void RefreshSection(string sectionName)
        {
            ConfigurationManager.RefreshSection(sectionName);
        }
    }
}

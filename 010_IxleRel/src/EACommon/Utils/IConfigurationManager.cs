/*
 * Interface for opening the executable's configuration and reloading one named section of it.
 */
using System.Configuration;

namespace EACommon.Utils
{
    public interface IConfigurationManager
    {
        IConfiguration OpenExeConfiguration(ConfigurationUserLevel userLevel);
        void RefreshSection(string sectionName);
    }
}

/*
 * Interfaces mirroring the System.Configuration objects for opening an executable's configuration,
 * reading its appSettings, saving it and refreshing a section.
 */
using System.Configuration;

namespace EACommon.Utils
{
    public interface IConfiguration
    {
        AppSettingsSection AppSettings { get; }
        string FilePath { get; }
        void Save();
        void SaveAs(string filename);
    }

    public interface IConfigurationManager
    {
        IConfiguration OpenExeConfiguration(ConfigurationUserLevel userLevel);

        void RefreshSection(string sectionName);
    }
}

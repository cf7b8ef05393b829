using System.Configuration;
using System.Diagnostics.CodeAnalysis;

namespace EACommon.Utils
{
    /// <summary>
    /// The suppression is for the member name Save, which clashes with a keyword in some languages
    /// but keeps the name used by the framework configuration type.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Save", Justification = "It's what the ExeConfiguration method is called")]
    public interface IConfiguration
    {
        /// <summary>
        /// Gets the AppSettingsSection on which others relay.
        /// </summary>
        AppSettingsSection AppSettings { get; }

        /// <summary>
        /// Gets the path for the configuration file.
        /// </summary>
        string FilePath { get; }

        /// <summary>
        /// Saves the associated <see cref="T:System.Configuration.ConfigurationSection"/> object to the configuration file, if it has been modified. A <see cref="T:System.Configuration.ConfigurationSection"/> can be modified either directly, via its associated <see cref="P:System.Configuration.AppSettingsSection.Current"/> and/or <see cref="P:System.Configuration.ConnectionStringsSection.ConnectionStrings"/> objects, or indirectly through calls to the <see cref="Overload:System.Configuration.ConfigurationSection.SetElement"/> collection change methods for collection settings.
        /// </summary>
        void Save();

        /// <summary>
        /// Saves the <see cref="T:System.Configuration.ConfigurationSection" /> object to the specified configuration file.
        /// </summary>
        /// <param name="filename">The path for the file that contains the configuration information to save.</param>
        void SaveAs(string filename);
    }
}

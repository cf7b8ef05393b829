using System.Collections.Generic;

namespace BribeTro
{
    /// <summary>
    /// Codes that represent an important event in the plugins life
    /// </summary>
    public interface IPluginAlerts
    {
        /// <summary>
        /// Codes for the plugin's current alerts.
        /// </summary>
        IEnumerable<string> AlertCodes { get; }
    }
}

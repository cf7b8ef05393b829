using System.Collections.Generic;
using System.Linq;

namespace NebulaCommunication.Auth
{
    /// <summary>
    /// Storage used for tokens; Save receives the full set of keys, including ones not about
    /// tokens.
    /// </summary>
    public interface IAuthTokenSettingsStore
    {
        /// <summary>
        /// Stores the key value pairs of the provided Dictionary
        /// </summary>
        void Save(Dictionary<string, string> settings);

        /// <summary>
        /// Loads all settings from the store and returns it as a Dictionary
        /// </summary>
        Dictionary<string, string> Load();
    }
}

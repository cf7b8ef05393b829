using System;
using System.Collections.Generic;

namespace BribeTro
{
    /// <summary>
    /// Plugins that have update parts (SDKs, etc) should implement this
    /// in an non-obvious way (let the engine know expicity, so this interface is not
    /// so prevalent on things that don't need it).
    /// </summary>
    public interface IEAPluginUpdateParts
    {
        /// <summary>
        /// Of the form: {"sdk.protection", [1.0.0, 0.0.2]}, Where tuple is the target semver, and the installed semver is present on the client
        /// </summary>
        Dictionary<string, Tuple<Version, Version>> AvailableUpdateParts { get; }
        /// <summary>
        /// Command to call, format should be "command.update.sdk.protection"
        /// </summary>
        string UpdatePartCommandString { get; }
    }
}

using System.Collections.Generic;

namespace BribeTro
{
    /// <summary>
    /// Some plugins want to provide "extra" details back to the host or UI in a
    /// HAVE-KEY, WANT-VALUE kind of model
    /// </summary>
    public interface IPluginInformation
    {
        /// <summary>
        /// Extra key-value details reported to the host or UI.
        /// </summary>
        IDictionary<string, string> PluginInformation { get; }
    }
}

using System;
using System.Threading.Tasks;

namespace EAEngine.Collectors
{
    /// <summary>
    /// Basic interface to return a diag result to the caller.
    /// </summary>
    internal interface IDiagnosticsCollector
    {
        /// <summary>
        /// statusCallback receives progress messages while the diagnostics run.
        /// </summary>
        Task<string> Collect(string destinationFolder, string fileName, string userTempFolder, string diagType, Action<string> statusCallback);
    }
}

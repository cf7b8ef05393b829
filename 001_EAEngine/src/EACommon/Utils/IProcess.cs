using System.Diagnostics;

namespace EACommon.Utils
{
    /// <summary>
    /// Interface for a simple wrapper over System.Diagnostics.Process
    /// used to inject dependencies for testability.
    /// </summary>
    public interface IProcess
    {
        /// <summary>
        /// Instance method, so tests can supply a fake current process.
        /// </summary>
        IProcess GetCurrentProcess();
        ProcessModule MainModule { get;}
    }
}

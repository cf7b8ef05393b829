/*
 * Interface yielding the current process, itself as an IProcess, and its main module.
 */
using System.Diagnostics;

namespace EACommon.Utils
{
    public interface IProcess
    {
        IProcess GetCurrentProcess();
        ProcessModule MainModule { get; }
    }
}

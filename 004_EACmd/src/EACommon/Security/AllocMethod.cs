/*
 * Names two ways to allocate unmanaged memory: the global heap and COM task memory.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography.X509Certificates;

namespace EACommon.Security
{
    internal enum AllocMethod
    {
        HGlobal,
        CoTaskMem
    };
}

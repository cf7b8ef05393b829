/*
 * Windows process information class numbers; each value must equal the native class it is passed
 * as.
 */
using System.Security;

namespace EAEngine.Monitor
{
    public enum ProcessInfoClass : uint
    {
        ProcessBasicInformation = 0,
        ProcessProtectionInformation = 61,
    }
}

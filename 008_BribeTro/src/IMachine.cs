/*
 * Abstracts host machine queries and actions: a restart with a delay and a message, and reads of
 * the name, network interfaces, OS, computer system and processor architecture.
 */
using Microsoft.Win32;

namespace BribeTro
{
    public interface IMachine
    {
        uint Restart(int delaySeconds, string message);
        string GetName();
        NetInfo GetNameAndNics();
        void GetOSEdition(ref OSInfo osInfo);
        OSInfo GetOSInfo();
        ComputerSystemInfo GetComputerSystemInfo();
		string GetProcessorArchitecture();
    }
}

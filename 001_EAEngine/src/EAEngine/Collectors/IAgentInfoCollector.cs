using EAEngine.Info;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace EAEngine.Collectors
{
    /// <summary>
    /// Basic interface to collect the agent info on 
    /// the system.
    /// </summary>
    internal interface IAgentInfoCollector
    {
        /// <summary>
        /// Caller name and line are filled in by the compiler to record who asked for the
        /// collection.
        /// </summary>
        Task<AgentInfo> Collect([CallerMemberName] string caller = "UNKNOWN", [CallerLineNumber] int lineNumber = -1);
    }
}

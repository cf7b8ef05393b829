/*
 * Sends agent info on a timer: SetAgentInfo supplies the data, Start takes a delay and a period,
 * and Stop ends the sending. The compiler fills in the caller's name and line for tracing.
 */
using System;
using System.Runtime.CompilerServices;
using EAEngine.Info;

namespace EAEngine.InfoSenders
{
    interface IAgentInfoSender : IDisposable
    {
        void SetAgentInfo(AgentInfo agentInfo, bool force, [CallerMemberName] string caller = "UNKNOWN", [CallerLineNumber] int lineNumber = -1);
        void Start(int delay, int period, [CallerMemberName] string caller = "UNKNOWN", [CallerLineNumber] int lineNumber = -1);
        void Stop([CallerMemberName] string caller = "UNKNOWN", [CallerLineNumber] int lineNumber = -1);
        InfoSenderStatus CurrentStatus { get; }
        int DelayAgentInfo { get; set; }
    }
}

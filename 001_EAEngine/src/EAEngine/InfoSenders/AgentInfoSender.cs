/*
 * Posts agent info as JSON to the management API and keeps the last JSON sent in settings,
 * skipping repeats unless forced. A timer set up by Start calls the engine's collector after a
 * delay and then on each period; Stop and Dispose tear the timer down. CurrentStatus tracks the
 * phase the sender is in.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using EAEngine.Info;
using log4net;
using Newtonsoft.Json;

namespace EAEngine.InfoSenders
{
    /// <summary>
    /// Sends the agent info to the management server when it changed (or when forced), and
    /// collects it again on a timer.
    /// </summary>
    internal class AgentInfoSender : IAgentInfoSender
    {
        internal const string AgentInfoApiUrl = "/api/v1/machine/agent_info";
        private static readonly ILog log = LogManager.GetLogger("AgentInfoSender");
        private readonly IEAEngineInternal engine;
        private readonly object sync = new object();
        private Timer timer;

        public AgentInfoSender(IEAEngineInternal engine)
        {
            this.engine = engine;
            CurrentStatus = InfoSenderStatus.Initializing;
        }

        public InfoSenderStatus CurrentStatus { get; private set; }

        /// <summary>
        /// Milliseconds the first collection waits after Start.
        /// </summary>
        public int DelayAgentInfo { get; set; }

        public void SetAgentInfo(AgentInfo agentInfo, bool force, [CallerMemberName] string caller = "UNKNOWN", [CallerLineNumber] int lineNumber = -1)
        {
            if (agentInfo == null)
            {
                return;
            }
            lock (sync)
            {
                var json = JsonConvert.SerializeObject(agentInfo);
                // JSON identical to the saved copy is only logged, not sent; force skips this
                // check.
                if (!force && json == engine.Settings.GetAgentInfoJson())
                {
                    log.Debug($"Agent info unchanged ({caller}:{lineNumber})");
                    return;
                }
                var previous = CurrentStatus;
                // Sending is shown only while the post is started and the JSON saved; afterwards
                // the earlier status comes back.
                CurrentStatus = InfoSenderStatus.Sending;
                engine.PostToNebulaAsync(AgentInfoApiUrl, json);
                // Saved as the last sent JSON, which the next call compares against.
                engine.Settings.SaveAgentInfo(json);
                CurrentStatus = previous;
                log.Info($"Agent info sent ({caller}:{lineNumber})");
            }
        }

        public void Start(int delay, int period, [CallerMemberName] string caller = "UNKNOWN", [CallerLineNumber] int lineNumber = -1)
        {
            CurrentStatus = InfoSenderStatus.Starting;
            DelayAgentInfo = delay;
            // Any earlier timer is disposed first, so calling Start again leaves one timer.
            timer?.Dispose();
            // Fires on a thread-pool thread after DelayAgentInfo ms and then every period ms; a
            // period of Timeout.Infinite gives a single run.
            timer = new Timer(_ => Collect(), null, DelayAgentInfo, period);
            CurrentStatus = InfoSenderStatus.Running;
        }

        private void Collect()
        {
            try
            {
                // Caught here because an exception escaping a timer callback would end the
                // process; the failure shows as Error status until a later Start or Stop.
                engine.CollectAndSendAgentInfo();
            }
            catch (Exception ex)
            {
                CurrentStatus = InfoSenderStatus.Error;
                log.Warn("Agent info could not be collected", ex);
            }
        }

        public void Stop([CallerMemberName] string caller = "UNKNOWN", [CallerLineNumber] int lineNumber = -1)
        {
            CurrentStatus = InfoSenderStatus.Stopping;
            // A callback that is already running may still finish after this.
            timer?.Dispose();
            timer = null;
            CurrentStatus = InfoSenderStatus.Stopped;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}

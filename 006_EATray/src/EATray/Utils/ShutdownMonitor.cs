using EATray.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace EATray.Utils
{
    /// <summary>
    /// Waits for the engine's kill switch for this session and user (the named event its
    /// KillSwitchItem sets) and then calls the shutdown action once.
    /// </summary>
    public class ShutdownMonitor
    {
        private static readonly ILogger log = AppLog.LoggerFactory.CreateLogger<ShutdownMonitor>();
        private static readonly TimeSpan OpenRetryInterval = TimeSpan.FromSeconds(10);
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public static ShutdownMonitor Instance { get; } = new ShutdownMonitor();

        public static void StartMonitor(Action onShutdown)
        {
            Task.Run(() => Instance.Monitor(onShutdown));
        }

        public void Cancel()
        {
            _cancellation.Cancel();
        }

        private void Monitor(Action onShutdown)
        {
            var name = $"Global\\EventDraberiaMBCoudEAEAUserAgentTriggerKillSwitch{Process.GetCurrentProcess().SessionId}{WindowsIdentity.GetCurrent().User.Value}";
            var cancelled = _cancellation.Token.WaitHandle;
            try
            {
                while (!_cancellation.IsCancellationRequested)
                {
                    // The engine creates the event when it starts watching this tray; until then
                    // the tray looks for it again.
                    if (!EventWaitHandle.TryOpenExisting(name, out var trigger))
                    {
                        cancelled.WaitOne(OpenRetryInterval);
                        continue;
                    }

                    using (trigger)
                    {
                        if (WaitHandle.WaitAny(new[] { trigger, cancelled }) == 0)
                        {
                            AppLog.Info(log, $"Kill switch {name} signaled");
                            onShutdown();
                        }

                        return;
                    }
                }
            }
            catch (Exception e)
            {
                AppLog.Error(log, "ShutdownMonitor failed", e);
            }
        }
    }
}

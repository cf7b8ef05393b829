/*
 * Keeps one pipe connection to the engine alive and forwards everything it hears. RunAsync loops
 * on a single EnginePipeClient until the shared cancellation source fires. On each connect it
 * starts reading, sends the subscription list and raises Connected. When the read ends it raises
 * Disconnected. Between attempts it waits on RetryStrategy's current delay. Send goes through the
 * same client, and Cancel stops both the loop and the client.
 */
using BribeTro;
using BribeTro.Payloads;
using EACommon.Pipes;
using EATray.Logging;
using EATray.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EATray
{
    /// <summary>
    /// The tray's link to the engine: connects over the engine's pipes, subscribes to the events
    /// the tray shows, hands on every Envelope line the engine sends, and reconnects on the Fibonacci
    /// delays of RetryStrategy while the tray runs.
    /// </summary>
    public class TrayPipeConnector
    {
        private static readonly ILogger log = AppLog.LoggerFactory.CreateLogger<TrayPipeConnector>();

        /// <summary>
        /// The engine events the tray handles (TrayViewModel's payload handlers).
        /// </summary>
        internal static readonly List<string> Subscriptions = new List<string>
        {
            "event.toaster.scan_status_update",
            "event.options.update_endpoint_interface",
            "event.scanner.state_changed",
            "event.scan.progress_update",
            "event.logging.level_update",
            "event.service_control.status_changed",
            "event.toaster.reboot_postpone_triggered",
            "event.registration.status_update",
            "event.toaster.realtime_protection",
            "event.command.cancelled",
            "event.command.results",
        };

        private readonly EnginePipeClient _client = new EnginePipeClient();
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        private TrayPipeConnector()
        {
            // This handler is attached once, to the one client, so it keeps forwarding lines
            // across reconnects. Each line is passed on with the connector as sender.
            _client.MessageReceived += line => EngineMessageReceived?.Invoke(this, line);
        }

        public static TrayPipeConnector Instance { get; } = new TrayPipeConnector();

        public event EventHandler<string> EngineMessageReceived;

        public event Action Connected;

        public event Action Disconnected;

        public static void StartConnector()
        {
            // This is fire-and-forget. Each call starts another RunAsync loop that shares the same
            // client and cancellation source.
            Task.Run(() => Instance.RunAsync());
        }

        public bool Send(CommandContext command)
        {
            // The client's result is logged and returned unchanged; CommandIssuer passes it on to
            // its callers.
            var sent = _client.Send(command);
            AppLog.Debug(log, $"Send {command?.Command}: {sent}");
            return sent;
        }

        public void Cancel()
        {
            // Cancelling first makes the delay in RunAsync throw and the loop condition fail. The
            // source is never replaced, so after Cancel any later RunAsync exits at once.
            _cancellation.Cancel();
            _client.Dispose();
        }

        private async Task RunAsync()
        {
            var token = _cancellation.Token;
            // This starts the first connect attempt from the shortest delay.
            RetryStrategy.ResetStrategy();
            while (!token.IsCancellationRequested)
            {
                if (_client.Connect())
                {
                    AppLog.Info(log, "Connected to the engine");
                    // After a successful connect the delay resets, so a later failure backs off
                    // from the start again.
                    RetryStrategy.ResetStrategy();
                    // The read task is taken before the subscription is sent, so reading is
                    // already under way when the engine starts sending events.
                    var reading = _client.ReadMessages(token);
                    _client.Send(new SubscriptionPayload { Subscriptions = Subscriptions });
                    Connected?.Invoke();
                    // This returns only when the read ends, from a dropped pipe or the token, and
                    // only then is Disconnected raised.
                    await reading.ConfigureAwait(false);
                    AppLog.Info(log, "Disconnected from the engine");
                    Disconnected?.Invoke();
                }
                else
                {
                    // Only a failed connect advances the delay. After a drop, the next attempt
                    // waits the reset delay.
                    RetryStrategy.NextStrategy();
                }

                try
                {
                    // Both paths wait here. Cancellation throws TaskCanceledException, which ends
                    // the loop without a further connect.
                    await Task.Delay(RetryStrategy.CurrentRetryDelay, token).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }
    }
}

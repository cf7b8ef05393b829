/*
 * Sends each incoming command down one path. Exclusion notices and engine commands are handled at
 * once, on the thread pool for engine commands. Engine tasks run only when no plugin subscribed.
 * Plugin commands are written to the CommandContextStore and queued per plugin, or into the shared
 * sequence queue. Each queue has a worker woken through a SemaphoreSlim; it runs commands in
 * order, waits at the head while the target plugin is not loaded, and removes a command from the
 * store only after it ran. SetEngineSubscriptions fills the engine maps that FireCommand reads,
 * and Startup reloads stored queues before it starts the polling loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BribeTro;
using EAEngine.Commands;
using EAEngine.Exclusions;
using EAEngine.Http;
using EAEngine.Policies;
using log4net;
using NebulaCommunication.WebSocket;
using Newtonsoft.Json;

namespace EAEngine.Boomerang
{
    /// <summary>
    /// Routes commands to whoever handles them: the engine's own commands run here, the others go
    /// to the plugins that subscribed to them, one queue per plugin (sequenced commands share one
    /// queue), kept on disk until done. Commands from the management server arrive by polling
    /// its sync endpoint, which also carries the policy, schedule and exclusion etags.
    /// </summary>
    internal class BoomerangHandler : IBoomerangHandler
    {
        // The management server's sync: pending jobs, etags and the polling interval.
        internal const string SyncApiUrl = "/api/v1/machine/sync";
        /// <summary>
        /// Queue name shared by every sequenced command, whatever plugin handles it. Its worker
        /// finds the plugin per command from the subscriptions.
        /// </summary>
        private const string SequenceQueue = "Sequence";
        /// <summary>
        /// Used until the server sends an interval, and kept whenever a sync returns none.
        /// </summary>
        private const int DefaultPollingIntervalSeconds = 60;
        private const int IdStoreSize = 500;
        private static readonly ILog log = LogManager.GetLogger("Boomerang");

        private readonly EAEngine engine;
        private readonly IEAWebClientFactory webClientFactory;
        private readonly CancellationToken cancelToken;
        private readonly CommandContextStore store;
        private readonly IdStore handledJobs;
        /// <summary>
        /// Plugin name to subscription. Names and commands compare case-insensitively.
        /// </summary>
        private readonly ConcurrentDictionary<string, Subscription> subscriptions = new ConcurrentDictionary<string, Subscription>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Plain Dictionary: every read and write of the map goes through lock (queues). The queues
        /// inside are concurrent, so a worker can dequeue while Enqueue adds.
        /// </summary>
        private readonly Dictionary<string, ConcurrentQueue<CommandContext>> queues = new Dictionary<string, ConcurrentQueue<CommandContext>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One semaphore per queue name. Its presence marks a queue whose worker has been started,
        /// and each Release wakes that worker for one pass.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> queueSignals = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Read by FireCommand without a lock. If SetEngineSubscriptions has not run, these
        /// commands fall through to the plugin lookup and, with no subscriber, are reported as
        /// failures.
        /// </summary>
        private readonly Dictionary<string, Func<CommandContext, ICommand>> engineCommands = new Dictionary<string, Func<CommandContext, ICommand>>(StringComparer.OrdinalIgnoreCase);
        // Engine work that has no command class; a plugin that handles the same command wins.
        private readonly Dictionary<string, Action<CommandContext>> engineTasks = new Dictionary<string, Action<CommandContext>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set by Startup. IsRunning is false before that and after the loop ends on cancellation.
        /// </summary>
        private Task syncLoop;

        private class Subscription
        {
            /// <summary>
            /// Commands this plugin handles, compared case-insensitively. FireCommand and the
            /// sequence worker match incoming commands against it.
            /// </summary>
            public HashSet<string> Commands;
            public bool SyncResponse;
        }

        public BoomerangHandler(EAEngine engine, IEAWebClientFactory webClientFactory, CancellationToken cancelToken)
        {
            this.engine = engine;
            this.webClientFactory = webClientFactory;
            this.cancelToken = cancelToken;
            store = new CommandContextStore(engine);
            handledJobs = new IdStore(Path.Combine(engine.DataFolder, "handledJobs.dat"), IdStoreSize, new Utils.SystemIOWraps());
        }

        public event EventHandler<SocketConnectionStateChangedEvent> OnConnectionStateChanged;

        public bool IsProxySet { get; set; }

        public Uri Endpoint { get; private set; }

        public bool IsRunning => syncLoop != null && !syncLoop.IsCompleted;

        public string SyncJson { get; private set; }

        /// <summary>
        /// The commands the engine carries out itself.
        /// </summary>
        public void SetEngineSubscriptions()
        {
            engineCommands["command.engine.versions"] = cc => new VersionsCommand(engine, cc);
            // Factories, not instances: each firing builds a new command object around its own
            // context.
            engineCommands[VerifyAccountTokenCommand.Command] = cc => new VerifyAccountTokenCommand(engine, cc, cancelToken);
            engineCommands[VerifyUninstallPasswordCommand.Command] = cc => new VerifyUninstallPasswordCommand(engine, cc);
            engineCommands[CheckPortAvailabilityCommand.Command] = cc => new CheckPortAvailabilityCommand(engine, cc);
            engineCommands[GetEndpointConfigurationCommand.Command] = cc => new GetEndpointConfigurationCommand(engine, cc, engine.ConfigurationFileSettings);
            engineCommands[ChangeAccountTokenCommand.Command] = cc => new ChangeAccountTokenCommand(engine, cc);
            engineCommands[ResetNebulaMachineIdCommand.Command] = cc => new ResetNebulaMachineIdCommand(engine, cc);
            engineCommands["command.service.diag"] = cc => new DiagCommand(engine, webClientFactory, new SystemWrapper.IO.FileWrap(), cc, cancelToken);
            engineCommands["command.check.health"] = cc => new HealthCheckCommand(engine, cc, cancelToken);
            engineCommands["command.machineids.get"] = cc => new GetMachineIdsCommand(engine, cc, cancelToken);
            engineCommands["command.settings.updateappsettings"] = cc => new UpdateAppSettingsCommand(engine, cc, cancelToken);
            engineCommands["command.schedule.userjob"] = cc => new ScheduleUserJobCommand(engine, webClientFactory, cc, cancelToken);
            engineCommands["command.test.connections"] = cc => new TestConnections(engine, webClientFactory, cc, cancelToken);
            engineCommands["command.logging.level.set"] = cc => new SetLoggingLevelCommand(engine, cc);
            engineCommands["command.settings.update"] = cc => new UpdateSettingsCommand(engine, cc, cancelToken);
            engineCommands[FirewallStopCommand.Command] = cc => new FirewallStopCommand(engine, cc);
            // A sync now, besides the timer's (EACmd -syncnow); a failed sync is the command's failure.
            engineTasks["event.machine.sync"] = cc => Sync().GetAwaiter().GetResult();
            engineTasks["command.machine.plugin.updateparts"] = cc => engine.UpdatePluginParts(cc);
            engineTasks["command.agent.info.refresh"] = cc =>
            {
                engine.UpdateAgentInfo(true, cc.Command);
                engine.NebulaEvent("event.command.success", cc);
            };
            engineTasks[UpdateNowCommand.MachineUpdateCommand] = cc => new UpdateNowCommand(engine, cc, cancelToken).Execute();
            engineTasks[UpdateNowCommand.ProtectionUpdateCommand] = cc => new UpdateNowCommand(engine, cc, cancelToken).Execute();
        }

        public void Subscribe(string plugInName, IEnumerable<string> cmds, bool syncResponse)
        {
            // A null list subscribes to nothing. A second Subscribe under the same name replaces
            // the earlier set.
            var commands = new HashSet<string>(cmds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            subscriptions[plugInName] = new Subscription { Commands = commands, SyncResponse = syncResponse };
            log.Info($"{plugInName} handles {string.Join(", ", commands)}");
            // Releasing the plugin's queue lets commands that were waiting for this plugin resume.
            StartQueue(plugInName);
        }

        public void Unsubscribe(string name)
        {
            subscriptions.TryRemove(name, out _);
        }

        public void UnsubscribeAll()
        {
            subscriptions.Clear();
        }

        /// <summary>
        /// A server job is carried out once, however often the server hands it out.
        /// </summary>
        public void FireCommand(CommandContext context)
        {
            if (context == null || string.IsNullOrEmpty(context.Command))
            {
                return;
            }
            // Commands without a UuId, such as local ones, skip the duplicate check and can run
            // any number of times.
            if (!string.IsNullOrEmpty(context.UuId))
            {
                if (handledJobs.Contains(context.UuId))
                {
                    log.Debug($"Job {context.UuId} was already handled");
                    return;
                }
                // The id is recorded before the command runs, so a later copy of the job is
                // dropped even if this run fails.
                handledJobs.Add(context.UuId);
            }

            // The server's notice that the machine's exclusions changed.
            if (context.Command == ExclusionsProcessor.CommandString)
            {
                // Missing Data is read as "{}", which passes a null etag. No outcome event is sent
                // for this command.
                engine.ProcessExclusionsEtag(JsonConvert.DeserializeObject<ExclusionsRefreshData>(context.Data ?? "{}")?.ExclusionEtag);
                return;
            }

            if (engineCommands.TryGetValue(context.Command, out var create))
            {
                // Runs on the thread pool, so FireCommand returns before the command finishes.
                Task.Run(() => RunEngineCommand(cc => create(cc).Execute(), context), cancelToken);
                return;
            }

            // All subscribers to the command. A non-sequenced command is queued once for each of
            // them.
            var handlers = subscriptions.Where(s => s.Value.Commands.Contains(context.Command)).Select(s => s.Key).ToList();
            if (!handlers.Any() && engineTasks.TryGetValue(context.Command, out var task))
            {
                Task.Run(() => RunEngineCommand(cc => { task(cc); return CommandCompletion.Success(); }, context), cancelToken);
                return;
            }
            if (!handlers.Any())
            {
                log.Warn($"No plugin handles {context.Command}");
                // A fresh context carries the ids and the unknown-command code and message, so the
                // caller's context is left unchanged.
                engine.NebulaEvent("event.command.failure", new CommandContext
                {
                    UuId = context.UuId,
                    ScheduleId = context.ScheduleId,
                    Command = context.Command,
                    UserJobId = context.UserJobId,
                    ErrorCode = CommandCompletion.UnKnown().ErrorCode,
                    ErrorMessage = CommandCompletion.UnKnown().Mesage
                });
                return;
            }
            foreach (var plugin in handlers)
            {
                // Enqueue stores the context before queuing it, so the command survives a restart
                // until a worker has run it.
                Enqueue(context.IsSequenced ? SequenceQueue : plugin, context);
            }
        }

        /// <summary>
        /// The command's outcome event, to the server and the pipe clients waiting on it; a
        /// failure carries the completion's code and message unless the command set its own.
        /// </summary>
        private void SendOutcome(CommandContext context, CommandCompletion completion)
        {
            // A null completion counts as success.
            if (completion == null || completion.ErrorCode == 0)
            {
                engine.NebulaEvent("event.command.success", context);
                return;
            }
            // For example, if the context already holds error code 5 and the completion says 3,
            // the event reports 5.
            if (context.ErrorCode == 0)
            {
                context.ErrorCode = completion.ErrorCode;
            }
            if (string.IsNullOrEmpty(context.ErrorMessage))
            {
                context.ErrorMessage = completion.Mesage;
            }
            engine.NebulaEvent("event.command.failure", context);
        }

        private void RunEngineCommand(Func<CommandContext, CommandCompletion> execute, CommandContext context)
        {
            try
            {
                var completion = execute(context);
                // Null completions log as empty code and message.
                log.Info($"{context.Command} finished with {completion?.ErrorCode}: {completion?.Mesage}");
                // SetLoggingLevelCommand sends its own outcome.
                if (context.Command != SetLoggingLevelCommand.CommandString)
                {
                    SendOutcome(context, completion);
                }
            }
            catch (Exception ex)
            {
                log.Error($"{context.Command} failed", ex);
                SendOutcome(context, CommandCompletion.Errors(ex.Message));
            }
            finally
            {
                // Runs after success, failure or an exception, so the engine is told of every
                // finished command.
                engine.CommandCompleted(context.Command, context.ScheduleId);
            }
        }

        private void Enqueue(string queueName, CommandContext context)
        {
            // Written to the store before it is added in memory, so a restart's LoadQueues can
            // restore it.
            store.Store(queueName, context);
            lock (queues)
            {
                if (!queues.TryGetValue(queueName, out var queue))
                {
                    queues[queueName] = queue = new ConcurrentQueue<CommandContext>();
                }
                queue.Enqueue(context);
            }
            StartQueue(queueName);
        }

        /// <summary>
        /// One worker per queue hands its commands to the plugins one after the other.
        /// </summary>
        private void StartQueue(string queueName)
        {
            var started = false;
            // The factory runs only for a name that has no semaphore yet. That first call starts
            // the worker. Later calls only add a release.
            var signal = queueSignals.GetOrAdd(queueName, name =>
            {
                started = true;
                return new SemaphoreSlim(0);
            });
            if (started)
            {
                Task.Run(() => RunQueue(queueName, signal), cancelToken);
            }
            // Every call adds one count. The worker empties the queue on each wake, so extra
            // counts end in passes that find nothing.
            signal.Release();
        }

        private async Task RunQueue(string queueName, SemaphoreSlim signal)
        {
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    // Cancellation while waiting ends the worker. Stored commands stay on disk.
                    await signal.WaitAsync(cancelToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                ConcurrentQueue<CommandContext> queue;
                lock (queues)
                {
                    queues.TryGetValue(queueName, out queue);
                }
                // TryPeek leaves the command in place until a plugin is found, so order is kept
                // while it waits.
                while (queue != null && queue.TryPeek(out var context) && !cancelToken.IsCancellationRequested)
                {
                    // Sequenced commands go to the first subscribed plugin that is loaded. Every
                    // other queue is named after its plugin.
                    var plugins = queueName == SequenceQueue
                        ? subscriptions.Where(s => s.Value.Commands.Contains(context.Command)).Select(s => s.Key).ToList()
                        : new List<string> { queueName };
                    // Looks up by name first, then by the general lookup. With no PluginFactory
                    // this is null and the queue waits.
                    var plugin = plugins.Select(p => engine.PluginFactory?.GetPluginByName(p) ?? engine.PluginFactory?.GetPlugin(p)).FirstOrDefault(p => p != null);
                    if (plugin == null)
                    {
                        // The plugin is not loaded (yet): its commands wait for it.
                        break;
                    }
                    // Dequeued before the run, but removed from the store only afterwards. A run
                    // cut short by a crash stays stored and is reloaded by Startup.
                    queue.TryDequeue(out _);
                    RunPluginCommand(plugin, context);
                    store.Remove(queueName, context);
                }
            }
        }

        private void RunPluginCommand(IEAPlugin plugin, CommandContext context)
        {
            try
            {
                log.Info($"{plugin.Name} runs {context.Command}");
                context.IsExecuting = true;
                // The plugin receives the context along with its JSON serialization.
                var completion = plugin.Command(context, JsonConvert.SerializeObject(context));
                context.IsExecuting = false;
                context.IsComplete = true;
                if (completion != null && completion.ErrorCode != 0)
                {
                    log.Warn($"{plugin.Name} could not run {context.Command}: {completion.Mesage}");
                }
                // Failed completions and exceptions are reported the same way, through
                // SendOutcome.
                SendOutcome(context, completion);
            }
            catch (Exception ex)
            {
                log.Error($"{plugin.Name} failed on {context.Command}", ex);
                SendOutcome(context, CommandCompletion.Errors(ex.Message));
            }
            finally
            {
                engine.CommandCompleted(context.Command, context.ScheduleId);
            }
        }

        /// <summary>
        /// Calls the named plugin (or, with onlyNamedPlugin false, every loaded plugin) if it
        /// implements T; false when no plugin was reached.
        /// </summary>
        public bool NotifyPluginsOf<T>(Action<T> action, string pluginName, bool onlyNamedPlugin) where T : class
        {
            // Named mode may give an array holding null. OfType<T> below skips null and any plugin
            // that does not implement T.
            var plugins = onlyNamedPlugin
                ? new[] { engine.PluginFactory?.GetPluginByName(pluginName) ?? engine.PluginFactory?.GetPlugin(pluginName) }
                : engine.PluginFactory?.GetPlugins().Select(p => p.Value.Plugin).ToArray() ?? new IEAPlugin[0];
            var notified = false;
            foreach (var plugin in plugins.OfType<T>())
            {
                try
                {
                    action(plugin);
                    notified = true;
                }
                catch (Exception ex)
                {
                    // One plugin throwing is logged and does not stop the rest. The result is true
                    // if at least one call returned normally.
                    log.Info($"Could not notify {pluginName}", ex);
                }
            }
            return notified;
        }

        public IEnumerable<IScheduleablePlugin> GetScheduleablePlugins()
        {
            // Empty when no PluginFactory is set.
            return engine.PluginFactory?.GetPlugins().Select(p => p.Value.Plugin).OfType<IScheduleablePlugin>().ToList()
                   ?? new List<IScheduleablePlugin>();
        }

        public void NebulaEvent(string eventName, CommandContext context)
        {
            context = context ?? new CommandContext();
            // The body has the event name, a UTC timestamp in round-trip ("o") format, and the
            // whole context serialized under command_context.
            var body = JsonConvert.SerializeObject(new
            {
                event_name = eventName,
                timestamp = DateTime.UtcNow.ToString("o"),
                command_context = context
            });
            engine.PostToNebulaAsync(EAEngine.EventsApiUrl, body);
        }

        public void NebulaPolicyRefreshEvent(string eventName, int errorCode, string errorMessage, string etag, PolicyType policyType)
        {
            // The etag and the enum name of the policy type travel as a JSON string in Data.
            NebulaEvent(eventName, new CommandContext
            {
                Command = eventName,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage,
                Data = JsonConvert.SerializeObject(new { etag, policy_type = policyType.ToString() })
            });
        }

        /// <summary>
        /// Reloads the commands left on disk and starts polling the management server.
        /// </summary>
        public Task<bool> Startup()
        {
            // Held so that no Enqueue adds to the map while the stored queues are loaded into it.
            lock (queues)
            {
                var sequence = new ConcurrentQueue<CommandContext>();
                store.LoadQueues(queues, sequence);
                // Stored sequenced commands come back in their own queue, which is added only when
                // it is not empty.
                if (!sequence.IsEmpty)
                {
                    queues[SequenceQueue] = sequence;
                }
            }
            // Starts a worker for every restored queue, so stored commands run again once their
            // plugins are loaded.
            foreach (var name in queues.Keys.ToList())
            {
                StartQueue(name);
            }
            // SyncApiUrl is resolved against the server address: an absolute path replaces any
            // path in that base URI.
            Endpoint = new Uri(new Uri(engine.GetNebulaUri()), SyncApiUrl);
            syncLoop = Task.Run(SyncLoop, cancelToken);
            return Task.FromResult(true);
        }

        public async Task Shutdown()
        {
            // The sync loop stops only on the cancellation token, so this await returns after that
            // token has been cancelled.
            UnsubscribeAll();
            if (syncLoop != null)
            {
                try
                {
                    await syncLoop;
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        private async Task SyncLoop()
        {
            var interval = DefaultPollingIntervalSeconds;
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    // A null result keeps the previous interval.
                    interval = await Sync() ?? interval;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // A failed sync is only logged. The loop waits the interval and tries again.
                    log.Info("Sync with the management server failed", ex);
                }
                // At least one second between polls. ContinueWith swallows the cancellation of the
                // delay, so the loop test ends the loop instead of an exception.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(interval, 1)), cancelToken).ContinueWith(t => { });
            }
        }

        /// <summary>
        /// One sync: the server's jobs become commands, changed etags refresh policy and schedules.
        /// Returns the polling interval the server asks for.
        /// </summary>
        private async Task<int?> Sync()
        {
            // Until the engine is ready nothing is fetched, and the interval is kept.
            if (!engine.ReadyToProcessCommands)
            {
                return null;
            }
            var json = await webClientFactory.GetAuthenticatedClient().Get(SyncApiUrl, cancelToken);
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            // The raw response is kept for others to read, even if a later step fails.
            SyncJson = json;
            var sync = JsonConvert.DeserializeObject<MachineSyncResponseV2>(json);
            if (!string.IsNullOrEmpty(sync.LicenseKey))
            {
                engine.SetLicenseKey(sync.LicenseKey);
            }
            // An uninstall order stops this sync before policy, schedules and jobs are handled.
            if (sync.Uninstall == true)
            {
                engine.MarkedForUninstall();
                return null;
            }
            await engine.SetNebulaDetails(sync.PolicyId, sync.PolicyETag, sync.AccountId, sync.GroupId);
            if (sync.ScheduleEtags != null)
            {
                await engine.ProcessScheduleEtags(sync.ScheduleEtags);
            }
            // The same response is read a second time as ExclusionsRefreshData to get its
            // exclusion etag.
            var exclusions = JsonConvert.DeserializeObject<ExclusionsRefreshData>(json);
            if (!string.IsNullOrEmpty(exclusions?.ExclusionEtag))
            {
                engine.ProcessExclusionsEtag(exclusions.ExclusionEtag);
            }
            foreach (var job in sync.Jobs ?? new NebulaCommunication.Contract.NebulaJob[0])
            {
                // Jobs go through the engine with their server id as UuId, so FireCommand drops
                // one it has handled before.
                engine.FireBoomerangCommand(new CommandContext
                {
                    UuId = job.Id,
                    Command = job.Command,
                    Data = job.Data,
                    Timestamp = DateTime.UtcNow.ToString("o")
                });
            }
            // A forced interval wins. Otherwise a positive polling interval is used, else null.
            // For example, force null and polling 300 gives 300, while polling 0 gives null and
            // the loop keeps its current interval.
            return sync.ForceSyncInterval ?? (sync.PollingIntervalSeconds > 0 ? sync.PollingIntervalSeconds : (int?)null);
        }
    }
}

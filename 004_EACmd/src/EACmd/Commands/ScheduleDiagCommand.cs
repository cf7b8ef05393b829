/*
 * Schedules a diagnostics run on a recurrence rule. The diag command is wrapped in a job and sent
 * to the service as a schedule request, and the reply is awaited for up to 30 seconds. Schedule,
 * the message callback and the disconnect handler share one cancellation token and one result
 * object. Whichever handler cancels first sets the result and releases Schedule's wait.
 */
using EACmd.DataContract;
using EACmd.Pipes;
using log4net;
using System;
using System.Threading;
using BribeTro;
using Newtonsoft.Json;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public class ScheduleDiagCommand : IScheduleAJob
    {
        #region Logger

        private static readonly ILog _log = LogManager.GetLogger("ScheduleDiagCommand");

        #endregion

        #region Private Fields
        /// <summary>
        /// A cancellation source cannot be reset, so after one Schedule call its wait handle stays
        /// set. A later call on the same instance would not wait.
        /// </summary>
        private readonly CancellationTokenSource _cancelTokenSource;
        private readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private readonly DiagSettings _diagSettings;
        private readonly EnvelopeParser _envelopeParser;
        private readonly IProvidePipeCommunication _pipeService;
        private readonly string _rrule;
        /// <summary>
        /// This object is mutated in place by SetResult and returned by reference to the caller.
        /// </summary>
        private CommandRunResult _result;

        #endregion

        #region Public Fields

        public string Command => "command.schedule.userjob";

        #endregion

        #region Constructor
        public ScheduleDiagCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser, DiagSettings diagSettings, string rrule)
        {
            _pipeService = pipeService;
            // The constructor subscribes to disconnects only when a pipe service is given.
            if (_pipeService != null)
            {
                _pipeService.Disconnected += PipeServiceDisconnectedHandler;
            }
            _rrule = rrule;
            _diagSettings = diagSettings;
            _envelopeParser = envelopeParser;
            _cancelTokenSource = new CancellationTokenSource();
            _result = new CommandRunResult { ExitCode = ExitCode.Success, Message = "Schedule diag command completed successfully." };
        }

        /// <summary>
        /// A disconnect releases the wait at once with EngineNotReadyToProcess, instead of letting
        /// it run to Timeout.
        /// </summary>
        private void PipeServiceDisconnectedHandler()
        {
            SetResult(ExitCode.EngineNotReadyToProcess);
            _cancelTokenSource.Cancel();
        }

        #endregion
        #region Private Methods

        private void SetResult(ExitCode exitCode, string message = null)
        {
            _result.ExitCode = exitCode;
            // A null or empty message falls back to the exit code's friendly string.
            _result.Message = string.IsNullOrEmpty(message) ? exitCode.ToFriendlyString() : message;
        }

        /// <summary>
        /// Skips empty messages and writes to the console only when consoleLevel allows it. Any
        /// exception from logging or writing is swallowed.
        /// </summary>
        private static void ConsoleLog(Action<string, Exception> logAction, string message, Exception exception = null, ConsoleLevel consoleLevel = ConsoleLevel.Default)
        {
            if (string.IsNullOrEmpty(message)) { return; }
            try
            {
                if (logAction != null)
                {
                    logAction(message, exception);
                }
                if (consoleLevel.ShouldAllowToConsole())
                {
                    Console.WriteLine(message, exception);
                }
            }
            catch { }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Asks the service to run the diagnostics command on the recurrence rule; the service
        /// answers with the id of the scheduled job.
        /// </summary>
        public CommandRunResult Schedule()
        {
            // Connects only if not already connected. A failed connect returns before any
            // listening or sending.
            if (!_pipeService.IsConnected && !_pipeService.Connect())
            {
                SetResult(ExitCode.EngineNotReadyToProcess);
                return _result;
            }

            // This inner context is the command the service will run on each occurrence. It
            // carries its own fresh job id.
            var diagContext = new CommandContext
            {
                Command = CommandsDictionary.DiagCommand,
                UserJobId = Guid.NewGuid().ToString(),
                Data = JsonConvert.SerializeObject(_diagSettings)
            };
            // The job holds the inner context as a JSON string, so the inner context is JSON
            // nested inside the outer JSON. The job also gets its own id.
            var job = new ScheduleUserJob { CommandContext = JsonConvert.SerializeObject(diagContext), Id = Guid.NewGuid().ToString(), RRule = _rrule };
            // A third GUID identifies this request, and OnMessageReceived filters replies by it.
            // It must be set before listening starts.
            _userJobId = Guid.NewGuid().ToString();

            // The returned task is not awaited. Listening starts before Send so that a reply that
            // comes right after sending has a handler.
            _pipeService.WaitForMessages(OnMessageReceived, _cancelTokenSource.Token);
            if (!_pipeService.Send(new CommandContext { Command = Command, UserJobId = _userJobId, Data = JsonConvert.SerializeObject(job) }))
            {
                SetResult(ExitCode.EngineNotReadyToProcess);
                return _result;
            }

            // WaitOne returns false only if 30 seconds pass without a cancel. Otherwise _result
            // holds whatever the cancelling handler set.
            if (!_cancelTokenSource.Token.WaitHandle.WaitOne(Timeout))
                SetResult(ExitCode.Timeout);
            return _result;
        }

        #endregion

        private string _userJobId;

        private void OnMessageReceived(string message)
        {
            var context = _envelopeParser.GetResultsFor(message, _userJobId);
            // Messages that yield no context for this request id are ignored, and the wait
            // continues.
            if (context == null)
                return;

            if (context.ResultType.ToExtendedResultType() == ExtendedResultTypes.ScheduleUserJobResult)
            {
                // A reply of {"id":"42"} produces "Schedule diag command completed successfully.
                // Job id: 42".
                var id = JsonConvert.DeserializeAnonymousType(context.Json, new { id = "" }).id;
                SetResult(ExitCode.Success, "Schedule diag command completed successfully. Job id: " + id);
                // ConsoleLevel.None logs the message without writing it to the console.
                ConsoleLog(_log.Info, _result.Message, null, ConsoleLevel.None);
                _cancelTokenSource.Cancel();
            }
            else if (context.IsFailureMessage())
            {
                // The service's error message is used. If it is empty, SetResult falls back to the
                // exit code's friendly text.
                SetResult(ExitCode.CommandFailure, context.CommandContext.ErrorMessage);
                _cancelTokenSource.Cancel();
            }
            else if (context.IsSuccessMessage())
            {
                // A plain success ends the wait with the constructor's message, which has no job
                // id. Any other message is ignored.
                _cancelTokenSource.Cancel();
            }
        }
    }
}

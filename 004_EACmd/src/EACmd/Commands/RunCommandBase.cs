/*
 * Implements the request and reply cycle shared by the pipe commands. A subclass sets CommandText
 * and a default Result, builds a context in Run and passes it to SendAndWait. SendAndWait
 * connects, starts listening, sends and blocks until PipeCancelTokenSource is cancelled or Timeout
 * passes. Replies reach OnMessageReceived, are filtered to the current job id and go to the
 * subclass's HandleCommandResponse. That method updates Result through SetResult and cancels the
 * token when the command is done; a pipe disconnect does the same with EngineNotReadyToProcess.
 * Result is shared between the waiting caller and the reply callback, so access to it goes through
 * _resultLock.
 */
using System;
using System.Threading;
using log4net;
using BribeTro;
using EACmd.Commands.Interface;
using Newtonsoft.Json;
using EACmd.Pipes;
using EACmd.DataContract;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public abstract class RunCommandBase : IRunACommand
    {
        private const int DefaultTimeoutSeconds = 30;

        protected readonly IParseEnvelopes _envelopeParser;
        /// <summary>
        /// One per instance and never reset. Once it is cancelled, any later wait on this instance
        /// ends at once, so each instance serves a single Run.
        /// </summary>
        protected readonly CancellationTokenSource PipeCancelTokenSource;
        protected readonly IProvidePipeCommunication PipeService;
        protected readonly TimeSpan Timeout;
        /// <summary>
        /// Set by GenerateNewUserJobId and used to pick out this command's replies; it holds the id
        /// of the most recently built context.
        /// </summary>
        protected string _currentUserJobId;

        /// <summary>
        /// A struct held in a field, so SetResult changes it in place and returning it hands out a
        /// copy.
        /// </summary>
        protected CommandRunResult Result;
        protected ILog Logger;
        private readonly object _resultLock = new object();

        public abstract string CommandText { get; }

        public abstract bool IsSecuredCommand { get; }

        protected RunCommandBase(IProvidePipeCommunication pipeService, IParseEnvelopes envelopeParser, int timeoutInSeconds = DefaultTimeoutSeconds)
        {
           Logger = LogManager.GetLogger(this.GetType().Name);
            PipeService = pipeService ?? throw new ArgumentNullException(nameof(pipeService));
            // A missing pipe service throws, while a missing parser is replaced by a new
            // EnvelopeParser.
            _envelopeParser = envelopeParser ?? new EnvelopeParser();

            PipeCancelTokenSource = new CancellationTokenSource();
            Timeout = TimeSpan.FromSeconds(timeoutInSeconds);
            Result = new CommandRunResult();

            // A disconnect sets EngineNotReadyToProcess and cancels the wait, so SendAndWait
            // returns instead of waiting out Timeout.
            PipeService.Disconnected += PipeServiceDisconnectedHandler;
        }

        private void PipeServiceDisconnectedHandler()
        {
            SetResult(ExitCode.EngineNotReadyToProcess);
            PipeCancelTokenSource.Cancel();
        }

        protected string GenerateNewUserJobId()
        {
            _currentUserJobId = Guid.NewGuid().ToString();
            return _currentUserJobId;
        }

        protected void SetResult(ExitCode exitCode, string message = null)
        {
            lock (_resultLock)
            {
                Result.ExitCode = exitCode;
                // An empty or null message falls back to the exit code's friendly text, so every
                // result set here has a message.
                Result.Message = string.IsNullOrEmpty(message) ? exitCode.ToFriendlyString(): message;
            }
        }

        /// <summary>
        /// Empty messages are dropped. Otherwise the message is logged, and written to standard
        /// output only when the level allows, with any exception written to standard error.
        /// Failures while logging or writing are swallowed so that reporting cannot throw out of a
        /// command.
        /// </summary>
        protected static void ConsoleLog(Action<string, Exception> logAction, string message,Exception exception = null, ConsoleLevel consoleLevel = ConsoleLevel.Default)
        {
            if(string.IsNullOrEmpty(message))
                return;

            try
            {
                logAction?.Invoke(message, exception);

                if (consoleLevel.ShouldAllowToConsole())
                {
                    Console.WriteLine(message);

                    if(exception != null)
                        Console.Error.WriteLine($"An exception has occurred {exception}");
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Sends the command and waits until a reply ends the wait, the pipe drops or Timeout
        /// passes. Every client subscribed to a command gets its replies, so only those carrying
        /// this job's id are handled.
        /// </summary>
        protected CommandRunResult SendAndWait(CommandContext context)
        {
            // Connect is tried only when not already connected. A failure returns at once with
            // EngineNotReadyToProcess, and nothing is sent.
            if (!PipeService.IsConnected && !PipeService.Connect())
            {
                SetResult(ExitCode.EngineNotReadyToProcess);
                return Result;
            }

            // Listening starts before the send so that a reply coming back at once already has a
            // handler.
            PipeService.WaitForMessages(OnMessageReceived, PipeCancelTokenSource.Token);
            if (!PipeService.Send(context))
            {
                SetResult(ExitCode.EngineNotReadyToProcess);
                return Result;
            }

            // Cancellation signals the wait handle, so WaitOne returns true when a handler or the
            // disconnect handler ended the wait and false when Timeout ran out. Example: with the
            // 30-second default and no final reply, this logs the warning after 30 seconds and
            // sets Timeout.
            if (!PipeCancelTokenSource.Token.WaitHandle.WaitOne(Timeout))
            {
                ConsoleLog(Logger.Warn, $"No answer from the service to {CommandsDictionary.ToDisplayString(CommandText)} within {Timeout.TotalSeconds} seconds.", null, ConsoleLevel.None);
                SetResult(ExitCode.Timeout);
            }

            // Read under the lock because a reply may still be setting Result when the wait ends.
            lock (_resultLock)
            {
                return Result;
            }
        }

        /// <summary>
        /// A context for this command with a new job id and the given data.
        /// </summary>
        protected CommandContext NewContext(string data = null, string userSid = null)
        {
            return new CommandContext
            {
                Command = CommandText,
                UserJobId = GenerateNewUserJobId(),
                InitiatingUserSID = userSid,
                Data = data
            };
        }

        /// <summary>
        /// Runs for each message from the pipe. GetResultsFor returns null for messages that are
        /// not for the current job, and those are skipped. Any exception is logged and swallowed,
        /// and the wait goes on.
        /// </summary>
        private void OnMessageReceived(string message)
        {
            try
            {
                var context = _envelopeParser.GetResultsFor(message, _currentUserJobId);
                if (context == null)
                    return;

                HandleCommandResponse(context);
            }
            catch (Exception e)
            {
                Logger.Error("Could not handle the service's answer", e);
            }
        }

        /// <summary>
        /// The outcome events every command gets: failure sets CommandFailure with the service's
        /// message, success keeps the result so far; both end the wait.
        /// </summary>
        protected void HandleOutcome(CommandContextWithResults context, bool suppressReceived = false)
        {
            if (context.IsFailureMessage())
            {
                SetResult(ExitCode.CommandFailure, context.CommandContext.ErrorMessage);
                PipeCancelTokenSource.Cancel();
            }
            else if (context.IsSuccessMessage())
            {
                PipeCancelTokenSource.Cancel();
            }
            else if (!suppressReceived && context.IsReceivedMessage())
            {
                // A received event only acknowledges the command; it is logged and the wait
                // continues.
                ConsoleLog(Logger.Info, CommandsDictionary.ToDisplayString(CommandText) + " command received by the service.");
            }
        }

        /// <summary>
        /// True when the reply carries the given result type. A command's final result is its
        /// answer and ends the wait, whether or not an outcome event follows.
        /// </summary>
        protected static bool IsResult(CommandContextWithResults context, ExtendedResultTypes resultType)
        {
            // Compares after casting the reply's ResultType to ExtendedResultTypes by its numeric
            // value.
            return context.ResultType.ToExtendedResultType() == resultType;
        }

        public abstract CommandRunResult Run();
        protected abstract void HandleCommandResponse(CommandContextWithResults context);
    }

    /// <summary>
    /// Base for commands whose only answer is a success or failure event, sent with the user's SID.
    /// </summary>
    public abstract class RunCommandWithResponse : RunCommandBase
    {
        protected readonly string _userSid;

        /// <summary>
        /// Carries no data; subclasses override this to add some.
        /// </summary>
        protected virtual CommandContext GetContext()
        {
            return new CommandContext
            {
                Command = CommandText,
                InitiatingUserSID = _userSid,
                UserJobId = GenerateNewUserJobId()
            };
        }

        protected abstract string CommandDescription { get; }

        public RunCommandWithResponse(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser,
            string userSid, int timeout)
            : base(pipeService, envelopeParser, timeout)
        {
            _userSid = userSid;
            // CommandDescription is read here, before the subclass constructor body runs, so an
            // override must not depend on fields that the subclass sets.
            Result = new CommandRunResult
            {
                ExitCode = ExitCode.Success,
                Message = CommandDescription + " completed successfully."
            };
        }

        public override CommandRunResult Run()
        {
            return SendAndWait(GetContext());
        }

        /// <summary>
        /// Unlike HandleOutcome, this ignores received events and any other reply. ErrorMessage is
        /// read with a null check, and a null message becomes the friendly text.
        /// </summary>
        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            if (context.IsFailureMessage())
            {
                SetResult(ExitCode.CommandFailure, context.CommandContext?.ErrorMessage);
                PipeCancelTokenSource.Cancel();
            }
            else if (context.IsSuccessMessage())
            {
                PipeCancelTokenSource.Cancel();
            }
        }
    }
}

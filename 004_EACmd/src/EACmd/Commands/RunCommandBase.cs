using System;
using System.Threading;
using log4net;
using BribeTro;
using EACmd.Commands.Interface;
using Newtonsoft.Json;
using EACmd.Pipes;

namespace EACmd.Commands
{
    /// <summary>
    /// Shared plumbing: pipe, envelope parser, timeout, cancellation and a result guarded by a
    /// lock.
    /// </summary>
    public abstract class RunCommandBase : IRunACommand
    {
        private const int DefaultTimeoutSeconds = 30;

        protected readonly IParseEnvelopes _envelopeParser;
        protected readonly CancellationTokenSource PipeCancelTokenSource;
        protected readonly IProvidePipeCommunication PipeService;
        protected readonly TimeSpan Timeout;
        protected string _currentUserJobId;

        protected CommandRunResult Result;
        protected ILog Logger;
        private readonly object _resultLock = new object();

        public abstract string CommandText { get; }

        public abstract bool IsSecuredCommand { get; }

        protected RunCommandBase(IProvidePipeCommunication pipeService, IParseEnvelopes envelopeParser, int timeoutInSeconds = DefaultTimeoutSeconds)
        {
           Logger = LogManager.GetLogger(this.GetType().Name);
            // A null pipe throws here; a null parser gets a default one instead.
            PipeService = pipeService ?? throw new ArgumentNullException(nameof(pipeService));
            _envelopeParser = envelopeParser ?? new EnvelopeParser();

            PipeCancelTokenSource = new CancellationTokenSource();
            Timeout = TimeSpan.FromSeconds(timeoutInSeconds);
            Result = new CommandRunResult();

            // Subscribed once per instance and never removed, so the handler lives as long as the
            // pipe.
            PipeService.Disconnected += PipeServiceDisconnectedHandler;
        }

        /// <summary>
        /// Losing the pipe ends the wait and reports that the engine is not ready.
        /// </summary>
        private void PipeServiceDisconnectedHandler()
        {
            SetResult(ExitCode.EngineNotReadyToProcess);
            PipeCancelTokenSource.Cancel();
        }

        /// <summary>
        /// Stores the id so that later responses can be matched to this job.
        /// </summary>
        protected string GenerateNewUserJobId()
        {
            _currentUserJobId = Guid.NewGuid().ToString();
            return _currentUserJobId;
        }

        /// <summary>
        /// Locked because pipe events may arrive on other threads. An empty message falls back to
        /// the exit code's friendly text.
        /// </summary>
        protected void SetResult(ExitCode exitCode, string message = null)
        {
            lock (_resultLock)
            {
                Result.ExitCode = exitCode;
                Result.Message = string.IsNullOrEmpty(message) ? exitCode.ToFriendlyString(): message;
            }
        }

        /// <summary>
        /// Logging failures are swallowed so they never change the command outcome.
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

        public abstract CommandRunResult Run();
        protected abstract void HandleCommandResponse(CommandContextWithResults context);
    }

    public abstract class RunCommandWithResponse : RunCommandBase
    {
        protected readonly string _userSid;

        /// <summary>
        /// Each call makes a new job id and replaces the stored one.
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
            // CommandDescription is virtual and read during construction; overrides return
            // constants, so this works.
            Result = new CommandRunResult
            {
                ExitCode = ExitCode.Success,
                Message = CommandDescription + " completed successfully."
            };
        }

        /// <summary>
        /// Failure or success ends the wait; any other message keeps it waiting.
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

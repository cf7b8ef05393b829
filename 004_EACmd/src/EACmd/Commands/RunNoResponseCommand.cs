/*
 * Runs commands that stop the service, so no reply is expected over the pipe. Run checks that the
 * caller is an administrator, connects if needed and sends the context. It then asks the service
 * manager to wait for the stop, turning each step's failure into an exit code. Unlike
 * RunCommandBase, it keeps no shared result and no cancellation: Finish builds each outcome fresh.
 */
using log4net;
using BribeTro;
using EACmd.Commands.Interface;
using Newtonsoft.Json;
using EACmd.Pipes;
using System;
using System.Security.Principal;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public abstract class RunNoResponseCommand : IRunACommand
    {
        private readonly WindowsIdentity _identity;
        private readonly IProvidePipeCommunication _pipeService;
        private readonly IManageServices _scm;

        public abstract string CommandText { get; }

        public abstract bool IsSecuredCommand { get; }

        protected abstract int TimeOut { get; }

        protected abstract string CommandDescription { get; }

        protected abstract string WaitingForText { get; }

        protected abstract ILog Logger { get; }

        protected RunNoResponseCommand(IProvidePipeCommunication pipeService, IManageServices scm,
            WindowsIdentity identity)
        {
            _pipeService = pipeService;
            _scm = scm;
            // Without an identity, the current process's identity is used for both the rights
            // check and the context's user.
            _identity = identity ?? WindowsIdentity.GetCurrent();
        }

        private bool ValidateUserRights()
        {
            var principal = new WindowsPrincipal(_identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private CommandContext CreateCommandContext()
        {
            // A new job id per context; the SID is null when the identity has no user (on Unix it
            // comes from the uid).
            return new CommandContext
            {
                Command = CommandText,
                UserJobId = Guid.NewGuid().ToString(),
                InitiatingUserSID = Program.GetUserSid(_identity),
                User = _identity.Name
            };
        }

        /// <summary>
        /// Unlike RunCommandBase.ConsoleLog, failures here are logged through the given logger, and
        /// no exception is passed to the log action.
        /// </summary>
        private static void ConsoleLog(ILog logger, Action<string, Exception> logAction,
            object message, ConsoleLevel consoleLevel = ConsoleLevel.Default)
        {
            if (string.IsNullOrEmpty(message?.ToString()))
                return;

            try
            {
                logAction?.Invoke(message.ToString(), null);
                if (consoleLevel.ShouldAllowToConsole())
                    Console.WriteLine(message);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Only an administrator may send it. The service does not answer: it stops, so the
        /// command has done its work when the service has stopped within TimeOut.
        /// </summary>
        public CommandRunResult Run()
        {
            if (!ValidateUserRights())
                return Finish(ExitCode.AccessDenied, CommandDescription + " requires administrator rights.");

            // Connect is attempted only when not already connected. A failed connect or a failed
            // send both give EngineNotReadyToProcess, and nothing is waited for.
            if ((!_pipeService.IsConnected && !_pipeService.Connect()) || !_pipeService.Send(CreateCommandContext()))
                return Finish(ExitCode.EngineNotReadyToProcess, null);

            ConsoleLog(Logger, Logger.Info, "Waiting for " + WaitingForText);
            // If the service manager reports that the service has not stopped within TimeOut, the
            // result is Timeout rather than a command failure.
            if (!_scm.WaitForServiceStop(TimeOut))
                return Finish(ExitCode.Timeout, null);

            return Finish(ExitCode.Success, CommandDescription + " completed successfully.");
        }

        private CommandRunResult Finish(ExitCode exitCode, string message)
        {
            // A null message becomes the exit code's friendly text.
            return new CommandRunResult { ExitCode = exitCode, Message = message ?? exitCode.ToFriendlyString() };
        }
    }
}

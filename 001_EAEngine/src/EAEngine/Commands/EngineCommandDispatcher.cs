using System;
using System.Threading;
using System.Threading.Tasks;
using BribeTro;
using EACommon.Utils;
using EAEngine.Boomerang;
using EAEngine.Http;
using log4net;
using SystemInterface.IO;

namespace EAEngine.Commands
{
    /// <summary>
    /// Creates the engine's own handler for a command by its text and runs it; a command it has
    /// no handler for (the plug-ins' commands) is left to the caller. Each handler posts its
    /// results itself; the dispatcher sends event.command.received before it runs and
    /// event.command.success or event.command.failure after, with a failure's code and message on
    /// the context unless the handler already put its own there.
    /// </summary>
    internal class EngineCommandDispatcher
    {
        public const string CommandReceived = "event.command.received";
        public const string CommandSuccess = "event.command.success";
        public const string CommandFailure = "event.command.failure";

        private static readonly ILog _log = LogManager.GetLogger("EngineCommandDispatcher");
        private readonly IEAEngineInternal _engine;
        private readonly IEAWebClientFactory _webClientFactory;
        private readonly IFile _fileWrap;
        private readonly CancellationToken _cancelToken;

        public EngineCommandDispatcher(IEAEngineInternal engine, IEAWebClientFactory webClientFactory, IFile fileWrap, CancellationToken cancelToken)
        {
            _engine = engine;
            _webClientFactory = webClientFactory;
            _fileWrap = fileWrap;
            _cancelToken = cancelToken;
        }

        /// <summary>
        /// The handler for the command's text, or null when the engine has none.
        /// </summary>
        public ICommand Create(CommandContext context)
        {
            switch (context.Command)
            {
                case VersionsCommand.Command: return new VersionsCommand(_engine, context);
                case "command.test.connections": return new TestConnections(_engine, _webClientFactory, context, _cancelToken);
                case "command.service.diag": return new DiagCommand(_engine, _webClientFactory, _fileWrap, context, _cancelToken);
                case "command.schedule.userjob": return new ScheduleUserJobCommand(_engine, _webClientFactory, context, _cancelToken);
                case "command.machineids.get": return new GetMachineIdsCommand(_engine, context, _cancelToken);
                case "command.check.health": return new HealthCheckCommand(_engine, context, _cancelToken);
                case VerifyAccountTokenCommand.Command: return new VerifyAccountTokenCommand(_engine, context, _cancelToken);
                case ChangeAccountTokenCommand.Command: return new ChangeAccountTokenCommand(_engine, context);
                case ResetNebulaMachineIdCommand.Command: return new ResetNebulaMachineIdCommand(_engine, context);
                case VerifyUninstallPasswordCommand.Command: return new VerifyUninstallPasswordCommand(_engine, context);
                case "command.settings.updateappsettings": return new UpdateAppSettingsCommand(_engine, context, _cancelToken);
                case CheckPortAvailabilityCommand.Command: return new CheckPortAvailabilityCommand(_engine, context);
                case GetEndpointConfigurationCommand.Command: return new GetEndpointConfigurationCommand(_engine, context, AppSettingsConfiguration.Instance);
                case SetLoggingLevelCommand.CommandString: return new SetLoggingLevelCommand(_engine, context);
                default: return null;
            }
        }

        /// <summary>
        /// Runs the command's handler off the caller's thread; false when the engine has none.
        /// </summary>
        public bool Dispatch(CommandContext context)
        {
            var command = context == null ? null : Create(context);
            if (command == null)
                return false;

            Task.Run(() => Run(command, context));
            return true;
        }

        private void Run(ICommand command, CommandContext context)
        {
            _engine.NebulaEvent(CommandReceived, context);

            CommandCompletion completion;
            try
            {
                completion = command.Execute();
            }
            catch (Exception e)
            {
                _log.Error($"Command {context.Command} failed", e);
                completion = CommandCompletion.Errors(e.Message);
            }

            // SetLoggingLevelCommand sends its own outcome.
            if (command is SetLoggingLevelCommand)
                return;

            if (completion == null || completion.ErrorCode == 0)
            {
                _engine.NebulaEvent(CommandSuccess, context);
                return;
            }

            if (context.ErrorCode == 0)
                context.ErrorCode = completion.ErrorCode;
            if (string.IsNullOrEmpty(context.ErrorMessage))
                context.ErrorMessage = completion.Mesage;
            _engine.NebulaEvent(CommandFailure, context);
        }
    }
}

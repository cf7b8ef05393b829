using System.Threading;
using BribeTro;
using EAEngine.SoftwareUpdates;
using log4net;

namespace EAEngine.Commands
{
    /// <summary>
    /// Checks the update server now and applies what it offers: the machine update
    /// (command.machine.update.now) through SoftwareUpdatesHelper, the protection update
    /// (command.protection.update.now) through UpdateNowHelper, whose passes repeat until the
    /// request has finished. A service or engine update hands the agent to the host, which stops
    /// this engine; the command then ends with it.
    /// </summary>
    public class UpdateNowCommand : IEAEngineCommand
    {
        public const string MachineUpdateCommand = "command.machine.update.now";
        public const string ProtectionUpdateCommand = "command.protection.update.now";

        // Between the passes of a protection update; a pass that handed an update to the host sees this
        // engine stopped well within it.
        private const int PassDelayMilliseconds = 5000;
        private static readonly ILog _log = LogManager.GetLogger("UpdateNowCommand");
        private readonly IEAEngineInternal _engine;
        private readonly CommandContext _command;
        private readonly CancellationToken _token;

        public string Description { get; } = "updating the agent now";

        internal UpdateNowCommand(IEAEngineInternal engine, CommandContext command, CancellationToken token)
        {
            _engine = engine;
            _command = command;
            _token = token;
        }

        public CommandCompletion Execute()
        {
            _engine.NebulaEvent("event.command.start", _command);
            if (_command.Command == ProtectionUpdateCommand)
            {
                var updateNow = new UpdateNowHelper(_engine);
                while (!updateNow.Processing())
                {
                    if (_token.WaitHandle.WaitOne(PassDelayMilliseconds))
                    {
                        _log.Info("The engine stops before the update request finished; it is resumed by the next request");
                        return CommandCompletion.Cancelled();
                    }
                }
                updateNow.Complete();
                _command.IsComplete = true;
            }
            else
            {
                var softwareUpdates = new SoftwareUpdatesHelper(_engine, _token);
                softwareUpdates.Processing(_command);
                if (_command.IsComplete)
                {
                    softwareUpdates.Complete(_command);
                }
            }

            if (_command.ErrorCode != 0)
            {
                _engine.NebulaEvent("event.command.failure", _command);
                return CommandCompletion.Errors(new[] { _command.ErrorMessage });
            }
            if (!_command.IsComplete)
            {
                return CommandCompletion.Cancelled();
            }
            _engine.NebulaEvent("event.command.success", _command);
            return CommandCompletion.Success();
        }
    }
}

/*
 * Answers the versions command by asking the engine for its version infos and posting them as
 * VersionData results, then reporting success.
 */
using log4net;
using BribeTro;
using Newtonsoft.Json;
using EAEngine.DataContract;

namespace EAEngine.Commands
{
    public class VersionsCommand : IEAEngineCommand
    {
        public const string Command = "command.engine.versions";
        
        private static readonly ILog _log = LogManager.GetLogger("VersionsCommand");

        public string Description { get; } = "collecting versions";

        private readonly IEAEngineInternal _engine;
        private readonly CommandContext _commandContext;

        internal VersionsCommand(IEAEngineInternal engine, CommandContext commandContext)
        {
            _engine = engine;
            _commandContext = commandContext;
        }

        public CommandCompletion Execute()
        {
            var versionInfos = _engine.GetVersionInfos();
            // The anonymous object serializes as {"versions":[...]}, so receivers read the list
            // under that key.
            var dataString = JsonConvert.SerializeObject(new { versions = versionInfos });
            _engine.PostResultsToNebulaAsync(_commandContext, ExtendedResultTypes.VersionData.ToResultType(), dataString);

			return CommandCompletion.Success();
        }
    }
}

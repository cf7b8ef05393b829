/*
 * Asks the service for component versions and waits up to 30 seconds. When the VersionData result
 * arrives, each component is logged at Info level and written to the console, and then the wait
 * ends. Result keeps its success message unless the outcome handling changes it.
 */
using EACmd.Pipes;
using EACmd.DataContract.Responses;
using System.Collections.Generic;
using BribeTro;
using EACmd.DataContract;
using Newtonsoft.Json;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public class RunVersionsCommand : RunCommandBase
    {
        #region Properties
        public override string CommandText => "command.engine.versions";

        public override bool IsSecuredCommand => false;

        #endregion

        #region Constructor
        public RunVersionsCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser) : base(pipeService, envelopeParser, 30)
        {
            Result = new CommandRunResult { ExitCode = ExitCode.Success, Message = "Gather versions completed successfully." };
        }
        #endregion

        public override CommandRunResult Run()
        {
            return SendAndWait(NewContext());
        }

        /// <summary>
        /// Prints one line per component, name and version.
        /// </summary>
        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            if (IsResult(context, ExtendedResultTypes.VersionData))
            {
                var data = JsonConvert.DeserializeObject<VersionsResult>(context.Json);
                // A null payload or a null Versions list prints nothing, but the wait still ends
                // with the success message.
                foreach (var version in data?.Versions ?? new List<VersionEntry>())
                    ConsoleLog(Logger.Info, $"{version.Name}: {version.Version}");
                PipeCancelTokenSource.Cancel();
                return;
            }
            HandleOutcome(context);
        }
    }
}

/*
 * Starts an asset scan in the service and waits up to 1800 seconds, which is 30 minutes, for it to
 * finish. The wait ends when the service sends the asset information or an outcome event. The
 * result stays the success message set here unless a failure, a disconnect or the timeout replaces
 * it.
 */
using EACmd.Pipes;
using BribeTro;
using EACmd.DataContract;
using Newtonsoft.Json;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    internal class RunAssetScanCommand : RunCommandBase
    {
        public override string CommandText => CommandsDictionary.AssetScanCommand;

        public override bool IsSecuredCommand => false;

        private const int AssetScanTimeout = 1800;

        public RunAssetScanCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser)
            : base(pipeService, envelopeParser, AssetScanTimeout)
        {
            Result = new CommandRunResult
            {
                ExitCode = ExitCode.Success,
                Message = "Run asset scan command completed successfully."
            };
        }

        public override CommandRunResult Run()
        {
            return SendAndWait(NewContext());
        }

        /// <summary>
        /// The asset information is the command's answer and ends the wait, like an outcome event.
        /// </summary>
        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            // Compared as the plain ResultType rather than through IsResult; the asset data itself
            // is not read.
            if (context.ResultType == ResultType.ASSET_INFORMATION)
                PipeCancelTokenSource.Cancel();
            else
                HandleOutcome(context);
        }
    }
}

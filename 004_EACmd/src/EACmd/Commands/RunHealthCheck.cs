/*
 * Asks the service for its health and keeps the parsed reply in HealthCheckResult for the caller,
 * as well as reporting the status in the result message. The timeout can be set per instance and
 * defaults to 30 seconds.
 */
using EACmd.DataContract;
using Newtonsoft.Json;
using EACmd.Pipes;
using BribeTro;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public class RunHealthCheck : RunCommandBase
    {
        private const int DefaultTimeoutSeconds = 30;

        public override string CommandText => CommandsDictionary.HealthCheckCommand;

        /// <summary>
        /// Null until a health check result arrives, and also null after a result whose JSON is
        /// null.
        /// </summary>
        public HealthCheckResult HealthCheckResult { get; private set; }

        public override bool IsSecuredCommand => false;

        public RunHealthCheck(IProvidePipeCommunication pipeService, IParseEnvelopes  envelopeParser, int timeoutSeconds = DefaultTimeoutSeconds) : base(pipeService, envelopeParser, timeoutSeconds)
        {
            Result = new CommandRunResult
            {
                ExitCode = ExitCode.Success,
                Message = "Health check completed successfully."
            };
        }

        public override CommandRunResult Run()
        {
            return SendAndWait(NewContext());
        }

        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            if (IsResult(context, ExtendedResultTypes.HealthCheckResult))
            {
                HealthCheckResult = JsonConvert.DeserializeObject<HealthCheckResult>(context.Json);
                // A null result leaves only the "Health check status: " prefix.
                SetResult(ExitCode.Success, "Health check status: " + HealthCheckResult?.Status);
                PipeCancelTokenSource.Cancel();
                return;
            }
            HandleOutcome(context);
        }
    }
}

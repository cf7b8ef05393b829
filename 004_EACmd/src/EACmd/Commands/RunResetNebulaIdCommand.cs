/*
 * Sends the reset command to the service over the pipe and waits for the answer. If the reset
 * succeeds, a second, injected command stops the service. Result starts as a success message. The
 * response handler changes it only when the service reports a failed reset. Cancelling the pipe
 * token ends the wait.
 */
using EACmd.Commands.Interface;
using EACmd.DataContract;
using EACmd.Pipes;
using log4net;
using BribeTro;
using Newtonsoft.Json;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public class RunResetNebulaIdCommand : RunCommandBase
    {
        #region Private Fields
        private readonly IManageServices _serviceControlManager;
        private readonly IRunACommand _serviceStopper;
        #endregion

        #region Properties

        public override string CommandText => "command.reset.nebula.id";

        public override bool IsSecuredCommand => true;

        #endregion

        #region Constructor

        /// <summary>
        /// Passing nulls lets the internal constructor build the default parser, stopper and
        /// service manager.
        /// </summary>
        public RunResetNebulaIdCommand(IProvidePipeCommunication pipeService) : this(pipeService, null, null, null) { }

        /// <summary>
        /// The third base argument is the timeout in seconds, as RunVerifyAccountTokenCommand shows
        /// by passing its timeoutSeconds there.
        /// </summary>
        internal RunResetNebulaIdCommand(IProvidePipeCommunication pipeService, IParseEnvelopes envelopeParser, IRunACommand serviceStopper, IManageServices serviceControlManager) : base(pipeService, envelopeParser, 30)
        {
            _serviceControlManager = serviceControlManager ?? new SCM(EACmdConstants.ServiceName, EACmdConstants.ProcessName, false);
            // This line must run after the line above, so that the stopper is built on the same
            // service manager this command holds.
            _serviceStopper = serviceStopper ?? new RunEaServiceCommand(PipeService, _serviceControlManager, Program.Identity);

            // Until the function returns something, the Result is always receipt of command
            Result = new CommandRunResult { ExitCode = ExitCode.Success, Message = "Reset nebula machine id command completed successfully" };
        }

        #endregion


        /// <summary>
        /// Once the service has reset the ids it is stopped, so it registers anew when started.
        /// </summary>
        public override CommandRunResult Run()
        {
            var result = SendAndWait(NewContext());
            // A failed reset returns at once, so the service is never stopped after a reset that
            // did not happen.
            if (result.ExitCode != ExitCode.Success)
                return result;

            var stopResult = _serviceStopper.Run();
            // A successful stop returns the reset's result, which keeps its message. A failed stop
            // replaces it with the stopper's own result.
            return stopResult.ExitCode == ExitCode.Success ? result : stopResult;
        }

        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            if (IsResult(context, ExtendedResultTypes.ResetNebulaMachineId))
            {
                var result = JsonConvert.DeserializeObject<ResetNebulaMachineIdResult>(context.Json);
                // Only a false Success flag changes Result. A successful reset keeps the
                // constructor's message.
                if (!result.Success)
                    SetResult(ExitCode.CommandFailure, result.Message);
                PipeCancelTokenSource.Cancel();
                return;
            }
            // Every message other than the reset result goes to the shared outcome handling.
            HandleOutcome(context);
        }
    }
}

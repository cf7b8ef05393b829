/*
 * Runs a software-update command. It marks an update as in progress in the engine's settings and
 * asks the engine for an update-check result. Depending on that result it waits, refreshes policy
 * or reports an error on the CommandContext. Processing sets the SoftwareUpdatesKey setting to
 * true and Complete removes it. Both delays wait on the cancellation token's wait handle, so
 * cancelling the token ends the wait early, and the OperationCanceledException that follows is
 * swallowed without setting an error.
 */
using log4net;
using BribeTro;
using System;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using EAEngine.Configuration;
using Timer = System.Timers.Timer;

namespace EAEngine.SoftwareUpdates
{
    public class SoftwareUpdatesHelper
    {
        private readonly IEAEngineInternal engine;
        private readonly IEASafeSettings settings;
        private readonly CancellationToken token;

        private static readonly ILog _log = LogManager.GetLogger("SoftwareUpdatesHelper");

        /// <summary>
        /// Milliseconds (30 s) the EngineSvcUpdate case waits before marking the command complete.
        /// </summary>
        public const int ServiceEngineUpdateDelay = 30000;
        /// <summary>
        /// Milliseconds (60 s) RefreshPolicy waits before asking the engine to refresh policy.
        /// </summary>
        public const int RefreshPolicyUpdateDelay = 60000;

        public const string SoftwareUpdatesKey = "SoftwareUpdatesKey";

        internal SoftwareUpdatesHelper(IEAEngineInternal engine, CancellationToken token)
        {
            this.engine = engine;
            this.settings = engine.Settings;
            this.token = token;
        }

        public void Processing(CommandContext context)
        {
            try
            {
                // Stored before any check, so the flag stays set even if a later step throws.
                settings.SaveBooleanSetting(SoftwareUpdatesKey, true);
                //see if we have any updates waiting, if so throw out the correct error line

                try
                {
                    // Failures of this first check are logged or ignored so that the result check
                    // below still runs.
                    engine.CheckSiriusForServiceMonitor(true);
                }
                catch(OperationCanceledException)
                {
                    // Task was intentially cancelled and this exception should be ignored
                }
                catch (Exception ex)
                {
                    _log.Error("An unexpected exception checking sirius for the service monitor", ex);
                }


                var checkSiriusResult = engine.CheckSiriusWithResult();

                // NoUpdates and any value not listed here simply complete the command.
                switch (checkSiriusResult)
                {
                    case CheckSiriusResult.NoUpdates:
                    default:
                        context.IsComplete = true;
                        break;

                    case CheckSiriusResult.EngineSvcUpdate:
                        // Returns after 30 s or as soon as the token is cancelled. The throw below
                        // turns a cancellation into an OperationCanceledException, which the outer
                        // handler swallows, leaving IsComplete unset.
                        token.WaitHandle.WaitOne(ServiceEngineUpdateDelay);

                        token.ThrowIfCancellationRequested();
                        context.IsComplete = true;
                        break;

                    case CheckSiriusResult.FailureRetryScheduleCheckSirius:
                        // Caught by the outer handler, which sets ErrorCode -1 and puts this
                        // message after its prefix text.
                        throw new ApplicationException("Sirius Check failed for Software Updates");

                    case CheckSiriusResult.RebootPending:
                        // While the engine still reports a pending reboot, the command is left
                        // incomplete and no error is set.
                        if (engine.IsRebootPending)
                        {
                            break;
                        }
                        RefreshPolicy();
                        context.IsComplete = true;
                        break;

                    // If the updates are finished we should refresh policy to be sure we should
                    // be running and hopefully update our results
                    case CheckSiriusResult.ScheduleRefreshPolicy:
                        RefreshPolicy();
                        context.IsComplete = true;
                        break;
                }
            }
            catch(OperationCanceledException)
            {
                // nothing is required
            }
            catch (Exception ex)
            {
                // Any other failure leaves IsComplete unset and reports the exception's message
                // after a fixed prefix.
                context.ErrorCode = -1;
                context.ErrorMessage = "Unable to update machine due to error: " + ex.Message;
            }
        }

        public void Complete(CommandContext context)
        {
            try
            {
                settings.RemoveSetting(SoftwareUpdatesKey);
            }
            catch (Exception ex)
            {
                context.ErrorCode = -1;
                context.ErrorMessage = "Unable to update machine due to error: " + ex.Message;
            }
            finally
            {
                // Runs even when removing the setting fails, so Complete always finishes the
                // command.
                context.IsComplete = true;
            }
        }

        private void RefreshPolicy()
        {
            // Blocks the calling thread. The cast requires the engine to also implement
            // IEAEngineSchedulableMethods, and Wait blocks until the refresh task ends.
            token.WaitHandle.WaitOne(RefreshPolicyUpdateDelay);
            token.ThrowIfCancellationRequested();
            ((IEAEngineSchedulableMethods)engine).RefreshPolicy().Wait();
        }
    }
}

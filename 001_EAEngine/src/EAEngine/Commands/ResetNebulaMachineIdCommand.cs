/*
 * Clears the stored NebulaMachineId and the four saved JWT settings. It then calls
 * RefreshAccountSettings and reads NebulaMachineId again, logging the old and new ids. A static
 * flag lets only one reset run at a time, so a second request meanwhile gets a busy completion.
 * Once the flag is set, the finally block always posts a ResetNebulaMachineId result with a
 * success flag and message, then clears the flag.
 */
using System;

using log4net;
using Newtonsoft.Json;

using BribeTro;
using EAEngine.Configuration;

namespace EAEngine.Commands
{
    public class ResetNebulaMachineIdCommand : IEAEngineCommand
    {
        private const ExtendedResultTypes ExtResultType = ExtendedResultTypes.ResetNebulaMachineId;
        /// <summary>
        /// Static, so it is shared by every instance. Only Execute sets and clears it.
        /// </summary>
        private static bool _resetOperationProcessing = false;
        private static readonly ILog _log = LogManager.GetLogger("ResetNebulaMachineIdCommand");
        public static bool ResetOperationProcessing => _resetOperationProcessing;
        public const string Command = "command.reset.nebula.id";
        private readonly CommandContext _command;
        private readonly IEAEngineInternal _engine;

        public string Description =>
            "Reset the Nebula issued machine id for this machine. This should be used in the instance where an image was created without having SysPrep Generalize run";

        internal ResetNebulaMachineIdCommand(IEAEngineInternal engine, CommandContext command)
        {
            _command = command;
            _engine = engine;
            
        }

        public CommandCompletion Execute()
        {
            // The busy reply returns before the try, so it posts no result and leaves the flag set
            // for the running reset.
            if (_resetOperationProcessing)
            {
                return new CommandCompletion
                {
                    ErrorCode = CommandCompletion.Busy().ErrorCode,
                    Mesage = "Another reset command is currently being processed."
                };
            }

            _resetOperationProcessing = true;

            string retMessage = null;
            bool isSuccess = false;

            _log.Info("Process command to reset nebula machine id");

            try
            {

                string nebulaMachineIdOld = _engine.NebulaMachineId;

                _log.Debug($"Current nebula machine id: {nebulaMachineIdOld}, reset in app settings");
                _engine.Settings.SaveNebulaMachineID(string.Empty);
                _log.Debug("Nebula machine id reset, reset Jwt");


                _engine.Settings.SaveSetting(nameof(EASettingsKeys.Jwt), string.Empty);
                _engine.Settings.SaveSetting(nameof(EASettingsKeys.JwtExpires), string.Empty);
                _engine.Settings.SaveSetting(nameof(EASettingsKeys.JwtRefresh), string.Empty);
                _engine.Settings.SaveSetting(nameof(EASettingsKeys.JwtRefreshExpires), string.Empty);

                _log.Debug("Settings reset, refresh account settings");

                bool updateMachine = _engine.RefreshAccountSettings();
                string nebulaMachineIdNew = _engine.NebulaMachineId;

                // A false refresh still returns the success error code. Only the posted success
                // flag and the message tell the two outcomes apart.
                if (updateMachine)
                {
                    isSuccess = true;
                    retMessage = "Request to refresh nebula machine id has completed successfully. Note, the machine may retain the previous id if it was the last machine using that id to do so";
                }
                else
                {
                    retMessage = "Request to refresh nebula machine id has completed successfully, however, there was an error during the refresh.";
                }
                _log.Info($"{retMessage}. Old id: {nebulaMachineIdOld}; new id: {nebulaMachineIdNew}");

                return new CommandCompletion
                {
                    ErrorCode = CommandCompletion.Success().ErrorCode,
                    Mesage = retMessage
                };
            }
            catch (Exception e)
            {
                _log.Error("An error occurred while resetting the nebula machine id", e);

                retMessage = "An error occurred while resetting the nebula machine id: " + e.Message + ".";
                return CommandCompletion.Errors(new[] { retMessage });
            }
            finally
            {
                // Runs on success, on a failed refresh and after an exception, posting whichever
                // retMessage was set last. After an exception, isSuccess is still false.
                _engine.PostResultsToNebulaAsync(_command, ExtResultType.ToResultType(),
                    JsonConvert.SerializeObject(new { success = isSuccess, message = retMessage }));
                _resetOperationProcessing = false;
            }
        }
    }
}

/*
 * Handles the command that switches the engine to a new account token and reports the outcome back
 * to Nebula. Execute reads the token and an optional group id from the command's JSON data and
 * captures the plain proxy password. It then clears the old configuration and stores the new token
 * and group id, writes the password back re-encrypted, clears account data and re-reads the token
 * to confirm the change. The engine's registration status is set to Unknown for the whole run and
 * is restored only if an exception occurs. Whatever the path, a success flag and message are
 * posted to Nebula at the end.
 */
using System;
using System.Linq;
using log4net;
using BribeTro;
using EACommon.Utils;
using Newtonsoft.Json;

namespace EAEngine.Commands
{
    internal class ChangeAccountTokenCommand : IEAEngineCommand
    {
        /// <summary>
        /// Result type used in the finally block when posting the outcome to Nebula.
        /// </summary>
        private const ExtendedResultTypes ExtResultType = ExtendedResultTypes.ChangeAccountTokenResult;

        internal const string ChangeFailedMessage =
            "Change account token command completed, however, the new account token does not match the one that is saved.";

        internal const string ChangeSuccessfulMessage = "Success";
        public const string NebulaRestartMessage = "Account token changed";
        public const string Command = "command.engine.changeaccounttoken";
        private static readonly ILog _log = LogManager.GetLogger("ChangeAccountTokenCommand");
        /// <summary>
        /// Used only to write the re-encrypted proxy password back to settings.
        /// </summary>
        private IAppSettingsConfiguration _appSettings;
        private readonly CommandContext _command;

        private readonly IEAEngineInternal _engine;

        /// <inheritdoc />
        public string Description => "Change the account token to the supplied value";

        /// <summary>
        /// Construct a change account token command that will execute on the provided instance of an engine.
        /// </summary>
        /// <param name="engine">An instance of the engine that this command will execute on</param>
        public ChangeAccountTokenCommand(IEAEngineInternal engine, CommandContext command)
            : this(engine, AppSettingsConfiguration.Instance, command)
        {
        }

        /// <summary>
        /// Construct a change account token command that will execute on the provided instance of an engine.
        /// </summary>
        /// <param name="engine">An instance of the engine that this command will execute on</param>
        internal ChangeAccountTokenCommand(IEAEngineInternal engine, IAppSettingsConfiguration appSettings,
            CommandContext command)
        {
            _engine = engine;
            _command = command;
            _appSettings = appSettings;
        }

        public CommandCompletion Execute()
        {
            _log.Debug("Starting execution of ChangeAccountTokenCommand");
            string errorMessage = null;
            var changeStatus = false;
            // Saved before it is overwritten below, so the catch block can put it back and the
            // refresh decision can use the status from before this command.
            var previousRegistrationStatus = _engine.RegistrationStatus;

            try
            {
                // On the success path this stays Unknown; only the catch block restores the
                // earlier value.
                _engine.RegistrationStatus = DataContract.RegistrationStatus.Unknown;

                if (_command.Data == null)
                {
                    throw new ArgumentException("No data is associated with this command");
                }

                dynamic parsedData = JsonConvert.DeserializeObject(_command.Data);

                if (parsedData == null)
                {
                    throw new Exception("Unable to parse command data, JSON may be in the wrong format or corrupt");
                }

                // Get proxy details from previous account settings, so that they can be reconfigured for the new account token
                var previousAccountProxySettings = _engine.ProxySettings;
                // The plain password is captured before the cleanup and token change below, then
                // encrypted again afterwards, so the proxy setting carries over to the new
                // account.
                string decryptedPassword = null;

                if (!string.IsNullOrEmpty(previousAccountProxySettings?.Password))
                {
                    decryptedPassword = _engine.Encryptor.Decrypt(previousAccountProxySettings.Password);
                }

                // A missing account_token throws here at runtime, and the catch block reports it
                // as an error.
                var newAccountToken = parsedData.account_token.ToString();
                var newGroupId = parsedData.group_id?.ToString();
                // Turns the group id into a log suffix: group_id "42" gives ", group id: 42", and
                // no group_id gives an empty suffix.
                var groupIdText = (newGroupId == null) ? string.Empty : $", group id: {newGroupId}";
                var currentAccountToken = _engine.GetAccountToken();

                // Ordinal, case-insensitive check, so "ABC" and "abc" count as the same token and
                // are rejected.
                if (currentAccountToken.Equals(newAccountToken, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("Invalid AccountToken. New AccountToken should differ from current one.");
                }
                else
                {
                    _log.Info($"Change account token request received. Begin change token{groupIdText}");

                    // When the previous registration failed, the refresh is skipped and cleanup
                    // runs with whatever settings are already present.
                    if (previousRegistrationStatus != DataContract.RegistrationStatus.Failed)
                    {
                        // refresh account settings before cleanup, so that we have credentials to clean up with
                        _engine.RefreshAccountSettings();
                    }

                    // Order matters: the old config is cleared before the new token, group id and
                    // proxy password are written, so the cleanup does not remove the new values.
                    _engine.CleanConfigAndSettings(true);
                    _engine.SetAccountToken(newAccountToken);
                    UpdateGroupId(newGroupId);

                    if (!string.IsNullOrEmpty(decryptedPassword))
                    {
                        _log.Debug("Reconfiguring proxy settings for the new account token.");
                        var newEncryptedPassword = _engine.Encryptor.Encrypt(decryptedPassword);
                        _appSettings.Set("Proxy.Password", newEncryptedPassword);
                    }

                    _log.Debug("Setting updated, pave the way");
                    _engine.CleanAccountData();

                    // Re-reads the stored token to confirm the write took effect; a mismatch
                    // yields error code -1 with ChangeFailedMessage instead of throwing.
                    changeStatus = VerifyAccountTokenChanged(newAccountToken);
                }

                return new CommandCompletion
                {
                    ErrorCode = changeStatus ? CommandCompletion.Success().ErrorCode : -1,
                    Mesage = changeStatus ? ChangeSuccessfulMessage : ChangeFailedMessage
                };
            }
            catch (Exception ex)
            {
                // reset registration status to original state
                _engine.RegistrationStatus = previousRegistrationStatus;

                _log.Error($"An error occurred while changing the account token", ex);
                // Only the catch path fills this; on a normal return the Nebula payload carries a
                // null message.
                errorMessage = ex.Message;

                return CommandCompletion.Errors(new[]
                {
                    $"An error occurred while changing the account token: {ex.Message}."
                });
            }
            finally
            {
                _log.Debug("Posting command results to Nebula");
                // Runs on every path after the return value is built, so Nebula gets success=false
                // for both exceptions and failed verification.
                _engine.PostResultsToNebulaAsync(_command,
                    ExtResultType.ToResultType(), JsonConvert.SerializeObject(new {success = changeStatus, message = errorMessage}));
            }
        }

        private void UpdateGroupId(string groupId)
        {
            // A null group id is stored as an empty string, so an earlier requested group is
            // overwritten rather than left in place.
            var groupIdToSet = groupId ?? string.Empty;
            _log.Debug($"Saving requested ID: {(string.IsNullOrWhiteSpace(groupIdToSet) ? "Empty" : groupIdToSet)} to requested groupID setting.");
            _engine.Settings.SaveSetting("RequestedGroupId", groupIdToSet);
        }

        private bool VerifyAccountTokenChanged(string newAccountToken)
        {
            _log.Info("Verify account token changed successfully");

            // Uses an invariant-culture case-insensitive comparison, unlike the ordinal check in
            // Execute.
            return string.Compare(_engine.GetAccountToken(), newAccountToken, StringComparison.InvariantCultureIgnoreCase) == 0;
        }
    }
}

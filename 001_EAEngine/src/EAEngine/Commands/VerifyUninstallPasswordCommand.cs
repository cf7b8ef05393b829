using System;
using System.IO;
using System.Security;
using log4net;
using BribeTro;
using Newtonsoft.Json;
using EAEngine.DataContract;
using EAEngine.Configuration;
using EAEngine.Utils;
using EACommon.Security;

namespace EAEngine.Commands
{
    public class VerifyUninstallPasswordCommand : IEAEngineCommand
    {
        public const string Command = "command.engine.verifypassword";
        public const string VerifyOnlyFlag = "verify_only";

        internal const double BaseLockoutDurationMinutes = 30;
        internal const int MaximumFailedAttempts = 10;
        internal const string PasswordCommandLineProperty = "/epapassword";
        internal const string Verified = "Verified";
        internal const string VerifiedExpiration = "VerifiedExpiration";
        internal const string VerifyPasswordLocked = "VerifyPasswordLocked";
        internal const string VerifyLockedUntilDateTime = "VerifyLockedUntilDateTime";
        internal const string VerifyUninstallAttempts = "VerifyUninstallAttempts";
        
        #region Program Exit codes

        internal enum ExitCode
        {
            Success = 0,
            FileNotFound = 0x00000002,
            AccessDenied = 0x00000005,
            InvalidPassword = 0x00000056,
            TamperProtectionEnabled = 0x00000057,
            TamperProtectionDisabled = 0x00000058,
            UnknownError = 0x00000064,
            NoContent = 0x000000CC,
            Locked = 0x000000D4
        };

        #endregion

        private static readonly ILog _log = LogManager.GetLogger("VerifyUninstallPasswordCommand");
        private readonly CommandContext _command;
        private readonly IBCrypt _crypt;
        private readonly IEAEngineInternal _engine;
        private readonly IFileVerifier _fileVerifier;

        public string Description => "Verify the uninstall password";

        internal VerifyUninstallPasswordCommand(IEAEngineInternal engine, CommandContext command) : this(engine, null, null, command)
        {
        }

        internal VerifyUninstallPasswordCommand(IEAEngineInternal engine, IBCrypt crypt, IFileVerifier fileVerifier, CommandContext command)
        {
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _command = command ?? throw new ArgumentNullException(nameof(command));

            _crypt = crypt ?? new BCryptWrapper();
            _fileVerifier = fileVerifier ?? new FileVerifier();
        }

        public CommandCompletion Execute()
        {
            ExternalCommand externalCommand = null;
            var verified = false;
            _log.Info("Begin verify uninstall password");
            
            // first check if that count needs to be initialized
            var verifyAttemptsValue = _engine.Settings.GetSetting(VerifyUninstallAttempts);
            if (string.IsNullOrEmpty(verifyAttemptsValue))
            {
                _engine.Settings.SaveSetting(VerifyUninstallAttempts, 0.ToString());
                verifyAttemptsValue = 0.ToString();
            }

            var verifyUninstallAttempts = Convert.ToInt32(verifyAttemptsValue);

            try
            {
                // Before doing anything check that there hasn't been too many attempts at verification
                var enableVerifyLockout = _engine.Settings.GetSetting(VerifyPasswordLocked);
                if (bool.TryParse(enableVerifyLockout, out var enableVerifyLockoutValue))
                {
                    var lockedUntilDateTimeValue = _engine.Settings.GetSetting(VerifyLockedUntilDateTime);
                    if (string.IsNullOrEmpty(lockedUntilDateTimeValue) || DateTime.Now >= DateTime.Parse(lockedUntilDateTimeValue))
                    {
                        _engine.Settings.SaveSetting(VerifyPasswordLocked, false.ToString());
                        _engine.Settings.RemoveSetting(VerifyLockedUntilDateTime);
                    }
                    else
                    {
                        _command.ErrorCode = (int)ExitCode.Locked;
                        _command.ErrorMessage = $"Password verification is currently locked out due to too many attempts until {lockedUntilDateTimeValue}.";
                        _log.Warn("An attempt to verify the uninstall password has been made while such verifications are locked out");
                    }
                }

                if (_command.ErrorCode != (int)ExitCode.Locked)
                {
                    if (string.IsNullOrEmpty(_command.Data))
                        throw new InvalidOperationException("No data associated with this command.");

                    externalCommand = JsonConvert.DeserializeObject<ExternalCommand>(_command.Data);
                    if (externalCommand == null)
                    {
                        throw new InvalidOperationException("Unable to deserialize command data.");
                    }

                    _log.Debug("Verify signature of caller");
                    _fileVerifier.SOLSALIXVerify(externalCommand.ExecutablePath);

                    _log.Debug("Process the command line");
                    ProcessCommandLine(externalCommand.CommandLine, _engine.GetUninstallPassword());

                    if (_command.ErrorCode == (int)ExitCode.InvalidPassword)
                        verifyUninstallAttempts++;
                }
            }
            catch (InvalidOperationException e)
            {
                _command.ErrorCode = (int)ExitCode.NoContent;
                _command.ErrorMessage = e.Message;
                verifyUninstallAttempts++;
            }
            catch (FileNotFoundException)
            {
                _command.ErrorCode = (int)ExitCode.FileNotFound;
                _command.ErrorMessage = $"Unable to locate executable {(externalCommand != null ? externalCommand.ExecutablePath : "No file supplied")}.";
                verifyUninstallAttempts++;
            }
            catch (SecurityException e)
            {
                _command.ErrorCode = (int)ExitCode.AccessDenied;
                _command.ErrorMessage = $"Unable to verify password due to error: {e.Message}.";
                verifyUninstallAttempts++;
            } 
            catch (Exception e)
            {
                _command.ErrorCode = (int)ExitCode.UnknownError;
                _command.ErrorMessage = $"Unable to verify password due to error: {e.Message}.";
                verifyUninstallAttempts++;
            }
            finally
            {
                if (verifyUninstallAttempts > MaximumFailedAttempts)
                {
                    _engine.Settings.SaveSetting(VerifyPasswordLocked, bool.TrueString);

                    _engine.Settings.SaveSetting(VerifyLockedUntilDateTime, DateTime.Now.AddMinutes(BaseLockoutDurationMinutes).ToString("G"));
                }
                _engine.Settings.SaveSetting(Verified, (_command.ErrorCode == (int)ExitCode.Success).ToString());
                _engine.Settings.SaveSetting(VerifiedExpiration, string.Empty);
                
                // only set the verified expiration when verified
                if (_command.ErrorCode == (int)ExitCode.Success || _command.ErrorCode == (int)ExitCode.TamperProtectionDisabled)
                {
                    _engine.Settings.SaveSetting(VerifiedExpiration, DateTime.Now.AddMinutes(5).ToString("G"));

                    // reset verification attempts
                    verifyUninstallAttempts = 0;
                }
                
                _engine.Settings.SaveSetting(VerifyUninstallAttempts, verifyUninstallAttempts.ToString());
                _log.Debug("Command line processing is complete");
            }

            var completion = CommandCompletion.Success();
            switch (_command.ErrorCode)
            {
                case (int)ExitCode.Success:
                case (int)ExitCode.TamperProtectionEnabled:
                case (int)ExitCode.TamperProtectionDisabled:
                    verified = true;
                    break;
                default:
                    completion = CommandCompletion.Errors(_command.ErrorMessage);
                    break;
            }
            _engine.PostResultsToNebulaAsync(_command,
                ExtendedResultTypes.VerifyUninstallPassword.ToResultType(),
                JsonConvert.SerializeObject(new { verified }));
            return completion;
        }

        /// <summary>
        ///     Process the incoming command line to determine if the password is valid
        ///     For password verification we only care about /epapassword=<password>. It is
        ///     possible the command line is in the form /epapassword = <password> and that
        ///     should be accounted for.
        ///     Certain experiences also want to set an error code when a password is not
        ///     associated with an endpoint. To accommodate both experiences, if tamper protection
        ///     is enabled either the verification password is present and valid or it's not present
        ///     at all and an error code is returned about security being enabled.
        /// </summary>
        /// <param name="commandLine">The command line to verify</param>
        /// <param name="hash">The saved password</param>
        private void ProcessCommandLine(string commandLine, string hash)
        {
            if (string.Compare(commandLine, VerifyOnlyFlag, StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                _log.Info("Verify tamper protection password enabled check");
                // if the command line is only the verify flag, report whether tamper protection is enabled
                _command.ErrorCode = string.IsNullOrEmpty(hash) ? (int)ExitCode.TamperProtectionDisabled : (int)ExitCode.TamperProtectionEnabled;
                _command.ErrorMessage = _command.ErrorCode == (int)ExitCode.TamperProtectionDisabled ? "Tamper protection password is disabled on this endpoint" : "Tamper protection password is enabled on this endpoint";
                return;
            }

            if (string.IsNullOrEmpty(hash))
            {
                _log.Info("No tamper protection password set, proceed");
                _command.ErrorCode = (int)ExitCode.Success;
                _command.ErrorMessage = "OK";
                return;
            }

            _log.Info($"Tamper protection is enabled, verify password");
            
            var getPassword = new Func<int>(() =>
            {
                // locate password property
                var indexOfPassword = commandLine.IndexOf(PasswordCommandLineProperty, StringComparison.InvariantCultureIgnoreCase);
                if (indexOfPassword == -1)
                    return -1;
                
                // back out the length of the password property to get to the start of the extraction of the hash
                indexOfPassword += PasswordCommandLineProperty.Length;

                // now check for a space or an = after this, starting at the greatest distance away
                for (var distance = 3; distance > 0; distance--)
                {
                    if (commandLine.Substring(indexOfPassword, distance).Trim() == "=")
                    {
                        return indexOfPassword = indexOfPassword + distance;
                    }
                }

                _log.Debug("Verify range to password, check for one space, one space only");
                // one more time, lets call it with a space only
                if (commandLine.Substring(indexOfPassword, 1) == " " && commandLine.Substring(indexOfPassword, 2) != " ")
                {
                    // end of loop, point to one past the start of this
                    return indexOfPassword + 1;
                }

                return -1;
            });

            // get where the start of the password should be
            int indexOfPasswordValue = getPassword();

            // the password flag wasn't found or no password was supplied validate whether tamper protection is enabled and return
            // code back indicating whether it was locked or not.
            if (commandLine.IndexOf(PasswordCommandLineProperty, StringComparison.InvariantCultureIgnoreCase) == -1
                || indexOfPasswordValue != -1 && string.IsNullOrWhiteSpace(commandLine.Substring(indexOfPasswordValue).Replace("\"", "").Trim()))
            {
                _command.ErrorCode = (int)ExitCode.TamperProtectionEnabled;
                _command.ErrorMessage = "This endpoint is currently secured with a tamper protection password";
                return;
            }

            if (indexOfPasswordValue == -1)
            {
                _log.Debug("Unable to locate password");
                _command.ErrorCode = (int)ExitCode.InvalidPassword;
                _command.ErrorMessage = "Unable to locate password in command line";
                return;
            }

            bool matched = false;
            // determine if the password is quoted
            if (commandLine.Substring(indexOfPasswordValue, 1) == "\"")
            {
                // this string is quoted, subtract the trailing quote / space and verify
                var toExamine = commandLine.Substring(indexOfPasswordValue);
                // iterate through each character in the string, starting at the position 1
                // when the indicated quote is found, cut the string there and see if it's
                // the password or just another character. Eliminate the quote to see if 
                // it matches
                var content = toExamine.ToCharArray();
                for (var offsetIndex = 1; offsetIndex < content.Length; offsetIndex++)
                {
                    if (content[offsetIndex] == '\"' || content[offsetIndex] == ' ')
                    {
                        matched = _crypt.Verify(toExamine.Substring(0, offsetIndex), hash);
                        if (!matched)
                            matched = _crypt.Verify( toExamine.Substring(1, offsetIndex - 1), hash);

                        if (matched)
                            break;
                    }
                }
            }
            else
            {
                // look to see if a space is the next character or if it's at the end of the string
                var indexOfEndOfPassword = commandLine.Substring(indexOfPasswordValue).IndexOf(' '.ToString(), StringComparison.Ordinal);
                // if no trailing space, remainder of the string is the password
                // otherwise extract & match
                string toMatch = indexOfEndOfPassword == -1 ? commandLine.Substring(indexOfPasswordValue) : commandLine.Substring(indexOfPasswordValue, indexOfEndOfPassword);
                matched = _crypt.Verify(toMatch, hash);
            }
            _command.ErrorCode = matched ? (int)ExitCode.Success : (int)ExitCode.InvalidPassword;
            _command.ErrorMessage = matched ? "OK" : "Invalid Password";
        }
    }
}

/*
 * Decides whether a command may run, using a password-verification command sent over the pipe
 * service. ShallYouPass lets unsecured commands through. For secured commands it calls
 * ValidatePassword with no password to learn whether tamper protection is enabled. Only when that
 * probe succeeds does it loop over attempts, first using the password carried by the key master
 * and then prompting on the console. Console output goes through an injectable IConsole, and
 * ConsoleWrap is used when none is given.
 */
using System;
using System.Security;
using EACmd.Commands;
using EACmd.Pipes;
using EACmd.SystemWrapper.SystemInterface;
using EACmd.SystemWrapper.SystemWrapper;
using log4net;

namespace EACmd.Security
{
    public sealed class GateKeeper : IAmTheGateKeeper
    {
        private static readonly ILog _log = LogManager.GetLogger("GateKeeper");
        private readonly IConsole _console;
        private readonly IProvidePipeCommunication _pipeService;

        public GateKeeper(IProvidePipeCommunication pipeService)
            : this(pipeService, null)
        {
        }

        /// <summary>
        /// Lets a substitute console be passed in; a null consoleWrap falls back to ConsoleWrap,
        /// which the public constructor relies on.
        /// </summary>
        internal GateKeeper(IProvidePipeCommunication pipeService, IConsole consoleWrap)
        {
            _pipeService = pipeService;
            _console = consoleWrap ?? new ConsoleWrap();
        }

        /// <summary>
        /// Checks the access rights to run a command
        /// </summary>
        /// <param name="keyMaster">Auth info for the command</param>
        /// <param name="maximumAttempts">Maximum attempts allowed to enter the correct password</param>
        /// <returns>true - command may be executed, false - access to the command has been denied</returns>
        public bool ShallYouPass(IAmTheKeyMaster keyMaster, int maximumAttempts)
        {
            if (!keyMaster.Command.IsSecuredCommand)
            {
                _log.Info("This is not a secured command");
                return true;
            }

            _log.Info("Verify tamper protection password is enabled");
            // The probe sends a null password, so its exit code reports the protection state
            // rather than a match; the uninstall flag is set only when the command text is
            // command.uninstall.
            var passwordCheckResult = ValidatePassword(null, //pass empty password, we just need to check
                keyMaster.Command.CommandText.Equals("command.uninstall"));

            // Exit codes not listed here fall out of the switch like Success and go on to the
            // password loop.
            switch (passwordCheckResult.ExitCode)
            {
                case ExitCode.Success:
                    //continue to authentication part
                    break;
                case ExitCode.AccessDenied:
                    return false;
                case ExitCode.TamperProtectionDisabled:
                    _log.Info("Tamper protection password is disabled, continue");
                    return true;
            }

            _log.Info("Command " + CommandsDictionary.ToDisplayString(keyMaster.Command.CommandText) + " is an enhanced security command and tamper protection password is enabled.");

            int attemptsLeft = 0;
            SecureString suppliedPassword = keyMaster.SecurePassword;
            // attemptsLeft actually counts attempts already made; the post-increment runs the body
            // exactly maximumAttempts times, e.g. 3 gives passes at 0, 1 and 2, and zero or a
            // negative value skips the loop and denies access.
            while (attemptsLeft++ < maximumAttempts)
            {
                SecureString password;

                //if this is a secured command and password had not been supplied in the command,
                //then we need to ask the user for the password
                if (keyMaster.Command.IsSecuredCommand && suppliedPassword == null)
                {
                    _log.Info("Password not supplied to the command, prompt the user to enter the password");
                    password = PromptForPassword();
                }
                else
                {
                    _log.Info("Password supplied via command line, evaluate the password");
                    password = suppliedPassword;
                }

                var passwordValidationResult = ValidatePassword(password);
                if (ExitCode.Success == passwordValidationResult.ExitCode)
                {
                    _log.Info("Password validation completed successfully");
                    return true;
                }

                // A wrong password clears the key master's copy and drops the supplied one, so
                // every later pass prompts; e.g. with 3 attempts and a wrong command-line
                // password, the user gets two console prompts.
                if (passwordValidationResult.ExitCode == ExitCode.InvalidPassword)
                {
                    _console.WriteLine("Login incorrect");
                    keyMaster.SecurePassword?.Clear();
                    suppliedPassword = null;
                }
                else if (passwordValidationResult.ExitCode == ExitCode.Locked)
                {
                    _console.WriteLine("You are currently locked out from secure commands, try again later");
                    break;
                }
                else if (passwordValidationResult.ExitCode == ExitCode.AccessDenied)
                {
                    _console.WriteLine("Access Denied");
                    break;
                }
                else
                {
                    // Any other code prints its name and numeric value and uses up one attempt;
                    // the supplied password is left as it was for the next pass.
                    _console.WriteLine(string.Format("Unable to validate password: {0} ({1})",
                        passwordValidationResult.ExitCode, (int) passwordValidationResult.ExitCode));
                }
            }

            return false;
        }

        /// <summary>
        /// Ask the user to provide password
        /// </summary>
        private SecureString PromptForPassword()
        {
            var securePassword = new SecureString();

            // When the process is not interactive, nothing is shown and an empty SecureString is
            // returned, which then goes to validation as the password.
            if (Program.IsUserInteractive)
            {
                _console.WriteLine("The command you have requested requires your tamper protection password.");

                _console.Write("Password: ");
                ConsoleKeyInfo key;

                do
                {
                    // ReadKey(true) keeps typed characters from being echoed; every key other than
                    // Enter is appended as its KeyChar.
                    key = _console.ReadKey(true);

                    if (key.Key != ConsoleKey.Enter)
                    {
                        securePassword.AppendChar(key.KeyChar);
                    }
                } while (key.Key != ConsoleKey.Enter);

                Console.WriteLine();
            }

            return securePassword;
        }

        /// <summary>
        /// Each call builds a fresh VerifyUninstallPasswordCommand over the shared pipe service and
        /// returns its run result; checkForEAUninstall defaults to false for the attempt loop.
        /// </summary>
        private CommandRunResult ValidatePassword(SecureString securePassword, bool checkForEAUninstall = false)
        {
            var verifyCommand = new VerifyUninstallPasswordCommand(_pipeService, securePassword, true, true, checkForEAUninstall);
            return verifyCommand.Run();
        }


    }
}

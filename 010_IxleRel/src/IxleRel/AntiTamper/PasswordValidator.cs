using log4net;
using System;
using System.IO;
using System.Text;
using EACommon.Utils;
using System.Threading;
using IxleRel.Utils;

namespace IxleRel.AntiTamper
{
    public class PasswordValidator
    {
        /// <summary>
        ///  Provides password protection for blocking unauthorized uninstall of Endpoint Agent.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("PasswordValidator");
        private const string PasswordCommandLineProperty = "Password";
        private readonly string _uninstallPassword;
        private readonly string _accountToken;
        private readonly IBCrypt _crypt;
        private const string ExpectedFile = "EAUninstall.dat";

        public PasswordValidator(string uninstallPassword, string accountToken)
            : this(uninstallPassword, accountToken, null)
        {
        }

        internal PasswordValidator(string uninstallPassword, string accountToken, IBCrypt crypt)
        {
            _uninstallPassword = uninstallPassword;
            _accountToken = accountToken;
            _crypt = crypt ?? new BCryptWrapper();
        }

        /// <summary>
        /// Attempts to validate the uninstall password
        /// </summary>
        /// <param name="commandLine">string representation of the uninstall process commandLine</param>
        /// <returns> True: if the correct password was provided False: Otherwise</returns>
        /// <remarks> 
        /// Passwords can contain spaces, so when the value starts with a quote every region ending
        /// at a space or a quote is checked, both with and without the leading quote.
        /// An unquoted value is taken up to the first space.
        ///
        /// EX: Quoted =  "Password="pass word" something else"
        ///
        /// a. Check ""pass" and "pass" - failed
        /// b. Check ""pass word" and "pass word" - SUCCESS!
        /// </remarks>
        public bool VerifyPasswordCommandLine(string commandLine)
        {
            // Find the Password=some password
            var passwordIndex = new Func<int>(() =>
            {
                // Only the first occurrence of the property name, matched without regard to case,
                // is considered.
                var index = commandLine.IndexOf(PasswordCommandLineProperty, StringComparison.InvariantCultureIgnoreCase);
                if (index == -1)
                {
                    return -1;
                }

                // move the cursor to the end of the password Property i.e passwordIndex + length("Password")
                index += PasswordCommandLineProperty.Length;

                // try to find '=' at [index + 0], [index + 1], [index + 2]
                for (int i = 3; i > 0; i--)
                {
                    // The length check keeps Substring in range when the name sits at the very end
                    // of the command line.
                    if (index + i <= commandLine.Length && commandLine.Substring(index, i).Trim() == "=")
                    {
                        // Once we find it move the cursor to the end
                        return index += i;
                    }
                }

                // no equals sign of in range
                return -1;
            })();

            // if the property is not present then
            if (passwordIndex == -1)
            {
                _log.Debug("No password supplied");
                return false;
            }

            // A leading quote switches to the candidate scan because a quoted password may hold
            // spaces.
            if (passwordIndex < commandLine.Length && commandLine.Substring(passwordIndex, 1) == "\"")
            {
                var cmdLInePostPassword = commandLine.Substring(passwordIndex);
                var toArray = cmdLInePostPassword.ToCharArray();
                //start searching at 1 since the first char we know is the "
                for (var i = 1; i < toArray.Length; i++)
                {
                    if (toArray[i] == '"' || toArray[i] == ' ')
                    {
                        // Each candidate is tried with and without its opening quote; for "\"pass
                        // word\"" the region up to the space gives "pass", then the region up to
                        // the closing quote gives "pass word".
                        if (VerifyProvidedPassword(cmdLInePostPassword.Substring(0, i)) ||
                            VerifyProvidedPassword(cmdLInePostPassword.Substring(1, i - 1)))
                        {
                            return true;
                        }
                    }
                }

                // no password hit
                return false;
            }

            // An unquoted value ends at the first space or at the end of the string; "password=
            // P@?SWoRD /quiet" yields "P@?SWoRD".
            var nextSpace = commandLine.Substring(passwordIndex).IndexOf(' '.ToString(), StringComparison.Ordinal);
            var strPassToTest = nextSpace == -1 ? commandLine.Substring(passwordIndex) : commandLine.Substring(passwordIndex, nextSpace);
            return VerifyProvidedPassword(strPassToTest);
        }

        private bool VerifyProvidedPassword(string password)
        {
            try
            {
                // An empty value after '=' fails here without reaching the hash check.
                if (String.IsNullOrWhiteSpace(password))
                {
                    _log.Debug("Password parameter supplied with no value");
                    return false;
                }

                // Verify errors, such as an unreadable stored hash, are logged and treated as a
                // failed match.
                return _crypt.Verify(password, _uninstallPassword);
            }
            catch (Exception ex)
            {
                _log.Error("Problems while verifying password.", ex);
                return false;
            }
        }

        /// <summary>
        /// Attempts to validate the uninstall password using the GUI.
        /// </summary>
        /// <returns> True: if this process should be allowed to continue, False: Otherwise</returns>
        public bool CheckUninstallAllowed(bool isSilent)
        {
            // The signal file is looked for in the Windows folder.
            string filePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), ExpectedFile);
            if (File.Exists(filePath))
            {

                // Delete it after regardless of the value
                try
                {
                    string content = File.ReadAllText(filePath, Encoding.UTF8);
                    // The file is deleted before the check so a signal can be used only once,
                    // whether or not it verifies.
                    File.Delete(filePath); //Delete signal file regardless of success/failure

                    // The file holds a BCrypt hash of the account token; this calls the library
                    // directly rather than the injected _crypt.
                    if (BCrypt.Net.BCrypt.Verify(_accountToken, content))
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                    _log.Error($"Could not validate D&D signal file. Exception type: {e.GetType().Name}");
                }

                _log.Info("Uninstall initiated from D&D tool. Uninstall password is required.");
            }

            bool isUninstallAllowed = false;
            // In silent mode no prompt is shown and the result stays false, so only the signal
            // file can allow a silent uninstall.
            if (!isSilent)
            {
                // The WPF dialog needs an STA thread; Join blocks until the user closes it.
                Thread passwordDialogThread = new Thread(() =>
                {
                    // WPF does not run on Mono: no dialog is shown there, so no password is given.
                    isUninstallAllowed = Environment.OSVersion.Platform != PlatformID.Unix && ShowPasswordDialog(_uninstallPassword);
                });
                passwordDialogThread.SetApartmentState(ApartmentState.STA);
                passwordDialogThread.Start();
                passwordDialogThread.Join();
            }
            else
            {
                _log.Warn("Silent uninstalled detected, do not prompt for user to enter password.");
            }

            if (isUninstallAllowed)
            {
                _log.Info("Uninstall allowed. A valid uninstall password was provided by the user.");
            }
            else
            {
                _log.Info("Uninstall blocked. The user did not provide a valid uninstall password.");
            }

            return isUninstallAllowed;
        }

        internal static bool ShowPasswordDialog(string uninstallPassword)
        {
            var wdw = new WPF.PasswordDialog(uninstallPassword);
            bool result = wdw.ShowDialog().GetValueOrDefault();
            return result;
        }
    }
}

using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using IxleRel.Utils;
using EACommon.Security;
using EAControllerDomain;

namespace IxleRel.AntiTamper
{
    internal sealed class UninstallProtection : IProtectUnauthorizedUninstall
    {
        /// <summary>
        /// In minutes; bounds the wait on the password task below.
        /// </summary>
        public int Timeout { get; set; } = 5; //minutes
        /// <summary>
        /// A named mutex, so only one uninstall check runs at a time across processes on the
        /// machine.
        /// </summary>
        private static string UninstallProtectionMutex = "MB_UNINSTALL_PROTECTION_MUTEX";
        private static readonly ILog _log = LogManager.GetLogger("UninstallProtection");
        private readonly IBCrypt _crypt;
        private readonly IEAEngineControllerV8 _engineController;

        public UninstallProtection(IEAEngineControllerV8 engineController)
        : this(engineController, new BCryptWrapper())
        {
        }

        public UninstallProtection(IEAEngineControllerV8 engineController, IBCrypt crypt)
        {
            _engineController = engineController;
            _crypt = crypt;
        }

        /// <summary>
        /// Processes the uninstall, checking to see if the local tamper protection password
        /// has been set, if so, prompts the user for the GUID generated upon install.
        /// </summary>
        /// <returns> boolean value indicating whether it should be allowed or not </returns>
        public bool ProcessUninstallCall(bool isSilent)
        {
            var uninstallAllowed = false;

            // When tamper protection is on, and Draberia Support Tool backed up our installer
            // it will attempt to stop the service and control our process - there can be a race
            // condition to get here
            using (Mutex myMutex = new Mutex(false, UninstallProtectionMutex))
            {
                // If the mutex is not gained within one minute the method returns false and the
                // uninstall is blocked.
                if (myMutex.WaitOne(TimeSpan.FromMinutes(1)))
                {
                    try
                    {
                        // Get the Uninstall Password settings
                        var uninstallPassword = _engineController.GetUninstallPassword();
                        // If it is not set then allow uninstall (assume accountToken is also null)
                        if (String.IsNullOrEmpty(uninstallPassword))
                        {
                            _log.Info($"Tamper protection is disabled, uninstallation is permitted");
                            return true;
                        }

                        var accountToken = _engineController.GetAccountToken();
                        // A password without an account token is treated as a damaged install and
                        // allowed.
                        if (String.IsNullOrEmpty(accountToken))
                        {
                            // Something is wrong with installation - allow uninstallation
                            _log.Info($"Damaged installation detected, uninstallation is permitted");
                            return true;
                        }

                        var task = Task.Factory.StartNew(() =>
                        {
                            PasswordValidator pwdValidator = new PasswordValidator(uninstallPassword, accountToken, _crypt);

                            // Attempts to retrieve the exec process commandline
                            // Will be null for self uninstalling exe
                            var procCmd = PasswordUtils.GetPasswordProcessCommandLine();
                            // A command line, when present, is the only check used; neither the
                            // signal file nor the dialog is tried.
                            if (!String.IsNullOrEmpty(procCmd))
                            {
                                _log.Info("Password command line detected, validating");
                                bool result = pwdValidator.VerifyPasswordCommandLine(procCmd);
                                _log.Info(string.Format("Password command line validation result: {0}", result));
                                return result;
                            }

                            // We do no have a command string, pass the request to the user
                            _log.Info($"No command line detected, prompt user for password.");
                            return pwdValidator.CheckUninstallAllowed(isSilent);
                        });
                        try
                        {
                            // The result will be the authorized password
                            _log.Info("Password validation task started, wait for it to complete");
                            // WaitAll returns false on timeout rather than throwing, and
                            // task.Result below then blocks until the task ends, so the timeout
                            // does not cut the wait short.
                            Task.WaitAll(new[] { task }, TimeSpan.FromMinutes(Timeout));
                            uninstallAllowed = task.Result;
                            _log.Info($"Password validation task completed with result: {uninstallAllowed}");
                        }
                        catch (TimeoutException ex)
                        {
                            _log.Info("Password validation task timed out", ex);
                        }

                        // Every blocked outcome, including a mutex-held failure inside the task,
                        // goes on to stop the support tools.
                        if (!uninstallAllowed)
                        {
                            try
                            {
                                FindAndKillLegacySeltania();
                            }
                            catch (Exception e)
                            {
                                _log.Error("An unexpected error occurred while hunting down legacy seltania", e);
                            }
                        }
                    }
                    finally
                    {
                        // Released in finally so an exception cannot leave the mutex held; the
                        // early returns above pass through here too.
                        myMutex.ReleaseMutex();
                    }
                }
            }

            return uninstallAllowed;
        }

        private void FindAndKillLegacySeltania()
        {
            //The support tool is just a single instance
            var allowedSupportTools = new[] {"mbstcmd", "mb-support"};
            var processes = Process.GetProcesses();
            var fileVerifier = new FileVerifier();
            foreach (var p in processes)
            {
                // The names are compared in lower case without an extension, as ProcessName
                // reports them.
                if (allowedSupportTools.Contains(p.ProcessName.ToLower()))
                {
                    try
                    {
                        _log.Info($"Legacy Support Tool process {p.ProcessName} located, attempt to kill");
                        // A process is killed only after its image passes the signature check; a
                        // name match alone is not enough.
                        if (fileVerifier.SOLSALIXVerifyProcess((uint) p.Id))
                        {
                            _log.Info($"Process {p.ProcessName} is a Draberia product, kill");
                            p
                                .Kill(); //This is fail safe mechanism - a lingering instance of SELTANIA will cause long term problems
                            _log.Info($"Process kill successful, {p.ProcessName} no longer exists");
                        }
                        else
                        {
                            _log.Info($"Process {p.ProcessName} is not a Draberia product");
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure on one process is logged and the loop goes on to the rest.
                        _log.Error($"Unable to kill processes {p.ProcessName} - {p.Id}", e);
                    }
                }
            }
            _log.Info($"Legacy Support Tool process hunt has completed");
        }
    }
}

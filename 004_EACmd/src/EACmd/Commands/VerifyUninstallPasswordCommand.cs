/*
 * Checks an uninstall password, or only whether one is required, with the service over the pipe.
 * If asked, Run first looks for an uninstall that both the agent process and EACmd are running. It
 * reads their command lines through WMI, or from /proc on Unix. If it finds one, it returns
 * TamperProtectionDisabled without contacting the service. Otherwise it sends either this
 * executable's details with the password, or details of a running support tool. It then waits up
 * to 30 seconds. The service's error code becomes the exit code. A verdict can come on the
 * dedicated result or on a success or failure message.
 */
using EACommon.Security;
using EACmd.DataContract;
using EACmd.Pipes;
using EACmd.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using BribeTro;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public class VerifyUninstallPasswordCommand : RunCommandBase
    {
        #region Public Fields
        
        /// <summary>
        /// This string is sent as the command line in place of a password argument when none was
        /// given.
        /// </summary>
        public const string VerifyOnlyFlag = "verify_only";

        #endregion

        #region Private Fields

        /// <summary>
        /// When true, Run checks the running processes first and may skip the service altogether.
        /// </summary>
        private readonly bool _checkForEAUninstall;
        /// <summary>
        /// Verify is called on the executable of each process counted as part of an uninstall. The
        /// default is a FileVerifier.
        /// </summary>
        private readonly IFileVerifier _fileVerifier;
        private readonly bool _inject;
        /// <summary>
        /// Null means no password was given. Then the command line is verify_only, and
        /// TamperProtectionEnabled is reported as Success.
        /// </summary>
        private readonly SecureString _securePassword;
        /// <summary>
        /// Passed to HandleOutcome for messages that carry no verdict.
        /// </summary>
        private readonly bool _suppressReceived;

        #endregion

        #region Properties

        public override string CommandText => "command.engine.verifypassword";

        public override bool IsSecuredCommand => false;

        #endregion

        #region Constructor

        /// <summary>
        /// With no password, no injection and no process check, the run sends
        /// GetVerifyInformation's data and treats TamperProtectionEnabled as Success.
        /// </summary>
        public VerifyUninstallPasswordCommand(IProvidePipeCommunication pipeService) : this(pipeService, null, null, null, false, false, false) { }

        /// <summary>
        /// Passing nulls makes the internal constructor build a default FileVerifier.
        /// </summary>
        public VerifyUninstallPasswordCommand(IProvidePipeCommunication pipeService, SecureString password, bool inject, bool suppressReceived, bool checkForEAUninstall) : this(pipeService, null, null, password, inject, suppressReceived, checkForEAUninstall) { }

        internal VerifyUninstallPasswordCommand(IProvidePipeCommunication pipeService, IParseEnvelopes envelopeParser, IFileVerifier verifier, SecureString password, bool inject, bool suppressReceived, bool checkForEAUninstall) : base(pipeService, envelopeParser, 30)
        {
            _fileVerifier = verifier ?? new FileVerifier();
            _securePassword = password;
            _inject = inject;
            _checkForEAUninstall = checkForEAUninstall;
            _suppressReceived = suppressReceived;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Describes this executable to the service. A password of p4ss gives the command line
        /// /epaPassword="p4ss". Without a password, the command line is the VerifyOnlyFlag.
        /// </summary>
        private string InjectVerifyInformation()
        {
            ExternalCommand results = new ExternalCommand
            {
                Name = "Zuul",
                ExecutablePath = Assembly.GetExecutingAssembly().Location,
                CommandLine = _securePassword == null ? VerifyOnlyFlag : "/epaPassword=\"" + SecureStringToString() + "\""
            };
            return JsonConvert.SerializeObject(results);
        }

        private bool IsUninstallFromService()
        {
            Logger.Info("Check if uninstallation call is from the service");
            // Mono has no WMI; there the processes' command lines are read from /proc.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                return IsUninstallFromService(UnixProcesses.Find("IxleRel", "EACmd"));

            // The LIKE patterns with % match any name that starts with those prefixes. The list
            // check below counts only exact names, so a name such as "EACmdX.exe" is collected but
            // never counted.
            var query = new ObjectQuery("SELECT Name, ExecutablePath, CommandLine FROM Win32_Process WHERE Name like 'IxleRel%' OR Name like 'EACmd%'");

            using (var searcher = new ManagementObjectSearcher(query))
            using (var objects = searcher.Get())
            {
                // With no matching processes, the answer is false, and nothing is verified.
                if (objects.Count == 0) { return false; }
                Logger.Debug($"Located {objects.Count} relevant command lines, evaluate");
                var results = new List<ExternalCommand>();
                foreach (var obj in objects.Cast<ManagementBaseObject>())
                {
                    var newResult = new ExternalCommand();
                    // Each property is read in its own try. A null value throws on ToString and
                    // becomes "Error" without dropping the other fields. "Error" never contains
                    // "uninstall", so that process cannot count.
                    try
                    {
                        newResult.CommandLine = obj["CommandLine"].ToString();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error getting CommandLine from obj", ex);
                        newResult.CommandLine = "Error";
                    }

                    try
                    {
                        newResult.ExecutablePath = obj["ExecutablePath"].ToString();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error getting ExecutablePath from obj", ex);
                        newResult.ExecutablePath = "Error";
                    }

                    try
                    {
                        newResult.Name = obj["Name"].ToString();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error getting Name from obj", ex);
                        newResult.Name = "Error";
                    }

                    Logger.Info($"Adding service object {newResult} to collection");
                    results.Add(newResult);
                }

                // The Unix and WMI paths both end in the same list check.
                return IsUninstallFromService(results);
            }
        }

        /// <summary>
        /// True when an agent and an EACmd process both have "uninstall" on their command lines.
        /// </summary>
        private bool IsUninstallFromService(List<ExternalCommand> results)
        {
            var serviceUninstallDetected = false;
            var logicUninstallDetected = false;
            foreach (var process in results)
            {
                // Names are compared exactly and case-sensitively. Any other name is ignored.
                switch (process.Name)
                {
                    case "IxleRel.exe":
                        // After the first IxleRel.exe match, later ones are skipped, so Verify
                        // runs at most once for each name.
                        if (logicUninstallDetected) { continue; }
                        // The test is > 0, not >= 0, so a command line that starts with
                        // "uninstall" does not count. For example, "\"C:\\x\\IxleRel.exe\"
                        // /uninstall" matches at a positive index.
                        if (process.CommandLine.IndexOf("uninstall", StringComparison.InvariantCultureIgnoreCase) > 0)
                        {
                            _fileVerifier.Verify(process.ExecutablePath);
                            logicUninstallDetected = true;
                        }
                        break;
                    case "EACmd.exe":
                        if (!serviceUninstallDetected && process.CommandLine.IndexOf("uninstall", StringComparison.InvariantCultureIgnoreCase) > 0)
                        {
                            _fileVerifier.Verify(process.ExecutablePath);
                            serviceUninstallDetected = true;
                        }
                        break;
                }

            }

            Logger.Debug($"MSI uninstallation detected: {logicUninstallDetected}; Endpoint Agent Service uninstallation detected: {serviceUninstallDetected}");
            // Both flags must be set. For example, if only EACmd.exe is uninstalling, the result
            // is false and the password check goes ahead.
            return logicUninstallDetected & serviceUninstallDetected;
        }

        /// <summary>
        /// Serializes the single running process whose name starts with mbstcmd. With none, it
        /// sends an ExternalCommand whose fields are all null. With more than one, or on any WMI
        /// error, it logs the error and sends an empty string.
        /// </summary>
        private string GetVerifyInformation()
        {
            try
            {
                var query = new ObjectQuery("SELECT Name, ExecutablePath, CommandLine FROM Win32_Process WHERE Name like 'mbstcmd%'");
                using (var searcher = new ManagementObjectSearcher(query))
                using (var objects = searcher.Get())
                {
                    if (objects.Count > 1)
                    {
                        // This exception is caught below. Its message reaches only the log, and
                        // the service receives an empty string as data.
                        throw new Exception("Multiple instances of the command line support tool detected. Please only run one at a time.");
                    }

                    // The ?. operators turn a missing WMI property into null instead of throwing.
                    var results = objects.Cast<ManagementBaseObject>().Select(obj => new ExternalCommand
                    {
                        Name = obj["Name"]?.ToString(),
                        ExecutablePath = obj["ExecutablePath"]?.ToString(),
                        CommandLine = obj["CommandLine"]?.ToString()
                    });
                    // DefaultIfEmpty supplies an empty ExternalCommand, so FirstOrDefault never
                    // returns null here.
                    var first = results.DefaultIfEmpty(new ExternalCommand()).FirstOrDefault();
                    return JsonConvert.SerializeObject(first);
                }
            }
            catch (Exception ex)
            {

                Logger.Error("An error occurred while checking for support tool", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Only called when a password exists. The BSTR is zeroed and freed in finally, even if the
        /// copy into a managed string throws.
        /// </summary>
        private string SecureStringToString()
        {
            IntPtr charPointer = IntPtr.Zero;
            try
            {
                charPointer = Marshal.SecureStringToBSTR(_securePassword);
                return Marshal.PtrToStringBSTR(charPointer);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(charPointer);
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Without a password this only asks whether a password is set: then Success means one
        /// is needed and TamperProtectionDisabled that none is. An uninstall that the service's
        /// own uninstall started is let through without asking.
        /// </summary>
        public override CommandRunResult Run()
        {
            // The process check runs only when it is asked for, and it comes before any pipe
            // traffic.
            if (_checkForEAUninstall && IsUninstallFromService())
            {
                SetResult(ExitCode.TamperProtectionDisabled, "Uninstall started by the Endpoint Agent, no password needed.");
                return Result;
            }

            // _inject chooses between sending this executable's own details and sending details of
            // the support tool.
            return SendAndWait(NewContext(_inject ? InjectVerifyInformation() : GetVerifyInformation()));
        }

        #endregion

        /// <summary>
        /// The service puts its verdict in the command's error code, on the result and on the
        /// outcome event alike; whichever comes first decides.
        /// </summary>
        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            // Messages that are neither the verdict result nor a success or failure outcome go to
            // the shared handling, which is told whether to suppress the received notice.
            if (!IsResult(context, ExtendedResultTypes.VerifyUninstallPasswordResult) && !context.IsFailureMessage() && !context.IsSuccessMessage())
            {
                HandleOutcome(context, _suppressReceived);
                return;
            }

            // The numeric error code is cast straight to ExitCode, so unknown values pass through
            // unchanged.
            var exitCode = (ExitCode)context.CommandContext.ErrorCode;
            // With no password, TamperProtectionEnabled becomes Success. Every other code is kept
            // as it is.
            if (_securePassword == null && exitCode == ExitCode.TamperProtectionEnabled)
                exitCode = ExitCode.Success;
            SetResult(exitCode, context.CommandContext.ErrorMessage);
            // Whichever verdict message arrives first sets Result and ends the wait.
            PipeCancelTokenSource.Cancel();
        }
    }
}

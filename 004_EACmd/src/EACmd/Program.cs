/*
 * Reads the command line, requires exactly one command and runs it against the service through a
 * pipe service, returning an ExitCode that Main hands to the OS. Run parses the options, answers
 * help and usage errors, then dispatches. Healthcheck goes to HealthMonitor and schedulediag to
 * ScheduleDiagCommand. Every other command is built by CreateCommand, and a secured one must first
 * pass the GateKeeper password check. An exception on the command path becomes UnknownError, and
 * every path that reaches the end of Run logs the result, prints its message and returns its code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;
using EACmd.Commands;
using EACmd.Commands.Interface;
using EACmd.DataContract;
using EACmd.Pipes;
using EACmd.Security;
using log4net;
using Mono.Options;

namespace EACmd
{
    /// <summary>
    /// The command line: exactly one command option, run against the service over its pipes.
    /// A secured command first passes the gate keeper (tamper protection password). The result's
    /// message is printed and its exit code is the process's.
    /// </summary>
    public static class Program
    {
        private static readonly ILog _log = LogManager.GetLogger("Program");
        /// <summary>
        /// The number of password tries GateKeeper.ShallYouPass allows before a secured command is
        /// refused.
        /// </summary>
        private const int MaximumPasswordAttempts = 3;

        /// <summary>
        /// Read once, when the type is first used; it supplies the user SID and is also handed to
        /// the service-control commands.
        /// </summary>
        public static WindowsIdentity Identity { get; } = WindowsIdentity.GetCurrent();

        /// <summary>
        /// Set by -quiet: only messages logged with ConsoleLevel.Force reach the console.
        /// </summary>
        public static bool Quiet { get; private set; }

        /// <summary>
        /// Whether a user sits at the console. Mono's Environment.UserInteractive is always
        /// false; there a terminal on the standard input stands for it.
        /// </summary>
        internal static bool IsUserInteractive => Environment.OSVersion.Platform == PlatformID.Unix ? !Console.IsInputRedirected : Environment.UserInteractive;

        public static int Main(string[] args)
        {
            // The using block disposes the pipe service after Run returns, which cancels its read
            // loop and closes the connection.
            using (var pipeService = new PipeService())
            {
                // On Linux only the low 8 bits survive, so Timeout (0x5B4) reaches the shell as
                // 0xB4, that is 180.
                return (int)Run(args, pipeService);
            }
        }

        internal static ExitCode Run(string[] args, IProvidePipeCommunication pipeService)
        {
            var options = new CommandLine();
            try
            {
                // Parse returns the arguments no option claimed; any leftover becomes an
                // OptionException so it takes the same usage path as a malformed option.
                var extra = options.Parse(args);
                if (extra.Any())
                    throw new OptionException("Unknown argument: " + string.Join(" ", extra), extra.First());
            }
            catch (OptionException e)
            {
                // Usage returns InvalidArguments whenever it is given an error text.
                return Usage(options, e.Message);
            }

            // Help wins even when commands were also given, and it exits with Success.
            if (options.Help)
                return Usage(options, null);
            // Each command option adds one entry per occurrence, so repeating the same command
            // also counts as two; proxy options add a single entry however many are given.
            if (options.Commands.Count != 1)
                return Usage(options, options.Commands.Count == 0 ? "Give a command." : "Give one command at a time.");

            Quiet = options.Quiet;
            _log.Info("EACmd " + options.Commands[0]);

            CommandRunResult result;
            try
            {
                // Healthcheck returns here, bypassing the result logging and printing at the end
                // of Run; HealthMonitor prints its own message.
                if (options.Commands[0] == "healthcheck")
                    return new HealthMonitor(pipeService).Start();

                if (options.Commands[0] == "schedulediag")
                {
                    // Schedulediag reuses the diag options (path, filename, upload) and also needs
                    // the recurrence rule.
                    if (string.IsNullOrEmpty(options.RRule))
                        return Usage(options, "Give the schedule with -rrule.");
                    result = new ScheduleDiagCommand(pipeService, new EnvelopeParser(), options.DiagSettings, options.RRule).Schedule();
                }
                else
                {
                    var command = CreateCommand(options, pipeService);
                    // A null command covers both an unknown name and values the command rejects.
                    if (command == null)
                        return Usage(options, "Invalid values for " + options.Commands[0] + ".");

                    // A secured command runs only after the password check passes. KeyMaster pairs
                    // the command with the -password value, which stays null when that option was
                    // not given. A refusal yields AccessDenied without running the command.
                    if (command.IsSecuredCommand && !new GateKeeper(pipeService).ShallYouPass(new KeyMaster(command, options.Password), MaximumPasswordAttempts))
                        result = new CommandRunResult { ExitCode = ExitCode.AccessDenied, Message = ExitCode.AccessDenied.ToFriendlyString() };
                    else
                        result = command.Run();
                }
            }
            catch (Exception e)
            {
                _log.Error("EACmd failed", e);
                // The exception text is appended to the friendly text, as in "An unknown error
                // occurred. <exception message>".
                result = new CommandRunResult { ExitCode = ExitCode.UnknownError, Message = ExitCode.UnknownError.ToFriendlyString() + " " + e.Message };
            }

            _log.Info($"{options.Commands[0]}: {result.ExitCode} {result.Message}");
            // The result message goes to the console whether or not -quiet was given.
            Console.WriteLine(result.Message);
            return result.ExitCode;
        }

        /// <summary>
        /// The command an option names, built with the values the other options gave; null when
        /// those values are not valid for it.
        /// </summary>
        internal static IRunACommand CreateCommand(CommandLine options, IProvidePipeCommunication pipeService)
        {
            var parser = new EnvelopeParser();
            // The SID is worked out for every command, including ones that do not take it; on Unix
            // this reads /proc, and any exception it throws is caught in Run as UnknownError.
            var userSid = GetUserSid(Identity);
            switch (options.Commands[0])
            {
                case "versions": return new RunVersionsCommand(pipeService, parser);
                case "getmachineids": return new RunGetMachineIdsCommand(pipeService, parser);
                case "testconnections": return new RunConnectionTestCommand(pipeService, parser, options.IncludeBg);
                case "diag": return new RunDiagCommand(pipeService, parser, options.DiagSettings);
                case "threatscan":
                    // Threatscan is built from two helper commands, a scan-rights check and an
                    // in-progress check for "command.threat.scan", which share its pipe, parser
                    // and SID.
                    return new RunThreatScanCommand(pipeService, parser, userSid,
                        new RunCheckScanRightsCommand(pipeService, parser, userSid),
                        new RunCheckIfInProgressCommand(pipeService, parser, userSid, "command.threat.scan"));
                case "scan": return new RunScanCommand(pipeService, parser, options.Value, userSid);
                case "assetscan": return new RunAssetScanCommand(pipeService, parser);
                // Value carries the command name to check, as given with -checkinprogress.
                case "checkinprogress": return new RunCheckIfInProgressCommand(pipeService, parser, userSid, options.Value);
                case "checkscanrights": return new RunCheckScanRightsCommand(pipeService, parser, userSid);
                case "syncnow": return new RunSyncNowCommand(pipeService, parser, userSid);
                case "updatesoftware": return new RunUpdateSoftwareCommand(pipeService, parser, options.BypassMetering, userSid);
                case "protectionupdate": return new RunProtectionUpdateCommand(pipeService, parser, userSid);
                case "pendingsoftwareupdate": return new RunPendingSoftwareUpdateCommand(pipeService, parser);
                case "refreshagentinfo": return new RunRefreshAgentInfoCommand(pipeService, parser, userSid);
                case "resetnebulaid": return new RunResetNebulaIdCommand(pipeService);
                case "verifyaccounttoken": return new RunVerifyAccountTokenCommand(pipeService, parser, options.Value);
                case "changeaccounttoken": return new ChangeAccountTokenCommand(pipeService, parser, options.Value);
                // Without -password there is nothing to verify, so the command counts as invalid.
                case "verifypassword": return options.Password == null ? null : new VerifyUninstallPasswordCommand(pipeService, options.Password, true, false, false);
                case "updatesettings":
                    // At least one -setting is needed; an empty dictionary makes the command
                    // invalid.
                    return options.Settings.Count == 0 ? null : new RunUpdateSettingsCommand(pipeService, parser,
                        new UpdateSettings { Action = "update", Settings = options.Settings }, "update settings", false);
                case "proxy":
                    // The proxy command needs at least one proxy option and a combination that
                    // ProxySettingsChange accepts.
                    return options.Proxy.IsEmpty() || !options.Proxy.IsValid() ? null : new RunUpdateProxySettingsCommand(pipeService, parser,
                        new UpdateSettings { Action = options.Proxy.GetSettingMode(), Settings = options.Proxy.GetProxySettings() }, "update proxy settings");
                case "setlogging":
                    // The level name is looked up in log4net's level map; the null-coalescing
                    // keeps the key non-null, and an unknown name gives a null level and so a
                    // usage error.
                    var level = LogManager.GetRepository().LevelMap[options.Value ?? string.Empty];
                    return level == null ? null : new SetLoggingCommand(pipeService, parser, level);
                case "firewallstop": return new RunFirewallStopCommand(pipeService, parser, options.Value);
                case "solsalixstart": return new RunSolsalixServiceCommand(pipeService, parser, Identity, "command.service_control.start");
                case "solsalixstop": return new RunSolsalixServiceCommand(pipeService, parser, Identity, "command.service_control.stop");
                // The service-control commands take a fresh SCM and the process identity rather
                // than an envelope parser.
                case "stopservice": return new RunEaServiceCommand(pipeService, NewScm(), Identity);
                case "sysprep": return new RunSysPrepCommand(pipeService, NewScm(), Identity);
                case "uninstall": return new RunUninstallCommand(pipeService, NewScm(), Identity);
                default: return null;
            }
        }

        /// <summary>
        /// The SID commands carry for the user. Mono has no WindowsIdentity.User; there the
        /// Unix uid stands in, in the SID form for Unix users (S-1-22-1-uid).
        /// </summary>
        internal static string GetUserSid(WindowsIdentity identity)
        {
            // On any platform other than Unix, the SID comes straight from the Windows identity
            // and may be null.
            if (Environment.OSVersion.Platform != PlatformID.Unix)
                return identity.User?.Value;

            // The Linux "Uid:" line lists real, effective, saved and filesystem uids. For
            // "Uid:\t1000\t1000\t1000\t1000", index 1 after the split is 1000, which gives
            // "S-1-22-1-1000".
            var uidLine = File.ReadLines("/proc/self/status").FirstOrDefault(l => l.StartsWith("Uid:"));
            return uidLine == null ? null : "S-1-22-1-" + uidLine.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
        }

        private static IManageServices NewScm()
        {
            return new SCM(EACmdConstants.ServiceName, EACmdConstants.ProcessName, false);
        }

        private static ExitCode Usage(CommandLine options, string error)
        {
            // An error text goes to standard error, while the usage text always goes to standard
            // output.
            if (error != null)
                Console.Error.WriteLine(error);
            Console.WriteLine("Usage: EACmd.exe -<command> [options]");
            options.WriteOptionDescriptions(Console.Out);
            return error == null ? ExitCode.Success : ExitCode.InvalidArguments;
        }

        /// <summary>
        /// The options: each command option adds its name to Commands (a value it takes goes to
        /// Value); the others hold that command's settings.
        /// </summary>
        internal sealed class CommandLine : OptionSet
        {
            /// <summary>
            /// Holds the command names in the order given, with the trailing '=' removed.
            /// </summary>
            public readonly List<string> Commands = new List<string>();
            public readonly DiagSettings DiagSettings = new DiagSettings();
            public readonly ProxySettingsChange Proxy = new ProxySettingsChange();
            public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
            /// <summary>
            /// Every command option overwrites Value, so it holds the value of the last command
            /// option parsed.
            /// </summary>
            public string Value;
            public string RRule;
            public SecureString Password;
            public bool IncludeBg;
            public bool BypassMetering;
            public bool Quiet;
            public bool Help;

            public CommandLine()
            {
                Command("versions", "Show the versions of the service and its plug-ins");
                Command("healthcheck", "Check the service's health; restart it when it does not answer");
                Command("getmachineids", "Show the account and machine ids");
                Command("testconnections", "Test the connections to the servers");
                Command("diag", "Collect diagnostics");
                Command("schedulediag", "Schedule diagnostics collection by -rrule");
                Command("threatscan", "Run a threat scan");
                Command("scan=", "Scan the paths listed in the given file");
                Command("assetscan", "Run an asset scan");
                Command("checkinprogress=", "Check whether the given command is in progress");
                Command("checkscanrights", "Check the right to run a threat scan");
                Command("syncnow", "Sync with the management server now");
                Command("updatesoftware", "Update the software now");
                Command("protectionupdate", "Update the protection now");
                Command("pendingsoftwareupdate", "Install pending plug-in updates");
                Command("refreshagentinfo", "Refresh the agent information");
                Command("resetnebulaid", "Reset the machine ids and stop the service (secured)");
                Command("verifyaccounttoken=", "Check the given account token");
                Command("changeaccounttoken=", "Change the account token (secured)");
                Command("verifypassword", "Verify the -password given");
                Command("updatesettings", "Update the service settings given by -setting");
                Command("setlogging=", "Set the service's log level (debug, info, warn, error)");
                Command("firewallstop=", "Disable Firewall Management for the given hours (secured)");
                Command("solsalixstart", "Start the SOLSALIX service");
                Command("solsalixstop", "Stop the SOLSALIX service (secured)");
                Command("stopservice", "Stop the Endpoint Agent service (secured)");
                Command("sysprep", "Prepare the machine for imaging");
                Command("uninstall", "Uninstall the Endpoint Agent (secured)");

                // The password is copied character by character into a SecureString, which is then
                // passed on to KeyMaster and VerifyUninstallPasswordCommand.
                Add("password=", "The tamper protection password", v => { Password = new SecureString(); foreach (var c in v) Password.AppendChar(c); });
                Add("path=", "Folder the diagnostics go to", v => DiagSettings.DestinationDirectory = v);
                Add("filename=", "File name of the diagnostics", v => DiagSettings.Filename = v);
                // Switch options test for null because Mono.Options passes null when a switch is
                // given in its turned-off form, such as "-upload-".
                Add("upload", "Upload the diagnostics", v => DiagSettings.IsUpload = v != null);
                Add("rrule=", "Recurrence rule (RFC 5545) of a scheduled diagnostics", v => RRule = v);
                Add("includebg", "Also test the reputation servers", v => IncludeBg = v != null);
                Add("bypassmetering", "Update without metering", v => BypassMetering = v != null);
                // Each -setting adds one name and value pair; repeating a name overwrites its
                // earlier value.
                Add("setting=", "A setting name=value to update", (k, v) => Settings[k] = v);
                AddProxy(BaseProxySetting.PROXY_SERVERKEY + "=", v => new ProxySetting_Server(v));
                AddProxy(BaseProxySetting.PROXY_PORTKEY + "=", v => new ProxySetting_Port(v));
                AddProxy(BaseProxySetting.PROXY_USERKEY + "=", v => new ProxySetting_User(v));
                AddProxy(BaseProxySetting.PROXY_PASSKEY + "=", v => new ProxySetting_Password(v));
                AddProxy("proxy.passwordencrypted=", v => new ProxySetting_PasswordEncrypted(v));
                AddProxy(BaseProxySetting.PROXY_BYPASSLOCALKEY + "=", v => new ProxySetting_BypassLocal(v));
                // The clear option takes no value, and its factory ignores the argument it
                // receives.
                AddProxy(BaseProxySetting.PROXY_CLEARKEY, v => new ProxySetting_Clear());
                Add("quiet", "Print only the result", v => Quiet = v != null);
                Add("help|?", "Show this help", v => Help = v != null);
            }

            private void Command(string prototype, string description)
            {
                Add(prototype, description, v =>
                {
                    // Trimming '=' turns a prototype such as "scan=" into "scan", the name
                    // CreateCommand switches on.
                    Commands.Add(prototype.TrimEnd('='));
                    Value = v;
                });
            }

            /// <summary>
            /// Proxy options make up one command; Commands holds "proxy" once however many are given.
            /// </summary>
            private void AddProxy(string prototype, Func<string, BaseProxySetting> setting)
            {
                Add(prototype, "Proxy setting (secured)", v =>
                {
                    // The check keeps "proxy" in the list once, so several proxy options still
                    // count as one command, but a proxy option alongside another command counts as
                    // two.
                    if (!Commands.Contains("proxy"))
                        Commands.Add("proxy");
                    Proxy.AddSetting(setting(v));
                });
            }
        }
    }
}

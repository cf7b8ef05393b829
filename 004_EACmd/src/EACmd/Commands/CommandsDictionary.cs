/*
 * Holds the command and event names exchanged with the service, and maps a command name to a label
 * for console and log messages. Command classes take their CommandText from these constants.
 * RunCommandBase passes CommandText through ToDisplayString when it reports that a command was
 * received or timed out.
 */
using System;

namespace EACmd.Commands
{
    public static class CommandsDictionary
    {
        /// <summary>
        /// The switch in ToDisplayString compares these with ordinal, case-sensitive equality, so a
        /// name in other casing falls to the default and is shown raw.
        /// </summary>
        public const string AssetScanCommand = "command.asset.refresh";
        public const string AgentInfoRefresh = "command.agent.info.refresh";
        public const string ChangeAccountToken = "command.engine.changeaccounttoken";
        public const string CommandEngineVersions = "command.engine.versions";
        public const string CommandUpgradeSoftware = "command.machine.plugin.updateparts";
        public const string DiagCommand = "command.service.diag";
        public const string ResetNebulaIdCommand = "command.reset.nebula.id";
        public const string TestConnectionsCommand = "command.test.connections";
        public const string SysPrepCommand = "command.sysprep";
        public const string ProtectionUpdateCommand = "command.protection.update.now";
        public const string ScheduleUserJobCommand = "command.schedule.userjob";
        public const string UpdateSettingCommand = "command.settings.update";
        /// <summary>
        /// Proxy changes use this name, which is separate from UpdateSettingCommand.
        /// </summary>
        public const string UpdateProxySettingCommand = "command.settings.updateappsettings";
        public const string GetMachineIdsCommand = "command.machineids.get";
        public const string HealthCheckCommand = "command.check.health";
        public const string ScanRightsCheckCommand = "command.check.scanrights";
        public const string CheckIfInProgressCommand = "command.check.inprogress";
        public const string VerifyUninstallPassword = "command.engine.verifypassword";
        public const string VerifyAccountTokenCommand = "command.engine.verifyaccounttoken";
        public const string UpdateSoftwareCommand = "command.machine.update.now";
        /// <summary>
        /// Listed with the commands, although its text starts with event.
        /// </summary>
        public const string MachineSyncNowCommand = "event.machine.sync";
        public const string UninstallCommand = "command.uninstall";
        public const string FirewallStopCommand = "command.firewall.stop";

        /// <summary>
        /// Outcome events the service reports about a command; none of them has a case in
        /// ToDisplayString.
        /// </summary>
        public const string EventCommandReceived = "event.command.received";
        public const string EventCommandFailure = "event.command.failure";
        public const string EventCommandSuccess = "event.command.success";
        /// <summary>
        /// Returns the input unchanged for any name without a case. That includes
        /// VerifyAccountTokenCommand, UninstallCommand, FirewallStopCommand, the three event names
        /// and command.service.stop, and a null input returns null. For example,
        /// command.check.health gives Health Check, while command.uninstall is shown as
        /// command.uninstall.
        /// </summary>
        public static string ToDisplayString(string command)
        {
            switch (command)
            {
                case AssetScanCommand:
                    return "Run Asset Scan";

                case AgentInfoRefresh:
                    return "Refresh Agent Info";

                case ChangeAccountToken:
                    return "Change Account Token";

                case CommandEngineVersions:
                    return "Get Versions";

                case CommandUpgradeSoftware:
                    return "Upgrade Software";

                case DiagCommand:
                    return "Diag";

                case ResetNebulaIdCommand:
                    return "Reset Nebula Ids";

                case TestConnectionsCommand:
                    return "Test Connections";

                case SysPrepCommand:
                    return "SysPrep";
                case ScheduleUserJobCommand:
                    return "Schedule User Job";

                case UpdateSettingCommand:
                    return "Update Setting";
                case UpdateProxySettingCommand:
                    return "Update Proxy Settings";

                case GetMachineIdsCommand:
                    return "Get Machine Ids";
                case HealthCheckCommand:
                    return "Health Check";
                case ScanRightsCheckCommand:
                    return "Scan Rights Check";
                case CheckIfInProgressCommand:
                    return "Check if In Progress";
                case VerifyUninstallPassword:
                    return "Verify Uninstall Password";
                case ProtectionUpdateCommand:
                    return "Protection Update";
                case UpdateSoftwareCommand:
                    return "Machine Update Now";
                case MachineSyncNowCommand: 
                    return "Sync Now";
                // Service control commands are matched by literal text that must agree with
                // RunSolsalixServiceCommand.
                case "command.service_control.stop":
                    return "Stop SOLSALIX Service";
                case "command.service_control.start":
                    return "Start SOLSALIX Service";
                default:
                    return command;
            }
        }
    }
}

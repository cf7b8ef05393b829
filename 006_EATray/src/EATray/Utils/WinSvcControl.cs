/*
 * Controls the protection service from the tray. The engine sets the status, password hash and
 * attempts on this object. DisplayLabel and IsAvailable derive from that status. Command checks
 * the user's authority through a password or a confirmation, then sends a start or stop command
 * chosen from the status on a worker task.
 */
using BribeTro;
using EATray.Interfaces;
using EATray.Logging;
using EATray.Views;
using Microsoft.Extensions.Logging;
using System;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;

namespace EATray.Utils
{
    /// <summary>
    /// Starts or stops the protection service from the special menu. When the engine has sent an
    /// anti-tamper password hash, the password dialog must be passed first (5 attempts, then it
    /// stays locked); without one, the user confirms.
    /// </summary>
    public class WinSvcControl : ICanControlWinSvc
    {
        private static readonly ILogger log = AppLog.LoggerFactory.CreateLogger<WinSvcControl>();
        private const string Title = "Protection service";
        private readonly ICommandIssuer _commandIssuer;

        public WinSvcControl(ICommandIssuer commandIssuer)
        {
            _commandIssuer = commandIssuer;
        }

        public string AntiTamperPasswordHash { get; set; }

        /// <summary>
        /// The password dialog receives this object, so this counter is shared with it.
        /// </summary>
        public int RemainingAttempts { get; set; } = 5;

        public ServiceControlStatusEnum ServiceControlStatus { get; set; }

        public string DisplayLabel
        {
            get
            {
                // Only Running and Stopping have their own labels. NotAvailable and every other
                // status show the start label.
                switch (ServiceControlStatus)
                {
                    case ServiceControlStatusEnum.Running:
                        return "Stop protection service";
                    case ServiceControlStatusEnum.Stopping:
                        return "Stopping protection service...";
                    default:
                        return "Start protection service";
                }
            }
        }

        public bool IsAvailable => ServiceControlStatus != ServiceControlStatusEnum.NotAvailable;

        public void Command()
        {
            // The status is read once, so the command matches what the user was asked about even
            // if the status changes while a dialog is open.
            var status = ServiceControlStatus;
            // While the service is stopping, no dialog appears and nothing is sent.
            if (status == ServiceControlStatusEnum.Stopping || !RequestElevationConfirmation())
            {
                return;
            }

            var command = new CommandContext
            {
                Command = status == ServiceControlStatusEnum.Running ? TrayCommands.ServiceControlStopCommand : TrayCommands.ServiceControlStartCommand,
                UuId = Guid.NewGuid().ToString(),
                InitiatingUserSID = WindowsIdentity.GetCurrent().User?.Value,
                UserJobId = Guid.NewGuid().ToString()
            };
            AppLog.Info(log, $"Sending {command.Command}");
            // Whether the send succeeded is not checked.
            Task.Run(() => _commandIssuer.Issue(command));
        }

        public bool RequestElevationConfirmation()
        {
            if (!string.IsNullOrEmpty(AntiTamperPasswordHash))
            {
                // Any non-empty hash requires the password dialog, which receives this object for
                // the hash and the attempts.
                return new PasswordDialog(this).ShowDialog() == true;
            }

            // The question reuses the menu label, for example "Stop protection service?".
            return new MessageDialog(Title, $"{DisplayLabel}?", MessageDialog.MessageBoxIcon.Warning, MessageDialog.MessageBoxButtons.YesNo).ShowDialog() == true;
        }
    }
}

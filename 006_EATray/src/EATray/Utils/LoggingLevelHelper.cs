/*
 * Sends the engine a command to change the agent's logging level on a worker task. It also offers
 * a mapping from that level to a log4net level.
 */
using BribeTro;
using EAEngine;
using EATray.Interfaces;
using EATray.Logging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Security.Principal;
using System.Threading.Tasks;

namespace EATray.Utils
{
    /// <summary>
    /// Switches the agent's logging level (command.logging.level.set); the engine echoes the new
    /// level back to the tray.
    /// </summary>
    public class LoggingLevelHelper : ICanSetLoggingLevel
    {
        private static readonly ILogger log = AppLog.LoggerFactory.CreateLogger<LoggingLevelHelper>();

        public void SetLoggingLevel(BribeTro.LoggingLevel level)
        {
            // The data is a one-field JSON object holding the level's enum name, for example
            // {"value":"Debug"} for a level named Debug. The SID is null when the identity has no
            // user.
            var command = new CommandContext
            {
                Command = TrayCommands.SetLoggingLevelCommand,
                UuId = Guid.NewGuid().ToString(),
                InitiatingUserSID = WindowsIdentity.GetCurrent().User?.Value,
                UserJobId = Guid.NewGuid().ToString(),
                Data = JsonConvert.SerializeObject(new { value = level.ToString() })
            };
            AppLog.Info(log, $"Setting logging level to {level}");
            // The send's result is not checked; the log line above is the only trace of the
            // request.
            Task.Run(() => TrayPipeConnector.Instance.Send(command));
        }

        public static log4net.Core.Level ToLog4netLevel(BribeTro.LoggingLevel level) => LoggingLevelMapper.ToLog4netLevel(level);
    }
}

/*
 * Asks the engine for a diagnostics package and later tells the user where it went. CollectDiag
 * confirms with the user, then builds the command and sends it on a worker task. The static
 * ShowResult reads the engine's reply data. Both paths share the static prompt that the
 * constructor stores.
 */
using BribeTro;
using EATray.Interfaces;
using EATray.Logging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;

namespace EATray.Utils
{
    /// <summary>
    /// "Collect diagnostics" of the special menu: after the user confirms, asks the engine for a
    /// diagnostics package (command.service.diag); TrayViewModel shows where it was written when
    /// the engine reports success for this user.
    /// </summary>
    public class DiagCollector : ICanCollectDiag
    {
        private static readonly ILogger log = AppLog.LoggerFactory.CreateLogger<DiagCollector>();
        private const string Title = "Collect diagnostics";
        /// <summary>
        /// The field is static, so the prompt from the most recently constructed collector is the
        /// one ShowResult uses. Before any construction it is null, which is why ShowResult uses ?.
        /// on it.
        /// </summary>
        private static IUserPrompt _prompt;
        private readonly ICommandIssuer _commandIssuer;
        private readonly string _userSid;

        public DiagCollector(ICommandIssuer commandIssuer, IUserPrompt prompt, string userSid)
        {
            _commandIssuer = commandIssuer;
            _prompt = prompt;
            _userSid = userSid;
        }

        public void CollectDiag()
        {
            // The question runs on the calling thread, and declining sends nothing.
            if (!_prompt.Confirm(Title, "Collect diagnostic logs for this endpoint? This may take a few minutes."))
            {
                return;
            }

            // The data carries this user's temp folder.
            var command = new CommandContext
            {
                Command = TrayCommands.DiagCommand,
                UuId = Guid.NewGuid().ToString(),
                InitiatingUserSID = _userSid,
                UserJobId = Guid.NewGuid().ToString(),
                Data = JsonConvert.SerializeObject(new DiagData { UserTemp = Path.GetTempPath() })
            };

            // The send runs off the caller's thread. Only a failed send produces a message, shown
            // as an error; success is reported later through ShowResult.
            Task.Run(() =>
            {
                if (!_commandIssuer.Issue(command))
                {
                    AppLog.Warn(log, "Collect diagnostics could not be sent");
                    _prompt.Inform(Title, "Diagnostics could not be requested: the Endpoint Agent service is not reachable.", true);
                }
            });
        }

        /// <summary>
        /// The engine's reply carries the package's file in the command data.
        /// </summary>
        public static void ShowResult(string data)
        {
            // A null file, from bad JSON or a missing name, selects the generic message below.
            string file = null;
            try
            {
                var diag = JsonConvert.DeserializeObject<DiagData>(data ?? string.Empty);
                file = diag?.Filename;
                // Only a relative name is joined to the destination. For example, Filename
                // "diag.zip" with DestinationDirectory "C:\Temp" becomes "C:\Temp\diag.zip", while
                // a rooted name is kept as it is.
                if (!string.IsNullOrEmpty(file) && !Path.IsPathRooted(file) && !string.IsNullOrEmpty(diag.DestinationDirectory))
                {
                    file = Path.Combine(diag.DestinationDirectory, file);
                }
            }
            catch (JsonException e)
            {
                // Bad JSON is only logged at debug level; the user still gets the message without
                // a path.
                AppLog.Debug(log, "Diag result data", e);
            }

            _prompt?.Inform(Title, string.IsNullOrEmpty(file) ? "Diagnostic logs were collected." : $"Diagnostic logs were collected:\n{file}", false);
        }
    }
}

/*
 * Wraps a stored command string in a JSON request aimed at "SOLSALIXService" and hands it to the
 * caller's command issuer, reporting the outcome as an exit code.
 */
using System;
using BribeTro;
using Newtonsoft.Json;
using log4net;

namespace EACmd
{
    public class SOLSALIXServiceControlAction : ICommandLineAction
    {
        private readonly string commandString;
        private static readonly ILog log = LogManager.GetLogger("StartSOLSALIXServiceAction");

        public SOLSALIXServiceControlAction(string commandString)
        {
            this.commandString = commandString;
        }

        public ExitCode Execute(ICommandIssuer commandIssuer, string userSid)
        {
            ExitCode exitCode = ExitCode.Success;

            try
            {
                // Each call creates a new GUID job id, so repeated executions send distinct
                // requests.
                CommandContext context = new CommandContext
                {
                    Command = commandString, InitiatingUserSID = userSid, Data = "SOLSALIXService", UserJobId = Guid.NewGuid().ToString()
                };
                string request = JsonConvert.SerializeObject(context);
                commandIssuer.IssueCommand(request);
            }
            catch (Exception ex)
            {
                // Any exception from serializing or issuing is logged with the command and
                // returned as UnknownError rather than rethrown.
                log.Error("Could not execute \"" + commandString + "\"", ex);
                exitCode = ExitCode.UnknownError;
            }

            return exitCode;
        }
    }
}

/*
 * Asks the service whether another run of a given command is in progress. It sends that command's
 * name as the context data, along with the user's SID. Replies are handled by
 * RunCommandWithResponse: a failure event fails the command and a success event ends the wait.
 */
using BribeTro;
using EACmd.Pipes;

namespace EACmd.Commands
{
    public class RunCheckIfInProgressCommand : RunCommandWithResponse
    {
        private readonly string _commandToCheck;
       
        public override bool IsSecuredCommand => false;
        public override string CommandText => CommandsDictionary.CheckIfInProgressCommand;

        protected override string CommandDescription => "Check if other scan is in progress";

        public RunCheckIfInProgressCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser,
            string userSid, string commandToCheck, int timeout = 30)
            : base(pipeService, envelopeParser, userSid, timeout)
        {
            _commandToCheck = commandToCheck;
        }

        /// <summary>
        /// Replaces the base context only to add Data, and a new job id is generated on each call.
        /// </summary>
        protected override CommandContext GetContext()
        {
            return new CommandContext
            {
                Command = CommandText,
                InitiatingUserSID = _userSid,
                UserJobId = GenerateNewUserJobId(),
                Data = _commandToCheck
            };
        }
    }
}

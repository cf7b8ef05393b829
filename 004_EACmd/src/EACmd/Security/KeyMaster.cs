/*
 * Holds a command together with the secure password given for it; both are set in the constructor
 * and cannot be changed.
 */
using System.Security;
using EACmd.Commands.Interface;

namespace EACmd.Security
{
    public class KeyMaster : IAmTheKeyMaster
    {
        public IRunACommand Command { get; }
        public SecureString SecurePassword { get; }

        public KeyMaster(IRunACommand command, SecureString securePassword)
        {
            Command = command;
            SecurePassword = securePassword;
        }
    }
}

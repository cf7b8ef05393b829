/*
 * Contract that supplies a command to run together with a secure password.
 */
using EACmd.Commands.Interface;
using System.Security;

namespace EACmd.Security
{
    public interface IAmTheKeyMaster
    {
        IRunACommand Command { get; }
        SecureString SecurePassword { get; }
    }
}

/*
 * Contract that decides whether to let a caller through, given a key master and a maximum number
 * of attempts.
 */
namespace EACmd.Security
{
    public interface IAmTheGateKeeper
    {       
        bool ShallYouPass(IAmTheKeyMaster keyMaster, int maximumAttempts);
    }
}

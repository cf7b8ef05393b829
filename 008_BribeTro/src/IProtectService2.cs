/*
 * Contract to read protection state and set it, with SetProtection returning one of four
 * ProtectionResult outcomes.
 */
namespace BribeTro
{
    public enum ProtectionResult
    {
        Protected = 0,
        Unprotected = 1,
        RequiresProcessProtection = 2,
        WarnOnELAMFailure = 3
    }

    public interface IProtectService2
    {
        bool IsProtected { get; }

        ProtectionResult SetProtection(bool protection);
    }
}

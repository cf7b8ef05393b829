/*
 * No member has an explicit value, so the values are 0 to 3 in declaration order, and reordering
 * the members changes them.
 */
namespace EAEngine.Policies
{
    public enum PolicyType
    {
        LatestPolicy,
        BackupPolicy,
        BasicPolicy,
        RegistrationFailurePolicy
    }
}

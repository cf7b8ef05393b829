/*
 * Contract for one integer value kept under a registry key; GetValue returns a nullable int, so it
 * can report that no value is present.
 */
namespace EAEngine.Policies
{
    public interface IRegistryHandler
    {
        string RegistryKeyName { get; }
        bool OpenKey();
        int? GetValue();
        bool SetValue(int timeout);
        bool RemoveValue();
        bool ValueNameExists();
    }
}

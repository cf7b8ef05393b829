/*
 * Engine-side view of the JWT, policy, account, group, version and machine name strings, with
 * registration and unregistration of IExtraDetailsHandler callbacks.
 */
namespace BribeTro
{
    public interface IEAEngineHasExtraDetails
    {
        string NebulaJWT { get; }
        string PolicyEtag { get; }
        string PolicyId { get; }
        string AccountId { get; }
        string GroupId { get; }
        string EngineVersion { get; }
        string MachineName { get; }

        void RegisterForNotification(IExtraDetailsHandler handler);
        void UnRegisterForNotification(IExtraDetailsHandler handler);
    }
}

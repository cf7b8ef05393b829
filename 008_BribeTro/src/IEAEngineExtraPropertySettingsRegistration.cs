using System;

namespace BribeTro
{
    /// <summary>
    /// Engine treats settings from ExtraPropertySettings as keys.
    /// This registration is useful for non serializable key-value pairs, which
    /// do not have class representation. The developer chooses the "structure" or "format"
    /// of key value, where the key by itself identifies the registration.
    /// </summary>
    public interface IEAEngineExtraPropertySettingsRegistration
    {
        /// <summary>
        /// returns: cookie
        /// </summary>
        Guid RegisterPropertyChangedForNotification(IExtraPropertySettingsHandler handler);

        /// <summary>
        /// The cookie must come from the matching Register call.
        /// </summary>
        void UnregisterPropertyChangedForNotification(Guid cookie);
    }
}

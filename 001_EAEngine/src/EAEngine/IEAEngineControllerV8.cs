using EAControllerDomain;

namespace EAEngine
{
    /// <summary>
    /// Interface EAEngine controller v8
    /// </summary>
    public interface IEAEngineControllerV8 : IEAEngineControllerV7
    {
        /// <summary>
        /// Check whether or not support tool is uninstalling
        /// </summary>
        bool IsSupportToolUninstalling();
    }
}

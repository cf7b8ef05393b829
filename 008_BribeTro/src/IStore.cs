using System.Collections.Generic;

namespace BribeTro
{
    /// <summary>
    /// Interface to access the local store of all known client settings, including WAP and service status. 
    /// This is the object that all plugins should use to obtain the latest settings, saved from the most
    /// current configuration payload.
    /// </summary>
    public interface IStore<T>
    {
        /// <summary>
        /// Load the store
        /// </summary>
        /// <returns>Return list of known consumers</returns>
        IEnumerable<T> Load();

        /// <summary>
        /// Save the store
        /// </summary>
        /// <returns>Whether the request succeeded or failed</returns>
        bool Save(IEnumerable<T> list);
    }
}

using NebulaCommunication.Auth;
using System;
using System.Collections.Generic;
using log4net;

namespace EAEngine.Configuration
{
    /// <summary>
    /// IAuthTokenSettingsStore that synchronizes access to the internal settings store.
    /// </summary>
    public class AuthTokenSettingsStore : IAuthTokenSettingsStore
    {
        /// <summary>
        /// All access goes through the sync lock so concurrent saves and loads do not overlap.
        /// </summary>
        private readonly ISettingsStore store;
        private readonly object sync = new object();

        /// <summary>Create a new instance of AuthTokenSettingsStore.</summary>
        /// <param name="store">Settings store</param><exception cref="ArgumentNullException"><paramref>
        ///                <name>store</name>
        ///             </paramref>is null.</exception>
        public AuthTokenSettingsStore(ISettingsStore store)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }
            this.store = store;
        }

        /// <summary>
        /// Synchronized save to underlying ISettingsStore.
        /// </summary>
        /// <param name="settings">Settings to save.</param>
        /// <exception cref="System.InvalidOperationException">If the settings name is not set.</exception>
        public void Save(Dictionary<string, string> settings)
        {
            // Only this wrapper's calls are serialized; other users of the same store are not
            // locked.
            lock (this.sync)
            {
                this.store.Save(settings);
            }
        }

        /// <summary>
        /// Synchronized load from underlying ISettingsStore.
        /// </summary>
        /// <returns>The current settings.</returns>
        /// <exception cref="System.IO.FileNotFoundException">If the settings file was not found.</exception>
        public Dictionary<string, string> Load()
        {
            Dictionary<string, string> settings;
            lock (this.sync)
            {
                settings = this.store.Load();
                // A null load becomes an empty dictionary, so callers never get null.
                if (settings == null)
                {
                    settings = new Dictionary<string, string>();
                }
            }
            return settings;
        }
    }
}

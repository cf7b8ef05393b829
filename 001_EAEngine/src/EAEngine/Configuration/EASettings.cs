using log4net;
using System;
using System.Collections.Generic;

namespace EAEngine.Configuration
{
    /// <summary>
    /// Adapts an ISettingsStore into a dictionary-like interface.
    /// </summary>
    public class EASettings : IEASettings
    {
        private readonly ISettingsStore settingsStore;
        /// <summary>
        /// Starts empty, and the store's Refresh may replace the reference through ref.
        /// </summary>
        private Dictionary<string, string> settings = new Dictionary<string, string>();
        private static readonly ILog log = LogManager.GetLogger("EASettings");

        /// <summary>
        /// Create a new view into the persistent settings.
        /// </summary>
        /// <param name="settingsStore">Settings store containing settings (EAStore, NebulaStore, etc..).</param>
        public EASettings(ISettingsStore settingsStore)
        {
            // The store is loaded at construction time, so a failing store throws here.
            this.settingsStore = settingsStore ?? throw new ArgumentNullException("settingsStore");
            this.Refresh();
        }

        /// <summary>
        /// The effective copy constructor.
        /// </summary>
        /// <param name="previous">The old settings object.</param>
        /// <param name="settingsStore">The new settings store.</param>
        private EASettings(EASettings previous, ISettingsStore settingsStore)
        {
            if (settingsStore == null)
            {
                throw new ArgumentNullException("settingsStore");
            }

            this.settingsStore = settingsStore;
            // A shallow copy of the dictionary, so later Set or Remove calls do not affect the
            // original instance.
            this.settings = new Dictionary<string, string>(previous.settings);
        }

        /// <summary>
        /// Make copy of the settings, but with the new settings store.
        /// </summary>
        /// <returns></returns>
        public EASettings Copy(ISettingsStore store)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }

            return new EASettings(this, store);
        }

        /// <summary>
        /// Enumerates over all the setting keys in the collection.
        /// </summary>
        public IEnumerable<string> AllSettingKeys
        {
            get
            {
                // Live key view; modifying settings while enumerating it throws.
                return settings.Keys;
            }
        }

        /// <summary>
        /// Returns true if the specified key is present in the settings collection.
        /// </summary>
        /// <param name="key">Setting key.</param>
        /// <returns>True if present.</returns>
        public bool Contains(string key)
        {
            return settings.ContainsKey(key);
        }

        /// <summary>
        /// Remove a key from the collection.
        /// </summary>
        /// <param name="key">Setting key.</param>
        public void Remove(string key)
        {
            // Changes stay in memory only until Save.
            this.settings.Remove(key);
        }

        /// <summary>
        /// Set the value of a setting.
        /// </summary>
        /// <param name="key">Setting key</param>
        /// <param name="value">Setting value</param>
        public void Set(string key, string value)
        {
            // Adds a new key or overwrites an existing one; a null key throws.
            this.settings[key] = value;
        }

        /// <summary>
        /// Get the value of a setting.
        /// </summary>
        /// <param name="key">Setting key</param>
        /// <returns>Setting value</returns>
        public string Get(string key)
        {
            string result;
            // A missing key yields null rather than throwing.
            this.settings.TryGetValue(key, out result);
            return result;
        }

        /// <summary>
        /// Persist the settings to the store.
        /// </summary>
        public void Save()
        {
            this.settingsStore.Save(this.settings);
        }

        /// <summary>
        /// Refresh the settings collection.
        /// </summary>
        public void Refresh()
        {
            // Passed by ref so the store can swap in a new dictionary; unsaved in-memory changes
            // may be lost.
            this.settingsStore.Refresh(ref this.settings);
        }
    }
}

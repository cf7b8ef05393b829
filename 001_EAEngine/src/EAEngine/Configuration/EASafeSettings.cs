/*
 * Wraps EASettings in typed getters and savers that all go through the private Save or
 * RemoveSetting, each under one lock. Every value is stored as text. Integers and dates use
 * invariant culture, dates use the round-trip "o" format, and booleans and enums use ToString.
 * Reads return null when a key is missing or cannot be parsed. Saving a null value deletes the
 * key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BribeTro;
using EAEngine.Utils;
using log4net;

namespace EAEngine.Configuration
{
    /// <summary>
    /// Typed, thread-safe access to the engine's settings (EASettings over the encrypted store).
    /// Every write is saved at once unless the caller defers it; deferred writes are saved with
    /// the next one that is not deferred.
    /// </summary>
    internal class EASafeSettings : MarshalByRefObject, IEASafeSettings, ISafeDeferrableSettingsShared
    {
        /// <summary>
        /// Minutes. GetDownloadTimeout falls back to the default, and IncrementDownloadTimeout adds
        /// the step and clamps to the maximum.
        /// </summary>
        private const int DefaultDownloadTimeoutMinutes = 10;
        private const int DownloadTimeoutStepMinutes = 5;
        private const int MaxDownloadTimeoutMinutes = 60;
        private static readonly ILog log = LogManager.GetLogger("EASafeSettings");
        private readonly EASettings settings;
        private readonly ISettingsStore store;
        /// <summary>
        /// Keys changed in memory whose write has not yet called settings.Save.
        /// </summary>
        private readonly HashSet<string> deferred = new HashSet<string>();
        /// <summary>
        /// Guards both settings and deferred, so a value change and its deferred-or-save decision
        /// happen together.
        /// </summary>
        private readonly object sync = new object();

        public EASafeSettings(EASettings settings, ISettingsStore store)
        {
            this.settings = settings;
            this.store = store;
        }

        /// <summary>
        /// A null lease lets the remoting proxy live for the whole AppDomain instead of
        /// disconnecting when a lease expires.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public IEnumerable<string> AllSettingKeys
        {
            // Copied under the lock, so callers enumerate a snapshot without holding sync.
            get { lock (sync) return settings.AllSettingKeys.ToList(); }
        }

        public IEnumerable<string> AllDeferredSettingKeys
        {
            get { lock (sync) return deferred.ToList(); }
        }

        public bool IsDeferSettingsPending
        {
            get { lock (sync) return deferred.Any(); }
        }

        public bool ContainsSetting(string settingKey)
        {
            lock (sync) return settings.Contains(settingKey);
        }

        public bool SettingIsDeferred(string settingKey)
        {
            lock (sync) return deferred.Contains(settingKey);
        }

        public string GetSetting(string setting)
        {
            lock (sync) return settings.Get(setting);
        }

        public void SaveSetting(string setting, string value)
        {
            Save(setting, value, DeferSaveSettings.NoDefer);
        }

        public void RemoveSetting(string setting)
        {
            // Removal is never deferred: it drops the key from the deferred set and saves at once.
            lock (sync)
            {
                settings.Remove(setting);
                deferred.Remove(setting);
                settings.Save();
            }
        }

        private void Save(string key, string value, DeferSaveSettings defer)
        {
            lock (sync)
            {
                // Computed before the write, so it compares against the old value. For example,
                // DeferOnlyIfNotSaved writing "5" over a stored "5" counts as unchanged.
                var unchanged = settings.Contains(key) && settings.Get(key) == value;
                // A null value deletes the key instead of storing null. The typed savers rely on
                // this when they pass null.
                if (value == null)
                {
                    settings.Remove(key);
                }
                else
                {
                    settings.Set(key, value);
                }
                // DeferAlways always defers. DeferOnlyIfNotSaved defers only a real change, so an
                // unchanged write falls through to a full save. NoDefer always saves.
                if (defer == DeferSaveSettings.DeferAlways || (defer == DeferSaveSettings.DeferOnlyIfNotSaved && !unchanged))
                {
                    deferred.Add(key);
                    return;
                }
                // One save writes every pending change, so the whole deferred set is emptied, not
                // just this key.
                deferred.Clear();
                settings.Save();
            }
        }

        public string GetStringSetting(string key) => GetSetting(key);

        public void SaveStringSetting(string key, string value) => Save(key, value, DeferSaveSettings.NoDefer);

        public void SaveStringSetting(string key, string value, DeferSaveSettings deferSaveSettings) => Save(key, value, deferSaveSettings);

        public int? GetIntegerSetting(string key)
        {
            // A missing key yields null text, which TryParse rejects, so the result is null.
            // Non-numeric text such as "abc" also gives null.
            return int.TryParse(GetSetting(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : (int?)null;
        }

        public void SaveIntegerSetting(string key, int? value) => SaveIntegerSetting(key, value, DeferSaveSettings.NoDefer);

        public void SaveIntegerSetting(string key, int? value, DeferSaveSettings deferSaveSettings)
        {
            Save(key, value?.ToString(CultureInfo.InvariantCulture), deferSaveSettings);
        }

        public bool? GetBooleanSetting(string key)
        {
            // bool.TryParse ignores case, so the "True"/"False" written by ToString reads back.
            return bool.TryParse(GetSetting(key), out var value) ? value : (bool?)null;
        }

        public void SaveBooleanSetting(string key, bool? value) => SaveBooleanSetting(key, value, DeferSaveSettings.NoDefer);

        public void SaveBooleanSetting(string key, bool? value, DeferSaveSettings deferSaveSettings)
        {
            Save(key, value?.ToString(), deferSaveSettings);
        }

        public DateTime? GetDateTimeSetting(string key)
        {
            // RoundtripKind keeps the Kind written by "o", so a UTC value reads back as UTC.
            return DateTime.TryParse(GetSetting(key), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) ? value : (DateTime?)null;
        }

        public void SaveDateTimeSetting(string key, DateTime? value) => SaveDateTimeSetting(key, value, DeferSaveSettings.NoDefer);

        public void SaveDateTimeSetting(string key, DateTime? value, DeferSaveSettings deferSaveSettings)
        {
            // The "o" format carries the offset or Z suffix that the RoundtripKind parse above
            // relies on.
            Save(key, value?.ToString("o", CultureInfo.InvariantCulture), deferSaveSettings);
        }

        public void SavePolicyETag(string nebulaPolicyEtag) => SaveSetting(EASettingsKeys.PolicyETag, nebulaPolicyEtag);

        public void ClearPolicyETag() => RemoveSetting(EASettingsKeys.PolicyETag);

        public string GetPolicyETag() => GetSetting(EASettingsKeys.PolicyETag);

        public void SaveBackupPolicyETag(string nebulaPolicyEtag) => SaveSetting(EASettingsKeys.BackupPolicyETag, nebulaPolicyEtag);

        public void ClearBackupPolicyETag() => RemoveSetting(EASettingsKeys.BackupPolicyETag);

        public string GetBackupPolicyETag() => GetSetting(EASettingsKeys.BackupPolicyETag);

        public void SaveNebulaMachineID(string nebulaMachineID) => SaveSetting(EASettingsKeys.NebulaMachineId, nebulaMachineID);

        public string GetNebulaMachineID() => GetSetting(EASettingsKeys.NebulaMachineId);

        public void SaveMachineID(string machineID) => SaveSetting(EASettingsKeys.MachineId, machineID);

        public string GetMachineID() => GetSetting(EASettingsKeys.MachineId);

        public void SaveAgentInfo(string agentInfoJson) => SaveSetting(EASettingsKeys.AgentInfo, agentInfoJson);

        public string GetAgentInfoJson() => GetSetting(EASettingsKeys.AgentInfo);

        public string GetLicenseKey() => GetSetting(EASettingsKeys.LicenseKey);

        public void SaveLicenseKey(string licenseKey) => SaveSetting(EASettingsKeys.LicenseKey, licenseKey);

        public RetryThresholds? GetRetryThreshold()
        {
            // Enum.TryParse also accepts numeric text, so "1" maps to the member with value 1.
            return Enum.TryParse(GetSetting(EASettingsKeys.RetryThreshold), out RetryThresholds value) ? value : (RetryThresholds?)null;
        }

        /// <summary>
        /// A null threshold becomes a null string, and Save then removes the key.
        /// </summary>
        public void SaveRetryThreshold(RetryThresholds? threshold) => SaveSetting(EASettingsKeys.RetryThreshold, threshold?.ToString());

        public void SaveEngineCurrentUpdatingVersion(string version) => SaveSetting(EASettingsKeys.EngineUpdatingVersion, version);

        public string GetEngineCurrentUpdatingVersion() => GetSetting(EASettingsKeys.EngineUpdatingVersion);

        public void SaveServiceCurrentUpdatingVersion(string version) => SaveSetting(EASettingsKeys.ServiceUpdatingVersion, version);

        public string GetServiceCurrentUpdatingVersion() => GetSetting(EASettingsKeys.ServiceUpdatingVersion);

        public DateTime? GetLastRetryTime() => GetDateTimeSetting(EASettingsKeys.LastRetryTime);

        public void SaveLastRetryTime(DateTime? lastRetryTime) => SaveDateTimeSetting(EASettingsKeys.LastRetryTime, lastRetryTime);

        /// <summary>
        /// Minutes a download may take: 10 until a timeout raised it.
        /// </summary>
        public int GetDownloadTimeout()
        {
            // The default is used only when the value is missing or unparsable. Any stored integer
            // is returned as it is.
            return GetIntegerSetting(EASettingsKeys.DownloadTimeoutInMinutes) ?? DefaultDownloadTimeoutMinutes;
        }

        /// <summary>
        /// Each timeout adds 5 minutes, up to an hour.
        /// </summary>
        public void IncrementDownloadTimeout()
        {
            // Trace: 10 becomes 15, 55 becomes 60, and 60 stays 60. A stored 70 is lowered to 60
            // by the clamp.
            var timeout = Math.Min(GetDownloadTimeout() + DownloadTimeoutStepMinutes, MaxDownloadTimeoutMinutes);
            log.Info($"Download timeout is now {timeout} minutes");
            // Saved with NoDefer, so the new timeout and any deferred changes are written at once.
            SaveIntegerSetting(EASettingsKeys.DownloadTimeoutInMinutes, timeout);
        }

        /// <summary>
        /// Returns the store passed to the constructor, which this class only holds.
        /// </summary>
        public ISettingsStore GetSettingsStore() => store;
    }
}

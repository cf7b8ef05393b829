/*
 * Extends the shared settings contract with typed accessors over key-value settings. Policy tags,
 * backup policy tags, identifiers, agent info, license key and update versions each get a save and
 * get pair, with clear calls for the two tags. Generic SaveSetting, GetSetting, ContainsSetting
 * and RemoveSetting cover any other key, and GetSettingsStore hands out the underlying
 * ISettingsStore.
 */
using System.Collections.Generic;
using BribeTro;

namespace EAEngine.Configuration
{
    interface IEASafeSettings : ISafeAppConfigShared
    {
        IEnumerable<string> AllSettingKeys { get; }
        void SavePolicyETag(string nebulaPolicyEtag);
        void ClearPolicyETag();
        string GetPolicyETag();
        void SaveBackupPolicyETag(string nebulaPolicyEtag);
        void ClearBackupPolicyETag();
        string GetBackupPolicyETag();
        void SaveNebulaMachineID(string nebulaMachineID);
        string GetNebulaMachineID();
        bool ContainsSetting(string settingKey);
        void SaveSetting(string setting, string value);
        string GetSetting(string setting);
        void RemoveSetting(string setting);
        void SaveMachineID(string machineID);
        string GetMachineID();
        void SaveAgentInfo(string agentInfoJson);
        string GetAgentInfoJson();
        string GetLicenseKey();
        void SaveLicenseKey(string licenseKey);
        /// <summary>
        /// The retry threshold and the last retry time are nullable in both directions, so null is
        /// a valid value to save and to read back.
        /// </summary>
        Utils.RetryThresholds? GetRetryThreshold();
        void SaveEngineCurrentUpdatingVersion(string version);
        string GetEngineCurrentUpdatingVersion();
        void SaveServiceCurrentUpdatingVersion(string version);
        string GetServiceCurrentUpdatingVersion();
        void SaveRetryThreshold(Utils.RetryThresholds? threshold);
        System.DateTime? GetLastRetryTime();
        void SaveLastRetryTime(System.DateTime? lastRetryTime);
        int GetDownloadTimeout();
        /// <summary>
        /// IncrementDownloadTimeout takes no argument, so the implementation decides the step by
        /// which the value from GetDownloadTimeout grows.
        /// </summary>
        void IncrementDownloadTimeout();
        ISettingsStore GetSettingsStore();
    }
}

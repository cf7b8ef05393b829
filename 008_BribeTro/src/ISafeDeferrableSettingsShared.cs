/*
 * Mirrors the typed get and save methods of ISafeAppConfigShared, but each save takes a
 * DeferSaveSettings argument. It also adds key enumeration, a per-key deferred check and a flag
 * for pending deferred saves.
 */
using System;
using System.Collections.Generic;

namespace BribeTro
{
    public interface ISafeDeferrableSettingsShared
    {
        IEnumerable<string> AllSettingKeys { get; }

        IEnumerable<string> AllDeferredSettingKeys { get; }

        bool IsDeferSettingsPending { get; }

        bool ContainsSetting(string settingKey);

        /// <summary>
        /// Per-key counterpart to IsDeferSettingsPending and AllDeferredSettingKeys.
        /// </summary>
        bool SettingIsDeferred(string settingKey);

        string GetStringSetting(string key);

        void SaveStringSetting(string key, string value, DeferSaveSettings deferSaveSettings);

        int? GetIntegerSetting(string key);

        void SaveIntegerSetting(string key, int? value, DeferSaveSettings deferSaveSettings);

        bool? GetBooleanSetting(string key);

        void SaveBooleanSetting(string key, bool? value, DeferSaveSettings deferSaveSettings);

        DateTime? GetDateTimeSetting(string key);

        void SaveDateTimeSetting(string key, DateTime? value, DeferSaveSettings deferSaveSettings);
    }
}

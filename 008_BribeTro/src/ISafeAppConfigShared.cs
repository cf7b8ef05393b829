using System;

namespace BribeTro
{
    /// <summary>
    /// Every Save method treats null as delete, so a later Get on that key returns null, not a
    /// default. Get methods return null both when the key is absent and when the stored value
    /// cannot be read as the requested type, so null alone does not tell these cases apart.
    /// </summary>
    public interface ISafeAppConfigShared
    {
        /// <summary>
        /// Returns the value of the stored configuration. Should the value
        /// not exist, returns null.
        /// </summary>
        string GetStringSetting(string key);

        /// <summary>
        /// Saves the specified value to the given string setting. The setting
        /// will be created if it does not already exist. Note that if value is
        /// set to null, the setting will be deleted. 
        /// </summary>
        void SaveStringSetting(string key, string value);

        /// <summary>
        /// Returns the value of the stored configuration. Should the value 
        /// not exist, null will be returned.
        /// </summary>
        /// <returns>Null on error, or if the setting doesn't exist.</returns>
        int? GetIntegerSetting(string key);

        /// <summary>
        /// Saves the specified value to the given integer setting. The
        /// setting is created if it does not already exist. Note that if the
        /// value is set to null, this setting will be deleted.
        /// </summary>
        void SaveIntegerSetting(string key, int? value);

        /// <summary>
        /// Returns the value of the stored configuration.
        /// </summary>
        /// <returns>Null on error, or if the setting doesn't exist.</returns>
        bool? GetBooleanSetting(string key);

        /// <summary>
        /// Saves the setting to the bool setting. The setting is created if it
        /// does not already exist. Note that if the value is set to null, this
        /// setting will be deleted.
        /// </summary>
        void SaveBooleanSetting(string key, bool? value);

        /// <summary>
        /// Returns the value of the stored configuration. If the value of the
        /// setting can't be converted to a DateTime or if houldn't exist, null
        /// is  returned.
        /// </summary>
        DateTime? GetDateTimeSetting(string key);

        /// <summary>
        /// Saves the specified value to the given DateTime setting. The
        /// setting is created if it does not already exist. Note that if the
        /// value is set to null, this setting will be deleted.
        /// </summary>
        void SaveDateTimeSetting(string key, DateTime? value);
    }
}

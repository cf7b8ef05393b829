/*
 * Declares the settings contract used by the engine: reading, saving and pruning settings, and
 * fetching proxy details and the Sirius connection values.
 */
using BribeTro;

namespace EAEngine.Configuration
{
    internal struct SiriusData
    {
        public string Channel { get; set; }
        public string Token { get; set; }
        public string BaseAddress { get; set; }
        /// <summary>
        /// Joins base address, token and channel with single spaces, in that order.
        /// </summary>
        public override string ToString()
        {
            return $"{BaseAddress} {Token} {Channel}";
        }
    }

    internal interface IEASafeAppConfig
    {
        void SaveSetting(string appSettingsConfiguration, string value);
        string GetSetting(string appSettingsConfiguration);
        bool CleanConfig(string[] settingsToKeep, bool removeSettings, bool persist);
        string[] GetAllSettingsExcept(string[] keysToExclude);
        SettingsProxy GetProxyInfo();
        SiriusData GetSiriusConfigData();
    }
}

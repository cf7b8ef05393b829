/*
 * Collects the proxy settings given on one command line and checks that they form either a single
 * clear or a set of updates, never both. Each setting is stored under its Key. The first conflict
 * marks the whole change invalid, and later additions are then ignored. A caller checks IsValid
 * and IsEmpty, then reads GetSettingMode and GetProxySettings to build the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace EACmd.Commands
{
    public class ProxySettingsChange
    {
        internal class ProxyDictionary : Dictionary<string,BaseProxySetting>
        {
            /// <summary>
            /// Starts true; once false, it never becomes true again for this instance.
            /// </summary>
            public bool SettingsValid = true;

            /// <summary>
            /// Turns false only when the clear setting is added.
            /// </summary>
            public bool UpdateMode = true;

            public void AddSetting(string key, BaseProxySetting setting)
            {
                if (!SettingsValid)
                    return;
                // The change is invalid when clear arrives after any other setting, or any other
                // setting arrives after clear. Example: server then clear is invalid, and clear
                // then port is invalid, while clear alone is valid and switches to delete mode.
                if ((this.Count > 0 &&
                    (key.Equals(BaseProxySetting.PROXY_CLEARKEY, StringComparison.CurrentCultureIgnoreCase))) 
                    ||
                    ((!key.Equals(BaseProxySetting.PROXY_CLEARKEY, StringComparison.CurrentCultureIgnoreCase)) && 
                    (this.ContainsKey(BaseProxySetting.PROXY_CLEARKEY))))
                {
                    SettingsValid = false;
                    return;
                }
                if (key.Equals(BaseProxySetting.PROXY_CLEARKEY,StringComparison.CurrentCultureIgnoreCase))
                    UpdateMode = false;

                // A repeated key replaces the earlier setting, so the last value given wins.
                if(!this.ContainsKey(key))
                    this.Add(key,setting);
                else
                    this[key] = setting;
            }
        }

        ProxyDictionary settingMap = new ProxyDictionary();

        public void AddSetting(BaseProxySetting setting)
        {
            this.settingMap.AddSetting(setting.Key, setting);
        }

        public bool IsEmpty()
        {
            return this.settingMap.Count == 0;
        }

        public bool IsValid()
        {
            return this.settingMap.SettingsValid;
        }

        public string GetSettingMode()
        {
            return this.settingMap.UpdateMode ? "update" : "delete" ;
        }

        public Dictionary<string,string> GetProxySettings()
        {
            if (this.settingMap.ContainsKey(BaseProxySetting.PROXY_CLEARKEY))
            {
                // Clearing reports the five ClearSettings names, each with an empty value,
                // whatever values were given.
                return ProxySetting_Clear.ClearSettings.ToDictionary(a => a.EASettingName, b => string.Empty);
            }
            else
            {
                // Keys are EASettingName values. Because the map holds one setting per Key, the
                // two password types cannot both be present.
                return this.settingMap.Values.ToDictionary(a => a.EASettingName, b => b.Value);
            }
        }
    }
}

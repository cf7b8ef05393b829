/*
 * Settings store: edits stay in memory until Save writes them, and Refresh reloads them from the
 * file.
 */
using System.Collections.Generic;

namespace EACommon.Utils
{
    public interface IAppSettingsConfiguration
    {
        void Set(string key, string value);
        string Get(string key);
        void RemoveKey(string key);
        IEnumerable<string> AllSettingKeys { get; }
        void Save();
        void Refresh();
    }
}

/*
 * Minimal string key-value settings contract, with separate Save and Refresh calls for writing out
 * and reloading the entries.
 */
using System.Collections.Generic;
namespace EAEngine.Configuration
{
    public interface IEASettings
    {
        bool Contains(string key);
        void Set(string key, string value);
        string Get(string key);
        void Remove(string key);
        IEnumerable<string> AllSettingKeys { get; }
        void Save();
        void Refresh();
    }
}

/*
 * Persists the settings as one whole dictionary: Load returns one and Save writes one. Refresh
 * takes the caller's dictionary by ref, so it may replace the instance itself, and SetEncryptor
 * supplies the IEncryption used for the data.
 */
using BribeTro;
using System.Collections.Generic;
using System.ServiceProcess;

namespace EAEngine.Configuration
{
    public interface ISettingsStore
    {
        void Save(Dictionary<string, string> settings);
        Dictionary<string, string> Load();
        void Refresh(ref Dictionary<string, string> settings);
        void Clean();
        void SetEncryptor(IEncryption encryptor);
    }
}

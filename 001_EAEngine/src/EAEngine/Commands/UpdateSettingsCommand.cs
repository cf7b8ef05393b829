/*
 * Updates or deletes agent settings named in a command, validating values and sending each key to
 * the registry-backed app settings, the engine's own settings store, or both. Execute walks the
 * request's key map, with allowedSettings as the gate and the key's current presence in each store
 * deciding where to write. Delete also accepts the names of two data files and discards their
 * stores through CleanFile. After the loop it posts {success} to the engine. When nothing failed
 * and a key on IsRestartRequired's list was sent, it then restarts the service. RemoveRelatedKeys
 * clears fallback state tied to PullPlugins after a change.
 */
using EAEngine.SiriusIntegration;
using EAEngine.Utils;
using BribeTro;
using EAEngine.Configuration;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace EAEngine.Commands
{
    public class UpdateSettingsCommand : IEAEngineCommand
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("UpdateSettingsCommand");
        private const string SolsalixPluginSiriusChannel = "SOLSALIXPlugin_MB3PluginSiriusChannel";
        private const string QueueRequestsFileName = "queuedRequests.dat";

        private readonly CommandContext _command;
        private readonly IEAEngineInternal _engine;
        private readonly CancellationToken _cancelToken;

        /// <summary>
        /// Set by Execute and read again by IsRestartRequired after the loop, which is why the
        /// request is kept in a field.
        /// </summary>
        private UpdateSettings _updateSettings;

        /// <summary>
        /// File names that delete accepts even though they are not in allowedSettings; sending
        /// either one also makes a restart due.
        /// </summary>
        private readonly string[] EASettingsFiles = new string[] { "eaSettings.dat", QueueRequestsFileName };

        /// <summary>
        /// Keys that may be updated or deleted. PostRetryOverride is also the one key written or
        /// removed even when neither store holds it yet.
        /// </summary>
        private readonly HashSet<string> allowedSettings = new HashSet<string>
        {
            "PostRetryOverride",
            "InitialScanDate",
            "PullPlugins",
            "MB3PluginSiriusChannel",
            "SOLSALIXPlugin_MB3PluginSiriusChannel",
            "NCEPSiriusRing",
            "SiriusRing"
        };

        public string Description { get; } = "updating settings";

        internal UpdateSettingsCommand(IEAEngineInternal engine, CommandContext command, CancellationToken cancelToken)
        {
            _command = command;
            _engine = engine;
            _cancelToken = cancelToken;
        }

        public CommandCompletion Execute()
        {
            _engine.NebulaEvent("event.command.start", _command);

            if ((!String.IsNullOrEmpty(_command.Data)))
            {
                _updateSettings = JsonConvert.DeserializeObject<UpdateSettings>(_command.Data);
            }

            try
            {
                var bSuccess = false;
                var bFailed = false;
                if (_updateSettings.Action == "update")
                {
                    foreach (KeyValuePair<string, string> i in _updateSettings.Settings)
                    {
                        if (allowedSettings.Contains(i.Key))
                        {
                            var appSettings = _engine.GetAppSettingConfig();
                            // Presence is checked for each key, both under the fixed LocalMachine
                            // key and in engine.Settings; the combination picks the target store
                            // below.
                            bool keyExistsInApp = _engine.RegistryKeyExists(Registry.LocalMachine, "SOFTWARE\\Draberia\\EPA", i.Key);
                            bool keyExistsInEA = _engine.Settings.ContainsSetting(i.Key);

                            // A rejected value stops the loop with break, so later keys in the
                            // request are not applied; other failures only mark bFailed and the
                            // loop continues.
                            if (IsValueBlocked(i.Key, i.Value))
                            {
                                bFailed = true;
                                _log.Info($"Invalid value for EA Setting {i.Key}:{i.Value}");
                                break;
                            }
                            // When the key is present in both stores, both are written so they
                            // stay in agreement.
                            if (keyExistsInApp && keyExistsInEA)
                            {
                                _log.Info($"Setting EPA registry {i.Key}:{i.Value}");
                                appSettings.Set(i.Key, i.Value);
                                _log.Info($"Saving EA Settings {i.Key}:{i.Value}");
                                _engine.Settings.SaveSetting(i.Key, i.Value);

                            }
                            else if (keyExistsInApp)
                            {
                                _log.Info($"Setting EPA registry {i.Key}:{i.Value}");
                                appSettings.Set(i.Key, i.Value);
                            }
                            else if (keyExistsInEA || "PostRetryOverride" == i.Key)
                            {
                                _log.Info($"Saving EA Settings {i.Key}:{i.Value}");
                                _engine.Settings.SaveSetting(i.Key, i.Value);
                            }
                            else
                            {
                                bFailed = true;
                                _log.Info($"Key {i.Key} was not found");
                            }

                            // bFailed is never reset inside the loop, so once one key fails,
                            // RemoveRelatedKeys is skipped for every later key even if that key
                            // was written.
                            if (!bFailed)
                            {
                                RemoveRelatedKeys(i.Key);
                            }
                        }
                        else
                        {
                            bFailed = true;
                            _log.Info($"Not allowed to set EA Setting {i.Key}:{i.Value}");
                        }
                    }
                    if (!bFailed)
                    {
                        bSuccess = true;
                    }
                }
                else if (_updateSettings.Action == "delete")
                {
                    foreach (KeyValuePair<string, string> i in _updateSettings.Settings)
                    {
                        bool isFile = EASettingsFiles.Contains(i.Key);
                        // The non-short-circuit | evaluates both sides; a key passes if it is
                        // allowed or is one of the data file names.
                        if (allowedSettings.Contains(i.Key) | isFile)
                        {
                            if (isFile)
                            {
                                var storeFile = Path.Combine(_engine.DataFolder, i.Key);
                                // The store is discarded only if the file exists in the engine's
                                // data folder; a missing file fails the run.
                                if (File.Exists(storeFile))
                                {
                                    CleanFile(i.Key);
                                }
                                else
                                {
                                    bFailed = true;
                                    _log.Info($"File {storeFile} does not exists");
                                }
                                // A file entry needs no registry or settings handling, so move on
                                // to the next key.
                                continue;
                            }
                            var appSettings = _engine.GetAppSettingConfig();
                            bool keyExistsInApp = _engine.RegistryKeyExists(Registry.LocalMachine, "SOFTWARE\\Draberia\\EPA", i.Key);
                            bool keyExistsInEA = _engine.Settings.ContainsSetting(i.Key);
                            if (keyExistsInApp && keyExistsInEA)
                            {
                                _log.Info($"Setting EPA registry {i.Key} to empty");
                                // The registry value is emptied rather than deleted, while the
                                // engine's own setting is removed.
                                appSettings.Set(i.Key, string.Empty);
                                _log.Info($"Removing EA Setting {i.Key}");
                                _engine.Settings.RemoveSetting(i.Key);
                            }
                            else if (keyExistsInApp)
                            {
                                _log.Info($"Setting EPA registry {i.Key} to empty");
                                appSettings.Set(i.Key, string.Empty);
                            }
                            else if (keyExistsInEA || "PostRetryOverride" == i.Key)
                            {
                                _log.Info($"Removing EA Setting {i.Key}");
                                _engine.Settings.RemoveSetting(i.Key);
                            }
                            else
                            {
                                bFailed = true;
                                _log.Info($"Key {i.Key} was not found");
                            }

                            if (!bFailed)
                            {
                                RemoveRelatedKeys(i.Key);
                            }
                        }
                        else
                        {
                            bFailed = true;
                            _log.Info($"Not allowed to delete EA Setting {i.Key}:{i.Value}");
                        }
                    }
                    if (!bFailed)
                    {
                        bSuccess = true;
                    }
                }
                else
                {
                    // With an unknown action both flags stay false. success false is posted,
                    // Execute still returns Success, and a restart can still follow if the sent
                    // keys qualify.
                    _log.Error($"Undefined Action: updateSettings.Action");
                }

                const ExtendedResultTypes resultType = ExtendedResultTypes.UpdateSettingsResult;
                _engine.PostResultsToNebulaAsync(_command, resultType.ToResultType(), JsonConvert.SerializeObject(new { success = bSuccess }));

                // IsRestartRequired looks at every key in the request, not only those applied, and
                // runs only when no key failed.
                if (!bFailed && IsRestartRequired())
                {
                    _engine.RestartService("command.settings.update", false);
                }
                // Success means the command ran; per-key failures show up only in the posted
                // result.
                return CommandCompletion.Success();
            }
            catch (Exception e)
            {
                return CommandCompletion.Errors($"Unable to update settings due to error: {e.Message}.");
            }
        }

        private void RemoveRelatedKeys(string key)
        {
            try
            {
                // Changing or deleting PullPlugins also drops the fallback engine version and the
                // fallback and failed package lists.
                if (key == "PullPlugins")
                {
                    _log.Info($"Removing EA Setting {nameof(EASettingsKeys.PluginsFallbackEngineVersion)}");
                    _engine.Settings.RemoveSetting(nameof(EASettingsKeys.PluginsFallbackEngineVersion));
                    _log.Info($"Removing EA Setting {nameof(EASettingsKeys.FallbackPackages)}");
                    _engine.Settings.RemoveSetting(nameof(EASettingsKeys.FallbackPackages));
                    _log.Info($"Removing EA Setting {nameof(EASettingsKeys.FailedPackages)}");
                    _engine.Settings.RemoveSetting(nameof(EASettingsKeys.FailedPackages));
                }
            }
            catch (Exception ex)
            {
                // Errors here are only logged at debug level, so a cleanup failure never fails the
                // command.
                _log.Debug($"Unable to remove related keys for {key} => {ex}");
            }
        }

        private bool IsValueBlocked(string key, string value)
        {
            try
            {
                // The nameof expressions give the bare member names, which match the keys in
                // allowedSettings; the plugin channel key has no such member and uses the
                // constant.
                if ((nameof(EASettingsKeys.SiriusRing) == key || nameof(EASettingsKeys.NCEPSiriusRing) == key || nameof(EASettingsKeys.MB3PluginSiriusChannel) == key || SolsalixPluginSiriusChannel == key))
                {
                    // Channel keys accept only values contained in
                    // SiriusWrapper.ValidSiriusChannels.
                    if (!SiriusWrapper.ValidSiriusChannels.Contains(value))
                    {
                        return true;
                    }
                }
                if (nameof(EASettingsKeys.PullPlugins) == key)
                {
                    // A blank PullPlugins value is allowed; otherwise it must parse as a Version,
                    // so "1.2.3" passes and "latest" is blocked.
                    if (String.IsNullOrWhiteSpace(value))
                    {
                        return false;
                    }
                    if (!Version.TryParse(value, out var version))
                    {
                        return true;
                    }
                }
                if (nameof(EASettingsKeys.InitialScanDate) == key)
                {
                    // InitialScanDate must be in the round-trip "o" layout under invariant
                    // culture, as DateTime.ToString("o") produces; any other layout is blocked.
                    if (!DateTime.TryParseExact(value, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    {
                        return true;
                    }
                }
                if (nameof(EASettingsKeys.PostRetryOverride) == key)
                {
                    // PostRetryOverride must parse as an int, so "5" passes while "five" or "5.5"
                    // is blocked.
                    if (!int.TryParse(value, out _))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any exception during validation counts as a blocked value.
                _log.Debug($"Unable to validate {key}={value} => {ex}");
                return true;
            }
        }

        private bool IsRestartRequired()
        {
            // A request with no settings map never triggers a restart.
            if (_updateSettings?.Settings == null)
            {
                return false;
            }
            foreach (KeyValuePair<string, string> i in _updateSettings.Settings)
            {
                if (nameof(EASettingsKeys.SiriusRing) == i.Key || nameof(EASettingsKeys.NCEPSiriusRing) == i.Key || nameof(EASettingsKeys.MB3PluginSiriusChannel) == i.Key || SolsalixPluginSiriusChannel == i.Key || nameof(EASettingsKeys.PullPlugins) == i.Key || EASettingsFiles.Contains(i.Key))
                {
                    return true;
                }
            }
            return false;
        }

        private void CleanFile(string key)
        {
            if (key == "eaSettings.dat")
            {
                _log.Debug("Attempting to discard store for eaSettings.dat");
                // eaSettings.dat is discarded through the engine's CleanEaSettings rather than by
                // deleting the file here.
                _engine.CleanEaSettings();
                _log.Debug("eaSettings.dat store was discarded");
                return;
            }
            if (key == QueueRequestsFileName)
            {

                _log.Debug($"Attempting to discard store queuedRequests.dat");
                // If WebClientStore is null, the queue store is left as it is and this is only
                // logged; Execute does not count it as a failure.
                if (_engine.WebClientStore != null)
                {
                    _engine.WebClientStore.EmptyStore();
                    _log.Debug("queuedRequests.dat store was discarded");
                    return;
                }
                _log.Debug("queuedRequests.dat store could not be discarded");
            }
        }
    }
}

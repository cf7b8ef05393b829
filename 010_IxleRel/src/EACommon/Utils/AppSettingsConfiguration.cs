/*
 * Stores application settings as encrypted string values under one fixed HKEY_LOCAL_MACHINE subkey
 * and reads them back decrypted. Set and Get pass each value through Protect and Unprotect, which
 * use Windows DPAPI at machine scope with a fixed entropy and keep the result as Base64 text.
 * ImportAppConfigSettings fills the subkey once from the executable's appSettings. CleanConfig
 * blanks or deletes values that are not on a keep list, and SaveDecryptedRegistrySettings dumps
 * every value, decrypted, to a JSON file. GetSiriusConfigData reads three settings through Get and
 * supplies defaults, and the registry methods log their failures instead of throwing.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace EACommon.Utils
{
    public class AppSettingsConfiguration : KeyValueConfigurationCollection, IAppSettingsConfiguration
    {
        /// <summary>
        /// Set only by ImportAppConfigSettings, from the appSettings section of the opened
        /// executable configuration.
        /// </summary>
        private KeyValueConfigurationCollection _appSettings;
        /// <summary>
        /// Set only by ImportAppConfigSettings, when it opens the executable configuration.
        /// </summary>
        private IConfiguration _configuration;
        private readonly IConfigurationManager _configurationManager;
        private readonly IDirectoryWrapCommon _directory;
        private readonly IFileWrapCommon _file;
        private readonly IPathWrapCommon _path;
        private readonly IProcess _process;
        private readonly IRegistry _registry;
        /// <summary>
        /// Path, relative to HKEY_LOCAL_MACHINE, of the single subkey that Set, Get, CleanConfig,
        /// ImportAppConfigSettings and the JSON export all open or create.
        /// </summary>
        private const string _settingsKeyName = "SOFTWARE\\Draberia\\EPA";

        // list of settings for each property
        public const string AccountToken = "AccountToken";
        public const string NebulaUri = "NebulaUri";

        public const string ProxyServer = "Proxy.Server";
        public const string ProxyPort = "Proxy.Port";
        public const string ProxyUser = "Proxy.User";
        public const string ProxyPassword = "Proxy.Password";
        public const string ProxyPasswordEncrypt = "Proxy.PasswordEncrypt";
        public const string ProxyBypassOnLocal = "Proxy.BypassOnLocal";

        public const string SiriusToken = "SiriusToken";
        public const string SiriusUri = "SiriusUri";
        /// <summary>
        /// The registry value name read for the channel is SiriusRing, so the constant's name and
        /// its string differ here.
        /// </summary>
        public const string SiriusChannel = "SiriusRing";
        public const string MB3PluginSiriusChannel = "MB3PluginSiriusChannel";

        public const string ArkUri = "ArkUri";

        public const string NebulaMachineId = "NebulaMachineId";
        public const string InitialScanDate = "InitialScanDate";
        public const string RegistrationStatus = "RegistrationStatus";

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance thread-safely on first access,
        /// through the private constructor and its production wrappers.
        /// </summary>
        private static readonly Lazy<AppSettingsConfiguration> _lazy = new Lazy<AppSettingsConfiguration>(() => { return new AppSettingsConfiguration(); });
        private static readonly ILog _log = LogManager.GetLogger("AppSettingsConfiguration");

        public static AppSettingsConfiguration Instance
        {
            get { return _lazy.Value; }
        }

        /// <summary>
        /// Explicit interface member, so code that holds only the interface reaches the same
        /// singleton.
        /// </summary>
        AppSettingsConfiguration IAppSettingsConfiguration.Instance
        {
            get
            {
                return _lazy.Value;
            }
        }

        /// <summary>
        /// Binds the concrete configuration, process, file system and registry wrappers.
        /// </summary>
        private AppSettingsConfiguration() : this(new ConfigurationManagerWrap(), new ProcessWrapper(), new DirectoryWrapCommon(), new FileWrapCommon(), new PathWrapCommon(), new RegistryWrap()) { }


        /// <summary>
        /// Passed as extra entropy to both ProtectedData calls. Data protected with one entropy
        /// sequence cannot be unprotected with another, so changing these bytes makes every stored
        /// value unreadable.
        /// </summary>
        byte[] _entropy = Encoding.ASCII.GetBytes("ENTROPY_PLACEHOLDER");
        /// <summary>
        /// At machine scope, any account on this computer can unprotect the values, but a copy of
        /// the registry data taken to another machine cannot be decrypted there.
        /// </summary>
        DataProtectionScope _scope = DataProtectionScope.LocalMachine;

        /// <summary>
        /// Takes every wrapper as a parameter, so code in the assembly can supply its own
        /// implementations in place of the real system calls.
        /// </summary>
        internal AppSettingsConfiguration(IConfigurationManager configurationManager, IProcess process, IDirectoryWrapCommon directoryWrap, IFileWrapCommon fileWrap, IPathWrapCommon pathWrap, IRegistry registryWrap)
        {
            _configurationManager = configurationManager;
            _process = process;
            _directory = directoryWrap;
            _file = fileWrap;
            _path = pathWrap;
            _registry = registryWrap;
        }

        /// <summary>
        /// Creates the subkey if it is absent and writes the protected value as REG_SZ. A null or
        /// empty value is stored as an empty string, which Get returns unchanged. Failures are only
        /// logged, so the caller gets no sign that nothing was saved.
        /// </summary>
        public void Set(string key, string value)
        {
            _log.Info("Setting value for '" + key + "'");
            try
            {
                using (var subKeyWrap = _registry.LocalMachine.CreateSubKey(_settingsKeyName))
                {
                    subKeyWrap?.SetValue(key, Protect(value), RegistryValueKind.String);
                }
            }
            catch (Exception e)
            {
                _log.Error("An error occurred while setting " + key, e);
            }
        }

        /// <summary>
        /// Returns the decrypted value. It returns an empty string when the subkey or the value is
        /// missing, because Unprotect maps null to empty. It returns null only after a caught
        /// exception, for example when the stored text is not Base64 or was protected with other
        /// entropy, scope or machine.
        /// </summary>
        public string Get(string key)
        {
            string returnValue = null;
            try
            {
                using (var rawValue = _registry.LocalMachine.OpenSubKey(_settingsKeyName))
                {
                    returnValue = Unprotect(rawValue?.GetValue(key)?.ToString());
                }
            }
            catch (Exception e)
            {
                _log.Error("An error occurred while getting " + key, e);
            }
            return returnValue;
        }

        /// <summary>
        /// Builds a JSON object by string concatenation: the key's full name plus a values array of
        /// name, kind and decrypted value entries. JToken then parses and re-serializes the text to
        /// give indented output.
        /// </summary>
        public void SaveDecryptedRegistrySettings(string fileName)
        {
            var jsonEaSettings = new StringBuilder();
            try
            {
                // Doubles every backslash so the registry path stays valid inside a JSON string
                // literal, for example one separator becomes two.
                var jsonName = (_registry.LocalMachine.Name + "\\" + _settingsKeyName).Replace(@"\", @"\\");
                jsonEaSettings.Append("{\"name\":\"" + jsonName + "\",\"values\": [");
                using (var key = _registry.LocalMachine.OpenSubKey(_settingsKeyName))
                {
                    var rawValuesList = key?.GetValueNames()?.ToList();
                    // A missing subkey leaves the values array empty, but the file is still
                    // written with the name.
                    if (rawValuesList != null)
                    {
                        foreach (var rawValue in rawValuesList)
                        {
                            var valueContent = key?.GetValue(rawValue)?.ToString();
                            var valueKind = key?.GetValueKind(rawValue).ToString();
                            // Every value goes through Unprotect, whatever its kind. One value
                            // that fails to decrypt aborts the whole export, so no file is
                            // written.
                            jsonEaSettings.Append("{\"value_name\" : \"" + rawValue + "\", \"value_kind\" : \"" + valueKind +
                                                  "\", \"value\" : \"" + Unprotect(valueContent) + "\"},");
                        }
                    }
                }

                jsonEaSettings.Append("]}");
                var parsedJson = JToken.Parse(jsonEaSettings.ToString()).ToString();
                // Overwrites any existing file at fileName.
                System.IO.File.WriteAllText(fileName, parsedJson);
            }
            catch (Exception e)
            {
                _log.Error("An error occurred while saving decrypted EA registry settings JSON file", e);
            }
        }

        /// <summary>
        /// Each value not named in settingsToKeep is deleted when removeSettings is true and
        /// otherwise overwritten with an empty string. For stored values A, B and C with keep list
        /// {B}, A and C are cleaned and the method returns true. It returns false when the subkey
        /// is missing or empty, when nothing needs cleaning, or when an error occurs before any
        /// change.
        /// </summary>
        public bool CleanConfig(string[] settingsToKeep, bool removeSettings = false, bool persist = false)
        {
            var boolFlag = false;
            try
            {
                var valuesListToKeep = settingsToKeep;
                List<string> valuesList;
                using (var openedKey = _registry.LocalMachine.OpenSubKey(_settingsKeyName))
                {
                    valuesList = openedKey?.GetValueNames()?.ToList();
                }
                if (valuesList == null || !valuesList.Any())
                {
                    _log.Warn("Configuration contains no application settings currently.");
                    return boolFlag;
                }

                // Except compares names with ordinal, case-sensitive equality and drops
                // duplicates. A null keep list makes it throw, and the catch below turns that into
                // false.
                var valuesToClean = valuesList?.Except(valuesListToKeep);
                if (valuesToClean == null || !valuesToClean.Any())
                {
                    _log.Info("No settings were found to be cleaned");
                    return boolFlag;
                }

                using (var key = _registry.LocalMachine.CreateSubKey(_settingsKeyName))
                {
                    foreach (var setting in valuesToClean)
                    {
                        if (removeSettings)
                        {
                            // An exception midway through this loop stops it. The catch then still
                            // returns true if an earlier value was already cleaned.
                            key?.DeleteValue(setting);
                        }
                        else
                        {
                            key?.SetValue(setting, string.Empty, RegistryValueKind.String);
                        }

                        _log.Debug($"In CleanConfig, cleaned settings for key: {setting}");
                        boolFlag = true;
                    }
                }

                return boolFlag;
            }
            catch (Exception e)
            {
                _log.Error($"Error in CleanConfig: {e}");
            }

            return boolFlag;
        }

        /// <summary>
        /// Reads the base address, token and channel. A null or empty address or token falls back
        /// to a built-in value, and a missing channel becomes an empty string. For example, with
        /// only the token stored, the result holds that token, the default address and an empty
        /// channel.
        /// </summary>
        public SiriusData GetSiriusConfigData()
        {
            var channel = string.Empty;
            var token = string.Empty;
            var baseAddress = string.Empty;

            try
            {
                baseAddress = Get(AppSettingsConfiguration.SiriusUri);
                token = Get(AppSettingsConfiguration.SiriusToken);
                channel = Get(AppSettingsConfiguration.SiriusChannel);
            }
            catch (Exception e)
            {
                _log.Error("An unexpected error occurred while getting sirius information, defaults will be used", e);
            }

            if (string.IsNullOrEmpty(baseAddress))
            {
                baseAddress = "https://sirius.vendor.example";
            }
            if (string.IsNullOrEmpty(token))
            {
                token = "SIRIUS_TOKEN_PLACEHOLDER";
            }
            if (string.IsNullOrEmpty(channel))
            {
                channel = string.Empty;
            }

            // Only the address and the channel are logged; the token is not.
            _log.Debug("Sirius config data loaded. BaseUrl: " + baseAddress + ", Channel: " + channel);
            return new SiriusData{BaseAddress = baseAddress, Token = token, Channel = channel};
        }

        /// <summary>
        /// Imports only when IxleRel.exe.config exists in the application base directory and the
        /// subkey has no values yet. The import therefore happens once, and later edits to the
        /// config file are not picked up. Each appSettings entry is written protected, under its
        /// own key name.
        /// </summary>
        public void ImportAppConfigSettings()
        {
            var appConfigFileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IxleRel.exe.config");
            if (_file.Exists(appConfigFileName))
            {
                try
                {
                    using (var key = _registry.LocalMachine.OpenSubKey(_settingsKeyName))
                    {
                        if (key != null && key.GetValueNames().Length > 0)
                        {
                            _log.Debug("App.config - Settings were already imported in Windows Registry.");
                        }
                        else
                        {
                            // Opens the running executable's shared configuration rather than a
                            // per-user one.
                            _configuration = _configurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                            _appSettings = _configuration.AppSettings.Settings;
                            using (var subKeyWrap = _registry.LocalMachine.CreateSubKey(_settingsKeyName))
                            {
                                var isAnyImported = false;
                                foreach (KeyValueConfigurationElement appSetting in _appSettings)
                                {
                                    subKeyWrap?.SetValue(appSetting.Key, Protect(appSetting.Value), RegistryValueKind.String);
                                    isAnyImported = true;
                                }
                                if (isAnyImported)
                                {
                                    _log.Debug("App.config - Settings successfully imported in Windows Registry.");
                                }
                                else
                                {
                                    _log.Debug("App.config - No setting was found to be imported in Windows Registry.");
                                }
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    _log.Error("App.config - Error while importing the settings in Windows Registry.", e);
                }
            }
        }


        /// <summary>
        /// Encodes the text as UTF-8, protects it with DPAPI and returns Base64 so the result fits
        /// a REG_SZ value. Null or empty input gives an empty string instead of protected bytes, so
        /// empty settings stay empty.
        /// </summary>
        string Protect(string clearText)
        {
            if (string.IsNullOrEmpty(clearText))
            {
                return string.Empty;
            }

            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(clearText), _entropy, _scope));
        }

        /// <summary>
        /// Reverses Protect by decoding Base64, unprotecting with the same entropy and scope, and
        /// decoding UTF-8. Null or empty input gives an empty string. Non-Base64 text throws
        /// FormatException and foreign ciphertext throws CryptographicException; the callers catch
        /// both.
        /// </summary>
        string Unprotect(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText))
            {
                return string.Empty;
            }

            var unprotectedText = ProtectedData.Unprotect(Convert.FromBase64String(encryptedText), _entropy, _scope);
            return Encoding.UTF8.GetString(unprotectedText);
        }
    }

    // struct for sirius config data
    public struct SiriusData
    {
        public string Channel {get; set; }
        public string Token { get; set; }
        public string BaseAddress { get; set; }

        /// <summary>
        /// Joins the base address, token and channel with single spaces, so the output includes the
        /// token.
        /// </summary>
        public override string ToString()
        {
            return string.Format(this.BaseAddress + " " + this.Token + " " + this.Channel);
        }
    }
}

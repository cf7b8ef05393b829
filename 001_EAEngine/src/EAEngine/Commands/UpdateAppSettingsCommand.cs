/*
 * Applies or clears proxy app settings sent in a command, then restarts the service when every
 * entry succeeded. Execute deserializes the command data into UpdateSettings and checks each key
 * against allowedSettings. It then writes through the engine's app-setting config. The two
 * password keys get special handling before storage, and the outcome is posted to the engine as
 * {success} before any restart. MakeConfigWriteable clears the read-only flag on the running
 * executable's .config file and is independent of Execute.
 */
using BribeTro;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using log4net;
using Newtonsoft.Json;

using EAEngine.Utils;
using EACommon.Utils;


using Microsoft.Win32;
using System.Security.AccessControl;
using System.Linq;

namespace EAEngine.Commands
{
    public class UpdateAppSettingsCommand : IEAEngineCommand
    {
        private static readonly ILog log = LogManager.GetLogger("UpdateAppSettingsCommand");
        
        private readonly CommandContext command = null;
        private readonly IEAEngineInternal engine;
        private readonly CancellationToken cancelToken;
        public string Description { get; } = "updating proxy settings";
        /// <summary>
        /// Keys must match exactly and case-sensitively under HashSet's default comparer; any other
        /// key fails the command, while the remaining keys are still processed.
        /// </summary>
        private readonly HashSet<string> allowedSettings = new HashSet<string>
        {
            "Proxy.BypassOnLocal",
            "Proxy.Password",
            "Proxy.PasswordEncrypt",
            "Proxy.Port",
            "Proxy.Server",
            "Proxy.User"
        };

        internal UpdateAppSettingsCommand(IEAEngineInternal engine, CommandContext command, CancellationToken cancelToken)
        {
            this.command = command;
            this.engine = engine;
            this.cancelToken = cancelToken;
        }


        public CommandCompletion Execute()
        {
            // The start event is sent before the data is parsed, so it goes out even when the data
            // cannot be used.
            engine.NebulaEvent("event.command.start", command);

            UpdateSettings updateProxy = null;
            if ((!String.IsNullOrEmpty(command.Data)))
            {
                updateProxy = JsonConvert.DeserializeObject<UpdateSettings>(command.Data);
            }

            try
            {
                var bFailed = false;
                var appSettings = engine.GetAppSettingConfig();
                if (updateProxy.Action == "update")
                {
                    foreach (var i in updateProxy.Settings)
                    {
                        if (allowedSettings.Contains(i.Key))
                        {
                            string storeValue = i.Value;
                            string storeKey = i.Key;
                            // True when storeKey is a substring of "Proxy.PasswordEncrypt"; among
                            // the allowed keys that holds only for Proxy.Password and
                            // Proxy.PasswordEncrypt.
                            if (("Proxy.PasswordEncrypt").IndexOf(storeKey, StringComparison.CurrentCultureIgnoreCase) > -1)
                            {
                                log.Info($"Setting AppSetting Password");
                                try
                                {
                                    if (i.Key.Equals("Proxy.PasswordEncrypt",StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        // A Proxy.PasswordEncrypt value is stored unchanged under
                                        // Proxy.Password, so both incoming keys end up in the same
                                        // setting.
                                        storeKey = "Proxy.Password";
                                        storeValue = i.Value;
                                    }
                                    else if (i.Key.Equals("Proxy.Password", StringComparison.CurrentCultureIgnoreCase))
                                    { 
                                        // A Proxy.Password value is decrypted with the IPC
                                        // encryptor and re-encrypted with the engine's storage
                                        // encryptor before being stored.
                                        var passwordPlainText = engine.IPCEncryptor.Decrypt(i.Value);
                                        storeValue = engine.Encryptor.Encrypt(passwordPlainText);
                                    }
                                    else
                                    {
                                        log.Error($"Unknown proxy password pipe reception not supported: {i.Key}");
                                        bFailed = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    bFailed = true;
                                    log.Error("Unable to decrypt proxy password", ex);
                                    continue;
                                }
                            }
                            else
                            {
                                // Non-password keys are stored exactly as received, for example
                                // Proxy.Port with "8080".
                                log.Info($"Setting AppSetting: {i.Key}, {i.Value}");
                            }
                            // Skipped after a decryption failure, so the value as received is
                            // never stored.
                            appSettings.Set(storeKey, storeValue);
                        }
                        else
                        {
                            // A disallowed key marks the run failed but does not stop later
                            // allowed keys from being written.
                            bFailed = true;
                            log.Error($"Not allowed to set AppSetting: {i.Key}, {i.Value}");
                        }
                    }
                } 
                else if (updateProxy.Action == "delete")
                {
                    foreach (var i in updateProxy.Settings)
                    {
                        if (allowedSettings.Contains(i.Key))
                        {
                            // Deletion writes an empty string rather than removing the key, and
                            // only when the current value is non-blank. A blank or missing value
                            // is just logged and does not count as a failure.
                            var registryValue = appSettings.Get(i.Key);
                            if (!string.IsNullOrWhiteSpace(registryValue))
                            {
                                log.Info($"Deleting AppSetting {i.Key}");
                                appSettings.Set(i.Key, "");
                            }
                            else
                            {
                                log.Info($"Key does not exist to delete: {i.Key}");
                            }
                        }
                        else
                        {
                            bFailed = true;
                            log.Error($"Not allowed to delete AppSetting: {i.Key}, {i.Value}");
                        }
                    }
                }
                else
                {
                    bFailed = true;
                    log.Error($"Undefined Action: updateProxySettings.Action");
                }

                const ExtendedResultTypes resultType = ExtendedResultTypes.UpdateSettingsResult;
                // The result is posted before any restart, so the caller learns the outcome before
                // the service goes down. success is false if any key was rejected, even when
                // others were already applied.
                engine.PostResultsToNebulaAsync(command, resultType.ToResultType(), JsonConvert.SerializeObject(new {success=!bFailed}));

                if (!bFailed)
                {
                    // The restart happens only when no key failed.
                    engine.RestartService();
                    return CommandCompletion.Success();
                }
            }
            catch (Exception e)
            {
                return CommandCompletion.Errors($"Unable to update proxy settings due to error: {e.Message}.");
            }
            
            // Reached only when bFailed is true; settings already written in this run stay in
            // place.
            log.Error($"Unable to set proxy settings due to error");
            return CommandCompletion.Errors($"Unable to set proxy settings due to error.");
        }

        public void MakeConfigWriteable()
        {
            // The path is the running process's main module file name plus ".config", so svc.exe
            // becomes svc.exe.config.
            var e = Process.GetCurrentProcess().MainModule;
            var execPath = e?.FileName + ".config";
            SystemIOWraps sysIo = new SystemIOWraps();
            var fAttributes = sysIo.FileWrap.GetAttributes(execPath);
            // Only the ReadOnly bit is cleared; every other attribute is kept as it was.
            sysIo.FileWrap.SetAttributes(execPath, fAttributes & ~FileAttributes.ReadOnly);
        }
    }
}

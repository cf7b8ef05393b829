/*
 * Reads registry keys named by path strings and returns each one as a tree of names, values and
 * nested subkeys. Collect runs on a background task and resolves each path through OpenKey to a
 * hive and a relative path. ProcessKey then walks the key depth-first and calls GetValues at each
 * level. Errors raised inside that walk are caught per key and recorded in the entry's Message
 * rather than thrown. All registry access goes through the injected IRegistry wrapper.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EAEngine.Info;
using EACommon.Utils;
using Microsoft.Win32;

namespace EAEngine.Collectors
{
    public class RegistryCollector : IRegistryCollector
    {
        public RegistryCollector() : this(new RegistryWrap())
        {
        }

        /// <summary>
        /// Lets a different IRegistry be supplied in place of the RegistryWrap that the public
        /// constructor uses.
        /// </summary>
        internal RegistryCollector(IRegistry registryWrapper)
        {
            _registryWrapper = registryWrapper;
        }

        public Task<IEnumerable<RegistryKeyInfo>> Collect(IEnumerable<string> registryKeysToCollect, CancellationToken cancellationToken)
        {

            // Checked before the task starts, so a null list throws to the caller at once instead
            // of faulting the returned task.
            if (registryKeysToCollect == null)
            {
                throw new ArgumentNullException(nameof(registryKeysToCollect), "A list of registry keys to collect must be supplied");
            }

            // The token is only passed to StartNew, and the loop never checks it, so it can only
            // stop the work before the task begins.
            return Task.Factory.StartNew(() =>
            {
                var registryKeyInfoList = new List<RegistryKeyInfo>();
                foreach (var key in registryKeysToCollect)
                {
                    IRegistryKeyWrap wrappedKey = OpenKey(key);
                    // A null from OpenKey means the path was not found under its hive. Passing an
                    // empty subKeyName makes ProcessKey process the opened key itself.
                    registryKeyInfoList.Add(wrappedKey != null ? ProcessKey(wrappedKey, string.Empty) : new RegistryKeyInfo { Name = key, Message = "Root key does not exist" });
                }
                return registryKeyInfoList.AsEnumerable();
            }, cancellationToken);
        }

        private RegistryKeyInfo ProcessKey(IRegistryKeyWrap key, string subKeyName)
        {
            RegistryKeyInfo registryKey;
            try
            {
                IRegistryKeyWrap subKey = string.IsNullOrEmpty(subKeyName) ? key : key.OpenSubKey(subKeyName);
                // A missing child is turned into ArgumentNullException so that it reaches the "Key
                // does not exist" handler below.
                if (subKey == null) throw new ArgumentNullException();
                _log.Info("Process key: " + subKey.Name);
                registryKey = new RegistryKeyInfo()
                {
                    Name = subKey.Name,
                    Values = GetValues(subKey),
                };
                foreach (var keyname in subKey.GetSubKeyNames())
                {
                    // Each child is opened relative to subKey by its own name, so the recursion
                    // depth follows the registry depth.
                    registryKey.SubKeys.Add(ProcessKey(subKey, keyname));
                }
                // A failing child is recorded only in its own entry, so the parent is still marked
                // Success.
                registryKey.Message = "Success";
            }
            catch (ArgumentNullException)
            {
                // Here key is the parent, so parent Name "HKEY_LOCAL_MACHINE\SOFTWARE" and
                // subKeyName "A" give "HKEY_LOCAL_MACHINE\SOFTWARE\A".
                var missingKey = string.Join(@"\", key?.Name, subKeyName);
                _log.Info(missingKey + " does not exist");
                registryKey = new RegistryKeyInfo() { Name = missingKey, Message = "Key does not exist" };
            }
            catch (System.Security.SecurityException ex)
            {
                var missingKey = string.Join(@"\", key.Name, subKeyName);
                _log.Info("Access to " + missingKey + " is denied", ex);
                registryKey = new RegistryKeyInfo() { Name = missingKey, Message = "Access Denied" };
            }
            catch (Exception ex)
            {
                var missingKey = string.Join(@"\", key.Name, subKeyName);
                _log.Error($"An unexpected error occurred while processing {missingKey}", ex);
                registryKey = new RegistryKeyInfo() { Name = missingKey, Message = ex.Message };
            }
            return registryKey;
        }

        private IList<RegistryValue> GetValues(IRegistryKeyWrap key)
        {
            var valueList = new List<RegistryValue>();
            foreach (string s in key.GetValueNames())
            {
                object objValue = key.GetValue(s);
                RegistryValueKind valKind = key.GetValueKind(s);
                valueList.Add(new RegistryValue(s, objValue, valKind));
            }
            return valueList;
        }

        private IRegistryKeyWrap OpenKey(string key)
        {
            // For "HKEY_CURRENT_USER\Software\X" the hive is CurrentUser, one part is skipped, and
            // the relative path is "Software\X".
            var parts = key.Split('\\');
            var parentKeyIndex = 1;
            IRegistryKeyWrap parentKey;
            switch (parts[0])
            {
                case "HKEY_CLASSES_ROOT":
                    parentKey = _registryWrapper.ClassesRoot;
                    break;
                case "HKEY_CURRENT_USER":
                    parentKey = _registryWrapper.CurrentUser;
                    break;
                case "HKEY_USERS":
                    parentKey = _registryWrapper.Users;
                    break;
                case "HKEY_CURRENT_CONFIG":
                    parentKey = _registryWrapper.CurrentConfig;
                    break;
                case "HKEY_LOCAL_MACHINE":
                    parentKey = _registryWrapper.LocalMachine;
                    break;
                default:
                    // A path with no recognised hive prefix, such as "Software\X", is read in full
                    // under LocalMachine.
                    parentKeyIndex = 0;
                    parentKey = _registryWrapper.LocalMachine;
                    break;
            }

            // A bare hive name such as "HKEY_USERS" leaves an empty relative path here.
            var fullPath = string.Join(@"\", parts.Select(s => s).Skip(parentKeyIndex));
            return parentKey.OpenSubKey(fullPath);
        }

        private readonly IRegistry _registryWrapper;
        private static readonly ILog _log = LogManager.GetLogger(nameof(RegistryCollector));
    }
}

/*
 * Reads, writes and deletes the ServicesPipeTimeout DWORD under HKLM
 * SYSTEM\CurrentControlSet\Control. OpenKey must succeed first: it opens the key writable and
 * keeps it until Dispose. With no open key, GetValue returns null and SetValue and RemoveValue
 * catch the failure and return false, while ValueNameExists throws.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Linq;

namespace EAEngine.Policies
{
    public class RegistryHandler : IRegistryHandler, IDisposable
    {
        const string KeyName = @"SYSTEM\CurrentControlSet\Control";
        const string ValueName = "ServicesPipeTimeout";

        private RegistryKey regKey = null;
        private bool disposedValue = false;


        static readonly ILog log = LogManager.GetLogger("RegistryHandler");

        public string RegistryKeyName => $@"HKLM\{KeyName}\{ValueName}";

        public bool OpenKey()
        {
            var key = Registry.LocalMachine.OpenSubKey(KeyName, true);
            if (key != null)
            {
                regKey = key;
                return true;
            }
            else
            {
                log.Info($@"RegistryHandler -- Cannot open registry key:  HLKM\{KeyName}.");
                return false;
            }
        }

        public int? GetValue()
        {

            // A DWORD reads back as an int, and a missing value gives null.
            return (int?)regKey?.GetValue(ValueName);
        }

        public bool SetValue(int timeout)
        {

            try
            {
                // Written as a DWORD, so an existing value of another kind is replaced with this
                // type.
                regKey.SetValue(ValueName, timeout, RegistryValueKind.DWord);
                return true;
            }
            catch (Exception e)
            {
                log.Info("Error in SetValue", e);
            }
            return false;
        }

        public bool RemoveValue()
        {
            try
            {
                // This overload throws when the value doesn't exist, so RemoveValue returns false
                // if there was nothing to delete.
                regKey.DeleteValue(ValueName);
                return true;
            }
            catch (Exception e)
            {
                log.Info("Error in RemoveValue", e);
            }
            return false;
        }

        public bool ValueNameExists()
        {
            // Compares value names exactly as written.
            return regKey.GetValueNames().Any(f => f == ValueName);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    regKey?.Dispose();
                    regKey = null;
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Releases the key once; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }
    }
}

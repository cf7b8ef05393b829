using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace EAEngine.Utils
{
    /// <summary>
    /// Edits values under HKEY_USERS: in a hive that is loaded (user signed in), or in an offline
    /// user's NTUSER.DAT, loaded for the edit under a temporary name and unloaded again (needs the
    /// backup and restore privileges).
    /// </summary>
    internal static class HKUsersRegistryHelper
    {
        private const string ProfileListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
        private static readonly UIntPtr HKEY_USERS = new UIntPtr(0x80000003u);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegLoadKey(UIntPtr hKey, string lpSubKey, string lpFile);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegUnLoadKey(UIntPtr hKey, string lpSubKey);

        public static bool CanOpenKey(string keyName)
        {
            using (var key = Registry.Users.OpenSubKey(keyName))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Deletes the value valueName of HKU\keyName, if there.
        /// </summary>
        public static void HKeyUsersDeleteKey(string keyName, string valueName)
        {
            using (var key = Registry.Users.OpenSubKey(keyName, true))
            {
                key?.DeleteValue(valueName, false);
            }
        }

        /// <summary>
        /// Deletes valueName under keyName in the offline hive of the user with this SID.
        /// </summary>
        public static void HKeyUserDeleteKeyForSid(string userSid, string keyName, string valueName)
        {
            string profilePath;
            using (var profile = Registry.LocalMachine.OpenSubKey($@"{ProfileListKey}\{userSid}"))
            {
                profilePath = profile?.GetValue("ProfileImagePath") as string;
            }
            if (string.IsNullOrEmpty(profilePath))
            {
                return;
            }
            var hiveFile = Path.Combine(Environment.ExpandEnvironmentVariables(profilePath), "NTUSER.DAT");
            if (!File.Exists(hiveFile))
            {
                return;
            }
            var mountName = "EA_" + userSid;
            var result = RegLoadKey(HKEY_USERS, mountName, hiveFile);
            if (result != 0)
            {
                throw new System.ComponentModel.Win32Exception(result);
            }
            try
            {
                HKeyUsersDeleteKey($@"{mountName}\{keyName}", valueName);
            }
            finally
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                RegUnLoadKey(HKEY_USERS, mountName);
            }
        }
    }
}

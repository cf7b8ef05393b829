/*
 * Reports whether apps and Windows itself use the light or dark theme, read from the current
 * user's Personalize registry values. Both public getters re-read the registry on every access and
 * also store the result in the private fields; the static constructor fills those fields once on
 * first use. When the Windows value is absent, the Windows mode falls back to the app mode. Any
 * exception while reading yields Light.
 */
using Microsoft.Win32;
using System;

namespace IxleRel.WPF.Themes
{
    public static class ThemeProvider
    {
        private static readonly string _appLightThemeKey = "AppsUseLightTheme";
        private static readonly string _winLightThemeKey = "SystemUsesLightTheme";
        private static readonly string _regPath = "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize";
        private static Theme _winThemeMode = Theme.Light;
        private static Theme _appThemeMode = Theme.Light;

        public static Theme AppMode
        {
            get
            {
                return GetAppMode();
            }
            private set
            {
                _appThemeMode = value;
            }
        }

        public static Theme WindowsMode
        {
            get
            {
                return GetWindowsMode();
            }
            private set
            {
                _winThemeMode = value;
            }
        }

        static ThemeProvider()
        {
            WindowsMode = GetWindowsMode();
            AppMode = GetAppMode();
        }

        private static Theme GetAppMode()
        {
            try
            {
                // Convert.ToBoolean turns a non-zero DWORD into true and a missing value (null)
                // into false, so an absent app setting means Dark.
                bool light = Convert.ToBoolean(Registry.GetValue(_regPath, _appLightThemeKey, null));
                object winValue = Registry.GetValue(_regPath, _winLightThemeKey, null);
                if (light)
                {
                    _appThemeMode = Theme.Light;
                }
                else
                {
                    _appThemeMode = Theme.Dark;
                }

                // When there is no system-level value, the app mode also stands in for the Windows
                // mode.
                if (winValue == null)
                {
                    WindowsMode = _appThemeMode;
                }

                return _appThemeMode;
            }
            catch
            {
                return Theme.Light;
            }
        }

        private static Theme GetWindowsMode()
        {
            try
            {
                object value = Registry.GetValue(_regPath, _winLightThemeKey, null);
                if (value == null)
                {
                    // GetAppMode sees the same null and assigns WindowsMode itself; this line then
                    // stores that same result again.
                    _winThemeMode = GetAppMode();
                }
                else
                {
                    _winThemeMode = Convert.ToBoolean(value) ? Theme.Light : Theme.Dark;
                }
                return _winThemeMode;
            }
            catch (Exception)
            {
                return Theme.Light;
            }
        }
    }
}

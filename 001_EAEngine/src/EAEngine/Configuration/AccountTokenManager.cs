using System;
using EACommon.Utils;

namespace EAEngine.Configuration
{
    /// <summary>
    /// The account token the agent was installed with, kept in the app settings (the registry).
    /// </summary>
    internal class AccountTokenManager : IManageTheAccountToken
    {
        private readonly IAppSettingsConfiguration appSettings;

        public AccountTokenManager(IAppSettingsConfiguration appSettings)
        {
            this.appSettings = appSettings;
        }

        public void ClearTokenFromRegistry()
        {
            appSettings.Set(AppSettingsConfiguration.AccountToken, string.Empty);
        }

        /// <summary>
        /// Throws when no account token is set: the agent cannot register without one.
        /// </summary>
        public string GetAccountToken()
        {
            var token = appSettings.Get(AppSettingsConfiguration.AccountToken);
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new InvalidOperationException("No account token is configured.");
            }
            return token;
        }

        public void SaveAccountToken(string accountToken)
        {
            appSettings.Set(AppSettingsConfiguration.AccountToken, accountToken);
        }
    }
}

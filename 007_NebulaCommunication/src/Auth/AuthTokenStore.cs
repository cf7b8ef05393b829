/*
 * Holds the current access and refresh tokens in memory and, when persisting, mirrors them into an
 * IAuthTokenSettingsStore under four fixed keys. Init must be called after construction to load
 * saved tokens; until then, or until SetTokens runs, both tokens are null. SetTokens replaces both
 * tokens, saves them when persisting, and then raises TokensChanged outside the lock. Load and
 * save errors are logged and not rethrown, so after a failed save the in-memory tokens are still
 * updated.
 */
using log4net;
using NebulaCommunication.Contract;
using System;
using System.Collections.Generic;

namespace NebulaCommunication.Auth
{
    public class AuthTokenStore
    {
        /// <summary>
        /// Key names in the settings store. Expiry values are stored as DateTime.ToString text and
        /// read back with DateTime.TryParse.
        /// </summary>
        public const string Jwt = "Jwt";
        public const string JwtExpires = "JwtExpires";
        public const string JwtRefresh = "JwtRefresh";
        public const string JwtRefreshExpires = "JwtRefreshExpires";
        /// <summary>
        /// Static, so all instances share one lock for reads, loads and saves.
        /// </summary>
        private static object syncObject = new object();
        private static readonly ILog logger = LogManager.GetLogger("AuthTokenStore");

        private APIToken authToken;
        private APIToken refreshToken;

        private readonly bool persist;
        private readonly IAuthTokenSettingsStore store;

        public event EventHandler TokensChanged;

        public APIToken AuthToken
        {
            get
            {
                lock (syncObject)
                {
                    return authToken;
                }
            }
        }

        public APIToken RefreshToken
        {
            get
            {
                lock (syncObject)
                {
                    return refreshToken;
                }
            }
        }


        /// <summary>
        /// Without a settings store, the one backed by the application config file is used.
        /// </summary>
        public AuthTokenStore(bool persist = true, IAuthTokenSettingsStore settingsStore = null)    // set to true to persist tokens to the settings store
        {
            this.persist = persist;
            if (settingsStore != null)
            {
                store = settingsStore;
            }
            else { 
                store = new AppConfigAuthTokenSettingsStore();
            }
        }

        public void Init()
        {
            if (persist)
            {
                LoadSettings();
            }
        }

        /// <summary>
        /// Tokens are built only when a non-empty Jwt value exists. The refresh token is built even
        /// when JwtRefresh is absent, leaving its Token null. If store.Load returns null or throws,
        /// the error is logged and both tokens stay as they were.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                lock (syncObject)
                {
                    //read settings
                    Dictionary<string, string> props = store.Load();

                    props.TryGetValue(Jwt, out string val);
                    if (!string.IsNullOrEmpty(val))
                    {
                        DateTime vd = DateTime.MinValue;
                        props.TryGetValue(JwtExpires, out string exp);
                        // On a missing or unparsable value TryParse sets vd to DateTime.MinValue,
                        // so that token gets the earliest possible expiry. Parsing uses the
                        // current culture, the same one ToString uses when saving.
                        DateTime.TryParse(exp, out vd);
                        authToken = new APIToken() { Token = val, Expiration = vd };

                        props.TryGetValue(JwtRefresh, out val);
                        props.TryGetValue(JwtRefreshExpires, out exp);
                        // vd is reused; TryParse overwrites it, so the access token's expiry never
                        // carries over.
                        DateTime.TryParse(exp, out vd);
                        refreshToken = new APIToken() { Token = val, Expiration = vd };
                    }
                }
            }
            catch( Exception ex)
            {
                logger.Error("Error loading settings", ex);
            }
        }

        /// <summary>
        /// Null input is logged and thrown before the try, so it reaches the caller. Every later
        /// error, including one from a TokensChanged handler, is only logged.
        /// </summary>
        public void SetTokens(APITokens tokens)
        {
            if(tokens == null)
            {
                logger.Error("Error setting tokens ... tokens provided are null");
                throw new ArgumentNullException("tokens");
            }
            try
            {
                lock (syncObject)
                {
                    this.authToken = tokens.AuthToken;
                    this.refreshToken = tokens.RefreshToken;
                    // save it to the settings store
                    if (persist)
                    {
                        SaveSettings();
                    }
                }
                // Raised after the lock is released, so handlers run without holding it.
                if (TokensChanged != null)
                {
                    TokensChanged(this, EventArgs.Empty);
                }
            }
            catch(Exception ex)
            {
                logger.Error("Error setting tokens", ex);
            }
        }

        /// <summary>
        /// Loads every existing setting first and overwrites only the four token keys, so other
        /// entries survive the save. The lock is re-entered from SetTokens on the same thread,
        /// which Monitor allows. A null token causes a NullReferenceException here, which is
        /// logged.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                lock (syncObject)
                {
                    Dictionary<string, string> settings = store.Load();

                    settings[Jwt] = authToken.Token;
                    // ToString uses the current culture and default format, so fractional seconds
                    // and DateTimeKind are not kept.
                    settings[JwtExpires] = authToken.Expiration.ToString();
                    settings[JwtRefresh] = refreshToken.Token;
                    settings[JwtRefreshExpires] = refreshToken.Expiration.ToString();

                    store.Save(settings);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error saving settings", ex);
            }
        }
    }
}

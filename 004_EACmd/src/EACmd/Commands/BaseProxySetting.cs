/*
 * Models each proxy option the command line can change as an object. Each object pairs a
 * command-line key, such as proxy.server, with the setting name the service stores and a value.
 * The base constructor stores the key and passes the value through the overridable AddValue, so a
 * subclass can transform the value as it is set; the password type encrypts it there.
 * GetUpdatePairs turns a setting into (service setting name, value) pairs. The clear type instead
 * yields one pair for each of the five settings in ClearSettings.
 */
using BribeTro.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EACmd.Commands
{
    public abstract class BaseProxySetting
    {
        /// <summary>
        /// Command-line keys. ProxySettingsChange compares PROXY_CLEARKEY ignoring case and uses
        /// each setting's Key as its map key, so each subclass passes its own key. The two password
        /// types are the exception: they share PROXY_PASSKEY and so replace each other in that map.
        /// </summary>
        public static readonly string PROXY_CLEARKEY = "proxy.clear";
        public static readonly string PROXY_SERVERKEY = "proxy.server";
        public static readonly string PROXY_PORTKEY = "proxy.port";
        public static readonly string PROXY_USERKEY = "proxy.user";
        public static readonly string PROXY_PASSKEY = "proxy.password";
        public static readonly string PROXY_BYPASSLOCALKEY = "proxy.bypassonlocal";

        protected static readonly ILog _log = LogManager.GetLogger("BaseProxySetting");
        /// <summary>
        /// AddValue is virtual and is called here, so an override runs before the subclass
        /// constructor body and must not rely on fields that body sets.
        /// </summary>
        public BaseProxySetting(string key, string value)
        {
            Key = key;
            AddValue(value);
        }
        protected virtual void AddValue(string value)
        {
            Value = value;
        }

        public abstract string Description { get; }
        public abstract string EASettingName { get; }

        public string Key { get; }
        public string Value { get; set; }
        /// <summary>
        /// A plain setting gives a single pair; the clear setting overrides this to return several.
        /// </summary>
        public virtual KeyValuePair<string, string>[] GetUpdatePairs(string method = "update")
        {
            return new KeyValuePair<string, string>[]
            {
               GetUpdatePair(method)
            };
        }

        public KeyValuePair<string, string> GetUpdatePair(string method = "update")
        {
            _log.Info($"Creating Named Piped Update pair for ProxySetting {this.Key}");

            // The pair is keyed by EASettingName, not Key, so it names the setting as the service
            // stores it.
            return new KeyValuePair<string, string>(this.EASettingName, this.Value);
        }
    }

    public class ProxySetting_Clear : BaseProxySetting
    {
        /// <summary>
        /// Built once, when the class is first used, and the password entry runs its value through
        /// encryption at that point. The EASettingName values of these five settings are also what
        /// ProxySettingsChange reports when clearing.
        /// </summary>
        public static BaseProxySetting[] ClearSettings = new BaseProxySetting[] {
            new ProxySetting_BypassLocal(string.Empty) ,
            new ProxySetting_Password(string.Empty) ,
            new ProxySetting_Port(string.Empty) ,
            new ProxySetting_Server(string.Empty) ,
            new ProxySetting_User(string.Empty)
        };
        public ProxySetting_Clear() : base(PROXY_CLEARKEY, string.Empty)
        {
        }


        public override string Description => "Clear the proxy settings";

        /// <summary>
        /// Empty because the clear setting's own GetUpdatePairs returns the pairs of ClearSettings
        /// rather than a pair for itself.
        /// </summary>
        public override string EASettingName => string.Empty;

        public override KeyValuePair<string, string>[] GetUpdatePairs(string method = "delete")
        {
            // Each pair carries the target setting's service name and the value that setting was
            // built with.
            return ClearSettings.Select(setting => setting.GetUpdatePair("delete")).ToArray();
        }
    }

    public class ProxySetting_Server : BaseProxySetting
    {
        public ProxySetting_Server(string value) : base(PROXY_SERVERKEY, value)
        {
        }

        public override string Description => "Modify the proxy server setting";

        public override string EASettingName => "Proxy.Server";
    }

    public class ProxySetting_Port : BaseProxySetting
    {
        public ProxySetting_Port(string value) : base(PROXY_PORTKEY, value)
        {
        }

        public override string Description => "Modify the proxy port setting";

        public override string EASettingName => "Proxy.Port";
    }

    public class ProxySetting_BypassLocal : BaseProxySetting
    {
        public ProxySetting_BypassLocal(string value) : base(PROXY_BYPASSLOCALKEY, value)
        {
        }

        public override string Description => "Modify the proxy Bypass on Local setting";

        public override string EASettingName => "Proxy.BypassOnLocal";
    }

    public class ProxySetting_User : BaseProxySetting
    {
        public ProxySetting_User(string value) : base(PROXY_USERKEY, value)
        {
        }

        public override string Description => "Modify the proxy username";

        public override string EASettingName => "Proxy.User";
    }

    public class ProxySetting_Password : BaseProxySetting
    {
        public ProxySetting_Password(string value) : base(PROXY_PASSKEY, value)
        {
        }

        protected override void AddValue(string value)
        {
            // Replaces the plain assignment so the value is stored encrypted. If encryption
            // throws, the error is logged and Value is never assigned, so it stays null.
            try {
                IPCEncryption encrypt = new IPCEncryption();
                this.Value = encrypt.Encrypt(value);
            }
            catch(Exception ex)
            {
                _log.Error("Error encrypting value", ex);
            }
        }

        public override string Description => "Modify the proxy password";

        public override string EASettingName => "Proxy.Password";
    }
    /// <summary>
    /// Uses the same Key as ProxySetting_Password but keeps the value as given and targets a
    /// different service setting name.
    /// </summary>
    public class ProxySetting_PasswordEncrypted : BaseProxySetting
    {
        public ProxySetting_PasswordEncrypted(string value) : base(PROXY_PASSKEY, value)
        {
        }

        public override string Description => "Modify the proxy password";

        public override string EASettingName => "Proxy.PasswordEncrypt";
    }
}

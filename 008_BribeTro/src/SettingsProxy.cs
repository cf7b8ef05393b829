/*
 * Proxy server settings. Because the class is Serializable rather than a MarshalByRefObject,
 * instances are copied when passed between AppDomains.
 */
using System;

namespace BribeTro
{
    [Serializable]
    public class SettingsProxy
    {
        public bool Enabled { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool Clear { get; set; }
        public bool BypassOnLocal { get; set; }
    }
}

// Stands in for the host's System.Configuration.DpapiProtectedConfigurationProvider (the provider named
// "DataProtectionConfigurationProvider"), which Mono 6.8 leaves unimplemented. install.sh registers it under
// that name in Mono's machine.config. Sections are encrypted with ProtectedData (DPAPI) and written in the
// Windows provider's form: <EncryptedData><CipherData><CipherValue>base64</CipherValue></CipherData></EncryptedData>.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace ProtectedConfiguration
{
    public class DpapiProtectedConfigurationProvider : ProtectedConfigurationProvider
    {
        private DataProtectionScope _scope = DataProtectionScope.LocalMachine;
        private byte[] _entropy;

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);

            // The same attributes as the host provider's entry in machine.config.
            if (config["useMachineProtection"] == "false")
            {
                _scope = DataProtectionScope.CurrentUser;
            }

            if (!string.IsNullOrEmpty(config["keyEntropy"]))
            {
                _entropy = Encoding.Unicode.GetBytes(config["keyEntropy"]);
            }
        }

        public override XmlNode Encrypt(XmlNode node)
        {
            byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(node.OuterXml), _entropy, _scope);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(string.Format("<EncryptedData><CipherData><CipherValue>{0}</CipherValue></CipherData></EncryptedData>", Convert.ToBase64String(cipher)));
            return doc.DocumentElement;
        }

        public override XmlNode Decrypt(XmlNode encryptedNode)
        {
            // Mono passes the document holding the EncryptedData element, the host the element itself.
            XmlNode cipherValue = encryptedNode.SelectSingleNode("descendant-or-self::EncryptedData/CipherData/CipherValue");
            if (cipherValue == null)
            {
                throw new ConfigurationErrorsException("EncryptedData has no CipherData/CipherValue", encryptedNode);
            }

            byte[] clear = ProtectedData.Unprotect(Convert.FromBase64String(cipherValue.InnerText), _entropy, _scope);

            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(clear));
            return doc.DocumentElement;
        }
    }
}

/*
 * Stores exclusion data as an encrypted file and reads it back. The key string comes from a
 * callback that is called on every operation and is fitted to 32 characters. A file that fails to
 * decrypt with a cryptographic error is deleted.
 */
using EAEngine.Communication;
using EAEngine.Http;
using log4net;
using BribeTro;
using Newtonsoft.Json;
using NebulaExclusions.Store;
using System;
using System.Text;


namespace EAEngine.Exclusions
{
    public class ExclusionEncryptor : NebulaExclusions.Store.IExclusionEncryptor
    {
        static readonly ILog log = LogManager.GetLogger("ExclusionEncryptor");
        private readonly IOWrapper wrapperIO;
        private readonly Func<string> fnKey;
        private readonly IEncryption encryption;
        public ExclusionEncryptor(Func<string> fnKey, IOWrapper wrapperIO, IEncryption encryption)
        {
            this.fnKey = fnKey;
            this.wrapperIO = wrapperIO;
            this.encryption = encryption;
        }

        /// <summary>
        /// Returns false with null output when the file is missing or any step fails; true means
        /// decryption completed and its result was assigned.
        /// </summary>
        public bool TryDecrypt(string encryptedFile, out string exclusions)
        {
            exclusions = null;
            try
            {
                if (!wrapperIO.FileExists(encryptedFile))
                {
                    log.Info("No exclusions defined");
                    return false;
                }
                var encryptedExclusions = wrapperIO.ReadBinaryFile(encryptedFile);
                exclusions = encryption.Decrypt(encryptedExclusions, GetEncryptionKey(fnKey()));
            }
            catch (System.Security.Cryptography.CryptographicException ce)
            {
                log.Info(ce);
                try
                {
                    // After deletion the next TryDecrypt finds no file and reports no exclusions
                    // instead of failing on the same file again.
                    System.IO.File.Delete(encryptedFile);
                }
                catch (Exception ex)
                {
                    log.Info("Cannot delete file", ex);
                }
                return false;
            }
            catch (Exception ex)
            {
                log.Error($"Unable to decrypt exclusions {ex}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Serializes the storage with Json.NET, encrypts it and writes it; errors are logged and
        /// swallowed, so the caller cannot tell that a save failed.
        /// </summary>
        public void EncryptAndSave(IExclusionStorage wrapper, string file)
        {
            try
            {
                var plain = JsonConvert.SerializeObject(wrapper);
                var encryptedExclusions = encryption.Encrypt(plain, GetEncryptionKey(fnKey()));
                wrapperIO.WriteBinaryFile(file, encryptedExclusions);
            }
            catch (Exception ex)
            {
                log.Error($"Unable to Encrypt and Save exclusions {ex}");
            }
        }

        /// <summary>
        /// Fits the key to 32 characters: "abc" becomes "abc" plus 29 '0' characters, and a
        /// 40-character key loses its last 8. An ASCII key therefore gives exactly 32 UTF-8 bytes.
        /// A null key throws here, and both callers catch it.
        /// </summary>
        private byte[] GetEncryptionKey(string key)
        {
            if (key.Length > 32)
            {
                key = key.Substring(0, 32);
            }
            if (key.Length < 32)
            {
                key = key.PadRight(32, '0');
            }
            return Encoding.UTF8.GetBytes(key);
        }
    }
}

using System;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace BribeTro.Utils
{
    /// <summary>
    /// Encryption using Windows Data Protection API (DPAPI).
    /// </summary>
    public class IPCEncryption : MarshalByRefObject, IEncryption
    {
        /// <summary>
        /// Decrypts an encrypted string using the Windows Data Protection API (DPAPI).
        /// </summary>
        /// <param name="encryptedString">Encrypted string to decrypt.</param>
        /// <returns>Decrypted string.</returns>
        public String Decrypt(string encryptedString)
        {
            // A null key means no extra entropy; data must have been encrypted with a null key as
            // well.
            return Decrypt(encryptedString, null);
        }

        /// <summary>
        /// Encrypts an string using the Windows Data Protection API (DPAPI).
        /// </summary>
        /// <param name="sourceString">String to encrypt.</param>
        /// <returns>Encrypted string.</returns>
        public String Encrypt(string sourceString)
        {
            return Encrypt(sourceString, null);
        }

        /// <summary>
        /// Decrypts an encrypted string using the Windows Data Protection API (DPAPI).
        /// </summary>
        /// <param name="encryptedString">Encrypted string to decrypt.</param>
        /// <param name="key">Used for encryption.</param>
        /// <returns>Decrypted string.</returns>
        public String Decrypt(string encryptedString, byte[] key)
        {
            // Null and empty both map to the empty string, the same as Encrypt returns for empty
            // input, so the round trip holds.
            if (string.IsNullOrEmpty(encryptedString))
            {
                return String.Empty;
            }

            // Throws FormatException on non-Base64 input and CryptographicException if the data
            // was protected on another machine or with a different key.
            var encryptedData = Convert.FromBase64String(encryptedString);
            // LocalMachine scope: any user on this machine can decrypt, and no other machine can.
            var data = ProtectedData.Unprotect(encryptedData, key, DataProtectionScope.LocalMachine);

            // Must match the UTF8 encoding used in Encrypt.
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Encrypts an string using the Windows Data Protection API (DPAPI).
        /// </summary>
        /// <param name="sourceString">String to encrypt.</param>
        /// <param name="key">Used for encryption.</param>
        /// <returns>Encrypted string.</returns>
        public String Encrypt(string sourceString, byte[] key)
        {
            // Null or empty input is not encrypted and yields an empty string, not ciphertext.
            if (string.IsNullOrEmpty(sourceString))
            {
                return String.Empty;
            }

            var dataToEncrypt = Encoding.UTF8.GetBytes(sourceString);
            // The same key bytes must be passed to Decrypt; it acts as additional entropy.
            var encryptedData = ProtectedData.Protect(dataToEncrypt, key, DataProtectionScope.LocalMachine);

            return Convert.ToBase64String(encryptedData);
        }

        /// <summary>
        /// Decrypts an encrypted string using the Windows Data Protection API (DPAPI).
        /// </summary>
        /// <param name="encryptedString">Encrypted string to decrypt.</param>
        /// <returns>Decrypted string.</returns>
        public SecureString DecryptToSecureString(string encryptedString)
        {
            // The caller owns the returned SecureString and should dispose it; it is not made
            // read-only.
            var secureString = new SecureString();

            // The plaintext still passes through an ordinary managed string here.
            var decryptedString = Decrypt(encryptedString);
            foreach (var c in decryptedString)
            {
                secureString.AppendChar(c);
            }
            return secureString;
        }
    }
}

using System.Security;

namespace BribeTro
{
    public interface IEncryption
    {
        /// <summary>
        /// Encrypt a string
        /// </summary>
        /// <returns>Base64 serialized encrypted string</returns>
        string Encrypt(string sourceString);
        /// <summary>
        /// The key must match on Decrypt.
        /// </summary>
        string Encrypt(string sourceString, byte[] key);

        /// <summary>
        /// Decrypt a string
        /// </summary>
        /// <returns>Decrypted string</returns>
        string Decrypt(string encryptedString);
        string Decrypt(string encryptedString, byte[] key);

        /// <summary>
        /// Decrypt a string into an securestring
        /// </summary>
        /// <returns>SecureString</returns>
        SecureString DecryptToSecureString(string encryptedString);
    }
}

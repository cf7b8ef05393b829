/*
 * Encrypts and decrypts strings with AES, packing the result as one text value: the 16-byte IV as
 * 24 Base64 characters, followed by the Base64 ciphertext. The Key property must be set before the
 * one-argument Encrypt and Decrypt or DecryptToSecureString are used; the two-argument forms take
 * the key directly. Decrypt splits at character 24 to recover the IV, so only output of Encrypt
 * reads back.
 */
using BribeTro;
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;

namespace EAEngine
{
    internal class AESEncryption : MarshalByRefObject, IEncryption
    {
        /// <summary>
        /// Callers outside the class can set the key but not read it back; the overloads without a
        /// key parameter use it.
        /// </summary>
        public byte[] Key { private get; set; }
        
        public string Encrypt(string sourceString)
        {
            return Encrypt(sourceString, Key);
        }

        public string Encrypt(string sourceString, byte[] theKey)
        {
            // Null or empty input yields an empty string, which Decrypt turns back into an empty
            // string, so empty values round-trip without touching AES.
            if (string.IsNullOrEmpty(sourceString))
            {
                return string.Empty;
            }

            string encryptedString;
            using (var aesManaged = Aes.Create())
            {
                // Only the key is set; Aes.Create supplies a random IV, so encrypting the same
                // text twice gives different output.
                aesManaged.Key = theKey;

                using (var encryptor = aesManaged.CreateEncryptor())
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {
                            // Disposing the writer closes the CryptoStream, which writes the final
                            // padded block; ToArray below still works on the closed MemoryStream.
                            using (var streamWriter = new StreamWriter(cryptoStream))
                            {
                                streamWriter.Write(sourceString);
                            }

                            var ivString = Convert.ToBase64String(aesManaged.IV);
                            // A 16-byte IV encodes to exactly 24 Base64 characters; Decrypt relies
                            // on that fixed width to split the IV from the ciphertext.
                            if (ivString.Length != 24)
                            {
                                throw new ApplicationException("Error in encryption due to iv length mismatch.");
                            }

                            encryptedString = $"{ivString}{Convert.ToBase64String(memoryStream.ToArray())}";
                        }
                    }
                }

                aesManaged.Clear();
            }

            return encryptedString;
        }

        public string Decrypt(string encryptedString)
        {
            return Decrypt(encryptedString, Key);
        }
        
        public string Decrypt(string encryptedString, byte[] theKey)
        {
            if (string.IsNullOrEmpty(encryptedString))
            {
                return string.Empty;
            }

            string sourceString;
            using (var aesManaged = Aes.Create())
            {
                aesManaged.Key = theKey;
                // The first 24 characters are the IV and the rest is the ciphertext; input shorter
                // than 24 characters makes Substring throw.
                aesManaged.IV = Convert.FromBase64String(encryptedString.Substring(0, 24));
                var encryptedStringBytes = Convert.FromBase64String(encryptedString.Substring(24));

                using (var decryptor = aesManaged.CreateDecryptor())
                {
                    using (var memoryStream = new MemoryStream(encryptedStringBytes))
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            using (var streamReader = new StreamReader(cryptoStream))
                            {
                                sourceString = streamReader.ReadToEnd();
                            }
                        }
                    }
                }

                aesManaged.Clear();
            }

            return sourceString;
        }

        /// <summary>
        /// Same decryption as Decrypt but always with Key, appending each char to a SecureString so
        /// the plaintext is not built as one managed string; empty input gives an empty
        /// SecureString.
        /// </summary>
        public SecureString DecryptToSecureString(string encryptedString)
        {
            if (string.IsNullOrEmpty(encryptedString))
            {
                return new SecureString();
            }

            var secureString = new SecureString();
            using (var aesManaged = Aes.Create())
            {
                aesManaged.Key = Key;
                aesManaged.IV = Convert.FromBase64String(encryptedString.Substring(0, 24));
                var encryptedStringBytes = Convert.FromBase64String(encryptedString.Substring(24));

                using (var decryptor = aesManaged.CreateDecryptor())
                {
                    using (var memoryStream = new MemoryStream(encryptedStringBytes))
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            using (var streamReader = new StreamReader(cryptoStream))
                            {
                                var value = streamReader.Read();

                                while (value != -1)
                                {
                                    secureString.AppendChar((char)value);
                                    value = streamReader.Read();
                                }
                            }
                        }
                    }
                }

                aesManaged.Clear();
            }

            return secureString;
        }
    }
}

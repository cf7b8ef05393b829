/*
 * Encrypts and decrypts strings with AES, using a caller-set key, and implements IEncryption.
 * Encrypt outputs the algorithm's 16-byte IV as 24 Base64 characters, followed by the Base64
 * ciphertext. The decrypt methods split at character 24 to recover both parts. Text passes through
 * StreamWriter and StreamReader as UTF-8. Default Aes settings apply (CBC mode with PKCS7
 * padding), so the key must be 16, 24 or 32 bytes.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;

namespace BribeTro.Utils
{
    public class AESEncryption : MarshalByRefObject, IEncryption
    {
        public AESEncryption()
        {
        }

        /// <summary>
        /// Write-only from outside. The one-argument methods and DecryptToSecureString read it, so
        /// it must be set before they are called.
        /// </summary>
        public byte[] Key { private get; set; }

       

        public string Encrypt(string sourceString)
        {
            return Encrypt(sourceString, Key);
        }

        /// <summary>
        /// For example, the input "abc" is 3 UTF-8 bytes and pads to one 16-byte block, which is 24
        /// Base64 characters. Together with the 24-character IV, the output is 48 characters.
        /// </summary>
        public string Encrypt(string sourceString, byte[] theKey)
        {
            // Null or empty input returns empty output without touching the key, and Decrypt maps
            // empty back to empty.
            if (string.IsNullOrEmpty(sourceString))
            {
                return string.Empty;
            }

            string encrypted;

            using (var aesAlg = Aes.Create())
            {
                aesAlg.Key = theKey;

                using (var encryptor = aesAlg.CreateEncryptor())
                using (var msEncrypt = new MemoryStream())
                {
                    // The writer and crypto stream must be disposed before msEncrypt is read,
                    // because closing the CryptoStream writes the final padded block.
                    // MemoryStream.ToArray still works after the stream has been closed.
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (var swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(sourceString);
                    }

                    // Sixteen IV bytes always encode to 24 Base64 characters ending in "==". The
                    // check keeps the output in step with the fixed split that the decrypt methods
                    // use.
                    var iv = Convert.ToBase64String(aesAlg.IV);
                    if (iv.Length != 24)
                    {
                        throw new ApplicationException("Error in encryption due to iv length mismatch.");
                    }

                    encrypted = $"{iv}{Convert.ToBase64String(msEncrypt.ToArray())}";
                }

                // Clears the key and IV held by the algorithm object. The IV has already been read
                // above.
                aesAlg.Clear();
            }

            return encrypted;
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

            string plaintext;

            using (var aesAlg = Aes.Create())
            {
                aesAlg.Key = theKey;

                // Input shorter than 24 characters makes Substring throw, and text that is not
                // valid Base64 throws FormatException.
                aesAlg.IV = Convert.FromBase64String(encryptedString.Substring(0, 24));
                var cypherText = Convert.FromBase64String(encryptedString.Substring(24));

                // Create a decrytor to perform the stream transform.
                using (var decryptor = aesAlg.CreateDecryptor())
                {
                    // Create the streams used for decryption.
                    using (var msDecrypt = new MemoryStream(cypherText))
                    {
                        using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (var srDecrypt = new StreamReader(csDecrypt))
                            {
                                // Read the decrypted bytes from the decrypting stream
                                // and place them in a string.
                                plaintext = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }

                aesAlg.Clear();
            }

            return plaintext;
        }

        /// <summary>
        /// Uses the same layout as Decrypt but always takes the Key property. The plaintext is
        /// appended to a SecureString one character at a time instead of being built as one string.
        /// Empty input returns an empty SecureString.
        /// </summary>
        public SecureString DecryptToSecureString(string encryptedString)
        {
            if (string.IsNullOrEmpty(encryptedString))
            {
                return new SecureString();
            }

            var plainText = new SecureString();

            using (var aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;

                aesAlg.IV = Convert.FromBase64String(encryptedString.Substring(0, 24));
                var cyperText = Convert.FromBase64String(encryptedString.Substring(24));

                // Create a decrytor to perform the stream transform.
                using (var decryptor = aesAlg.CreateDecryptor())
                {
                    // Create the streams used for decryption.
                    using (var msDecrypt = new MemoryStream(cyperText))
                    {
                        using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (var srDecrypt = new StreamReader(csDecrypt))
                            {
                                // Read the decrypted bytes from the decrypting stream
                                // and place them in a secure string.
                                int nextChar = srDecrypt.Read();
                                // Read returns -1 at the end of the stream; any other value is a
                                // single UTF-16 char.
                                while (nextChar != -1)
                                {
                                    plainText.AppendChar((char) nextChar);
                                    nextChar = srDecrypt.Read();
                                }
                            }
                        }
                    }
                }

                aesAlg.Clear();
            }

            return plainText;
        }
    }
}

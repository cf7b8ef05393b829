using System;
using System.Security.Cryptography;

namespace EACommon.Utils
{
    /// <summary>
    /// This class holds state about whether a given FIPS algorithm should be used.
    /// </summary>
    public class FipsCompliance
    {
        /// <summary>
        /// The symmetric algorithm for non FIPS mode.
        /// </summary>
        public const string DefaultSymmetricAlgorithmName = "Rijndael";

        /// <summary>
        /// The FIPS compliant symmetric algorithm that we've allowed. FIPS-197 which is an almost subset of the Rijndael.
        /// https://en.wikipedia.org/wiki/Advanced_Encryption_Standard
        /// </summary>
        public const string FipsCompliantSymmetricAlgorithmName = "AES";

        /// <summary>
        /// Determines if FIPS-197 compliance parameters are in effect for this node.
        /// </summary>
        private static readonly bool isFipsModeEnabled = GetFipsModeEnabled();

        /// <summary>
        /// Gets the hash algorithm to be used when a hash is needed.
        /// </summary>
        /// <returns>A FIPS compliant hash algorithm.</returns>
        public static HashAlgorithm GetHashAlgorithm()
        {
            HashAlgorithm hash;
            if (isFipsModeEnabled)
            {
                hash = SHA256.Create();
            }
            else
            {
                hash = MD5.Create();
            }
            return hash;
        }

        /// <summary>
        /// Gets the configured symmetric algorithm name to use.
        /// </summary>
        /// <returns>Rijndael or AES</returns>
        public static string GetSymmetricAlgorithmName()
        {
            // turn on FIPS compliance for AES encryption
            if (isFipsModeEnabled)
            {
                return FipsCompliantSymmetricAlgorithmName;
            }
            else
            {
                return DefaultSymmetricAlgorithmName;
            }
        }

        /// <summary>
        /// Gets the symmetric algorithm for the given FIPS-compliance level.
        /// </summary>
        /// <returns>A Rijndael or AES.</returns>
        public static SymmetricAlgorithm GetSymmetricAlgorithm()
        {
            return GetSymmetricAlgorithm(GetSymmetricAlgorithmName());
        }

        /// <summary>
        /// Gets the symmetric algorithm for the given FIPS-compliance level.
        /// </summary>
        /// <returns>A Rijndael or AES.</returns>
        public static SymmetricAlgorithm GetSymmetricAlgorithm(string symmetricAlgorithmName)
        {
            switch (symmetricAlgorithmName)
            {
                case FipsCompliantSymmetricAlgorithmName:
                    return Aes.Create();
                case DefaultSymmetricAlgorithmName:
                    return new RijndaelManaged()
                    {
                        KeySize = 256,
                        BlockSize = 128,
                        Padding = PaddingMode.PKCS7
                    };
                default:
                    throw new ArgumentException("'" + symmetricAlgorithmName + "' is not recognized as a valid symmetric algorithm name.");
            }
        }

        /// <summary>
        /// Determines if the given symmetric encrypter name is FIPS compliant.
        /// </summary>
        /// <param name="symmetricAlgorithmName">The symmetric encryption algorithm name.</param>
        /// <returns>True if FIPS 197 compliant.</returns>
        public static bool IsSymmetricAlgorithmNameFipsCompliant(string symmetricAlgorithmName)
        {
            switch (symmetricAlgorithmName)
            {
                case FipsCompliantSymmetricAlgorithmName:
                    return true;
                case DefaultSymmetricAlgorithmName:
                    return false;
                default:
                    throw new ArgumentException("'" + symmetricAlgorithmName + "' is not recognized as a valid symmetric algorithm name.");
            }
        }

        /// <summary>
        /// Determines if the given symmetric encrypter name is valid.
        /// </summary>
        /// <param name="symmetricAlgorithmName">The symmetric encryption algorithm name.</param>
        /// <returns>True if the encrypter name is valid.</returns>
        public static bool IsSymmetricAlgorithmNameValid(string symmetricAlgorithmName)
        {
            if (symmetricAlgorithmName == FipsCompliantSymmetricAlgorithmName || symmetricAlgorithmName == DefaultSymmetricAlgorithmName)
                return true;

            return false;
        }

        /// <summary>
        /// Returns whether or not the system is in FIPS compliant mode.
        /// </summary>
        /// <returns>true if FIPS
        /// </returns>
        public static bool IsFipsModeEnabled()
        {
            return isFipsModeEnabled;
        }

        /// <summary>
        /// Returns whether or not the system is in FIPS compliant mode.
        /// </summary>
        /// <returns>true if FIPS</returns>
        private static bool GetFipsModeEnabled()
        {
            // first try to get it from DOT NET API.
            bool isFipsModeEnabled = GetFipsModeEnabledFromDotNetApi();

            // we might need to fall back to trying an operation
            if (isFipsModeEnabled == false)
            {
                isFipsModeEnabled = GetFipsModeEnabledFromMD5Operation();
            }

            return isFipsModeEnabled;
        }

        /// <summary>
        /// Gets the setting from the .NET API
        /// </summary>
        /// <returns>The setting</returns>
        /// <remarks>Could be stale if this object is kept too long.</remarks>
        internal static bool GetFipsModeEnabledFromDotNetApi()
        {
            return CryptoConfig.AllowOnlyFipsAlgorithms;
        }

        /// <summary>
        /// Determines if FIPS mode is enabled by testing whether we can create an MD5 instance and perform a hashing operation.
        /// From https://msdn.microsoft.com/en-us/library/system.security.cryptography.crypto.allowonlyfipsalgorithms(v=vs.110).aspx
        /// </summary>
        /// <returns>True if FIPS is on.</returns>
        internal static bool GetFipsModeEnabledFromMD5Operation()
        {
            try
            {
                var md5Hash = MD5.Create();
                byte[] hashValue = new byte[32]; // this would be the buffer to hash
                md5Hash.ComputeHash(hashValue);
                return false;
            }
            catch
            {
                return true;
            }
        }
    }
}

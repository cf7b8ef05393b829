/*
 * Chooses hashing and symmetric encryption algorithms according to whether the machine enforces
 * FIPS-approved algorithms. The check runs once, and its cached result selects SHA256 or MD5 for
 * hashing and AES or a Rijndael setup for encryption. Algorithm names travel as the two string
 * constants, which are compared case-sensitively.
 */
using System;
using System.Security.Cryptography;

namespace EACommon.Utils
{
    public class FipsCompliance
    {
        // Default .Net implementation of Crytographic Algorithm
        public const string DefaultSymmetricAlgorithmName = "Rijndael";
        // Crytographic Algorithm as per FIPS 197
        public const string FipsCompliantSymmetricAlgorithmName = "AES";

        /// <summary>
        /// Computed once by the static initializer and never refreshed, so a policy change after
        /// the type is first used is not seen until the process restarts.
        /// </summary>
        private static readonly bool isFipsModeEnabled = GetFipsModeEnabled ();

        /// <summary>
        /// Returns a new instance on each call, which the caller owns and disposes.
        /// </summary>
        public static HashAlgorithm GetHashAlgorithm ()
        {
            if (isFipsModeEnabled) {
                return SHA256.Create ();
            }
            return MD5.Create ();
        }

        public static string GetSymmetricAlgorithmName ()
        {
            if (isFipsModeEnabled) {
                return FipsCompliantSymmetricAlgorithmName;
            }
            return DefaultSymmetricAlgorithmName;
        }

        public static SymmetricAlgorithm GetSymmetricAlgorithm ()
        {
            var algorithmName = GetSymmetricAlgorithmName ();
            return GetSymmetricAlgorithm (algorithmName);
        }

        /// <summary>
        /// Unknown names, including null and names that differ only in case, throw
        /// ArgumentException; IsSymmetricAlgorithmNameValid returns false for them instead.
        /// </summary>
        public static SymmetricAlgorithm GetSymmetricAlgorithm (string symmetricAlgorithmName)
        {
            switch (symmetricAlgorithmName) {
            case FipsCompliantSymmetricAlgorithmName:
                return Aes.Create ();
            case DefaultSymmetricAlgorithmName:
                // The 128-bit block matches the AES block size; the key size is fixed at 256 bits
                // here, while the Aes branch keeps the Aes.Create defaults.
                return new RijndaelManaged () {
                    KeySize = 256,
                    BlockSize = 128,
                    Padding = PaddingMode.PKCS7
                    // NO Mode Changes from default CBC Mode
                };
            default:
                throw new ArgumentException("'" + symmetricAlgorithmName + "' is not recognized as a valid symmetric algorithm name.");
            }
        }

        public static bool IsSymmetricAlgorithmNameFipsCompliant(string symmetricAlgorithmName)
        {
            switch (symmetricAlgorithmName) {
            case FipsCompliantSymmetricAlgorithmName:
                return true;
            case DefaultSymmetricAlgorithmName:
                return false;
            default:
                throw new ArgumentException("'" + symmetricAlgorithmName + "' is not recognized as a valid symmetric algorithm name.");
            }
        }

        public static bool IsSymmetricAlgorithmNameValid(string symmetricAlgorithmName)
        {
            if (symmetricAlgorithmName == FipsCompliantSymmetricAlgorithmName
                || symmetricAlgorithmName == DefaultSymmetricAlgorithmName) {
                return true;
            }
            return false;
        }

        public static bool IsFipsModeEnabled()
        {
            return isFipsModeEnabled;
        }

        private static bool GetFipsModeEnabled ()
        {
            var isFipsModeEnabled = GetFipsModeEnabledFromDotNetApi ();
            if (!isFipsModeEnabled) {
                // The MD5 probe runs only when CryptoConfig.AllowOnlyFipsAlgorithms reports false.
                // Any exception from creating MD5 or hashing with it is taken to mean FIPS mode is
                // on.
                isFipsModeEnabled = GetFipsModeEnabledFromMD5Operation ();
            }
            return isFipsModeEnabled;
        }

        internal static bool GetFipsModeEnabledFromDotNetApi()
        {
            return CryptoConfig.AllowOnlyFipsAlgorithms;
        }

        internal static bool GetFipsModeEnabledFromMD5Operation()
        {
            try {
                var md5 = MD5.Create ();
                var sampleHashData = new Byte[32];
                var hashResult = md5.ComputeHash (sampleHashData);
                return false;
            } catch {
                return true;
            }
        }
    }
}

/*
 * Declares the file-verification contract and its result codes. IFileVerifier checks a file path,
 * an assembly or a running process by id, and VerifyWithRevocationList returns a TrustResult,
 * optionally consulting online revocation.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EACommon.Utils;
using log4net;

namespace EACommon.Security
{
    enum AllocMethod
    {
        HGlobal,
        CoTaskMem
    }

    public interface IFileVerifier
    {
        void Verify(string file);
        void Verify(System.Reflection.Assembly assembly);
        void SOLSALIXVerify(string file);
        // On success with a MB Process - else false;
        bool SOLSALIXVerifyProcess(uint processID);
        TrustResult VerifyWithRevocationList(string file, bool checkOnlineRevocation);
    }

    /// <summary>
    /// Backed by uint because these codes have the high bit set and would not fit in int; Success
    /// is the only zero value.
    /// </summary>
    public enum TrustResult : uint
    {
        Success = 0,
        ProviderUnknown = 0x800B0001,
        ActionUnknown = 0x800B0002,
        SubjectFormUnknown = 0x800B0003,
        SubjectNotTrusted = 0x800B0004,
        FileNotSigned = 0x800B0100,
        SubjectExplicitlyDistrusted = 0x800B0111,
        SignatureOrFileCorrupt = 0x80096010,
        SubjectCertExpired = 0x800B0101,
        SubjectCertificateRevoked = 0x800B010C,
        UntrustedRoot = 0x800B0109
    }
}

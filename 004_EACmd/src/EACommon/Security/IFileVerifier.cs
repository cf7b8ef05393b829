/*
 * Contract for verifying a file or an assembly, through plain or SOLSALIX checks, or against
 * revocation lists with an optional online check that returns a trust result.
 */
using System;
using System.Security;

namespace EACommon.Security
{
    public interface IFileVerifier
    {
        void Verify(string file);
        void Verify(System.Reflection.Assembly assembly);

        void SOLSALIXVerify(string file);
        bool SOLSALIXVerifyProcess(UInt32 processID);

        TrustResult VerifyWithRevocationList(string file, bool checkOnlineRevocation);
    }

}

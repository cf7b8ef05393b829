/*
 * Values run from 0 to 9 without gaps, and SignerMax is the last one.
 */
namespace EAEngine.Utils
{
    public enum PsProtectedSigner
    {
        SignerNone = 0,
        SignerAuthenticode = 1,
        SignerCodeGen = 2,
        SignerAntimalware = 3,
        SignerLsa = 4,
        SignerWindows = 5,
        SignerWinTcb = 6,
        SignerWinSystem = 7,
        SignerApp = 8,
        SignerMax = 9
    }
}

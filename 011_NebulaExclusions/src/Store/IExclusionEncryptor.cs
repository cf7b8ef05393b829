/*
 * Encrypts storage into a file and decrypts a file back to text.
 */
namespace NebulaExclusions.Store
{
    public interface IExclusionEncryptor
    {
        bool TryDecrypt(string encryptedFile, out string exclusions);
        void EncryptAndSave(IExclusionStorage wrapper, string file);
    }
}

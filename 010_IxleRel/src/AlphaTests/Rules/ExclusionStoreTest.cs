using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BribeTro.Utils;
using NebulaExclusions.DataContract;
using NebulaExclusions.Store;
using Newtonsoft.Json;
using NUnit.Framework;

namespace AlphaTests.Rules
{
    /// <summary>
    /// The exclusion store keeps the server's list encrypted on disk and survives an unreadable file.
    /// </summary>
    [TestFixture]
    public class ExclusionStoreTest
    {
        private string folder;

        [SetUp]
        public void SetUp() => folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        [TearDown]
        public void TearDown() => Directory.Delete(folder, true);

        [Test]
        public void SavedListIsEncryptedAndLoadsInANewStore()
        {
            var io = new FileIO();
            var list = new List<Exclusion> { new Exclusion { Value = @"C:\tools", Type = ExclusionType.ExclusionTypePathFolder, Id = "1", Etag = "e1" } };
            new ExclusionStore(new AesEncryptor(io), io, folder).Save("etag-7", list);

            var file = Path.Combine(folder, "exclusions.dat");
            Assert.That(File.ReadAllText(file), Does.Not.Contain("tools"));
            var loaded = new ExclusionStore(new AesEncryptor(io), io, folder).Load();
            Assert.That(loaded.Etag, Is.EqualTo("etag-7"));
            Assert.That(loaded.Exclusions.Single().Value, Is.EqualTo(@"C:\tools"));
            Assert.That(loaded.Exclusions.Single().Type, Is.EqualTo(ExclusionType.ExclusionTypePathFolder));
        }

        [Test]
        public void UnreadableFileGivesAnEmptyListThatAsksForAFetch()
        {
            var io = new FileIO();
            var file = Path.Combine(folder, "exclusions.dat");
            File.WriteAllText(file, "not encrypted");

            var store = new ExclusionStore(new AesEncryptor(io), io, folder);
            var loaded = store.Load();
            Assert.That(loaded.Exclusions, Is.Empty);
            Assert.That(File.Exists(file), Is.False);
            Assert.That(store.ShouldFetchExclusions("server-etag"), Is.True);
            Assert.That(store.ShouldFetchExclusions(loaded.Etag), Is.False);
        }

        private sealed class FileIO : IOWrapper
        {
            public bool FileExists(string fileName) => File.Exists(fileName);
            public string ReadBinaryFile(string fileName) => File.ReadAllText(fileName);
            public void WriteBinaryFile(string fileName, string data) => File.WriteAllText(fileName, data);
            public bool DirectoryExists(string path) => Directory.Exists(path);
            public DirectoryInfo CreateDirectory(string path) => Directory.CreateDirectory(path);
        }

        private sealed class AesEncryptor : IExclusionEncryptor
        {
            private static readonly byte[] Key = Encoding.UTF8.GetBytes("0123456789abcdef0123456789abcdef");
            private readonly IOWrapper io;

            public AesEncryptor(IOWrapper io) => this.io = io;

            public bool TryDecrypt(string encryptedFile, out string exclusions)
            {
                exclusions = null;
                if (!io.FileExists(encryptedFile))
                {
                    return false;
                }
                try
                {
                    exclusions = new AESEncryption().Decrypt(io.ReadBinaryFile(encryptedFile), Key);
                    return true;
                }
                catch (System.Exception)
                {
                    return false;
                }
            }

            public void EncryptAndSave(IExclusionStorage wrapper, string file) =>
                io.WriteBinaryFile(file, new AESEncryption().Encrypt(JsonConvert.SerializeObject(wrapper), Key));
        }
    }
}

/*
 * Saves one folder exclusion with an etag through an ExclusionStore, checks the file on disk does
 * not show the path, and loads it through a second store. The second test plants a plain-text file
 * and expects Load to return an empty list and delete that file. It then checks
 * ShouldFetchExclusions against two etags.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EAEngine;
using EAEngine.Exclusions;
using NebulaExclusions.DataContract;
using NebulaExclusions.Store;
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
            var io = new IOWrapperImpl();
            var list = new List<Exclusion> { new Exclusion { Value = @"C:\tools", Type = ExclusionType.ExclusionTypePathFolder, Id = "1", Etag = "e1" } };
            // Save and Load use separate stores and encryptors built the same way, so nothing held
            // in memory carries over between them.
            new ExclusionStore(Encryptor(io), io, folder).Save("etag-7", list);

            var file = Path.Combine(folder, "exclusions.dat");
            // Searching for part of the path shows it is not written as plain text.
            Assert.That(File.ReadAllText(file), Does.Not.Contain("tools"));
            var loaded = new ExclusionStore(Encryptor(io), io, folder).Load();
            Assert.That(loaded.Etag, Is.EqualTo("etag-7"));
            Assert.That(loaded.Exclusions.Single().Value, Is.EqualTo(@"C:\tools"));
            Assert.That(loaded.Exclusions.Single().Type, Is.EqualTo(ExclusionType.ExclusionTypePathFolder));
        }

        [Test]
        public void UnreadableFileGivesAnEmptyListThatAsksForAFetch()
        {
            var io = new IOWrapperImpl();
            var file = Path.Combine(folder, "exclusions.dat");
            // Plain text written as the file cannot be decrypted, which makes it the unreadable
            // case.
            io.WriteBinaryFile(file, "not encrypted");

            var store = new ExclusionStore(Encryptor(io), io, folder);
            var loaded = store.Load();
            Assert.That(loaded.Exclusions, Is.Empty);
            Assert.That(File.Exists(file), Is.False);
            // An etag differing from the loaded one asks for a fetch, while the loaded list's own
            // etag does not.
            Assert.That(store.ShouldFetchExclusions("server-etag"), Is.True);
            Assert.That(store.ShouldFetchExclusions(loaded.Etag), Is.False);
        }

        // The engine builds its store this way: AES keyed from the machine id and account token.
        private static ExclusionEncryptor Encryptor(IOWrapperImpl io) => new ExclusionEncryptor(() => "machine-id" + "account-token", io, new AESEncryption());
    }
}

/*
 * Exercises the engine's on-disk stores directly, each test in a fresh temp folder made in SetUp
 * and deleted in TearDown. Two tests drive EAWebClientStore, the queue of outgoing requests, from
 * another thread or through NebulaCommunicator, and check that a waiting Get still receives a
 * request added after EmptyStore and that a request taken while sending is paused is back in the
 * queue after Stop. The third checks that SettingsStore falls back to a backup when its file is
 * deleted.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EAEngine.Configuration;
using EAEngine.DataContract;
using EAEngine.Http;
using NUnit.Framework;
using SystemWrapper.IO;

namespace AlphaTests.Engine
{
    /// <summary>
    /// The engine's stores on disk: the queue of requests for the management server and the settings
    /// file with its backups.
    /// </summary>
    [TestFixture]
    public class EngineStoresTest
    {
        /// <summary>
        /// A per-test folder, so the queue and settings files of one test never reach another.
        /// </summary>
        private string folder;

        [SetUp]
        public void SetUp() => folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        [TearDown]
        public void TearDown() => Directory.Delete(folder, true);

        [Test]
        public void AQueueEmptiedWhileTheSenderWaitsStillHandsOnTheNextRequest()
        {
            var store = new EAWebClientStore(new FileWrap(), folder);
            // Get blocks until an entry is there, so it runs on a pool thread while the test
            // empties and refills the store; the 200 ms sleep gives it time to start waiting
            // first.
            var sender = Task.Run(() => store.Get(CancellationToken.None));
            Thread.Sleep(200);

            store.EmptyStore();
            var request = store.CreateEntry();
            store.Add(request);

            Assert.IsTrue(sender.Wait(5000));
            Assert.AreEqual(request.Id, sender.Result.Id);
        }

        [Test]
        public void ARequestTakenWhileSendingIsPausedIsBackInTheQueueAfterStop()
        {
            var stores = new EAWebClientStoreFactory(new FileWrap(), folder);
            var store = stores.GetWebClientStore();
            var communicator = new NebulaCommunicator(store, new EAWebClientFactory(null, stores, null, RegistrationStatus.Failed));
            // Started, then paused after 200 ms, so the request added next can only be taken while
            // sending is paused; after Stop it must be in the store again.
            communicator.Start(true);
            Thread.Sleep(200);
            communicator.Pause();
            var request = store.CreateEntry();
            store.Add(request);
            Thread.Sleep(200);

            communicator.Stop();

            // A one-second token bounds Get so that an empty queue ends the wait instead of
            // hanging, and the null-conditional turns a null result into a failed comparison.
            Assert.AreEqual(request.Id, store.Get(new CancellationTokenSource(1000).Token)?.Id);
        }

        [Test]
        public void MissingSettingsFileIsRestoredFromItsBackup()
        {
            var path = Path.Combine(folder, "eaSettings.dat");
            var store = new SettingsStore(new DirectoryWrap(), new FileWrap(), path, null, true);
            store.Save(new Dictionary<string, string> { ["a"] = "1" });
            // The second save replaces the file, so the test expects the backup to hold the first
            // value, 1, which Load must return once the file is gone.
            store.Save(new Dictionary<string, string> { ["a"] = "2" });
            File.Delete(path);

            Assert.AreEqual("1", store.Load()?["a"]);
        }
    }
}

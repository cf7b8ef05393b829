/*
 * Caches one set of exclusions with its etag, reads it once from an encrypted file, and writes it
 * back whole on each save. The constructor calls Load, which decrypts the file and deserializes
 * the JSON. If that fails, Load deletes the file and starts empty. Save replaces the cached list
 * and etag, then re-encrypts the object to the same path. ShouldFetchExclusions compares an
 * incoming etag with the cached one.
 */
namespace NebulaExclusions.Store
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;

    using log4net;

    using Newtonsoft.Json;

    using NebulaExclusions.Host;
    using NebulaExclusions.DataContract;

    /// <summary>
    /// Derives from MarshalByRefObject, so across an AppDomain boundary callers get a proxy to this
    /// instance rather than a copy.
    /// </summary>
    [Serializable]
    public class ExclusionStorage : MarshalByRefObject, IExclusionStorage
    {
        [JsonProperty(PropertyName = "Etag")]
        public string Etag { get; set; }

        [JsonProperty(PropertyName = "Exclusions")]
        public IEnumerable<Exclusion> Exclusions { get; set; }

        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    public class ExclusionStore
    {
        private readonly string _dataPath;
        private const string EXCLUSIONS_FILE = "exclusions.dat";
        private ExclusionStorage _exclusionStorage;

        private readonly IExclusionEncryptor _exclusionEncryptor;
        private readonly IOWrapper _wrapperIO;

        private static readonly ILog log = LogManager.GetLogger("ExclusionStore");

        /// <summary>
        /// Because this lock is static, loads and saves on every ExclusionStore instance in the
        /// process are serialized against each other.
        /// </summary>
        private static readonly object s_sync = new object();

        public ExclusionStore(IExclusionEncryptor exclusionEncryptor, IOWrapper wrapperIO, string dataPath)
        {
            _dataPath = dataPath;
            _exclusionEncryptor = exclusionEncryptor;
            _wrapperIO = wrapperIO;
            Load();
        }

        public bool ShouldFetchExclusions(string etag)
        {
            // True when both etags are null or when they differ, false when they are equal and
            // non-null. Example: incoming "a" with stored "a" gives false; incoming "b" gives
            // true.
            var rc = (etag == null && _exclusionStorage.Etag == null) || etag != _exclusionStorage.Etag;
            log.Debug($"ShouldFetchExclusions: {rc} - etag = {etag ?? "null"} - exclusionStorage.Etag = {_exclusionStorage.Etag ?? "null"}");

            return rc;
        }

        public ExclusionStorage Load()
        {
            // The null check is outside the lock, so once the constructor has filled the cache,
            // later calls return it without reading the file.
            if (_exclusionStorage == null)
            {
                log.Info("Load the exclusions store");
                var path = BuildStoragePath();
                lock (s_sync)
                {
                    try
                    {
                        if (_exclusionEncryptor.TryDecrypt(path, out var list))
                        {
                            _exclusionStorage = JsonConvert.DeserializeObject<ExclusionStorage>(list);
                            if (null != _exclusionStorage)
                            {
                                log.Info("Exclusion read and added to storage");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Warn("Could not load exclusions from file", e);
                    }

                    // Reached when decryption reported failure, threw, or the JSON deserialized to
                    // null. The file is deleted and an empty store is built.
                    if (null == _exclusionStorage)
                    {
                        try
                        {
                            File.Delete(path);
                            log.Info("Exclusion store delete " + (File.Exists(path) ? "failed" : "succeeded"));
                        }
                        catch (Exception e)
                        {
                            log.Error("Unable to delete exclusion store", e);
                        }

                        // The etag is a fixed prefix plus the local time in round-trip format. It
                        // is never null, so ShouldFetchExclusions returns true for any etag but
                        // this exact string.
                        _exclusionStorage = new ExclusionStorage()
                        {
                           Etag = $"ExclusionsVersion1{DateTime.Now.ToString("O")}",
                           Exclusions = new List<Exclusion>(),
                        };
                        log.Info("Initializing to an empty exclusion list");
                    }
                }
            }

            return _exclusionStorage;
        }

        public void Save(string etag, IEnumerable<Exclusion> list)
        {
            if (_exclusionStorage == null)
            {
                log.Info("ExclusionStore is null, load it");
                Load();
            }

            lock (s_sync)
            {
                // The cached object is updated before the write, so it holds the new list and etag
                // even if creating the directory or encrypting throws.
                _exclusionStorage.Exclusions = list;
                _exclusionStorage.Etag = etag;
                
                if (!_wrapperIO.DirectoryExists(_dataPath))
                {
                    _wrapperIO.CreateDirectory(_dataPath);
                }

                _exclusionEncryptor.EncryptAndSave(_exclusionStorage, BuildStoragePath());
            }
        }

        private string BuildStoragePath() => Path.Combine(_dataPath, EXCLUSIONS_FILE);
    }
}

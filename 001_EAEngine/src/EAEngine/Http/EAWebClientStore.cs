/*
 * Keeps a queue of pending web requests keyed by id, stores it as JSON in a file under the given
 * data folder and reloads it when constructed. A semaphore counts available work: each loaded or
 * added entry releases it once, and Get waits on it before picking the entry with the lowest
 * priority value, oldest first. Get leaves the entry in the dictionary; only Remove and EmptyStore
 * take entries out. Every Add and Remove rewrites the whole file, and the file is deleted when no
 * entries remain. Each access to the dictionary locks on the dictionary itself.
 */
using log4net;
using Newtonsoft.Json;
using SystemInterface.IO;
using SystemWrapper.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace EAEngine.Http
{
    internal class EAWebClientStore : IWebClientStore
    {
        private static readonly ILog log = LogManager.GetLogger("EAWebClientStore");
        private readonly Dictionary<Guid, RequestEntry> _entries = new Dictionary<Guid, RequestEntry>();
        /// <summary>
        /// Starts at zero, so Get blocks until the constructor or Add has released it at least
        /// once.
        /// </summary>
        private SemaphoreSlim semaphore = new SemaphoreSlim(0);
        private string dataFile;
        private IFile FileWrapper;

        public EAWebClientStore(IFile fileWrap, string dataFolder)
        {
            lock (_entries)
            {
                if (!string.IsNullOrEmpty(dataFile)) return;

                FileWrapper = fileWrap;
                dataFile = Path.Combine(dataFolder, "queuedRequests.dat");

                // A file that cannot be read or parsed is logged, and the store starts with
                // whatever was loaded before the error.
                try
                {
                    if (FileWrapper.Exists(dataFile))
                    {
                        var reader = FileWrapper.OpenText(dataFile);
                        using (TextReader textReader = reader.TextReaderInstance)
                        {
                            JsonSerializer ser = new JsonSerializer();
                            var entries = (List<RequestEntry>)ser.Deserialize(textReader, typeof(List<RequestEntry>));
                            if (entries != null && entries.Any())
                            {
                                entries.ForEach(i => 
                                {                            
                                    // Dictionary.Add throws on a repeated id, so a duplicate in
                                    // the file stops the load there, and the catch below logs it.
                                    _entries.Add(i.Id, i);
                                    semaphore.Release();
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error loading file.", ex);
                }
            }
        }

        public void Add(IWebStoreEntry request)
        {
            lock (_entries)
            {
                // Replacing an entry with the same id still releases the semaphore again, so the
                // count can run ahead of the number of entries.
                if (_entries.ContainsKey(request.Id))
                {
                    _entries.Remove(request.Id);
                }
                _entries.Add(request.Id, new RequestEntry(request));
                semaphore.Release();
                // Save locks the dictionary again, which Monitor allows on the same thread.
                Save();
            }
        }

        public void Remove(IWebStoreEntry request)
        {
            lock (_entries)
            {
                if (_entries.ContainsKey(request.Id))
                {
                    _entries.Remove(request.Id);
                }
                // The semaphore is not decremented here, and the file is rewritten even when the
                // id was not present.
                Save();
            }
        }

        public void Reset(IWebStoreEntry request)
        {
            lock (_entries)
            {
                // Goes through Add, so an entry with the same id is replaced, the semaphore is
                // released again and the file is saved.
                Add(request);
            }
        }

        public IWebStoreEntry Get(CancellationToken cancelToken)
        {
            IWebStoreEntry entry = null;
            try
            {
                // A cancelled token makes Wait throw OperationCanceledException, which is caught
                // below, so Get then returns null.
                semaphore.Wait(cancelToken);
                if (!cancelToken.IsCancellationRequested)
                {
                    lock (_entries)
                    {
                        // For example, of two entries with equal priority created at 10:00 and
                        // 10:05, the 10:00 one is returned. Null comes back if the dictionary is
                        // empty when the wait ends.
                        entry = _entries.Values
                                .OrderBy(v => v.Priority)
                                .ThenBy(v => v.Created)
                                .FirstOrDefault();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug("Get cancelled");
            }
            return entry;
        }

        public bool ContainsPriority(RequestPriority priority)
        {
            lock (_entries)
            {
                return _entries.Values.Where(v => v.Priority == priority).Any();
            }
        }

        public IWebStoreEntry CreateEntry()
        {
            return new RequestEntry();
        }

        public void EmptyStore()
        {
            lock (_entries)
            {
                // Draining the semaphore to zero drops the releases left by the cleared entries.
                _entries.Clear();
                while (semaphore.Wait(0)) { }
                if (FileWrapper.Exists(dataFile))
                {
                    FileWrapper.Delete(dataFile);
                }
            }
        }

        private void Save()
        {
            // Before the constructor has set dataFile, changes stay in memory only.
            if (string.IsNullOrEmpty(dataFile))
            {
                log.Info("Not initialized");
                return;
            }

            lock (_entries)
            {
                try
                {
                    // Entries are written oldest first, so a reload adds them back in creation
                    // order.
                    var requestEntries = _entries.Values.OrderBy(r=>r.Created).ToList();
                    // The old file is deleted first, so an empty store leaves no file, and a write
                    // that fails after this point also leaves none.
                    if (FileWrapper.Exists(dataFile))
                    {
                        FileWrapper.Delete(dataFile);
                    }
                    if (requestEntries.Any())
                    {
                        var stream = FileWrapper.CreateText(dataFile);

                        using (StreamWriter writer = stream.StreamWriterInstance)
                        {
                            JsonSerializer ser = new JsonSerializer();
                            ser.Serialize(writer, requestEntries);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error saving file.", ex);
                }
            }
        }

        public bool IsEmpty()
        {
            lock (_entries)
            {
                return _entries.Count == 0;
            }
        }

        /// <summary>
        /// The form in which entries are held in memory and written to the data file.
        /// </summary>
        private class RequestEntry : IWebStoreEntry
        {
            /// <summary>
            /// Private, but serialized because of the attribute, so the request payload survives a
            /// reload.
            /// </summary>
            [JsonProperty]
            private string content = string.Empty;

            public RequestEntry()
            {
                // Fresh entries get a new id, the local time and Normal priority.
                Id = Guid.NewGuid();
                Created = DateTime.Now;
                Priority = RequestPriority.Normal;
            }

            public RequestEntry(IWebStoreEntry entry)
            {
                Id = entry.Id;
                Created = entry.Created;
                ApiUrl = entry.ApiUrl;
                Priority = entry.Priority;
                // Copies the payload out of the source entry through its ref accessor.
                entry.GetData(ref content);
            }
            public Guid Id { get; }

            public string ApiUrl { get; set; }

            public DateTime Created { get; set; }

            public RequestPriority Priority { get; set; } = RequestPriority.Normal;

            public void SetData(ref string data)
            {
                content = data;
            }

            public void GetData(ref string data)
            {
                data = content;
            }

            public void ClearData()
            {
                content = null;
            }
        }        
    }
}

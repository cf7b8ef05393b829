/*
 * Keeps a bounded set of IDs in insertion order, evicting the oldest when full, and mirrors it to
 * a text file with one ID per line. The constructor replays the file through AddInternal, so
 * loaded lines follow the same bound and duplicate rule. Add updates memory and then rewrites the
 * whole file, while Contains answers from memory only. A HashSet gives lookup and a Queue records
 * order for eviction, and both change together under one static lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using EAEngine.Utils;

namespace EAEngine.Boomerang
{
    /// <summary>
    /// Used for storing, in memory, a limited amount of IDs, using a
    /// bounded first-in-first-out cache that is saved between engine restarts
    /// </summary>
    public class IdStore
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("IdStore");
        /// <summary>
        /// Static, so all IdStore instances share this lock even when they use different files.
        /// </summary>
        private static object syncRoot = new object();

        /// <summary>
        /// Must be positive: a Queue with negative capacity throws, and with zero the first add
        /// dequeues from an empty queue and throws.
        /// </summary>
        private int size;

        private readonly HashSet<string> idSet;
        private readonly Queue<string> idQueue;
        private string directory;
        private string filePath;
        private readonly ISystemIOWraps systemIOWraps;

        /// <summary>
        /// Do not persist or load to a shared location!
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="size"></param>
        public IdStore(string filePath, int size, ISystemIOWraps systemIOWraps)
        {
            this.filePath = filePath;
            this.size = size;
            this.systemIOWraps = systemIOWraps;
            directory = this.systemIOWraps.PathWrap.GetDirectoryName(filePath);
            idSet = new HashSet<string>();
            idQueue = new Queue<string>(size);
            Load();
        }


        public void Add(string id)
        {
            lock(syncRoot)
            {
                AddInternal(id);
                Save();
            }
        }

        public bool Contains(string id)
        {
            lock (syncRoot)
            {
                return idSet.Contains(id);
            }
        }

        /// <summary>
        /// Ignores IDs already present; otherwise adds, evicting the oldest when full. Example with
        /// size 2 holding a,b: adding c removes a, leaving b,c; adding b again changes nothing and
        /// does not refresh its position.
        /// </summary>
        private void AddInternal(string id)
        {
            // Monitor locks are reentrant, so this nested lock inside Add and Load does not block
            // its own thread.
            lock (syncRoot)
            {
                if (!idSet.Contains(id))
                {
                    idSet.Add(id);
                    if (idQueue.Count == size)
                    {
                        idSet.Remove(idQueue.Dequeue());
                    }
                    idQueue.Enqueue(id);
                }
            }
        }

        /// <summary>
        /// Creates a missing directory, leaves the store empty when the file is missing, and logs a
        /// read failure instead of throwing from the constructor.
        /// </summary>
        private void Load()
        {
            lock (syncRoot)
            {
                if (CheckDirectoryExists())
                {
                    if (systemIOWraps.FileWrap.Exists(filePath))
                    {
                        try
                        {
                            var lines = systemIOWraps.FileWrap.ReadAllLines(filePath);
                            foreach (var line in lines)
                            {
                                // A file with more lines than size keeps only its last size lines,
                                // since earlier ones are evicted as later ones load.
                                AddInternal(line);
                            }
                        }
                        catch (Exception e)
                        {
                            log.Info("Unable to load stored ids", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the queue oldest first, which is the order Load replays to rebuild the same
        /// eviction order. Nothing is written while the queue is empty, and a write failure leaves
        /// memory updated but the file stale.
        /// </summary>
        private void Save()
        {
            lock (syncRoot)
            {
                if (idQueue.Any() && CheckDirectoryExists())
                {
                    try
                    {
                        systemIOWraps.FileWrap.WriteAllLines(filePath, idQueue.ToArray());
                    }
                    catch (Exception e)
                    {
                        log.Info($"Unable to save id store {filePath}", e);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when the directory is missing and cannot be created; Load and Save
        /// then skip the file.
        /// </summary>
        private bool CheckDirectoryExists()
        {
            bool result = true;
            if (!systemIOWraps.DirectoryWrap.Exists(directory))
            {
                try
                {
                    systemIOWraps.DirectoryWrap.CreateDirectory(directory);
                }
                catch (Exception e)
                {
                    log.Info($"Could not create the directory {directory}",  e);
                    result = false;
                }
            }
            return result;
        }
    }
}

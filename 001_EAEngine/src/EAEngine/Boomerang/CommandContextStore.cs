/*
 * Persists command contexts as JSON files in the Cache\Jobs folder under the engine's data folder,
 * one subfolder per queue key, and reloads them into queues. Store and Remove find a file from the
 * key plus a name built from the context's command and first non-empty id, so the same context
 * maps to the same file each time. LoadQueues reads the Sequence subfolder into the sequence queue
 * and every other subfolder into a new plugin queue, deleting files that do not parse. LoadQueues,
 * Store and Remove all run under one static lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BribeTro;
using Newtonsoft.Json;

namespace EAEngine.Boomerang
{
    /// <summary>
    /// Used to store and load memory-only boomerang command contexts
    /// </summary>
    public class CommandContextStore
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("CommandContextStore");
        /// <summary>
        /// Static, so every instance of the store serializes its disk access on the same lock.
        /// </summary>
        private static object syncRoot = new object();

        /// <summary>
        /// Supplies DataFolder, the root under which GetJobsFolder builds the jobs path.
        /// </summary>
        private readonly IEAEngineInternal engine;
        

        internal CommandContextStore(IEAEngineInternal engine)
        {
            this.engine = engine;
        }

        /// <summary>
        /// Fills the given queues from disk, and adds nothing if the jobs folder is absent.
        /// pluginQueues.Add throws on a key already present, so the dictionary must not already
        /// hold entries named after existing job subfolders.
        /// </summary>
        public void LoadQueues(IDictionary<string, ConcurrentQueue<CommandContext>> pluginQueues,
            ConcurrentQueue<CommandContext> sequenceQueue)
        {
            lock (syncRoot)
            {

                var jobsFolder = GetJobsFolder();
                if (!Directory.Exists(jobsFolder))
                    return;

                // Load the sequence queue in
                var sequenceFolder = Path.Combine(jobsFolder, "Sequence");
                if (Directory.Exists(sequenceFolder))
                {
                    var directory = new DirectoryInfo(sequenceFolder);
                    LoadFiles(directory, sequenceQueue);
                }

                // Load plugin queues in
                foreach (var dir in Directory.GetDirectories(jobsFolder))
                {
                    var directory = new DirectoryInfo(dir);
                    // Sequence was already loaded into the sequence queue above, so it is skipped
                    // here rather than also becoming a plugin queue.
                    if (directory.Name == "Sequence")
                        continue;
                    var commandQueue = new ConcurrentQueue<CommandContext>();
                    LoadFiles(directory, commandQueue);
                    // The folder name becomes the plugin key, which is the same key passed to
                    // Store when the job was written.
                    pluginQueues.Add(directory.Name, commandQueue);
                }
            }
        }

        /// <summary>
        /// Enqueues entries oldest first by creation time. Any entry that fails to read or parse is
        /// deleted rather than kept.
        /// </summary>
        private void LoadFiles(DirectoryInfo dir, ConcurrentQueue<CommandContext> queue)
        {
            log.Debug("Loading jobs from " + dir.Name);
            var fileInfos = dir.GetFileSystemInfos();

            if (!fileInfos.Any())
                return;

            foreach (var file in fileInfos.OrderBy(f => f.CreationTime))
            {
                CommandContext context = null;
                string contents = null;
                try
                {
                    using (var sr = File.OpenText(file.FullName))
                    {
                        contents = sr.ReadToEnd();
                        // A read or parse failure leaves context null, and an empty file or the
                        // JSON text null also deserializes to null; all of these lead to the
                        // delete branch below.
                        context = JsonConvert.DeserializeObject<CommandContext>(contents);
                    }
                }
                catch (Exception)
                {
                    // Could not cast into Command Context
                    // Silent catch, so the next catch will be emitted, otherwise stacktrace
                    // will contain stuff that is useless.
                }
                if (context != null)
                {
                    queue.Enqueue(context);
                }
                else
                {
                    // Corrupt file surfaced on read.  Delete to avoid filling disk.
                    log.Warn($"Deleting corrupt job file {file.FullName} - corrupt JSON was {contents ?? "null"}");
                    // A failed delete is only logged, so the same file is met again on the next
                    // load.
                    try
                    {
                        File.Delete(file.FullName);
                    }
                    catch (Exception ex)
                    {
                        log.Warn($"Could not delete job file {file.FullName}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the first non-empty of UuId, ScheduleId and UserJobId. Example: Command "scan" with
        /// ScheduleId "42" and no UuId gives "scan-42.job"; with no ids it gives "scan.job", so
        /// id-less contexts of the same command share one file.
        /// </summary>
        public string GetJobFilename(CommandContext context)
        {
            string jobId = string.Empty;
            if (!string.IsNullOrEmpty(context.UuId))
            {
                jobId = context.UuId;
            }
            else if (!string.IsNullOrEmpty(context.ScheduleId))
            {
                jobId = context.ScheduleId;
            }
            else if (!string.IsNullOrEmpty(context.UserJobId))
            {
                jobId = context.UserJobId;
            }

            var name = string.IsNullOrEmpty(jobId)
                ? context.Command + ".job"
                : context.Command + "-" + jobId + ".job";
            return name;
        }

        /// <summary>
        /// Writes the context to jobs\key\name.job, creating folders as needed. Errors are logged
        /// and not rethrown, so the caller is not told when a write fails.
        /// </summary>
        public void Store(string key, CommandContext context)
        {
            lock (syncRoot)
            {
                try
                {
                    // Serializing comes first, so a serialization error leaves the disk untouched.
                    var json = JsonConvert.SerializeObject(context);

                    var jobsFolder = GetJobsFolder();
                    var orderFile = Path.Combine(jobsFolder, key);
                    var fileName = Path.Combine(orderFile, GetJobFilename(context));
                    log.Debug("Storing job in " + fileName);

                    // Ensure all of the directories are created so we
                    // can store the file
                    if (!Directory.Exists(jobsFolder))
                        Directory.CreateDirectory(jobsFolder);
                    if (!Directory.Exists(orderFile))
                        Directory.CreateDirectory(orderFile);

                    // File.CreateText truncates an existing file, so storing the same context
                    // again replaces its earlier contents.
                    using (var sw = File.CreateText(fileName))
                    {
                        sw.Write(json);
                        log.Debug("Successfully stored job in " + fileName);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Could not save cache file", ex);
                }
            }
        }

        /// <summary>
        /// Recomputes the file name from the context, so the context must carry the same Command
        /// and ids it had when stored. A missing file is ignored and errors are only logged.
        /// </summary>
        public void Remove(string key, CommandContext context)
        {
            lock (syncRoot)
            {
                try
                {
                    var jobsFolder = GetJobsFolder();
                    var orderFile = Path.Combine(jobsFolder, key);
                    var fileName = Path.Combine(orderFile, GetJobFilename(context));
                    log.Debug("Removing stored job in " + fileName);

                    // Delete the file if it's there
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                        log.Debug("Successfully removed stored job in " + fileName);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Could not remove cache file", ex);
                }
            }
        }

        private string GetJobsFolder()
        {
            // Resolves to DataFolder\Cache\Jobs and is recomputed on every call.
            return Path.Combine(engine.DataFolder, "Cache", "Jobs");
        }
    }
}

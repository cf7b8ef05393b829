/*
 * Fetches the machine's exclusion list from the server when a new exclusions etag arrives, and
 * hands it to the host exclusions store. ProcessExclusionsEtag queues etags that differ from the
 * stored one and signals an event. One background task, started by the constructor, waits for that
 * event or for cancellation, fetches the list, appends a Runtime folder exclusion and saves
 * through SaveAndPublishChanges. The queue and event are shared through a static lock, and failed
 * fetches are retried with growing pauses before the etag is dropped.
 */
using EAEngine.Conditions;
using EAEngine.Http;
using log4net;
using NebulaExclusions.DataContract;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace EAEngine.Exclusions
{
    public class ExclusionsProcessor : MarshalByRefObject
    {
        static readonly ILog log = LogManager.GetLogger("ExclusionsProcessor");

        public const string CommandString = "event.exclusion.refresh";
        /// <summary>
        /// Signalled while etags wait in the queue; the worker resets it once the queue is empty.
        /// </summary>
        private readonly ManualResetEvent refreshExclusionEvent = new ManualResetEvent(false);
        private readonly Queue<string> queue = new Queue<string>();
        private static readonly object critsec = new object();
        private const string ExclusionURL = "/api/v1/machine/exclusions";

        private readonly IEAEngineInternal engine;
        private readonly IEAWebClientFactory webClientFactory;
        private readonly IHostExclusions hostExclusions;
        private readonly CancellationToken token;

        /// <summary>
        /// Returning null gives the remoting lease an infinite lifetime, so the object is not
        /// released while remote callers hold it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        internal ExclusionsProcessor(IEAEngineInternal engine, IEAWebClientFactory webClientFactory, IHostExclusions hostExclusions, CancellationToken token)
        {
            this.engine = engine;
            this.hostExclusions = hostExclusions;
            this.webClientFactory = webClientFactory;
            this.token = token;

            StartExclusionFetchProcessor();
        }

        /// <summary>
        /// Only the stored etag is compared, so a new etag that arrives twice before the first
        /// fetch is saved is queued twice and fetched twice.
        /// </summary>
        internal void ProcessExclusionsEtag(string etag)
        {
            log.Debug($"ProcessExclusionsEtag [{etag}]");
            if (etag != hostExclusions.CurrentEtag)
            {
                log.Info($"new etag queued for processing [{etag}]");
                QueueEtag(etag);
            }
        }
        private void StartExclusionFetchProcessor()
        {
            TaskSupport.Run(() =>
            {
                // The pause before retry n is pauseSeconds[n] minutes: failures 1 to 4 wait 1, 5,
                // 15 and 30 minutes, and the fifth consecutive failure drops the etag.
                int[] pauseSeconds = { 1, 5, 15, 30 }; // defines backoff retry intervals (in minutes)
                int retryCount = 0;
                do
                {
                    string etag = string.Empty;
                    try
                    {
                        log.Info("Waiting for a new Exclusion Etag to be queued.");
                        // Wakes on the refresh event or on cancellation; the check that follows
                        // ends the loop at once on a stop request.
                        WaitMultiple(refreshExclusionEvent, token.WaitHandle);
                        if (token.IsCancellationRequested)
                            break;
                        lock (critsec)
                        {
                            // The event can be set with nothing queued. Resetting it here avoids a
                            // busy loop, and continue jumps to the loop condition.
                            if (!queue.Any())
                            {
                                refreshExclusionEvent.Reset();
                                continue; // while
                            }
                            // Peek, not Dequeue: the etag stays at the head during the fetch, so a
                            // failure retries the same etag.
                            etag = queue.Peek();
                        }

                        // The request does not carry the etag and always returns the current list.
                        // Its .Result blocks this worker until the call completes, and any failure
                        // surfaces as an exception handled below.
                        var webClient = webClientFactory.GetAuthenticatedClient();
                        log.Info("Requesting exclusions from nebula");
                        // Call Nebula to get the exclusions
                        string json = webClient.Get(ExclusionURL, token).Result;

                        // A literal "ERROR" body is turned into an exception so it takes the retry
                        // path.
                        if (IsError(json))
                            throw new ApplicationException($"Error fetching from nebula for {etag} : {json}");

                        // Convert the ExclusionJSON (with string arrays) to an Exclusion Object 
                        // (which has nested exclude from and string collection values) 
                        IList<Exclusion> exclusions;
                        // A null or empty body means no server exclusions; the Runtime folder
                        // entry is still added below.
                        if (string.IsNullOrEmpty(json))
                            exclusions = new List<Exclusion>();
                        else
                            exclusions = JsonConvert.DeserializeObject<IList<Exclusion>>(json);
                        lock (critsec)
                        {
                            // Removed only after a successful fetch; the dequeued head is the etag
                            // the store is saved under.
                            etag = queue.Dequeue();
                        }
                        log.Info($"{exclusions.Count()} exclusion(s) retrieved from nebula");
                        log.Debug("Adding plugin Runtime folder to exclusions");
                        // The Runtime folder exclusion gets a fixed Id but a new random Etag on
                        // each fetch, and it applies only to malware protection.
                        exclusions.Add(new Exclusion()
                        {
                            Etag = Guid.NewGuid().ToString(),
                            Id = "00000000-0000-0000-0000-000000000001",
                            Type = ExclusionType.ExclusionTypePathFolder,
                            ExcludeFrom = new ExcludeFromOptions()
                            {
                                MalwareProtection = true
                            },
                            Value = Path.Combine(engine.RootFolder, "Runtime")
                        });
                        hostExclusions.SaveAndPublishChanges(etag, exclusions);
                        // Success resets the backoff, so the next failure waits 1 minute again.
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        // Errors during shutdown are not logged, and the loop ends at its
                        // condition check.
                        if (!token.IsCancellationRequested)
                        {
                            log.Error("Error fetching from nebula for " + etag, ex);
                            if (retryCount >= pauseSeconds.Length)
                            {
                                retryCount = 0;
                                lock (critsec)
                                {
                                    // Drops the failed etag only if it is still at the head.
                                    if (queue.Any() && queue.Peek() == etag)
                                        queue.Dequeue();
                                }
                                log.Error($"Giving up on fetching from nebula for {etag} after {pauseSeconds.Length} retries.");
                                continue;
                            }
                            // Waits on the cancellation handle, so a stop request cuts the pause
                            // short. Afterwards the event is still set because the queue is not
                            // empty, so the same etag is retried.
                            token.WaitHandle.WaitOne(pauseSeconds[retryCount] * 60000); // wait (in minutes)
                            retryCount++;
                        }
                    }
                    finally
                    {
                        // Runs after every pass, including after continue, so the event is cleared
                        // only when nothing is left in the queue.
                        lock (critsec)
                        {
                            if (!queue.Any())
                                refreshExclusionEvent.Reset();
                        }
                    }
                } while (!token.IsCancellationRequested);
                log.Info("ExclusionFetchProcessor task has stopped.");
            });
        }
        private bool IsError(string json)
        {
            return json != null && json == "ERROR";
        }
        private void QueueEtag(string etag)
        {
            lock (critsec)
            {
                queue.Enqueue(etag);
                // Setting the event inside the lock keeps the worker from resetting it between the
                // enqueue and the signal.
                refreshExclusionEvent.Set();
            }
        }
        private int WaitMultiple(params WaitHandle[] handles)
        {
            return WaitHandle.WaitAny(handles);
        }
    }
}

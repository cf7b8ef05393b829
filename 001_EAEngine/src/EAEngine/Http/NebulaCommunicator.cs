using log4net;
using log4net.Repository.Hierarchy;
using System;
using System.Data;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace EAEngine.Http
{
    /// <summary>
    /// A single long-running task drains the store one request at a time. Pause and Resume gate it
    /// through pauseSync. After Stop, any Immediate-priority entries still get up to 10 seconds to
    /// be sent.
    /// </summary>
    public class NebulaCommunicator : INebulaCommunicator
    {
        internal static ILog log = LogManager.GetLogger("NebulaCommunicator");

        public CommunicatorStatus Status
        {
            get
            {
                lock (statusSync)
                {
                    return _status;
                }
            }
            private set
            {
                lock (statusSync)
                {
                    if (value != _status)
                    {
                        _status = value;
                    }
                }
            }
        }
        /// <summary>
        /// Read and written only under statusSync.
        /// </summary>
        private CommunicatorStatus _status = CommunicatorStatus.Stopped;

        private readonly IWebClientStore webClientStore;
        private CancellationTokenSource cancelSource = new CancellationTokenSource();
        private readonly object statusSync = new object();
        /// <summary>
        /// Created set, which means not paused.
        /// </summary>
        private readonly ManualResetEventSlim pauseSync = new ManualResetEventSlim(true);
        private readonly IEAWebClientFactory webClientFactory;

        private Task communicationTask;

        internal NebulaCommunicator(IWebClientStore clientStore, IEAWebClientFactory webClientFactory)
        {
            log.Debug("Created");
            this.webClientStore = clientStore;
            this.webClientFactory = webClientFactory;
        }

        /// <summary>
        /// With no network the communicator is paused before the task starts, so the task waits in
        /// WaitIfPaused before taking a client.
        /// </summary>
        public void Start(bool networkAvailable)
        {
            log.Info("Starting Nebula Communicator");

            if (Status != CommunicatorStatus.Stopped)
            {
                log.Debug("Already running");
                if (networkAvailable && Status == CommunicatorStatus.Paused)
                {
                    Resume();
                }
            }

            if (!networkAvailable)
            {
                log.Info("Network is not available");
                Pause();
            }

            // LongRunning gives the task its own thread, since it blocks on the store's semaphore
            // and on pauseSync.
            if (communicationTask == null || communicationTask.Status != TaskStatus.Running)
            {
                if (cancelSource.IsCancellationRequested)
                {
                    cancelSource = new CancellationTokenSource();
                }
                communicationTask = Task.Factory.StartNew(() => CommunicationProcessing(cancelSource.Token), TaskCreationOptions.LongRunning);
            }

            // Only moves Stopped to Running, so a Paused state set just above is kept.
            if (Status == CommunicatorStatus.Stopped)
            {
                Status = CommunicatorStatus.Running;
            }
        }

        /// <summary>
        /// Stop does not set Status itself; the task sets Stopped in its finally. The 20 second
        /// wait leaves room for the 10 second Immediate cleanup.
        /// </summary>
        public void Stop()
        {
            log.Info("Stopping Nebula Communicator");
            if (Status != CommunicatorStatus.Stopped)
            {
                cancelSource.Cancel();
                if (!communicationTask.Wait(TimeSpan.FromSeconds(20)))
                    log.Error("Took longer than 20 seconds to stop.");
            }

            log.Info("Stopped Nebula Communicator");
        }

        /// <summary>
        /// A post already in flight is not interrupted. The worker blocks in WaitIfPaused before
        /// its next post.
        /// </summary>
        public void Pause()
        {
            if (pauseSync.IsSet)
            {
                log.Info("Pausing Nebula communication processing");
                pauseSync.Reset();
                Status = CommunicatorStatus.Paused;
            }
        }

        public void Resume()
        {
            if (!pauseSync.IsSet)
            {
                log.Info("Resuming Nebula communication processing");
                pauseSync.Set();
                Status = CommunicatorStatus.Running;
            }
        }

        /// <summary>
        /// Throws OperationCanceledException if cancelled while paused. Otherwise it returns once
        /// resumed and marks Running.
        /// </summary>
        private void WaitIfPaused(CancellationToken cancelToken)
        {
            pauseSync.Wait(cancelToken);
            if (!cancelToken.IsCancellationRequested)
            {
                Status = CommunicatorStatus.Running;
            }
        }

        private void CommunicationProcessing(CancellationToken cancelToken)
        {
            // Separate from the field; it only bounds the Immediate cleanup after cancellation.
            CancellationTokenSource cancelSource = null;
            try
            {
                log.Debug("Starting Nebula communication processing task");
            // Waits before getting the client, so no client is obtained while paused.
            WaitIfPaused(cancelToken);

            var client = webClientFactory.GetAuthenticatedClient();

                // run this loop until we receive cancellation instruction
                while (!cancelToken.IsCancellationRequested)
                {
                    // get the next post (or wait until one available)
                    IWebStoreEntry requestEntry = webClientStore.Get(cancelToken);
                    if (requestEntry != null)
                    {
                        Task response = null;
                        try
                        {
                            WaitIfPaused(cancelToken);
                            if (!cancelToken.IsCancellationRequested)
                            {
                                LogRequestEntry(requestEntry); // this method should never fail - impact of failure very low 
                                // The response is awaited, so posts go strictly one at a time in
                                // store order.
                                response = client.PostWithRetryForever(requestEntry, cancelToken);
                                response.Wait(cancelToken);
                            }
                        }
                        catch (Exception ex)
                        {
                            // On cancellation the task exits, unless Immediate entries remain; in
                            // that case it falls through to the cleanup loop.
                            if (cancelToken.IsCancellationRequested)
                            {
                                if (!webClientStore.ContainsPriority(RequestPriority.Immediate))
                                {
                                    return;
                                }
                                else
                                {
                                    break; // bust out of loop to clean up immediate priority
                                }
                            }
                            log.Info($"Error posting to Nebula. Url:{requestEntry.ApiUrl}", ex);
                            // don't abort the operation, next post may go through, leave
                            // error logging to avoid excessive logging but we need to be
                            // able to troubleshoot issues quickly as well so we will log
                            // the error for now.
                        }
                        finally
                        {
                            // An entry taken but not posted before cancellation goes back to the
                            // store; a post started returns its own entry when cancelled.
                            if (response == null && cancelToken.IsCancellationRequested) webClientStore.Reset(requestEntry);
                        }
                    }
                }

                // The main token is already cancelled here, so cleanup needs its own token that
                // expires after 10 seconds.
                cancelSource = new CancellationTokenSource();
                cancelSource.CancelAfter(new TimeSpan(0,0,10)); // give ourselves 10 seconds to cleanup immediate nebula events

                // Ends when no Immediate entries remain or when the 10 seconds have passed.
                while (webClientStore.ContainsPriority(RequestPriority.Immediate) && !cancelSource.IsCancellationRequested)
                {
                    log.Debug("Cleaning up immediate nebula events...");
                    IWebStoreEntry requestEntry = webClientStore.Get(cancelSource.Token);

                    if (requestEntry != null)
                    {
                        Task response = null;
                        try
                        {
                            WaitIfPaused(cancelSource.Token);
                            if (!cancelSource.IsCancellationRequested)
                            {
                                LogRequestEntry(requestEntry); // this method should never fail - impact of failure very low
                                response = client.PostWithRetryForever(requestEntry, cancelSource.Token);
                                response.Wait(cancelSource.Token);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A cleanup timeout ends the task without logging an error.
                            if (cancelSource.IsCancellationRequested) return;

                            log.Info($"Error posting immediate events to Nebula. Url:{requestEntry.ApiUrl}", ex);
                            // don't abort the operation, next post may go through, leave
                            // error logging to avoid excessive logging but we need to be
                            // able to troubleshoot issues quickly as well so we will log
                            // the error for now.
                        }
                        finally
                        {
                            if (response == null && cancelSource.IsCancellationRequested) webClientStore.Reset(requestEntry);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors after cancellation exit quietly. Any other error is logged once and the
                // task ends.
                if (cancelToken.IsCancellationRequested) return;
                log.Error($"Nebula communication exception: {ex}");
            }
            finally
            {
                log.Debug("Nebula communication processing task stopped");
                // Always runs, so Status reads Stopped once the task has ended for any reason.
                Status = CommunicatorStatus.Stopped;
                cancelSource?.Dispose();
            }
        }

        /// <summary>
        /// Caps the logged body at 2048 characters. A 5000-character body logs its first 2048
        /// characters with Size: 5000.
        /// </summary>
        private void LogRequestEntry(IWebStoreEntry requestEntry)
        {
            string outString = string.Empty;
            requestEntry.GetData(ref outString);

            const int maxLogLength = 2048;

            // Log only the first maxLogLength characters to the log file.
            if (outString.Length > maxLogLength)
            {
                log.Info($"Post to Nebula - Id: {requestEntry.Id} - Created: {requestEntry.Created} - Size: {outString.Length} - Data:\r\n\t{outString.Substring(0, maxLogLength)} (trunc...)");
            }
            else
            {
                log.Info($"Post to Nebula - Id: {requestEntry.Id} - Created: {requestEntry.Created} - Size: {outString.Length} - Data:\r\n\t{outString}");
            }
        }

        /// <summary>
        /// Flushes the communication task
        /// Blocks until the store is empty
        /// or about 60 seconds have passed
        /// </summary>
        public bool Flush()
        {
            // Returns false without waiting when there is no running task to drain the store.
            if (Status == CommunicatorStatus.Stopped) { log.Info("Nebula Communicator has stopped, unable to flush."); return false; }
            if (communicationTask == null) { log.Info("Communication Task is null, unable to flush."); return false; }

            log.Info("Flushing Nebula Communicator entries");
    
            var loopCounter = 0;
            // wait while we still have items in the store
            while (!webClientStore.IsEmpty())
            {
                // if we have waited over 60 seconds, do not loop again.
                if (loopCounter <= 60)
                {
                    // wait for the communication task to compete for up to 1 seconds
                    communicationTask.Wait(1000);
                    loopCounter ++;
                }
                else
                {
                    log.Error("Took longer than 60 seconds to flush the entries; aborted the Flush operation.");
                    return false;
                }
            }            
            log.Info("Finished flushing Nebula Communicator entries.");
            return true;
        }
    }
}

/*
 * Keeps the encrypted exclusion store on disk, the current etag and a keyed set of subscribers,
 * all guarded by one static lock. SaveAndPublishChanges saves a new list and reloads it. Outside
 * the lock it then pushes the list to each host plugin's exclusion RPC client and to each
 * subscriber. CurrentEtag loads the store on first use and caches both the etag and the loaded
 * storage. Failures in loading, saving or notifying are logged, not thrown.
 */
using Google.Protobuf.Collections;
using Grpc.Core;
using log4net;
using NebulaExclusions.DataContract;
using NebulaExclusions.Host;
using NebulaExclusions.Store;
using System;
using System.Collections.Generic;
using EAEngine.Rpc;
using System.Linq;

namespace EAEngine.Exclusions
{
    internal class HostExclusions : MarshalByRefObject, IHostExclusions, IRegisterExclusionSubscriptions
    {
        static readonly ILog log = LogManager.GetLogger("HostExclusions");
        /// <summary>
        /// Static, so every instance shares it. C# lock is reentrant, which lets
        /// GetExclusionStorage take it again from inside CurrentEtag and SaveAndPublishChanges.
        /// </summary>
        static readonly object exclusionStoreCritSec = new object();

        readonly ExclusionStore exclusionStore;
        /// <summary>
        /// Holds one subscriber per key; subscribing again with the same key replaces the earlier
        /// one.
        /// </summary>
        readonly Dictionary<string, INotifyExclusionsChanged> notificationMap = new Dictionary<string, INotifyExclusionsChanged>();

        private string currentEtag;
        private readonly IEAEngineInternal _engine;

        /// <summary>
        /// While the cached etag is null or empty, each read reloads the store and refreshes
        /// CurrentExclusionStorage, so a store with no etag is reloaded on every read.
        /// </summary>
        public string CurrentEtag
        {
            get
            {
                lock (exclusionStoreCritSec)
                {
                    if (string.IsNullOrEmpty(currentEtag))
                    {
                        var exclusionStorage = GetExclusionStorage();
                        CurrentExclusionStorage = exclusionStorage;
                        if (exclusionStorage != null)
                            currentEtag = exclusionStorage.Etag;
                    }
                    return currentEtag;
                }
            }
        }
        /// <summary>
        /// Set only by CurrentEtag's load and by SaveAndPublishChanges; null until one of them
        /// runs.
        /// </summary>
        public IExclusionStorage CurrentExclusionStorage { get; private set; }

        /// <summary>
        /// A live view of the dictionary's values, not a copy.
        /// </summary>
        public ICollection<INotifyExclusionsChanged> NotificationMap => notificationMap.Values;

        public HostExclusions(IEAEngineInternal engine, IExclusionEncryptor exclusionEncryptor, IOWrapper ioWrapper, string dataFolder)
        {
            _engine = engine;
            exclusionStore = new ExclusionStore(exclusionEncryptor, ioWrapper, dataFolder);
        }

        /// <summary>
        /// Returning null gives an infinite remoting lease, so the object stays alive for remote
        /// callers.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// A load failure yields a new empty ExclusionStorage instead of an exception, so callers
        /// carry on with no exclusions.
        /// </summary>
        public IExclusionStorage GetExclusionStorage()
        {
            lock (exclusionStoreCritSec)
            {
                IExclusionStorage model;
                try
                {
                    model = exclusionStore.Load();
                }
                catch (Exception ex)
                {
                    log.Error("Unable to load the exclusion store", ex);
                    model = new ExclusionStorage();
                }
                return model;
            }
        }

        /// <summary>
        /// The key is the only identity: two different subscribers under one key leave only the
        /// later one registered.
        /// </summary>
        public void SubscribeToExclusionChanges(string key, INotifyExclusionsChanged subscriber)
        {
            string subscriptionType = "add";
            try
            {
                lock (exclusionStoreCritSec)
                {
                    if (!notificationMap.ContainsKey(key))
                    {
                        notificationMap.Add(key, subscriber);
                    }
                    else
                    {
                        subscriptionType = "update";
                        notificationMap[key] = subscriber;
                    }
                    log.Info($"Subscriber {subscriptionType}:[{key}] Total Subs:{notificationMap.Count}");
                }
            }
            catch (Exception ex)
            {
                log.Error($"SubscribeToExclusionChanges [{key}] - unable to {subscriptionType} subscription", ex);
            }
        }

        /// <summary>
        /// An unknown key is ignored without logging.
        /// </summary>
        public void UnsubscribeFromExclusionChanges(string key)
        {
            try
            {
                lock (exclusionStoreCritSec)
                {
                    if (notificationMap.ContainsKey(key))
                    {
                        if (notificationMap.Remove(key))
                        {
                            log.Info($"Unsubscribed {key}] Total active subscriptions:{notificationMap.Count}");
                        }
                        else
                        {
                            log.Info($"UnsubscribeFromExclusionChanges -- unable to remove [{key}] subscription");
                        }
                    }
                } 
            }
            catch (Exception ex)
            {
                log.Error($"UnsubscribeFromExclusionChanges [{key}] failed", ex);
            }

        }

        /// <summary>
        /// While holding the lock, saves the list under the etag, updates the cached etag and
        /// storage and copies the subscriber list. Publishing happens after the lock is released.
        /// What gets published is the storage reloaded from disk, not the list passed in.
        /// </summary>
        public void SaveAndPublishChanges(string etag, IEnumerable<Exclusion> exclusions)
        {
            try
            {
                IExclusionStorage stor = null;
                List<INotifyExclusionsChanged> subscribers = new List<INotifyExclusionsChanged>();

                lock (exclusionStoreCritSec)
                {
                    exclusionStore.Save(etag, exclusions);
                    currentEtag = etag;
                    if (notificationMap.Values.Any())
                    {
                        subscribers.AddRange(notificationMap.Values);
                    }
                    // Reloading after the save means plugins and subscribers receive what the
                    // store returns on Load.
                    stor = GetExclusionStorage();
                    CurrentExclusionStorage = stor;
                }

                // publish to plugins regardless
                PublishExclusionStore(stor.Etag, stor.Exclusions);

                // Subscribers are called in turn on this thread; one that throws is logged and the
                // rest are still notified.
                if (subscribers.Any())
                {
                    log.Debug($"Publish {stor.Exclusions.Count()} exclusions ({stor.Etag}) to {subscribers.Count()} subscribers");
                    subscribers.ForEach(s =>
                    {
                        try
                        {
                            s.OnExclusionChanged(stor);
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error while processing exclusions", ex);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                log.Error("SaveAndPublishChanges failure", ex);
            }
        }

        /// <summary>
        /// Re-sends the cached store to plugins. CurrentEtag is evaluated first as the left
        /// argument, so its lazy load fills CurrentExclusionStorage before that property is read.
        /// </summary>
        public void PublishExclusionStore()
        {
            PublishExclusionStore(CurrentEtag, CurrentExclusionStorage?.Exclusions);
        }

        /// <summary>
        /// Drops every subscriber; plugin publishing does not use this map and is unaffected.
        /// </summary>
        public void Stop()
        {
            notificationMap.Clear();
        }

        /// <summary>
        /// Converts the exclusions to RPC messages once and sends the same payload to every host
        /// plugin whose pipe server exists. Nothing is sent when the etag is blank or the list is
        /// null.
        /// </summary>
        void PublishExclusionStore(string etag, IEnumerable<Exclusion> exclusions)
        {
            try
            {
                if(string.IsNullOrWhiteSpace(etag) || exclusions == null)
                {
                    return;
                }
                List<Draberia.EA.Rpc.Exclusion> rpcExclusions = exclusions.ToList().ConvertAll(x => new Draberia.EA.Rpc.Exclusion
                {
                    ExcludeFrom = x.ExcludeFrom.ToGrpcExcludeFromOptions(),
                    Type = x.Type.ToGrpcExclusionType(),
                    Value = x.Value,
                    Id = x.Id,
                    Etag = x.Etag
                });
                Draberia.EA.Rpc.Exclusions payload = new Draberia.EA.Rpc.Exclusions { Etag = etag };
                payload.Exclusion.AddRange(rpcExclusions);
                if (_engine.PolicyHandler != null)
                {
                    // Plugins are visited from last to first; a failure on one is logged, and the
                    // loop moves on to the next.
                    for (int index = _engine.PolicyHandler.HostPlugins.Count - 1; index >= 0; index--)
                    {
                        IHostPluginData hostPlugin = _engine.PolicyHandler.HostPlugins[index];
                        try
                        {
                            if (hostPlugin.PipeServerExists)
                            {
                                foreach (var client in hostPlugin.Services.OfType<Draberia.EA.Rpc.IExclusionStorage.IExclusionStorageClient>())
                                {
                                    client.OnExclusionChanged(payload);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A plugin that answers Unimplemented does not offer the exclusion
                            // service, so it is skipped without logging.
                            if (ex.InnerException is RpcException rpcException && rpcException is RpcException && rpcException.StatusCode == StatusCode.Unimplemented)
                            {
                                // the plugin does not implement the exclusion service
                                continue;
                            }
                            log.Error("Could not send exclusions change to " + hostPlugin.PluginName, ex);
                        }
                    }
                }

            }
            catch(Exception e)
            {
                log.Error("Error while publishing exclusion store", e);
            }
        }
    }
}

using log4net;
using BribeTro;
using BribeTro.Payloads;
using BribeTro.PubSubEvents;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EAEngine.Pipes
{
    /// <summary>
    /// Forwards command results of the subscribed types to every connected pipe client, and relays
    /// aggregator events named after this subscription to each client, both as Envelope lines.
    /// </summary>
    class PipeSubscription : ISubscribeToResults
    {
        private static readonly ILog _log = LogManager.GetLogger("PipeProcessor");
        private readonly object _clientLock = new object();
        private readonly EventAggregatorHelper _aggregator;

        public PipeSubscription(string name, IIPCPipes pipes, IEAEngineInternal engine)
        {
            Name = name;
            Clients = new List<ulong>();
            // Only email request results are subscribed to by default.
            Subscriptions = new List<ResultType>() { ResultType.EmailRequest };
            Pipes = pipes;
            _aggregator = new EventAggregatorHelper(engine);
        }

        public string Name { get;  }
        public List<ulong> Clients { get;  }
        public IIPCPipes Pipes { get; }
        public IEnumerable<ResultType> Subscriptions { get; }

        public void HandleResult(CommandContext commandContext, ResultType resultType, string jsonData)
        {
            if (Pipes == null)
                return;

            var result = new CommandContextWithResults()
            {
                CommandContext = commandContext,
                ResultType = resultType,
                Json = jsonData
            };

            var wrapper = new Envelope()
            {
                TypeName = result.GetType().FullName,
                Message = JsonConvert.SerializeObject(result)
            };

            // Clients is copied under the client lock and the copy is enumerated.
            List<ulong> clients;
            lock (_clientLock)
                clients = new List<ulong>(Clients);
            foreach (var client in clients)
                Pipes.Send(client, JsonConvert.SerializeObject(wrapper));
        }

        public void AddClient(ulong client)
        {
            lock (_clientLock)
            {
                Clients.Add(client);
                // The client id's string form is the aggregator subscriber key, so RemoveClient
                // must use the same conversion.
                // An event goes out in an Envelope named after its payload type, as the replies do.
                _aggregator.SubscribeTo(Name, client.ToString(), (i, p) => Pipes.Send(client, JsonConvert.SerializeObject(new Envelope
                {
                    TypeName = JsonConvert.DeserializeObject<PayloadContainerBase>(p).PayloadType,
                    Message = p
                })));
            }
        }

        public void RemoveClient(ulong client)
        {
            lock (_clientLock)
            {
                // An unsubscribe failure is only logged, and the client is still dropped from the
                // list in the finally block.
                try
                {
                    _aggregator.UnsubscribeFrom(Name, client.ToString());
                }
                catch (Exception ex)
                {
                    _log.Debug(ex);
                }
                finally
                {
                    Clients.Remove(client);
                }
            }
        }
    }
}

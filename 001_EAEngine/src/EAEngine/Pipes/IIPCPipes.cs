/*
 * Contract for a disposable pipe channel that sends JSON strings either to one client, picked by a
 * ulong id, or to every client. Through its three settable callbacks it reports client validation,
 * incoming messages and disconnects back to the owner.
 */
using System;
using System.Threading.Tasks;

namespace EAEngine.Pipes
{
    public interface IIPCPipes : IDisposable
    {
        Task Start();
        void Stop();
        Task SendToAll(string json);
        Task Send(ulong id, string json);
        Func<ulong, bool> OnValidateClient { get; set; }
        Action<string, ulong> OnMessageReceived { get; set; }
        Action<ulong> OnClientDisconnected { get; set; }
    }
}

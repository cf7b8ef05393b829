/*
 * Contract for parsing a JSON message into an Envelope.
 */
using Newtonsoft.Json;
using EAEngine.Pipes;

namespace EACmd.Pipes
{
    public interface IParseEnvelopes
    {
        Envelope GetEnvelope(string json);
    }

}

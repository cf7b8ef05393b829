using Newtonsoft.Json;

namespace EACmd.Pipes
{
    /// <summary>
    /// Parses a JSON message into an envelope.
    /// </summary>
    public interface IParseEnvelopes
    {
        Envelope GetEnvelope(string json);
    }

}

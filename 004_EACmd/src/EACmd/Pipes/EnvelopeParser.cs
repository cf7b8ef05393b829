namespace EACmd.Pipes
{
    /// <summary>
    /// The engine's envelope parser (built once, in BribeTro.dll) under the interface EACmd's
    /// commands take; BribeTro cannot name IParseEnvelopes, which lives in EACmd.
    /// </summary>
    public class EnvelopeParser : EAEngine.Pipes.EnvelopeParser, IParseEnvelopes
    {
    }
}

/*
 * Turns one line of pipe text into an Envelope, or into null when the text is null, empty, fails
 * to deserialize or doesn't start with an opening brace. Parse failures are logged at Info and
 * never thrown.
 */
using log4net;
using BribeTro;
using BribeTro.Payloads;
using Newtonsoft.Json;
using System;

namespace EAEngine.Pipes
{
    public class EnvelopeParser
    {
        static readonly ILog log = LogManager.GetLogger("EnvelopeParser");

        public Envelope GetEnvelope(string json)
        {
            // The check is on the very first character, so " {...}" with leading whitespace
            // returns null without a parse attempt.
            if (!String.IsNullOrEmpty(json) && json.StartsWith("{"))
            {
                try
                {
                    var envelope = JsonConvert.DeserializeObject<Envelope>(json);
                    return envelope;
                }
                catch (Exception e)
                {
                    log.Info("Could not parse envelope", e);
                }
            }

            return null;
        }
    }
}

using EAEngine.Pipes;

namespace EATray.Pipes
{
    /// <summary>
    /// What an engine Envelope carries, from its type name: a reply to a command, a command
    /// result, a registration or device-control event, a string event, or any other payload.
    /// The kinds exclude each other, so the order the tray tests them in does not matter.
    /// </summary>
    public static class EnvelopeExtensions
    {
        public static bool IsCommandContextWithResults(this Envelope envelope) => Names(envelope, nameof(CommandContextWithResults));

        public static bool IsCommandResultsPayload(this Envelope envelope) => Names(envelope, "CommandResultsPayload");

        public static bool IsRegistrationDetailsPayload(this Envelope envelope) => Names(envelope, "RegistrationDetails");

        public static bool IsDeviceControlPayload(this Envelope envelope) => Names(envelope, "DeviceControl");

        public static bool IsString(this Envelope envelope) => envelope?.TypeName == typeof(string).FullName;

        public static bool IsPayload(this Envelope envelope)
        {
            return !string.IsNullOrEmpty(envelope?.TypeName)
                && !envelope.IsCommandContextWithResults()
                && !envelope.IsCommandResultsPayload()
                && !envelope.IsRegistrationDetailsPayload()
                && !envelope.IsDeviceControlPayload()
                && !envelope.IsString();
        }

        private static bool Names(Envelope envelope, string typeName)
        {
            return envelope?.TypeName != null && envelope.TypeName.Contains(typeName);
        }
    }
}

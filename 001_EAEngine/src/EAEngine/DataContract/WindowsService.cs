/*
 * Describes one Windows service: identity, binary path, product details, start configuration,
 * running state and protection status, with no JSON attributes, so property names serve as keys.
 */
namespace EAEngine.DataContract
{
    class WindowsService
    {
        public string Caption { get; set; }

        public string Company { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// DelayedAutoStart and Started are nullable, allowing a null state besides true and false.
        /// </summary>
        public bool? DelayedAutoStart { get; set; }

        public string DisplayName { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public string ProductName { get; set; }

        public string ServiceType { get; set; }

        public bool? Started { get; set; }

        public string StartMode { get; set; }

        public string StartName { get; set; }

        public string State { get; set; }

        public string Status { get; set; }

        public string Version { get; set; }

        public string ProtectionStatus { get; set; }
    }
}

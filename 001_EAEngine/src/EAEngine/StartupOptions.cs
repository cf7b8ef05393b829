/*
 * Holds the startup_options section of a policy and applies its Timeout through an
 * IRegistryHandler. SetOptions only adds or updates the stored value; it never removes one, even
 * when ToggleOn is off.
 */
using System;
using EAEngine.Policies;
using log4net;
using Newtonsoft.Json;

namespace EAEngine
{
	/// <summary>
	/// Timeout is in milliseconds; the EAPolicy constructor forces it to 60000, 300000 or 600000.
	/// </summary>
	[Serializable]
	public class StartupOptions
	{
        [JsonProperty(PropertyName = "toggle_on")]
		public bool ToggleOn { get; set; }

        [JsonProperty(PropertyName = "timeout")]
		public int Timeout { get; set; }
	}

    public class StartupOptionsHelper
    {
        private static readonly ILog log = LogManager.GetLogger("StartupOptionsHelper");
        private readonly IRegistryHandler registryHandler;

        public StartupOptionsHelper(IRegistryHandler registryHandler)
        {
            this.registryHandler = registryHandler;
        }

        /// <summary>
        /// Does nothing when the key cannot be opened. With no stored value it writes Timeout only
        /// if ToggleOn is set; with a stored value and ToggleOn off the value is left in place;
        /// with ToggleOn on it is rewritten only when different, so a stored 60000 becomes 300000.
        /// Exceptions are logged at Info and not rethrown.
        /// </summary>
        public void SetOptions(StartupOptions options)
        {
            try
            {
                if (registryHandler.OpenKey())
                {
                    if (!registryHandler.ValueNameExists())
                    {
                        if (options.ToggleOn)
                        {
                            if (registryHandler.SetValue(options.Timeout))
                            {
                                log.Info($"Registry key {registryHandler.RegistryKeyName} added with Timeout={options.Timeout}");
                            }
                            else
                            {
                                log.Info(
                                    $"Failed to SetValue for Registry key {registryHandler.RegistryKeyName} with Timeout={options.Timeout}");
                            }
                        }
                    }
                    else
                    {
                        if (!options.ToggleOn)
                        {
                            log.Info($"Registry key {registryHandler.RegistryKeyName} ignored");
                        }
                        else
                        {
                            // GetValueOrDefault turns a missing reading into 0, so unless Timeout
                            // is 0 the value is rewritten.
                            if (registryHandler.GetValue().GetValueOrDefault() != options.Timeout)
                            {
                                registryHandler.SetValue(options.Timeout);
                                log.Info(
                                    $"Registry key {registryHandler.RegistryKeyName} changed to Timeout={options.Timeout}");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Info($"Error in SetOptions for registry key: {registryHandler.RegistryKeyName}", e);
            }
        }
    }
}

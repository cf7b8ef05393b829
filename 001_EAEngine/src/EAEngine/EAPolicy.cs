/*
 * Builds the engine's view of a service policy from a raw JSON string, which either wraps the
 * policy as a string under "contents" next to an "etag" or is the policy itself. The EAPolicy
 * constructor fills the service-wide ServicePolicy and Updates settings, using defaults for absent
 * sections, and reads any tamper-protection password. It then walks the "packages" array and drops
 * entries that are null, disabled, unsupported on Arm64, lack a Windows Sirius_Os_Package or need
 * a newer OS. The Endpoint Protection package gets the password injected into its own policy text.
 * Its malware real-time setting and the interface options decide DisplayDCEvents at the very end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using EAEngine.Policies;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EAEngine
{
	public class Package
	{
		[JsonProperty(PropertyName = "product_name")]
		public string ProductName { get; set; }

		[JsonProperty(PropertyName = "schema_version")]
		public string SchemaVersion { get; set; }

		[JsonProperty(PropertyName = "sirius_os_packages")]
		public IEnumerable<Sirius_Os_Package> SiriusOsPackages { get; set; }

		[JsonProperty(PropertyName = "policy")]
		public string Policy { get; set; }

		[JsonProperty(PropertyName = "enabled")]
		public bool? Enabled { get; set; }
	}

	internal class EAPolicy
	{
		private static readonly ILog log = LogManager.GetLogger("EAPolicy");
		public string status;
		public string schema_version;

		[JsonProperty(PropertyName = "etag")]
		public string ETag;

		public ServicePolicy policy;
		public Updates updates;

		[JsonProperty(PropertyName = "release_channel")]
		public ReleaseChannel ReleaseChannel;

		/// <summary>
		/// Backing store for packages; the packages setter copies the given sequence into a new
		/// list, so later changes to the caller's collection don't reach it.
		/// </summary>
		private List<Package> packageList;

		public const int OneMinuteDefault = 60000;
		public const int FiveMinutes = 300000;
		public const int TenMinutes = 600000;

		/// <summary>
		/// The only startup timeouts accepted from policy, in milliseconds: one, five or ten
		/// minutes.
		/// </summary>
		public readonly int[] ValidTimeoutValues = { OneMinuteDefault, FiveMinutes, TenMinutes };

		/// <summary>
		/// Derived from UninstallPassword, so it is true exactly when a non-empty uninstall
		/// password was read from the policy.
		/// </summary>
		[JsonProperty(PropertyName = "endpoint_tamper_protection_enabled")]
		public bool TamperProtectionEnabled => !string.IsNullOrEmpty(UninstallPassword);

		internal string UninstallPassword { get; }

		public IEnumerable<Package> packages { get { return packageList; } set { packageList = new List<Package>(value); } }

		public EAPolicy()
		{
		}

		/// <summary>
		/// "etag", "status", "packages", "schema_version" and policy.sirius_update_schedule must
		/// all be present, because each is read with ToString on the token and a missing one
		/// throws; engine is used only for its ProcessArchitecture.
		/// </summary>
		public EAPolicy(string rawPolicy, IEAEngineInternal engine)
		{
			JObject packagedPolicy = JsonConvert.DeserializeObject<JObject>(rawPolicy);
			ETag = packagedPolicy["etag"].ToString();
			JObject policy_raw = null;

			// The wrapped form carries the policy as a JSON string, so it needs a second parse;
			// otherwise the top-level object is the policy.
			if (packagedPolicy["contents"] != null)
			{
				policy_raw = (JObject)JsonConvert.DeserializeObject(packagedPolicy["contents"].ToString());
			}
			else
			{
				policy_raw = packagedPolicy;
			}

			status = policy_raw["status"].ToString();

			var parsedPackages = (JArray)policy_raw["packages"] as JArray;
			var count = parsedPackages.Count();

			packageList = new List<Package>(count);
			schema_version = policy_raw["schema_version"].ToString();
			policy = new ServicePolicy();
			policy.SiriusUpdateSchedule = policy_raw["policy"]["sirius_update_schedule"].ToString();
			// When the key is absent ProtectService stays null; an unparsable value leaves
			// protectService false, so it becomes false rather than null.
			if (policy_raw["policy"]["protect_service"] != null)
			{
				bool protectService;
				bool.TryParse(policy_raw["policy"]["protect_service"].ToString(), out protectService);
				policy.ProtectService = protectService;
				log.Info($"protect_service prop found in policy -- value is {policy.ProtectService}");
			}

			if (policy_raw["policy"]["endpoint_interface_options"] != null)
			{
				policy.EndpointInterfaceOptions = JsonConvert.DeserializeObject<EndpointUIOptions>(policy_raw["policy"]["endpoint_interface_options"].ToString());
			}
			else
			{
				policy.EndpointInterfaceOptions = new EndpointUIOptions { ShowTrayIcon = true };
			}

			if (policy_raw["policy"]["startup_options"] != null)
			{
				policy.StartupOptions = JsonConvert.DeserializeObject<StartupOptions>(policy_raw["policy"]["startup_options"].ToString());
				// A timeout outside ValidTimeoutValues falls back to one minute: 120000 becomes
				// 60000, while 300000 is kept.
				if (!ValidTimeoutValues.Any(f => f == policy.StartupOptions.Timeout)) // ensure timeout value is one of the allowed
				{
					policy.StartupOptions.Timeout = OneMinuteDefault;
				}
			}
			else
			{
				policy.StartupOptions = new StartupOptions { ToggleOn = false, Timeout = OneMinuteDefault };
			}


			if (policy_raw["policy"]["monitoring_options"] != null)
			{
				policy.MonitoringOptions =
					JsonConvert.DeserializeObject<MonitoringOptions>(policy_raw["policy"]["monitoring_options"].ToString());
			}
			else
			{
				policy.MonitoringOptions = new MonitoringOptions { Enabled = false };
			}


			if (policy_raw["policy"] != null && policy_raw["policy"]["updates"] != null)
			{
				updates = JsonConvert.DeserializeObject<Updates>(policy_raw["policy"]["updates"].ToString());
			}
			else
			{
				updates = new Updates();
			}

			if (policy_raw["policy"] != null && policy_raw["policy"]["release_channel"] != null)
			{
				// ReleaseChannel stays null without a release_channel section, unlike updates,
				// which always gets an object.
				ReleaseChannel = JsonConvert.DeserializeObject<ReleaseChannel>(policy_raw["policy"]["release_channel"].ToString());
			}

			var tamperProtectionNode = policy_raw["policy"]["endpoint_tamper_protection"];
			// The password is kept only when the endpoint_tamper_protection node exists and its
			// uninstall_password is non-empty; AddTamperProtectionToEP reads UninstallPassword, so
			// this must run before the package loop.
			if (!string.IsNullOrEmpty(tamperProtectionNode?.ToString()) && !string.IsNullOrEmpty(tamperProtectionNode["uninstall_password"].ToString()))
			{
				var uninstallPassword = policy_raw["policy"]["endpoint_tamper_protection"]["uninstall_password"].ToString();
				UninstallPassword = uninstallPassword;
				log.Debug($"Tamper protection password supplied and stored");
			}
			else
			{
				UninstallPassword = null;
			}

			// Set inside the loop from the Endpoint Protection package and read after it to decide
			// DisplayDCEvents.
			var skipRTP = false;
			foreach (var item in parsedPackages)
			{
				// ToString on a JSON null yields an empty string, so null entries in packages are
				// skipped here.
				if (string.IsNullOrEmpty(item?.ToString()))
				{
					log.Info($"Null or empty package object found, ignoring...");
					continue;
				}
				var package = (JObject)item;

				Package pack = new Package();
				pack.ProductName = package["product_name"].ToString();
				var isEndpointProtection = pack.ProductName.Equals("Endpoint Protection", StringComparison.InvariantCultureIgnoreCase);

				// On an Arm64 process only the listed products, compared case-insensitively, are
				// loaded; on any other architecture this is false for every package.
				var isWindowsOnARMAndPluginNotSupported = engine.ProcessArchitecture == Architecture.Arm64
					&& !isEndpointProtection
					&& !pack.ProductName.Equals("Asset Manager", StringComparison.InvariantCultureIgnoreCase)
					&& !pack.ProductName.Equals("Endpoint Detection and Response", StringComparison.InvariantCultureIgnoreCase)
					&& !pack.ProductName.Equals("Windows Remote Intrusion Detection and Prevention", StringComparison.InvariantCultureIgnoreCase)
					&& !pack.ProductName.Equals("Firewall Management", StringComparison.InvariantCultureIgnoreCase)
					&& !pack.ProductName.Equals("Active Response Shell", StringComparison.InvariantCultureIgnoreCase)
					&& !pack.ProductName.Equals("Browser Phishing Protection", StringComparison.InvariantCultureIgnoreCase)
					&& !pack.ProductName.Equals("DNS Content Filtering", StringComparison.InvariantCultureIgnoreCase);
				if (isWindowsOnARMAndPluginNotSupported)
				{
					log.Info($"Skipping plugin {pack.ProductName} as it is not supported on Windows on ARM");
					continue;
				}

				// A package with no "enabled" key is kept with Enabled null; one whose value is
				// present but does not parse as true, such as "false", "yes" or blank, is skipped.
				if (package["enabled"] != null)
				{
					var enabled = false;
					var isEnabled = package["enabled"].ToString();
					if (!string.IsNullOrWhiteSpace(isEnabled))
					{
						if (!bool.TryParse(isEnabled, out enabled))
						{
							enabled = false;
						}
						pack.Enabled = enabled;
					}

					if (!enabled)
					{
						log.Info(pack.ProductName + " is disabled.");
						continue;
					}
				}

				// Check for auto updates.
				if (isEndpointProtection && package["policy"] != null)
				{
					var autoServiceUpdate = package["policy"]["auto_service_updates"];
					if (autoServiceUpdate != null)
					{
						updates.AutoServiceUpdates = autoServiceUpdate.Value<bool>();
					}
				}

				pack.SchemaVersion = package["schema_version"].ToString();
				var parsedSiriusOsPackages = (JArray)package["sirius_os_packages"] as JArray;

				// Only entries whose operating_system is "windows", in any case, survive; a
				// missing min_os_version leaves MinOsSystem null.
				pack.SiriusOsPackages = parsedSiriusOsPackages.Where(s =>
					{
						string packageOperatingSystem = s["operating_system"].ToString();
						bool isForWindows = packageOperatingSystem.Equals("windows", StringComparison.InvariantCultureIgnoreCase);
						return isForWindows;
					})
					.Select(
					s =>
						new Sirius_Os_Package
						{
							SiriusPackageName = s["sirius_package_name"].ToString(),
							OperatingSystem = s["operating_system"].ToString(),
							MinOsSystem = s["min_os_version"]?.ToString(),
						})
					.ToArray();

				if (pack.SiriusOsPackages.Any())
				{
					// Only the first Windows entry's minimum is checked: "10.0.17763" against a
					// running 10.0.19045 passes, while "10.0.22000" skips the package.
					var siriusOsPackage = pack.SiriusOsPackages.FirstOrDefault();
					if (!string.IsNullOrWhiteSpace(siriusOsPackage?.MinOsSystem))
					{
						try
						{
							var minOsSystemVersion = new Version(siriusOsPackage.MinOsSystem);
							if (Environment.OSVersion.Version < minOsSystemVersion)
							{
								log.Info($"{pack.ProductName} plugin will not be loaded. It requires at least OS version {siriusOsPackage?.MinOsSystem} and the current OS version is {Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor}.");
								continue;
							}
						}
						catch (Exception e)
						{
							// A value Version cannot parse, such as "10" with no minor part, also
							// drops the package.
							log.Error($"Invalid siriusOsPackage.MinOsSystem value received {siriusOsPackage.MinOsSystem}", e);
							continue;
						}
					}

					// Injection needs "enabled" to be explicitly true and an exact-case name
					// match; a case variant matched above keeps its policy text untouched.
					if (pack.Enabled is true && pack.ProductName == "Endpoint Protection")
					{
						// Inject removal password into policy to send to EPP
						pack.Policy = AddTamperProtectionToEP(package["policy"].ToString());
						// With DisplayRTPEvents off, a malware real-time "enabled" of true sets
						// skipRTP; an unparsable value sets it false.
						if (!policy.EndpointInterfaceOptions.DisplayRTPEvents)
						{
							var rtpSetting = package["policy"]?["rtp_settings"]?["malware"]?["enabled"]?.ToString();
							if (!string.IsNullOrWhiteSpace(rtpSetting))
							{
								bool.TryParse(rtpSetting, out skipRTP);
							}
						}
					}
					else
					{
						pack.Policy = package["policy"].ToString();
					}

					packageList.Add(pack);
				}
			}

			// DisplayDCEvents ends up false only when DisplayRTPEvents is off and the Endpoint
			// Protection malware real-time setting was true; every other case gives true.
			if (policy.EndpointInterfaceOptions.DisplayRTPEvents)
			{
				policy.EndpointInterfaceOptions.DisplayDCEvents = true;
				return;
			}

			if (skipRTP)
			{
				policy.EndpointInterfaceOptions.DisplayDCEvents = false;
				return;
			}

			policy.EndpointInterfaceOptions.DisplayDCEvents = true;
		}

		/// <summary>
		/// Returns the package policy as single-line JSON with tamper_protection_password set to
		/// UninstallPassword, or removed when there is none so an incoming value is not passed on;
		/// if the text isn't a JSON object, the error is logged and the original text is returned
		/// unchanged.
		/// </summary>
		private string AddTamperProtectionToEP(string originalPolicy)
		{
			try
			{
				log.Debug($"Injecting Tamper Protection data into Endpoint Protection policy");
				var obj = JObject.Parse(originalPolicy);

				if (string.IsNullOrEmpty(UninstallPassword))
				{
					obj.Remove("tamper_protection_password");
				}
				else
				{
					obj["tamper_protection_password"] = UninstallPassword;
				}
				return obj.ToString(Formatting.None); // Strip new lines
			}
			catch (Exception e)
			{
				log.Error("Unable to inject Tamper Protection data into Endpoint Protection policy", e);
				return originalPolicy;
			}
		}
	}

	[Serializable]
	public class ServicePolicy
	{
		[JsonProperty(PropertyName = "sirius_update_schedule")]
		public string SiriusUpdateSchedule { get; set; }

		[JsonProperty(PropertyName = "startup_options")]
		public StartupOptions StartupOptions { get; set; }

		[JsonProperty(PropertyName = "protect_service")]
		public bool? ProtectService { get; set; }

		[JsonProperty(PropertyName = "boomerang_endpoint")]
		public Uri BoomerangEndpoint;

		[JsonProperty(PropertyName = "endpoint_interface_options")]
		public EndpointUIOptions EndpointInterfaceOptions;

		[JsonProperty(PropertyName = "monitoring_options")]
		public MonitoringOptions MonitoringOptions { get; set; }
	}

	public class Sirius_Os_Package
	{
		[JsonProperty(PropertyName = "sirius_package_name")]
		public string SiriusPackageName { get; set; }

		[JsonProperty(PropertyName = "operating_system")]
		public string OperatingSystem { get; set; }

		[JsonProperty(PropertyName = "min_os_version", DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string MinOsSystem { get; set; }
	}
}

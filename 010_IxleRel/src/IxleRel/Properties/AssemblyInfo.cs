using System.Runtime.CompilerServices;

// log4net configures every AppDomain that loads this assembly (the service's, "EAEngineProxy") from
// log4net.config beside it, so the engine domains' logs reach the same log.
[assembly: log4net.Config.XmlConfigurator(ConfigFile = "log4net.config", Watch = true)]
[assembly: InternalsVisibleTo("AlphaTests")]

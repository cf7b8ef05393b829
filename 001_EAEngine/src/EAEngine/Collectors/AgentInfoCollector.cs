/*
 * Builds the AgentInfo report from the engine's state, its machine probes and the local IP
 * settings. The whole snapshot is gathered on the thread pool, so the caller awaits one task. An
 * exception from any probe surfaces when that task is awaited.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EAEngine.Configuration;
using EAEngine.Info;
using log4net;

namespace EAEngine.Collectors
{
    /// <summary>
    /// Gathers what the management server is told about this agent: machine, network, versions,
    /// policy and schedules, plugins, alerts.
    /// </summary>
    internal class AgentInfoCollector : IAgentInfoCollector
    {
        private static readonly ILog log = LogManager.GetLogger("AgentInfoCollector");
        private readonly IEAEngineInternal engine;

        public AgentInfoCollector(IEAEngineInternal engine)
        {
            this.engine = engine;
        }

        public Task<AgentInfo> Collect([CallerMemberName] string caller = "UNKNOWN", [CallerLineNumber] int lineNumber = -1)
        {
            // Every value is read inside this task, so the snapshot reflects the moment it runs,
            // not the moment Collect was called.
            return Task.Run(() =>
            {
                log.Debug($"Collecting agent info for {caller}:{lineNumber}");
                var net = engine.Machine.GetNameAndNics();
                var properties = IPGlobalProperties.GetIPGlobalProperties();
                // FullyQualifiedHostName joins host and domain. "pc1" with domain "corp.local"
                // gives "pc1.corp.local", and an empty domain leaves just "pc1". ProxyEnabled is
                // true when any proxy settings object exists. PolicyEtag and EndpointAgentUpdates
                // are null without a policy. NetFrameworkVersions holds only the version of the
                // runtime this process runs on.
                return new AgentInfo
                {
                    AccountToken = engine.GetAccountToken(),
                    DomainName = net.domainName,
                    HostName = net.hostName,
                    FullyQualifiedHostName = string.IsNullOrEmpty(properties.DomainName) ? properties.HostName : properties.HostName + "." + properties.DomainName,
                    ProxyEnabled = engine.ProxySettings != null,
                    DHCPScopeName = net.dhcpScopeName,
                    OSInfo = engine.Machine.GetOSInfo(),
                    EngineVersion = engine.Version.ToString(),
                    ServiceVersion = engine.ServiceVersion.ToString(),
                    ObjectGuid = net.objectGuid,
                    ObjectSid = net.objectSid,
                    Culture = CultureInfo.CurrentCulture.Name,
                    LastUser = engine.Settings.GetStringSetting(EASettingsKeys.LastUser),
                    TimeZone = TimeZoneInfo.Local.Id,
                    PolicyEtag = engine.EAPolicy?.ETag,
                    AgentMachineId = engine.MachineId,
                    Nics = net.nics,
                    Plugins = engine.GetVersionInfos().ToList(),
                    Schedules = engine.GetScheduledCommandEtags().Select(s => new AgentScheduleInfo { ScheduleId = s.Id, ScheduleETag = s.Etag }).ToList(),
                    NetFrameworkVersions = new[] { Environment.Version.ToString() },
                    Alerts = new Alerts { Codes = engine.PluginAlerts.ToList() },
                    SiriusConfiguration = engine.SiriusConfiguration,
                    ActiveDirectory = engine.ActiveDirectoryInfo,
                    EndpointAgentUpdates = engine.EAPolicy?.updates
                };
            });
        }
    }
}

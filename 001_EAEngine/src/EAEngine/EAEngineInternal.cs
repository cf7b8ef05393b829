using System;
using System.Threading.Tasks;
using BribeTro;
using NebulaCommunication.Contract;
using Sirius;
using EAEngine.Commands;
using EAEngine.DataContract;
using EAEngine.UserModules;
using System.Collections.Generic;
using EAEngine.Info;
using System.Collections;
using EAEngine.Utils;
using EAEngine.Native;
using System.Reflection;
using EAEngine.Native.User32;
using EAEngine.Collectors;
using EACommon.Utils;
using EAEngine.Configuration;
using Newtonsoft.Json.Linq;
using System.Security.AccessControl;
using Microsoft.Win32;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using NebulaCommunication;
using EAEngine.Pipes;
using EAEngine.Exclusions;
using EAEngine.Http;
using EAEngine.Policies;
using System.Timers;
using System.Runtime.InteropServices;

namespace EAEngine
{
    /// <summary>
    /// Engine members visible only inside this assembly, on top of the public IEAEngine.
    /// </summary>
    internal interface IEAEngineInternal : IEAEngine, ILicenseKeyContainer, IEAEngineHasExtraDetails, IEAEngineSchedulableMethods
    {
        ServicePolicy EnginePolicy { get; set; }
        bool ReadyToProcessCommands { get; set; }
        EAPolicy LoadEAPolicy();
        EAPolicy LoadBackupEAPolicy();
        Task ProcessScheduleEtags(IEnumerable<Schedule> scheduleEtags);
        Version ServiceVersion { get; }
        Version Version { get; }
        string EnginePackageName { get; }
        string ServicePackageName { get; }
        bool ProcessSiriusUpdateResponse(UpdateResponse updateResponse);
        void RestartService();
        /// <summary>
        /// suppressRestartCounter lets a restart be asked for without raising the restart count.
        /// </summary>
        void RestartService(string requestMessage, bool suppressRestartCounter = false);
        /// <summary>
        /// errorReason is set by the implementer when unlocking fails.
        /// </summary>
        bool ForceUnlock(ref string errorReason);
        void SetLicenseKey(string licenseKey);
        void MarkedForUninstall();
        bool UnregisterOnStop { get; set; }
        /// <summary>
        /// Refresh from the account data ONLY.
        /// </summary>
        bool RefreshAccountSettings();
        IAppSettingsConfiguration ConfigurationFileSettings { get; }
        Task SetNebulaDetails(string policyId, string policyEtag, string accountId, string groupId);
        bool isPackageOutOfDate(string packageName, Version currentVersion, UpdateResponse siriusResponse);
        /// <summary>
        /// Injects a command as if it had come from Boomerang.
        /// </summary>
        void FireBoomerangCommand(CommandContext context);
        IModulesManager ModulesManager { get; }
        IEASafeSettings Settings { get; }
        IPluginFactory PluginFactory { get; }
        IWindowSession WindowSession { get; }
        IEncryption IPCEncryptor { get; }
        IEnumerable<Schedule> GetScheduledCommandEtags();
        string GetDownloadDirectory();
        bool IsNetworkAvailable { get; }
        void ProcessExclusionsEtag(string exclusionEtag);
        void RefreshMachineRegistration();
        void SetExtraPropertyValue(string key, string data);
        bool CheckSiriusForServiceMonitor(bool force);
        CheckSiriusResult CheckSiriusWithResult();
        bool RegisterCatalogsUnderFolder(string folderPath, bool recurse, bool force);
        bool IsRebootPending { get; }
        bool IsRefreshingPolicy { get; }

        IEnumerable<KeyValuePair<string, string>> GetRequestHeaders();
        IDiagnosticsCollector GetDiagnosticsCollector();
        IUser32 GetUser32();
        IEnumerable<DataContract.VersionInfo> GetVersionInfos();
        /// <summary>
        /// Force an asynchronous agent collection with the given agent info
        /// </summary>
        /// <param name="force">true to override the period threshold</param>
        void UpdateAgentInfo(bool force, string caller = "UNKNOWN");
        /// <summary>
        /// to mediate a process to update plugin entries that
        /// required additional parsing.
        /// 
        /// returns list of tasks the processor was able to update.
        /// </summary>
        /// <returns></returns>
        IEnumerable<CommandCompletion> UpdatePluginParts(CommandContext commandContext);

        string GetAccountToken();

        void SetAccountToken(string newToken);

        void MakeConfigWriteable();
        void CleanConfigAndSettings(bool removeJwt = false);
        void CleanAccountData();
        IAppSettingsConfiguration GetAppSettingConfig();
        IList<PipeSubscription> PipeSubscriptions { get; }

        Communication.TrayState TrayState { get; }
        OperatingSystem OSVersion { get;}
        bool MinimumSHA2Supported { get;}
        string GetUninstallPassword();
        List<string> PluginAlerts { get; }
        void SetNoAgentInfoDelay();
        void FlushWebClientStoreEntries();
        void SaveSettingsWithNewKey();
        /// <summary>
        /// clientName and clientAbsolutePath are outputs for the plugin folder checked.
        /// </summary>
        bool IsNewPlugin(string pluginFolderName, out string clientName, out string clientAbsolutePath);
        IPolicyHandler PolicyHandler { get; }
        IHostExclusions HostExclusions { get; }
        string FetchFromNebula(string url, string pluginName);
        Architecture ProcessorArchitecture { get; }
        Architecture ProcessArchitecture { get; }
        void PauseNebulaCommunicator();
        void ResumeNebulaCommunicator();
        void CollectAndSendAgentInfo();
        AadJoinedInfo AzureAdInfo { get; set; }
        void CommandCompleted(string commandName, string scheduleId);
        void SetSiriusChannel(string channel, bool fromPolicy);
        void ResetSiriusChannel();
        SiriusConfiguration SiriusConfiguration { get; }
        RegistrationStatus RegistrationStatus { get; set; }

        void FireUpdateRegistrationStatus();
        void AddFailedPackage(string packageName, string key);
        void RemoveFailedPackage(string packageName, string key);
        FailedPackageData GetFailedPackage(string packageName, string key);

        void FireUpdateEndpointInterfaceOptions(EndpointUIOptions options);

        bool ScheduleInitializationFailure { get; }
        int SchedulerThreadPoolSize { get; }

        int SchedulerActiveJobsCount { get; }
        /// <summary>
        /// Returns whether or not the current SOLSALIX services meet the minimum required version of the given version.
        /// </summary>
        /// <returns>true if version of solsalix services are greater than or equal to required version, false if version is less than required version and null if no solsalix services were found.</returns>
        bool? SOLSALIXServiceVersionAtLeast(Version version);
        void InternalPostRebootRequiredEvent(RebootReasons reasons);
        /// <summary>
        /// Removes regKey under root\subKey.
        /// </summary>
        void DeleteRegistryKey(Microsoft.Win32.RegistryKey root, string subKey, string regKey);
        bool RegistryKeyExists(RegistryKey root, string subKey, string regKey);
        string ClientFileVersion { get; }
        ActiveDirectoryInfo ActiveDirectoryInfo { get; }
        EAPolicy EAPolicy { get; }

        void KillExistingPluginHostInstances(string source);

        bool UsingNebulaUriFallback { get;  }
        IWebClientStore WebClientStore { get; }
        void CleanEaSettings();
    }

    /// <summary>
    /// These methods are attached to scheduled tasks
    /// </summary>
    public interface IEAEngineSchedulableMethods
    {
        #region Scheduled Jobs

        /// <summary>
        /// This method checks for updated definitions from sirius.
        /// </summary>
        bool CheckSirius();

        bool RequestCheckSirius();
        bool RequestCheckSiriusForServiceMonitor();


        /// <summary>
        /// Downloads the latest tags from Nebula
        /// </summary>
        Task<PolicyResult> RefreshPolicy();

        void SetInitialScanDateSetting(DateTime initialScanDate);

        /// <summary>
        /// Make async call to boomerang to schedule recurring command
        /// </summary>
        /// <param name="userJob"></param>
        bool ScheduleUserJob(ScheduleUserJob userJob);

        void FireUpdateRegistrationStatus();

        #endregion Scheduled Jobs

    }

    /// <summary>
    /// Methods used only by the AcmeUpdater!
    /// </summary>
    internal interface INetApi
    {
        /// <summary>
        /// Call to find out if this computer is registered with Azure AD.
        /// </summary>
        /// <returns></returns>
        AadJoinedInfo GetAzureAdInfo();

        /// <summary>
        /// Call to find out if the computer is in a domain or stand alone. True indicates in a domain, false indicates workgroup or stand alone.
        /// </summary>
        /// <returns></returns>
        bool IsDomainJoined();
    }

    /// <summary>
    /// Levels of engine start-up, listed from least to most.
    /// </summary>
    public enum InitializationType
    {
        None,
        Minimal,
        MinimalWithRestart,
        Basic,
        Web,
        Complete
    }
}

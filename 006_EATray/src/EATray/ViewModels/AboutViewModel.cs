/*
 * Backs the About window by asking the engine over the tray pipe for component versions and
 * showing them with busy, no-data and content states. FetchVersionsData only sends the request.
 * The reply arrives later through EngineMessageReceived, which maps raw names to display labels,
 * fills Versions and sets EngineVersion. A reconnect triggers a new fetch, and a disconnect clears
 * the list and shows the no-data state. The constructor subscribes to three events on the shared
 * TrayPipeConnector instance, so Dispose must be called to unsubscribe.
 */
using EATray.Data;
using EATray.Logging;
using EATray.Pipes;
using EATray.Utils;
using BribeTro;
using EAEngine.Pipes;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using ICommand = System.Windows.Input.ICommand;

namespace EATray.ViewModels
{
    public class AboutViewModel : NotifyPropertyChangedBase, IDisposable
    {
        /// <summary>
        /// The same name is sent in the request and compared against incoming results to pick out
        /// the matching reply.
        /// </summary>
        private const string Command = "command.engine.versions";
        private static readonly ILogger Log = LoggerFactoryExtensions.CreateLogger<AboutViewModel>(AppLog.LoggerFactory);

        /// <summary>
        /// Maps version names reported by the engine to labels shown in the window, and names
        /// missing from this table are dropped. Several keys share a label: "Windows Remote
        /// Intrusion Detection and Prevention" and "epa.win.plugin.bfp" both become "Brute Force
        /// Protection", so both can appear as rows. The value "Engine" feeds EngineVersion instead
        /// of the list.
        /// </summary>
        private Dictionary<string, string> MappingNames { get; } = new Dictionary<string, string>
        {
            { "Engine", "Engine" },
            { "Service", "Endpoint Service" },
            { "User Agent", "User Agent" },
            { "sdk_version", "Protection Service" },
            { "component_package_version", "Component Package" },
            { "update_package_version", "Protection Update" },
            { "Windows Remote Intrusion Detection and Prevention", "Brute Force Protection" },
            { "Asset Manager", "Asset Manager" },
            { "software_management_sdk_version", "Software management SDK" },
            { "software_management_db_version", "Software management DB" },
            { "Endpoint Detection and Response", "Endpoint Detection and Response" },
            { "Endpoint Protection", "Endpoint Protection" },
            { "endpoint_service_monitor", "Endpoint Service Monitor" },
            { "update_package_pub_version", "Protection Update Publication" },
            { "DNS Content Filtering", "DNS Content Filtering" },
            { "dns_proxy_version", "DNS Filtering Proxy Service" },
            { "dns_driver_version", "DNS Filtering Driver" },
            { "Device Discovery", "Device Discovery" },
            { "Net Discovery", "Net Discovery" },
            { "eventlog_collector_version", "EventLog Collector" },
            { "epa.win.plugin.ars", "Active Response Shell" },
            { "epa.win.plugin.assetmanager", "Asset Manager" },
            { "epa.win.plugin.bfp", "Brute Force Protection" },
            { "epa.win.plugin.dnd", "Device Discovery" },
            { "epa.win.plugin.dnsfilter", "DNS Content Filtering" },
            { "epa.win.plugin.edr", "Endpoint Detection and Response" },
            { "epa.win.plugin.solsalix", "Endpoint Protection" },
            { "epa.win.plugin.netdiscovery", "Net Discovery" },
            { "epa.win.plugin.siem", "SIEM" },
            { "epa.win.plugin.wfc", "Firewall Management" },
            { "epa.win.plugin.bg", "Browser Phishing Protection" },
            { "epa.win.plugin.eventlogcollector", "EventLog Collector Plugin" },
        };

        /// <summary>
        /// Starts true so the window shows the busy state before any reply has arrived.
        /// </summary>
        private bool _isBusy = true;
        private bool _isNoDataAvailable;
        private string _engineVersion;
        private ObservableCollection<VersionData> _versions;
        private string _versionsJson;
        private RelayCommand _copyVersionsCommand;

        public AboutViewModel()
        {
            TrayPipeConnector.Instance.Connected += EngineConnected;
            TrayPipeConnector.Instance.EngineMessageReceived += EngineMessageReceived;
            TrayPipeConnector.Instance.Disconnected += EngineDisconnected;
        }

        /// <summary>
        /// This setter and the IsNoDataAvailable setter also raise IsAvailable, because IsAvailable
        /// is derived from both and has no setter of its own.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                FirePropertyChanged(nameof(IsBusy));
                FirePropertyChanged(nameof(IsAvailable));
            }
        }

        public bool IsNoDataAvailable
        {
            get => _isNoDataAvailable;
            set
            {
                _isNoDataAvailable = value;
                FirePropertyChanged(nameof(IsNoDataAvailable));
                FirePropertyChanged(nameof(IsAvailable));
            }
        }

        /// <summary>
        /// True only in the content state. The three Display methods set both flags together: busy
        /// gives (true, false), no-data gives (false, true) and content gives (false, false).
        /// </summary>
        public bool IsAvailable => !IsBusy && !IsNoDataAvailable;

        public string EngineVersion
        {
            get => _engineVersion;
            set
            {
                _engineVersion = value;
                FirePropertyChanged(nameof(EngineVersion));
            }
        }

        /// <summary>
        /// Computed from the local clock on each read.
        /// </summary>
        public string Year => DateTime.Now.Year.ToString();

        /// <summary>
        /// Created on first read and then kept, so bindings keep observing the same instance.
        /// Additions and clearing go through Application.Current.Dispatcher because the pipe events
        /// that change it may not run on the UI thread.
        /// </summary>
        public ObservableCollection<VersionData> Versions
        {
            get => _versions ?? (_versions = new ObservableCollection<VersionData>());
        }

        /// <summary>
        /// One RelayCommand is created lazily and reused for every binding.
        /// </summary>
        public ICommand CopyVersionsCommand
        {
            get { return _copyVersionsCommand ?? (_copyVersionsCommand = new RelayCommand(ExecuteCopyVersionsCommand)); }
        }

        public void Dispose()
        {
            TrayPipeConnector.Instance.Connected -= EngineConnected;
            TrayPipeConnector.Instance.EngineMessageReceived -= EngineMessageReceived;
            TrayPipeConnector.Instance.Disconnected -= EngineDisconnected;
        }

        /// <summary>
        /// Shows busy, then sends the versions command with fresh UuId and UserJobId GUIDs and the
        /// current Windows user's SID. The result comes back through EngineMessageReceived, not
        /// here. A false send result or any exception switches to the no-data state, and the
        /// exception is only logged at debug level.
        /// </summary>
        internal void FetchVersionsData()
        {
            try
            {
                DisplayBusyIndicator();

                var commandContext = new CommandContext
                {
                    UuId = Guid.NewGuid().ToString(),
                    Command = Command,
                    InitiatingUserSID = WindowsIdentity.GetCurrent().User?.Value,
                    UserJobId = Guid.NewGuid().ToString()
                };

                var sendResult = TrayPipeConnector.Instance.Send(commandContext);
                if (!sendResult)
                {
                    DisplayNoDataAvailable();
                }
            }
            catch (Exception ex)
            {
                AppLog.Debug(Log, ex);
                DisplayNoDataAvailable();
            }
        }

        private void DisplayNoDataAvailable()
        {
            IsBusy = false;
            IsNoDataAvailable = true;
        }

        private void DisplayBusyIndicator()
        {
            IsBusy = true;
            IsNoDataAvailable = false;
        }

        private void DisplayContent()
        {
            IsBusy = false;
            IsNoDataAvailable = false;
        }

        /// <summary>
        /// Versions was cleared on disconnect, so the reply to this new fetch passes the empty-list
        /// check in EngineMessageReceived.
        /// </summary>
        private void EngineConnected()
        {
            FetchVersionsData();
        }

        private void EngineMessageReceived(object sender, string message)
        {
            try
            {
                // Once Versions holds any entry, every later message is ignored. The list is
                // therefore filled from the first usable reply only, until EngineDisconnected
                // empties it.
                if (Versions.Any())
                    return;

                var envelope = new EnvelopeParser().GetEnvelope(message);
                if (envelope == null)
                    return;

                if (envelope.IsCommandContextWithResults())
                {
                    var commandContext = JsonConvert.DeserializeObject<CommandContextWithResults>(envelope.Message);
                    // Envelopes of any other kind, or results for any other command, are skipped
                    // without changing the state.
                    if (commandContext?.CommandContext.Command == Command)
                    {
                        var result = JsonConvert.DeserializeObject<VersionsData>(commandContext.Json);
                        // A missing or empty version list returns early and leaves the state
                        // unchanged, so the busy indicator stays up until another reply or a
                        // disconnect.
                        if (result?.Versions == null || !result.Versions.Any())
                            return;
                        // The raw JSON is kept for the copy command before filtering, so the
                        // clipboard gets every reported entry, including names absent from
                        // MappingNames.
                        _versionsJson = commandContext.Json;

                        foreach (var versionData in result.Versions)
                        {
                            // Lookup uses the dictionary's default case-sensitive string
                            // comparison, so a name differing only in case is skipped.
                            if (MappingNames.TryGetValue(versionData.Name, out var value))
                            {
                                // The "Engine" entry sets EngineVersion but is not listed. A reply
                                // containing only "Engine" therefore ends in the no-data state.
                                if (value == "Engine")
                                {
                                    EngineVersion = versionData.Version;
                                }
                                else
                                {
                                    versionData.DisplayName = value;
                                    Application.Current.Dispatcher.Invoke(() => { Versions.Add(versionData); });
                                }
                            }
                        }

                        // Chooses content when at least one mapped entry was added, otherwise
                        // no-data.
                        if (Versions.Any())
                        {
                            DisplayContent();
                        }
                        else
                        {
                            DisplayNoDataAvailable();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Debug(Log, ex);
            }
        }

        /// <summary>
        /// Clearing the list both hides stale versions and lets the reply after a reconnect be
        /// accepted.
        /// </summary>
        private void EngineDisconnected()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Versions.Clear();
            });
            DisplayNoDataAvailable();
        }

        /// <summary>
        /// Re-parses the stored JSON and copies its indented form, the JToken.ToString default, to
        /// the clipboard. Nothing happens before a reply has been stored, and parse or clipboard
        /// errors are logged at info level.
        /// </summary>
        private void ExecuteCopyVersionsCommand(object obj)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_versionsJson))
                {
                    Clipboard.SetText(JToken.Parse(_versionsJson).ToString());
                }
            }
            catch (Exception ex)
            {
                AppLog.Info(Log, "Could not copy version info into clipboard.", ex);
            }
        }
    }
}

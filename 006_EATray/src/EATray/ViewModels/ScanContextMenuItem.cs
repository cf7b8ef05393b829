/*
 * Menu item that starts a threat scan and keeps its enabled state and label in step with
 * ScanStateViewModel. A ScannerState change recomputes both the enabled state and the label. An
 * IsUserInitiated change recomputes only the enabled state. Replacing InterfaceOptions recomputes
 * the enabled state.
 */
using EATray.Interfaces;
using EATray.Properties;
using System.ComponentModel;
using BribeTro;
using BribeTro.Payloads;

namespace EATray.ViewModels
{
    public class ScanContextMenuItem : MenuItemViewModel
    {
        private readonly ScanStateViewModel scanStateViewModel;
        private readonly ICanScan scan;
        private EndpointInterfaceOptions interfaceOptions;

        public EndpointInterfaceOptions InterfaceOptions
        {
            get { return interfaceOptions; }
            set
            {
                interfaceOptions = value;
                ResetEnabled();
            }
        }

        /// <summary>
        /// Only the label is set here. IsEnabled keeps the base class's initial value until a
        /// scan-state event or an InterfaceOptions assignment calls ResetEnabled.
        /// </summary>
        public ScanContextMenuItem(EndpointInterfaceOptions interfaceOptions, ScanStateViewModel scanStateViewModel, ICanScan scan)
        {
            this.scan = scan;
            this.interfaceOptions = interfaceOptions;
            this.scanStateViewModel = scanStateViewModel;
            this.scanStateViewModel.PropertyChanged += OnScanStateChanged;

            ResetLabel();
            this.ClickAction = this.scan.StartScan;
        }

        private void OnScanStateChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.scanStateViewModel.ScannerState))
            {
                this.ResetEnabled();
                this.ResetLabel();
            }
            else if (e.PropertyName == nameof(this.scanStateViewModel.IsUserInitiated))
            {
                this.ResetEnabled();
            }
        }

        /// <summary>
        /// A missing state disables the item, and so do Starting, Started, Ready and Stopping.
        /// Scanning enables it only when the scan is user initiated. FailedToStart and any other
        /// value enable it. For example, state Scanning with a system-initiated scan gives false.
        /// </summary>
        private bool IsValidPluginStateToEnable(PluginState? state, bool isUserInititatedScanOccuring)
        {
            bool result = false;
            if (state.HasValue)
            {
                switch (state.Value)
                {
                    case PluginState.Starting:
                    case PluginState.Started:
                    case PluginState.Ready:
                        //do not allow user to trigger scan if the system has already triggered and scan is in progress.
                        result = false;
                        break;
                    case PluginState.Scanning:
                        result = isUserInititatedScanOccuring;
                        break;
                    case PluginState.Stopping:
                        result = false;
                        break;
                    case PluginState.FailedToStart:
                    default:
                        result = true;
                        break;
                }

            }
            return result;
        }

        /// <summary>
        /// The options flag must also allow threat scans, so the state check alone cannot enable
        /// the item.
        /// </summary>
        private void ResetEnabled()
        {
            this.IsEnabled = this.interfaceOptions.AllowRunThreatScan &&
                IsValidPluginStateToEnable(this.scanStateViewModel.ScannerState, this.scanStateViewModel.IsUserInitiated);
        }

        /// <summary>
        /// The label switches to the in-progress text only while the state is Scanning. A null
        /// state shows the start text unless default(PluginState) is Scanning.
        /// </summary>
        private void ResetLabel()
        {
            var labelText = Resources.MENU_ITEM_START_THREAT_SCAN;
            if (this.scanStateViewModel.ScannerState.GetValueOrDefault() == PluginState.Scanning)
            {
                labelText = Resources.SCAN_IN_PROGRESS;
            }

            this.Label = labelText;
        }
    }
}

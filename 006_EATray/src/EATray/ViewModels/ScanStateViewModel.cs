/*
 * Observable holder for the scanner's state, whether a scan has ever run, and whether the current
 * scan was user initiated. Each setter raises PropertyChanged only when the value actually
 * changes. NotificationIconViewModel and ScanContextMenuItem update their tooltip, label and
 * enabled state from those events.
 */
using BribeTro;

namespace EATray.ViewModels
{

    public class ScanStateViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Null means no state has been reported. The tooltip logic reads it as the default enum
        /// value, and the scan menu item treats it as not enabled.
        /// </summary>
        private PluginState? scannerState;
        private bool hasBeenScanned;
        private bool isUserInitiated;

        public PluginState? ScannerState
        {
            get { return this.scannerState; }
            set
            {
                if (this.scannerState != value)
                {
                    this.scannerState = value;
                    this.FirePropertyChanged(nameof(this.ScannerState));
                }
            }
        }

        public bool HasBeenScanned
        {
            get { return this.hasBeenScanned; }
            set
            {
                if (this.hasBeenScanned != value)
                {
                    this.hasBeenScanned = value;
                    this.FirePropertyChanged(nameof(this.HasBeenScanned));
                }
            }
        }

        public bool IsUserInitiated
        {
            get { return this.isUserInitiated; }
            set
            {
                if (this.isUserInitiated != value)
                {
                    this.isUserInitiated = value;
                     this.FirePropertyChanged(nameof(this.IsUserInitiated));
                }
            }
        }

    }
}

/*
 * View model behind the system-tray icon. It derives the tooltip, the icon image and two context
 * menus from the product, scan-state and patch-deployment view models passed to the constructor.
 * PropertyChanged events from those three recompute the tooltip through SetToolTip. A patch
 * TrayIcon change is also copied into this class's TrayIcon, which together with Theme selects
 * Icon through InvalidateIcon. Both menus are rebuilt on every read from the current options,
 * logging level and service-control state, and their click actions delegate to the injected exit,
 * scan, diagnostics, logging and service-control objects.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using EATray.Enums;
using EATray.Interfaces;
using EATray.Utils;
using BribeTro;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EATray.Properties;
using ICanExitApplication = EATray.Interfaces.ICanExitApplication;
using BribeTro.Payloads;
using EATray.Logging;
using EATray.Components;
using System.IO.Pipes;
using EAEngine.Policies;
using EATray.Data;
using Microsoft.Extensions.Logging;
using System.Text;
using IxleRel.WPF.Themes;
using System.Security.AccessControl;
using System.Security.Principal;


namespace EATray.ViewModels
{
    public class NotificationIconViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Created once in the constructor and reused, so every ContextMenu read returns this same
        /// instance and InterfaceOptions changes can be pushed into it.
        /// </summary>
        private readonly ScanContextMenuItem _scanMenuItem;
        private readonly ICanExitApplication _canExitApplication;
        private readonly ICanCollectDiag collectDiag;
        private readonly ICanSetLoggingLevel _loggingHelper;
        private readonly ICanScan _canScan;
        private readonly ICheckOperatingSystem _checkOS;        
        /// <summary>
        /// A single instance that is appended as the last entry of every SpecialContextMenu list.
        /// </summary>
        private readonly MenuItemViewModel _aboutMenuItem = new AboutMenuItemViewModel();
        private string toolTip = Resources.TOOTIP_SOLSARIX;
        private bool isVisible = true;
        private EndpointUIOptions _interfaceOptions;
        private LoggingLevel _loggingLevel;
        private Theme _theme = ThemeProvider.WindowsMode;
        private IRegistrationContext _registrationContext;
        private TrayIcon _trayIcon = TrayIcon.SolsaRix;
        private Icon _icon = Resources.LightSolsaRix;

        /// <summary>
        /// Subscribes to product, scan-state and patch changes so that each change refreshes the
        /// tooltip. The view models' property setters are given the instances first, because the
        /// handlers read them back through those properties.
        /// </summary>
        public NotificationIconViewModel(
            ProductViewModel productViewModel,
            ScanStateViewModel scanStateViewModel,
            PatchDeploymentViewModel patchDeploymentViewModel,
            AppBlockViewModel appBlockViewModel,
            EndpointUIOptions interfaceOptions,
            ICanExitApplication canExitApplication,
            ICanScan scan,
            ICanCollectDiag diag,
            ICanSetLoggingLevel loggingHelper,
            ICanControlWinSvc canControlWinSvc,
            ICheckOperatingSystem checkOS,
            IRegistrationContext regCtx)

        {
            ProductViewModel = productViewModel;
            ProductViewModel.PropertyChanged += OnProductChanged;

            ScanStateViewModel = scanStateViewModel;
            ScanStateViewModel.PropertyChanged += OnScanStateChanged;

            PatchDeploymentVm = patchDeploymentViewModel;
            PatchDeploymentVm.PropertyChanged += OnPatchChanged;

            AppBlockViewModel = appBlockViewModel;

            _interfaceOptions = interfaceOptions;
            CanControlWinSvc = canControlWinSvc;
            _checkOS = checkOS;

            // Visibility is seeded from the options here. Afterwards it changes only through the
            // InterfaceOptions setter.
            IsVisible = interfaceOptions.ShowTrayIcon;

            _canScan = scan;
            // The scan item gets the same options and scan state and subscribes to scan-state
            // changes itself, so it updates its own label and enabled state independently of this
            // class.
            _scanMenuItem = new ScanContextMenuItem(interfaceOptions, scanStateViewModel, scan);

            _canExitApplication = canExitApplication;
            this.collectDiag = diag;
            _loggingHelper = loggingHelper;
            _registrationContext = regCtx;
        }

        private void OnScanStateChanged(object sender, PropertyChangedEventArgs e)
        {
            SetToolTip();
        }

        private void OnProductChanged(object sender, PropertyChangedEventArgs e)
        {
            SetToolTip();
        }

        /// <summary>
        /// Only a change named TrayIcon is mirrored into this view model's icon. Any other patch
        /// property, such as PatchToolTip or ShowDeploymentProgress, still rebuilds the tooltip.
        /// </summary>
        private void OnPatchChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "TrayIcon")
            {
                TrayIcon = PatchDeploymentVm.TrayIcon;
            }

            SetToolTip();
        }

        /// <summary>
        /// Registration failure takes priority and returns before any patch text is added.
        /// Otherwise a base text is chosen from the product and scan state. While deployment
        /// progress is shown, that base text is replaced by the base and patch lines joined with
        /// AppendLine. For example, the base text plus "3 of 10 OS patches installing" yields two
        /// lines, each ending in a line break.
        /// </summary>
        private void SetToolTip()
        {
            if (_registrationContext.Status == RegistrationStatus.Failed)
            {
                ToolTip = Resources.TOOLTIP_TD_UNREGISTERED;
                return;
            }

            // Only these two product codes report scan status in the tooltip. Every other product
            // shows the plain default text.
            if (ProductViewModel.Code == ProductCodeEnum.EndpointProtection ||
                ProductViewModel.Code == ProductCodeEnum.IncidentResponse)
            {
                // A null ScannerState becomes default(PluginState) before this comparison.
                if (ScanStateViewModel.ScannerState.GetValueOrDefault() == PluginState.Scanning)
                {
                    ToolTip = Resources.SCAN_IN_PROGRESS;
                }
                else if (!ScanStateViewModel.HasBeenScanned)
                {
                    ToolTip = Resources.SCAN_NEVER_BEEN_RUN;
                }
                else
                {
                    ToolTip = Resources.TOOTIP_SOLSARIX ?? "";
                }
            }
            else
            {
                ToolTip = Resources.TOOTIP_SOLSARIX;
            }

            if (PatchDeploymentVm != null
                && PatchDeploymentVm.ShowDeploymentProgress)
            {
                var status = new StringBuilder();

                // Empty parts are skipped, so a missing base text or patch text leaves no blank
                // line in the combined tooltip.
                if (!string.IsNullOrEmpty(ToolTip))
                {
                    status.AppendLine(ToolTip);
                }

                if (!string.IsNullOrEmpty(PatchDeploymentVm.PatchToolTip))
                {
                    status.AppendLine(PatchDeploymentVm.PatchToolTip);
                }

                ToolTip = status.ToString();
            }
        }

        /// <summary>
        /// During deployment progress SetToolTip assigns this property twice, first the base text
        /// and then the combined text. Listeners can therefore see both values in turn.
        /// </summary>
        public string ToolTip
        {
            get => this.toolTip;
            set
            {
                // Skipping equal values avoids raising PropertyChanged when a recomputed tooltip
                // is unchanged.
                if (this.toolTip == value)
                {
                    return;
                }

                this.toolTip = value;
                this.FirePropertyChanged(nameof(this.ToolTip));
            }
        }

        public bool IsVisible
        {
            get => this.isVisible;
            set
            {
                if (this.isVisible == value)
                {
                    return;
                }

                this.isVisible = value;
                this.FirePropertyChanged(nameof(this.IsVisible));
            }
        }

        /// <summary>
        /// This setter has no equality check, so each assignment pushes the options into the scan
        /// item, which recomputes its enabled state, and re-reads ShowTrayIcon for visibility.
        /// </summary>
        public EndpointUIOptions InterfaceOptions
        {
            get { return _interfaceOptions; }
            set
            {
                _interfaceOptions = value;
                _scanMenuItem.InterfaceOptions = value;
                IsVisible = _interfaceOptions.ShowTrayIcon;
            }
        }

        /// <summary>
        /// The stored level decides which toggle label SpecialContextMenu shows. SwitchLoggingLevel
        /// reads it but does not assign it.
        /// </summary>
        public LoggingLevel LoggingLevel
        {
            get { return _loggingLevel; }
            set
            {
                if (_loggingLevel == value)
                {
                    return;
                }
                _loggingLevel = value;
                LoggingLevelHelper.ToLog4netLevel(_loggingLevel);
            }
        }

        /// <summary>
        /// A new list is built on each read. It holds the scan item only while AllowRunThreatScan
        /// is set, and is otherwise empty.
        /// </summary>
        public IEnumerable<MenuItemViewModel> ContextMenu
        {
            get
            {
                var contextMenus = new List<MenuItemViewModel>();
                if (InterfaceOptions.AllowRunThreatScan)
                {
                    contextMenus.Add(_scanMenuItem);
                }

                return contextMenus;
            }
        }

        /// <summary>
        /// Built fresh on each read in a fixed order: collect diagnostics, logging toggle, optional
        /// service control, optional stop, then about. It is returned as an array.
        /// </summary>
        public IEnumerable<MenuItemViewModel> SpecialContextMenu
        {
            get
            {
                // The toggle label names the level a click switches to. At Debug the item shows
                // the Info text, and at any other level it shows the Debug text.
                string toggleLoggingText = Resources.SETLOGGINGLEVEL_DEBUG;
                if (LoggingLevel == LoggingLevel.Debug)
                {
                    toggleLoggingText = Resources.SETLOGGINGLEVEL_INFO;
                }

                var menuItems = new List<MenuItemViewModel>
                {
                    new MenuItemViewModel()
                    {
                        Label = Resources.COLLECT_DIAG,
                        IsEnabled = true,
                        ClickAction = collectDiag.CollectDiag,
                    },
                    new MenuItemViewModel()
                    {
                        Label = toggleLoggingText,
                        IsEnabled = true,
                        ClickAction = SwitchLoggingLevel,
                    }
                };

                if (CanShowExternalSvcControl())
                {
                    // Shown only when CanShowExternalSvcControl passes. The label and enabled
                    // state are captured when the menu is built, and the item is disabled while
                    // the service reports Stopping.
                    MenuItemViewModel controlExternalSvcMenuItem =
                              new MenuItemViewModel()
                              {
                                  Label = CanControlWinSvc.DisplayLabel,
                                  IsEnabled = CanControlWinSvc.ServiceControlStatus != ServiceControlStatusEnum.Stopping,
                                  ClickAction = () => { CanControlWinSvc.Command(); }
                              };

                    menuItems.Add(controlExternalSvcMenuItem);
                }

                if (_interfaceOptions.AllowServiceStop)
                {
                    // A new stop item is created on each menu read, using the current options.
                    MenuItemViewModel i = new StopContextMenuItem(_interfaceOptions, _canExitApplication);
                    menuItems.Add(i);
                }

                menuItems.Add(_aboutMenuItem);
                return menuItems.ToArray();
            }
        }

        public ScanStateViewModel ScanStateViewModel { get; set; }

        public ProductViewModel ProductViewModel { get; set; }

        public ICanControlWinSvc CanControlWinSvc { get; set; }

        public PatchDeploymentViewModel PatchDeploymentVm { get; set; }

        public AppBlockViewModel AppBlockViewModel { get; set; }

        /// <summary>
        /// After notifying, the icon is re-derived, which may raise a second PropertyChanged for
        /// Icon.
        /// </summary>
        public TrayIcon TrayIcon
        {
            get { return _trayIcon; }
            set
            {
                if (_trayIcon == value)
                {
                    return;
                }

                _trayIcon = value;
                FirePropertyChanged(nameof(TrayIcon));
                InvalidateIcon();
            }
        }

        /// <summary>
        /// Like TrayIcon, a theme change re-derives the icon so that the light or dark resource
        /// matches.
        /// </summary>
        public Theme Theme
        {
            get { return _theme; }
            set
            {
                if (_theme == value)
                {
                    return;
                }

                _theme = value;
                FirePropertyChanged("Theme");
                InvalidateIcon();
            }
        }

        public Icon Icon
        {
            get { return _icon; }
            set
            {
                if (_icon == value)
                {
                    return;
                }

                _icon = value;
                FirePropertyChanged("Icon");
            }
        }

        /// <summary>
        /// Runs only from the TrayIcon and Theme setters, so until one of them changes, Icon keeps
        /// the LightSolsaRix set by the field initializer. Tray values without a case of their own
        /// fall through to the SolsaRix images.
        /// </summary>
        private void InvalidateIcon()
        {
            switch (_trayIcon)
            {
                case TrayIcon.Failure:
                    if (_theme == Theme.Light)
                    {
                        Icon = Resources.LightTDFailure;
                    }
                    else
                    {
                        Icon = Resources.DarkTDFailure;
                    }
                    break;

                case TrayIcon.PatchDeploy:
                    if (_theme == Theme.Light)
                    {
                        Icon = Resources.LightTdProgress;
                    }
                    else
                    {
                        Icon = Resources.LightTdProgress;
                    }
                    break;

                case TrayIcon.SolsaRix:
                default:
                    if (_theme == Theme.Light)
                    {
                        Icon = Resources.LightSolsaRix;
                    }
                    else
                    {
                        Icon = Resources.DarkSolsaRix;
                    }
                    break;
            }
        }

        /// <summary>
        /// Info switches to Debug, and any other level switches to Info. The new level is only
        /// handed to _loggingHelper; LoggingLevel on this class is not assigned here.
        /// </summary>
        public void SwitchLoggingLevel()
        {
            BribeTro.LoggingLevel _newLoggingLevel = BribeTro.LoggingLevel.Info;
            if (LoggingLevel == BribeTro.LoggingLevel.Info)
            {
                _newLoggingLevel = BribeTro.LoggingLevel.Debug;
            }

            _loggingHelper.SetLoggingLevel(_newLoggingLevel);
        }

        public void FocusProgressDialog()
        {
            _canScan.FocusScanProgress();
        }

        public void ExitApplication()
        {
            _canExitApplication.ExitApplication();
        }

        /// <summary>
        /// Both conditions must hold: _checkOS must report at least version 6.1, and the service
        /// controller must report IsAvailable.
        /// </summary>
        private bool CanShowExternalSvcControl()
        {
            return _checkOS.AtLeast(new Version(6, 1)) && CanControlWinSvc.IsAvailable;
        }
    }
}

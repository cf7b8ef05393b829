using System;
using System.Runtime.Serialization;
using BribeTro;
using EAEngine.Pipes;
using EATray;
using EATray.Enums;
using EATray.Interfaces;
using EATray.ViewModels;
using Newtonsoft.Json;
using NUnit.Framework;

namespace AlphaTests.Tray
{
    /// <summary>
    /// The tray's view models joined as App joins them, with App's part (dialogs, toasts, service
    /// control, registration state) played by this class; Receive hands an engine line to the tray as the pipe connector does.
    /// </summary>
    internal sealed class TrayHost : ICanControlWinSvc, IRegistrationContext, IDisposable
    {
        public TrayHost()
        {
            // The icon view model's About item holds a WPF window, which Mono cannot load: the
            // icon view model is made without its constructor and given the view models the
            // tray's handlers reach through it.
            var icon = (NotificationIconViewModel)FormatterServices.GetUninitializedObject(typeof(NotificationIconViewModel));
            icon.ProductViewModel = new ProductViewModel();
            icon.ScanStateViewModel = new ScanStateViewModel();
            icon.PatchDeploymentVm = new PatchDeploymentViewModel();
            icon.AppBlockViewModel = new AppBlockViewModel();
            icon.CanControlWinSvc = this;
            Tray = new TrayViewModel(t => { }, t => { }, t => { }, this)
            {
                IconViewModel = icon,
                CloseScanDialog = () => ScanDialogClosed++,
                RebootPostponedAction = () => RebootPostponed++,
                ToastNotifierAction = (toast, options) => Toast = toast,
                WinSvcControl = this
            };
        }

        public TrayViewModel Tray { get; }

        public int ScanDialogClosed { get; private set; }

        public int RebootPostponed { get; private set; }

        public INotificationAware Toast { get; private set; }

        public RegistrationStatus Status { get; set; }

        public string AntiTamperPasswordHash { get; set; }

        public int RemainingAttempts { get; set; } = 5;

        public ServiceControlStatusEnum ServiceControlStatus { get; set; }

        public string DisplayLabel => string.Empty;

        public bool IsAvailable => false;

        public void Receive(string engineLine) => Tray.EngineMessageReceivedHandler(engineLine, new EnvelopeParser());

        /// <summary>
        /// An event as the engine sends it: a PayloadContainer in an Envelope named after its payload type, here any type name.
        /// </summary>
        public static string Event(string payloadType, object data) => JsonConvert.SerializeObject(new Envelope
        {
            TypeName = payloadType,
            Message = JsonConvert.SerializeObject(new { command_id = Guid.NewGuid(), payload_type = payloadType, data })
        });

        public void Dispose() => Tray.Dispose();

        public void Command() { }

        public bool RequestElevationConfirmation() => false;
    }

    /// <summary>
    /// A fresh tray for each test.
    /// </summary>
    public abstract class TrayHostFixture
    {
        protected const string Sid = "S-1-5-21-100-200-300-1001";
        internal TrayHost host;

        [SetUp]
        public void SetUp() => host = new TrayHost();

        [TearDown]
        public void TearDown() => host.Dispose();
    }
}

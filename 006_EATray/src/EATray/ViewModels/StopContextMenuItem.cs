/*
 * Menu item that asks the injected ICanExitApplication to stop the service. It is enabled only
 * while the interface options allow stopping the service, and IsEnabled is computed in the
 * constructor and again whenever InterfaceOptions is replaced.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using EATray.Interfaces;
using EATray.Properties;
using BribeTro.Payloads;

namespace EATray.ViewModels
{
    public class StopContextMenuItem : MenuItemViewModel
    {
        /// <summary>
        /// Static and shared by all instances. Only the InterfaceOptions setter takes this lock;
        /// the constructor and the getter do not.
        /// </summary>
        private static readonly object lockObject = new object();

        private EndpointInterfaceOptions interfaceOptions;
        public EndpointInterfaceOptions InterfaceOptions
        {
            get { return interfaceOptions; }
            set
            {
                lock (lockObject)
                {
                    this.interfaceOptions = value;
                    this.ResetEnabled();
                }
            }
        }

        private ICanExitApplication canExitApplication { get; set; }


        public StopContextMenuItem(EndpointInterfaceOptions interfaceOptions, ICanExitApplication canExitApplication)
        {
            this.interfaceOptions = interfaceOptions;
            this.canExitApplication = canExitApplication;
            this.ClickAction = StopService;
            this.ResetEnabled();
            this.Label = Resources.LABEL_STOP_EA_SERVICE;
        }

        private void ResetEnabled()
        {
            this.IsEnabled = this.interfaceOptions.AllowServiceStop;
        }

        private void StopService()
        {
            this.canExitApplication.StopService();
        }
    }
}

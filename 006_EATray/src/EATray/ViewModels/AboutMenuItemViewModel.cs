/*
 * Menu entry that opens a single About window: the first click builds the window and its view
 * model, and any later click while it is open only brings it to the front.
 */
using System.Windows;
using EATray.Utils;
using EATray.Views;

namespace EATray.ViewModels
{
    public class AboutMenuItemViewModel : MenuItemViewModel
    {
        private Window _aboutView;
        private AboutViewModel _aboutViewModel;
        
        public AboutMenuItemViewModel() : base()
        {
            this.Label = "About";
            this.ClickAction = AboutClickHandler;
        }

        private void AboutClickHandler()
        {
            if (_aboutView == null)
            {
                _aboutViewModel = new AboutViewModel();
                _aboutView = new AboutView(_aboutViewModel);
                // On close, the view model is disposed, which removes its pipe event handlers.
                // Both fields are then cleared so the next click builds a fresh window.
                _aboutView.Closed += (s, e) =>
                {
                    _aboutViewModel.Dispose();
                    _aboutViewModel = null;
                    _aboutView = null;
                };

                _aboutView.SetWindowLocation(ViewLocation.Center);
                _aboutView.Show();
                
                // fetch version
                _aboutViewModel.FetchVersionsData();
            }
            else
            {
                _aboutView.Activate();
            }
        }
    }
}

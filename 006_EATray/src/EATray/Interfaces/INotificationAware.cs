using EATray.Components;
using System;

namespace EATray.Interfaces
{
    /// <summary>
    /// A toast's view model: App.ShowNotification gives it the way to close itself and to ask
    /// whether it is still shown.
    /// </summary>
    public interface INotificationAware
    {
        Action CloseAction { get; set; }

        Func<bool> IsVisibleFunc { get; set; }

        TrayNotificationOptionsExtended TrayNotificationOptionsExtended { get; set; }
    }
}

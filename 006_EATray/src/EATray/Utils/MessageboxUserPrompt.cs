/*
 * Shows confirmation and information dialogs on the application's UI thread so that any thread can
 * call it.
 */
using EATray.Interfaces;
using EATray.Views;
using System.Windows;

namespace EATray.Utils
{
    /// <summary>
    /// Asks and tells through the tray's MessageDialog, on the UI thread.
    /// </summary>
    public class MessageboxUserPrompt : IUserPrompt
    {
        public bool Confirm(string title, string text)
        {
            // Dispatcher.Invoke blocks the caller until the dialog closes, so calls from worker
            // tasks still get the answer. A null dialog result counts as no.
            return Application.Current.Dispatcher.Invoke(() =>
                new MessageDialog(title, text, MessageDialog.MessageBoxIcon.Information, MessageDialog.MessageBoxButtons.YesNo).ShowDialog() == true);
        }

        public void Inform(string title, string text, bool isError)
        {
            // The call blocks until the user dismisses the dialog. isError only chooses the error
            // icon.
            Application.Current.Dispatcher.Invoke(() =>
                new MessageDialog(title, text, isError ? MessageDialog.MessageBoxIcon.Error : MessageDialog.MessageBoxIcon.Information, MessageDialog.MessageBoxButtons.OkOnly).ShowDialog());
        }
    }
}

/*
 * Custom message box. The constructor shows only the icon matching the requested kind and removes
 * the buttons that don't apply. One shared click handler maps the clicked button's text to closing
 * the window with a result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace EATray.Views;

/// <summary>
/// Interaction logic for MessageDialog.xaml
/// </summary>
public partial class MessageDialog : Window
{
    public MessageDialog(string title, string text, MessageBoxIcon icon, MessageBoxButtons buttons)
    {
        InitializeComponent();
        tbTitle.Text = title;
        MessageText.Text = text;
        ErrorImage.Visibility = icon == MessageBoxIcon.Error ? Visibility.Visible : Visibility.Collapsed;
        InfoImage.Visibility = icon == MessageBoxIcon.Information ? Visibility.Visible : Visibility.Collapsed;
        WarningImage.Visibility = icon == MessageBoxIcon.Warning ? Visibility.Visible : Visibility.Collapsed;
        if (buttons == MessageBoxButtons.OkOnly)
        {
            // With OkOnly only the OK button remains; any other value keeps Yes and No.
            ButtonPanel.Children.Remove(YesButton);
            ButtonPanel.Children.Remove(NoButton);
        }
        else
        {
            ButtonPanel.Children.Remove(OkButton);
        }
    }

    private void Button_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Content: { } } button)
        {
            return;
        }

        string? content = button.Content.ToString();
        if (string.IsNullOrWhiteSpace(content))
        {
            return;
        }

        // DialogResult can only be set on a window opened with ShowDialog, so the thread's modal
        // state decides whether a result is recorded before closing.
        var isModal = ComponentDispatcher.IsThreadModal;

        // Matching uses the button's content text, ignoring case. "Yes" and "Ok" both count as
        // acceptance, and any text other than these or "No" leaves the window open.
        if (string.Compare("Yes", content, StringComparison.InvariantCultureIgnoreCase) == 0 || string.Compare("Ok", content, StringComparison.InvariantCultureIgnoreCase) == 0)
        {
            if (isModal)
            {
                DialogResult = true;
            }

            Close();
        }
        else if (string.Compare("No", content, StringComparison.InvariantCultureIgnoreCase) == 0)
        {
            if (isModal)
            {
                DialogResult = false;
            }

            Close();
        }
    }

    public enum MessageBoxButtons
    {
        YesNo,
        OkOnly
    }

    public enum MessageBoxIcon
    {
        Information,
        Warning,
        Error
    }
}

using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EATray.Interfaces;
using EATray.Utils;

namespace EATray.Views;

/// <summary>
/// Interaction logic for PasswordDialog.xaml
/// </summary>
public partial class PasswordDialog : Window, INotifyPropertyChanged, IDataErrorInfo
{
    private readonly ICanControlWinSvc _winSvcControl;
    private string _validationMessage;
    private bool _showPassword;

    public PasswordDialog(ICanControlWinSvc winSvcControl)
    {
        InitializeComponent();
        PasswordBox1.PasswordChanged += (_, _) => Password = PasswordBox1.Password;
        // Escape closes without setting DialogResult, so it never counts as a successful unlock.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        };
        _winSvcControl = winSvcControl;
        // The XAML binds Password, ShowPassword, ValidationMessage and RemainingAttempts directly
        // to this window.
        DataContext = this;
        PasswordBox1.Focus();
    }

    /// <summary>
    /// Get the password from the dialog
    /// </summary>
    private string _password = string.Empty;

    public string Password
    {
        get => _password;
        set
        {
            _password = value;
            ValidationMessage = string.Empty; //clear this so the error message container isnt displayed
            OnPropertyChanged(nameof(Password));
        }
    }

    /// <summary>
    /// Swap between passwordbox and a textbox as well as hiding/revealing the password.
    /// </summary>
    public bool ShowPassword
    {
        get => _showPassword;
        set
        {
            _showPassword = value;
            if (_showPassword)
            {
                PasswordBox1.Visibility = Visibility.Collapsed;
                TextBox1.Visibility = Visibility.Visible;
                TextBox1.Focus();
                TextBox1.SelectionStart = TextBox1.Text.Length; //set the cursor at the end of the text, not the start
            }
            else
            {
                PasswordBox1.Visibility = Visibility.Visible;
                TextBox1.Visibility = Visibility.Collapsed;
                // PasswordBox has no public SelectionStart, so SetSelection moves the caret to the
                // end, matching the TextBox branch above.
                PasswordBox1.Password = Password;
                SetSelection(PasswordBox1, Password.Length, 0);
                PasswordBox1.Focus();
            }

            OnPropertyChanged(nameof(ShowPassword));
        }
    }

    public string ValidationMessage
    {
        get => _validationMessage;
        set
        {
            _validationMessage = value;
            OnPropertyChanged(nameof(ValidationMessage));
        }
    }

    /// <summary>
    /// The amount of tries left to enter the correct password.  Note that the Win Svc also track this value for
    /// brute-force protection. This is just to display the count to the user.
    /// </summary>
    public int RemainingAttempts
    {
        // The count lives on the Win Svc control object, not in this dialog, so every dialog
        // sharing that object sees the same value.
        get => _winSvcControl.RemainingAttempts;
        set
        {
            _winSvcControl.RemainingAttempts = value;
            OnPropertyChanged(nameof(RemainingAttempts));
            // IsLocked is derived from RemainingAttempts, so it must be raised whenever the count
            // changes.
            OnPropertyChanged(nameof(IsLocked));
        }
    }

    /// <summary>
    /// If they have entered the amount of tries to unlock anti-tamper, they are locked. Have to wait for it
    /// to reset.
    /// </summary>
    public bool IsLocked => RemainingAttempts < 1;

    /// <summary>
    /// Never assigned, so there is no object-level error; field errors come only from the indexer
    /// below.
    /// </summary>
    public string Error { get; }
    
    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// User has entered their password.  The password is verified against the Win Svc provided hash.
    /// <para>If they have failed several times, we lock the dialog until the time expires to allow access.</para>
    /// <para>To 'unlock' restart the app</para>
    /// </summary>
    private void OkClick(object sender, RoutedEventArgs e)
    {
        // Once locked, OK only closes the dialog: no hash check runs and no attempt is spent.
        if (IsLocked)
        {
            Close();
            return;
        }

        bool isCorrect;
        // Any exception thrown while verifying is treated as a wrong password and spends an
        // attempt like a mismatch.
        try
        {
            //validate the hash
            isCorrect = BCrypt.Net.BCrypt.Verify(Password, _winSvcControl.AntiTamperPasswordHash);
        }
        catch
        {
            isCorrect = false;
        }



        if (isCorrect)
        {
            // Success restores the shared counter to 5; for example, after three failures the
            // count goes from 2 back to 5.
            RemainingAttempts = 5;
            DialogResult = true;
            Close();
        }
        else
        {
            // Decrementing through the setter also updates the service copy and IsLocked. Starting
            // from 5, the fifth wrong entry shows "Attempts left 0" and the next OK just closes.
            RemainingAttempts--;
            ValidationMessage = $"Incorrect password. Attempts left {RemainingAttempts}.";
            if (ShowPassword)
            {
                // Refocus whichever box is currently visible so the user can retype straight away.
                TextBox1.Focus();
            }
            else
            {
                PasswordBox1.Focus();
            }
        }
        // The Password setter cleared ValidationMessage earlier; raising Password again makes the
        // binding re-read the indexer and show the new message.
        OnPropertyChanged(nameof(Password));
    }

    /// <summary>
    /// Don't enter a password.  Cancel out of the dialog 
    /// </summary>
    private void CancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false; 
        Close();
    }

    // hack because PasswordBox.SelectionStart is not defined!
    // https://stackoverflow.com/a/10469529
    private void SetSelection(PasswordBox passwordBox, int start, int length)
    {
        // Select is non-public and found by reflection; if it can't be found, the null-conditional
        // call makes this a no-op.
        passwordBox.GetType().GetMethod("Select", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(passwordBox, new object[] { start, length });
    }

    private void CloseButtonClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void LinkHandler(object sender, RoutedEventArgs e)
    {
        ExecuteLink("https://support.example/articles/tamper-protection-policy-settings");
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern uint ShellExecute(IntPtr hwnd, string strOperation, string strFile, string strParameters, string strDirectory, int nShowCmd);

    private void ExecuteLink(string link)
    {
        // An empty verb lets the shell use the default action for the link; the return value is
        // ignored.
        ShellExecute(IntPtr.Zero, string.Empty, link, string.Empty, string.Empty, 0); //get the web browser open
    }

    public string this[string columnName]
    {
        get
        {
            // Only the Password field can report an error; null for any other field means it is
            // valid.
            if (columnName=="Password")
            {
                return ValidationMessage;
            }

            return null;
        }
    }
}

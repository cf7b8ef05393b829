/*
 * Provides a dialog that checks an entered password against a BCrypt hash held by the
 * service-control object. The attempt counter lives on that object, not in the dialog, so it
 * carries over between dialog instances. A match resets the counter to 5 and closes with
 * DialogResult true. A mismatch clears the input, uses up one attempt and shows how many are left.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EATray.Views
{
    /// <summary>
    /// Interaction logic for PasswordDialog.xaml
    /// </summary>
    public partial class PasswordDialog : Window, INotifyPropertyChanged
    {
        public PasswordDialog(ICanControlWinSvc winSvcControl)
        {
            InitializeComponent();
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                    Close();
            };
            _winSvcControl = winSvcControl;
            DataContext = this;
            // Gives the hidden-text box focus so typing can start at once.
            PasswordBox1.Focus();
        }

        private ICanControlWinSvc _winSvcControl;

        private string _validationMessage;

        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                // Any edit clears the error text left by the last failed attempt.
                ValidationMessage = string.Empty;
                OnPropertyChanged("Password");
            }
        }

        private string _password = string.Empty;
        public bool ShowPassword
        {
            get { return _showPassword; }
            set
            {
                _showPassword = value;
                if (_showPassword)
                {
                    PasswordBox1.Visibility = Visibility.Hidden;
                    TextBox1.Visibility = Visibility.Visible;
                    TextBox1.Focus();
                    // Puts the caret at the end of the visible text instead of the start.
                    TextBox1.SelectionStart = TextBox1.Text.Length;
                }
                else
                {
                    PasswordBox1.Visibility = Visibility.Visible;
                    TextBox1.Visibility = Visibility.Hidden;
                    // Puts the caret after the last character when the view switches back to the
                    // masked box.
                    SetSelection(PasswordBox1, Password.Length, 0);
                    PasswordBox1.Focus();
                }

                OnPropertyChanged("ShowPassword");
            }
        }

        public string ValidationMessage
        {
            get { return _validationMessage; }
            set { _validationMessage = value; OnPropertyChanged("ValidationMessage"); }
        }

        public int RemainingAttempts
        {
            get { return _winSvcControl.RemainingAttempts; }
            // Also raises IsLocked, because that value is derived from this count.
            set { _winSvcControl.RemainingAttempts = value; OnPropertyChanged("RemainingAttempts"); OnPropertyChanged("IsLocked"); }
        }

        public bool IsLocked
        {
            // For example, a count of 1 after one more failure becomes 0, and IsLocked turns true.
            get { return RemainingAttempts < 1; }
        }

        private bool _showPassword;

        // Create the OnPropertyChanged method to raise the event
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        private void OkClick(object sender, RoutedEventArgs e)
        {
            var verified = false;
            try
            {
                // Verify can throw on a malformed hash; the empty catch below counts that as a
                // failed match.
                verified = BCrypt.Net.BCrypt.Verify(Password, _winSvcControl.AntiTamperPasswordHash);
            }
            catch { }
            if (verified)
            {
                RemainingAttempts = 5;
                DialogResult = true;
                Close();
                return;
            }

            // This must come before the message is set, because the Password setter clears
            // ValidationMessage.
            Password = string.Empty;
            RemainingAttempts--;
            ValidationMessage = $"Incorrect password. Attempts left {RemainingAttempts}.";
            if (ShowPassword)
            {
                TextBox1.Focus();
            }
            else
            {
                PasswordBox1.Focus();
            }
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SetSelection(PasswordBox passwordBox, int start, int length)
        {
            // PasswordBox has no public caret API, so its non-public Select method is invoked by
            // reflection; if it isn't found, nothing happens.
            var methodInfo = passwordBox.GetType().GetMethod("Select", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            methodInfo?.Invoke(passwordBox, new object[] { start, length });
        }
    }
}

/*
 * Modal dialog for entering a four-digit passcode in one of two modes chosen at construction. In
 * creation mode a valid entry becomes NewPasscode. In verification mode the entry must equal the
 * saved passcode and NewPasscode is left unset. Submit sets DialogResult to true only on success,
 * which closes the window and makes ShowDialog return true.
 */
using System.Windows;

namespace SolriTor.Settings
{
    public partial class PasscodeWindow : Window
    {
        public string NewPasscode { get; private set; }
        
        private bool isFirstTime;
        private string existingPasscode;

        /// <summary>
        /// firstTime selects creation mode. savedPasscode is only compared in verification mode and
        /// can be omitted in creation mode.
        /// </summary>
        public PasscodeWindow(bool firstTime, string savedPasscode = null)
        {
            InitializeComponent();
            isFirstTime = firstTime;
            existingPasscode = savedPasscode;
            
            if (isFirstTime)
                HeadingText.Text = "Enter New Passcode";
            else
                HeadingText.Text = "Enter Current Passcode";
        }

        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            // Surrounding spaces are trimmed before checking. "0042" passes the pattern below,
            // while "123" or "12a4" fail it.
            string input = PasscodeBox.Password.Trim();
            if (string.IsNullOrEmpty(input))
            {
                ErrorMessage.Text = "Passcode cannot be empty.";
                ErrorMessage.Visibility = Visibility.Visible;
                return;
            }
            
            if (!System.Text.RegularExpressions.Regex.IsMatch(input, "^[0-9]{4}$"))
            {
                ErrorMessage.Text = "Invalid passcode. Passcode must be 4 digits.";
                ErrorMessage.Visibility = Visibility.Visible;
                return;
            }

            // Success here only confirms the current code. Callers open a separate creation dialog
            // to obtain the replacement.
            if (!isFirstTime)
            {
                // Verification mode: compare entered passcode with saved one.
                if (input != existingPasscode)
                {
                    ErrorMessage.Text = "Invalid passcode. Please try again with current Passcode.";
                    ErrorMessage.Visibility = Visibility.Visible;
                    return;
                }
                App.openPanel.Track("passwordChanged", null);
                this.DialogResult = true;
            }
            else
            {
                App.openPanel.Track("newPasswordGenerated", null);
                // For first-time creation, save the new passcode.
                NewPasscode = input;
                this.DialogResult = true;   
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
        
        private void PasscodeBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Any edit hides the last error until the next submit.
            ErrorMessage.Visibility = Visibility.Collapsed;
        }
    }
}

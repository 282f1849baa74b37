/*
 * Shows a four-dot passcode prompt and raises PasscodeValidated once the typed code matches the
 * passcode held by the shared GlobalSettingsViewModel. Each keystroke hides the error and repaints
 * the dots. When the input reaches exactly four characters it is compared, and a mismatch clears
 * the box and shows the error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolriTor.Settings
{
    public partial class AskPasscodePage : UserControl
    {
        public event Action PasscodeValidated;

        public AskPasscodePage()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Set focus to the PasswordBox when the page loads.
            PasscodeBox.Focus();
        }

        private void PasscodeBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            string input = PasscodeBox.Password;
            ErrorMessage.Visibility = Visibility.Collapsed;
            UpdateDots(input.Length);

            if (input.Length == 4)
            {
                ValidatePasscode(input);
            }
        }
        
        /// <summary>
        /// Lights one dot per character. For count 2, Dot1 and Dot2 get the highlight brush and
        /// Dot3 and Dot4 stay gray; any count of 4 or more lights all four.
        /// </summary>
        public void UpdateDots(int count)
        {
            var highlight = 
                new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6767f1"));
            var dimmed = Brushes.Gray;

            Dot1.Fill = count > 0 ? highlight : dimmed;
            Dot2.Fill = count > 1 ? highlight : dimmed;
            Dot3.Fill = count > 2 ? highlight : dimmed;
            Dot4.Fill = count > 3 ? highlight : dimmed;
        }

        private void ValidatePasscode(string input)
        {
            if (input == GlobalSettingsViewModel.Instance.sPasscode)
            {
                PasscodeValidated?.Invoke();
            }
            else
            {
                // Reset the input and show an error.
                PasscodeBox.Password = string.Empty;
                UpdateDots(0);
                // Made visible last because assigning Password above raises PasswordChanged again,
                // which collapses the error, so showing it earlier would be undone.
                ErrorMessage.Visibility = Visibility.Visible;
            }
        }
    }
}

/*
 * Backs the global settings panel, whose controls bind to the shared GlobalSettingsViewModel
 * instance. Info buttons toggle a description text and report the label they belong to through
 * App.openPanel.Track. Setting or changing the passcode runs PasscodeWindow dialogs over a dimmed
 * MainWindow and writes the result into sPasscode. The passcode toggle opens a creation dialog
 * only when no passcode exists yet. The isInitialized flag is set on Loaded and keeps that
 * toggle's handler from acting before then.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SolriTor.Models;

namespace SolriTor.Settings
{
    public partial class GlobalSettings : UserControl
    {
        // Set once the control has loaded
        bool isInitialized = false;
        public GlobalSettings()
        {
            InitializeComponent();
            // Every binding in the panel reads and writes this one shared instance, so changes
            // made here are seen by the other settings views that use Instance.
            DataContext = GlobalSettingsViewModel.Instance;
        }

        /// <summary>
        /// The info handlers share one pattern: flip the description between Visible and Collapsed,
        /// then pass the name "expandSettingInfo" and the label text to Track, whichever way it
        /// flipped.
        /// </summary>
        private void InfoHideTimer_Click(object sender, RoutedEventArgs e)
        {
            // Toggle visibility of description text
            DescriptionText.Visibility = DescriptionText.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
            App.openPanel.Track("expandSettingInfo", new Dictionary<string, object> { { "text", HideTimer.Text } });
        }

        private void InfoLockSettingsTimer_Click(object sender, RoutedEventArgs e)
        {
            // Toggle visibility of description text
            LockSettingsTimerDesc.Visibility = LockSettingsTimerDesc.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
            App.openPanel.Track("expandSettingInfo", new Dictionary<string, object> { { "text", LockSettingsTimer.Text } });
        }

        private void InfoLockSettingsTime_Click(object sender, RoutedEventArgs e)
        {
            // Toggle visibility of description text
            LockSettingsTimeDesc.Visibility = LockSettingsTimeDesc.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
            App.openPanel.Track("expandSettingInfo", new Dictionary<string, object> { { "text", LockSettingsTime.Text } });
        }

        private void InfoLockSettingsPasscode_Click(object sender, RoutedEventArgs e)
        {
            // Toggle visibility of description text
            LockSettingsPasscodeDesc.Visibility = LockSettingsPasscodeDesc.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
            App.openPanel.Track("expandSettingInfo", new Dictionary<string, object> { { "text", LockSettingsPasscodeLabel.Text } });
        }
        
        private void InfoDisableQuit_Click(object sender, RoutedEventArgs e)
        {
            // Toggle visibility of description text
            InfoDisableQuitDesc.Visibility = InfoDisableQuitDesc.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
            App.openPanel.Track("expandSettingInfo", new Dictionary<string, object> { { "text", DisableQuit.Text } });
        }
        
        
        /// <summary>
        /// With no passcode, a single dialog in creation mode supplies the new value. With a
        /// passcode, the first dialog only verifies the current one, since NewPasscode stays unset
        /// in that mode, and a second dialog in creation mode supplies the replacement. Cancelling
        /// either dialog leaves sPasscode unchanged.
        /// </summary>
        private void BtnChangePasscode_Click(object sender, RoutedEventArgs e)
        {
            // Check if passcode is set; if not, it's first-time.
            bool isFirstTime = string.IsNullOrEmpty(GlobalSettingsViewModel.Instance.sPasscode);
            var passcodeWindow = new PasscodeWindow(isFirstTime, GlobalSettingsViewModel.Instance.sPasscode);

            // Get the parent MainWindow and show the overlay
            var mainWin = Window.GetWindow(this) as MainWindow;
            if (mainWin != null)
            {
                mainWin.DimOverlay.Visibility = Visibility.Visible;
                passcodeWindow.Owner = mainWin;
                passcodeWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            
            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as a cancel.
            if (passcodeWindow.ShowDialog() == true)
            {
                if (isFirstTime)
                {
                    GlobalSettingsViewModel.Instance.sPasscode = passcodeWindow.NewPasscode;
                }
                else
                {
                    // Passcode is correct, now show the PasscodeWindow for new passcode
                    var newPasscodeWindow = new PasscodeWindow(true);
                    // This second dialog is owned by the application's main window and gets no
                    // CenterOwner setting, unlike the first.
                    newPasscodeWindow.Owner = Application.Current.MainWindow;
                    if (newPasscodeWindow.ShowDialog() == true)
                    {
                        GlobalSettingsViewModel.Instance.sPasscode = newPasscodeWindow.NewPasscode;
                    }
                }   
            }
            // Reached on every path, so the overlay stays up across both dialogs and is removed
            // whether the user saved or cancelled.
            if (mainWin != null)
            {
                mainWin.DimOverlay.Visibility = Visibility.Collapsed;
            }
        }
        

        /// <summary>
        /// The button label is set in code rather than bound, so it is recomputed each time the
        /// panel becomes visible to match whether sPasscode is empty.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                if (string.IsNullOrEmpty(GlobalSettingsViewModel.Instance.sPasscode))
                {
                    BtnChangePasscode.Content = "Set Passcode";
                }
                else
                {
                    BtnChangePasscode.Content = "Change Passcode";
                }
            }
        }
        
        private void LockSettingsPasscode_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can also fire while the binding restores a saved true value as the control
            // is built. The flag, set only in UserControl_Loaded, keeps that from tracking or
            // opening a dialog.
            if (isInitialized)
            {
                App.openPanel.Track("Passcode", new Dictionary<string, object>
                {
                    { "passcode_setting_enabled", GlobalSettingsViewModel.Instance.bPasscodeSettingEnabled ? "Yes" : "No" }
                });
                bool isFirstTime = string.IsNullOrEmpty(GlobalSettingsViewModel.Instance.sPasscode);

                // An existing passcode means the toggle simply turns on with no prompt. Only the
                // first enable asks the user to create a code.
                if (isFirstTime)
                {
                    var passcodeWindow = new PasscodeWindow(isFirstTime, GlobalSettingsViewModel.Instance.sPasscode);
                    // Get the parent MainWindow and show the overlay
                    var mainWin = Window.GetWindow(this) as MainWindow;
                    if (mainWin != null)
                    {
                        mainWin.DimOverlay.Visibility = Visibility.Visible;
                        passcodeWindow.Owner = mainWin;
                        passcodeWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }

                    // On cancel the toggle is reverted below, which raises Unchecked, so that
                    // handler's Track call runs as well.
                    if (passcodeWindow.ShowDialog() == true)
                    {
                        if (isFirstTime)
                        {
                            GlobalSettingsViewModel.Instance.sPasscode = passcodeWindow.NewPasscode;
                            // Updated here because IsVisibleChanged only refreshes the label when
                            // the panel is shown again.
                            BtnChangePasscode.Content = "Change Passcode";
                        }
                    }
                    else
                    {
                        // User canceled or failed verification; revert the toggle.
                        LockSettingsPasscode.IsChecked = false;
                    }

                    if (mainWin != null)
                    {
                        mainWin.DimOverlay.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }
        
        /// <summary>
        /// Turning the option off only records the state. The stored passcode is kept, so enabling
        /// it again later skips the creation dialog.
        /// </summary>
        private void LockSettingsPasscode_Unchecked(object sender, RoutedEventArgs e)
        {
            App.openPanel.Track("Passcode", new Dictionary<string, object>
            {
                { "passcode_setting_enabled", GlobalSettingsViewModel.Instance.bPasscodeSettingEnabled ? "Yes" : "No" }
            });
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            isInitialized = true;
        }

        private void BtnQuit_Click(object sender, RoutedEventArgs e)
        {
            AppLogger.LogInfo("BtnQuit_Click selected from Global settings");
            // The flag is set on the hosting MainWindow before Shutdown is called. If the control
            // is not hosted in a MainWindow, only Shutdown runs.
            MainWindow? window = Window.GetWindow(this) as MainWindow;
            if (window != null)
            {
                window.bAppQuitting = true;
            }
            Application.Current.Shutdown();
        }
    }
}

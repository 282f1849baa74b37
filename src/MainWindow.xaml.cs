/*
 * Main window of a Windows desktop app that manages pause groups, settings, a passcode and lock
 * screen, and diagnostics. The constructor loads saved data, starts a background scan of installed
 * apps and wires the list, passcode and lock events. Selecting a group swaps a new details view
 * into the right panel and saves data. Visibility changes route the right panel to a passcode
 * prompt, a lock screen or the main content, based on the global settings. Closing the window
 * hides it instead of ending the app, and saves state unless bAppQuitting is set.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System;
using System.Reflection; //EXE Version
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading.Tasks;
using SolriTor.Global;
using SolriTor.PauseShield;
using SolriTor.Services;
using SolriTor.Settings;
using SolriTor.Models;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;

namespace SolriTor
{

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Windows DWM call used by EnableDarkTitleBar to set a title-bar attribute; it needs a
        /// native window handle.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        public PauseShieldDetailsView? detailsView;
        /// <summary>
        /// Window_Closing reads this. While it is false, a close request hides the window and saves
        /// data and settings. When it is true, only the hide happens.
        /// </summary>
        public bool bAppQuitting = false;

        public MainWindow()
        {
            InitializeComponent();
            // Async void and not awaited. The scan continues after the constructor returns, so
            // GlobalData.installedApps is filled later and may still be unset while the window
            // first loads.
            LoadInstalledAppsAsync();
            GlobalData.LoadAllData();
            // Subscribed after LoadAllData, so handlers run against data that is already loaded.
            this.PauseGroupListView.ItemSelected += PauseGroupListView_ItemSelected;
            // Must run before PopulateBrowserStatus, which only reads the detection flags this
            // sets.
            BrowserDetector.CheckBrowsersInstalled();

            AppLogger.LogInfo($"Edge Installed: {BrowserDetector.IsEdgeInstalled}");
            AppLogger.LogInfo($"Chrome Installed: {BrowserDetector.IsChromeInstalled}");
            AppLogger.LogInfo($"Firefox Installed: {BrowserDetector.IsFirefoxInstalled}");
            PopulateBrowserStatus();

            // Placeholder details view with no group bound. ShowPauseShieldDetails replaces it
            // once an item is selected.
            this.DetailsContainer.Content = new PauseShieldDetailsView();

            this.PasscodeControl.PasscodeValidated += OnPasscodeValidated;
            this.LockScreen.UnlockRequested += OnUnlockRequested;
            AppLogger.LogInfo($"MainWindow() initialized");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Selecting the first group at startup makes its details appear without a click.
            this.PauseGroupListView.SelectFirstItem();
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled on every path, so the window object survives and can be shown
            // again.
            e.Cancel = true; // cancel actual window closing
            this.Hide();     // just hide the window
            AppLogger.LogInfo($"MainWindow() Window_Closing");

            if (this.bAppQuitting == false)
            {
                AppLogger.LogInfo($"MainWindow() running in the system tray");
// instead of quitting
                GlobalData.SaveAllData();
                SettingsStorageService.Save(GlobalSettingsViewModel.Instance);
            }
        }

        /// <summary>
        /// Merges two scans into GlobalData.installedApps. Executable entries come first, then
        /// Start Menu shortcuts whose names are not already present. Errors are logged and
        /// installedApps is left unchanged.
        /// </summary>
        private async void LoadInstalledAppsAsync()
        {
            try
            {

                AppLogger.LogInfo($"LoadInstalledAppsAsync() Invoked");

                // Both scans run on the thread pool. After each await, execution returns to the UI
                // thread.
                var apps = await Task.Run(() => InstalledAppScanner.GetInstalledAppsWithExecutables());

                // log a LOT of data from here:
                foreach (var app in apps)
                {
                    AppLogger.LogInfo("✔ APP - " + app.DisplayName + " -> " + app.MainExePath);
                }

                var shortcuts = await Task.Run(() => InstalledAppScanner.ScanStartMenuShortcuts());

                // Case-insensitive name set. With an app "Notepad" already present, a shortcut
                // named "notepad" is skipped. Null names count as empty strings, so a null-named
                // shortcut is dropped once any entry has an empty or null name.
                var seen = new HashSet<string>(apps.Select(a => a.DisplayName ?? string.Empty),
                                               StringComparer.OrdinalIgnoreCase);
                // HashSet.Add returns false for a name already seen. This also drops repeated
                // names among the shortcuts themselves: the first one is kept.
                foreach (var s in shortcuts) if (seen.Add(s.DisplayName ?? string.Empty)) apps.Add(s);

                // Sorted by display name with the default comparer, so null names sort first.
                GlobalData.installedApps = apps.OrderBy(app => app.DisplayName).ToList();

                // log a LOT of data from here:
                foreach (var app in GlobalData.installedApps)
                {
                    AppLogger.LogInfo("✔ " + app.DisplayName + " -> " + app.MainExePath);
                }

            }
            catch (Exception ex)
            {
                AppLogger.LogError("❌ Error loading apps: " + ex.Message);
            }
        }

        // Function to enable dark mode for title bar
        private void EnableDarkTitleBar()
        {
            AppLogger.LogInfo($"EnableDarkTitleBar() Invoked");

            // A handle exists here because this runs from SourceInitialized. Called before that,
            // the handle would be zero.
            var hwnd = new WindowInteropHelper(this).Handle;
            // Passed by reference with its size, as the native call expects a pointer to the
            // value.
            int useDarkMode = 1;

            // Try both attributes for compatibility
            try
            {
                // The return value is discarded, so only thrown exceptions are logged, for example
                // when dwmapi.dll cannot be loaded.
                DwmSetWindowAttribute(hwnd, 20, ref useDarkMode, Marshal.SizeOf(typeof(int))); // newer
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Failed to set dark mode attribute 20: " + ex.Message);
            }

            try
            {
                // Attempted independently of the first call, so one attribute failing does not
                // skip the other.
                DwmSetWindowAttribute(hwnd, 19, ref useDarkMode, Marshal.SizeOf(typeof(int))); // older
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Failed to set dark mode attribute 19: " + ex.Message);
            }
        }

        private void PauseGroupListView_ItemSelected(object sender, (PauseShieldInstance Item, int Index) e)
        {
            AppLogger.LogInfo($"PauseGroupListView_ItemSelected() Invoked");
            // Re-enables the settings button that btnSettings_Click disables.
            btnSettings.IsEnabled = true;
            RightPanelSettings.Visibility = System.Windows.Visibility.Collapsed;
            RightPanelPauseGroups.Visibility = System.Windows.Visibility.Visible;
            ShowPauseShieldDetails(e.Item, e.Index);
            // Data and settings are written to storage on every selection, not only on close.
            GlobalData.SaveAllData();
            SettingsStorageService.Save(GlobalSettingsViewModel.Instance);
        }

        private void ShowPauseShieldDetails(PauseShieldInstance instance, int nIndex)
        {
            AppLogger.LogInfo($"ShowPauseShieldDetails() Invoked on MainWindow - " + instance.GroupName);
            // A new view is built for each selection with the list index and this window. It binds
            // to the chosen group through DataContext.
            var detailsView = new PauseShieldDetailsView(nIndex, this)
            {
                DataContext = instance
            };

            DetailsContainer.Content = detailsView;
        }

        private void Window_SourceInitialized(object? sender, EventArgs e)
        {
            this.EnableDarkTitleBar();
        }
        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            AppLogger.LogInfo($"btnSettings_Click() Invoked on MainWindow");

            RightPanelSettings.Visibility = System.Windows.Visibility.Visible;
            RightPanelPauseGroups.Visibility = System.Windows.Visibility.Collapsed;
            this.btnSettings.IsEnabled = false;
            // The settings button is enabled again only in PauseGroupListView_ItemSelected.
            this.PauseGroupListView.ClearSelection();
        }

        private void ButtonAddGroup_Click(object sender, RoutedEventArgs e)
        {
            AppLogger.LogInfo($"ButtonAddGroup_Click() Invoked on MainWindow");

            // New group with an empty name, enabled, and one limited schedule bucket containing
            // one interval.
            var newGroup = new PauseShieldInstance
            {
                Id = Guid.NewGuid(),
                GroupName = "",
                IsEnabled = true,
                BlockAdultWebsites = false,
                WhiteListed = false,

                PauseTimeIndex = 1,
                UnlockTimeIndex = 4,
                DailyOpenGoalIndex = 4,
                PauseMessageIndex = 1,
                AfterDailyOpenGoal = false,

                ScheduleBucket = { new ScheduleBucket()
                    {
                        Kind=GlobalData.ScheduleKind.Limited,
                        Intervals = { new ScheduleInterval(null, 480, 1200, true, false, "Custom", null)
                            {
                                StartTime = new SpecificTime(8, 0),
                                EndTime = new SpecificTime(20, 0),
                                AlwaysActive = true,
                                AlwaysBlock = false
                            }
                        }
                    }
                }
            };
            // Appended to the shared collection, so the new group is the last item in the list.
            GlobalData.PauseShieldInstances.Add(newGroup);
            this.PauseGroupListView.SelectLastItem();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Acts only when the window becomes visible. Hiding changes nothing.
            if (this.IsVisible)  // window is no longer hidden
            {
                // Passcode prompt wins over the lock screen. A passcode that is enabled but empty
                // falls through to the same lock-settings check as a disabled passcode.
                if (GlobalSettingsViewModel.Instance.bPasscodeSettingEnabled == true)
                {

                    if (!string.IsNullOrEmpty(GlobalSettingsViewModel.Instance.sPasscode))
                    {
                        this.RightLockScreenControlGrid.Visibility = System.Windows.Visibility.Collapsed;
                        this.RightPanelMainContentGrid.Visibility = System.Windows.Visibility.Collapsed;
                        this.RightPanelAskPasscodeGrid.Visibility = System.Windows.Visibility.Visible;
                    }
                    else if (GlobalSettingsViewModel.Instance.bLockSettings == true)
                    {

                        this.RightPanelMainContentGrid.Visibility = System.Windows.Visibility.Collapsed;
                        this.RightLockScreenControlGrid.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        this.RightPanelMainContentGrid.Visibility = System.Windows.Visibility.Visible;
                    }
                }
                else
                {
                    if (GlobalSettingsViewModel.Instance.bLockSettings == true)
                    {
                        this.RightPanelMainContentGrid.Visibility = System.Windows.Visibility.Collapsed;
                        this.RightLockScreenControlGrid.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        this.RightPanelMainContentGrid.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            }
        }

        private void OnPasscodeValidated()
        {
            AppLogger.LogInfo($"OnPasscodeValidated() Invoked on MainWindow");
            // Code to run when the passcode is validated
            this.RightPanelAskPasscodeGrid.Visibility = System.Windows.Visibility.Collapsed;
            // Clears the typed passcode and resets the dot display to zero, so the prompt starts
            // empty next time.
            this.PasscodeControl.PasscodeBox.Password = string.Empty;
            this.PasscodeControl.UpdateDots(0);
            // With lock settings on, a valid passcode leads to the lock screen rather than
            // straight to the content.
            if (GlobalSettingsViewModel.Instance.bLockSettings == true)
            {
              this.RightLockScreenControlGrid.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
               this.RightPanelMainContentGrid.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void OnUnlockRequested()
        {
            AppLogger.LogInfo($"OnUnlockRequested() Invoked on MainWindow");
            // Code to run when the unlock button is clicked
            this.RightLockScreenControlGrid.Visibility = System.Windows.Visibility.Collapsed;
            this.RightPanelMainContentGrid.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Builds a string from the Windows version registry key, e.g. "Windows 10 Pro 2004 (Build
        /// 19045.1234)". A missing value leaves a blank in its place. If the key is absent or
        /// reading throws, it returns "Unknown OS".
        /// </summary>
        private static string GetExactWindowsVersion()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        var productName = key.GetValue("ProductName")?.ToString();    // e.g., "Windows 10 Pro"
                        var releaseId = key.GetValue("ReleaseId")?.ToString();        // e.g., "1903", "2004", etc.
                        var buildNumber = key.GetValue("CurrentBuild")?.ToString();   // e.g., "19045"
                        var ubr = key.GetValue("UBR")?.ToString();                    // Update Build Revision

                        return $"{productName} {releaseId} (Build {buildNumber}.{ubr})";
                    }
                }
            }
            catch
            {
                // Fallback to basic detection
            }

            return "Unknown OS";
        }

        private static string GetCountryCode()
        {
            try
            {
                // Uses the current culture's two-letter ISO language name, upper-cased, so "en"
                // becomes "EN".
                return System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToUpperInvariant();
            }
            catch
            {
                return "XX";
            }
        }

        private void btnFeedback_Click(object sender, RoutedEventArgs e)
        {
            // Assembly version, or "unknown" when it has none.
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
            var osVersion = GetExactWindowsVersion();
            var device = "Windows";
            var country = GetCountryCode();

            var url = "https://feedback-form.example/to/FORM_ID";

            // Each value is URL-encoded, so spaces in the OS string become '+'. The parameters sit
            // after '#', in the URL fragment.
            var finalUrl = $"{url}#app_version={System.Web.HttpUtility.UrlEncode(version)}&os_version={System.Web.HttpUtility.UrlEncode(osVersion)}&device={System.Web.HttpUtility.UrlEncode(device)}&country={System.Web.HttpUtility.UrlEncode(country)}";           
            try
            {
                // UseShellExecute hands the URL to the shell, which opens it in the default
                // browser.
                Process.Start(new ProcessStartInfo { FileName = finalUrl, UseShellExecute = true });
            }
            catch (Exception ex)
            {
              AppLogger.LogError("Failed to launch Feedback URL ",ex);
            }
        }

        /// <summary>
        /// Zips the current log file into a temp file, lets the user pick a destination, copies it
        /// there, then deletes the temp zip. Failures are shown to the user and logged.
        /// </summary>
        private void btnReportABug_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string logFile = AppLogger.GetLogFilePath();
                if (!System.IO.File.Exists(logFile))
                {
                    MessageBox.Show("Log file not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Create a zip in staging
                string stagingZip = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SolritorLogs.zip");
                // ZipArchiveMode.Create opens the file as new and throws if it already exists, so
                // a leftover zip from an earlier run is removed first.
                if (System.IO.File.Exists(stagingZip)) System.IO.File.Delete(stagingZip);

                // The using block disposes the archive before the copy, so the zip is fully
                // written when it is copied.
                using (var zip = System.IO.Compression.ZipFile.Open(stagingZip, System.IO.Compression.ZipArchiveMode.Create))
                {
                    zip.CreateEntryFromFile(logFile, System.IO.Path.GetFileName(logFile));
                }

                // Ask user where to save
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = "SolritorLogs.zip",
                    DefaultExt = ".zip",
                    Filter = "Zip files (*.zip)|*.zip"
                };

                if (dlg.ShowDialog() == true)
                {
                    // Overwrites an existing file at the chosen path.
                    System.IO.File.Copy(stagingZip, dlg.FileName, overwrite: true);
                    MessageBox.Show($"Logs saved at:\n{dlg.FileName}\n\nYou can email them to bugs@helpdesk.example; attaching a screen recording helps us fix issues faster.",
                                    "Logs Saved",
                                    MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // Clean staging
                if (System.IO.File.Exists(stagingZip)) System.IO.File.Delete(stagingZip);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save logs: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                AppLogger.LogError("Error in ReportBug button", ex);
            }
        }

        private void PopulateBrowserStatus()
        {
            // Adds one row with a check-mark icon and the browser name, only for browsers detected
            // as installed.
            void AddBrowserRow(string name, bool isInstalled)
            {
                if (!isInstalled) return;

                var stackPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new System.Windows.Thickness(0, 4, 0, 4)
                };

                var image = new System.Windows.Controls.Image
                {
                    Source = new BitmapImage(new Uri("pack://application:,,,/Images/checkmark_circle.png")),
                    Width = 18,
                    Height = 18,
                    Margin = new System.Windows.Thickness(22, 0, 8, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                var textBlock = new TextBlock
                {
                    Text = name,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 12,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                stackPanel.Children.Add(image);
                stackPanel.Children.Add(textBlock);
                this.BrowserStatusPanel.Children.Add(stackPanel);
            }

            AppLogger.LogError("PopulateBrowserStatus()", null);
            // Remove old dynamic rows (keep first label)
            while (this.BrowserStatusPanel.Children.Count > 1)
                this.BrowserStatusPanel.Children.RemoveAt(1);

            // Rows appear in this fixed order, independent of detection order.
            AddBrowserRow("Google Chrome", BrowserDetector.IsChromeInstalled);
            AddBrowserRow("Microsoft Edge", BrowserDetector.IsEdgeInstalled);
            AddBrowserRow("Mozilla Firefox", BrowserDetector.IsFirefoxInstalled);
        }
    }
}

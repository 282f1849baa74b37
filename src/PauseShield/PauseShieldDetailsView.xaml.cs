/*
 * Edits one pause group from GlobalData.PauseShieldInstances, or shows only a placeholder when
 * built without arguments. The indexed constructor fills the four option lists from GlobalData,
 * builds the app list with the group's own apps first, and binds the time pickers to this view so
 * their hour and minute properties rewrite the group's first schedule interval. The click handlers
 * change the group's site and app collections directly. Deleting removes the group at the index
 * given at construction, saves, puts a placeholder in the main window and selects the list's first
 * row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SolriTor.Global;
using SolriTor.Models;

namespace SolriTor.PauseShield
{
    /// <summary>
    /// Edits one pause group. Without a group it is the placeholder shown before one is selected.
    /// </summary>
    public partial class PauseShieldDetailsView : UserControl
    {
        private readonly int nIndex;
        private readonly MainWindow mainWindow;
        private readonly PauseShieldInstance group;

        public PauseShieldDetailsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Edits the group at nGroupIndex of GlobalData.PauseShieldInstances; the caller sets that
        /// group as DataContext.
        /// </summary>
        public PauseShieldDetailsView(int nGroupIndex, MainWindow window)
        {
            InitializeComponent();
            nIndex = nGroupIndex;
            mainWindow = window;
            group = GlobalData.PauseShieldInstances[nGroupIndex];
            PlaceholderText.Visibility = Visibility.Collapsed;
            EditorPanel.Visibility = Visibility.Visible;

            // Each option is a new TimeOption, so the Custom check in Combo_SelectionChanged
            // matches on Seconds, not on the object.
            PauseTimeCombo.ItemsSource = GlobalData.PauseTimes.Select(nSeconds => new TimeOption { Seconds = nSeconds }).ToList();
            UnlockTimeCombo.ItemsSource = GlobalData.UnlockTimesSeconds.Select(nSeconds => new TimeOption { Seconds = nSeconds }).ToList();
            DailyOpenGoalCombo.ItemsSource = GlobalData.openGoalsList;
            PauseMessageCombo.ItemsSource = GlobalData.PauseShieldMessage;

            // The group's own apps come first, checked; the scan may not have finished yet.
            List<InstalledApp> otherApps = (GlobalData.installedApps ?? new List<InstalledApp>())
                .Where(app => !group.BlockedAppInfo.Any(blocked => string.Equals(blocked.MainExePath, app.MainExePath, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            foreach (InstalledApp app in group.BlockedAppInfo)
            {
                app.IsSelected = true;
            }
            // These are the shared objects from GlobalData.installedApps, so a check mark left
            // from an earlier view is cleared here.
            foreach (InstalledApp app in otherApps)
            {
                app.IsSelected = false;
            }
            AppList.ItemsSource = group.BlockedAppInfo.Concat(otherApps).ToList();

            // The rest of the view binds to the group set by the caller; only the time pickers
            // bind to this view's properties.
            TimePanel.DataContext = this;
        }

        /// <summary>
        /// The schedule's start and end as the time pickers edit them; each change sets a new
        /// StartTime or EndTime, which keeps the interval's minutes in step.
        /// </summary>
        public int StartHour { get => Interval.StartTime.Hour; set => Interval.StartTime = new SpecificTime(value, StartMinute); }
        /// <summary>
        /// The setter reads the current hour before replacing StartTime: at 9:30, setting 45 gives
        /// new SpecificTime(9, 45).
        /// </summary>
        public int StartMinute { get => Interval.StartTime.Minute; set => Interval.StartTime = new SpecificTime(StartHour, value); }
        public int EndHour { get => Interval.EndTime.Hour; set => Interval.EndTime = new SpecificTime(value, EndMinute); }
        public int EndMinute { get => Interval.EndTime.Minute; set => Interval.EndTime = new SpecificTime(EndHour, value); }

        /// <summary>
        /// The group needs at least one bucket holding at least one interval, or every time
        /// property throws.
        /// </summary>
        private ScheduleInterval Interval => group.ScheduleBucket[0].Intervals[0];

        /// <summary>
        /// Shows the box of each list whose "Custom" item is chosen.
        /// </summary>
        private void Combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CustomPauseTimeBox.Visibility = PauseTimeCombo.SelectedItem is TimeOption { Seconds: 99999 } ? Visibility.Visible : Visibility.Collapsed;
            CustomUnlockTimeBox.Visibility = UnlockTimeCombo.SelectedItem is TimeOption { Seconds: 99999 } ? Visibility.Visible : Visibility.Collapsed;
            CustomDailyOpensGoalBox.Visibility = DailyOpenGoalCombo.SelectedItem is OpenGoalOption { Value: 99999 } ? Visibility.Visible : Visibility.Collapsed;
            // The message list's Custom entry is found by position 0, not by value.
            CustomPauseMessageBox.Visibility = PauseMessageCombo.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The custom numbers are parsed with int.Parse, so anything but the digits 0-9 is dropped,
        /// whether typed or pasted.
        /// </summary>
        private void DigitsOnly_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox box = (TextBox)sender;
            // char.IsAsciiDigit keeps only '0' to '9', so other Unicode digits are dropped too.
            string sDigits = new string(box.Text.Where(char.IsAsciiDigit).ToArray());
            // Setting Text raises TextChanged again; that second pass finds nothing to drop and
            // stops here.
            if (sDigits != box.Text)
            {
                box.Text = sDigits;
                // Moves the caret after the last digit once the text is replaced.
                box.CaretIndex = sDigits.Length;
            }
        }

        private void BtnAddSite_Click(object sender, RoutedEventArgs e)
        {
            string sSite = NewSiteBox.Text.Trim();
            if (sSite.Length == 0)
            {
                return;
            }
            AppLogger.LogInfo("BtnAddSite_Click() - " + sSite);
            // No duplicate check: the same site can be added twice.
            group.BlockedSiteInfo.Add(sSite);
            NewSiteBox.Clear();
        }

        private void BtnRemoveSite_Click(object sender, RoutedEventArgs e)
        {
            if (SiteList.SelectedItem is string sSite)
            {
                AppLogger.LogInfo("BtnRemoveSite_Click() - " + sSite);
                // Remove drops only the first matching entry.
                group.BlockedSiteInfo.Remove(sSite);
            }
        }

        private void AppCheckBox_Click(object sender, RoutedEventArgs e)
        {
            InstalledApp app = (InstalledApp)((FrameworkElement)sender).DataContext;
            AppLogger.LogInfo("AppCheckBox_Click() - " + app.DisplayName + " " + app.IsSelected);
            if (app.IsSelected)
            {
                // Add does not check whether the app is already in the list.
                group.BlockedAppInfo.Add(app);
            }
            else
            {
                group.BlockedAppInfo.Remove(app);
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            AppLogger.LogInfo("BtnDelete_Click() - " + group.GroupName);
            // The list view shows this same collection, so its row goes away too.
            GlobalData.PauseShieldInstances.RemoveAt(nIndex);
            GlobalData.SaveAllData();
            mainWindow.DetailsContainer.Content = new PauseShieldDetailsView();
            // With no groups left this does nothing, and the placeholder stays.
            mainWindow.PauseGroupListView.SelectFirstItem();
        }
    }
}

/*
 * Blocks an app the user tried to open behind a window showing today's open count, a row of dots
 * for remaining opens and an unlock button. ShowPauseWindow fills the window from its arguments
 * and the shared count in GlobalData._opens, sends a tracking event and shows it. Clicking unlock
 * counts one more open and starts a one-second DispatcherTimer. When the countdown reaches zero
 * the window hides, AppAllowanceService.AllowAppTemporarily allows the app for the unlock time,
 * and the paused window is brought to the foreground. Closing instead hides the window and
 * minimizes the paused window.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using SolriTor.Global;
using SolriTor.Models;
using SolriTor.Services;

namespace SolriTor.PauseShield
{
    /// <summary>
    /// Interaction logic for PauseWindow.xaml
    /// </summary>
    public partial class PauseWindow : Window
    {
        #region Constants

        private const int SW_MINIMIZE = 6;
        private const int SW_RESTORE = 9;

        #endregion

        #region Win API

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        #endregion

        /// <summary>
        /// Title of the blocked app, which is also the key for its daily open count.
        /// </summary>
        string sAppTitle = "";
        IntPtr hWndWindowPaused = IntPtr.Zero;

        /// <summary>
        /// Seconds left in the countdown; ShowPauseWindow sets it and each tick lowers it, so it
        /// only returns to the full value on the next showing.
        /// </summary>
        int nUnlockSeconds = 5;
        int nUnlockForTime = 1;
        DispatcherTimer? countdownTimer;

        // Base text for the button
        private const string BaseButtonText = "Unlock in {0} seconds...";
        private bool isCountdownActive = false;

        int totalDots = 0; // Store total dots count globally

        public PauseWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Every call refills all text, visibility and the dot row, so one window instance can be
        /// reused for successive blocked apps.
        /// </summary>
        public void ShowPauseWindow(IntPtr hWnd, string AppTitle, string sPauseMessage, int nApplicationOpens,
            int nUnlockInSeconds, int nUnlockTime, bool bAlwaysBlock = false, bool bAfterDailyOpenGoals = false)
        {
            sAppTitle = AppTitle;

            AccessMessage.Text = "You're trying to access: " + sAppTitle;
            AppLogger.LogInfo("ShowPauseWindow() - " + AccessMessage.Text);
            PauseMessage.Text = sPauseMessage;
            // This is today's count before the open is registered, because the unlock click adds
            // to it.
            int nAppOpenCount = GlobalData._opens.GetAppOpenCount(sAppTitle);
            App.openPanel.Track("shieldActionBlocked", new Dictionary<string, object>
            {
                { "type", "app" },
                { "isTimeLimited", false },
                { "isBlocked", new Dictionary<string, object>
                    {
                        { "AppTitle", AppTitle },
                        { "message", sPauseMessage },
                        { "todaysOpens", nAppOpenCount },
                        { "pauseTimeSeconds", nUnlockInSeconds },
                        { "unlockTimeSeconds", nUnlockTime }
                    }
                }
            });            

            // The over-limit image and the dots of an earlier showing are cleared first.
            Stones.Source = null;
            // When nApplicationOpens is 999, only the raw open count is shown and the dot row is
            // emptied; any other value is compared with today's count.
            if (nApplicationOpens == 999)
            {
                ApplicationOpens.Text = sAppTitle + " Opens: " + nAppOpenCount.ToString();
                DotsPanel.Children.Clear();
            }
            else
            {
                // Example: an allowance of 5 with 7 opens gives nRemaining -2, the text "App: 7
                // (+2)" and the over-limit image, while 2 opens gives "App: 3/5 left".
                int nRemaining = nApplicationOpens - nAppOpenCount;
                if (nRemaining < 0)
                {
                    AppLogger.LogInfo("ShowPauseWindow() nRemaining < 0 - ");
                    ApplicationOpens.Text = sAppTitle + ": " + nAppOpenCount.ToString() + " (+" + (nRemaining * -1).ToString() + ")";
                    Uri iconUri = new Uri("pack://application:,,,/Images/15_animation_frame_blue.png", UriKind.Absolute);
                    Stones.Source = new BitmapImage(iconUri);
                }
                else
                {
                    ApplicationOpens.Text = sAppTitle + ": " + nRemaining.ToString() + "/" + nApplicationOpens.ToString() + " left";
                }
                AppLogger.LogInfo("ShowPauseWindow() ApplicationOpens.Text - " + ApplicationOpens.Text);
                totalDots = nApplicationOpens; // Store total dots count
                UpdateDots(nAppOpenCount);

            }

            hWndWindowPaused = hWnd;
            nUnlockSeconds = nUnlockInSeconds;
            nUnlockForTime = nUnlockTime;

            // Subscribed on each showing; PerformAction and BtnClose_Click unsubscribe before
            // hiding, keeping one handler attached per showing.
            this.IsVisibleChanged += Window_IsVisibleChanged;

            // The unlock button is hidden when the app is always blocked, or when after-goal
            // blocking is on and today's opens have reached the allowance, leaving no way to
            // unlock from this window.
            if ( bAlwaysBlock || ( bAfterDailyOpenGoals && ( nAppOpenCount >= nApplicationOpens ) ) )
            {
                StrictBlockMessage.Text = "Strict Blocked: " + sAppTitle;
                StrictBlockMessage.Visibility = Visibility.Visible; 
                BtnUnlock.Visibility = Visibility.Collapsed;
            }
            else
            {
                StrictBlockMessage.Visibility = Visibility.Collapsed;
                BtnUnlock.Visibility = Visibility.Visible;

            }
            UpdateButtonText();
            Show();
        }

        /// <summary>
        /// Hiding stops any running countdown; showing again with no countdown running re-enables
        /// the button and refreshes its text.
        /// </summary>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible)
            {
                StopCountdown(false);
                return;
            }

            if (!isCountdownActive)
            {
                UpdateButtonText();
                BtnUnlock.IsEnabled = true;
            }
        }

        /// <summary>
        /// The open is counted when unlock is clicked, before the countdown finishes, so closing
        /// mid-countdown still counts it. Any earlier timer is stopped first so two timers never
        /// tick at once.
        /// </summary>
        private void BtnUnlock_Click(object sender, RoutedEventArgs e)
        {
            AppLogger.LogInfo("ShowPauseWindow() BtnUnlock_Click ");
            StopCountdown(false);
            // Disable the button and start the countdown
            isCountdownActive = true;
            BtnUnlock.IsEnabled = false;

            // Start countdown timer
            countdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            countdownTimer.Tick += CountdownTimer_Tick;
            countdownTimer.Start();

            // Increment the count for this app
            GlobalData._opens.RegisterAppOpen(sAppTitle);

            UpdateButtonText();
        }

        /// <summary>
        /// The timer is stopped, its handler detached and the reference dropped. Only when reset is
        /// true is the button re-enabled and its text refreshed.
        /// </summary>
        private void StopCountdown(bool reset)
        {
            if (countdownTimer != null)
            {
                countdownTimer.Stop();
                countdownTimer.Tick -= CountdownTimer_Tick;
                countdownTimer = null;
            }

            if (reset)
            {
                BtnUnlock.IsEnabled = true;
                UpdateButtonText();
            }

            isCountdownActive = false;
        }

        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            nUnlockSeconds -= 1;
            UpdateButtonText();
            // At zero the timer is stopped and the button reset before the unlock is carried out.
            if (nUnlockSeconds <= 0)
            {
                StopCountdown(true);
                PerformAction();
            }
        }

        private void UpdateButtonText()
        {
            BtnUnlock.Content = string.Format(BaseButtonText, nUnlockSeconds);
        }

        /// <summary>
        /// Hides the window, asks AppAllowanceService to allow the paused app for nUnlockForTime,
        /// then brings its window forward if a handle was given.
        /// </summary>
        private void PerformAction()
        {
            StopCountdown(false);

            // Unsubscribing before Hide keeps the hide from running the visibility handler, and
            // the next ShowPauseWindow adds it back only once.
            this.IsVisibleChanged -= Window_IsVisibleChanged;
            Hide();

            AppAllowanceService.AllowAppTemporarily(hWndWindowPaused, sAppTitle, nUnlockForTime, false);
            
            if (hWndWindowPaused != IntPtr.Zero)
                SetForegroundWindow(hWndWindowPaused);

        }

        /// <summary>
        /// Dismisses the window without granting an allowance and minimizes the paused window with
        /// the standard ShowWindow minimize command.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            StopCountdown(false);
            this.IsVisibleChanged -= Window_IsVisibleChanged;
            Hide();

            if (hWndWindowPaused != IntPtr.Zero)
                ShowWindow(hWndWindowPaused, SW_MINIMIZE);
        }

        #region Update Dots Panel

        /// <summary>
        /// Draws one filled dot per remaining open, followed by one outlined dot per used open.
        /// Example: totalDots 5 and filledCount 2 give three filled dots, then two outlined.
        /// </summary>
        private void UpdateDots(int filledCount)
        {
            // Clear the panel to reset any dots
            DotsPanel.Children.Clear();

            // Calculate the number of remaining opens
            int emptyCount = totalDots - filledCount;

            // Ensure no negative values
            if (emptyCount < 0)
            {
                // Over the allowance, for example 7 opens of 5, all five dots are drawn outlined
                // and none filled.
                filledCount = totalDots;
                emptyCount = 0;
            }

            // Add filled dots for the remaining opens first
            for (int i = 0; i < emptyCount; i++)
            {
                DotsPanel.Children.Add(CreateDot(true));
            }

            // Add outlined dots for the used opens after
            for (int i = 0; i < filledCount; i++)
            {
                DotsPanel.Children.Add(CreateDot(false));
            }
        }

        /// <summary>
        /// A 9-pixel circle with a white outline, solid white when isFilled is true.
        /// </summary>
        private Ellipse CreateDot(bool isFilled)
        {
            return new Ellipse
            {
                Width = 9,
                Height = 9,
                Stroke = Brushes.White,  // Outline color is white
                StrokeThickness = 2,     // Thickness of the outline
                Fill = isFilled ? Brushes.White : Brushes.Transparent, // Fill in white or keep transparent
                Margin = new Thickness(3, 0, 3, 0) // Adjust the margin for spacing
            };
        }

        #endregion
    }
}

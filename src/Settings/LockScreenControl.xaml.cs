using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SolriTor.Settings
{
    public partial class LockScreenControl : UserControl
    {
        // Event to notify when the unlock action should occur.
        public event Action UnlockRequested;
        
        private DispatcherTimer _timer;
        /// <summary>
        /// Counts down one per tick; with the 15 s option the unlock is requested on the 15th tick.
        /// </summary>
        private double _remainingSeconds;

        public LockScreenControl()
        {
            InitializeComponent();
            
            // Start the countdown when the control becomes visible.
            this.IsVisibleChanged += LockScreenControl_IsVisibleChanged;
        }

        private void LockScreenControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                // Start or restart the countdown when the control is shown.
                StartCountdown();
            }
            else
            {
                // Stop the timer when the control is hidden.
                StopCountdown();
            }
        }

        
        
        /// <summary>
        /// Stops any running timer first so a restart never leaves two timers ticking.
        /// </summary>
        public void StartCountdown()
        {
            // Ensure any existing timer is stopped.
            StopCountdown();
            
            // Uses the list indexer, which throws for an out-of-range index, unlike SelectedTime.
            _remainingSeconds = GlobalSettingsViewModel.Instance
                .LockSettingsTimes[GlobalSettingsViewModel.Instance.SelectedTimeIndex].Seconds;
            
            CountdownText.Text = $"Disabled for {_remainingSeconds}s";
            
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            // DispatcherTimer ticks on the UI thread, so CountdownText can be set directly.
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            _remainingSeconds -= 1;
            CountdownText.Text = $"Disabled for {_remainingSeconds}s";

            // Uses <= so a zero or negative start value still unlocks on the first tick.
            if (_remainingSeconds <= 0)
            {
                StopCountdown();
                // Raise the event to request unlocking.
                UnlockRequested?.Invoke();
            }
        }

        private void StopCountdown()
        {
            if (_timer != null)
            {
                _timer.Stop();
                // Detached and dropped so a stopped timer cannot tick again into this handler.
                _timer.Tick -= Timer_Tick;
                _timer = null;
            }
        }
    }
}

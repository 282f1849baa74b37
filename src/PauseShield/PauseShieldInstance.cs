using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolriTor.Models;

namespace SolriTor.PauseShield
{
    /// <summary>
    /// One pause group: the sites and desktop apps it pauses, its schedule and how a pause runs.
    /// The index properties point into the lists of GlobalData.
    /// </summary>
    public class PauseShieldInstance : INotifyPropertyChanged
    {
        #region Instance Fields

        private Guid _id;
        private string _groupName;
        private bool _isEnabled;
        private bool _blockAdultWebsites;
        private bool _whiteListed;
        private int _pauseTimeIndex;
        private int _unlockTimeIndex;
        private int _dailyOpenGoalIndex;
        private int _pauseMessageIndex;
        private bool _afterDailyOpenGoal;
        private string _customPauseMessage;
        private string _customPauseTime;
        private string _customUnlockTime;
        private string _customDailyOpensGoal;

        #endregion

        #region Instance Properties

        public Guid Id { get => _id; set => SetField(ref _id, value); }

        public string GroupName { get => _groupName; set => SetField(ref _groupName, value); }

        public bool IsEnabled { get => _isEnabled; set => SetField(ref _isEnabled, value); }

        public bool BlockAdultWebsites { get => _blockAdultWebsites; set => SetField(ref _blockAdultWebsites, value); }

        /// <summary>
        /// When true, only the sites in BlockedSiteInfo are allowed.
        /// </summary>
        public bool WhiteListed { get => _whiteListed; set => SetField(ref _whiteListed, value); }

        /// <summary>
        /// Site terms, matched against the host of the address.
        /// </summary>
        public ObservableCollection<string> BlockedSiteInfo { get; } = new ObservableCollection<string>();

        /// <summary>
        /// The desktop apps this group pauses.
        /// </summary>
        public ObservableCollection<InstalledApp> BlockedAppInfo { get; } = new ObservableCollection<InstalledApp>();

        /// <summary>
        /// Index into GlobalData.PauseTimes.
        /// </summary>
        public int PauseTimeIndex { get => _pauseTimeIndex; set => SetField(ref _pauseTimeIndex, value); }

        /// <summary>
        /// Index into GlobalData.UnlockTimesSeconds.
        /// </summary>
        public int UnlockTimeIndex { get => _unlockTimeIndex; set => SetField(ref _unlockTimeIndex, value); }

        /// <summary>
        /// Index into GlobalData.openGoalsList.
        /// </summary>
        public int DailyOpenGoalIndex { get => _dailyOpenGoalIndex; set => SetField(ref _dailyOpenGoalIndex, value); }

        /// <summary>
        /// Index into GlobalData.PauseShieldMessage; 0 is "Custom" and uses CustomPauseMessage.
        /// </summary>
        public int PauseMessageIndex { get => _pauseMessageIndex; set => SetField(ref _pauseMessageIndex, value); }

        public bool AfterDailyOpenGoal { get => _afterDailyOpenGoal; set => SetField(ref _afterDailyOpenGoal, value); }

        public string CustomPauseMessage { get => _customPauseMessage; set => SetField(ref _customPauseMessage, value); }

        /// <summary>
        /// Seconds, as text.
        /// </summary>
        public string CustomPauseTime { get => _customPauseTime; set => SetField(ref _customPauseTime, value); }

        /// <summary>
        /// Minutes, as text.
        /// </summary>
        public string CustomUnlockTime { get => _customUnlockTime; set => SetField(ref _customUnlockTime, value); }

        public string CustomDailyOpensGoal { get => _customDailyOpensGoal; set => SetField(ref _customDailyOpensGoal, value); }

        public ObservableCollection<ScheduleBucket> ScheduleBucket { get; } = new ObservableCollection<ScheduleBucket>();

        #endregion

        #region Implementation of INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}

/*
 * Holds the global settings as one lazily created shared instance that raises PropertyChanged for
 * WPF bindings. Each setter stores the value and notifies only when it differs, so reassigning the
 * same value has no side effects. Two setters do more: SelectedTimeIndex also calls Track and
 * notifies the computed SelectedTime, and bLaunchAtLogin adds or removes a value under the current
 * user's Run registry key. SettingsStorageService fills this object from JSON through these same
 * setters.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using System.Reflection;
using System.ComponentModel;
using SolriTor.Models;

namespace SolriTor.Settings
{
    public class GlobalSettingsViewModel : INotifyPropertyChanged
    {
        // Singleton instance
        private static GlobalSettingsViewModel _instance;
        /// <summary>
        /// Created on first read and returned unchanged afterwards. Every caller shown reaches the
        /// settings through this property.
        /// </summary>
        public static GlobalSettingsViewModel Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new GlobalSettingsViewModel();
                }
                return _instance;
            }
        }

        /// <summary>
        /// The lock durations in seconds, from 15 up to 10800. Only the chosen position is stored,
        /// as SelectedTimeIndex; for example, index 4 means 120 seconds.
        /// </summary>
        public List<TimeOption> LockSettingsTimes { get; } = new List<TimeOption>
        {
            new TimeOption { Seconds = 15 },
            new TimeOption { Seconds = 30 },
            new TimeOption { Seconds = 45 },
            new TimeOption { Seconds = 60 },
            new TimeOption { Seconds = 120 },
            new TimeOption { Seconds = 300 },
            new TimeOption { Seconds = 600 },
            new TimeOption { Seconds = 900 },
            new TimeOption { Seconds = 1800 },
            new TimeOption { Seconds = 3600 },
            new TimeOption { Seconds = 7200 },
            new TimeOption { Seconds = 10800 }
        };

        /// <summary>
        /// SelectedTimeIndex is already 0, so that assignment changes nothing and sends no Track
        /// call. bLaunchAtLogin moves from false to true, so every construction writes the Run
        /// registry value, including the one Json.NET performs when loading.
        /// </summary>
        public GlobalSettingsViewModel()
        {
            SelectedTimeIndex = 0; // default to the first item
            bLaunchAtLogin = true;
        }

        private int _selectedTimeIndex;
        public int SelectedTimeIndex
        {
            get => _selectedTimeIndex;
            set
            {
                if (_selectedTimeIndex != value)
                {
                    _selectedTimeIndex = value;
                    App.openPanel.Track("globalSettingslockSettingsTimesIndex", new Dictionary<string, object> { { "index", value } });
                    OnPropertyChanged();
                    // SelectedTime is computed from the index, so its bindings need their own
                    // notification.
                    OnPropertyChanged(nameof(SelectedTime)); // Update the computed property
                }
            }
        }

        public TimeOption? SelectedTime
        {
            // ElementAtOrDefault yields null for an index outside 0 to 11 instead of throwing.
            get => LockSettingsTimes.ElementAtOrDefault(SelectedTimeIndex);
        }

        
        private bool _bLockSettings;
        public bool bLockSettings
        {
            get => _bLockSettings;
            set
            {
                if (_bLockSettings != value)
                {
                    _bLockSettings = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool _bHideUnlockTimer;
        public bool bHideUnlockTimer
        {
            get => _bHideUnlockTimer;
            set
            {
                if (_bHideUnlockTimer != value)
                {
                    _bHideUnlockTimer = value;
                    OnPropertyChanged();
                }
            }
        }
        
        private bool _bLaunchAtLogin;
        public bool bLaunchAtLogin
        {
            get => _bLaunchAtLogin;
            set
            {
                if (_bLaunchAtLogin != value)
                {
                    _bLaunchAtLogin = value;
                    OnPropertyChanged();
                    // Update the registry when the property changes
                    SetLaunchAtLogin(_bLaunchAtLogin);
                }
            }
        }
        
        private bool _bPasscodeSettingEnabled;
        public bool bPasscodeSettingEnabled
        {
            get => _bPasscodeSettingEnabled;
            set
            {
                if (_bPasscodeSettingEnabled != value)
                {
                    _bPasscodeSettingEnabled = value;
                    OnPropertyChanged();
                }
            }
        }
        
        private bool _bDisableQuit;
        public bool bDisableQuit
        {
            get => _bDisableQuit;
            set
            {
                if (_bDisableQuit != value)
                {
                    _bDisableQuit = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _sPasscode;
        /// <summary>
        /// Empty or null means no passcode has been set, which is the check the settings panel uses
        /// to pick between the create and change flows.
        /// </summary>
        public string sPasscode
        {
            get => _sPasscode;
            set
            {
                if (_sPasscode != value)
                {
                    _sPasscode = value;
                    OnPropertyChanged();
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        
        private void SetLaunchAtLogin(bool shouldLaunch)
        {
            string appName = "SolriTor";
            string runKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // The running exe; the assembly's own location is a .dll, or empty in a single-file build.
            string executablePath = System.Environment.ProcessPath;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(runKeyPath, true))
            {
                if (shouldLaunch)
                {
                    key.SetValue(appName, executablePath);
                }
                else
                {
                    // The false argument makes removing an absent value a no-op instead of an
                    // error.
                    key.DeleteValue(appName, false);
                }
            }
        }
    }
}

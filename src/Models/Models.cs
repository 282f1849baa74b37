/*
 * Holds the data models and shared static state for an app that pauses chosen programs or sites
 * behind a countdown and a schedule. Small option types turn sentinel numbers into picker labels.
 * PauseAppConfig counts a paused window down to zero and raises change events for its bound time
 * text. SingleInstanceController uses a named system event so that a second launch brings the
 * first one's window forward. OpenPanelClient queues tracking events and posts them from a
 * background loop, putting failed sends back in the queue. ScheduleInterval keeps a minute-based
 * range and a seven-day mask in step with SpecificTime values, and GlobalData uses the first
 * interval to decide whether a PauseShieldInstance is active now.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SolriTor.Global;
using SolriTor.Models;
using SolriTor.PauseShield;
using SolriTor.Properties;
using SolriTor.Services;
using static SolriTor.Global.GlobalData;
using static SolriTor.Logic.RunningAppManager;

namespace SolriTor.Models
{
    /// <summary>
    /// Labels a duration in seconds for a picker, and shows that label wherever the object is
    /// turned into a string.
    /// </summary>
    public class TimeOption
    {
        public double Seconds { get; set; }

        public string Label => FormatLabel(Seconds);

        private string FormatLabel(double seconds)
        {
            // 99999 is the sentinel for the custom entry and is checked first, so it never reaches
            // the minute formatting below.
            if (seconds == 99999)
                return "Custom...";

            // Values under one minute stay in seconds, for example 45 gives "45 seconds".
            if (seconds < 60)
                return $"{seconds} seconds";

            // Only whole minutes switch units: 60 gives "1 minute" and 120 gives "2 minutes",
            // while 90 fails the modulo test and drops through to "90 seconds".
            if (seconds % 60 == 0)
            {
                double m = seconds / 60;
                return m == 1 ? "1 minute" : $"{m} minutes";
            }

            return $"{seconds} seconds";
        }

        public override string ToString() => Label;
    }
    /// <summary>
    /// Labels an open-count goal for a picker, with two sentinels: 99999 for the custom entry and
    /// 999 for the awareness-only choice.
    /// </summary>
    public class OpenGoalOption
    {
        public int Value { get; set; }

        public string Label => FormatLabel(Value);

        /// <summary>
        /// Checks run from the most specific value to the general one, so 1 gets the singular form
        /// and any other value, such as 7, gives "7 opens".
        /// </summary>
        private string FormatLabel(int value)
        {
            if (value == 99999)
                return "Custom...";
            if (value == 1)
                return "1 open";
            if (value == 999)
                return "Staying aware.";
            return $"{value} opens";
        }

        public override string ToString() => Label;
    }

    /// <summary>
    /// Countdown state for one paused window or URL, bound to the UI through property change
    /// events.
    /// </summary>
    public class PauseAppConfig : System.ComponentModel.INotifyPropertyChanged
    {
        #region Instance Fields

        /// <summary>
        /// Backing field, so the setter can skip the change events when the value is the same.
        /// </summary>
        private int _remainingSeconds;

        #endregion

        #region Instance Properties

        /// <summary>
        /// Name of the application
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Whether the configuration is for a url
        /// </summary>
        public bool IsUrl { get; set; }

        /// <summary>
        /// How long the app is paused for
        /// </summary>
        public int AllowedTimeSeconds { get; set; }

        /// <summary>
        /// The time that will pause be unlocked
        /// </summary>
        public DateTime UnlockTime { get; set; }

        /// <summary>
        /// The Window Handle for this paused instance
        /// </summary>
        public IntPtr hWndWindowPaused { get; set; }

        /// <summary>
        /// Countdown value in seconds
        /// </summary>
        public int RemainingSeconds
        {
            get => _remainingSeconds;
            set
            {
                // Raises DisplayTime as well as RemainingSeconds, because DisplayTime is computed
                // from this value and has no setter of its own to raise it.
                if (_remainingSeconds != value)
                {
                    _remainingSeconds = value;
                    OnPropertyChanged(nameof(RemainingSeconds));
                    OnPropertyChanged(nameof(DisplayTime));
                }
            }
        }

        /// <summary>
        /// Human-readable display of remaining time
        /// </summary>
        public string DisplayTime
        {
            get
            {
                // Above a minute, minutes are rounded up, so 125 seconds gives ceil(2.08) = 3,
                // shown as "3 mins". Values 16 to 60 show "<1 min". At 15 and below the raw
                // seconds are shown, such as "10s".
                if (RemainingSeconds > 60)
                {
                    int minutes = (int)Math.Ceiling(RemainingSeconds / 60.0);
                    return $"{minutes} min{(minutes > 1 ? "s" : "")}";
                }
                else if (RemainingSeconds > 15)
                {
                    return "<1 min";
                }
                else
                {
                    return $"{RemainingSeconds}s";
                }
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// The unlock time and the countdown both start from allowedTimeSeconds, and the
        /// constructor sets the property, so the change events fire even though nothing is
        /// listening yet.
        /// </summary>
        public PauseAppConfig(IntPtr hWnd, string name, int allowedTimeSeconds, bool bIsURL = false)
        {
            hWndWindowPaused = hWnd;
            Name = name;
            AllowedTimeSeconds = allowedTimeSeconds;
            // UnlockTime is fixed once, from local time, and Decrement never changes it.
            UnlockTime = DateTime.Now.AddSeconds(allowedTimeSeconds);
            RemainingSeconds = allowedTimeSeconds;
            IsUrl = bIsURL;
        }

        #endregion

        #region Instance Methods
        /// <summary>
        /// Decrements remaining time and returns whether it is still active
        /// </summary>
        public bool Decrement()
        {
            // Returns false once the count reaches zero. Calling again keeps lowering the count
            // below zero and keeps returning false.
            RemainingSeconds--;
            return RemainingSeconds > 0;
        }
        #endregion

        #region Implementation of INotifyPropertyChanged

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }

    /// <summary>
    /// One installed application as shown in a selection list. Only IsSelected raises change
    /// events.
    /// </summary>
    public class InstalledApp : INotifyPropertyChanged
    {
        #region Instance Fields
        private bool _isSelected;
        #endregion

        #region Instance Properties
        public string DisplayName { get; set; }
        public string MainExePath { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add related executables without a null check.
        /// </summary>
        public List<string> RelatedExecutables { get; set; } = new List<string>();
        public string IconFilePath { get; set; }
        #endregion

        #region Implementation of INotifyPropertyChanged
        /// <summary>
        /// Notifies only on a real change, so a checkbox binding that sets the same value raises no
        /// extra event.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }

    /// <summary>
    /// Keeps one running instance per user session. A later launch signals a named event, and the
    /// first instance answers by restoring its main window.
    /// </summary>
    public static class SingleInstanceController
    {
        /// <summary>
        /// Every process opens the same event by this name, which is what lets a second launch
        /// reach the first.
        /// </summary>
        private const string EventName = "SolriTor_SingleInstanceEvent";
        private static EventWaitHandle _eventWaitHandle;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private const int SW_RESTORE = 9;

        public static bool Initialize(bool createdNew)
        {
            // Both the first and later instances open the handle. AutoReset means each Set
            // releases one registered wait and then clears again.
            _eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);

            // The caller reports whether this process is the first instance. Only that process
            // listens for the signal.
            if (createdNew)
            {
                // The wait is re-armed after each signal (executeOnlyOnce is false) and never
                // times out, so every later launch is handled. The callback runs on a pool thread,
                // so the window work is sent to the UI dispatcher.
                ThreadPool.RegisterWaitForSingleObject(_eventWaitHandle, (state, timedOut) =>
                {
                    Application.Current?.Dispatcher.BeginInvoke(new Action(BringToForeground));
                }, null, Timeout.Infinite, false);

                return true;
            }
            else
            {
                // A later instance signals the first one and returns false, so the caller can shut
                // this process down.
                _eventWaitHandle.Set();
                return false;
            }
        }

        /// <summary>
        /// Runs on the UI thread, through the dispatcher, because it reads
        /// Application.Current.MainWindow and its Win32 handle.
        /// </summary>
        private static void BringToForeground()
        {
            var window = Application.Current?.MainWindow;
            if (window == null) return;

            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;

            // A minimized window is restored first with SW_RESTORE, because bringing it to the
            // front alone would leave it minimized.
            if (IsIconic(handle))
            {
                ShowWindow(handle, SW_RESTORE);
            }

            SetForegroundWindow(handle);
        }
    }
    /// <summary>
    /// Sends identify and track events to an HTTP endpoint from a background loop, so callers never
    /// wait on the network. Events wait in a concurrent queue until the loop posts them.
    /// </summary>
    public class OpenPanelClient : IDisposable
    {
        private readonly string _endpointUrl;
        private readonly string _clientId;
        private readonly string _clientSecret;
        /// <summary>
        /// One HttpClient is shared by every request for the client's lifetime and is disposed in
        /// Dispose.
        /// </summary>
        private readonly HttpClient _httpClient;

        public string ProfileId { get; private set; }

        /// <summary>
        /// Items are anonymous objects with type and payload members, read back by
        /// ProcessQueueAsync through dynamic.
        /// </summary>
        private readonly ConcurrentQueue<object> _eventQueue = new ConcurrentQueue<object>();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly Task _backgroundWorker;

        /// <summary>
        /// The background worker starts as soon as the object is built, so Dispose must be called
        /// to stop it.
        /// </summary>
        public OpenPanelClient(string endpointUrl, string clientId, string clientSecret)
        {
            // Trims a trailing slash so that appending "/track" later does not produce a double
            // slash.
            _endpointUrl = endpointUrl.TrimEnd('/');
            _clientId = clientId;
            _clientSecret = clientSecret;
            _httpClient = new HttpClient();

            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Start background process
            _backgroundWorker = Task.Run(() => ProcessQueueAsync(_cts.Token));
        }

        /// <summary>
        /// Reuses the GUID stored in user settings, or makes and saves one on the first run, so the
        /// same profile id is sent across sessions. Track throws unless this, or some other code,
        /// has set ProfileId first.
        /// </summary>
        public void LoadOrCreateAnonymousId()
        {
            string id = Properties.Settings.Default.AnonymousId;
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
                Properties.Settings.Default.AnonymousId = id;
                Properties.Settings.Default.Save();
            }
            ProfileId = id;
        }

        /// <summary>
        /// Records an identity event. This is queued and sent in the background.
        /// </summary>
        public void Identify(Dictionary<string, object> traits = null)
        {
            // Unlike Track, this does not check ProfileId, so the queued payload carries whatever
            // ProfileId holds at this moment.
            EnqueueEvent(new
            {
                type = "identify",
                payload = new
                {
                    profileId = ProfileId,
                    traits = traits
                }
            });
        }

        /// <summary>
        /// Records a tracking event. This is queued and sent in the background.
        /// </summary>
        public void Track(string eventName, Dictionary<string, object> properties = null)
        {
            // ProfileId is captured now, when the event is queued, not when it is sent.
            if (string.IsNullOrEmpty(ProfileId))
                throw new InvalidOperationException("ProfileId is not set. Call Identify() first.");

            EnqueueEvent(new
            {
                type = "track",
                payload = new
                {
                    profileId = ProfileId,
                    name = eventName,
                    properties = properties
                }
            });
        }

        /// <summary>
        /// Only adds to the queue and returns at once. Sending happens in ProcessQueueAsync.
        /// </summary>
        private void EnqueueEvent(object payload)
        {
            _eventQueue.Enqueue(payload);
        }

        /// <summary>
        /// Loops until cancelled, sending one event at a time. It waits 1 s when the queue is empty
        /// and 5 s after a failed send.
        /// </summary>
        private async Task ProcessQueueAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // TryDequeue lets this loop drain events while other threads keep adding them,
                // with no lock.
                if (_eventQueue.TryDequeue(out var payload))
                {
                    try
                    {
                        // Reads the members through dynamic because the queued objects are
                        // anonymous types with no named type to cast to.
                        string type = (payload as dynamic)?.type;
                        object actualPayload = (payload as dynamic)?.payload;

                        // The request body has the form { "type": "track", "payload": { ... } }
                        var requestBody = new
                        {
                            type = type,
                            payload = actualPayload
                        };

                        string jsonPayload = JsonConvert.SerializeObject(requestBody);

                        Console.WriteLine("OpenPanel Payload: " + jsonPayload);
                        // A new request message is built for every event, so the client id and
                        // secret headers are added to each request rather than to the client
                        // defaults.
                        var request = new HttpRequestMessage(HttpMethod.Post, _endpointUrl + "/track")
                        {
                            Content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json")
                        };

                        // Ensure headers are present on every request
                        request.Headers.Remove("openpanel-client-id");
                        request.Headers.Remove("openpanel-client-secret");
                        request.Headers.Add("openpanel-client-id", _clientId);
                        request.Headers.Add("openpanel-client-secret", _clientSecret);

                        // Passing the token lets Dispose cancel a request that is still in flight.
                        var response = await _httpClient.SendAsync(request, token);
                        string content = await response.Content.ReadAsStringAsync();

                        // On a non-success status the event goes back to the end of the queue, so
                        // it is retried after the events queued behind it, and the loop then
                        // pauses for 5 s.
                        if (!response.IsSuccessStatusCode)
                        {
                            AppLogger.LogError("OpenPanel Error: " + content, null);
                            // Re-enqueue on failure
                            _eventQueue.Enqueue(payload);
                            await Task.Delay(5000, token);
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.LogError("OpenPanel Exception: " + ex.Message, null);
                        // Network and serialization errors are handled the same way as a failed
                        // status: log, re-queue, back off. A cancellation during the delay ends
                        // the loop.
                        _eventQueue.Enqueue(payload);
                        await Task.Delay(5000, token);
                    }
                }
                else
                {
                    // No items, wait a bit
                    await Task.Delay(1000, token);
                }
            }
        }

        /// <summary>
        /// Order matters: cancel, wait for the worker to stop, then dispose the HttpClient it uses.
        /// Events still in the queue are not sent.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            try
            {
                // Cancelling makes the pending delay or send throw, so the wait rethrows an
                // exception, which the empty catch swallows.
                _backgroundWorker.Wait();
            }
            catch
            { // Suppress task cancelled exceptions
            }
            _httpClient.Dispose();
        }
    }
    /// <summary>
    /// One time range with a weekday mask. The range is kept both as minutes since midnight and as
    /// SpecificTime values, and each setter updates the other form.
    /// </summary>
    public class ScheduleInterval : System.ComponentModel.INotifyPropertyChanged
    {
        #region Implementation of INotifyPropertyChanged

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for every property. For the seven day properties only, it also
        /// sends a "pauseTimeRangeChanged" tracking event.
        /// </summary>
        private void Notify([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            // DaysActive itself is not listed, so replacing the whole array raises PropertyChanged
            // without a tracking event.
            switch (propertyName)
            {
                case nameof(Sunday):
                case nameof(Monday):
                case nameof(Friday):
                case nameof(Tuesday):
                case nameof(Wednesday):
                case nameof(Thursday):
                case nameof(Saturday):
                    App.openPanel.Track("pauseTimeRangeChanged");

                    break;
                default:
                    break;
            }

        }
        
        
        #endregion
        private string _id;
        public string Id
        {
            get => _id;
            set
            {
                _id = value;
                Notify();
            }
        }

        // Minutes since midnight (0..1439)
        private ushort _startMinute;
        /// <summary>
        /// Writes the _startTime field rather than the StartTime property, so the two setters do
        /// not call each other. For example, 90 becomes SpecificTime(1, 30). No range check is made
        /// on the value.
        /// </summary>
        public ushort StartMinute
        {
            get => _startMinute;
            set
            {
                if (_startMinute != value)
                {
                    _startMinute = value;
                    _startTime = new SpecificTime(value / 60, value % 60); // Update SpecificTime when StartMinute changes
                    Notify();
                    Notify(nameof(StartTime)); // Notify StartTime since it's updated
                }
            }
        }

        private ushort _endMinute;
        public ushort EndMinute
        {
            get => _endMinute;
            set
            {
                if (_endMinute != value)
                {
                    _endMinute = value;
                    // Same pairing as StartMinute: 1320 becomes SpecificTime(22, 0), and EndTime
                    // is raised for bindings.
                    _endTime = new SpecificTime(value / 60, value % 60); // Update SpecificTime when EndMinute changes
                    Notify();
                    Notify(nameof(EndTime)); // Notify EndTime since it's updated
                }
            }
        }

        // Which weekdays (index 0 = Sunday … index 6 = Saturday)
        private bool[] _daysActive = Enumerable.Repeat(true, 7).ToArray();

        private string _label;
        public string Label
        {
            get => _label;
            set
            {
                _label = value;
                Notify();
            }
        }

        private string _iconName; // optional, e.g. "clock", "sun", "moon"
        public string IconName
        {
            get => _iconName;
            set
            {
                _iconName = value;
                Notify();
            }
        }

        public Dictionary<string, string> Extra { get; set; }

        private bool _alwaysActive;
        public bool AlwaysActive
        {
            get => _alwaysActive;
            set
            {
                _alwaysActive = value;
                Notify();
            }
        }

        private bool _alwaysBlock;
        public bool AlwaysBlock
        {
            get => _alwaysBlock;
            set
            {
                _alwaysBlock = value;
                Notify();
            }
        }

        private SpecificTime _startTime;
        private SpecificTime _endTime;

        /// <summary>
        /// Null is ignored, as is a value with the same hour and minute. That stops a two-way
        /// binding from raising events again for the same time.
        /// </summary>
        public SpecificTime StartTime
        {
            get => _startTime;
            set
            {
                if (value != null && (_startTime == null || value.Hour != _startTime.Hour || value.Minute != _startTime.Minute))
                {
                    _startTime = value;
                    // Hour 22, minute 15 gives 22 * 60 + 15 = 1335. The field is written directly,
                    // again to avoid the setters calling each other.
                    _startMinute = (ushort)(value.Hour * 60 + value.Minute); // Update StartMinute from SpecificTime
                    Notify();
                    Notify(nameof(StartMinute)); // Notify StartMinute since it's updated
                }
            }
        }

        public SpecificTime EndTime
        {
            get => _endTime;
            set
            {
                if (value != null && (_endTime == null || value.Hour != _endTime.Hour || value.Minute != _endTime.Minute))
                {
                    _endTime = value;
                    _endMinute = (ushort)(value.Hour * 60 + value.Minute); // Update EndMinute from SpecificTime
                    Notify();
                    Notify(nameof(EndMinute)); // Notify EndMinute since it's updated
                }
            }
        }

        /// <summary>
        /// Requires exactly seven entries, index 0 being Sunday. The array is stored, not copied,
        /// so the caller's array and this object share later changes.
        /// </summary>
        public bool[] DaysActive
        {
            get => _daysActive;
            set
            {
                if (value == null || value.Length != 7)
                    throw new ArgumentException("DaysActive must have 7 elements.");

                _daysActive = value;
                Notify(); // Notify change
            }
        }

        // Individual day properties with JsonIgnore and PropertyChanged notification
        [JsonIgnore] public bool Sunday { get => DaysActive[0]; set { DaysActive[0] = value; Notify();  } }

        /// <summary>
        /// The day properties read and write the shared array in place and are kept out of JSON, so
        /// only DaysActive is saved.
        /// </summary>
        [JsonIgnore] public bool Monday { get => DaysActive[1]; set { DaysActive[1] = value; Notify(); } }

        [JsonIgnore] public bool Tuesday { get => DaysActive[2]; set { DaysActive[2] = value; Notify(); } }

        [JsonIgnore] public bool Wednesday { get => DaysActive[3]; set { DaysActive[3] = value; Notify(); } }

        [JsonIgnore] public bool Thursday { get => DaysActive[4]; set { DaysActive[4] = value; Notify();  } }

        [JsonIgnore] public bool Friday { get => DaysActive[5]; set { DaysActive[5] = value; Notify();  } }

        [JsonIgnore] public bool Saturday { get => DaysActive[6]; set { DaysActive[6] = value; Notify(); } }
        /// <summary>
        /// Writes the fields directly, so building an interval raises no events and sends no
        /// tracking call. The day mask keeps its default of all seven days active.
        /// </summary>
        public ScheduleInterval(
            string id = null,
            ushort startMinute = 8 * 60,  // default 08:00
            ushort endMinute = 20 * 60, // default 20:00
            bool bAlwaysActive = true, // Default AlwaysActive is true
            bool bAlwaysBlock = false, // Default AlwaysBlock is false
            string label = "Custom",
            string iconName = null)
        {
            // A null id gets a new GUID, so each interval built without an id has its own.
            _id = id ?? Guid.NewGuid().ToString();
            _startMinute = startMinute;
            _endMinute = endMinute;
            _label = label;
            _iconName = iconName;
            _alwaysActive = bAlwaysActive; // Set AlwaysActive
            _alwaysBlock = bAlwaysBlock; // Set AlwaysBlock
            // The minutes are split into hour and minute by integer division, so the default 480
            // gives SpecificTime(8, 0).
            _startTime = new SpecificTime(startMinute / 60, startMinute % 60); // Initialize StartTime from startMinute
            _endTime = new SpecificTime(endMinute / 60, endMinute % 60); // Initialize EndTime from endMinute
        }

        /// <summary>
        /// Default interval for each schedule kind, all marked AlwaysActive. Limited and any kind
        /// not listed share the 08:00 to 20:00 range.
        /// </summary>
        public static ScheduleInterval Initial(ScheduleKind kind)
        {
            switch (kind)
            {
                case ScheduleKind.BreakTime: return new ScheduleInterval(label: "Custom", startMinute: 12 * 60, endMinute: 13 * 60, bAlwaysActive: true, iconName: "clock");
                // 22:00 to 08:00 has a start later than its end, so Contains treats it as an
                // overnight range.
                case ScheduleKind.Strict: return new ScheduleInterval(label: "Custom", startMinute: 22 * 60, endMinute: 8 * 60, bAlwaysActive: true, iconName: "clock");
                case ScheduleKind.Limited:
                default: return new ScheduleInterval(label: "Custom", startMinute: 8 * 60, endMinute: 20 * 60, bAlwaysActive: true, iconName: "clock");
            }
        }

        /// <summary>
        /// The copy resets AlwaysActive to true and AlwaysBlock to false, and DaysActive is not
        /// carried over, so the copy starts with all days active.
        /// </summary>
        public ScheduleInterval CopyWith(string id = null, string iconName = null, string label = null) =>
            new ScheduleInterval(
                id ?? Id,
                StartMinute,
                EndMinute,
                true,
                false,
                label ?? Label,
                iconName ?? IconName);

        // Helpers -------------------------------------------------------------
        public bool Contains(DateTime date)
        {
            // Seconds are ignored, so 13:59:59 counts as minute 839.
            ushort dayMinute = (ushort)(date.Hour * 60 + date.Minute);
            // A start later than the end marks a range that crosses midnight, with its
            // early-morning part after midnight.
            bool overnight = StartMinute > EndMinute;             // e.g. 22:00–06:00
            int weekdayIdx = (int)date.DayOfWeek;                  // Sunday = 0

            // For overnight intervals, adjust weekday for the “spill” part
            if (overnight && dayMinute < EndMinute)
                weekdayIdx = (weekdayIdx + 6) % 7;                 // previous day

            // Example: 22:00 to 06:00 checked on a Tuesday at 03:00 gives minute 180, which is
            // before 360, so the index moves from 2 to Monday's 1. If Monday is active, the
            // overnight test 180 >= 1320 or 180 < 360 returns true.
            if (!DaysActive[weekdayIdx]) return false;

            // Same-day ranges include the start and exclude the end. A start equal to the end is
            // not overnight and matches no minute.
            if (!overnight)
                return dayMinute >= StartMinute && dayMinute < EndMinute;

            // Spills past midnight
            return dayMinute >= StartMinute || dayMinute < EndMinute;
        }
    }

    /// <summary>
    /// Groups the intervals for one schedule kind. Replacing Intervals raises a change for the new
    /// collection as a whole.
    /// </summary>
    public class ScheduleBucket : INotifyPropertyChanged
    {
        private ScheduleKind _kind;
        public ScheduleKind Kind
        {
            get => _kind;
            set
            {
                _kind = value;
                OnPropertyChanged(nameof(Kind));
            }
        }

        private ObservableCollection<ScheduleInterval> _intervals = new ObservableCollection<ScheduleInterval>();
        public ObservableCollection<ScheduleInterval> Intervals
        {
            get => _intervals;
            set
            {
                _intervals = value;
                OnPropertyChanged(nameof(Intervals));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

namespace SolriTor
{
    namespace Global
    {
        /// <summary>
        /// App-wide static state and option lists shared by the models and services, plus load,
        /// save and the schedule check for a PauseShieldInstance.
        /// </summary>
        public static class GlobalData
        {
            public enum ScheduleKind { BreakTime, Strict, Limited }

            /// <summary>
            /// Left null until some other code assigns it.
            /// </summary>
            public static List<InstalledApp> installedApps;

            /// <summary>
            /// Today's open counts, filled by LoadTodayOpens and written back by SaveAllData.
            /// </summary>
            public static DailyAppOpens _opens;

            /// <summary>
            /// Becomes true only after LoadAllData has refilled PauseShieldInstances.
            /// </summary>
            public static bool AllInstancesLoaded = false;

            /// <summary>
            /// Pause lengths for the picker, with 99999 as the custom sentinel that TimeOption
            /// labels "Custom...".
            /// </summary>
            public static List<int> PauseTimes { get; } = new List<int> { 0, 5, 10, 20, 30, 45, 60, 90, 120, 180, 300, 99999 };

            /// <summary>
            /// Unlock durations in seconds, from 1 minute (60) to 2 hours (7200), ending with the
            /// 99999 custom sentinel.
            /// </summary>
            public static List<int> UnlockTimesSeconds { get; } = new List<int>
                {
                    60,
                    120,
                    180,
                    300,
                    420,
                    600,
                    900,
                    1200,
                    1500,
                    1800,
                    2700,
                    3600,
                    5400,
                    7200,
                    99999
                };

            /// <summary>
            /// The 999 and 99999 entries are the sentinels that OpenGoalOption shows as "Staying
            /// aware." and "Custom...".
            /// </summary>
            public static List<OpenGoalOption> openGoalsList = new List<OpenGoalOption>
            {
                  new OpenGoalOption { Value = 999 },
                  new OpenGoalOption { Value = 1 },
                  new OpenGoalOption { Value = 2 },
                  new OpenGoalOption { Value = 3 },
                  new OpenGoalOption { Value = 5 },
                  new OpenGoalOption { Value = 7 },
                  new OpenGoalOption { Value = 10 },
                  new OpenGoalOption { Value = 15 },
                  new OpenGoalOption { Value = 20 },
                  new OpenGoalOption { Value = 25 },
                  new OpenGoalOption { Value = 30 },
                  new OpenGoalOption { Value = 99999 }
            };

            /// <summary>
            /// The first entry is the "Custom" choice, and the rest are fixed prompts.
            /// </summary>
            public static List<string> PauseShieldMessage { get; } = new List<string>
            {
                "Custom",
                "Is this important?",
                "Check this later?",
                "Wait til Monday?",
                "Is this a good time?",
                "Why am I checking?",
                "How long will I check?",
                "Take a deep breath.",
                "Relax your shoulders."
            };

            /// <summary>
            /// A single collection instance that LoadAllData refills in place, so bindings to it
            /// stay attached.
            /// </summary>
            public static ObservableCollection<PauseShieldInstance> PauseShieldInstances { get; set; } = new ObservableCollection<PauseShieldInstance>();

            /// <summary>
            /// Plain host names, with no scheme or path.
            /// </summary>
            public static List<string> adultWebsites = new List<string>
	        {
	            "pornhub.com",
	            "xvideos.com",
	            "xnxx.com",
	            "xhamster.com",
	            "onlyfans.com",
	            "patreon.com",
	            "deviantart.com",
	            "xhamsterlive.com",
	            "redtube.com",
	            "rutube.ru",
	            "theporndude.com",
	            "xnxx.tv",
	            "hqporner.com",
	            "pornzog.com",
	            "redgifs.com",
	            "dlsite.com",
	            "thisvid.com",
	            "twidouga.net",
	            "qorno.com",
	            "cityheaven.net",
	            "pornpics.com",
	            "giphy.com",
	            "iporntv.net",
	            "xvideos.es",
	            "literotica.com",
	            "funnyjunk.com",
	            "fuq.com",
	            "motherless.com",
	            "aznude.com",
	            "xnxx2.com",
	            "xnxx3.com",
	            "gelbooru.com",
	            "e621.net",
	            "mangapark.net",
	            "hentaila.com",
	            "disqus.com",
	            "xhamster2.com",
	            "himasoku.com",
	            "xvideos.red",
	            "f95zone.to",
	            "1337x.to",
	            "spankbang.party",
	            "cmoa.jp",
	            "jable.tv",
	            "hentairead.com",
	            "hot-sex-tube.com",
	            "boyfriendtv.com",
	            "allmylinks.com",
	            "bakusai.com",
	            "fetlife.com",
	            "tubesafari.com",
	            "allporncomic.com",
	            "clip2vip.com",
	            "hdporncomics.com",
	            "livedoor.biz",
	            "javmost.com",
	            "doeda.com",
	            "ukdevilz.com",
	            "tenor.com",
	            "donmai.us",
	            "socialmediagirls.com",
	            "pornhat.one",
	            "tktube.com",
	            "fanbox.cc",
	            "hentaihaven.xxx",
	            "yandex.com.tr",
	            "sxyprn.net",
	            "hdtube.porn",
	            "vippers.jp",
	            "sex.com",
	            "joemonster.org",
	            "multporn.net",
	            "bongacams.com",
	            "gaymaletube.com",
	            "fpo.xxx",
	            "javhdporn.net",
	            "porntrex.com",
	            "thepiratebay.org",
	            "movies7.to",
	            "telegra.ph",
	            "luxuretv.com",
	            "hanime1.me",
	            "worldstarhiphop.com",
	            "nyaa.si",
	            "furaffinity.net",
	            "txxx.com",
	            "fatalmodel.com",
	            "skokka.com",
	            "beeg.com",
	            "nhentai.to",
	            "hentai2read.com",
	            "ouo.io",
	            "xxxvideo.link",
	            "chochox.com",
	            "pornone.com",
	            "ibb.co",
	            "hdabla.net",
	            "hentaiera.com",
	            "brazzersnetwork.com",
	            "hentaila.tv"
	        };



            /// <summary>
            /// Saves the shield instances and then today's opens. _opens is passed as it is, even
            /// if it has not been loaded.
            /// </summary>
            public static void SaveAllData()
            {
                // Save all data to persistent storage
                PauseShieldStorageService.SaveInstances(PauseShieldInstances);

                DailyAppOpensStorage.SaveTodayOpens(_opens);
            }

            /// <summary>
            /// Clears and refills the same collection, item by item, instead of assigning a new
            /// one, so UI bound to PauseShieldInstances sees the change through collection events.
            /// </summary>
            public static void LoadAllData()
            {
                // Load all data from storage and populate the ObservableCollection
                var loadedData = PauseShieldStorageService.LoadInstances();

                // Clear current data before loading from storage
                PauseShieldInstances.Clear();

                // The loaded instances go back into the ObservableCollection
                foreach (var instance in loadedData)
                {
                    PauseShieldInstances.Add(instance);
                }

                // Set before today's opens are loaded, so it marks only the instances as loaded.
                AllInstancesLoaded = true;
                LoadTodayOpens();
            }

            public static void LoadTodayOpens()
            {
                _opens = DailyAppOpensStorage.LoadTodayOpens();
            }

            /// <summary>
            /// Decides from the first interval of the first bucket only. That bucket and interval
            /// must exist, or the indexer throws. A disabled instance is off, and an AlwaysActive
            /// interval is on whatever the day or time.
            /// </summary>
            public static bool IsEnabled(PauseShieldInstance instance)
            {
                // First, check if the instance is enabled
                if (!instance.IsEnabled) return false;// If not enabled, it should not trigger

                // Check if AlwaysActive is true for the first interval, and return true immediately if it is
                if (instance.ScheduleBucket[0].Intervals[0].AlwaysActive)
                {
                    return true; // Immediately return true if AlwaysActive is true
                }

                // Check if the "DaysActive" is true for the current day
                int currentDay = (int)DateTime.Now.DayOfWeek;

                // DayOfWeek casts to 0 for Sunday through 6 for Saturday, which matches the
                // DaysActive indexing. The part of an overnight range after midnight belongs to
                // the day it started on, as in ScheduleInterval.Contains.
                ScheduleInterval interval = instance.ScheduleBucket[0].Intervals[0];
                // Uses the minute-based fields for the overnight check, as Contains does, while
                // the time test below uses the SpecificTime values, which the setters keep equal.
                if (interval.StartMinute > interval.EndMinute && DateTime.Now.Hour * 60 + DateTime.Now.Minute < interval.EndMinute)
                    currentDay = (currentDay + 6) % 7;
                if (!instance.ScheduleBucket[0].Intervals[0].DaysActive[currentDay])
                    return false; // Not triggering if the day is inactive

                // Get the current time
                TimeSpan currentTime = DateTime.Now.TimeOfDay;

                // Parse the start and end times for the current day
                TimeSpan startTime = new TimeSpan(instance.ScheduleBucket[0].Intervals[0].StartTime.Hour, instance.ScheduleBucket[0].Intervals[0].StartTime.Minute, 0);
                // Seconds are zero, so a 20:00 end excludes 20:00:00 onward. A start equal to the
                // end matches nothing in the same-day branch.
                TimeSpan endTime = new TimeSpan(instance.ScheduleBucket[0].Intervals[0].EndTime.Hour, instance.ScheduleBucket[0].Intervals[0].EndTime.Minute, 0);

                // Intervals that spill past midnight
                if (startTime > endTime)
                    return currentTime >= startTime || currentTime < endTime;

                // Check if the current time is within the interval's time range (startTime <= currentTime < endTime)
                return currentTime >= startTime && currentTime < endTime;
            }
        }
    }
}

/*
 * Runs as a single tray-resident instance that watches accessibility events from Chrome, Firefox
 * and Edge and reads the address-bar text. When the domain matches an enabled blocking group and
 * its term is not unlocked, it writes a local block-page URL into the bar and presses Enter.
 * Application_Startup sets things up in this order: single-instance check, analytics, hidden main
 * window, tray, WinEvent hook, block-page path, WebSocket server, a two-second recheck timer,
 * settings and an update check. WinEventProc keeps the last address bar it saw (window, accessible
 * object, child, URL) in static fields, and the timer and ReplaceUrlBack reuse them. Unlock state
 * is asked of the WebSocket server, keyed by the term from GetMatchingSearchTermForURL, and
 * Application_Exit saves data and tears the hook and server down.
 */
using Accessibility;
using Newtonsoft.Json;
using SolriTor.Global;
using SolriTor.Models;
using SolriTor.PauseShield;
using SolriTor.Services;
using SolriTor.Services.Update;
using SolriTor.Settings;
using SolriTor.Tray;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using ZenKeys.Services;
using static System.Net.Mime.MediaTypeNames;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Point = System.Windows.Point;

namespace SolriTor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    /// 
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Folder of the executing assembly, filled in Application_Startup and used only to build
        /// sBlockFilePath.
        /// </summary>
        private string sExeDirectory = "";
        /// <summary>
        /// Static so the static ProcessURL and the timer can call IsIdUnlocked; it is created in
        /// startup and set back to null on exit.
        /// </summary>
        public static WebSocketServerManager _webSocketServer;
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so the handler can use the stored
        /// address-bar objects without marshalling; the two-second interval is set in startup.
        /// </summary>
        private DispatcherTimer TimerCheckActiveTabUrl = new DispatcherTimer(DispatcherPriority.Normal);
        /// <summary>
        /// Empty until startup; afterwards a file URL prefix ending in "?targetURL=", so ReplaceUrl
        /// only appends the URL-encoded original address.
        /// </summary>
        private static string sBlockFilePath = "";
        private static readonly int OBJID_CLIENT = -4;
        // IID for IAccessible
        private static readonly Guid IID_IAccessible = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");
        private static readonly HashSet<string> BlockedUrls = new HashSet<string> { "x.com", "fb.com", "twitter.com" };
        /// <summary>
        /// accState values that WinEventProc accepts as an address bar; a child reporting any other
        /// state ends the handler before the URL is read.
        /// </summary>
        private const int ADDRESS_BAR_STATE = 1074791424;        // 0x40100400
        private const int ADDRESS_BAR_STATE_CHROME = 0x00100000; // 0x00100000
        private const int ADDRESS_BAR_STATE_EDGE = 0x00100400;  //  flags 0x00100000+0x00000400

        /// <summary>
        /// Raw address-bar text from the last value change on a recognised address bar; it can be
        /// null or empty, which the timer checks before doing anything.
        /// </summary>
        public static string sCurrentActiveURL = "";
        /// <summary>
        /// Together with Current_accWindow and Current_objChild this names the last address bar
        /// seen, in whichever browser window raised it; the timer and ReplaceUrlBack write through
        /// these, not through the window now in front.
        /// </summary>
        public static IntPtr Current_hWnd = IntPtr.Zero;
        public static IAccessible Current_accWindow = null;
        public static object Current_objChild = null;

        /// <summary>
        /// Lower bound of the hook range; the upper bound passed in startup is the value-change
        /// event.
        /// </summary>
        private const uint EVENT_OBJECT_FOCUS = 32773; // EVENT_OBJECT_FOCUS

        /// <summary>
        /// Matches the native WinEvent callback signature so the delegate can be marshalled as a
        /// function pointer.
        /// </summary>
        private delegate void WinEventDelegate(IntPtr hWinEventHook, uint eventType, IntPtr hWnd, int idObject,
            int idChild, uint dwEventThread, uint dwmsEventTime);

        // Store the hook reference
        private static IntPtr _hook;
        /// <summary>
        /// Held in a static field so the garbage collector cannot reclaim the delegate while the
        /// native hook still calls through it.
        /// </summary>
        private static WinEventDelegate _eventDelegate;

        /// <summary>
        /// Called with flags 0 (out-of-context), so callbacks arrive through the message loop of
        /// the thread that set the hook, here the UI thread.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc,
            WinEventDelegate lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

        [DllImport("user32.dll")]
        private static extern bool UnhookWinEvent(IntPtr hWinEventHook);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        private const string RedirectUrl = "tt.com";

        /// <summary>
        /// Used only by SetUrlInBrowser to get an IAccessible for a window and object id.
        /// </summary>
        [DllImport(@"oleacc.dll")]
        private static extern int AccessibleObjectFromWindow(
            IntPtr hwnd,
            uint idObject,
            ref Guid riid,
            out IAccessible ppvObject);

        /// <summary>
        /// Returns the accessible object and child variant for the element that raised an event; a
        /// nonzero result is an HRESULT failure.
        /// </summary>
        [DllImport("oleacc.dll")]
        private static extern int AccessibleObjectFromEvent(IntPtr hwnd, uint dwObjectID, uint dwChildID,
            out IAccessible ppacc, out object pvarChild);
        public bool ActiveSiteUnlocked = false;

        private SolriTor.Tray.TrayIconManager _trayManager;
        private MainWindow _mainWindow;


        /// <summary>
        /// Kept in a static field so the named mutex stays open for the life of the process; later
        /// instances see it already exists.
        /// </summary>
        private static Mutex _mutex;

        /// <summary>
        /// Set by a second instance so Application_Exit skips saving and teardown for state it
        /// never created.
        /// </summary>
        private bool _isDuplicateInstance = false;
        /// <summary>
        /// Both names are shared by every instance: the mutex decides which instance is first, and
        /// the event lets a later one signal it.
        /// </summary>
        private const string MutexId = @"{9335EEB7-1322-491D-B1D8-6167A6A5767B}";
        private const string EventName = "SolriTor_SingleInstanceEvent";
        /// <summary>
        /// Auto-reset, so each Set from a second instance wakes the first instance's registered
        /// wait once and then resets.
        /// </summary>
        private EventWaitHandle _eventWaitHandle;
        // Singleton instance for global access
        public static SolriTor.Models.OpenPanelClient openPanel { get; private set; }


        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);


        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
        /// <summary>
        /// ShowWindow command that restores a minimized window to its previous size and position.
        /// </summary>
        private const int SW_RESTORE = 9;

        // PROCESS_QUERY_LIMITED_INFORMATION
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        /// <summary>
        /// Opened with limited query rights, which is enough for QueryFullProcessImageName;
        /// GetProcessNameFromHandle closes the handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(
            uint dwDesiredAccess,
            bool bInheritHandle,
            uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool QueryFullProcessImageName(
            IntPtr hProcess,
            uint dwFlags,
            [Out] StringBuilder lpExeName,
            ref uint lpdwSize);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Restores the window first if it is minimized, because bringing an iconic window forward
        /// would leave it minimized.
        /// </summary>
        public static void BringToFront(IntPtr hWnd)
        {
            if (IsIconic(hWnd))
            {
                ShowWindow(hWnd, SW_RESTORE); // Restore if minimized
            }
            SetForegroundWindow(hWnd);
        }


        /// <summary>
        /// Runs on the dispatcher each time a second instance signals the shared event; it returns
        /// quietly when there is no MainWindow.
        /// </summary>
        private void BringToForeground()
        {
            MainWindow? mainWin = (MainWindow?)Current.MainWindow; // WPF main window
            if (mainWin == null)
                return;

            // If minimized, restore
            if (mainWin.WindowState == System.Windows.WindowState.Minimized)
                mainWin.WindowState = System.Windows.WindowState.Normal;

            // Show window (in case hidden or minimized)
            mainWin.Show();

            // Bring to the top
            mainWin.BringIntoView();
            // Activate and Focus work at the WPF level; BringToFront below repeats the request
            // through the native handle.
            mainWin.Activate();

            // Also ensure the native HWND is on top
            mainWin.Focus();

            // The handle is nonzero here because Show() above has created the native window.
            BringToFront(new System.Windows.Interop.WindowInteropHelper(mainWin).Handle);

        }

        /// <summary>
        /// The duplicate-instance check comes first so a second copy exits before it hooks events,
        /// opens the WebSocket server or sends analytics.
        /// </summary>
        private void Application_Startup(object sender, System.Windows.StartupEventArgs e)
        {
            // Explicit shutdown keeps the app running while its only window is hidden; it lives in
            // the tray until Shutdown is called.
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

            // Passing true asks for initial ownership; isNewMutex is true only for the process
            // that created the mutex.
            _mutex = new Mutex(true, MutexId, out bool isNewMutex);
            // Both instances open the same named event; only the first waits on it and only later
            // ones set it.
            _eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);

            if (isNewMutex)
            {
                // First instance → listen for signal
                ThreadPool.RegisterWaitForSingleObject(_eventWaitHandle, (state, timedOut) =>
                {
                    // The wait callback runs on a thread-pool thread, so the window work is
                    // marshalled to the UI dispatcher; executeOnlyOnce is false, so every later
                    // signal brings the window forward again.
                    Current?.Dispatcher.BeginInvoke(new Action(BringToForeground));
                }, null, Timeout.Infinite, false);
            }
            else
            {
                //second instance so signal the previous and close
                // Duplicate instance → signal the first instance and exit
                AppLogger.LogInfo("Application_Startup Another instance → signal the first instance and exit.");
                // The flag is set before Shutdown because Shutdown leads to the Exit handler,
                // which checks it.
                _isDuplicateInstance = true;
                _eventWaitHandle.Set();
                Shutdown();
                return;
            }

            Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
            string sAppVersion = currentVersion.ToString();

            AppLogger.LogInfo("Application_Startup initialized - " + sAppVersion);
            // The client is created before the anonymous id is loaded and before any Identify or
            // Track call that depends on it.
            openPanel = new SolriTor.Models.OpenPanelClient(
                "https://analytics.example/api",
                "YOUR_CLIENT_ID",
                "YOUR_CLIENT_SECRET"
            );

            // The AppStarted event is tracked under the anonymous id.
            openPanel.LoadOrCreateAnonymousId();
            // Identify runs before Track so AppStarted is attached to the identity loaded just
            // above.
            openPanel.Identify();
            openPanel.Track("AppStarted", new Dictionary<string, object>
            {
                { "appVersion", sAppVersion }
            });



            // WPF makes the first Window created the Application.MainWindow, which the tray
            // manager and BringToForeground later read; it starts hidden.
            _mainWindow = new MainWindow();
            _mainWindow.Hide();


            _trayManager = new SolriTor.Tray.TrayIconManager();
            // Receives Application.MainWindow, the window created just above.
            _trayManager.Initialize(this.MainWindow);


            // The delegate is stored before it is passed to native code so it stays reachable for
            // as long as the hook exists.
            _eventDelegate = new WinEventDelegate(WinEventProc);
            // The range covers focus through value-change events for every process and thread
            // (both ids 0); WinEventProc keeps only value changes for URLs but runs the
            // blocked-app check on any event in the range.
            _hook = SetWinEventHook(EVENT_OBJECT_FOCUS, 32782 /* EVENT_OBJECT_VALUECHANGE */, IntPtr.Zero, _eventDelegate, 0, 0,
                0x0000);
            AppLogger.LogInfo("Listening for browser URL changes...");

            sExeDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            sBlockFilePath = "file:///" + sExeDirectory + "\\solritorBlock\\block.html?targetURL=";

            //start the websocket server
            _webSocketServer = new WebSocketServerManager();
            // Started before the timer, because the timer's first tick can call IsIdUnlocked on
            // it.
            _webSocketServer.StartServer();
            AppLogger.LogInfo("🚀 WebSocket server started from App.xaml.cs");

            try
            {
                TimerCheckActiveTabUrl.Tick += new EventHandler(TimerCheckActiveTabUrl_Handler);
                TimerCheckActiveTabUrl.Interval = new TimeSpan(0, 0, 2);
                TimerCheckActiveTabUrl.Start();

                // Makes WPF re-query CanExecute on its commands; the timer handler does the same
                // on each tick that reaches a URL check.
                CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex)
            {
                AppLogger.LogInfo("TimerCheckActiveTabUrl_Handler() ex " + ex.Message);
            }


            // Settings load after the hook and timer are running, so events that arrive first are
            // checked against whatever GlobalData already holds.
            SettingsStorageService.Load(GlobalSettingsViewModel.Instance);


            // Queued on the dispatcher so the update check starts after startup returns; the
            // lambda becomes async void, so an exception after its first await surfaces on the
            // dispatcher, not here.
            _ = Dispatcher.BeginInvoke(new Action(async () =>
            {
                Updater updater = new Updater();
                await updater.CheckForUpdateAsync();
            }));

        }

        /// <summary>
        /// Expects a lowercase domain from ExtractDomain and walks groups in order; the first
        /// enabled group that reaches a decision returns it. The adult list matches first. A
        /// whitelist group with entries returns false on a match and true otherwise, and an empty
        /// whitelist returns false at once. A blocklist group returns true on a match and otherwise
        /// lets the next group decide.
        /// </summary>
        private static bool IsURLInBlockedList(string sURL)
        {
            AppLogger.LogInfo("IsURLInBlockedList() check - " + sURL);
            foreach (PauseShieldInstance psi in GlobalData.PauseShieldInstances)
            {
                if (GlobalData.IsEnabled(psi))
                {
                    AppLogger.LogInfo("Group is enabled true - " + psi.GroupName);
                    if (psi.BlockAdultWebsites == true)
                    {
                        foreach (string sExtraURL in GlobalData.adultWebsites)
                        {
                            // Substring match: an entry "example.com" also matches
                            // "sub.example.com" and "notexample.com".
                            if (sURL.Contains(sExtraURL.ToLower()))
                            {
                                AppLogger.LogInfo("IsURLInBlockedList() check adultWebsites TRUE- " + sURL);
                                return true;
                            }
                        }
                    }

                    if (psi.WhiteListed == true)
                    { //return the sURL

                        if (psi.BlockedSiteInfo.Count > 0)
                        {
                            foreach (string s in psi.BlockedSiteInfo)
                            {
                                string sLower = s.ToLower();
                                // "x.com" is only ever matched exactly, because as a substring it
                                // would hit domains such as "fox.com".
                                if (sLower == "x.com" && sURL == "x.com")
                                {
                                    return false; //if it is x.com let it go
                                }
                                if (sURL.Contains(sLower) && sLower != "x.com")
                                {
                                    AppLogger.LogInfo("IsURLInBlockedList() check WHITELISTED FALSE- " + sURL);
                                    return false;
                                }
                            }
                            // A whitelist group with entries blocks every domain it does not list,
                            // and later groups are not consulted.
                            AppLogger.LogInfo("IsURLInBlockedList() check WHITELISTED TRUE- " + sURL);
                            return true;
                        }
                        else
                        {
                            // An empty whitelist allows everything, and this return stops later
                            // groups from being checked.
                            AppLogger.LogInfo("IsURLInBlockedList() 0 count FALSE - " + sURL);
                            return false;
                        }
                    }
                    else
                    {
                        // A blocklist group with no matching entry falls through to the next
                        // enabled group.
                        foreach (string s in psi.BlockedSiteInfo)
                        {
                            string sLower = s.ToLower();
                            if (sLower == "x.com" && sURL == "x.com")
                            {
                                return true;
                            }
                            if (sURL.Contains(sLower) && sLower != "x.com")
                            {
                                AppLogger.LogInfo("IsURLInBlockedList() check RESTRICTED TRUE - " + sURL);
                                return true;
                            }

                          
                        }
                    }


                }
            }

            // No enabled group blocked the domain, including when there are no groups at all.
            return false;
        }

        /// <summary>
        /// Produces the term that the WebSocket server uses as the unlock id, walking enabled
        /// groups in the same order as IsURLInBlockedList; "" means no term was found.
        /// </summary>
        private static string GetMatchingSearchTermForURL(string sURL)
        {
            AppLogger.LogInfo("GetMatchingSearchTermForURL() for URL - " + sURL);
            foreach (PauseShieldInstance psi in GlobalData.PauseShieldInstances)
            {
                if (GlobalData.IsEnabled(psi))
                {
                    // The adult list comes first, as in IsURLInBlockedList.
                    if (psi.BlockAdultWebsites == true)
                    {
                        foreach (string sExtraURL in GlobalData.adultWebsites)
                        {
                            if (sURL.Contains(sExtraURL.ToLower()))
                            {
                                // The adult-list entry itself, lowercased, becomes the unlock id.
                                return sExtraURL.ToLower();
                            }
                        }
                    }

                    if (psi.WhiteListed == true)
                    { //return the sURL

                        if (psi.BlockedSiteInfo.Count > 0)
                        {
                            // In whitelist mode the whole domain is the id, for example
                            // "news.example.org", so each unlisted domain is unlocked on its own.
                            return sURL;
                        }
                        else
                        {
                            foreach (string s in psi.BlockedSiteInfo)
                            {
                                string sLower = s.ToLower();
                                if (sLower == "x.com" && sURL == "x.com")
                                {
                                    return "x.com"; //if it is x.com let it go
                                }
                                if (sURL.Contains(sLower) && sLower != "x.com")
                                {
                                    AppLogger.LogInfo("IsURLInBlockedList() check WHITELISTED return search term - " + sLower);
                                    return sLower;
                                }
                            }
                        }
                    }
                    else
                    {
                        foreach (string s in psi.BlockedSiteInfo)
                        {
                            string sLower = s.ToLower();
                            if (sLower == "x.com" && sURL == "x.com")
                            {
                                return "x.com"; //if it is x.com let it go
                            }
                            if (sURL.Contains(sLower) && sLower != "x.com")
                            {
                                AppLogger.LogInfo("GetMatchingSearchTermForURL() for URL RESULT RESTRICTED - " + sLower.ToLower());
                                // Example: entry "YouTube.com" and domain "m.youtube.com" give
                                // "youtube.com", so every domain containing that entry shares one
                                // unlock id.
                                return sLower.ToLower();
                            }

                        }
                    }


                }
            }
            AppLogger.LogInfo("GetMatchingSearchTermForURL() - NO Match found ");
            // ProcessURL stops on this empty result; the timer still passes it to IsIdUnlocked.
            return "";

        }


        /// <summary>
        /// Every two seconds it re-checks the last address-bar URL. A tab left on a blocked site is
        /// redirected on a later tick once IsIdUnlocked turns false, even without a new browser
        /// event.
        /// </summary>
        private void TimerCheckActiveTabUrl_Handler(object? sender, EventArgs e)
        {
            try
            {
                //check for a new day in case the user is running over a full day
                DateTime startTime = DateTime.Now;
                // Today's counts are dated; once the date has passed, a new day starts at zero.
                if (GlobalData._opens.Date != startTime.Date)
                {
                    GlobalData.LoadTodayOpens();
                }


                // Null when the address bar returned no value in WinEventProc.
                if (sCurrentActiveURL == null)
                {
                    return;
                }

                // Skipping the block page stops it from being blocked again, which would wrap the
                // encoded URL inside itself on every tick.
                if (sCurrentActiveURL == "" || sCurrentActiveURL.Contains("/solritorBlock/block.html") || sCurrentActiveURL.Contains("\\solritorBlock\\block.html"))
                {

                    return;
                }



                CommandManager.InvalidateRequerySuggested();



                string sExtractedURL = ExtractDomain(sCurrentActiveURL);
                if (sExtractedURL.Length == 0)
                {
                    return;
                }

                if (!IsURLInBlockedList(sExtractedURL))
                {
                    return;
                }


                AppLogger.LogInfo("TimerCheckActiveTabUrl_Handler sCurrentActiveURL := " + sExtractedURL);

                string sMatchingTerm = GetMatchingSearchTermForURL(sExtractedURL);
                // Only a term the server does not report as unlocked leads to a redirect; an empty
                // term is passed as is.
                if (_webSocketServer.IsIdUnlocked(sMatchingTerm) == false)
                {
                    //while searching youtube, the URL is always with "/watch?v"  some cases happening to watching even if timer not exceed timeLimit
                    // so we will check in IsIdUnlocked() for the title "youtube", since title will always be having youtube
                    //so just block this one again
                    AppLogger.LogInfo("TimerCheckActiveTabUrl_Handler - ReplaceUrl now block sCurrentActiveURL := " + sExtractedURL);
                    // Writes into the stored address bar, which is the last one seen by
                    // WinEventProc, using the full URL normalised so the block page can send the
                    // user back to it.
                    ReplaceUrl(Current_hWnd, Current_accWindow, Current_objChild, NormalizeUrl(sCurrentActiveURL));
                }

            }
            catch (Exception ex)
            {
                // The exception is logged so the timer keeps ticking after a failed COM or
                // SendKeys call.
                AppLogger.LogInfo("TimerCheckActiveTabUrl_Handler()  ex - " + ex.Message);
            }
        }


        /// <summary>
        /// Callback for every hooked event from any process. It filters in this order: zero handle,
        /// process name, browser process, window class, accessible object, event type, address-bar
        /// state; only then does it store the URL and hand it to ProcessURL.
        /// </summary>
        private static void WinEventProc(IntPtr hWinEventHook, uint eventType, IntPtr hWnd, int idObject,
            int idChild, uint dwEventThread, uint dwmsEventTime)
        {
            if (hWnd == IntPtr.Zero)
            { return; }

            // Lowercased file name with ".exe" removed, for example "msedge.exe" becomes "msedge".
            string sProcessName = GetProcessNameFromHandle(hWnd);
            sProcessName = sProcessName.Replace(".exe", ""); //remove extension
            // Empty when the process id or image path could not be read.
            if (sProcessName == "")
            {
                return;
            }
            //check blocked apps
            if (GlobalData.AllInstancesLoaded)
            {
                // Checks for blocked applications on a pool thread so this callback, which runs on
                // the UI thread, returns quickly.
                Task.Run(() => ProcessBlockedApps.ProcessCurrentApplication());
            }
            if (sProcessName != "chrome" && sProcessName != "firefox" && sProcessName != "msedge")
            {
                return;
            }



            try
            {
                StringBuilder className = new StringBuilder(256);
                // A return of 0 means GetClassName failed.
                if (GetClassName(hWnd, className, className.Capacity) == 0)
                {
                    return;
                }

                // Firefox uses MozillaWindowClass, and Chrome and Edge both use
                // Chrome_WidgetWin_1.
                if (!(className.ToString().Equals("MozillaWindowClass", StringComparison.InvariantCultureIgnoreCase) ||
                      className.ToString().Equals("Chrome_WidgetWin_1", StringComparison.InvariantCultureIgnoreCase)))
                {
                    return;
                }

                if (AccessibleObjectFromEvent(hWnd, (uint)idObject, (uint)idChild, out IAccessible accWindow,
                        out object objChild) != 0)
                    return;
                if (accWindow == null)
                    return;

                // Focus and other events in the hook range end here; only value changes carry new
                // address-bar text.
                if (eventType != 32782) // EVENT_OBJECT_VALUECHANGE
                    return;

                // accState comes back as an object and is parsed from its text; a value that does
                // not parse throws and is caught below.
                int iState = int.Parse(accWindow.get_accState(objChild).ToString());
                if (!(iState == ADDRESS_BAR_STATE || iState == ADDRESS_BAR_STATE_CHROME
                      || iState == ADDRESS_BAR_STATE_EDGE))
                    return;


                // The name is the control's label, which identifies the bar; the value is the URL
                // text.
                string? sName = accWindow.get_accName(objChild);
                string? sUrl = accWindow.get_accValue(objChild);

                // The URL and its address bar are stored before the empty check, so the timer also
                // sees empty values and skips them.
                sCurrentActiveURL = sUrl;
                Current_hWnd = hWnd;
                Current_accWindow = accWindow;
                Current_objChild = objChild;

                if (string.IsNullOrEmpty(sUrl))
                {
                    return;
                }

                // Address-bar labels recognised in Spanish and English; anything else is only
                // logged.
                if (sName != null && (sName.StartsWith("Buscar con") || sName.StartsWith("Search with") ||
                                      sName.StartsWith("Address and search bar")))
                {
                    ProcessURL(hWnd, accWindow, objChild, sCurrentActiveURL);
                    return;
                }


                AppLogger.LogInfo($"Unexpected Mozilla title or URL. TITLE = {sName}, URL = {sCurrentActiveURL}");
            }
            catch (Exception ex)
            {
                AppLogger.LogInfo($"Error retrieving URL: {ex.Message}");
            }
        }


        /// <summary>
        /// Skips the block page and any file URL, then works out domain and unlock term. It
        /// redirects only when the term is not unlocked and IsURLInBlockedList agrees.
        /// </summary>
        private static void ProcessURL(IntPtr hwnd, IAccessible accWindow, object objChild, string url)
        {
            if (url.Contains("/solritorBlock/block.html") || url.Contains("\\solritorBlock\\block.html"))
            {
                return;
            }

            if (url.Contains("file://"))
            {
                return;
            }
            AppLogger.LogInfo("Process URL Detected: " + url);

            var sExtractedURL = ExtractDomain(url);
            if (sExtractedURL.Length == 0)
            { return; }

            string sMatchingTerm = GetMatchingSearchTermForURL(sExtractedURL);
            // No enabled group produced a term, so there is nothing to unlock or block.
            if (sMatchingTerm.Length == 0)
            { return; }

            if (_webSocketServer.IsIdUnlocked(sMatchingTerm))
            { //if already unlocked skip replace method

                AppLogger.LogInfo("ReplaceUrl IsIdUnlocked TRUE, return: " + sExtractedURL);
                return;
            }

            if (IsURLInBlockedList(sExtractedURL))
            {
                ReplaceUrl(hwnd, accWindow, objChild, NormalizeUrl(url));
            }
        }

        public static string NormalizeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return url;

            // Already has a scheme? leave it alone
            if (Regex.IsMatch(url, @"^(https?|file|about|chrome|edge|moz-extension):", RegexOptions.IgnoreCase))
                return url;

            // If it looks like a domain, add https://
            if (Regex.IsMatch(url, @"^[\w.-]+\.[a-z]{2,}(\/.*)?$", RegexOptions.IgnoreCase))
                return "https://" + url;

            // Otherwise just assume https
            return "https://" + url;
        }



        public static void ReplaceUrl(IntPtr hWnd, IAccessible accWindow, object objChild, string sOriginalURL)
        {
            AppLogger.LogInfo("ReplaceUrl() sOriginalURL - " + sOriginalURL);
          
            try
            {
                SetForegroundWindow(hWnd);
                // A brief sleep gives up the thread's time slice after the foreground change and
                // before writing the value.
                Thread.Sleep(1);

                AppLogger.LogInfo("ReplacedUrl - " + sBlockFilePath + HttpUtility.UrlEncode(sOriginalURL));

                accWindow.set_accValue(objChild, sBlockFilePath + HttpUtility.UrlEncode(sOriginalURL));

                // Foreground is requested again because SendKeys types into whichever window is
                // active.
                SetForegroundWindow(hWnd);
                accWindow.accSelect(1, objChild);

                System.Windows.Forms.SendKeys.SendWait("{ENTER}");

                AppLogger.LogInfo("Replaced with block page");
            }
            catch (Exception ex)
            {
                AppLogger.LogInfo($"Error replacing URL: {ex.Message}");
            }




        }

        /// <summary>
        /// Writes the given URL back into the last stored address bar and presses Enter. It relies
        /// on WinEventProc having stored an address bar; with none stored, the null access is
        /// caught and logged.
        /// </summary>
        public void ReplaceUrlBack(string sOriginalURL)
        {
            try
            {
                AppLogger.LogInfo("ReplaceUrlBack() " + sOriginalURL);
                SetForegroundWindow(Current_hWnd);
                Thread.Sleep(1);
                Current_accWindow.set_accValue(Current_objChild, sOriginalURL);

                SetForegroundWindow(Current_hWnd);
                Current_accWindow.accSelect(1, Current_objChild);
                System.Windows.Forms.SendKeys.SendWait("{ENTER}");

                AppLogger.LogInfo("ReplaceUrlBack() Replaced Back with Original url Unlocked");
            }
            catch (Exception ex)
            {
                AppLogger.LogInfo($"ReplaceUrlBack() Error replacing URL: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the lowercased executable file name of the process that owns the window, or ""
        /// when the process id, process handle or image path cannot be obtained.
        /// </summary>
        internal static string GetProcessNameFromHandle(IntPtr hWnd)
        {
            GetWindowThreadProcessId(hWnd, out uint pid);
            if (pid == 0)
                return string.Empty;

            IntPtr hProc = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (hProc == IntPtr.Zero)
                return string.Empty;

            try
            {
                var sb = new StringBuilder(260);
                // size holds the buffer capacity in characters on input; a path longer than 260
                // characters makes the call fail and the method return "".
                uint size = (uint)sb.Capacity;
                if (QueryFullProcessImageName(hProc, 0, sb, ref size))
                {
                    // sb contains full path, e.g. "C:\Program Files\Microsoft\Edge\Application\msedge.exe"
                    return Path.GetFileName(sb.ToString()).ToLower();
                }
            }
            finally
            {
                // The process handle is closed whether or not the query succeeds.
                CloseHandle(hProc);
            }

            return string.Empty;
        }


        public static string ExtractDomain(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return string.Empty;

            try
            {
                // Ensure it has a scheme
                if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                    url = "http://" + url;

                var uri = new Uri(url);
                return uri.Host.Replace("www.", "") // removing trailing www
                    .ToLower()
                    .TrimEnd('\\', '/');
            }
            catch
            {
                return url.ToLower().TrimEnd('\\', '/'); // fallback to raw string if parsing fails
            }
        }

        /// <summary>
        /// Gets an IAccessible through AccessibleObjectFromWindow, reads one child's value and
        /// writes a fixed text through set_accValue; it returns null on every path and logs
        /// failures.
        /// </summary>
        private static string SetUrlInBrowser(IntPtr hWnd, int idObject, int idChild)
        {
            try
            {
                Guid iid = IID_IAccessible;
                if (AccessibleObjectFromWindow(hWnd, (uint)idObject, ref iid, out IAccessible accWindow) == 0)
                {
                    string? sValue = accWindow.get_accValue(idChild);

                    accWindow.set_accValue(idObject, "test");
                }

            }
            catch (Exception ex)
            {
                AppLogger.LogInfo($"Error retrieving URL: {ex.Message}");
            }

            return null;
        }


        /// <summary>
        /// A duplicate instance returns at once. Otherwise it saves data and settings before the
        /// hook and server are stopped, and disposes the analytics client last.
        /// </summary>
        private void Application_Exit(object sender, System.Windows.ExitEventArgs e)
        {
            if (_isDuplicateInstance)
            {
                return;
            }
            AppLogger.LogInfo("Application_Exit()"); 
            GlobalData.SaveAllData();
            SettingsStorageService.Save(GlobalSettingsViewModel.Instance);
            // Unhook the event when the app exits
            UnhookWinEvent(_hook);

            // Stop the server properly when the WPF app closes
            if (_webSocketServer != null)
            {
                // The server reference is cleared after StopServer so it is stopped only once.
                AppLogger.LogInfo("Stopping WebSocket server...");

                _webSocketServer.StopServer();
                _webSocketServer = null;
            }

            // Null-conditional, since the client exists only if startup got as far as creating it.
            openPanel?.Dispose();
        }
    }

}

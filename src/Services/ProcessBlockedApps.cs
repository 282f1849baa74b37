/*
 * Pauses a desktop app when it comes to the foreground, working off the UI thread. It reads the
 * foreground executable and finds the first enabled group whose apps include that executable. An
 * app with an active allowance is let through; otherwise the group's settings are resolved into a
 * message, a daily goal, a pause length and an unlock length. The pause window is then shown on
 * the UI thread. One window per app name is kept there until it closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using SolriTor.Global;
using SolriTor.Logic;
using SolriTor.Models;
using SolriTor.PauseShield;
using SolriTor.Services;

namespace ZenKeys.Services
{
    /// <summary>
    /// Pauses a listed desktop app when it comes to the foreground.
    /// </summary>
    public static class ProcessBlockedApps
    {
        /// <summary>
        /// One pause window per app name; it is reused, and a new one is made once it is closed.
        /// Only touched on the UI thread.
        /// </summary>
        private static readonly Dictionary<string, PauseWindow> _pauseWindows = new Dictionary<string, PauseWindow>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs off the UI thread on each window event. Finds the foreground app, and the first
        /// enabled group that lists it decides the pause, unless the app is allowed now.
        /// </summary>
        public static void ProcessCurrentApplication()
        {
            try
            {
                var (hWnd, sExeName) = RunningAppManager.GetForegroundApplication();
                // An empty name means no foreground window, or a process that couldn't be read.
                if (sExeName.Length == 0)
                {
                    return;
                }

                // The loop works on a copy, so a change to the shared collection during the loop
                // doesn't break the enumeration.
                foreach (PauseShieldInstance group in GlobalData.PauseShieldInstances.ToList())
                {
                    if (!GlobalData.IsEnabled(group))
                    {
                        continue;
                    }

                    InstalledApp app = group.BlockedAppInfo.FirstOrDefault(a => IsAppExecutable(a, sExeName));
                    if (app == null)
                    {
                        continue;
                    }

                    // An allowance ends the search over all groups, not just this group.
                    // Allowances are keyed by display name, not executable.
                    if (AppAllowanceService.IsAppAllowed(app.DisplayName))
                    {
                        return;
                    }

                    // Any throw from here on ends the whole call through the catch below, and
                    // nothing is shown. Examples are a group with no schedule interval, or custom
                    // text that isn't a number.
                    ScheduleInterval interval = group.ScheduleBucket[0].Intervals[0];
                    string sMessage = group.PauseMessageIndex == 0 ? group.CustomPauseMessage : GlobalData.PauseShieldMessage[group.PauseMessageIndex];
                    int nDailyGoal = GlobalData.openGoalsList[group.DailyOpenGoalIndex].Value;
                    // A list value of 99999 is replaced by the group's parsed custom text.
                    nDailyGoal = nDailyGoal == 99999 ? int.Parse(group.CustomDailyOpensGoal) : nDailyGoal;
                    int nPauseSeconds = GlobalData.PauseTimes[group.PauseTimeIndex];
                    nPauseSeconds = nPauseSeconds == 99999 ? int.Parse(group.CustomPauseTime) : nPauseSeconds;
                    int nUnlockSeconds = GlobalData.UnlockTimesSeconds[group.UnlockTimeIndex];
                    // The custom unlock text is in minutes, so "5" gives 300 seconds.
                    nUnlockSeconds = nUnlockSeconds == 99999 ? int.Parse(group.CustomUnlockTime) * 60 : nUnlockSeconds;

                    // BeginInvoke queues the work on the UI thread. This is the only place
                    // _pauseWindows is touched.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (_pauseWindows.TryGetValue(app.DisplayName, out PauseWindow pauseWindow))
                        {
                            // A window already showing for this app is left as it is. A hidden one
                            // that hasn't closed is reused below.
                            if (pauseWindow.IsVisible)
                            {
                                return;
                            }
                        }
                        else
                        {
                            pauseWindow = new PauseWindow();
                            // Removing the entry on Closed makes the next pause create a fresh
                            // window.
                            pauseWindow.Closed += (sender, e) => _pauseWindows.Remove(app.DisplayName);
                            _pauseWindows[app.DisplayName] = pauseWindow;
                        }

                        AppLogger.LogInfo("ProcessCurrentApplication() pausing " + app.DisplayName);
                        pauseWindow.ShowPauseWindow(hWnd, app.DisplayName, sMessage, nDailyGoal, nPauseSeconds, nUnlockSeconds, interval.AlwaysBlock, group.AfterDailyOpenGoal);
                    }));
                    // Only the first enabled group that lists the app acts.
                    return;
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("ProcessCurrentApplication() ex - " + ex.Message);
            }
        }

        /// <summary>
        /// Only file names are compared, ignoring case and folder. For example, a MainExePath of
        /// C:\Apps\Foo\foo.exe matches "FOO.EXE". RelatedExecutables lets helper executables from
        /// the same folder match too.
        /// </summary>
        private static bool IsAppExecutable(InstalledApp app, string sExeName)
        {
            return string.Equals(Path.GetFileName(app.MainExePath), sExeName, StringComparison.OrdinalIgnoreCase)
                || app.RelatedExecutables.Any(sPath => string.Equals(Path.GetFileName(sPath), sExeName, StringComparison.OrdinalIgnoreCase));
        }
    }
}

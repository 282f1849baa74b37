using System;
using System.Collections.Generic;
using System.Threading;
using SolriTor.Models;

namespace SolriTor.Services
{
    /// <summary>
    /// Apps and sites that may run for a while after an unlock. Each grant is a PauseAppConfig
    /// counted down once a second, and dropped when it runs out. The server calls in from its own
    /// threads, so a System.Threading timer and a lock are used.
    /// </summary>
    public static class AppAllowanceService
    {
        private static readonly object _lock = new object();
        private static readonly List<PauseAppConfig> _allowedApps = new List<PauseAppConfig>();
        private static Timer _timer;

        public static void AllowAppTemporarily(IntPtr hWnd, string name, int seconds, bool isWebsite)
        {
            AppLogger.LogInfo("AllowAppTemporarily() " + name + " for " + seconds + "s");
            lock (_lock)
            {
                _allowedApps.RemoveAll(config => string.Equals(config.Name, name, StringComparison.OrdinalIgnoreCase));
                _allowedApps.Add(new PauseAppConfig(hWnd, name, seconds, isWebsite));
                _timer ??= new Timer(Timer_Tick, null, 1000, 1000);
            }
        }

        public static bool IsAppAllowed(string name)
        {
            lock (_lock)
            {
                return _allowedApps.Exists(config => config.RemainingSeconds > 0 && string.Equals(config.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        private static void Timer_Tick(object state)
        {
            lock (_lock)
            {
                _allowedApps.RemoveAll(config => !config.Decrement());
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Dynamic;

namespace SolriTor.Models
{
    /// <summary>
    /// The counts cover a single Date. Nothing here resets them when the day changes.
    /// </summary>
    public class DailyAppOpens
    {
        // Date the counts apply to
        public DateTime Date { get; set; }

        // Store app opens in a dictionary: key is app name, value is count
        public Dictionary<string, int> AppOpenCounts { get; set; } = new Dictionary<string, int>();

        // Register an app open. This updates the count for the specified app.
        public void RegisterAppOpen(string appName)
        {
            // Keys are lower-cased, using the current culture, so titles that differ only in case
            // share one count. GetAppOpenCount must normalise the same way.
            appName = appName.ToLower();
            AppLogger.LogInfo("RegisterAppOpen() " + appName);
            if (!AppOpenCounts.ContainsKey(appName))
            {
                AppOpenCounts[appName] = 0;
            }
            AppOpenCounts[appName]++;
            AppLogger.LogInfo("RegisterAppOpen() " + appName + " OpenCounts: "+AppOpenCounts[appName].ToString());
        }

        // Retrieve the number of times an app has been opened during the current date.
        public int GetAppOpenCount(string appName)
        {
            appName = appName.ToLower();
            AppLogger.LogInfo("GetAppOpenCount() " + appName);
            // An application that has never been registered reads as 0 and adds no entry.
            return AppOpenCounts.TryGetValue(appName, out int count) ? count : 0;
        }
    }
}

/*
 * Saves and loads the day's app open counts as one JSON file. Loading gives back a saved object
 * only when it is dated today. A missing, unreadable or older file yields a new object at zero
 * dated today, which is not written until SaveTodayOpens is called.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using SolriTor.Models;

namespace SolriTor.Services
{
    /// <summary>
    /// Keeps the day's open counts as JSON in %LOCALAPPDATA%\SolriTor.
    /// </summary>
    public static class DailyAppOpensStorage
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SolriTor",
            "todayOpens.json");

        public static void SaveTodayOpens(DailyAppOpens opens)
        {
            // CreateDirectory does nothing when the folder already exists, so every save can call
            // it.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Each save replaces the whole file.
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(opens));
        }

        /// <summary>
        /// Returns the saved counts when they are today's, else a new day at zero.
        /// </summary>
        public static DailyAppOpens LoadTodayOpens()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    DailyAppOpens opens = JsonConvert.DeserializeObject<DailyAppOpens>(File.ReadAllText(FilePath));
                    // Only the date part is compared. A file saved yesterday at 23:59 therefore
                    // falls through to a fresh day.
                    if (opens != null && opens.Date.Date == DateTime.Today)
                    {
                        return opens;
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse and read errors are logged and then treated like a missing file.
                AppLogger.LogError("DailyAppOpensStorage LoadTodayOpens failed: " + ex.Message, null);
            }

            AppLogger.LogInfo("DailyAppOpensStorage LoadTodayOpens - new day");
            return new DailyAppOpens { Date = DateTime.Today };
        }
    }
}

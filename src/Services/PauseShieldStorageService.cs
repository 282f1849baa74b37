/*
 * Saves all pause groups as one indented JSON array and reads them back. Every way a read can fail
 * ends in an empty list rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using SolriTor.Models;
using SolriTor.PauseShield;

namespace SolriTor.Services
{
    /// <summary>
    /// Keeps the pause groups as JSON in %LOCALAPPDATA%\SolriTor.
    /// </summary>
    public static class PauseShieldStorageService
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SolriTor",
            "pauseShieldInstances.json");

        public static void SaveInstances(IEnumerable<PauseShieldInstance> instances)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // The whole file is rewritten on each save.
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(instances, Formatting.Indented));
        }

        /// <summary>
        /// No file, or a file that can't be read, gives no groups.
        /// </summary>
        public static List<PauseShieldInstance> LoadInstances()
        {
            // A first run with no file yet yields no groups.
            if (!File.Exists(FilePath))
            {
                return new List<PauseShieldInstance>();
            }

            try
            {
                // A file holding just "null" deserializes to null, which is turned into an empty
                // list.
                return JsonConvert.DeserializeObject<List<PauseShieldInstance>>(File.ReadAllText(FilePath)) ?? new List<PauseShieldInstance>();
            }
            catch (Exception ex)
            {
                // Malformed JSON or a read error is logged, and then no groups are returned.
                AppLogger.LogError("PauseShieldStorageService LoadInstances failed: " + ex.Message, null);
                return new List<PauseShieldInstance>();
            }
        }
    }
}

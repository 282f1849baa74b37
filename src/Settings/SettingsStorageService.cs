/*
 * Saves the settings object as JSON under the local application data folder and loads it back into
 * an existing instance. Loading copies seven properties one by one through their setters, so
 * bindings update and setter side effects such as the registry write and Track call run.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using SolriTor.Models;

namespace SolriTor.Settings
{
    public static class SettingsStorageService
    {
        // Define the file path in a suitable location, e.g., AppData
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SolriTor",
            "settings.json");

        /// <summary>
        /// Json.NET writes every public readable property, so the time list and computed
        /// SelectedTime are saved too, though Load reads neither back.
        /// </summary>
        public static void Save(GlobalSettingsViewModel settings)
        {
            // Ensure the folder exists
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));

            // Serialize and write to file
            string json = JsonConvert.SerializeObject(settings);
            File.WriteAllText(FilePath, json);
        }

        /// <summary>
        /// A missing file leaves the current values untouched. A read or parse failure is logged
        /// and swallowed, so startup continues with the defaults.
        /// </summary>
        public static void Load(GlobalSettingsViewModel settings)
        {
            if (File.Exists(FilePath))
            {
                try
                {
                    string json = File.ReadAllText(FilePath);
                    // Deserializing runs the public constructor first, and the JSON values then
                    // replace its defaults on the temporary object.
                    GlobalSettingsViewModel? loadedSettings = JsonConvert.DeserializeObject<GlobalSettingsViewModel>(json);
                    if (loadedSettings != null)
                    {
                        settings.bLockSettings = loadedSettings.bLockSettings;
                        settings.SelectedTimeIndex = loadedSettings.SelectedTimeIndex;
                        settings.bHideUnlockTimer = loadedSettings.bHideUnlockTimer;
                        settings.bLaunchAtLogin = loadedSettings.bLaunchAtLogin;
                        settings.bDisableQuit = loadedSettings.bDisableQuit;
                        settings.bPasscodeSettingEnabled = loadedSettings.bPasscodeSettingEnabled;
                        settings.sPasscode = loadedSettings.sPasscode;
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.LogError("SettingsStorageService Settings load failed: " + ex.Message, null);
                }
            }
        }
    }
}

/*
 * Fetches a JSON feed and compares its version with this assembly's version. When the feed's
 * version is newer and it has an address for this machine's bitness, the user is asked whether to
 * open that address. A failure at any step is only logged.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json.Linq;
using SolriTor.Models;

namespace SolriTor.Services.Update
{
    /// <summary>
    /// Reads the update feed named by the UpdateFeedUrl setting:
    /// {"version": "1.2.3", "x86": "download address", "amd64": "download address"}.
    /// When its version is newer, it offers this machine's download in the browser.
    /// </summary>
    public class Updater
    {
        public async Task CheckForUpdateAsync()
        {
            try
            {
                // This setting is application-scoped, so it has no setter.
                string sFeedUrl = Properties.Settings.Default.UpdateFeedUrl;
                AppLogger.LogInfo("CheckForUpdateAsync() feed - " + sFeedUrl);

                JObject feed;
                using (var httpClient = new HttpClient())
                {
                    // GetStringAsync throws on a non-success status. That, like invalid JSON,
                    // reaches the catch below.
                    feed = JObject.Parse(await httpClient.GetStringAsync(sFeedUrl));
                }

                // A missing or malformed "version" makes Version.Parse throw, and the check ends
                // there.
                Version latestVersion = Version.Parse((string)feed["version"]);
                Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                // The key is chosen by the operating system's bitness, not by this process's
                // bitness.
                string sPlatform = (Environment.Is64BitOperatingSystem ? PlatformTypes.amd64 : PlatformTypes.x86).ToString();
                string sDownloadUrl = (string)feed[sPlatform];
                AppLogger.LogInfo($"CheckForUpdateAsync() current {currentVersion}, latest {latestVersion}, {sPlatform} - {sDownloadUrl}");

                if (latestVersion <= currentVersion || string.IsNullOrEmpty(sDownloadUrl))
                {
                    return;
                }

                if (MessageBox.Show($"SolriTor {latestVersion} is available. Download it now?", "Update available",
                        MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // With UseShellExecute, the address is opened by its default handler rather
                    // than run as a program.
                    Process.Start(new ProcessStartInfo { FileName = sDownloadUrl, UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("CheckForUpdateAsync() failed: " + ex.Message);
            }
        }
    }
}

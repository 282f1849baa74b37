/*
 * Reports which of three browsers are installed by looking for each executable's App Paths key,
 * first under the machine hive and then under the user hive. The three properties stay false until
 * CheckBrowsersInstalled has run, and each call sets all three again.
 */
using Microsoft.Win32;

namespace SolriTor.Services
{
    /// <summary>
    /// Tells which of the supported browsers are installed, from their App Paths registration.
    /// </summary>
    public static class BrowserDetector
    {
        public static bool IsChromeInstalled { get; private set; }
        public static bool IsEdgeInstalled { get; private set; }
        public static bool IsFirefoxInstalled { get; private set; }

        public static void CheckBrowsersInstalled()
        {
            IsChromeInstalled = IsRegistered("chrome.exe");
            IsEdgeInstalled = IsRegistered("msedge.exe");
            IsFirefoxInstalled = IsRegistered("firefox.exe");
        }

        private static bool IsRegistered(string sExeName)
        {
            string sKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + sExeName;
            // Finding the key in either hive is enough, and HKLM is checked first. So a browser
            // registered only for the current user still counts.
            foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                // OpenSubKey returns null when the key is absent. The using block disposes an
                // opened key before the method returns.
                using (RegistryKey key = root.OpenSubKey(sKeyPath))
                {
                    if (key != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}

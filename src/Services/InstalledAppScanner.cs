/*
 * Builds lists of installed programs from two sources: the registry's Uninstall entries and the
 * Start Menu shortcuts. Both paths end in CreateApp, which pairs a display name and main .exe with
 * every .exe in that exe's folder. Within one list, the first entry seen for a display name wins.
 * Any entry that fails to read is logged and skipped, so one broken entry never stops a scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SolriTor.Models;

namespace SolriTor.Services
{
    /// <summary>
    /// Finds the installed programs, from the registry's Uninstall keys and from the Start Menu
    /// shortcuts, each with its main executable and the other executables in its folder.
    /// </summary>
    public static class InstalledAppScanner
    {
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public static List<InstalledApp> GetInstalledAppsWithExecutables()
        {
            var apps = new List<InstalledApp>();
            // There are three sources: the 64-bit machine view, the 32-bit registrations under
            // WOW6432Node, and the current user. A source that doesn't exist opens as null and is
            // filtered out below.
            var roots = new[]
            {
                Registry.LocalMachine.OpenSubKey(UninstallKeyPath),
                Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                Registry.CurrentUser.OpenSubKey(UninstallKeyPath)
            };

            foreach (RegistryKey root in roots.Where(key => key != null))
            {
                // Each opened root is disposed once its subkeys have been walked.
                using (root)
                {
                    foreach (string sSubKeyName in root.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey subKey = root.OpenSubKey(sSubKeyName))
                            {
                                string sDisplayName = subKey?.GetValue("DisplayName") as string;
                                // The duplicate check is an exact, case-sensitive match on the
                                // display name. Because of that, a program listed under several
                                // roots keeps its entry from the earliest root.
                                if (string.IsNullOrWhiteSpace(sDisplayName) || apps.Any(a => a.DisplayName == sDisplayName))
                                {
                                    continue;
                                }

                                // DisplayIcon is often the main executable, as "path.exe,0".
                                string sExePath = (subKey.GetValue("DisplayIcon") as string ?? "").Split(',')[0].Trim('"', ' ');
                                string sFolder = subKey.GetValue("InstallLocation") as string;
                                // The icon path is used only when it names an existing .exe. For
                                // example, a DisplayIcon of "\"C:\App\app.exe\",0" becomes
                                // C:\App\app.exe after the split and trim above. One of
                                // "C:\App\app.ico" instead falls back to the first .exe found in
                                // InstallLocation.
                                if (!sExePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(sExePath))
                                {
                                    sExePath = GetExecutables(sFolder).FirstOrDefault();
                                }
                                // A null here means there was no usable icon path and no .exe in
                                // InstallLocation, so the entry is left out.
                                if (sExePath == null)
                                {
                                    continue;
                                }

                                apps.Add(CreateApp(sDisplayName, sExePath));
                            }
                        }
                        catch (Exception ex)
                        {
                            AppLogger.LogError("GetInstalledAppsWithExecutables() " + sSubKeyName + " - " + ex.Message);
                        }
                    }
                }
            }
            return apps;
        }

        public static List<InstalledApp> ScanStartMenuShortcuts()
        {
            var apps = new List<InstalledApp>();
            // WScript.Shell is reached through COM late binding. When it isn't registered, the
            // type is null and no shortcuts are read.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
            {
                return apps;
            }
            dynamic shell = Activator.CreateInstance(shellType);

            // The all-users Start Menu comes first, then the current user's. AllDirectories walks
            // every subfolder.
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.CommonStartMenu, Environment.SpecialFolder.StartMenu })
            {
                string sStartMenu = Environment.GetFolderPath(folder);
                if (!Directory.Exists(sStartMenu))
                {
                    continue;
                }

                foreach (string sShortcut in Directory.EnumerateFiles(sStartMenu, "*.lnk", SearchOption.AllDirectories))
                {
                    try
                    {
                        string sTarget = shell.CreateShortcut(sShortcut).TargetPath;
                        string sDisplayName = Path.GetFileNameWithoutExtension(sShortcut);
                        // Only shortcuts that point at an existing .exe are kept. The name is the
                        // shortcut's file name, e.g. "Editor.lnk" gives "Editor", and a repeated
                        // name is skipped.
                        if (sTarget.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(sTarget) && !apps.Any(a => a.DisplayName == sDisplayName))
                        {
                            apps.Add(CreateApp(sDisplayName, sTarget));
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.LogError("ScanStartMenuShortcuts() " + sShortcut + " - " + ex.Message);
                    }
                }
            }
            return apps;
        }

        /// <summary>
        /// The icon comes from the main exe. RelatedExecutables includes the main exe itself along
        /// with its siblings.
        /// </summary>
        private static InstalledApp CreateApp(string sDisplayName, string sExePath)
        {
            return new InstalledApp
            {
                DisplayName = sDisplayName,
                MainExePath = sExePath,
                IconFilePath = sExePath,
                RelatedExecutables = GetExecutables(Path.GetDirectoryName(sExePath)).ToList()
            };
        }

        /// <summary>
        /// InstallLocation values can be wrapped in quotes, so they are trimmed. A null, blank or
        /// missing folder gives no executables. Only the folder's own files are listed, not its
        /// subfolders.
        /// </summary>
        private static IEnumerable<string> GetExecutables(string sFolder)
        {
            sFolder = sFolder?.Trim('"');
            return !string.IsNullOrWhiteSpace(sFolder) && Directory.Exists(sFolder)
                ? Directory.EnumerateFiles(sFolder, "*.exe")
                : Enumerable.Empty<string>();
        }
    }
}

using System;

namespace SolriTor.Logic
{
    /// <summary>
    /// Finds the foreground window and the executable of its process, through the Win32 calls that
    /// App declares.
    /// </summary>
    public static class RunningAppManager
    {
        /// <summary>
        /// Returns the foreground window and its lower-case executable file name, e.g.
        /// "notepad.exe"; the name is empty when the process can't be read.
        /// </summary>
        public static (IntPtr hWnd, string sExeName) GetForegroundApplication()
        {
            IntPtr hWnd = App.GetForegroundWindow();
            return (hWnd, hWnd == IntPtr.Zero ? string.Empty : App.GetProcessNameFromHandle(hWnd));
        }
    }
}

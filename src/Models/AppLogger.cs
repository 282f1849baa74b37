/*
 * Appends timestamped, level-tagged lines to a per-user UTF-8 text log. The static constructor
 * runs once, before any logging call, to resolve and create the folder and write a session banner.
 * Every LogInfo, LogWarning and LogError call then goes through WriteLog, which serializes appends
 * under one lock.
 */
using System;
using System.IO;
using System.Text;

namespace SolriTor.Models
{
    public static class AppLogger
    {
        private static readonly object _lock = new object();
        private static readonly string _logFilePath;

        static AppLogger()
        {
            // %LOCALAPPDATA%\SolriTor\SolriTorLog.txt (per-user, writable)
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SolriTor");
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            _logFilePath = Path.Combine(folder, "SolriTorLog.txt");

            // Start-of-session banner
            LogInfo("===== Application Started =====");
        }

        public static void LogInfo(string message) => WriteLog("INFO", message);
        public static void LogWarning(string message) => WriteLog("WARN", message);
        public static void LogError(string message, Exception? ex = null)
        {
            // The exception's ToString output, including its stack trace, goes on the lines after
            // the message.
            var body = ex is null ? message : message + Environment.NewLine + ex;
            WriteLog("ERROR", body);
        }

        private static void WriteLog(string level, string message)
        {
            try
            {
                // The lock keeps lines from concurrent threads whole, and any IO failure is
                // swallowed so callers never see an exception.
                lock (_lock)
                {
                    var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
                    File.AppendAllText(_logFilePath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // Never let logging crash the app
            }
        }

        public static string GetLogFilePath() => _logFilePath;
    }
}

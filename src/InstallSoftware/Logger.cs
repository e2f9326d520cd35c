using System;
using System.IO;

namespace WDMyCloudOnboarder.InstallSoftware
{
    /// <summary>
    /// Appends one line a call to WDMyCloudOnboarder.log in the temp folder. Calls come from the
    /// UI thread and from the install thread, so writes are serialized by a lock.
    /// </summary>
    public class Logger
    {
        public enum Severity
        {
            INFORMATION,
            ERROR
        }

        public static readonly string LogFile = Path.Combine(Path.GetTempPath(), "WDMyCloudOnboarder.log");

        private static readonly object logLock = new object();

        public static void Log(string source, Severity severity, string message, Exception e)
        {
            // Example: 2026-12-13 10:15:02.117 INFORMATION Main(): Version: 1.0.0.0
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}{4}", DateTime.Now, severity, source, message,
                                        (e == null) ? "" : " " + e.ToString());

            lock (logLock)
            {
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
    }
}

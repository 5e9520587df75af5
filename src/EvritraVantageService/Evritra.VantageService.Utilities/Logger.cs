/*
 * Appends one line per call to a log file in the temp folder, under a default name until Setup
 * names it after the production. Every write takes one lock, creates the folder if needed, and
 * opens, appends to and closes the file, so lines from this process's threads never mix. Trace()
 * and Info() give the level methods as delegates to pass as callbacks.
 */
namespace Evritra.VantageService.Utilities.LogUtil
{
    using System;
    using System.IO;
    using System.Threading;

    public static class Logger
    {
        private static readonly object Sync = new object();
        private static readonly string LogFolder = Path.Combine(Path.GetTempPath(), "Evritra", "Vantage", "Logs");
        private static string _logFile = Path.Combine(LogFolder, "Evritra.Vantage.AddinHost.log");

        public static void Setup(string productionName)
        {
            _logFile = Path.Combine(LogFolder, productionName + ".log");
        }

        public static Action<string> Trace() => Trace;

        public static Action<string> Info() => Info;

        public static void Trace(string message) => Write("TRACE", message);

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void Error(string message) => Write("ERROR", message);

        public static void Fatal(string message) => Write("FATAL", message);

        private static void Write(string level, string message)
        {
            lock (Sync)
            {
                Directory.CreateDirectory(LogFolder);
                // Each line holds the local time to the millisecond, the level, the managed thread
                // id in brackets and the message.
                File.AppendAllText(_logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{Thread.CurrentThread.ManagedThreadId}] {message}{Environment.NewLine}");
            }
        }
    }
}

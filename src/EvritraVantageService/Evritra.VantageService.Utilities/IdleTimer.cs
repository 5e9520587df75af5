/*
 * Keeps one timer for the whole process. Init arms it to fire once after the given seconds. Each
 * Reset moves that moment to a full period from now, and before Init it does nothing.
 */
namespace Evritra.VantageService.Utilities
{
    using System.Diagnostics;
    using System.Threading;
    using Evritra.VantageService.Utilities.LogUtil;

    // Ends the process after the given time without a request; Reset marks a request.
    public static class IdleTimer
    {
        private static Timer _timer;
        private static int _idleMs;

        public static void Init(int seconds)
        {
            _idleMs = seconds * 1000;
            _timer = new Timer(_ => Exit(seconds), null, _idleMs, Timeout.Infinite);
        }

        public static void Reset()
        {
            _timer?.Change(_idleMs, Timeout.Infinite);
        }

        private static void Exit(int seconds)
        {
            Logger.Info($"No request for {seconds} s, AddinHost will exit right now.");
            // Kill ends the process at once, with no finally blocks or disposals run.
            Process.GetCurrentProcess().Kill();
        }
    }
}

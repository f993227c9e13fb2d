/*
 * Reports whether any process with the game's executable name is running, and disposes every
 * Process handle it gets, whatever the answer.
 */
using System.Diagnostics;

namespace RiftbreakerTwitchChaos.Tray.Game
{
    internal static class RiftbreakerProcessMonitor
    {
        private const string ProcessName = "riftbreaker_win_release";
        public static bool IsRunning()
        {
            Process[] processes = Process.GetProcessesByName(ProcessName);
            try { return processes.Length > 0; }
            finally { foreach (Process process in processes) process.Dispose(); }
        }
    }
}

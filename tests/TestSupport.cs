using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using RiftbreakerTwitchChaos.Tray.Diagnostics;
using RiftbreakerTwitchChaos.Tray.Protocol;
using Xunit;

namespace RiftbreakerTwitchChaos.Tray.Tests
{
    internal static class TestSupport
    {
        public static RollingLog Log() { return new RollingLog(Path.Combine(Path.GetTempPath(), "riftbreaker-tray-tests.log")); }

        public static DisasterRequest Request(string requestId, string disasterId = "earthquake")
        {
            return new DisasterRequest { Version = 1, RequestId = requestId, DisasterId = disasterId, ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(1) };
        }

        public static void WaitUntil(Func<bool> condition)
        {
            Stopwatch waited = Stopwatch.StartNew();
            // Polls every 50 ms, so a status change is seen within that interval, up to the
            // 15-second limit.
            while (!condition())
            {
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(15), "timed out");
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Runs the stand-in game's launcher (stubs/riftbreaker_win_release), built beside these tests,
    /// and ends it by its process id. Tests that use it share port 21110, so they never run at once.
    /// </summary>
    internal sealed class StandInGame : IDisposable
    {
        private readonly Process _process;

        public StandInGame(string modStatus = null)
        {
            DirectoryInfo output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')); // tests/bin/<configuration>/net48
            // Four parents up from net48 is the folder above tests; the launcher is taken from the
            // build with the same configuration.
            string launcher = Path.Combine(output.Parent.Parent.Parent.Parent.FullName, "stubs", "riftbreaker_win_release", "bin", output.Parent.Name, "net10.0", "riftbreaker_win_release");
            _process = Process.Start(new ProcessStartInfo(launcher, modStatus ?? "") { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.StartsWith("Listening", _process.StandardOutput.ReadLine());
        }

        public StreamReader Output { get { return _process.StandardOutput; } }

        public void Dispose()
        {
            using (Process process = Process.GetProcessById(_process.Id)) process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }

    /// <summary>
    /// DisableParallelization also keeps this collection from running beside any other test
    /// collection.
    /// </summary>
    [CollectionDefinition("Stand-in game", DisableParallelization = true)]
    public class StandInGameCollection { }
}

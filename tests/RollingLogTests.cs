/*
 * Fills a fresh temporary folder's log past 1 MiB twice, to check that the first pass moves the
 * oldest text into the backup and the second replaces that backup.
 */
using System.IO;
using RiftbreakerTwitchChaos.Tray.Diagnostics;
using Xunit;

namespace RiftbreakerTwitchChaos.Tray.Tests
{
    public class RollingLogTests
    {
        [Fact]
        public void RollsOverPastItsLimitAndKeepsOneBackup()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "tray.log");
            RollingLog log = new RollingLog(path);
            string filler = new string('x', 1000);

            log.Info("oldest");
            // Each filler line is about 1,040 bytes with timestamp and level, so the file passes
            // 1,048,576 bytes after about 1,010 lines, rolls once and moves "oldest" into
            // tray.log.1.
            for (int i = 0; i < 1100; i++) log.Info(filler);
            log.Warn("second");
            Assert.Contains("oldest", File.ReadAllText(path + ".1"));
            Assert.Contains("[WARN] second", File.ReadAllText(path));

            for (int i = 0; i < 1100; i++) log.Error(filler);
            log.Info("third");
            // The second rollover replaced the backup, so "oldest" is gone and only tray.log and
            // tray.log.1 remain.
            Assert.DoesNotContain("oldest", File.ReadAllText(path + ".1"));
            Assert.Contains("[INFO] third", File.ReadAllText(path));
            Assert.Equal(2, Directory.GetFiles(folder).Length);
            Directory.Delete(folder, true);
        }
    }
}

using System.Threading;
using RiftbreakerTwitchChaos.Tray.Game;
using RiftbreakerTwitchChaos.Tray.Protocol;
using Xunit;
using static RiftbreakerTwitchChaos.Tray.Tests.TestSupport;

namespace RiftbreakerTwitchChaos.Tray.Tests
{
    [Collection("Stand-in game")]
    public class GameBridgeTests
    {
        [Fact]
        public void WaitsForRiftbreakerWithoutTheGame()
        {
            using (GameBridge bridge = new GameBridge(Log(), false))
            {
                bridge.Start();
                WaitUntil(() => bridge.Status == "Waiting for Riftbreaker");
                Assert.False(bridge.IsReady);
            }
        }

        [Fact]
        public void ReadyWithTheWholeSessionIdAndDelivers()
        {
            // Everything after "ready:1:" is the session id, so its inner colon is kept:
            // "abc:def".
            using (StandInGame game = new StandInGame("ready:1:abc:def"))
            using (GameBridge bridge = new GameBridge(Log(), false))
            {
                bridge.Start();
                WaitUntil(() => bridge.IsReady);
                Assert.Equal("Ready", bridge.Status);
                Assert.Equal("abc:def", bridge.GameSessionId);

                DisasterRequest request = Request("bridge-1", "acid_rain");
                DeliveryResult result = bridge.TriggerAsync(request, CancellationToken.None).Result;
                Assert.Equal("accepted", result.Outcome);
                Assert.Equal("abc:def", result.GameSessionId);
                Assert.Equal("Disaster acid_rain for request bridge-1", game.Output.ReadLine());
                Assert.Equal("duplicate", bridge.TriggerAsync(request, CancellationToken.None).Result.Outcome);
            }
        }

        [Theory]
        [InlineData("not_ready", "Game unavailable")]
        [InlineData("ready:2:abc", "Protocol mismatch")]
        public void AModThatIsNotReadyIsReported(string modStatus, string expected)
        {
            using (new StandInGame(modStatus))
            using (GameBridge bridge = new GameBridge(Log(), false))
            {
                bridge.Start();
                WaitUntil(() => bridge.Status == expected);
                Assert.Equal(modStatus, bridge.ModStatus);
                Assert.False(bridge.IsReady);
            }
        }

        [Fact]
        public void RestartIsRequiredUntilTheGameExits()
        {
            // Not in a using block: the game is ended midway to see the status change back.
            StandInGame game = new StandInGame();
            // With true as the second argument, a running game leaves the bridge asking for a
            // restart rather than becoming ready.
            using (GameBridge bridge = new GameBridge(Log(), true))
            {
                bridge.Start();
                WaitUntil(() => bridge.Status == "Restart Riftbreaker required");
                game.Dispose();
                WaitUntil(() => bridge.Status == "Waiting for Riftbreaker");
            }
        }
    }
}

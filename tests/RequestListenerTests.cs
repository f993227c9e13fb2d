using System;
using System.Net;
using RiftbreakerTwitchChaos.Tray.Diagnostics;
using RiftbreakerTwitchChaos.Tray.Game;
using RiftbreakerTwitchChaos.Tray.Protocol;
using RiftbreakerTwitchChaos.Tray.Queue;
using Xunit;
using static RiftbreakerTwitchChaos.Tray.Tests.TestSupport;

namespace RiftbreakerTwitchChaos.Tray.Tests
{
    [Collection("Stand-in game")]
    public class RequestListenerTests
    {
        [Fact]
        public void APostedRequestIsAnsweredWithItsOutcome()
        {
            RollingLog log = Log();
            using (new StandInGame("ready:1:listener-session"))
            using (GameBridge bridge = new GameBridge(log, false))
            using (DisasterDeliveryQueue queue = new DisasterDeliveryQueue(bridge, log))
            using (RequestListener listener = new RequestListener(queue, log))
            using (WebClient web = new WebClient())
            {
                listener.Start();
                // The listener starts before the bridge, in the same order as the tray.
                bridge.Start();
                WaitUntil(() => bridge.IsReady);

                // The request uses camelCase names and expires one minute ahead, within the
                // accepted window.
                string request = "{\"version\":1,\"requestId\":\"post-1\",\"disasterId\":\"firestorm\",\"expiresAt\":\"" + DateTimeOffset.UtcNow.AddMinutes(1).ToString("o") + "\"}";
                Assert.Equal("{\"RequestId\":\"post-1\",\"Outcome\":\"accepted\",\"GameSessionId\":\"listener-session\"}", web.UploadString("http://localhost:21111/", request));
                Assert.Contains("\"Outcome\":\"duplicate\"", web.UploadString("http://localhost:21111/", request));
                // An unparseable body never reaches the queue and is answered invalid_request.
                Assert.Contains("\"Outcome\":\"invalid_request\"", web.UploadString("http://localhost:21111/", "not json"));
            }
        }
    }
}

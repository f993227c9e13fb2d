using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using RiftbreakerTwitchChaos.Tray.Game;
using Xunit;
using static RiftbreakerTwitchChaos.Tray.Tests.TestSupport;

namespace RiftbreakerTwitchChaos.Tray.Tests
{
    public class LrdbClientTests
    {
        /// <summary>
        /// A small LRDB peer on a free port for one connection: it announces the given protocol,
        /// answers pause, and answers the n-th eval with reply(id, n); a null reply closes the
        /// connection.
        /// </summary>
        private static int StartPeer(string protocol, Func<int, int, string> reply)
        {
            // Port 0 lets the system pick a free port, read back at the end once listening has
            // started.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(client.GetStream()))
                using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" })
                {
                    // Stopping the listener after the first accept makes the peer serve exactly
                    // one connection.
                    listener.Stop();
                    writer.WriteLine("{\"method\":\"connected\",\"params\":{\"protocol_version\":\"" + protocol + "\"}}");
                    int evals = 0;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Method and id are picked out with regular expressions rather than parsed
                        // as JSON.
                        string method = Regex.Match(line, "\"method\":\"(\\w+)\"").Groups[1].Value;
                        int id = int.Parse(Regex.Match(line, "\"id\":(\\d+)").Groups[1].Value);
                        // Pause gets only the paused notification, with no result for its id.
                        if (method == "pause") writer.WriteLine("{\"method\":\"paused\"}");
                        if (method != "eval") continue;
                        // evals counts from 1, so n is 1 for the status eval and 2 for the first
                        // trigger.
                        string answer = reply(id, ++evals);
                        // Returning disposes the client, closing the connection without an answer.
                        if (answer == null) return;
                        writer.WriteLine(answer);
                    }
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static string Result(int id, string value) { return "{\"id\":" + id + ",\"result\":[\"" + value + "\"]}"; }

        [Fact]
        public async Task AnUnsupportedProtocolIsRefused()
        {
            using (LrdbClient client = new LrdbClient(Log(), StartPeer("3", (id, n) => Result(id, "ready:1:s"))))
            {
                InvalidOperationException refused = await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConnectAndGetStatusAsync(CancellationToken.None));
                Assert.Contains("protocol version", refused.Message);
            }
        }

        [Fact]
        public async Task AnEvalErrorIsRaised()
        {
            // The peer's error message reaches the exception the client raises.
            using (LrdbClient client = new LrdbClient(Log(), StartPeer("2", (id, n) => "{\"id\":" + id + ",\"error\":{\"message\":\"boom\"}}")))
            {
                InvalidOperationException failed = await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConnectAndGetStatusAsync(CancellationToken.None));
                Assert.Contains("boom", failed.Message);
            }
        }

        [Fact]
        public async Task AConnectionClosedAfterTheTriggerWasSentIsAmbiguous()
        {
            // The first eval answers the status; the second, the trigger, gets the connection
            // closed instead.
            using (LrdbClient client = new LrdbClient(Log(), StartPeer("2", (id, n) => n == 1 ? Result(id, "ready:1:s") : null)))
            {
                Assert.Equal("ready:1:s", await client.ConnectAndGetStatusAsync(CancellationToken.None));
                // The trigger was already sent, so the client cannot know whether it ran and
                // raises AmbiguousDeliveryException rather than a plain failure.
                await Assert.ThrowsAsync<AmbiguousDeliveryException>(() => client.TriggerAsync("trigger-1", "earthquake", CancellationToken.None));
                Assert.False(client.IsConnected);
            }
        }
    }
}

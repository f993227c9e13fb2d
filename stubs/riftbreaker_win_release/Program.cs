// A stand-in for the game and its mod, not the game. Its native launcher is a process named
// riftbreaker_win_release, and it answers the game's Lua debugger (LRDB) as the tray uses it:
// JSON-RPC over TCP on 127.0.0.1:21110, one JSON object a line.
// Usage: riftbreaker_win_release [status]; without a status the mod reports ready:1:<new session id>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

string status = args.Length > 0 ? args[0] : "ready:1:" + Guid.NewGuid().ToString("N");
HashSet<string> disasters = new HashSet<string>(StringComparer.Ordinal) { "earthquake", "meteor_shower", "acid_rain", "tornado_near_player", "tornado_near_base", "firestorm" };
HashSet<string> seenRequests = new HashSet<string>(StringComparer.Ordinal);
Regex trigger = new Regex("\\(\"([^\"]*)\",\"([^\"]*)\"\\)$");

TcpListener listener = new TcpListener(IPAddress.Loopback, 21110);
listener.Start();
Console.WriteLine("Listening on 127.0.0.1:21110, mod status " + status);
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using (client)
    using (StreamReader reader = new StreamReader(client.GetStream()))
    using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" })
    {
        bool paused = false;
        await writer.WriteLineAsync("{\"jsonrpc\":\"2.0\",\"method\":\"connected\",\"params\":{\"protocol_version\":\"2\"}}");
        string line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            JsonNode message = JsonNode.Parse(line);
            string method = (string)message["method"];
            JsonNode id = message["id"]?.DeepClone();
            if (method == "pause" || method == "continue")
            {
                paused = method == "pause";
                await writer.WriteLineAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = null }.ToJsonString());
                await writer.WriteLineAsync("{\"jsonrpc\":\"2.0\",\"method\":\"" + (paused ? "paused" : "running") + "\"}");
                continue;
            }

            string chunk = method == "eval" ? (string)message["params"]?["chunk"] : null;
            string result = chunk == null || !paused ? null : Evaluate(chunk);
            JsonObject reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id };
            if (result == null) reply["error"] = new JsonObject { ["code"] = -32602, ["message"] = paused ? "unknown request" : "not paused" };
            else reply["result"] = new JsonArray(result);
            await writer.WriteLineAsync(reply.ToJsonString());
        }
    }
}

// The mod's side: the status chunk gives the status, a trigger chunk runs a disaster once per
// request id. Anything else is an error (null).
string Evaluate(string chunk)
{
    Match call = trigger.Match(chunk);
    if (call.Success)
    {
        string requestId = call.Groups[1].Value, disasterId = call.Groups[2].Value;
        if (!disasters.Contains(disasterId)) return "unknown_disaster";
        lock (seenRequests) { if (!seenRequests.Add(requestId)) return "duplicate"; }
        Console.WriteLine("Disaster " + disasterId + " for request " + requestId);
        return "accepted";
    }
    return chunk.Contains("RiftbreakerTwitchChaosStatus") ? status : null;
}

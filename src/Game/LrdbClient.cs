/*
 * Talks to an LRDB endpoint on the local machine, by default on port 21110, using JSON-RPC 2.0
 * messages sent one per line over TCP, and reads newline-terminated JSON replies. Each public
 * operation holds a one-slot semaphore, so only one operation at a time uses the shared stream and
 * receive buffer. An operation pauses the remote Lua state, evaluates a chunk against its globals
 * and then sends continue, so the game is held only for that exchange. ConnectAndGetStatusAsync
 * opens a fresh socket and asks for the mod's status, and TriggerAsync runs the mod's trigger on
 * the connection left open. Reads, writes and the connect each time out after five seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using RiftbreakerTwitchChaos.Tray.Diagnostics;
using RiftbreakerTwitchChaos.Tray.Protocol;

namespace RiftbreakerTwitchChaos.Tray.Game
{
    internal sealed class LrdbClient : IDisposable
    {
        private const int DefaultPort = 21110;
        /// <summary>
        /// Limits one incoming line: ReadMessageAsync throws once this many bytes are buffered with
        /// no newline. The same value sets the serializer's length limit.
        /// </summary>
        private const int MaximumLineBytes = 64 * 1024;
        private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(5);
        private readonly RollingLog _log;
        private readonly int _port;
        /// <summary>
        /// Guards _client, _stream, _receiveBuffer and _paused. Disconnect takes no lock itself, so
        /// callers outside an operation use DisconnectAsync.
        /// </summary>
        private readonly SemaphoreSlim _operationLock = new SemaphoreSlim(1, 1);
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = MaximumLineBytes };
        /// <summary>
        /// Holds bytes received but not yet parsed. One read can bring part of a line or several
        /// lines, and whatever follows the first newline stays here for the next ReadMessageAsync.
        /// </summary>
        private readonly List<byte> _receiveBuffer = new List<byte>();
        private TcpClient _client;
        private NetworkStream _stream;
        /// <summary>
        /// NextId increments before it returns, so the first message id sent is 2.
        /// </summary>
        private int _nextId = 1;
        /// <summary>
        /// True between a confirmed pause and the following continue. EvaluateAsync refuses to run
        /// without it, and ContinueBestEffortAsync sends continue only when it is set.
        /// </summary>
        private bool _paused;
        private bool _disposed;

        public LrdbClient(RollingLog log, int port = DefaultPort) { _log = log; _port = port; }
        /// <summary>
        /// Poll with SelectRead is true both when data is waiting and when the peer has closed. A
        /// readable socket with zero bytes available is therefore taken as closed, and any
        /// exception also reads as disconnected.
        /// </summary>
        public bool IsConnected { get { try { return _client != null && _client.Connected && _stream != null && (!_client.Client.Poll(0, SelectMode.SelectRead) || _client.Client.Available != 0); } catch { return false; } } }

        public async Task<string> ConnectAndGetStatusAsync(CancellationToken cancellationToken)
        {
            await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Drops any previous socket, pause state and buffered bytes, so a status check
                // always starts on a new connection.
                Disconnect();
                TcpClient client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
                // Held from the start, so Disconnect closes it when the connect fails or times out.
                _client = client;
                // Only the IPv4 loopback address is tried.
                Task connect = client.ConnectAsync("127.0.0.1", _port);
                await WithTimeout(connect, OperationTimeout, cancellationToken).ConfigureAwait(false);
                _stream = client.GetStream(); _receiveBuffer.Clear();
                _log.Info("Connected to LRDB at 127.0.0.1:" + _port);
                // The inner finally resumes the game whether the status eval succeeds or throws.
                // On failure, the outer catch then closes the socket and rethrows. On success, the
                // connection stays open for TriggerAsync.
                try { await EnterPauseAsync(cancellationToken).ConfigureAwait(false); return await EvaluateStatusAsync(cancellationToken).ConfigureAwait(false); }
                finally { await ContinueBestEffortAsync().ConfigureAwait(false); }
            }
            catch { Disconnect(); throw; }
            finally { _operationLock.Release(); }
        }

        public async Task<string> TriggerAsync(string requestId, string disasterId, CancellationToken cancellationToken)
        {
            // Both inputs are checked again here because they are pasted into Lua source. The id
            // is limited to letters, digits, '_' and '-', and the disaster to a fixed set, so
            // neither can end the double-quoted string literal.
            if (!RequestValidator.IsValidRequestId(requestId) || !RequestValidator.IsAllowedDisaster(disasterId)) throw new ArgumentException("LRDB trigger inputs were not prevalidated.");
            await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            bool submitted = false;
            try
            {
                // A closed link fails before any pause is sent, so this exception passes through
                // unchanged and the caller treats the request as never sent.
                if (!IsConnected) throw new IOException("LRDB is not connected.");
                await EnterPauseAsync(cancellationToken).ConfigureAwait(false);
                // Calls the global RiftbreakerTwitchChaosTrigger when it is a function, and
                // otherwise the trigger field of the loaded module. Example: request "abc" for
                // "earthquake" appends ("abc","earthquake") to this expression.
                string guardedLookup = "(type(RiftbreakerTwitchChaosTrigger) == \"function\" and RiftbreakerTwitchChaosTrigger or package.loaded[\"riftbreaker_twitch_chaos_bridge\"].trigger)";
                string chunk = guardedLookup + "(\"" + requestId + "\",\"" + disasterId + "\")";
                // Set before the eval is sent: from here on, any failure may have reached the
                // game, so the catch reports it as ambiguous instead of as not delivered.
                submitted = true;
                return await EvaluateAsync(chunk, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Sends continue before closing so the game is not left paused, then drops the
                // connection, since the stream may still hold a partial or unread reply.
                await ContinueBestEffortAsync().ConfigureAwait(false);
                Disconnect();
                if (submitted) throw new AmbiguousDeliveryException("LRDB disconnected or failed after submission.", exception);
                throw;
            }
            finally { await ContinueBestEffortAsync().ConfigureAwait(false); _operationLock.Release(); }
        }

        private Task<string> EvaluateStatusAsync(CancellationToken cancellationToken)
        {
            // Tries a global status function first, then the module's status function. Each table
            // step is checked with type(), so a missing module yields "not_ready" instead of a Lua
            // error.
            return EvaluateAsync("type(RiftbreakerTwitchChaosStatus) == \"function\" and RiftbreakerTwitchChaosStatus() or (type(package) == \"table\" and type(package.loaded) == \"table\" and type(package.loaded[\"riftbreaker_twitch_chaos_bridge\"]) == \"table\" and type(package.loaded[\"riftbreaker_twitch_chaos_bridge\"].status) == \"function\" and package.loaded[\"riftbreaker_twitch_chaos_bridge\"].status() or \"not_ready\")", cancellationToken);
        }

        /// <summary>
        /// Sends pause and reads messages until a "paused" notification arrives, checking any
        /// "connected" notification on the way. Other messages in between, including the reply to
        /// the pause request, are discarded.
        /// </summary>
        private async Task EnterPauseAsync(CancellationToken cancellationToken)
        {
            int id = NextId();
            await SendAsync(new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "method", "pause" }, { "id", id } }, cancellationToken).ConfigureAwait(false);
            Dictionary<string, object> response;
            do { response = await ReadMessageAsync(cancellationToken).ConfigureAwait(false); ValidateConnectedNotification(response); } while (GetString(response, "method") != "paused");
            _paused = true;
        }

        /// <summary>
        /// Evaluates at stack level 0 with globals only, then skips messages until one carries this
        /// request's id, so notifications and stale replies are ignored. An error member, or a
        /// missing or empty result, throws. Otherwise the first result value is returned as a
        /// string, so a result of ["ready:1:abc"] returns "ready:1:abc".
        /// </summary>
        private async Task<string> EvaluateAsync(string chunk, CancellationToken cancellationToken)
        {
            if (!_paused) throw new InvalidOperationException("LRDB evaluation requires a paused stack.");
            int id = NextId();
            await SendAsync(new Dictionary<string, object> {
                { "jsonrpc", "2.0" }, { "method", "eval" }, { "id", id },
                { "params", new Dictionary<string, object> { { "chunk", chunk }, { "stack_no", 0 }, { "depth", 0 }, { "global", true }, { "local", false }, { "upvalue", false } } }
            }, cancellationToken).ConfigureAwait(false);
            Dictionary<string, object> response;
            do { response = await ReadMessageAsync(cancellationToken).ConfigureAwait(false); ValidateConnectedNotification(response); } while (!HasMatchingId(response, id));
            object error; if (response.TryGetValue("error", out error) && error != null) throw new InvalidOperationException("LRDB eval error: " + _json.Serialize(error));
            object result;
            if (!response.TryGetValue("result", out result)) throw new InvalidOperationException("LRDB eval returned no result.");
            // Both array shapes are accepted. Anything else, or an empty array, falls through to
            // the throw.
            object[] values = result as object[];
            if (values != null && values.Length > 0) return Convert.ToString(values[0]);
            ArrayList list = result as ArrayList;
            if (list != null && list.Count > 0) return Convert.ToString(list[0]);
            throw new InvalidOperationException("LRDB eval returned an empty result.");
        }

        /// <summary>
        /// Never throws and never waits for a reply: a send failure is only logged, and _paused is
        /// cleared either way, so a second call does nothing. It passes no cancellation token, so a
        /// cancelled operation still resumes the game.
        /// </summary>
        private async Task ContinueBestEffortAsync()
        {
            if (!_paused || _stream == null) return;
            try { await SendAsync(new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "method", "continue" }, { "id", NextId() } }, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception exception) { _log.Warn("Could not send LRDB continue: " + exception.Message); }
            finally { _paused = false; }
        }

        private async Task SendAsync(Dictionary<string, object> message, CancellationToken cancellationToken)
        {
            if (_stream == null) throw new IOException("LRDB stream is unavailable.");
            // Each message is one JSON object followed by a newline, encoded as UTF-8.
            byte[] bytes = Encoding.UTF8.GetBytes(_json.Serialize(message) + "\n");
            Task write = _stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
            await WithTimeout(write, OperationTimeout, cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the next complete line as a JSON object, reading 4096-byte chunks until a
        /// newline appears. Example: with the buffer holding {"a":1} then a newline then {"b", it
        /// returns the first object and keeps {"b" for the next call. A trailing carriage return is
        /// stripped. A line that is not an object, an oversized line, a timeout or a closed stream
        /// throws.
        /// </summary>
        private async Task<Dictionary<string, object>> ReadMessageAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                int newline = _receiveBuffer.IndexOf((byte)10);
                if (newline >= 0)
                {
                    byte[] lineBytes = _receiveBuffer.GetRange(0, newline).ToArray();
                    _receiveBuffer.RemoveRange(0, newline + 1);
                    string text = Encoding.UTF8.GetString(lineBytes).TrimEnd('\r');
                    Dictionary<string, object> message = _json.DeserializeObject(text) as Dictionary<string, object>;
                    if (message == null) throw new InvalidDataException("LRDB sent a non-object JSON message.");
                    return message;
                }
                // The size check runs only when no newline is buffered, so a complete line is
                // still returned even when the buffer has grown past the limit.
                if (_receiveBuffer.Count >= MaximumLineBytes) throw new InvalidDataException("LRDB line exceeded the maximum size.");
                byte[] buffer = new byte[4096];
                Task<int> read = _stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                int count = await WithTimeout(read, OperationTimeout, cancellationToken).ConfigureAwait(false);
                // A zero-byte read means the peer closed the stream.
                if (count <= 0) throw new EndOfStreamException("LRDB closed the connection.");
                for (int i = 0; i < count; i++) _receiveBuffer.Add(buffer[i]);
            }
        }

        /// <summary>
        /// Only a "connected" notification that states a protocol_version is checked, and that
        /// version must read "2". A notification without params, or without that field, passes.
        /// </summary>
        private void ValidateConnectedNotification(Dictionary<string, object> message)
        {
            if (GetString(message, "method") != "connected") return;
            object rawParams;
            if (!message.TryGetValue("params", out rawParams)) return;
            Dictionary<string, object> settings = rawParams as Dictionary<string, object>;
            object protocol;
            if (settings == null || !settings.TryGetValue("protocol_version", out protocol)) return;
            if (!string.Equals(Convert.ToString(protocol), "2", StringComparison.Ordinal)) throw new InvalidOperationException("Unsupported LRDB protocol version: " + protocol);
        }

        private static string GetString(Dictionary<string, object> message, string key)
        {
            object value; return message.TryGetValue(key, out value) ? Convert.ToString(value) : null;
        }

        private static bool HasMatchingId(Dictionary<string, object> message, int id)
        {
            // A message without an id, or with a null id, is never treated as a reply.
            object value; if (!message.TryGetValue("id", out value) || value == null) return false;
            return Convert.ToInt32(value) == id;
        }

        /// <summary>
        /// Interlocked keeps ids unique even for calls made outside the operation lock, such as the
        /// continue sent from Dispose.
        /// </summary>
        private int NextId() { return Interlocked.Increment(ref _nextId); }

        /// <summary>
        /// Races the task against a delay, and this method does not stop the raced task when it
        /// gives up on it. If the token fired, OperationCanceledException is thrown; otherwise a
        /// timeout throws TimeoutException. A task that finishes first has its own exception
        /// rethrown.
        /// </summary>
        private static async Task WithTimeout(Task task, TimeSpan timeout, CancellationToken cancellationToken)
        {
            Task delay = Task.Delay(timeout, cancellationToken);
            Task completed = await Task.WhenAny(task, delay).ConfigureAwait(false);
            if (!ReferenceEquals(completed, task)) { cancellationToken.ThrowIfCancellationRequested(); throw new TimeoutException("LRDB operation timed out."); }
            await task.ConfigureAwait(false);
        }

        /// <summary>
        /// Same race as above, for a task that returns a value.
        /// </summary>
        private static async Task<T> WithTimeout<T>(Task<T> task, TimeSpan timeout, CancellationToken cancellationToken)
        {
            Task delay = Task.Delay(timeout, cancellationToken);
            Task completed = await Task.WhenAny(task, delay).ConfigureAwait(false);
            if (!ReferenceEquals(completed, task)) { cancellationToken.ThrowIfCancellationRequested(); throw new TimeoutException("LRDB operation timed out."); }
            return await task.ConfigureAwait(false);
        }

        /// <summary>
        /// Takes no lock, because callers inside an operation already hold _operationLock. It
        /// resets pause state and buffered bytes so the next connection starts clean, and it
        /// ignores errors from disposal.
        /// </summary>
        public void Disconnect()
        {
            _paused = false;
            try { if (_stream != null) _stream.Dispose(); } catch { }
            try { if (_client != null) _client.Close(); } catch { }
            _stream = null; _client = null;
            _receiveBuffer.Clear();
        }

        /// <summary>
        /// Disconnect for callers outside an operation: it waits for the operation lock, so an
        /// operation in flight is not cut off while it reads or writes the stream and buffer.
        /// </summary>
        public async Task DisconnectAsync(CancellationToken cancellationToken)
        {
            await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try { Disconnect(); }
            finally { _operationLock.Release(); }
        }

        /// <summary>
        /// Blocks while it tries once to resume a paused game, then closes the socket. A second
        /// call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { ContinueBestEffortAsync().GetAwaiter().GetResult(); } catch { }
            Disconnect();
            _operationLock.Dispose();
        }
    }
}

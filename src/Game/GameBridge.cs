/*
 * Keeps track of whether the game's mod can take requests, and delivers disaster requests to it. A
 * background loop started by Start runs every two seconds. Each pass checks that the game process
 * is running, connects through LrdbClient and asks the mod for its status. It sets ready only when
 * that answer begins "ready:1:", and the rest of the answer becomes the session id. TriggerAsync
 * forwards a request only while ready, maps the mod's answer to a delivery outcome and clears
 * ready on failure, so the loop's next pass drops and rebuilds the link. All shared state sits
 * behind _sync, and StatusChanged is raised outside that lock, only when the status text changes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RiftbreakerTwitchChaos.Tray.Diagnostics;
using RiftbreakerTwitchChaos.Tray.Protocol;

namespace RiftbreakerTwitchChaos.Tray.Game
{
    internal sealed class GameBridge : IGameBridge, IDisposable
    {
        private readonly RollingLog _log;
        private readonly LrdbClient _lrdb;
        private readonly object _sync = new object();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private Task _monitorTask;
        private bool _ready;
        /// <summary>
        /// Set from the constructor flag. While it is true, the loop holds the bridge not ready and
        /// reports that a restart is needed. Only a pass that finds no game process clears it.
        /// </summary>
        private bool _restartRequired;
        private string _status = "Starting";
        private string _modStatus;
        private string _gameSessionId;

        public GameBridge(RollingLog log, bool startedWithRunningGameAndChangedConfig)
        {
            _log = log;
            _lrdb = new LrdbClient(log);
            _restartRequired = startedWithRunningGameAndChangedConfig;
        }

        /// <summary>
        /// Each property reads under _sync, so callers on other threads see the values written by
        /// the loop and by TriggerAsync.
        /// </summary>
        public bool IsReady { get { lock (_sync) return _ready; } }
        public string Status { get { lock (_sync) return _status; } }
        public string GameSessionId { get { lock (_sync) return _gameSessionId; } }
        public string ModStatus { get { lock (_sync) return _modStatus; } }
        public event Action<string> StatusChanged;

        public void Start()
        {
            // A second call leaves the running loop in place.
            if (_monitorTask != null) return;
            _monitorTask = Task.Run(() => MonitorAsync(_stop.Token));
        }

        /// <summary>
        /// Each pass takes one branch, in priority order: no process, restart pending, a ready link
        /// that has dropped, then a fresh connect attempt. A bridge that is ready and still
        /// connected does nothing on that pass and just waits.
        /// </summary>
        private async Task MonitorAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (!RiftbreakerProcessMonitor.IsRunning())
                    {
                        // DisconnectAsync waits for the client's operation lock, so a delivery
                        // already in flight finishes before the socket closes.
                        await _lrdb.DisconnectAsync(cancellationToken).ConfigureAwait(false);
                        lock (_sync) { _ready = false; _modStatus = null; _gameSessionId = null; }
                        // Only the game exiting clears the restart flag, so the next process start
                        // goes through a normal connect.
                        if (_restartRequired) { _restartRequired = false; _log.Info("Riftbreaker exited; restart requirement cleared."); }
                        SetStatus("Waiting for Riftbreaker");
                    }
                    else if (_restartRequired)
                    {
                        lock (_sync) { _ready = false; }
                        SetStatus("Restart Riftbreaker required");
                    }
                    else if (IsReady && !_lrdb.IsConnected)
                    {
                        // Ready is cleared before the disconnect, so TriggerAsync refuses new
                        // requests while the socket is torn down.
                        lock (_sync) { _ready = false; _modStatus = null; _gameSessionId = null; }
                        await _lrdb.DisconnectAsync(cancellationToken).ConfigureAwait(false);
                        SetStatus("Game unavailable");
                    }
                    else if (!IsReady)
                    {
                        // ConnectAndGetStatusAsync first drops any old connection, so each attempt
                        // starts on a fresh socket.
                        SetStatus("Connecting to mod");
                        string observedStatus = await _lrdb.ConnectAndGetStatusAsync(cancellationToken).ConfigureAwait(false);
                        if (observedStatus != null && observedStatus.StartsWith("ready:1:", StringComparison.Ordinal))
                        {
                            // Limited to 3 parts so a session id containing ':' stays whole.
                            // Example: "ready:1:x:y:z" gives session "x:y:z".
                            string[] parts = observedStatus.Split(new[] { ':' }, 3);
                            // An empty third part leaves the session id null.
                            string gameSessionId = parts.Length == 3 && parts[2].Length > 0 ? parts[2] : null;
                            lock (_sync) { _ready = true; _modStatus = observedStatus; _gameSessionId = gameSessionId; }
                            SetStatus("Ready");
                            _log.Info("Mod ready: " + observedStatus);
                        }
                        else
                        {
                            lock (_sync) { _ready = false; _modStatus = observedStatus; _gameSessionId = null; }
                            // The Lua status expression falls back to "not_ready" when no status
                            // function can be found, and that reads as the game being unavailable.
                            // Any other answer that is not ready, including null, reads as a
                            // protocol mismatch.
                            SetStatus(observedStatus == "not_ready" ? "Game unavailable" : "Protocol mismatch");
                            // The link is dropped so that the next pass reconnects and asks for
                            // the status again.
                            _lrdb.Disconnect();
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
                catch (Exception exception)
                {
                    // Any other failure, such as a timeout or a refused connection, clears ready
                    // and drops the link. The loop keeps running and retries after the delay.
                    lock (_sync) { _ready = false; }
                    _lrdb.Disconnect();
                    SetStatus("Game unavailable");
                    _log.Warn("Game bridge connection failed: " + exception.Message);
                }

                // The two-second delay paces every pass, including passes that ended in an error.
                // Dispose cancels the delay, and that ends the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Reports each outcome as a result instead of throwing. The mod's four known answers are
        /// mapped, and any other answer becomes internal_error. A failure after the chunk was
        /// handed to the send becomes outcome_unknown, and a failure before that becomes
        /// game_unavailable. Both failure paths clear ready, so the monitor loop reconnects.
        /// </summary>
        public async Task<DeliveryResult> TriggerAsync(DisasterRequest request, CancellationToken cancellationToken)
        {
            if (!IsReady) return new DeliveryResult(request.RequestId, "game_unavailable");
            // The status shows the delivery while it runs, and finally restores it. When the
            // delivery cleared ready, the restored status is "Game unavailable", and that change
            // raises StatusChanged for listeners.
            SetStatus("Delivering " + request.DisasterId);
            try
            {
                string result = await _lrdb.TriggerAsync(request.RequestId, request.DisasterId, cancellationToken).ConfigureAwait(false);
                if (result == "accepted" || result == "duplicate" || result == "invalid_request_id" || result == "unknown_disaster")
                    return new DeliveryResult(request.RequestId, MapModOutcome(result), GameSessionId);
                return new DeliveryResult(request.RequestId, "internal_error", GameSessionId);
            }
            catch (AmbiguousDeliveryException exception)
            {
                // This means the trigger may or may not have fired in the game. outcome_unknown
                // tells the caller not to assume either result.
                _log.Warn("Ambiguous game outcome for request " + request.RequestId + ": " + exception.Message);
                lock (_sync) { _ready = false; }
                return new DeliveryResult(request.RequestId, "outcome_unknown", GameSessionId);
            }
            catch (Exception exception)
            {
                _log.Warn("Game delivery failed before acknowledgement for request " + request.RequestId + ": " + exception.Message);
                lock (_sync) { _ready = false; }
                return new DeliveryResult(request.RequestId, "game_unavailable", GameSessionId);
            }
            finally { SetStatus(IsReady ? "Ready" : "Game unavailable"); }
        }

        /// <summary>
        /// Maps the mod's answers to outcome names. Only invalid_request_id is renamed, to
        /// invalid_request, the same code that RequestValidator.Validate returns for a bad id.
        /// </summary>
        private static string MapModOutcome(string result)
        {
            switch (result)
            {
                case "accepted": return "accepted";
                case "duplicate": return "duplicate";
                case "invalid_request_id": return "invalid_request";
                case "unknown_disaster": return "unknown_disaster";
                default: return "internal_error";
            }
        }

        /// <summary>
        /// The compare and store happen under the lock, but logging and handlers run after it is
        /// released. Example: setting "Ready" twice in a row logs and raises the event only once.
        /// </summary>
        private void SetStatus(string status)
        {
            Action<string> statusChanged = null;
            lock (_sync)
            {
                if (string.Equals(_status, status, StringComparison.Ordinal)) return;
                _status = status;
                // The handler list is read once under the lock, so a later subscribe or
                // unsubscribe does not affect this invocation.
                statusChanged = StatusChanged;
            }

            _log.Info("Status: " + status);
            if (statusChanged != null) statusChanged(status);
        }

        /// <summary>
        /// Cancels the loop and waits up to three seconds for it to end. The client is disposed
        /// after the wait whether or not the loop has ended.
        /// </summary>
        public void Dispose()
        {
            _stop.Cancel();
            try { if (_monitorTask != null) _monitorTask.Wait(TimeSpan.FromSeconds(3)); } catch { }
            _lrdb.Dispose();
            _stop.Dispose();
        }
    }

    /// <summary>
    /// Thrown by LrdbClient.TriggerAsync when a failure comes after the trigger chunk was handed to
    /// the send. This lets the caller tell a trigger that may have been applied from one that never
    /// left.
    /// </summary>
    internal sealed class AmbiguousDeliveryException : Exception
    {
        public AmbiguousDeliveryException(string message, Exception inner) : base(message, inner) { }
    }
}

/*
 * Holds up to 32 validated disaster requests and delivers them one at a time to the game bridge
 * from a single background worker, passing each outcome to the request's completion callback.
 * Enqueue answers at once and never blocks: invalid, repeated or excess requests are refused
 * without being stored. Requests still waiting are answered game_unavailable when the bridge
 * reports a status while not ready, and bridge_shutdown when the queue stops. QueueDepth and the
 * position returned on submission both count the request being delivered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RiftbreakerTwitchChaos.Tray.Diagnostics;
using RiftbreakerTwitchChaos.Tray.Game;
using RiftbreakerTwitchChaos.Tray.Protocol;

namespace RiftbreakerTwitchChaos.Tray.Queue
{
    internal sealed class DisasterDeliveryQueue : IDisposable
    {
        private const int Capacity = 32;
        private readonly IGameBridge _gameBridge;
        private readonly RollingLog _log;
        private readonly object _idsLock = new object();
        /// <summary>
        /// Holds every request id ever accepted. Ids are never removed, so a repeated id is refused
        /// as duplicate even after its delivery has finished.
        /// </summary>
        private readonly HashSet<string> _knownIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Bounded at Capacity, so TryAdd fails instead of blocking when the queue is full.
        /// </summary>
        private readonly BlockingCollection<QueuedRequest> _queue = new BlockingCollection<QueuedRequest>(new ConcurrentQueue<QueuedRequest>(), Capacity);
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly Task _worker;
        /// <summary>
        /// 1 while the worker is delivering a request it has taken, otherwise 0.
        /// </summary>
        private int _inFlight;

        public DisasterDeliveryQueue(IGameBridge gameBridge, RollingLog log)
        {
            _gameBridge = gameBridge;
            _log = log;
            _gameBridge.StatusChanged += OnGameStatusChanged;
            _worker = Task.Run(() => WorkerAsync(_stop.Token));
        }

        public int QueueDepth
        {
            // Example: three requests waiting and one being delivered gives 4.
            get { return _queue.Count + Volatile.Read(ref _inFlight); }
        }

        public QueueSubmission Enqueue(DisasterRequest request, Action<DeliveryResult> completed)
        {
            // Validation and readiness are checked before the lock. A refused request is not
            // recorded, so it may be sent again with the same id.
            string error = RequestValidator.Validate(request, DateTimeOffset.UtcNow);
            if (error != null) return new QueueSubmission(false, 0, error);
            if (!_gameBridge.IsReady) return new QueueSubmission(false, 0, "game_unavailable");

            lock (_idsLock)
            {
                // The id check and the add happen under one lock, so two concurrent submissions of
                // the same id cannot both be queued.
                if (_knownIds.Contains(request.RequestId)) return new QueueSubmission(false, 0, "duplicate");
                QueuedRequest queued = new QueuedRequest(request, completed);
                // Once Dispose has completed adding, TryAdd throws (ObjectDisposedException is an
                // InvalidOperationException too), and the request is answered bridge_shutdown.
                try { if (!_queue.TryAdd(queued)) return new QueueSubmission(false, 0, "queue_full"); }
                catch (InvalidOperationException) { return new QueueSubmission(false, 0, "bridge_shutdown"); }
                // The id is recorded only after TryAdd succeeds, so a request refused as
                // queue_full can be retried with the same id.
                _knownIds.Add(request.RequestId);
                _log.Info("Queued request " + request.RequestId + " for " + request.DisasterId);
                // The position counts this request, the others waiting and the one in flight.
                // Math.Max keeps it at least 1 when the worker has already taken and finished this
                // request.
                return new QueueSubmission(true, Math.Max(1, _queue.Count + Volatile.Read(ref _inFlight)), null);
            }
        }

        /// <summary>
        /// Answers every request still waiting with the given outcome, and leaves the request being
        /// delivered alone. TryTake competes with the worker's Take, so each request is taken by
        /// only one of them.
        /// </summary>
        public void CancelPending(string outcome)
        {
            QueuedRequest queued;
            while (_queue.TryTake(out queued))
            {
                Complete(queued, new DeliveryResult(queued.Request.RequestId, outcome));
            }
        }

        private void OnGameStatusChanged(string status)
        {
            // This runs on whichever thread raised the status change. Any change seen while the
            // bridge is not ready flushes the waiting requests instead of leaving them for a
            // reconnect.
            if (!_gameBridge.IsReady) CancelPending("game_unavailable");
        }

        private async Task WorkerAsync(CancellationToken cancellationToken)
        {
            // However the loop ends, the outer finally answers any requests left in the queue with
            // bridge_shutdown.
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    QueuedRequest queued;
                    try { queued = _queue.Take(cancellationToken); }
                    catch (OperationCanceledException) { return; }
                    catch (InvalidOperationException) { return; }

                    Interlocked.Exchange(ref _inFlight, 1);
                    DeliveryResult result;
                    try
                    {
                        // Expiry and readiness are checked again at delivery time, because a
                        // request may have waited behind others or the link may have dropped after
                        // it was queued.
                        if (queued.Request.ExpiresAt <= DateTimeOffset.UtcNow) result = new DeliveryResult(queued.Request.RequestId, "expired");
                        else if (!_gameBridge.IsReady) result = new DeliveryResult(queued.Request.RequestId, "game_unavailable");
                        else result = await _gameBridge.TriggerAsync(queued.Request, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancellation that reaches here is reported as bridge_shutdown.
                        result = new DeliveryResult(queued.Request.RequestId, "bridge_shutdown");
                    }
                    catch (Exception exception)
                    {
                        _log.Error("Unhandled delivery failure for " + queued.Request.RequestId + ": " + exception.Message);
                        result = new DeliveryResult(queued.Request.RequestId, "internal_error");
                    }
                    finally { Interlocked.Exchange(ref _inFlight, 0); }
                    // The callback runs on the worker thread, after _inFlight is reset and before
                    // the next request is taken.
                    Complete(queued, result);
                }
            }
            finally { CancelPending("bridge_shutdown"); }
        }

        private void Complete(QueuedRequest queued, DeliveryResult result)
        {
            _log.Info("Request " + result.RequestId + " completed with " + result.Outcome);
            // A callback that throws is logged and swallowed, so the worker keeps running.
            try { if (queued.Completed != null) queued.Completed(result); }
            catch (Exception exception) { _log.Warn("Completion callback failed: " + exception.Message); }
        }

        /// <summary>
        /// Stops new submissions first, then cancels the worker and waits up to seven seconds,
        /// longer than the client's five-second operation timeout. After that it answers whatever
        /// is left with bridge_shutdown.
        /// </summary>
        public void Dispose()
        {
            _gameBridge.StatusChanged -= OnGameStatusChanged;
            _queue.CompleteAdding();
            _stop.Cancel();
            try { _worker.Wait(TimeSpan.FromSeconds(7)); } catch { }
            CancelPending("bridge_shutdown");
            // A worker still in delivery drains the queue when it ends, so both stay undisposed
            // until then.
            if (!_worker.IsCompleted) return;
            _queue.Dispose();
            _stop.Dispose();
        }

        private sealed class QueuedRequest
        {
            public QueuedRequest(DisasterRequest request, Action<DeliveryResult> completed)
            {
                Request = request;
                Completed = completed;
            }

            public DisasterRequest Request { get; private set; }
            public Action<DeliveryResult> Completed { get; private set; }
        }
    }
}

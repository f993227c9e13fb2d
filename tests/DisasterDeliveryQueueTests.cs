/*
 * Runs DisasterDeliveryQueue against a fake bridge whose delivery can be held open, to check
 * duplicates, capacity and positions, loss of readiness, shutdown and recovery from failures. The
 * fake sets Delivering when a delivery starts, then blocks on Gate. Tests reset Gate so one item
 * stays in delivery and later submissions must wait behind it. Each test waits on Delivering
 * before enqueueing more, so it knows which item is the one in delivery. Callbacks complete a
 * TaskCompletionSource that runs its continuations asynchronously, so test code never runs inside
 * the queue's callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RiftbreakerTwitchChaos.Tray.Game;
using RiftbreakerTwitchChaos.Tray.Protocol;
using RiftbreakerTwitchChaos.Tray.Queue;
using Xunit;
using static RiftbreakerTwitchChaos.Tray.Tests.TestSupport;

namespace RiftbreakerTwitchChaos.Tray.Tests
{
    public class DisasterDeliveryQueueTests
    {
        private sealed class FakeGameBridge : IGameBridge
        {
            public bool IsReady { get; set; } = true;
            public bool Throw { get; set; }
            /// <summary>Reset it to hold the delivery in flight.</summary>
            public ManualResetEventSlim Gate { get; } = new ManualResetEventSlim(true);
            /// <summary>
            /// Set as soon as TriggerAsync is entered, so a test knows the first item has reached
            /// the bridge before it submits others.
            /// </summary>
            public ManualResetEventSlim Delivering { get; } = new ManualResetEventSlim();
            public event Action<string> StatusChanged;

            /// <summary>
            /// Lets a test raise StatusChanged as the real bridge does when its status moves.
            /// </summary>
            public void Raise(string status) { StatusChanged?.Invoke(status); }

            public Task<DeliveryResult> TriggerAsync(DisasterRequest request, CancellationToken cancellationToken)
            {
                Delivering.Set();
                // The exception is thrown from the call itself, not from a returned task, so the
                // queue must handle a bridge that fails synchronously.
                if (Throw) throw new InvalidOperationException("bridge failed");
                // Returns once the gate is set, or throws OperationCanceledException when the
                // token is cancelled, so a reset gate keeps the delivery in flight until one of
                // those happens.
                Gate.Wait(cancellationToken);
                return Task.FromResult(new DeliveryResult(request.RequestId, "accepted", "session-1"));
            }
        }

        private static DeliveryResult Result(TaskCompletionSource<DeliveryResult> completion)
        {
            // A missing callback fails the test after 10 seconds instead of hanging it.
            Assert.True(completion.Task.Wait(TimeSpan.FromSeconds(10)), "no completion");
            return completion.Task.Result;
        }

        private static TaskCompletionSource<DeliveryResult> Completion()
        {
            return new TaskCompletionSource<DeliveryResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        [Fact]
        public void ADuplicateIdIsRejectedAlsoAfterItCompleted()
        {
            using (DisasterDeliveryQueue queue = new DisasterDeliveryQueue(new FakeGameBridge(), Log()))
            {
                TaskCompletionSource<DeliveryResult> first = Completion();
                // A rejected submission reports its outcome in Error and never calls back, so null
                // callbacks are passed where rejection is expected.
                Assert.True(queue.Enqueue(Request("dup-1"), r => first.SetResult(r)).Accepted);
                Assert.Equal("duplicate", queue.Enqueue(Request("dup-1"), null).Error);
                Assert.Equal("session-1", Result(first).GameSessionId);
                // The id is still refused after its delivery completed, not only while it is in
                // flight or waiting.
                Assert.Equal("duplicate", queue.Enqueue(Request("dup-1"), null).Error);
            }
        }

        [Fact]
        public void QueueIsFullAtThe33rdWaitingItemAndPositionsCountTheItemInDelivery()
        {
            FakeGameBridge bridge = new FakeGameBridge();
            using (DisasterDeliveryQueue queue = new DisasterDeliveryQueue(bridge, Log()))
            {
                bridge.Gate.Reset();
                queue.Enqueue(Request("in-flight"), null);
                Assert.True(bridge.Delivering.Wait(TimeSpan.FromSeconds(10)));
                TaskCompletionSource<DeliveryResult> firstWaiting = Completion();
                Assert.Equal(2, queue.Enqueue(Request("wait-0"), r => firstWaiting.SetResult(r)).Position);
                // The item in delivery is position 1, so wait-0 is 2 and wait-i is i + 2, ending
                // with wait-31 at 33.
                for (int i = 1; i < 32; i++) Assert.Equal(i + 2, queue.Enqueue(Request("wait-" + i), null).Position);
                // wait-32 would be the 33rd waiting item, one more than fit beside the item in
                // delivery.
                Assert.Equal("queue_full", queue.Enqueue(Request("wait-32"), null).Error);

                bridge.Gate.Set();
                Result(firstWaiting);
                // Once the first waiting item is done there is room again, and wait-32 is
                // accepted, so a queue_full rejection does not mark its id as seen.
                Assert.True(queue.Enqueue(Request("wait-32"), null).Accepted);
            }
        }

        [Fact]
        public void GameUnavailableAtSubmitAndWhenTheBridgeStopsBeingReady()
        {
            FakeGameBridge bridge = new FakeGameBridge { IsReady = false };
            using (DisasterDeliveryQueue queue = new DisasterDeliveryQueue(bridge, Log()))
            {
                Assert.Equal("game_unavailable", queue.Enqueue(Request("late-1"), null).Error);

                bridge.IsReady = true;
                bridge.Gate.Reset();
                queue.Enqueue(Request("in-flight"), null);
                Assert.True(bridge.Delivering.Wait(TimeSpan.FromSeconds(10)));
                TaskCompletionSource<DeliveryResult> waiting = Completion();
                // This item waits behind the held delivery until the fake reports a status while
                // not ready.
                queue.Enqueue(Request("waiting"), r => waiting.SetResult(r));
                bridge.IsReady = false;
                bridge.Raise("Game unavailable");
                Assert.Equal("game_unavailable", Result(waiting).Outcome);
                // Releases the held delivery so disposing the queue does not leave it blocked.
                bridge.Gate.Set();
            }
        }

        [Fact]
        public void DisposeAnswersWhatWaitsWithBridgeShutdown()
        {
            FakeGameBridge bridge = new FakeGameBridge();
            // No using block: Dispose is called partway through, with one item in delivery and one
            // waiting.
            DisasterDeliveryQueue queue = new DisasterDeliveryQueue(bridge, Log());
            bridge.Gate.Reset();
            TaskCompletionSource<DeliveryResult> inFlight = Completion(), waiting = Completion();
            queue.Enqueue(Request("in-flight"), r => inFlight.SetResult(r));
            Assert.True(bridge.Delivering.Wait(TimeSpan.FromSeconds(10)));
            queue.Enqueue(Request("waiting"), r => waiting.SetResult(r));
            queue.Dispose();
            Assert.Equal("bridge_shutdown", Result(inFlight).Outcome);
            Assert.Equal("bridge_shutdown", Result(waiting).Outcome);
            // After Dispose, a submission is refused with bridge_shutdown at once.
            Assert.Equal("bridge_shutdown", queue.Enqueue(Request("after-dispose"), null).Error);
        }

        [Fact]
        public void AThrowingBridgeOrCallbackDoesNotStopTheWorker()
        {
            FakeGameBridge bridge = new FakeGameBridge { Throw = true };
            using (DisasterDeliveryQueue queue = new DisasterDeliveryQueue(bridge, Log()))
            {
                TaskCompletionSource<DeliveryResult> failed = Completion(), next = Completion();
                // The callback records its result before throwing, so the test still sees the
                // outcome after the queue meets the callback's exception.
                queue.Enqueue(Request("fails"), r => { failed.SetResult(r); throw new InvalidOperationException("callback failed"); });
                Assert.Equal("internal_error", Result(failed).Outcome);
                bridge.Throw = false;
                queue.Enqueue(Request("next"), r => next.SetResult(r));
                // The worker survived both the bridge's and the callback's exception and delivers
                // the next request.
                Assert.Equal("accepted", Result(next).Outcome);
            }
        }
    }
}

/*
 * Holds two data carriers. DisasterRequest is an incoming request that RequestValidator checks,
 * and DeliveryResult is the fixed answer for it: an outcome string and, when known, the game
 * session id.
 */
using System;

namespace RiftbreakerTwitchChaos.Tray.Protocol
{
    internal sealed class DisasterRequest
    {
        public int Version { get; set; }
        public string RequestId { get; set; }
        public string DisasterId { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
    }

    internal sealed class DeliveryResult
    {
        public DeliveryResult(string requestId, string outcome, string gameSessionId = null)
        {
            RequestId = requestId;
            Outcome = outcome;
            GameSessionId = gameSessionId;
        }

        public string RequestId { get; private set; }
        public string Outcome { get; private set; }
        public string GameSessionId { get; private set; }
    }
}

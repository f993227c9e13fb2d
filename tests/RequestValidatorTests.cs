/*
 * Checks RequestValidator against a fixed Now, so each expiry boundary is exact to the tick.
 * Validate returns null for a valid request or the first failing outcome code. The assertions show
 * the order of the checks: version and id, then disaster, then expiry.
 */
using System;
using RiftbreakerTwitchChaos.Tray.Protocol;
using Xunit;

namespace RiftbreakerTwitchChaos.Tray.Tests
{
    public class RequestValidatorTests
    {
        private static readonly DateTimeOffset Now = new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

        private static string Validate(int version, string requestId, string disasterId, DateTimeOffset expiresAt)
        {
            return RequestValidator.Validate(new DisasterRequest { Version = version, RequestId = requestId, DisasterId = disasterId, ExpiresAt = expiresAt }, Now);
        }

        [Fact]
        public void EachOutcomeInTheOrderOfTheChecks()
        {
            // The limits that still pass: a 64-character id, and an expiry exactly five minutes
            // after Now.
            Assert.Null(Validate(1, new string('a', 64), "tornado_near_base", Now.AddMinutes(5)));
            Assert.Equal("invalid_request", RequestValidator.Validate(null, Now));
            // The version and the id are checked before the disaster and the expiry.
            Assert.Equal("invalid_request", Validate(2, "abc-1", "volcano", Now));
            // A quote inside the id makes it invalid.
            Assert.Equal("invalid_request", Validate(1, "abc\"1", "volcano", Now));
            // 65 characters is one past the id limit.
            Assert.Equal("invalid_request", Validate(1, new string('a', 65), "earthquake", Now.AddMinutes(1)));
            // The disaster is matched with its case, and before the expiry.
            Assert.Equal("unknown_disaster", Validate(1, "abc-1", "Earthquake", Now));
            // An expiry equal to Now counts as expired.
            Assert.Equal("expired", Validate(1, "abc-1", "earthquake", Now));
            // An expiry more than five minutes ahead, by one tick, is invalid_request rather than
            // accepted.
            Assert.Equal("invalid_request", Validate(1, "abc-1", "earthquake", Now.AddMinutes(5).AddTicks(1)));
        }
    }
}

/*
 * Checks incoming disaster requests before they are queued. It returns null when a request passes,
 * or an outcome string naming the first rule that failed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RiftbreakerTwitchChaos.Tray.Protocol
{
    internal static class RequestValidator
    {
        /// <summary>
        /// Matches 1 to 64 ASCII letters, digits, '_' or '-', anchored at both ends so no other
        /// character can appear.
        /// </summary>
        private static readonly Regex RequestIdPattern = new Regex("^[A-Za-z0-9_-]{1,64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly HashSet<string> AllowedDisasters = new HashSet<string>(StringComparer.Ordinal)
        {
            "earthquake",
            "meteor_shower",
            "acid_rain",
            "tornado_near_player",
            "tornado_near_base",
            "firestorm"
        };

        public static bool IsValidRequestId(string requestId)
        {
            return requestId != null && RequestIdPattern.IsMatch(requestId);
        }

        public static bool IsAllowedDisaster(string disasterId)
        {
            return disasterId != null && AllowedDisasters.Contains(disasterId);
        }

        public static string Validate(DisasterRequest request, DateTimeOffset now)
        {
            // Checks run in order, so a request with both a bad id and an unknown disaster reports
            // invalid_request. Expiry must lie after now and no later than five minutes ahead.
            // Expiring exactly now gives expired, and now plus 5 minutes 1 second gives
            // invalid_request.
            if (request == null || request.Version != 1 || !IsValidRequestId(request.RequestId)) return "invalid_request";
            if (!IsAllowedDisaster(request.DisasterId)) return "unknown_disaster";
            if (request.ExpiresAt <= now) return "expired";
            if (request.ExpiresAt > now.AddMinutes(5)) return "invalid_request";
            return null;
        }
    }
}

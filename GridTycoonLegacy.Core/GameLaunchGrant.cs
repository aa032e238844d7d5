using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace GridTycoonLegacy.Core {
    public sealed class GameLaunchGrant {
        /// <summary>
        /// Runs from the moment the grant is received, so the server time it was signed at can be
        /// carried forward without trusting the local clock.
        /// </summary>
        private readonly Stopwatch _sinceReceived = Stopwatch.StartNew();

        public string GrantToken { get; set; }
        public string GrantId { get; set; }
        public DateTimeOffset? IssuedAtUtc { get; set; }
        public DateTimeOffset? ExpiresAtUtc { get; set; }
        public string ExpiresAt { get; set; }
        public string ProductId { get; set; }
        public string EditionId { get; set; }
        public string DeviceId { get; set; }
        public string AccessTier { get; set; }
        public int AccessPolicyVersion { get; set; }
        public IDictionary<string, object> Capabilities { get; set; }
        public bool Allowed { get; set; }
        public bool EnforcementEnabled { get; set; }
        public string EntitlementStatus { get; set; }
        public string Channel { get; set; }
        public string PurchaseUrl { get; set; }

        /// <summary>
        /// The signed issue time plus the time since receipt; a grant without a readable signed
        /// issue time falls back to the local clock, and CanLaunch refuses it anyway.
        /// </summary>
        public DateTimeOffset EstimatedServerUtcNow() {
            DateTimeOffset issuedAt;
            if (!GameAccessPolicy.TryReadSignedIssuedAt(this, out issuedAt)) return DateTimeOffset.UtcNow;
            return issuedAt + _sinceReceived.Elapsed;
        }

        public bool CanLaunch(DateTimeOffset nowUtc) {
            DateTimeOffset issuedAt;
            return Allowed && GameAccessPolicy.TryReadSignedIssuedAt(this, out issuedAt) &&
                ProductId == ProductConstants.GameProductId && EditionId == ProductConstants.GameEditionId &&
                nowUtc >= issuedAt && nowUtc < ExpiresAtUtc.Value;
        }
    }
}

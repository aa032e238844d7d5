/*
 * Holds the server's answer on node-editor access and decides whether that access is usable at a
 * given moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GridTycoonLegacy.Core {
    public sealed class NodeEditorAccessInfo {
        public bool Enabled { get; set; }
        public bool Allowed { get; set; }
        public string Grant { get; set; }
        public string ReasonCode { get; set; }
        public List<string> Modes { get; set; }
        public List<string> MatchedModes { get; set; }
        public DateTimeOffset? EntitlementExpiresAtUtc { get; set; }
        public DateTimeOffset? SessionExpiresAtUtc { get; set; }
        public Uri RemoteBridgeUrl { get; set; }
        public string RemoteSessionTicket { get; set; }
        public DateTimeOffset? RemoteSessionExpiresAtUtc { get; set; }

        /// <summary>
        /// Strings start empty and lists start as empty lists rather than null, so IsAuthorized and
        /// the API client can use them without null checks.
        /// </summary>
        public NodeEditorAccessInfo() {
            Grant = string.Empty;
            ReasonCode = string.Empty;
            Modes = new List<string>();
            MatchedModes = new List<string>();
            RemoteSessionTicket = string.Empty;
        }

        /// <summary>
        /// True only when the feature is enabled and allowed, the grant is full, enterprise or
        /// unrestricted, that grant appears in both Modes and MatchedModes, and the session expiry
        /// is later than now in UTC. A missing expiry fails. Example: grant "full" with Modes
        /// ["full"] and an empty MatchedModes is refused.
        /// </summary>
        public bool IsAuthorized(DateTimeOffset nowUtc) {
            return Enabled && Allowed &&
                (Grant == "full" || Grant == "enterprise" || Grant == "unrestricted") &&
                Modes.Contains(Grant) && MatchedModes.Contains(Grant) &&
                SessionExpiresAtUtc.HasValue && SessionExpiresAtUtc.Value > nowUtc.ToUniversalTime();
        }
    }
}

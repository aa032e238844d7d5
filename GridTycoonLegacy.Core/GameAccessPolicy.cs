/*
 * Checks a game launch grant against the fixed set of capabilities each access tier must carry.
 * ForTier builds the expected capability map and IsValid compares a received map with it.
 * SignedGrantMatches splits the token into its three dot-separated parts, checks the shape of the
 * header and claims, and requires each claim to agree with the matching field of the grant object
 * before the capability check runs. TryReadSignedIssuedAt runs that whole check before it reads
 * the issue time back out of the token. The helpers accept only whole-number JSON values, exact
 * ordinal strings and lowercase hex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GridTycoonLegacy.Core {
    public static class GameAccessPolicy {
        /// <summary>
        /// IsValid accepts a grant only when its accessPolicyVersion equals this number exactly.
        /// </summary>
        public const int Version = 2;

        /// <summary>
        /// Any tier other than exactly "full" or "trial" gets the closed map, with every flag false
        /// and every mode "none"; this includes null and "blocked". Both paid tiers get the same
        /// open map. The map has ten top-level keys, which is the count IsValid demands, so adding
        /// or removing a key here must be matched there or every grant fails.
        /// </summary>
        public static Dictionary<string, object> ForTier(string tier) {
            bool paid = string.Equals(tier, "full", StringComparison.Ordinal) || string.Equals(tier, "trial", StringComparison.Ordinal);
            return new Dictionary<string, object>(StringComparer.Ordinal) {
                { "officialLevelAccess", paid ? "all" : "none" },
                { "gameplayTransformerPolicy", new Dictionary<string, object>(StringComparer.Ordinal) {
                    { "mode", paid ? "all" : "none" },
                    { "allowedVoltageKv", new object[0] }
                }},
                { "nuclearPlantUpgradeAllowed", paid },
                { "residentRoleAllowed", paid },
                { "residentTransformerPolicy", new Dictionary<string, object>(StringComparer.Ordinal) {
                    { "mode", paid ? "all" : "none" },
                    { "maxCount", 0 }
                }},
                { "modsAllowed", paid },
                { "cloudLevelsAllowed", paid },
                { "communityLevelsAllowed", paid },
                { "importAllowed", paid },
                { "exportAllowed", paid }
            };
        }

        public static bool IsValid(string tier, int version, IDictionary<string, object> capabilities, bool allowed) {
            // Rejects at once on a wrong version, an unknown tier, a null map or a map without
            // exactly ten keys. It also rejects a tier that disagrees with allowed: "blocked"
            // needs allowed false, and "full" or "trial" need true. Example: tier "trial" with
            // allowed false gives false == false, which is true, so the grant fails.
            if (version != Version || (tier != "full" && tier != "trial" && tier != "blocked") || (tier == "blocked") == allowed || capabilities == null || capabilities.Count != 10) return false;
            var expected = ForTier(tier);
            // Every expected key must be present and Equivalent to its expected value. Extra keys
            // cannot slip through, because the count was already pinned to ten.
            foreach (var pair in expected) {
                object actual;
                if (!capabilities.TryGetValue(pair.Key, out actual) || !Equivalent(pair.Value, actual)) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the token is well formed and every claim matches the grant object
        /// field by field. A missing piece, a parse failure or a mismatch gives false instead of an
        /// exception.
        /// </summary>
        public static bool SignedGrantMatches(GameLaunchGrant grant) {
            if (grant == null || string.IsNullOrWhiteSpace(grant.GrantToken) || !grant.ExpiresAtUtc.HasValue) return false;
            string[] parts = grant.GrantToken.Split('.');
            // The token must be header.payload.signature, so anything other than exactly three
            // parts fails.
            if (parts.Length != 3) return false;
            byte[] headerBytes, payloadBytes, signatureBytes;
            // Each part must be non-empty base64url. The third part must decode to 32 bytes, the
            // output size of HMAC-SHA256, which the header's alg HS256 names.
            if (!TryDecodeBase64Url(parts[0], out headerBytes) || !TryDecodeBase64Url(parts[1], out payloadBytes) || !TryDecodeBase64Url(parts[2], out signatureBytes) || signatureBytes.Length != 32) return false;
            Dictionary<string, object> header, claims;
            // Malformed JSON throws inside the parser, and the catch turns that into false.
            try {
                header = Json.Object(Json.Deserialize(Encoding.UTF8.GetString(headerBytes)));
                claims = Json.Object(Json.Deserialize(Encoding.UTF8.GetString(payloadBytes)));
            } catch { return false; }
            // The header must hold exactly three keys: typ, alg and kid. kid must be 12 lowercase
            // hex characters.
            if (header == null || header.Count != 3 || Json.String(header, "typ") != "SIMSUB-LAUNCH-GRANT" || Json.String(header, "alg") != "HS256" || !IsLowerHex(Json.String(header, "kid"), 12) || claims == null) return false;
            long userId, issuedAt, expiresAt, policyVersion;
            object allowedClaim, enforcementClaim;
            var capabilities = Json.Object(Json.Value(claims, "capabilities"));
            // Times are Unix seconds. The token must end after it starts and may last at most 900
            // seconds. Example: issuedAt 1000 with expiresAt 1900 passes, and with 1901 it fails.
            if (!TryReadInteger(claims, "userId", out userId) || userId <= 0 || !TryReadInteger(claims, "issuedAt", out issuedAt) || issuedAt <= 0 || !TryReadInteger(claims, "expiresAt", out expiresAt) || issuedAt >= expiresAt || expiresAt - issuedAt > 900) return false;
            // The grant's issue time is checked only when it is present. Its expiry was required
            // at the top and must equal the token's to the second.
            if (grant.IssuedAtUtc.HasValue && issuedAt != grant.IssuedAtUtc.Value.ToUnixTimeSeconds()) return false;
            if (expiresAt != grant.ExpiresAtUtc.Value.ToUnixTimeSeconds()) return false;
            // The chain stops at the first failure. The capability check uses the token's
            // capabilities map together with the grant's tier, version and allowed flag, each of
            // which has just been matched against the token; it does not use grant.Capabilities.
            // sku and the two 64-character hashes are checked only for form, because no grant
            // field exists to compare them with.
            return StringClaimEquals(claims, "grantId", grant.GrantId) && StringClaimEquals(claims, "productId", grant.ProductId) && StringClaimEquals(claims, "editionId", grant.EditionId) && NonEmptyStringClaim(claims, "sku") && claims.TryGetValue("allowed", out allowedClaim) && allowedClaim is bool && (bool)allowedClaim == grant.Allowed && claims.TryGetValue("enforcementEnabled", out enforcementClaim) && enforcementClaim is bool && (bool)enforcementClaim == grant.EnforcementEnabled && StringClaimEquals(claims, "accessTier", grant.AccessTier) && TryReadInteger(claims, "accessPolicyVersion", out policyVersion) && policyVersion == grant.AccessPolicyVersion && IsValid(grant.AccessTier, grant.AccessPolicyVersion, capabilities, grant.Allowed) && StringClaimEquals(claims, "entitlementStatus", grant.EntitlementStatus) && StringClaimEquals(claims, "channel", grant.Channel) && StringClaimEquals(claims, "deviceId", grant.DeviceId) && IsLowerHex(StringClaim(claims, "deviceHash"), 64) && IsLowerHex(StringClaim(claims, "sessionHash"), 64);
        }

        /// <summary>
        /// Runs the full SignedGrantMatches check first, so a true result means the issue time
        /// comes from a token whose claims all matched. issuedAtUtc stays at its default when the
        /// result is false.
        /// </summary>
        public static bool TryReadSignedIssuedAt(GameLaunchGrant grant, out DateTimeOffset issuedAtUtc) {
            issuedAtUtc = default(DateTimeOffset);
            if (!SignedGrantMatches(grant)) return false;
            // The token is split and decoded a second time because SignedGrantMatches returns only
            // a bool.
            string[] parts = grant.GrantToken.Split('.');
            byte[] payloadBytes;
            if (parts.Length != 3 || !TryDecodeBase64Url(parts[1], out payloadBytes)) return false;
            Dictionary<string, object> claims;
            try { claims = Json.Object(Json.Deserialize(Encoding.UTF8.GetString(payloadBytes))); } catch { return false; }
            long issuedAt;
            if (!TryReadInteger(claims, "issuedAt", out issuedAt)) return false;
            // FromUnixTimeSeconds throws for seconds outside the DateTimeOffset range, and that
            // case gives false here.
            try { issuedAtUtc = DateTimeOffset.FromUnixTimeSeconds(issuedAt); }
            catch (ArgumentOutOfRangeException) { return false; }
            return true;
        }

        /// <summary>
        /// Accepts only the boxed integral types int, long, short and byte. A double, a decimal or
        /// a numeric string fails even when its value is whole.
        /// </summary>
        public static bool TryReadInteger(IDictionary<string, object> source, string name, out long result) {
            result = 0;
            object value;
            if (source == null || !source.TryGetValue(name, out value) || value == null) return false;
            if (value is int) { result = (int)value; return true; }
            if (value is long) { result = (long)value; return true; }
            if (value is short) { result = (short)value; return true; }
            if (value is byte) { result = (byte)value; return true; }
            return false;
        }

        /// <summary>
        /// Gives null when the dictionary is null, the key is absent or the value is not a string.
        /// StringClaimEquals therefore fails on a missing claim even when the expected value is
        /// null.
        /// </summary>
        private static string StringClaim(IDictionary<string, object> claims, string name) {
            object value;
            return claims != null && claims.TryGetValue(name, out value) && value is string ? (string)value : null;
        }
        private static bool StringClaimEquals(IDictionary<string, object> claims, string name, string expected) {
            string actual = StringClaim(claims, name);
            return actual != null && string.Equals(actual, expected, StringComparison.Ordinal);
        }
        /// <summary>
        /// A value made only of whitespace counts as empty.
        /// </summary>
        private static bool NonEmptyStringClaim(IDictionary<string, object> claims, string name) {
            return !string.IsNullOrWhiteSpace(StringClaim(claims, name));
        }

        /// <summary>
        /// Compares an expected policy value with a parsed JSON value by structure. Dictionaries
        /// need equal key counts and match key by key through recursion. Non-string sequences match
        /// element by element in order, and booleans match by type and value. Other non-strings are
        /// compared as decimals, and whatever is left is compared as invariant-culture text.
        /// </summary>
        private static bool Equivalent(object expected, object actual) {
            var expectedObject = expected as IDictionary<string, object>;
            if (expectedObject != null) {
                var actualObject = actual as IDictionary<string, object>;
                // Equal counts plus every expected key present means the actual dictionary holds
                // no extra keys.
                if (actualObject == null || actualObject.Count != expectedObject.Count) return false;
                foreach (var pair in expectedObject) {
                    object value;
                    if (!actualObject.TryGetValue(pair.Key, out value) || !Equivalent(pair.Value, value)) return false;
                }
                return true;
            }
            var expectedList = expected as System.Collections.IEnumerable;
            var actualList = actual as System.Collections.IEnumerable;
            // Strings are enumerable too, so they are excluded on both sides. An empty expected
            // array, such as allowedVoltageKv, matches only an empty sequence.
            if (!(expected is string) && expectedList != null) {
                if (actual is string || actualList == null) return false;
                var left = new List<object>(); var right = new List<object>();
                foreach (object item in expectedList) left.Add(item);
                foreach (object item in actualList) right.Add(item);
                if (left.Count != right.Count) return false;
                for (int i = 0; i < left.Count; i++) if (!Equivalent(left[i], right[i])) return false;
                return true;
            }
            // A bool never matches 1 or "true".
            if (expected is bool) return actual is bool && ((bool)expected == (bool)actual);
            decimal a, b;
            // Numbers compare by value across types: an expected int 0 and an actual long 0 or
            // double 0.0 all become decimal 0 and match. An expected string skips this step and
            // goes to the ordinal compare, so "all" does not match "All".
            if (!(expected is string) && decimal.TryParse(Convert.ToString(expected, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out a) && decimal.TryParse(Convert.ToString(actual, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out b)) {
                return a == b;
            }
            return string.Equals(Convert.ToString(expected, CultureInfo.InvariantCulture), Convert.ToString(actual, CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts only the URL-safe alphabet without padding, maps it back to standard base64 and
        /// pads it to a multiple of four. A remainder of 1 can never be valid base64 and is
        /// rejected. Example: a 22-character part has remainder 2 and gets two '=' characters. An
        /// empty decoded result counts as failure.
        /// </summary>
        private static bool TryDecodeBase64Url(string value, out byte[] bytes) {
            bytes = null;
            if (string.IsNullOrWhiteSpace(value)) return false;
            for (int i = 0; i < value.Length; i++) {
                char item = value[i];
                if (!((item >= 'A' && item <= 'Z') || (item >= 'a' && item <= 'z') || (item >= '0' && item <= '9') || item == '-' || item == '_')) return false;
            }
            string encoded = value.Replace('-', '+').Replace('_', '/');
            int mod = encoded.Length % 4;
            if (mod == 1) return false;
            if (mod > 0) encoded += new string('=', 4 - mod);
            try { bytes = Convert.FromBase64String(encoded); return bytes.Length > 0; }
            catch (FormatException) { return false; }
        }
        /// <summary>
        /// Needs the exact length and only the characters 0-9 and a-f, so uppercase A-F fails.
        /// </summary>
        private static bool IsLowerHex(string value, int length) {
            if (string.IsNullOrEmpty(value) || value.Length != length) return false;
            for (int i = 0; i < value.Length; i++) if (!((value[i] >= '0' && value[i] <= '9') || (value[i] >= 'a' && value[i] <= 'f'))) return false;
            return true;
        }
    }
}

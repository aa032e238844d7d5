/*
 * Tests the launch-grant checks against grants that are built and HMAC-signed right here. Grant
 * fills a claims dictionary, lets a callback edit it, and signs it as header.payload.signature. It
 * then returns a GameLaunchGrant whose fields copy the unedited claims, so any edit leaves the
 * token disagreeing with the object. The remaining tests check CanLaunch's time window and product
 * check. They also check that GameLaunchProtocol packs the session, catalog entry and token into
 * base64 JSON and refuses a blocked grant.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using GridTycoonLegacy.Core;
using Xunit;

namespace IxmeRen.Tests
{
    /// <summary>The launch grant rules: GameAccessPolicy, GameLaunchGrant.CanLaunch and GameLaunchProtocol.</summary>
    public class LaunchGrantTests
    {
        /// <summary>
        /// Calling Prepare makes TestSupport's static constructor run before any test here touches
        /// Paths or other project code.
        /// </summary>
        public LaunchGrantTests() { TestSupport.Prepare(); }

        /// <summary>
        /// Encodes the JSON text as UTF-8 first, so non-ASCII claim values are signed byte for
        /// byte.
        /// </summary>
        private static string Base64Url(string json)
        {
            return Base64Url(Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// URL-safe base64: standard output with the padding stripped and '+' and '/' swapped for
        /// '-' and '_'. For example, "hi" encodes to "aGk=" and comes out as "aGk".
        /// </summary>
        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>A grant as the hub signs it; change lets a test alter a claim before signing.</summary>
        public static GameLaunchGrant Grant(string tier = "full", Action<Dictionary<string, object>> change = null)
        {
            // Issued five seconds ago so that the present already lies inside the window after the
            // time is cut to whole Unix seconds; expiry is 600 seconds later.
            DateTimeOffset issued = DateTimeOffset.UtcNow.AddSeconds(-5);
            // "blocked" is the only tier this helper marks as not allowed; its entitlement status
            // then becomes "none".
            bool allowed = tier != "blocked";
            var claims = new Dictionary<string, object>
            {
                { "userId", 1001 }, { "issuedAt", issued.ToUnixTimeSeconds() }, { "expiresAt", issued.ToUnixTimeSeconds() + 600 },
                { "grantId", "grant-1" }, { "productId", ProductConstants.GameProductId }, { "editionId", ProductConstants.GameEditionId },
                { "sku", "grid-tycoon-full" }, { "allowed", allowed }, { "enforcementEnabled", true }, { "accessTier", tier },
                { "accessPolicyVersion", GameAccessPolicy.Version }, { "capabilities", GameAccessPolicy.ForTier(tier) },
                { "entitlementStatus", allowed ? "active" : "none" }, { "channel", "stable" }, { "deviceId", "device-1" },
                { "deviceHash", new string('a', 64) }, { "sessionHash", new string('b', 64) }
            };
            // The edit happens after the claims are filled but before signing, so the token
            // carries the edited value while the returned object keeps the original.
            if (change != null) change(claims);
            // The header and payload are joined with a dot. The HMAC-SHA256 of that exact UTF-8
            // string becomes the third part, so changing any character of the first two
            // invalidates it.
            string signed = Base64Url("{\"typ\":\"SIMSUB-LAUNCH-GRANT\",\"alg\":\"HS256\",\"kid\":\"0123456789ab\"}") + "." + Base64Url(Json.Serialize(claims));
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("stand-in key")))
                signed += "." + Base64Url(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed)));
            // IssuedAtUtc and ExpiresAtUtc are rebuilt from the same whole seconds as the claims,
            // so the fields and the token agree exactly.
            return new GameLaunchGrant
            {
                GrantToken = signed, GrantId = "grant-1", IssuedAtUtc = DateTimeOffset.FromUnixTimeSeconds(issued.ToUnixTimeSeconds()),
                ExpiresAtUtc = DateTimeOffset.FromUnixTimeSeconds(issued.ToUnixTimeSeconds() + 600), ExpiresAt = "later",
                ProductId = ProductConstants.GameProductId, EditionId = ProductConstants.GameEditionId, DeviceId = "device-1",
                AccessTier = tier, AccessPolicyVersion = GameAccessPolicy.Version, Capabilities = GameAccessPolicy.ForTier(tier),
                Allowed = allowed, EnforcementEnabled = true, EntitlementStatus = allowed ? "active" : "none", Channel = "stable",
                PurchaseUrl = ProductConstants.GamePurchaseUrl
            };
        }

        [Fact]
        public void AccessPolicyAcceptsASignedGrantAndRefusesTamperedOnes()
        {
            // A blocked grant still passes the signature-and-match check; refusing it is left to
            // IsValid and CanLaunch.
            Assert.True(GameAccessPolicy.SignedGrantMatches(Grant()));
            Assert.True(GameAccessPolicy.SignedGrantMatches(Grant("blocked")));
            // The cast shows capabilities is a dictionary, so a single capability flag flipped
            // inside the token is enough to be refused.
            Assert.False(GameAccessPolicy.SignedGrantMatches(Grant(change: c => ((Dictionary<string, object>)c["capabilities"])["modsAllowed"] = false)));
            // The token's lifetime becomes 901 seconds while the object still says 600, so the
            // grant is refused.
            Assert.False(GameAccessPolicy.SignedGrantMatches(Grant(change: c => c["expiresAt"] = (long)c["issuedAt"] + 901)));
            Assert.False(GameAccessPolicy.SignedGrantMatches(Grant(change: c => c["deviceId"] = "device-2")));
            // The string "true" in place of the boolean true is refused, so claim types count and
            // not just their text.
            Assert.False(GameAccessPolicy.SignedGrantMatches(Grant(change: c => c["allowed"] = "true")));

            // Only the object is relabelled and the signed token still says "trial", so the
            // mismatch must be caught.
            GameLaunchGrant relabelled = Grant("trial");
            relabelled.AccessTier = "full";
            Assert.False(GameAccessPolicy.SignedGrantMatches(relabelled));
            GameLaunchGrant truncated = Grant();
            // Cutting four characters off the signature part breaks its match with the HMAC.
            truncated.GrantToken = truncated.GrantToken.Substring(0, truncated.GrantToken.Length - 4);
            Assert.False(GameAccessPolicy.SignedGrantMatches(truncated));

            // IsValid refuses the blocked tier even with the current version and its own
            // capabilities, and refuses a "full" grant stated as policy version 1.
            Assert.False(GameAccessPolicy.IsValid("blocked", GameAccessPolicy.Version, GameAccessPolicy.ForTier("blocked"), true));
            Assert.False(GameAccessPolicy.IsValid("full", 1, GameAccessPolicy.ForTier("full"), true));
        }

        [Fact]
        public void CanLaunchOnlyAnAllowedMatchingGrantInsideItsWindow()
        {
            GameLaunchGrant grant = Grant();
            // The window is tested against the grant's estimated server time rather than the local
            // clock.
            DateTimeOffset now = grant.EstimatedServerUtcNow();
            Assert.InRange(now, grant.IssuedAtUtc.Value, grant.ExpiresAtUtc.Value);
            Assert.True(grant.CanLaunch(now));
            // The window is half-open: exactly at ExpiresAtUtc is already refused, while one
            // second before IssuedAtUtc is refused too.
            Assert.False(grant.CanLaunch(grant.ExpiresAtUtc.Value));
            Assert.False(grant.CanLaunch(grant.IssuedAtUtc.Value.AddSeconds(-1)));
            Assert.False(Grant("blocked").CanLaunch(now));

            // Token and field both say "other-game", so the two agree and the refusal can only
            // come from the product not being this game's.
            GameLaunchGrant otherProduct = Grant(change: c => c["productId"] = "other-game");
            otherProduct.ProductId = "other-game";
            Assert.False(otherProduct.CanLaunch(now));
        }

        [Fact]
        public void EncodeCarriesTheSessionAndGrantUnchanged()
        {
            var session = new UserSession { UserId = 1001, Username = "gridplayer", DisplayName = "Ann Lee", SessionToken = "token with space" };
            var game = new GameCatalogEntry { AppId = "7", Version = "1.2.0", Description = "电网 大亨", Enabled = true };
            GameLaunchGrant grant = Grant();

            // Encode's result is standard base64, not the URL-safe form, wrapping UTF-8 JSON.
            string encoded = GameLaunchProtocol.Encode(session, game, "IxmeRen.exe", grant);
            var data = Json.Object(Json.Deserialize(Encoding.UTF8.GetString(Convert.FromBase64String(encoded))));

            Assert.Equal("Ann Lee", Json.String(data, "DisplayName"));
            // The session token travels under the key "SpaceToken", and its space survives
            // unchanged.
            Assert.Equal("token with space", Json.String(data, "SpaceToken"));
            Assert.Equal("电网 大亨", Json.String(data, "Description"));
            // RootPath is AppRoot with a directory separator added on the end.
            Assert.Equal(Paths.AppRoot + System.IO.Path.DirectorySeparatorChar, Json.String(data, "RootPath"));
            Assert.Equal(grant.GrantToken, Json.String(data, "GameLaunchGrant"));
            // Purchased is true for the full tier here and false for the trial grant below.
            Assert.True(Json.Bool(data, "Purchased"));
            Assert.Equal(Paths.ModsRoot, Json.String(data, "ModsRootPath"));

            // BuildJson produces the same JSON without base64, accepting null for the program name
            // and the last argument.
            data = Json.Object(Json.Deserialize(GameLaunchProtocol.BuildJson(session, game, null, Grant("trial"), null)));
            Assert.False(Json.Bool(data, "Purchased"));
            // A blocked grant makes Encode throw instead of producing launch data.
            Assert.Throws<InvalidOperationException>(() => GameLaunchProtocol.Encode(session, game, "IxmeRen.exe", Grant("blocked")));
        }
    }
}

/*
 * Builds a flat JSON object describing one game launch from the user session, the catalog entry,
 * the launch grant and optional node-editor data, then offers it as Base64 text. BuildJson rejects
 * the grant first, then fills an ordered list of key/value pairs and writes each key and value
 * through Json.Serialize. Encode only wraps BuildJson, so both share the same validation and
 * output order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GridTycoonLegacy.Core
{
    public static class GameLaunchProtocol
    {
        public static string BuildJson(
            UserSession session,
            GameCatalogEntry game,
            string launcherExeName,
            GameLaunchGrant launchGrant,
            NodeEditorLaunchData nodeEditor = null)
        {
            // A null grant, or one whose CanLaunch fails at the time from the grant's own
            // EstimatedServerUtcNow, throws before any session or game field is read.
            if (launchGrant == null || !launchGrant.CanLaunch(launchGrant.EstimatedServerUtcNow()))
            {
                throw new InvalidOperationException("本次游戏启动授权无效或已过期");
            }
            // TrimEnd drops every trailing separator and one is re-added, so "C:\Game", "C:\Game\"
            // and "C:\Game\\" all become "C:\Game\".
            var rootPath = Paths.AppRoot.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            // The match is ordinal and exact: only lowercase "full" sets Purchased to true, while
            // "Full" or null gives false.
            var fullEntitlement = string.Equals(launchGrant.AccessTier, "full", StringComparison.Ordinal);
            // When the capabilities do not allow mods, ModsRootPath is sent as an empty string,
            // not omitted.
            var modsAllowed = Json.Bool(launchGrant.Capabilities, "modsAllowed");
            // A list keeps the keys in this exact output order. Most null inputs become empty
            // strings or fixed defaults, and Version falls back to the locally read game version.
            // AccessPolicyVersion and Capabilities pass through unchanged. Node-editor fields
            // become empty values and NodeEditorEnabled is false when no node-editor data is
            // given.
            var fields = new List<KeyValuePair<string, object>>
            {
                Pair("ChineseName", "电网大亨"),
                Pair("EnglishName", "PowerGridTycoon"),
                Pair("Appid", game.AppId ?? string.Empty),
                Pair("Version", game.Version ?? VersionUtil.ReadLocalGameVersion()),
                Pair("Description", game.Description ?? string.Empty),
                Pair("IsEnabled", game.Enabled),
                Pair("Key", "GARROLIA_APP_KEY_PLACEHOLDER"),
                Pair("RootPath", rootPath),
                Pair("CategoryTable", "application"),
                Pair("AppHubName", launcherExeName ?? "IxmeRen.exe"),
                Pair("Username", session.Username ?? string.Empty),
                Pair("UserId", session.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                Pair("Password", string.Empty),
                Pair("DisplayName", session.DisplayName ?? string.Empty),
                Pair("Balance", session.Balance ?? "0"),
                Pair("Purchased", fullEntitlement),
                Pair("Logo", session.Logo ?? "GARROLIAHub"),
                Pair("Alreadyloggedin", true),
                Pair("UserAvatarUrl", session.AvatarUrl ?? string.Empty),
                Pair("UserAvatarCachePath", string.Empty),
                Pair("SpaceUrl", "https://hub.example"),
                Pair("SpaceToken", session.SessionToken ?? string.Empty),
                Pair("ModsRootPath", modsAllowed ? Paths.ModsRoot : string.Empty),
                Pair("GameLaunchGrant", launchGrant.GrantToken ?? string.Empty),
                Pair("GameLaunchGrantId", launchGrant.GrantId ?? string.Empty),
                Pair("GameLaunchGrantExpiresAt", launchGrant.ExpiresAt ?? string.Empty),
                Pair("GameProductId", launchGrant.ProductId ?? string.Empty),
                Pair("GameEditionId", launchGrant.EditionId ?? string.Empty),
                Pair("GameDeviceId", launchGrant.DeviceId ?? string.Empty),
                Pair("GameAccessTier", launchGrant.AccessTier ?? string.Empty),
                Pair("GameAccessPolicyVersion", launchGrant.AccessPolicyVersion),
                Pair("GameAccessCapabilities", launchGrant.Capabilities),
                Pair("GamePurchaseUrl", launchGrant.PurchaseUrl ?? string.Empty),
                Pair("NodeEditorBridgeUrl", nodeEditor == null ? string.Empty : nodeEditor.BridgeUrl ?? string.Empty),
                Pair("NodeEditorBridgeTicket", nodeEditor == null ? string.Empty : nodeEditor.BridgeTicket ?? string.Empty),
                Pair("NodeEditorAccessGrant", nodeEditor == null ? string.Empty : nodeEditor.AccessGrant ?? string.Empty),
                Pair("NodeEditorAccessExpiresAt", nodeEditor == null ? string.Empty : nodeEditor.AccessExpiresAt ?? string.Empty),
                Pair("NodeEditorAccessModes", nodeEditor == null ? new List<string>() : nodeEditor.AccessModes ?? new List<string>()),
                Pair("NodeEditorEnabled", nodeEditor != null && nodeEditor.Enabled)
            };
            // The object is assembled by hand with a comma before every pair but the first; an
            // empty field list would yield "{}".
            var sb = new StringBuilder("{");
            for (var i = 0; i < fields.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Json.Serialize(fields[i].Key));
                sb.Append(':');
                sb.Append(Json.Serialize(fields[i].Value));
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// The Base64 text carries the UTF-8 bytes of BuildJson's output, and an invalid grant
        /// throws here the same way.
        /// </summary>
        public static string Encode(
            UserSession session,
            GameCatalogEntry game,
            string launcherExeName,
            GameLaunchGrant launchGrant,
            NodeEditorLaunchData nodeEditor = null)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(BuildJson(
                session,
                game,
                launcherExeName,
                launchGrant,
                nodeEditor)));
        }

        private static KeyValuePair<string, object> Pair(string key, object value)
        {
            return new KeyValuePair<string, object>(key, value);
        }
    }
}

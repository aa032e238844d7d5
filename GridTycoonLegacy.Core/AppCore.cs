/*
 * Resolves the launcher's fixed file locations and keeps the remembered login on disk. Paths
 * builds its locations from two bases: the folder the running assembly was loaded from, which
 * holds the game and node editor files, and a per-user local application data folder, which holds
 * downloads, updates, settings and the usage events file. SettingsStore writes settings only when
 * RememberLogin is set, encrypting the JSON with Windows data protection for the current user. It
 * reads them back through the same Json helper and falls back to empty settings on any failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GridTycoonLegacy.Core
{
    public static class Paths
    {
        /// <summary>
        /// BaseDirectory normally ends with a separator; trimming it gives a bare folder path, e.g.
        /// C:\Launcher\ becomes C:\Launcher.
        /// </summary>
        public static string AppRoot { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar); } }
        /// <summary>
        /// Only computed here; nothing creates this folder until EnsureDataDirectories runs.
        /// </summary>
        public static string DataRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GARROLIA", "GridTycoonLegacyLauncher"); } }
        public static string DownloadsRoot { get { return Path.Combine(DataRoot, "Downloads"); } }
        public static string UpdatesRoot { get { return Path.Combine(DataRoot, "Updates"); } }
        public static string SettingsFile { get { return Path.Combine(DataRoot, "settings.dat"); } }
        public static string UsageEventsFile { get { return Path.Combine(DataRoot, "usage-events.json"); } }
        /// <summary>
        /// The folders under GameContainer mirror the PowerGridTycoon/ layout that
        /// HasRequiredGameArchiveLayout checks for, including the executable and the versions file.
        /// </summary>
        public static string GameContainer { get { return Path.Combine(AppRoot, "Game"); } }
        public static string GameRoot { get { return Path.Combine(GameContainer, "PowerGridTycoon"); } }
        public static string GameExe { get { return Path.Combine(GameRoot, "PowerGridTycoon.exe"); } }
        public static string GameVersionFile { get { return Path.Combine(GameRoot, "versions", "PowerGridTycoon_versions.dll"); } }
        public static string ModsRoot { get { return Path.Combine(GameRoot, "PowerGridTycoonData", "Mods"); } }
        public static string NodeEditorRoot { get { return Path.Combine(AppRoot, "node-editor-dist"); } }
        public static string NodeEditorDataRoot { get { return Path.Combine(DataRoot, "NodeEditor"); } }

        /// <summary>
        /// Directory.CreateDirectory does nothing for folders that already exist, so repeated calls
        /// are harmless; NodeEditorDataRoot is not created here.
        /// </summary>
        public static void EnsureDataDirectories()
        {
            Directory.CreateDirectory(DataRoot);
            Directory.CreateDirectory(DownloadsRoot);
            Directory.CreateDirectory(UpdatesRoot);
        }
    }

    public static class SettingsStore
    {
        /// <summary>
        /// The same entropy must be passed to Protect and Unprotect; with any other value, existing
        /// files fail to decrypt and Load returns defaults.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GARROLIA.GridTycoonLegacyLauncher.Settings.v1");

        /// <summary>
        /// Any failure, such as a corrupt file, data protected under another user account or bad
        /// JSON, yields a fresh SavedSettings instead of an exception.
        /// </summary>
        public static SavedSettings Load()
        {
            try
            {
                if (!File.Exists(Paths.SettingsFile)) return new SavedSettings();
                byte[] protectedBytes = File.ReadAllBytes(Paths.SettingsFile);
                byte[] bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                var root = Json.Object(Json.Deserialize(Encoding.UTF8.GetString(bytes)));
                // A JSON root that is not an object gives defaults rather than a partly filled
                // object.
                return root == null ? new SavedSettings() : Parse(Encoding.UTF8.GetString(bytes));
            }
            catch { return new SavedSettings(); }
        }

        /// <summary>
        /// A null settings object or RememberLogin set to false deletes the stored file instead of
        /// writing it, so nothing stays on disk once the user opts out.
        /// </summary>
        public static void Save(SavedSettings settings)
        {
            Paths.EnsureDataDirectories();
            if (settings == null || !settings.RememberLogin)
            {
                Clear();
                return;
            }
            byte[] json = Encoding.UTF8.GetBytes(Json.Serialize(settings));
            byte[] bytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            // The data goes to a .tmp sibling first and is then swapped in, so an interrupted
            // write leaves the previous file intact; File.Replace needs an existing target, hence
            // the Move otherwise.
            string temporary = Paths.SettingsFile + ".tmp";
            File.WriteAllBytes(temporary, bytes);
            if (File.Exists(Paths.SettingsFile)) File.Replace(temporary, Paths.SettingsFile, null);
            else File.Move(temporary, Paths.SettingsFile);
        }

        /// <summary>
        /// Errors are swallowed, so a locked or read-only file simply stays in place.
        /// </summary>
        public static void Clear()
        {
            try { if (File.Exists(Paths.SettingsFile)) File.Delete(Paths.SettingsFile); }
            catch { }
        }

        /// <summary>
        /// Fields are read by name through the Json helpers; Session is filled only when the stored
        /// Session value is an object.
        /// </summary>
        private static SavedSettings Parse(string json)
        {
            var root = Json.Object(Json.Deserialize(json));
            var settings = new SavedSettings
            {
                RememberLogin = Json.Bool(root, "RememberLogin"),
                Username = Json.String(root, "Username"),
                Password = Json.String(root, "Password")
            };
            var session = Json.Object(Json.Value(root, "Session"));
            if (session != null)
            {
                settings.Session = new UserSession
                {
                    UserId = Json.Long(session, "UserId"),
                    Username = Json.String(session, "Username"),
                    DisplayName = Json.String(session, "DisplayName"),
                    Email = Json.String(session, "Email"),
                    Balance = Json.String(session, "Balance"),
                    Logo = Json.String(session, "Logo"),
                    AvatarUrl = Json.String(session, "AvatarUrl"),
                    SessionToken = Json.String(session, "SessionToken"),
                    SessionExpires = Json.String(session, "SessionExpires"),
                    DeviceLimit = Json.Int(session, "DeviceLimit"),
                    BoundDeviceCount = Json.Int(session, "BoundDeviceCount"),
                    UsageCount = Json.Int(session, "UsageCount")
                };
                // Each id is appended as text through Convert.ToString, so numeric ids in the JSON
                // become strings.
                foreach (var id in Json.Array(Json.Value(session, "PaidApplicationIds")))
                    settings.Session.PaidApplicationIds.Add(Convert.ToString(id));
            }
            return settings;
        }
    }
}

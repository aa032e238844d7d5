/*
 * Describes the full launcher release offered for download. PreferredDownloadUrl tries the
 * installer first and the full zip second, taking each only when its flag is on and its address is
 * not blank, and returns empty when neither qualifies.
 */
using System;

namespace GridTycoonLegacy.Core {
    public sealed class FullLauncherRelease {
        public string Version { get; set; }
        public string Title { get; set; }
        public string InstallerUrl { get; set; }
        public string FullZipUrl { get; set; }
        public bool InstallerEnabled { get; set; }
        public bool FullZipEnabled { get; set; }

        public string PreferredDownloadUrl {
            get {
                if (InstallerEnabled && !string.IsNullOrWhiteSpace(InstallerUrl)) return InstallerUrl;
                if (FullZipEnabled && !string.IsNullOrWhiteSpace(FullZipUrl)) return FullZipUrl;
                return string.Empty;
            }
        }
    }
}

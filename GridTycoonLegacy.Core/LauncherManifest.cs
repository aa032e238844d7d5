/*
 * Carries the launcher update manifest. Size is null when unknown, and Enabled starts true so a
 * manifest that lacks the flag stays enabled.
 */
using System;

namespace GridTycoonLegacy.Core {
    public sealed class LauncherManifest {
        public string Version { get; set; }
        public string PackageUrl { get; set; }
        public string Sha256 { get; set; }
        public long? Size { get; set; }
        public bool Mandatory { get; set; }
        public bool Enabled { get; set; } = true;
        public string Notes { get; set; }
    }
}

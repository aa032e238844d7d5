/*
 * A plain settable record of one release: its channel, version, notes, and package location, hash
 * and optional size.
 */
namespace GridTycoonLegacy.Core {
    public sealed class GameReleaseInfo {
        public string ReleaseId { get; set; }
        public string Channel { get; set; }
        public string Version { get; set; }
        public string UpdateNotes { get; set; }
        public string PackageUrl { get; set; }
        public string PackageSha256 { get; set; }
        public long? PackageSize { get; set; }
    }
}

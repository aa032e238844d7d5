/*
 * A plain holder of one catalog row, with settable properties and no logic; PackageSize is
 * nullable, so a missing size stays distinct from a size of zero.
 */
namespace GridTycoonLegacy.Core {
    public sealed class GameCatalogEntry {
        public string AppId { get; set; }
        public string ReleaseId { get; set; }
        public string ReleaseChannel { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        public string UpdateNotes { get; set; }
        public bool Enabled { get; set; }
        public string PackageUrl { get; set; }
        public string PackageSha256 { get; set; }
        public long? PackageSize { get; set; }
    }
}

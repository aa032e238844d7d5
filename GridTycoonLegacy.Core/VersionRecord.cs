/*
 * One entry of the launcher's version history, with every field kept as the server's text.
 */
using GridTycoonLegacy.Core;

namespace GridTycoonLegacy.Core {
    public sealed class VersionRecord {
        public string Version { get; set; }
        public string Title { get; set; }
        public string Time { get; set; }
        public string Description { get; set; }
    }
}

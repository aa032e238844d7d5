/*
 * Carries the node-editor values handed over at launch. The constructor sets every string to empty
 * and the mode list to a new empty list, so none of them starts null.
 */
using System.Collections.Generic;

namespace GridTycoonLegacy.Core {
    public sealed class NodeEditorLaunchData {
        public bool Enabled { get; set; }
        public string BridgeUrl { get; set; }
        public string BridgeTicket { get; set; }
        public string AccessGrant { get; set; }
        public string AccessExpiresAt { get; set; }
        public List<string> AccessModes { get; set; }

        public NodeEditorLaunchData() {
            BridgeUrl = string.Empty;
            BridgeTicket = string.Empty;
            AccessGrant = string.Empty;
            AccessExpiresAt = string.Empty;
            AccessModes = new List<string>();
        }
    }
}

namespace GridTycoonLegacy.Core {
    /// <summary>One line of update notes: its kind, the marker shown before it and its text.</summary>
    public sealed class MarkdownBlock {
        public MarkdownBlockKind Kind { get; set; }
        public string Marker { get; set; }
        public string Text { get; set; }
    }
}

namespace GridTycoonLegacy.Core {
    /// <summary>A run of text inside a block; Target is a link's address.</summary>
    public sealed class MarkdownInline {
        public MarkdownInlineKind Kind { get; set; }
        public string Text { get; set; }
        public string Target { get; set; }
    }
}

/*
 * Splits update-note text into one block per line and, on request, a block's text into bold, code,
 * link and plain runs. ParseBlocks normalises line endings and tests each trimmed line against a
 * fixed order of patterns, so the first one that matches decides its kind. ParseInlines scans left
 * to right, collecting characters that start no marked run into a pending plain run; Flush emits
 * that run whenever a marked run is found and once more at the end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace GridTycoonLegacy.Core {
    /// <summary>
    /// The small Markdown of the update notes: headings, quotes, bullets, numbered items, rules and
    /// blank lines, one block a line; bold, code and links inside them. Anything else is text.
    /// </summary>
    public static class MarkdownParser {
        /// <summary>
        /// One to six hashes followed by whitespace; a hash with no space after it, such as "#tag",
        /// stays a paragraph.
        /// </summary>
        private static readonly Regex Heading = new Regex("^(#{1,6})\\s+(.*)$");
        /// <summary>
        /// Up to nine digits, then "." or ")" and whitespace; the marker is rewritten with a dot,
        /// so "3) Fix" shows marker "3." and text "Fix".
        /// </summary>
        private static readonly Regex Ordered = new Regex("^(\\d{1,9})[.)]\\s+(.*)$");
        /// <summary>
        /// Three or more of the same "-", "*" or "_" with optional spaces between, such as "- - -"
        /// or "***"; this is tested before bullets, so "- - -" becomes a rule and not a bullet.
        /// </summary>
        private static readonly Regex Rule = new Regex("^([-*_])(\\s*\\1){2,}$");

        public static List<MarkdownBlock> ParseBlocks(string markdown) {
            var blocks = new List<MarkdownBlock>();
            // Null or empty input gives no blocks at all, not one blank line.
            if (string.IsNullOrEmpty(markdown)) return blocks;
            // "\r\n" is replaced before a lone "\r", so a Windows line ending yields one break,
            // not two.
            foreach (string raw in markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')) {
                string line = raw.Trim();
                Match match;
                // Blank lines are kept as blocks so the spacing between paragraphs survives.
                if (line.Length == 0) blocks.Add(Block(MarkdownBlockKind.BlankLine, null, string.Empty));
                else if (Rule.IsMatch(line)) blocks.Add(Block(MarkdownBlockKind.Rule, null, string.Empty));
                else if ((match = Heading.Match(line)).Success) {
                    int level = match.Groups[1].Length;
                    // Levels 3 to 6 all map to Heading3; trailing hashes and spaces are stripped,
                    // so "## Notes ##" gives a Heading2 with text "Notes".
                    blocks.Add(Block(level == 1 ? MarkdownBlockKind.Heading1 : level == 2 ? MarkdownBlockKind.Heading2 : MarkdownBlockKind.Heading3, null, match.Groups[2].Value.TrimEnd('#', ' ')));
                }
                else if (line.StartsWith(">", StringComparison.Ordinal)) blocks.Add(Block(MarkdownBlockKind.Quote, "▍", line.Substring(1).Trim()));
                else if (line.Length > 1 && (line[0] == '-' || line[0] == '*' || line[0] == '+') && char.IsWhiteSpace(line[1])) blocks.Add(Block(MarkdownBlockKind.Bullet, "•", line.Substring(2).Trim()));
                else if ((match = Ordered.Match(line)).Success) blocks.Add(Block(MarkdownBlockKind.Ordered, match.Groups[1].Value + ".", match.Groups[2].Value));
                else blocks.Add(Block(MarkdownBlockKind.Paragraph, null, line));
            }
            return blocks;
        }

        /// <summary>An unclosed marker stays as text, so nothing the author wrote is lost.</summary>
        public static List<MarkdownInline> ParseInlines(string text) {
            var inlines = new List<MarkdownInline>();
            var plain = new StringBuilder();
            string value = text ?? string.Empty;
            int i = 0;
            while (i < value.Length) {
                int close;
                MarkdownInline found = null;
                int next = i;
                // Bold needs at least one character between the markers: in "****" no close is
                // found beyond i + 2, so all four stars stay plain.
                if (string.CompareOrdinal(value, i, "**", 0, 2) == 0 && (close = value.IndexOf("**", i + 2, StringComparison.Ordinal)) > i + 2) {
                    found = new MarkdownInline { Kind = MarkdownInlineKind.Bold, Text = value.Substring(i + 2, close - i - 2) };
                    next = close + 2;
                } else if (value[i] == '`' && (close = value.IndexOf('`', i + 1)) > i + 1) {
                    found = new MarkdownInline { Kind = MarkdownInlineKind.Code, Text = value.Substring(i + 1, close - i - 1) };
                    next = close + 1;
                } else if (value[i] == '[' && (close = value.IndexOf("](", i + 1, StringComparison.Ordinal)) > i + 1) {
                    // A link needs "](" and then a ")" with a non-empty target; "[a](b)" gives
                    // text "a" and target "b", while "[a](" leaves found null, so "[" becomes
                    // plain text and scanning resumes at the next character.
                    int end = value.IndexOf(')', close + 2);
                    if (end > close + 2) {
                        found = new MarkdownInline { Kind = MarkdownInlineKind.Link, Text = value.Substring(i + 1, close - i - 1), Target = value.Substring(close + 2, end - close - 2).Trim() };
                        next = end + 1;
                    }
                }
                if (found == null) {
                    // A character that starts no run is added to the pending plain text, and the
                    // scan moves on by one.
                    plain.Append(value[i++]);
                    continue;
                }
                // The pending plain text is flushed first so the runs keep their order in the
                // source.
                Flush(inlines, plain);
                inlines.Add(found);
                i = next;
            }
            // Emits any plain text left after the last marked run.
            Flush(inlines, plain);
            return inlines;
        }

        private static MarkdownBlock Block(MarkdownBlockKind kind, string marker, string text) {
            return new MarkdownBlock { Kind = kind, Marker = marker, Text = text };
        }

        /// <summary>
        /// An empty buffer adds nothing, so the result never holds an empty Text run.
        /// </summary>
        private static void Flush(List<MarkdownInline> inlines, StringBuilder plain) {
            if (plain.Length == 0) return;
            inlines.Add(new MarkdownInline { Kind = MarkdownInlineKind.Text, Text = plain.ToString() });
            plain.Clear();
        }
    }
}

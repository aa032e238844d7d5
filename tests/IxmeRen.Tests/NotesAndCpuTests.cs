/*
 * Checks how MarkdownParser splits update notes into blocks and inlines, and which strings it
 * leaves as plain text. It also checks the CPU advisory's level for sample processor names.
 */
using System.Collections.Generic;
using GridTycoonLegacy.Core;
using Xunit;

namespace IxmeRen.Tests
{
    /// <summary>The update notes' Markdown as MarkdownTextBlock renders it, and the CPU advisory.</summary>
    public class NotesAndCpuTests
    {
        [Fact]
        public void UpdateNotesParseIntoEachBlockAndInlineKind()
        {
            // Lines may end in CRLF or LF. Each line becomes one block, the empty line becomes
            // BlankLine, and "---" becomes a rule.
            List<MarkdownBlock> blocks = MarkdownParser.ParseBlocks("# 电网大亨 1.2\r\n## 新内容\n### 细节\n> 提示\n- 新增 **核电** 升级\n2. 见 [官网](https://launcher-hub.example/) 与 `config.json`\n\n---\n普通段落");
            Assert.Equal(new[] { MarkdownBlockKind.Heading1, MarkdownBlockKind.Heading2, MarkdownBlockKind.Heading3, MarkdownBlockKind.Quote, MarkdownBlockKind.Bullet, MarkdownBlockKind.Ordered, MarkdownBlockKind.BlankLine, MarkdownBlockKind.Rule, MarkdownBlockKind.Paragraph },
                blocks.ConvertAll(b => b.Kind).ToArray());
            Assert.Equal("电网大亨 1.2", blocks[0].Text);
            // An ordered item keeps its own number text as the marker, while a bullet gets "•".
            Assert.Equal("2.", blocks[5].Marker);
            Assert.Equal("•", blocks[4].Marker);

            List<MarkdownInline> bullet = MarkdownParser.ParseInlines(blocks[4].Text);
            // The first inline is the plain text before "**", so the bold run is at index 1.
            Assert.Equal(MarkdownInlineKind.Bold, bullet[1].Kind);
            Assert.Equal("核电", bullet[1].Text);
            List<MarkdownInline> numbered = MarkdownParser.ParseInlines(blocks[5].Text);
            // The link keeps its label as Text and its URL as Target, and the backtick span
            // becomes Code.
            Assert.Equal(new[] { MarkdownInlineKind.Text, MarkdownInlineKind.Link, MarkdownInlineKind.Text, MarkdownInlineKind.Code }, numbered.ConvertAll(i => i.Kind).ToArray());
            Assert.Equal("https://launcher-hub.example/", numbered[1].Target);
            Assert.Equal("官网", numbered[1].Text);
        }

        [Fact]
        public void UnclosedMarkersAndLookalikesStayText()
        {
            // An unclosed "**", a lone backtick and an unfinished link stay together as one text
            // inline.
            Assert.Equal("价格 **未定 与 `x 和 [链接](", Assert.Single(MarkdownParser.ParseInlines("价格 **未定 与 `x 和 [链接](")).Text);
            Assert.Empty(MarkdownParser.ParseInlines(null));
            Assert.Empty(MarkdownParser.ParseBlocks(null));
            // These only look like markup. "#" and "-" need a space after them, digits and a dot
            // followed by another digit are no list item, and two dashes are no rule. Spaced stars
            // do make a rule.
            List<MarkdownBlock> blocks = MarkdownParser.ParseBlocks("#标签\n-减号\n2026.12 版本\n--\n* * *");
            Assert.Equal(new[] { MarkdownBlockKind.Paragraph, MarkdownBlockKind.Paragraph, MarkdownBlockKind.Paragraph, MarkdownBlockKind.Paragraph, MarkdownBlockKind.Rule }, blocks.ConvertAll(b => b.Kind).ToArray());
        }

        [Fact]
        public void CpuAdvisoryPlacesThePreviewModels()
        {
            Assert.Equal("reference", CpuPerformanceAdvisory.Level("Intel Core i5-10400"));
            Assert.Equal("below", CpuPerformanceAdvisory.Level("Intel Core i5-9400F"));
            // This server part gets neither "reference" nor "below".
            Assert.NotEqual("reference", CpuPerformanceAdvisory.Level("Intel Xeon E5-2690 v4"));
            Assert.NotEqual("below", CpuPerformanceAdvisory.Level("Intel Xeon E5-2690 v4"));
        }

        [Theory]
        [InlineData("Intel(R) Core(TM) i3-12100F", "reference")]
        [InlineData("Intel(R) Core(TM) i9-9900K CPU @ 3.60GHz", "reference")]
        [InlineData("AMD Ryzen 5 3600 6-Core Processor", "reference")]
        [InlineData("AMD Ryzen 5 2600 Six-Core Processor", "below")]
        [InlineData("Intel(R) Core(TM) i7-8650U CPU @ 1.90GHz", "unknown")]
        [InlineData("AMD Ryzen 7 5800H with Radeon Graphics", "unknown")]
        public void CpuAdvisoryDecidesOtherDesktopModelsByGenerationAndTier(string model, string level)
        {
            Assert.Equal(level, CpuPerformanceAdvisory.Level(model));
        }
    }
}

/*
 * A TextBlock renders its Markdown property as styled WPF inlines. Each change of the property
 * calls Render, which clears the inlines and walks the blocks from MarkdownParser. Render
 * separates blocks with line breaks, styles each block's span and converts inline pieces into runs
 * or hyperlinks. The brushes are frozen statics shared by every instance.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GridTycoonLegacy.Core;
namespace GridTycoonLegacyLauncher { public sealed class MarkdownTextBlock : TextBlock {
 /// <summary>
 /// AffectsMeasure makes layout re-measure after new text replaces the inlines.
 /// </summary>
 public static readonly DependencyProperty MarkdownProperty = DependencyProperty.Register(nameof(Markdown), typeof(string), typeof(MarkdownTextBlock), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsMeasure, OnMarkdownChanged));
 static readonly Brush Accent = Brush("#28C5D9"), BodyText = Brush("#DCECF1"), Muted = Brush("#91ABB5"), CodeBackground = Brush("#421A3039");
 public string Markdown { get => (string)GetValue(MarkdownProperty); set => SetValue(MarkdownProperty, value); }
 public MarkdownTextBlock() { TextWrapping = TextWrapping.Wrap; FontFamily = new FontFamily("Microsoft YaHei UI"); FontSize = 13; Foreground = BodyText; }
 static void OnMarkdownChanged(DependencyObject source, DependencyPropertyChangedEventArgs args) => ((MarkdownTextBlock)source).Render(args.NewValue as string);
 void Render(string markdown) {
  // The first flag puts a break before every block but the first. Blank lines add a break too, so
  // "A", blank, "B" renders as A, two breaks, B.
  Inlines.Clear(); var first = true;
  foreach (var block in MarkdownParser.ParseBlocks(markdown)) {
   if (block.Kind == MarkdownBlockKind.BlankLine) { if (!first) Inlines.Add(new LineBreak()); first = false; continue; }
   if (!first) Inlines.Add(new LineBreak()); first = false;
   if (block.Kind == MarkdownBlockKind.Rule) { Inlines.Add(new Run("────────────────────────────────") { Foreground = Brush("#49636E") }); continue; }
   var span = new Span(); ApplyBlockStyle(span, block.Kind);
   // Forcing normal style keeps an italic quote span from slanting its marker; the two spaces
   // separate marker and text.
   if (block.Kind == MarkdownBlockKind.Bullet || block.Kind == MarkdownBlockKind.Ordered || block.Kind == MarkdownBlockKind.Quote) span.Inlines.Add(new Run((block.Marker ?? string.Empty) + "  ") { Foreground = Accent, FontWeight = FontWeights.SemiBold, FontStyle = FontStyles.Normal });
   foreach (var inline in MarkdownParser.ParseInlines(block.Text)) span.Inlines.Add(CreateInline(inline));
   Inlines.Add(span);
  }
 }
 /// <summary>
 /// The foreground is set first, so a kind with no branch, such as a plain paragraph, still gets
 /// body colour.
 /// </summary>
 static void ApplyBlockStyle(Span span, MarkdownBlockKind kind) {
  span.Foreground = BodyText;
  if (kind == MarkdownBlockKind.Heading1) { span.FontSize = 20; span.FontWeight = FontWeights.Bold; span.Foreground = Accent; }
  else if (kind == MarkdownBlockKind.Heading2) { span.FontSize = 16; span.FontWeight = FontWeights.SemiBold; span.Foreground = Brush("#F2FAFC"); }
  else if (kind == MarkdownBlockKind.Heading3) { span.FontSize = 14; span.FontWeight = FontWeights.SemiBold; span.Foreground = Accent; }
  else if (kind == MarkdownBlockKind.Quote) { span.Foreground = Muted; span.FontStyle = FontStyles.Italic; }
 }
 static Inline CreateInline(MarkdownInline item) {
  if (item.Kind == MarkdownInlineKind.Bold) return new Run(item.Text) { FontWeight = FontWeights.Bold, Foreground = Brush("#F4FAFC") };
  if (item.Kind == MarkdownInlineKind.Code) return new Run(item.Text) { FontFamily = new FontFamily("Consolas"), Foreground = Accent, Background = CodeBackground };
  Uri target;
  // Only absolute http or https targets become hyperlinks; any other link falls through to a plain
  // run of its text.
  if (item.Kind == MarkdownInlineKind.Link && Uri.TryCreate(item.Target, UriKind.Absolute, out target) && (target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeHttp)) {
   var link = new Hyperlink(new Run(item.Text)) { NavigateUri = target, Foreground = Accent, TextDecorations = System.Windows.TextDecorations.Underline };
   link.RequestNavigate += OpenLink; return link;
  }
  return new Run(item.Text);
 }
 /// <summary>
 /// Launch failures are swallowed, and Handled is set either way so the event stops here.
 /// </summary>
 static void OpenLink(object sender, System.Windows.Navigation.RequestNavigateEventArgs args) { try { Process.Start(new ProcessStartInfo { FileName = args.Uri.AbsoluteUri, UseShellExecute = true }); } catch {} args.Handled = true; }
 /// <summary>
 /// Freezing makes the brush immutable, so the static instances can be shared.
 /// </summary>
 static Brush Brush(string value) { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)); brush.Freeze(); return brush; }
}}

/*
 * Turns a WPF FlowDocument into a 1080×1920 transparent PNG with a dark 384-pixel band across the
 * top, holding the document's text wrapped, centred and drop-shadowed. ExtractSegments flattens
 * blocks and inlines into styled Segs, Tokenize cuts these into word, whitespace and break Tokens,
 * and LayoutLines measures them as Fragments and packs them into Lines. RenderToPng repeats the
 * layout at shrinking sizes until the lines fit the band, draws each line twice, then writes the
 * encoded PNG to disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Serilog;

namespace RalmeDor.App.Services.Rendering.Overlays;

public static class RichTextOverlayRenderer
{
    public static string RenderToPng(FlowDocument document, double width, string outputPath)
    {
        Log.Information("[BANNER_RENDERER_USED] RichTextOverlayRenderer.RenderToPng invoked");
        if (document == null) throw new ArgumentNullException(nameof(document));
        if (string.IsNullOrWhiteSpace(outputPath)) throw new ArgumentNullException(nameof(outputPath));

        // The safe inset is 43.2 pixels at each side and 384 × 0.12 = 46.08 pixels top and bottom,
        // leaving a 993.6 × 291.84 text area.
        const int HeaderH = 384;
        const double safeRatio = 0.12;
        double safePadX = 43.2;
        double safePadY = HeaderH * safeRatio;

        double innerW = 1080 - safePadX * 2;
        double innerH = HeaderH - safePadY * 2;
        var segments = ExtractSegments(document);
        var hasText = segments.Any(s => !string.IsNullOrWhiteSpace(s.Text));

        // The document size is scaled by 1.6 and clamped to 72–112, with 64 used when it is unset
        // or not positive: 40 gives 72, unset gives 102.4, 80 gives 112.
        double baseFont = document.FontSize;
        if (double.IsNaN(baseFont) || baseFont <= 0) baseFont = 64.0;
        baseFont = Math.Max(baseFont * 1.6, 72.0);
        baseFont = Math.Min(baseFont, 112.0);

        Typeface typeface = new Typeface(document.FontFamily ?? new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        double fontSize = baseFont;
        List<Line> lines = [];
        if (hasText)
        {
            // Each pass lays out and, when the total line height exceeds the text area, shrinks
            // the size by 10%, for at most ten passes. Dropping under 48 clamps to 48 and lays out
            // once more, and that layout is kept even if it still overflows.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                lines = LayoutLines(segments, typeface, fontSize, fontSize / baseFont, innerW);
                double maxH = lines.Sum(l => l.Height);
                if (maxH <= innerH) break;
                fontSize *= 0.9;
                if (fontSize < 48.0)
                {
                    fontSize = 48.0;
                    lines = LayoutLines(segments, typeface, fontSize, fontSize / baseFont, innerW);
                    break;
                }
            }
        }

        double totalH = lines.Sum(l => l.Height);
        // The block is centred vertically in the safe area; when it is taller than the area the
        // offset is zero, so it starts at the top inset and runs downward past it.
        double startY = safePadY + Math.Max(0.0, (innerH - totalH) / 2.0);

        var bmp = new RenderTargetBitmap(1080, 1920, 96, 96, PixelFormats.Pbgra32);
        DrawingVisual dv = new DrawingVisual();
        using (DrawingContext dc = dv.RenderOpen())
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 1080, 1920));
            var bg = new SolidColorBrush(Color.FromArgb(0xBE, 0x00, 0x00, 0x00));
            bg.Freeze();
            dc.DrawRectangle(bg, null, new Rect(0, 0, 1080, HeaderH));
            if (hasText && lines.Count > 0)
            {
                double y = startY;
                foreach (var line in lines)
                {
                    // Each line is centred on its own width; a line wider than the area starts at
                    // the left inset rather than moving left of it.
                    double x = safePadX + Math.Max(0.0, (innerW - line.Width) / 2.0);
                    // The shadow pass goes first, 3 pixels right and down, so the coloured text is
                    // painted over it.
                    DrawLine(dc, line, x + 3.0, y + 3.0, shadow: true);
                    DrawLine(dc, line, x, y, shadow: false);
                    y += line.Height;
                }
            }
        }
        bmp.Render(dv);

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        // The PNG is encoded into memory and written with one call, which replaces any file
        // already at the path.
        using var ms = new MemoryStream();
        encoder.Save(ms);
        File.WriteAllBytes(outputPath, ms.ToArray());
        return outputPath;
    }

    /// <summary>
    /// Wrapping is greedy: a fragment that would push the line past maxWidth starts a new line
    /// unless the line is empty, so one word wider than maxWidth sits alone and overflows.
    /// Whitespace tokens are measured fragments too, so a wrapped line can begin or end with a
    /// space.
    /// </summary>
    private static List<Line> LayoutLines(List<Seg> segments, Typeface defaultTypeface, double fontSize, double scale, double maxWidth)
    {
        var tokens = Tokenize(segments);
        var lines = new List<Line>();
        var current = new Line();

        foreach (var tok in tokens)
        {
            if (tok.IsLineBreak)
            {
                // An empty line, such as one between two consecutive breaks, gets a single space
                // so it keeps the height of a text line instead of zero.
                if (current.Fragments.Count == 0) current.AddFragment(MakeFragment(" ", tok, defaultTypeface, fontSize, scale));
                lines.Add(current);
                current = new Line();
                continue;
            }

            var frag = MakeFragment(tok.Text, tok, defaultTypeface, fontSize, scale);

            if (frag.Width <= 0) continue;

            if (current.Fragments.Count > 0 && current.Width + frag.Width > maxWidth)
            {
                lines.Add(current);
                current = new Line();
                current.AddFragment(frag);
            }
            else
            {
                current.AddFragment(frag);
            }
        }

        if (current.Fragments.Count > 0) lines.Add(current);
        if (lines.Count == 0) lines.Add(new Line());
        return lines;
    }

    private static void DrawLine(DrawingContext dc, Line line, double x, double y, bool shadow)
    {
        double cx = x;
        foreach (var f in line.Fragments)
        {
            // The shadow brush ignores the fragment's colour; the text is rebuilt with the
            // fragment's own typeface and size, and x advances by the width measured in
            // MakeFragment.
            Brush brush = shadow
                ? new SolidColorBrush(Color.FromArgb(0xAA, 0x00, 0x00, 0x00))
                : f.Brush;

            var ft = new FormattedText(
                f.Text,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                f.Typeface,
                f.FontSize,
                brush,
                1.0)
            {
                TextAlignment = TextAlignment.Left
            };

            dc.DrawText(ft, new Point(cx, y));
            cx += f.Width;
        }
    }

    private readonly record struct Fragment(string Text, Brush Brush, Typeface Typeface, double FontSize, double Width, double Height);

    private static Fragment MakeFragment(string text, Token token, Typeface defaultTypeface, double fontSize, double scale)
    {
        var brush = token.Brush ?? Brushes.White;
        var typeface = token.Typeface ?? defaultTypeface;
        // A token with a positive font size of its own is shrunk by the fit loop's scale, keeping
        // the sizes relative to each other. Only tokens with no size use fontSize.
        var size = token.FontSize > 0 ? token.FontSize * scale : fontSize;
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            typeface, size, brush, 1.0);
        return new Fragment(
            Text: text,
            Brush: brush,
            Typeface: typeface,
            FontSize: size,
            Width: ft.WidthIncludingTrailingWhitespace,
            Height: ft.Height);
    }

    /// <summary>
    /// Carriage returns become \n, each piece splits into alternating word and whitespace runs, and
    /// a break token goes between pieces; "Top  10\r\nPicks" yields "Top", "  ", "10", break,
    /// "Picks".
    /// </summary>
    private static List<Token> Tokenize(List<Seg> segments)
    {
        var tokens = new List<Token>();

        foreach (var seg in segments)
        {
            if (seg.IsLineBreak) { tokens.Add(Token.LineBreak()); continue; }

            var text = seg.Text ?? string.Empty;
            if (text.Length == 0) continue;

            text = text.Replace("\r\n", "\n").Replace('\r', '\n');
            var parts = text.Split('\n');
            for (int p = 0; p < parts.Length; p++)
            {
                var piece = parts[p];
                if (piece.Length > 0)
                {
                    foreach (var token in SplitKeepSpaces(piece))
                        tokens.Add(new Token
                        {
                            Text = token,
                            Brush = seg.Brush,
                            Typeface = seg.Typeface,
                            FontSize = seg.FontSize
                        });
                }
                if (p < parts.Length - 1) tokens.Add(Token.LineBreak());
            }
        }

        while (tokens.Count > 0 && tokens[0].IsWhitespaceOnly()) tokens.RemoveAt(0);
        while (tokens.Count > 0 && tokens[tokens.Count - 1].IsWhitespaceOnly()) tokens.RemoveAt(tokens.Count - 1);

        return tokens;
    }

    private sealed class Token
    {
        public string Text { get; set; } = string.Empty;
        public Brush? Brush { get; set; }
        public Typeface? Typeface { get; set; }
        public double FontSize { get; set; }
        public bool IsLineBreak { get; set; }

        public static Token LineBreak() => new Token { IsLineBreak = true, Text = string.Empty };

        /// <summary>
        /// Breaks never count as whitespace, so the trimming at the end of Tokenize strips only
        /// space runs and keeps breaks at either end.
        /// </summary>
        public bool IsWhitespaceOnly()
        {
            if (IsLineBreak) return false;
            return string.IsNullOrWhiteSpace(Text);
        }
    }

    /// <summary>
    /// Width is the running sum of fragment widths and Height the tallest fragment; these drive the
    /// fit test and the line advance.
    /// </summary>
    private sealed class Line
    {
        public List<Fragment> Fragments { get; } = new();
        public double Width { get; private set; }
        public double Height { get; private set; }

        public void AddFragment(Fragment f)
        {
            Fragments.Add(f);
            Width += f.Width;
            Height = Math.Max(Height, f.Height);
        }
    }

    private static System.Collections.Generic.IEnumerable<string> SplitKeepSpaces(string s)
    {
        var sb = new StringBuilder();
        // Reading s[0] needs a non-empty string, which Tokenize guarantees; "a  b" yields "a", "
        // ", "b".
        bool currentIsSpace = char.IsWhiteSpace(s[0]);
        foreach (char ch in s)
        {
            bool isSpace = char.IsWhiteSpace(ch);
            if (isSpace == currentIsSpace) { sb.Append(ch); }
            else { yield return sb.ToString(); sb.Clear(); sb.Append(ch); currentIsSpace = isSpace; }
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    private static List<Seg> ExtractSegments(FlowDocument doc)
    {
        var segs = new List<Seg>();
        var defaultBrush = doc.Foreground ?? Brushes.White;
        // Every paragraph after earlier content is preceded by a break, so an empty paragraph
        // still adds a blank line unless nothing comes before it. Other blocks are reduced to
        // plain end-trimmed text in the document colour and bold typeface, with no break added
        // before them.
        foreach (var block in doc.Blocks)
        {
            if (block is Paragraph para)
            {
                if (segs.Count > 0) segs.Add(Seg.LineBreak());
                foreach (var inline in para.Inlines) ExtractInline(inline, segs, defaultBrush, doc);
            }
            else
            {
                var tr = new TextRange(block.ContentStart, block.ContentEnd);
                var text = (tr.Text ?? string.Empty).TrimEnd();
                if (!string.IsNullOrWhiteSpace(text))
                    segs.Add(new Seg
                    {
                        Text = text,
                        Brush = defaultBrush,
                        Typeface = new Typeface(doc.FontFamily ?? new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                        FontSize = doc.FontSize
                    });
            }
        }
        return segs;
    }

    private static void ExtractInline(Inline inline, List<Seg> segs, Brush defaultBrush, FlowDocument doc)
    {
        // Runs become segments, a Span and its subclasses such as Bold or Hyperlink are walked
        // recursively, and any other inline kind is dropped.
        if (inline is LineBreak) { segs.Add(Seg.LineBreak()); return; }

        if (inline is Run run)
        {
            var text = run.Text ?? string.Empty;
            if (text.Length == 0) return;
            var brush = run.Foreground ?? defaultBrush;
            var weight = run.FontWeight;
            if (weight == default(FontWeight)) weight = FontWeights.Bold;
            var family = run.FontFamily ?? doc.FontFamily ?? new FontFamily("Arial");
            var style = run.FontStyle;
            if (style == default(FontStyle)) style = FontStyles.Normal;
            weight = FontWeights.ExtraBold;
            // Whatever weight the run had, the typeface is built ExtraBold.
            var typeface = new Typeface(family, style, weight, FontStretches.Normal);
            var size = run.FontSize;
            // A missing run size falls back to doc.FontSize. A Seg therefore usually carries a
            // positive size, which MakeFragment shrinks by the fit loop's scale.
            if (double.IsNaN(size) || size <= 0) size = doc.FontSize;
            segs.Add(new Seg { Text = text, Brush = brush, Typeface = typeface, FontSize = size });
            return;
        }

        if (inline is Span span)
        {
            foreach (var child in span.Inlines) ExtractInline(child, segs, defaultBrush, doc);
            return;
        }
    }

    private sealed class Seg
    {
        public string Text { get; set; } = string.Empty;
        public Brush? Brush { get; set; }
        public Typeface? Typeface { get; set; }
        public double FontSize { get; set; }
        public bool IsLineBreak { get; set; }
        public static Seg LineBreak() => new Seg { IsLineBreak = true };
    }
}

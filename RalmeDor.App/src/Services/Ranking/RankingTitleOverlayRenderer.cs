/*
 * Draws a ranking title card into a PNG in the temp folder and returns its path. RenderOrThrow
 * first cleans the text, then draws a gradient band, a rounded border, the title and an optional
 * subtitle into a DrawingVisual. It then rasterizes the visual onto a 1080x1920 bitmap and encodes
 * it. Folder, render and write errors reach the caller, and only a bad title color falls back
 * silently. Each card id maps to one file name, so rendering the same card again overwrites it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Serilog;

namespace RalmeDor.App.Services.Ranking
{
    public sealed class RankingTitleOverlayRenderer
    {
        private static readonly ILogger Log = Serilog.Log.ForContext<RankingTitleOverlayRenderer>();

        public string RenderOrThrow(Guid cardId, string title, string subtitle, string titleColorHex)
        {
            title = string.IsNullOrWhiteSpace(title) ? "Ranking" : title.Trim();
            subtitle = subtitle?.Trim() ?? string.Empty;
            string folder = Path.Combine(Path.GetTempPath(), "RalmeDor", "RankingTitleOverlay");
            Directory.CreateDirectory(folder);
            // The "N" format gives 32 hex digits without hyphens, which keeps the name
            // filename-friendly.
            string outputPath = Path.Combine(folder, $"ranking_title_{cardId:N}.png");

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // Only the top 420 px of the 1080x1920 frame is painted, and the rest stays
                // transparent.
                Rect size = new Rect(0, 0, 1080, 420);
                // The band fades vertically from about 82% opacity (210/255) at the top to fully
                // transparent at its bottom edge.
                LinearGradientBrush bg = new LinearGradientBrush(Color.FromArgb(210, 4, 8, 12), Color.FromArgb(0, 4, 8, 12), new System.Windows.Point(0.5, 0), new System.Windows.Point(0.5, 1));
                dc.DrawRectangle(bg, null, size);
                Pen border = new Pen(new SolidColorBrush(Color.FromArgb(110, 79, 227, 255)), 2);
                dc.DrawRoundedRectangle(null, border, new Rect(60, 58, 960, 220), 28, 28);
                Brush titleBrush = ParseBrush(titleColorHex, Brushes.White);
                SolidColorBrush subtitleBrush = new SolidColorBrush(Color.FromArgb(220, 220, 235, 245));
                // One pixel per DIP matches the 96 DPI bitmap below, so coordinates map one-to-one
                // to pixels.
                const double ppd = 1d;
                FormattedText titleText = BuildText(title, titleBrush, 72, FontWeights.Bold, ppd);
                // Long titles wrap within 900 px and are cut with an ellipsis above the subtitle
                // line at y=250.
                titleText.MaxTextWidth = 900;
                // That height is 158 px, from the title's top at y=92 down to the subtitle
                // baseline area.
                titleText.MaxTextHeight = 250 - 92;
                titleText.Trimming = TextTrimming.CharacterEllipsis;
                titleText.TextAlignment = TextAlignment.Left;
                dc.DrawText(titleText, new System.Windows.Point(96, 92));
                // A blank or whitespace-only subtitle is skipped. A long subtitle has no height
                // limit and wraps downward within 860 px.
                if (!string.IsNullOrWhiteSpace(subtitle))
                {
                    FormattedText subtitleText = BuildText(subtitle, subtitleBrush, 30, FontWeights.SemiBold, ppd);
                    subtitleText.MaxTextWidth = 860;
                    dc.DrawText(subtitleText, new System.Windows.Point(100, 250));
                }
            }

            // Pbgra32 keeps alpha, so the unpainted area stays transparent in the PNG.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(1080, 1920, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream fs = File.Create(outputPath))
            {
                encoder.Save(fs);
            }
            Log.Information("[RC_TITLE_OVERLAY_OK] Card={CardId} Path={Path}", cardId, outputPath);
            return outputPath;
        }

        private static FormattedText BuildText(string text, Brush brush, double size, FontWeight weight, double pixelsPerDip)
            => new FormattedText(text, CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal), size, brush, pixelsPerDip);

        /// <summary>
        /// Accepts any string BrushConverter understands, such as "#FFCC00" or a named color. Blank
        /// input or any conversion exception returns the fallback.
        /// </summary>
        private static Brush ParseBrush(string hex, Brush fallback)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(hex)) return fallback;
                BrushConverter converter = new BrushConverter();
                return (Brush)converter.ConvertFromString(hex)!;
            }
            catch
            {
                return fallback;
            }
        }
    }
}

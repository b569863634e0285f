/*
 * Draws a ranking board or a caption onto an RGBA video frame in two stages: the overlay is first
 * drawn on the CPU with System.Drawing into a fully transparent bitmap the size of the frame, then
 * the frame and that overlay are handed to the GPU executor for alpha compositing. Each Apply
 * method first runs its matching Can check and throws when it fails, so callers can test a frame
 * up front and avoid the exception. Each frame that is drawn bumps a shared runtime counter before
 * compositing. The result is a new frame of the same size and timestamp, always tagged "rgba".
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Ranking;

namespace RalmeDor.App.RenderEngineV2;
public sealed class D3D11GpuOverlayRenderer : IGpuOverlayRenderer
{
    /// <summary>
    /// Executor that performs the per-pixel alpha blend of the overlay onto the frame; it is
    /// required and never null after construction.
    /// </summary>
    private readonly GpuPixelKernelExecutor _gpu;


    public D3D11GpuOverlayRenderer(GpuPixelKernelExecutor gpu)
    {
        _gpu = gpu ?? throw new ArgumentNullException(nameof(gpu));
    }

    public string BackendName => "D3D11 GPU alpha overlay";
    public string CapabilitySummary => "Rasterize ranking/text overlay once, then alpha-composite on GPU.";

    public bool CanRenderRankingOverlay(RankingOverlayPayload? payload, RawFrame? frame)
    {
        if (payload == null || frame == null || !payload.OverlayEnabled) return false;
        if (!string.Equals(frame.PixelFormat, "rgba", StringComparison.OrdinalIgnoreCase)) return false;
        // The checked multiply throws OverflowException rather than wrapping on huge sizes.
        // Negative sizes can still give a positive product (-2 × -2 × 4 = 16), so the
        // positive-size checks below are what reject them.
        var expected = checked(frame.Width * frame.Height * 4);
        return frame.Width > 0 && frame.Height > 0 && frame.Data != null && frame.Data.Length == expected;
    }

    public RawFrame ApplyRankingOverlay(RawFrame frame, RankingOverlayPayload payload)
    {
        if (!CanRenderRankingOverlay(payload, frame))
            throw new InvalidOperationException("[D3D11_GPU_OVERLAY_UNSUPPORTED_FRAME] Overlay requires RGBA frame data and an enabled payload.");

        // The overlay has the same width and height as the frame, with tightly packed RGBA rows,
        // which is the layout RunAlphaOverlay is given for both buffers.
        var overlay = RankingOverlayRasterizer.RenderTransparentRgba(frame.Width, frame.Height, payload);
        GpuResourceRuntimeCounters.GpuOverlayRasterizedFrame();
        var composited = _gpu.RunAlphaOverlay(frame.Data!, overlay, frame.Width, frame.Height);
        return new RawFrame(composited, frame.Width, frame.Height, "rgba", frame.Timestamp);
    }

    public bool CanRenderTextOverlay(GpuTextOverlayPayload? payload, RawFrame? frame)
    {
        if (payload == null || frame == null || string.IsNullOrWhiteSpace(payload.Text)) return false;
        if (!string.Equals(frame.PixelFormat, "rgba", StringComparison.OrdinalIgnoreCase)) return false;
        // Same size rule as the ranking check: a 1920×1080 frame must carry exactly 8,294,400
        // bytes.
        var expected = checked(frame.Width * frame.Height * 4);
        return frame.Width > 0 && frame.Height > 0 && frame.Data != null && frame.Data.Length == expected;
    }

    public RawFrame ApplyTextOverlay(RawFrame frame, GpuTextOverlayPayload payload)
    {
        if (!CanRenderTextOverlay(payload, frame))
            throw new InvalidOperationException("[D3D11_GPU_TEXT_OVERLAY_UNSUPPORTED_FRAME] Text overlay requires RGBA frame data and text.");

        var overlay = RankingOverlayRasterizer.RenderCaptionTransparentRgba(frame.Width, frame.Height, payload);
        GpuResourceRuntimeCounters.GpuOverlayRasterizedFrame();
        var composited = _gpu.RunAlphaOverlay(frame.Data!, overlay, frame.Width, frame.Height);
        return new RawFrame(composited, frame.Width, frame.Height, "rgba", frame.Timestamp);
    }

    /// <summary>
    /// Draws overlays with GDI+ and converts the bitmap's BGRA memory into the RGBA byte order the
    /// compositor receives.
    /// </summary>
    private static class RankingOverlayRasterizer
    {
        public static byte[] RenderCaptionTransparentRgba(int width, int height, GpuTextOverlayPayload payload)
        {
            using var bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                DrawCaption(g, width, height, payload);
            }

            return CopyBitmapToRgba(bmp, width, height);
        }

        private static void DrawCaption(Graphics g, int width, int height, GpuTextOverlayPayload payload)
        {
            var text = payload.Text.Trim();
            if (text.Length == 0) return;

            // Sizes scale with the frame: at height 1080 and FontScale 1 the font is 1080 × 0.038
            // ≈ 41 px, and the largest allowed scale of 1.35 gives about 55 px.
            var fontSize = height * 0.038f * Clamp((float)payload.FontScale, 0.75f, 1.35f);
            var maxWidth = width * Clamp((float)payload.MaxWidthRatio, 0.35f, 0.94f);
            var centerX = width / 2f;
            // The caption is centred vertically on a line above the bottom margin. With height
            // 1080 and a ratio of 0.10 that line is at y = 972, and the ratio is held between 0.06
            // and 0.28.
            var bottomSafe = height * (1f - Clamp((float)payload.BottomSafeZoneRatio, 0.06f, 0.28f));
            using var font = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
            // Measuring with the maximum width wraps long text onto several lines, so size is the
            // wrapped block, and x then centres that block horizontally.
            var size = g.MeasureString(text, font, (int)maxWidth);
            var x = centerX - size.Width / 2f;
            var y = bottomSafe - size.Height / 2f;

            if (payload.DrawBackdrop)
            {
                using var backdrop = new SolidBrush(Color.FromArgb(142, 0, 0, 0));
                // The backdrop pads the measured text by 22 px on each side and 12 px above and
                // below.
                var rect = new RectangleF(x - 22f, y - 12f, size.Width + 44f, size.Height + 24f);
                g.FillRectangle(backdrop, rect);
            }

            using var shadow = new SolidBrush(Color.FromArgb(210, 0, 0, 0));
            using var main = new SolidBrush(ParseColor(payload.ColorHex, Color.White));
            // The shadow is drawn first, offset by 3 px, so the main text lands on top of it. The
            // extra 8 px of height keeps the last wrapped line from being clipped.
            g.DrawString(text, font, shadow, new RectangleF(x + 3, y + 3, maxWidth, size.Height + 8));
            g.DrawString(text, font, main, new RectangleF(x, y, maxWidth, size.Height + 8));
        }

        public static byte[] RenderTransparentRgba(int width, int height, RankingOverlayPayload payload)
        {
            using var bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                DrawHeader(g, width, height, payload);
                DrawRankingList(g, width, height, payload);
            }

            return CopyBitmapToRgba(bmp, width, height);
        }

        private static void DrawHeader(Graphics g, int width, int height, RankingOverlayPayload payload)
        {
            if (string.IsNullOrWhiteSpace(payload.HeaderText)) return;

            // The header bar covers 5% to 17% of the frame height. At height 1080 that is y = 54
            // to 183.6, with a 3 px light line along its lower edge.
            var barHeight = height * 0.12f;
            var barTop = height * 0.05f;
            using var headerBack = new SolidBrush(Color.FromArgb(165, 0, 0, 0));
            using var accentLine = new SolidBrush(Color.FromArgb(72, 255, 255, 255));
            g.FillRectangle(headerBack, 0, barTop, width, barHeight);
            g.FillRectangle(accentLine, 0, barTop + barHeight - 3f, width, 3f);

            var titleSize = height * 0.055f * Clamp((float)payload.TitleFontScale, 0.75f, 1.45f);
            // The title is centred at 52% of the bar's height, at y ≈ 121 for a 1080-high frame.
            DrawText(g, payload.HeaderText, titleSize, FontStyle.Bold, width / 2f, barTop + barHeight * 0.52f, ParseColor(payload.TitleColorHex, Color.White), centered: true);
        }

        private static void DrawRankingList(Graphics g, int width, int height, RankingOverlayPayload payload)
        {
            var x = width * 0.055f;
            var startY = height * 0.20f;
            var rowStep = height * 0.078f;

            var entries = payload.Entries;
            // When entries exist, each one gets its own row in array order, and a row is
            // highlighted when its rank equals the payload's rank.
            if (entries != null && entries.Length > 0)
            {
                for (var i = 0; i < entries.Length; i++)
                {
                    var entry = entries[i];
                    var active = entry.RankNumber == payload.RankNumber;
                    DrawRankRow(g, x, startY + i * rowStep, height, entry.RankNumber, entry.RankText, entry.RankColorHex, active);
                }
                return;
            }

            // With no entries, only the payload's own rank is drawn, in the slot matching its
            // number. Rank 3 at height 1080 lands at y = 216 + 2 × 84.24 ≈ 384; a rank of 0 or
            // below uses the first slot.
            var activeIndex = Math.Max(0, payload.RankNumber - 1);
            DrawRankRow(g, x, startY + activeIndex * rowStep, height, payload.RankNumber, payload.RankText, payload.RankColorHex, true);
        }

        private static void DrawRankRow(Graphics g, float x, float y, int height, int rank, string? text, string? colorHex, bool active)
        {
            // The active row gets larger numbers and labels. Inactive labels are light grey at
            // alpha 205, so they read dimmer than the active row.
            var numberSize = height * (active ? 0.060f : 0.045f);
            var labelSize = height * (active ? 0.038f : 0.030f);
            var accent = ParseColor(colorHex, Color.FromArgb(255, 255, 90, 90));
            var textColor = active ? Color.White : Color.FromArgb(205, 230, 230, 230);

            DrawText(g, rank + ".", numberSize, FontStyle.Bold, x, y, accent, centered: false);
            if (!string.IsNullOrWhiteSpace(text))
                DrawText(g, text!, labelSize, FontStyle.Bold, x + height * 0.09f, y + numberSize * 0.18f, textColor, centered: false);
        }

        private static void DrawText(Graphics g, string text, float size, FontStyle style, float x, float y, Color color, bool centered)
        {
            using var font = new Font("Segoe UI", size, style, GraphicsUnit.Pixel);
            var measured = g.MeasureString(text, font);
            // When centred, (x, y) is the middle of the measured text; otherwise it is the
            // top-left corner.
            var drawX = centered ? x - measured.Width / 2f : x;
            var drawY = centered ? y - measured.Height / 2f : y;
            using var shadow = new SolidBrush(Color.FromArgb(180, 0, 0, 0));
            using var main = new SolidBrush(color);
            g.DrawString(text, font, shadow, drawX + 3, drawY + 3);
            g.DrawString(text, font, main, drawX, drawY);
        }

        private static byte[] CopyBitmapToRgba(Bitmap bmp, int width, int height)
        {
            var rect = new Rectangle(0, 0, width, height);
            var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // Stride can be wider than width × 4 because of row padding, and it is negative
                // for bottom-up bitmaps, so the absolute value is used when indexing rows.
                var stride = Math.Abs(data.Stride);
                var raw = new byte[stride * height];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, raw, 0, raw.Length);
                var rgba = new byte[width * height * 4];
                for (var y = 0; y < height; y++)
                {
                    var srcRow = y * stride;
                    var dstRow = y * width * 4;
                    for (var x = 0; x < width; x++)
                    {
                        var src = srcRow + x * 4;
                        var dst = dstRow + x * 4;
                        // Format32bppArgb is stored as B, G, R, A bytes in memory, so red and blue
                        // swap places while alpha stays unpadded and non-premultiplied.
                        rgba[dst] = raw[src + 2];
                        rgba[dst + 1] = raw[src + 1];
                        rgba[dst + 2] = raw[src];
                        rgba[dst + 3] = raw[src + 3];
                    }
                }

                return rgba;
            }
            finally
            {
                // Unlocking happens in finally so the bitmap is released even if the copy throws.
                bmp.UnlockBits(data);
            }
        }

        private static Color ParseColor(string? hex, Color fallback)
        {
            try
            {
                // Blank input, and any string ColorTranslator rejects, fall back to the default
                // instead of failing the render.
                return string.IsNullOrWhiteSpace(hex) ? fallback : ColorTranslator.FromHtml(hex);
            }
            catch
            {
                return fallback;
            }
        }

        private static float Clamp(float value, float min, float max)
        {
            // The result stays within [min, max]; for example, Clamp(2, 0.75, 1.35) gives 1.35.
            return Math.Max(min, Math.Min(max, value));
        }
    }
}

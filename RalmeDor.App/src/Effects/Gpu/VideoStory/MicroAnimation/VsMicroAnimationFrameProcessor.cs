/*
 * Applies one short, localized pixel-warp animation to a list of RGBA frames, with the plan's kind
 * choosing the effect and a visibility gate deciding whether it runs. TryApply checks the gate
 * first. For each frame it then resolves a strength from the frame's timestamp, clones the pixel
 * buffer, runs one effect routine that reads the untouched original and writes into the clone, and
 * swaps the clone into the frame. Each routine maps the plan's normalized center and radius to a
 * pixel rectangle and normalizes each pixel in it to a unit square. It weights the pixel with a
 * feathered mask and resamples the source with bilinear filtering. Pixels outside the rectangle
 * keep their cloned values.
 */
using System;
using System.Collections.Generic;
using Serilog;
using RalmeDor.Core.RenderEngineV2.Frames;

namespace RalmeDor.App.Effects.Gpu.VideoStory.MicroAnimation;

public static class VsMicroAnimationFrameProcessor
{
    /// <summary>
    /// Returns the same list instance it was given. Frames change only by having Frame.Data
    /// replaced, not written in place. A null or empty list comes back as is, and a skip decision
    /// from the gate is logged and leaves every frame untouched.
    /// </summary>
    public static IReadOnlyList<FrameContainer> TryApply(
        IReadOnlyList<FrameContainer> frames,
        VsMicroAnimationPlan plan,
        ILogger log,
        string logTag)
    {
        if (frames is null || frames.Count == 0)
            return frames!;

        if (!VsMicroAnimationVisibilityGate.ShouldApply(plan, out var reason))
        {
            log.Information(
                "[{Tag}] [MICRO_V1_SKIP] Kind={Kind} Reason={Reason}",
                logTag,
                plan.Kind,
                reason);
            return frames;
        }

        for (var i = 0; i < frames.Count; i++)
        {
            var fc = frames[i];
            // Frames without pixel data are passed over, so a list that mixes empty and filled
            // frames is still processed.
            if (fc?.Frame?.Data is null || fc.Frame.Data.Length == 0)
                continue;

            var timeSeconds = fc.Frame.Timestamp.TotalSeconds;
            // Strength comes from the plan at this frame's time. Below 0.03 the frame keeps its
            // buffer and no clone is made.
            var amount = plan.ResolveAmount(timeSeconds);
            if (amount < 0.03) continue;

            var data = fc.Frame.Data;
            // Effects read from the original buffer and write into the clone, so a pixel already
            // changed never feeds a later sample in the same frame.
            var copy = (byte[])data.Clone();

            switch (plan.Kind)
            {
                case VsMicroAnimationKind.Blink:
                    ApplyBlink(data, copy, fc.Frame.Width, fc.Frame.Height, plan, amount);
                    break;
                case VsMicroAnimationKind.Smile:
                    ApplySmile(data, copy, fc.Frame.Width, fc.Frame.Height, plan, amount);
                    break;
                case VsMicroAnimationKind.MouthOpen:
                    ApplyMouthOpen(data, copy, fc.Frame.Width, fc.Frame.Height, plan, amount);
                    break;
                case VsMicroAnimationKind.ApertureOpen:
                    ApplyApertureOpen(data, copy, fc.Frame.Width, fc.Frame.Height, plan, amount);
                    break;
                case VsMicroAnimationKind.StepLean:
                    ApplyStepLean(data, copy, fc.Frame.Width, fc.Frame.Height, plan, amount);
                    break;
                // An unknown kind skips the assignment below, leaving the frame's original buffer
                // in place.
                default:
                    continue;
            }

            fc.Frame.Data = copy;
        }

        // Frames reports the full list count, including frames skipped for missing data or low
        // strength.
        log.Information(
            "[{Tag}] [MICRO_V1_APPLIED] Kind={Kind} Frames={Frames} Window={Start:F3}-{End:F3} Gain={Gain:F2}",
            logTag,
            plan.Kind,
            frames.Count,
            plan.StartSeconds,
            plan.EndSeconds,
            plan.VisibilityGain);

        return frames;
    }

    /// <summary>
    /// Blink works in a wide, short box around the plan center. Each pixel samples a row pulled
    /// toward the center row by up to 86 percent, which stretches the middle band vertically. It
    /// then darkens a thin band near the center line by up to about 48 percent. Strength falls by
    /// 35 percent toward the left and right edges. Example: with closeAmount 1, a pixel 10 rows
    /// from center samples the row 1.4 rows from it.
    /// </summary>
    private static void ApplyBlink(byte[] src, byte[] dst, int width, int height, VsMicroAnimationPlan plan, double amount)
    {
        var rect = BuildRect(width, height, plan.CenterX, plan.CenterY, plan.Radius * 1.05, plan.Radius * 0.58);
        // Center and spans come from the clipped rectangle, not the plan, so near a frame edge the
        // effect's center moves inward with the clip.
        var cx = (rect.X0 + rect.X1) / 2;
        var cy = (rect.Y0 + rect.Y1) / 2;
        // Spans are floored at 1 so the normalizing divisions below never divide by zero.
        var rx = Math.Max(1.0, rect.X1 - rect.X0);
        var ry = Math.Max(1.0, rect.Y1 - rect.Y0);

        for (var y = rect.Y0; y <= rect.Y1; y++)
        {
            for (var x = rect.X0; x <= rect.X1; x++)
            {
                var nx = (x - cx) / (rx / 2.0);
                var ny = (y - cy) / (ry / 2.0);
                // Only pixels inside the unit square change. This check drops the last column or
                // row when an odd span lets the integer midpoint push it past 1.
                if (Math.Abs(nx) > 1.0 || Math.Abs(ny) > 1.0) continue;

                var mask = FeatherMask(nx, ny);
                var closeAmount = amount * (1.0 - Math.Abs(nx) * 0.35) * mask;
                // Near-zero strengths skip the write, leaving the cloned pixel.
                if (closeAmount <= 0.001) continue;

                var sampleY = cy + (y - cy) * (1.0 - closeAmount * 0.86);
                var blended = SampleBilinear(src, width, height, x, sampleY);
                // Darkening is full on the center row, falls linearly to zero at |ny| = 0.16, and
                // scales with the local close amount. Blue is dimmed slightly less than red.
                var lidDarkening = (1.0 - Math.Min(1.0, Math.Abs(ny) / 0.16)) * closeAmount;

                blended.R = ClampByte(blended.R * (1.0 - lidDarkening * 0.48));
                blended.G = ClampByte(blended.G * (1.0 - lidDarkening * 0.46));
                blended.B = ClampByte(blended.B * (1.0 - lidDarkening * 0.44));
                Write(dst, width, x, y, blended);
            }
        }
    }

    /// <summary>
    /// Smile works in a box shifted 0.10 radius toward larger y from the plan center. Each pixel
    /// samples from rows at larger y and from columns nearer the center, so content rises and the
    /// sides are pulled outward. The vertical factor grows from 0.10 at the middle column toward
    /// 0.34 at the sides, times the box height, the mask and (1 - |ny|). A warm tint is added to
    /// red and green, while blue and alpha come straight from the sample.
    /// </summary>
    private static void ApplySmile(byte[] src, byte[] dst, int width, int height, VsMicroAnimationPlan plan, double amount)
    {
        var rect = BuildRect(width, height, plan.CenterX, plan.CenterY + plan.Radius * 0.10, plan.Radius * 1.08, plan.Radius * 0.54);
        var cx = (rect.X0 + rect.X1) / 2;
        var cy = (rect.Y0 + rect.Y1) / 2;
        var rx = Math.Max(1.0, rect.X1 - rect.X0);
        var ry = Math.Max(1.0, rect.Y1 - rect.Y0);

        for (var y = rect.Y0; y <= rect.Y1; y++)
        {
            for (var x = rect.X0; x <= rect.X1; x++)
            {
                var nx = (x - cx) / (rx / 2.0);
                var ny = (y - cy) / (ry / 2.0);
                if (Math.Abs(nx) > 1.0 || Math.Abs(ny) > 1.0) continue;

                var mask = FeatherMask(nx, ny);
                var sideLift = Math.Abs(nx);
                var lift = amount * (0.10 + sideLift * 0.24) * (1.0 - Math.Abs(ny)) * mask;
                var outward = amount * (0.03 + sideLift * 0.07) * (1.0 - Math.Abs(ny)) * Math.Sign(nx) * mask;

                var sampleX = x - outward * rx;
                var sampleY = y + lift * ry;
                var shifted = SampleBilinear(src, width, height, sampleX, sampleY);
                // Example: amount 1 at the center, where the mask is 1, gives glow 0.06, adding
                // about 15 to red and 8 to green.
                var glow = amount * 0.06 * mask;
                shifted.R = ClampByte(shifted.R + (255.0 * glow));
                shifted.G = ClampByte(shifted.G + (255.0 * glow * 0.55));
                Write(dst, width, x, y, shifted);
            }
        }
    }

    /// <summary>
    /// MouthOpen works in a box shifted 0.14 radius toward larger y from the plan center. Each
    /// pixel samples a row up to 34 percent farther from the center row, which draws the
    /// surrounding rows in toward the center line. A band within 0.18 of that line is darkened by
    /// up to 52 percent in red and green and 56 percent in blue. The opening fades 25 percent
    /// toward the left and right edges.
    /// </summary>
    private static void ApplyMouthOpen(byte[] src, byte[] dst, int width, int height, VsMicroAnimationPlan plan, double amount)
    {
        var rect = BuildRect(width, height, plan.CenterX, plan.CenterY + plan.Radius * 0.14, plan.Radius * 0.96, plan.Radius * 0.58);
        var cx = (rect.X0 + rect.X1) / 2;
        var cy = (rect.Y0 + rect.Y1) / 2;
        var rx = Math.Max(1.0, rect.X1 - rect.X0);
        var ry = Math.Max(1.0, rect.Y1 - rect.Y0);

        for (var y = rect.Y0; y <= rect.Y1; y++)
        {
            for (var x = rect.X0; x <= rect.X1; x++)
            {
                var nx = (x - cx) / (rx / 2.0);
                var ny = (y - cy) / (ry / 2.0);
                if (Math.Abs(nx) > 1.0 || Math.Abs(ny) > 1.0) continue;

                var mask = FeatherMask(nx, ny);
                var opening = amount * (1.0 - Math.Abs(nx) * 0.25) * mask;
                // Example: with opening 0.5, a pixel 10 rows below center samples the row 11.7
                // rows below it.
                var sampleY = cy + (y - cy) * (1.0 + opening * 0.34);
                var blended = SampleBilinear(src, width, height, x, sampleY);
                var darkCenter = (1.0 - Math.Min(1.0, Math.Abs(ny) / 0.18)) * opening;

                blended.R = ClampByte(blended.R * (1.0 - darkCenter * 0.52));
                blended.G = ClampByte(blended.G * (1.0 - darkCenter * 0.52));
                blended.B = ClampByte(blended.B * (1.0 - darkCenter * 0.56));
                Write(dst, width, x, y, blended);
            }
        }
    }

    /// <summary>
    /// ApertureOpen works in a tall box split at its middle column. Pixels left of center sample to
    /// the right and pixels right of center sample to the left, by up to 12 percent of the box
    /// width, so each half's content moves away from the center. The shift eases by 22 percent
    /// toward the top and bottom, and columns close to the center are darkened.
    /// </summary>
    private static void ApplyApertureOpen(byte[] src, byte[] dst, int width, int height, VsMicroAnimationPlan plan, double amount)
    {
        var rect = BuildRect(width, height, plan.CenterX, plan.CenterY, plan.Radius * 1.18, plan.Radius * 1.28);
        var cx = (rect.X0 + rect.X1) / 2;
        var cy = (rect.Y0 + rect.Y1) / 2;
        var rx = Math.Max(1.0, rect.X1 - rect.X0);
        var ry = Math.Max(1.0, rect.Y1 - rect.Y0);
        // Width of the dark strip in pixels, growing with strength and floored at 1. With a
        // 200-pixel box and amount 0.5 it is 200 × 0.18 = 36 pixels.
        var splitRadius = Math.Max(1.0, rx * (0.08 + amount * 0.20));

        for (var y = rect.Y0; y <= rect.Y1; y++)
        {
            for (var x = rect.X0; x <= rect.X1; x++)
            {
                var nx = (x - cx) / (rx / 2.0);
                var ny = (y - cy) / (ry / 2.0);
                if (Math.Abs(nx) > 1.0 || Math.Abs(ny) > 1.0) continue;

                var mask = FeatherMask(nx, ny);
                var isLeft = x < cx;
                double distance = Math.Abs(x - cx);
                var shift = amount * (1.0 - Math.Abs(ny) * 0.22) * mask;
                var sampleX = x + (isLeft ? 1.0 : -1.0) * shift * rx * 0.12;
                var sampled = SampleBilinear(src, width, height, sampleX, y);

                // The strip uses only horizontal distance and not the feather mask, so it spans
                // the box's full height. On the center column it is darkest: 68, 70 and 74 percent
                // for red, green and blue.
                if (distance < splitRadius)
                {
                    var split = 1.0 - (distance / splitRadius);
                    sampled.R = ClampByte(sampled.R * (1.0 - split * 0.68));
                    sampled.G = ClampByte(sampled.G * (1.0 - split * 0.70));
                    sampled.B = ClampByte(sampled.B * (1.0 - split * 0.74));
                }

                Write(dst, width, x, y, sampled);
            }
        }
    }

    /// <summary>
    /// StepLean works in the largest box. The warped sample zooms in about the box center by up to
    /// 12 percent and reads rows shifted toward larger y by up to 6 percent of the box height. The
    /// result is blended with the unwarped pixel by mask × amount, so the box edges match the
    /// original and only the middle gets the full warp.
    /// </summary>
    private static void ApplyStepLean(byte[] src, byte[] dst, int width, int height, VsMicroAnimationPlan plan, double amount)
    {
        var rect = BuildRect(width, height, plan.CenterX, plan.CenterY, plan.Radius * 1.4, plan.Radius * 1.82);
        var cx = (rect.X0 + rect.X1) / 2;
        var cy = (rect.Y0 + rect.Y1) / 2;
        var rx = Math.Max(1.0, rect.X1 - rect.X0);
        var ry = Math.Max(1.0, rect.Y1 - rect.Y0);
        // Example: amount 0.5 gives scale 1.06 and a shift of 0.03 × the box height. A pixel 53
        // columns right of center then samples 50 columns right of it.
        var scale = 1.0 + amount * 0.12;
        var shift = amount * ry * 0.06;

        for (var y = rect.Y0; y <= rect.Y1; y++)
        {
            for (var x = rect.X0; x <= rect.X1; x++)
            {
                var nx = (x - cx) / (rx / 2.0);
                var ny = (y - cy) / (ry / 2.0);
                if (Math.Abs(nx) > 1.0 || Math.Abs(ny) > 1.0) continue;

                var mask = FeatherMask(nx, ny);
                var sampleX = cx + (x - cx) / scale;
                var sampleY = cy + (y - cy) / scale + shift;
                var sampled = SampleBilinear(src, width, height, sampleX, sampleY);
                // x and y are whole numbers here, so nearest sampling returns the exact source
                // pixel.
                var original = SampleNearest(src, width, height, x, y);
                var blended = Lerp(original, sampled, mask * amount);
                Write(dst, width, x, y, blended);
            }
        }
    }

    /// <summary>
    /// Maps a normalized center (0 to 1 across the frame) and radii given as fractions of width and
    /// height to an inclusive pixel rectangle clipped to the frame. Half-extents are truncated to
    /// whole pixels and never fall below 4. Example: a 1000 × 500 frame with center (0.5, 0.4) and
    /// radii (0.05, 0.04) gives center (500, 200), half-extents (50, 20) and the box 450–550 by
    /// 180–220.
    /// </summary>
    private static (int X0, int Y0, int X1, int Y1) BuildRect(int width, int height, double centerX, double centerY, double radiusX, double radiusY)
    {
        var cx = (int)Math.Round(centerX * (width - 1));
        var cy = (int)Math.Round(centerY * (height - 1));
        var rx = (int)Math.Max(4, radiusX * width);
        var ry = (int)Math.Max(4, radiusY * height);
        return (Math.Max(0, cx - rx), Math.Max(0, cy - ry), Math.Min(width - 1, cx + rx), Math.Min(height - 1, cy + ry));
    }

    /// <summary>
    /// Smoothstep of the distance to the square's edge, using the larger of |nx| and |ny|. The mask
    /// is 1 at the center and 0 on the edge, with zero slope at both ends. Example: r = 0.5 gives
    /// 0.5, and r = 0.8 gives 0.104.
    /// </summary>
    private static double FeatherMask(double nx, double ny)
    {
        var r = Math.Max(Math.Abs(nx), Math.Abs(ny));
        var t = Math.Clamp(1.0 - r, 0.0, 1.0);
        return t * t * (3.0 - 2.0 * t);
    }

    /// <summary>
    /// Rounds and clamps the coordinates into the frame, so samples past an edge repeat the edge
    /// pixel. Each pixel is 4 bytes, read as R, G, B, A.
    /// </summary>
    private static Pixel SampleNearest(byte[] data, int width, int height, double x, double y)
    {
        var xi = (int)Math.Clamp(Math.Round(x), 0, width - 1);
        var yi = (int)Math.Clamp(Math.Round(y), 0, height - 1);
        var offset = ((yi * width) + xi) * 4;
        return new Pixel(data[offset], data[offset + 1], data[offset + 2], data[offset + 3]);
    }

    /// <summary>
    /// Clamping first keeps all four neighbors inside the frame. On the last column or row the
    /// second neighbor equals the first, so that weight has no effect. Channels mix independently,
    /// alpha included.
    /// </summary>
    private static Pixel SampleBilinear(byte[] data, int width, int height, double x, double y)
    {
        x = Math.Clamp(x, 0, width - 1);
        y = Math.Clamp(y, 0, height - 1);
        var x0 = (int)Math.Floor(x);
        var y0 = (int)Math.Floor(y);
        var x1 = Math.Min(width - 1, x0 + 1);
        var y1 = Math.Min(height - 1, y0 + 1);
        var tx = x - x0;
        var ty = y - y0;

        var p00 = SampleNearest(data, width, height, x0, y0);
        var p10 = SampleNearest(data, width, height, x1, y0);
        var p01 = SampleNearest(data, width, height, x0, y1);
        var p11 = SampleNearest(data, width, height, x1, y1);

        return new Pixel(
            ClampByte(BilinearMix(p00.R, p10.R, p01.R, p11.R, tx, ty)),
            ClampByte(BilinearMix(p00.G, p10.G, p01.G, p11.G, tx, ty)),
            ClampByte(BilinearMix(p00.B, p10.B, p01.B, p11.B, tx, ty)),
            ClampByte(BilinearMix(p00.A, p10.A, p01.A, p11.A, tx, ty)));
    }

    /// <summary>
    /// Interpolates along x on both rows, then between the rows along y. Example: c00 100, c10 200,
    /// c01 100, c11 200 at tx 0.25 gives 125 for any ty.
    /// </summary>
    private static double BilinearMix(byte c00, byte c10, byte c01, byte c11, double tx, double ty)
    {
        var top = c00 + ((c10 - c00) * tx);
        var bottom = c01 + ((c11 - c01) * tx);
        return top + ((bottom - top) * ty);
    }

    /// <summary>
    /// t is clamped to 0..1 so each channel stays between the two pixels' values.
    /// </summary>
    private static Pixel Lerp(Pixel a, Pixel b, double t)
    {
        t = Math.Clamp(t, 0.0, 1.0);
        return new Pixel(
            ClampByte(a.R + (b.R - a.R) * t),
            ClampByte(a.G + (b.G - a.G) * t),
            ClampByte(a.B + (b.B - a.B) * t),
            ClampByte(a.A + (b.A - a.A) * t));
    }

    /// <summary>
    /// Uses the same 4-byte layout as SampleNearest. Callers pass only coordinates from rectangles
    /// clipped by BuildRect.
    /// </summary>
    private static void Write(byte[] dst, int width, int x, int y, Pixel c)
    {
        var offset = ((y * width) + x) * 4;
        dst[offset] = c.R;
        dst[offset + 1] = c.G;
        dst[offset + 2] = c.B;
        dst[offset + 3] = c.A;
    }

    /// <summary>
    /// Truncates rather than rounds, so 254.9 becomes 254.
    /// </summary>
    private static byte ClampByte(double value)
    {
        if (value <= 0) return 0;
        if (value >= 255) return 255;
        return (byte)value;
    }

    /// <summary>
    /// Settable channels let each effect adjust a sampled pixel before writing it.
    /// </summary>
    private struct Pixel
    {
        public Pixel(byte r, byte g, byte b, byte a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public byte A { get; set; }
    }
}

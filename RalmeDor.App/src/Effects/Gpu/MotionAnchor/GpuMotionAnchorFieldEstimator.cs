namespace RalmeDor.App.Effects.Gpu.MotionAnchor;

/// <summary>
/// Reads a frame's motion field from its RGBA pixels on a coarse tile grid: tile luma against the
/// stream's previous frame gives the motion, luma gradients give the detail. The motion-weighted
/// centre becomes the energy-centre anchor and the detail-weighted centre, pulled toward the frame
/// centre, the subject anchor; the tracker then gives them stable ids and velocities.
/// </summary>
internal static class GpuMotionAnchorFieldEstimator
{
    private const int Columns = 12;

    public static GpuMotionAnchorFrameField Estimate(byte[] rgba, int width, int height, double timestampSeconds, string streamKey)
    {
        if (rgba == null || width < 2 || height < 2 || rgba.Length < width * height * 4)
            return GpuMotionAnchorFrameField.Empty;

        int cols = Math.Min(Columns, width);
        int rows = Math.Clamp((int)Math.Round(cols * height / (double)width), 2, Math.Min(32, height));
        var luma = new double[cols * rows];
        var detail = new double[cols * rows];
        int step = Math.Max(1, Math.Min(width, height) / 96);
        for (int ty = 0; ty < rows; ty++)
        {
            int y0 = ty * height / rows;
            int y1 = Math.Max(y0 + 1, (ty + 1) * height / rows);
            for (int tx = 0; tx < cols; tx++)
            {
                int x0 = tx * width / cols;
                int x1 = Math.Max(x0 + 1, (tx + 1) * width / cols);
                double sum = 0, grad = 0;
                int count = 0;
                for (int y = y0; y < y1; y += step)
                {
                    for (int x = x0; x < x1; x += step)
                    {
                        double l = Luma(rgba, (y * width + x) * 4);
                        sum += l;
                        if (x + step < width) grad += Math.Abs(Luma(rgba, (y * width + x + step) * 4) - l);
                        if (y + step < height) grad += Math.Abs(Luma(rgba, ((y + step) * width + x) * 4) - l);
                        count++;
                    }
                }

                int tile = ty * cols + tx;
                luma[tile] = count > 0 ? sum / count : 0;
                detail[tile] = count > 0 ? grad / (2.0 * count) : 0;
            }
        }

        bool hasPrevious = GpuMotionAnchorTemporalCache.TryGetPrevious(streamKey, cols, rows, out var previousLuma, out _);
        var motion = new double[luma.Length];
        if (hasPrevious)
        {
            for (int i = 0; i < luma.Length; i++)
                motion[i] = Math.Abs(luma[i] - previousLuma[i]);
        }

        double motionEnergy = Math.Clamp(Average(motion) * 4.0, 0, 1);
        double detailEnergy = Math.Clamp(Average(detail) * 3.0, 0, 1);
        var anchors = new List<GpuMotionAnchor>(2);

        var (sx, sy, sr, sPeak) = WeightedCentre(detail, cols, rows);
        // The subject leans toward the frame centre, where framing usually puts it, by how flat
        // the detail is.
        double subjectConfidence = Math.Clamp(sPeak * 2.0, 0, 1);
        anchors.Add(new GpuMotionAnchor(
            GpuMotionAnchorKind.Subject,
            0.5 + (sx - 0.5) * subjectConfidence,
            0.5 + (sy - 0.5) * subjectConfidence,
            Math.Clamp(sr, 0.08, 0.45),
            subjectConfidence * Math.Max(0.25, detailEnergy)));

        if (hasPrevious && motionEnergy > 0.002)
        {
            var (mx, my, mr, mPeak) = WeightedCentre(motion, cols, rows);
            anchors.Add(new GpuMotionAnchor(
                GpuMotionAnchorKind.EnergyCenter,
                mx,
                my,
                Math.Clamp(mr, 0.06, 0.45),
                Math.Clamp(mPeak * 2.0, 0, 1) * Math.Clamp(motionEnergy * 4.0, 0, 1)));
        }

        double fieldConfidence = Math.Clamp(0.35 * detailEnergy + 0.65 * (hasPrevious ? Math.Min(1, motionEnergy * 4.0) : 0) + 0.15, 0, 1);
        var raw = new GpuMotionAnchorFrameField(streamKey, timestampSeconds, anchors, motionEnergy, detailEnergy, fieldConfidence, hasPrevious, cols, rows);
        var field = GpuMotionAnchorTracker.Stabilize(raw);
        GpuMotionAnchorTemporalCache.Store(streamKey, cols, rows, luma, field);
        return field;
    }

    private static double Luma(byte[] rgba, int offset)
        => (0.2126 * rgba[offset] + 0.7152 * rgba[offset + 1] + 0.0722 * rgba[offset + 2]) / 255.0;

    private static double Average(double[] values)
    {
        double sum = 0;
        foreach (var v in values) sum += v;
        return values.Length == 0 ? 0 : sum / values.Length;
    }

    /// <summary>
    /// Centre and spread of a tile weight map in normalized frame coordinates, with how much the
    /// strongest tile stands out of the total (0 for a flat map, 1 for a single tile).
    /// </summary>
    private static (double X, double Y, double Radius, double Peak) WeightedCentre(double[] weights, int cols, int rows)
    {
        double total = 0, max = 0, cx = 0, cy = 0;
        for (int i = 0; i < weights.Length; i++)
        {
            double w = weights[i];
            total += w;
            max = Math.Max(max, w);
            cx += w * ((i % cols) + 0.5) / cols;
            cy += w * ((i / cols) + 0.5) / rows;
        }

        if (total <= 1e-9)
            return (0.5, 0.5, 0.22, 0);

        cx /= total;
        cy /= total;
        double spread = 0;
        for (int i = 0; i < weights.Length; i++)
        {
            double dx = ((i % cols) + 0.5) / cols - cx;
            double dy = ((i / cols) + 0.5) / rows - cy;
            spread += weights[i] * Math.Sqrt(dx * dx + dy * dy);
        }

        double mean = total / weights.Length;
        double peak = max <= 0 ? 0 : Math.Clamp((max - mean) / max, 0, 1);
        return (cx, cy, spread / total, peak);
    }
}

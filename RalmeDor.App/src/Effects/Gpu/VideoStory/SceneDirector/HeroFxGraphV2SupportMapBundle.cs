using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Per-pixel support maps of one analysed frame, at the analysis size (not the frame size). Every
/// map holds Width * Height values in 0..1, row by row. The summary values are the maps averaged
/// inside the analysis scope.
/// </summary>
internal sealed class HeroFxGraphV2SupportMapBundle
{
    public HeroFxGraphV2SupportMapBundle(
        string eventId,
        string targetHash,
        int targetRevision,
        double mediaTimeSeconds,
        int width,
        int height,
        bool hasRealPixelMaps,
        HeroFxGraphV2TargetScope scope,
        float[] structure,
        float[] energyPath,
        float[] depthRelief,
        float[] materialReaction,
        float[] atmosphereEmitter,
        float[] shadowAnchor,
        float[] highlightSeam,
        float temporalStability,
        float mapConfidence,
        float maskVisibleRisk)
    {
        EventId = eventId ?? string.Empty;
        TargetHash = targetHash ?? string.Empty;
        TargetRevision = targetRevision;
        MediaTimeSeconds = mediaTimeSeconds;
        Width = Math.Max(0, width);
        Height = Math.Max(0, height);
        HasRealPixelMaps = hasRealPixelMaps;
        Scope = scope;
        // Fit pads short or null maps with zeros and cuts long ones, so every map has exactly
        // Width * Height entries and callers can index all maps with the same pixel index.
        int size = Width * Height;
        Structure = Fit(structure, size);
        EnergyPath = Fit(energyPath, size);
        DepthRelief = Fit(depthRelief, size);
        MaterialReaction = Fit(materialReaction, size);
        AtmosphereEmitter = Fit(atmosphereEmitter, size);
        ShadowAnchor = Fit(shadowAnchor, size);
        HighlightSeam = Fit(highlightSeam, size);
        TemporalStability = Clamp01(temporalStability);
        MapConfidence = Clamp01(mapConfidence);
        MaskVisibleRisk = Clamp01(maskVisibleRisk);
    }

    public string EventId { get; }
    public string TargetHash { get; }
    public int TargetRevision { get; }
    public double MediaTimeSeconds { get; }
    public int Width { get; }
    public int Height { get; }
    public bool HasRealPixelMaps { get; }
    public HeroFxGraphV2TargetScope Scope { get; }
    public float[] Structure { get; }
    public float[] EnergyPath { get; }
    public float[] DepthRelief { get; }
    public float[] MaterialReaction { get; }
    public float[] AtmosphereEmitter { get; }
    public float[] ShadowAnchor { get; }
    public float[] HighlightSeam { get; }
    public float TemporalStability { get; }
    public float MapConfidence { get; }
    public float MaskVisibleRisk { get; }

    /// <summary>
    /// Averages each map inside the analysis scope; a scope that covers no pixel falls back to the
    /// whole map.
    /// </summary>
    public HeroFxGraphV2SupportMapSummary ToSummary()
    {
        var inside = ScopeMask();
        return new HeroFxGraphV2SupportMapSummary(
            Average(Structure, inside),
            Average(EnergyPath, inside),
            Average(DepthRelief, inside),
            Average(MaterialReaction, inside),
            Average(AtmosphereEmitter, inside),
            Average(ShadowAnchor, inside),
            Average(HighlightSeam, inside),
            TemporalStability,
            MapConfidence,
            MaskVisibleRisk);
    }

    /// <summary>
    /// True for pixels inside the scope: the target rectangle for rectangle scopes, otherwise the
    /// circle of the scope radius (at least 0.08) around the centre.
    /// </summary>
    public bool[] ScopeMask()
    {
        var mask = new bool[Width * Height];
        if (Width == 0 || Height == 0) return mask;
        // Kind 1.5 and above selects the rectangle, but a rectangle of near-zero width or height
        // falls back to the circle test.
        bool rect = Scope.Kind >= 1.5f && Scope.Width > 0.001f && Scope.Height > 0.001f;
        // A zero or negative radius still covers a circle of radius 0.08 in normalised units, so
        // point scopes keep some pixels.
        float radius = Math.Max(0.08f, Scope.Radius);
        int count = 0;
        for (int y = 0; y < Height; y++)
        {
            // Pixels are tested at their centres: on a 4-row map v is 0.125, 0.375, 0.625 and
            // 0.875, so a scope edge falling between centres excludes that row.
            float v = (y + 0.5f) / Height;
            for (int x = 0; x < Width; x++)
            {
                float u = (x + 0.5f) / Width;
                bool inside = rect
                    ? Math.Abs(u - Scope.CenterX) <= Scope.Width * 0.5f && Math.Abs(v - Scope.CenterY) <= Scope.Height * 0.5f
                    : (u - Scope.CenterX) * (u - Scope.CenterX) + (v - Scope.CenterY) * (v - Scope.CenterY) <= radius * radius;
                mask[y * Width + x] = inside;
                if (inside) count++;
            }
        }

        // When no pixel centre lands in the scope, the whole map counts. Averages and peak
        // searches then never run on an empty set, except on a 0x0 map, which returns an empty
        // mask above.
        if (count == 0) Array.Fill(mask, true);
        return mask;
    }

    private static float Average(float[] map, bool[] inside)
    {
        double sum = 0;
        int count = 0;
        // Bounded by both lengths, so a mask and map of different sizes only compare their common
        // prefix.
        for (int i = 0; i < map.Length && i < inside.Length; i++)
        {
            if (!inside[i]) continue;
            sum += map[i];
            count++;
        }

        // An empty selection averages to 0 rather than dividing by zero.
        return count == 0 ? 0f : Clamp01((float)(sum / count));
    }

    private static float[] Fit(float[]? map, int size)
    {
        var result = new float[size];
        if (map != null) Array.Copy(map, result, Math.Min(size, map.Length));
        return result;
    }

    /// <summary>
    /// NaN and both infinities become 0, not the nearest bound: +Infinity yields 0, not 1.
    /// </summary>
    private static float Clamp01(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Clamp(value, 0f, 1f);
}

/// <summary>
/// Builds support maps from an RGBA frame. The frame is sampled down so its longer side is at most
/// maxAnalysisSize, then luma, local gradients and saturation give each map.
/// </summary>
internal static class HeroFxGraphV2SupportMapGenerator
{
    public static HeroFxGraphV2SupportMapBundle BuildFromRgba(byte[] rgba, int width, int height, HeroFxGraphV2TargetScope scope, string eventId, string targetHash, int targetRevision, double mediaTimeSeconds, int maxAnalysisSize)
    {
        // The buffer must hold 4 bytes per pixel. Otherwise the result is a 0x0 bundle without
        // real pixel maps, with zero stability and confidence and full mask risk.
        bool valid = rgba != null && width > 0 && height > 0 && rgba.Length >= width * height * 4;
        if (!valid)
        {
            return new HeroFxGraphV2SupportMapBundle(eventId, targetHash, targetRevision, mediaTimeSeconds, 0, 0, false, scope,
                Array.Empty<float>(), Array.Empty<float>(), Array.Empty<float>(), Array.Empty<float>(), Array.Empty<float>(), Array.Empty<float>(), Array.Empty<float>(),
                0f, 0f, 1f);
        }

        // The analysis size never drops below 16 on the longer side.
        int maxSize = Math.Max(16, maxAnalysisSize);
        // Scale is capped at 1, so frames are only shrunk. A 1920x1080 frame at size 256 gives
        // scale 0.1333, so the maps are 256x144.
        float scale = Math.Min(1f, maxSize / (float)Math.Max(width, height));
        int mw = Math.Max(1, (int)Math.Round(width * scale));
        int mh = Math.Max(1, (int)Math.Round(height * scale));
        int size = mw * mh;
        var luma = new float[size];
        var saturation = new float[size];
        for (int y = 0; y < mh; y++)
        {
            // Nearest sample at the cell centre. Min keeps float rounding on the last row inside
            // the frame.
            int sy = Math.Min(height - 1, (int)((y + 0.5f) * height / mh));
            for (int x = 0; x < mw; x++)
            {
                int sx = Math.Min(width - 1, (int)((x + 0.5f) * width / mw));
                int o = (sy * width + sx) * 4;
                // Alpha (byte 3) is ignored. The null-forgiving operator relies on the validity
                // check above.
                float r = rgba![o] / 255f, g = rgba[o + 1] / 255f, b = rgba[o + 2] / 255f;
                float max = Math.Max(r, Math.Max(g, b));
                float min = Math.Min(r, Math.Min(g, b));
                // Rec. 709 luma weights applied directly to the 0..1 channel values.
                luma[y * mw + x] = 0.2126f * r + 0.7152f * g + 0.0722f * b;
                // HSV-style saturation. Near-black pixels get 0 to avoid dividing by zero.
                saturation[y * mw + x] = max <= 0.0001f ? 0f : (max - min) / max;
            }
        }

        var gradient = new float[size];
        var localMean = new float[size];
        for (int y = 0; y < mh; y++)
        {
            for (int x = 0; x < mw; x++)
            {
                // Central differences, with At repeating the border values outside the map. Scaled
                // by 2 below, a luma difference of 0.5 or more already saturates the gradient at
                // 1.
                float gx = At(luma, mw, mh, x + 1, y) - At(luma, mw, mh, x - 1, y);
                float gy = At(luma, mw, mh, x, y + 1) - At(luma, mw, mh, x, y - 1);
                gradient[y * mw + x] = Clamp01((float)Math.Sqrt(gx * gx + gy * gy) * 2f);
                float sum = 0f;
                // 5x5 box mean with repeated borders, used to measure local relief.
                for (int dy = -2; dy <= 2; dy++)
                    for (int dx = -2; dx <= 2; dx++)
                        sum += At(luma, mw, mh, x + dx, y + dy);
                localMean[y * mw + x] = sum / 25f;
            }
        }

        var structure = new float[size];
        var energy = new float[size];
        var depth = new float[size];
        var material = new float[size];
        var atmosphere = new float[size];
        var shadow = new float[size];
        var seam = new float[size];
        for (int i = 0; i < size; i++)
        {
            float l = luma[i];
            float grad = gradient[i];
            structure[i] = grad;
            // Bright lines: edges that are also bright.
            energy[i] = Clamp01(grad * SmoothStep(0.45f, 0.85f, l) * 1.6f);
            // Relief: how far a pixel stands out from its neighbourhood.
            depth[i] = Clamp01(Math.Abs(l - localMean[i]) * 4f);
            // Specular material: bright, weakly saturated highlights.
            material[i] = Clamp01(SmoothStep(0.70f, 0.95f, l) * (1f - saturation[i] * 0.7f));
            // Atmosphere: flat mid-tone areas where haze and dust read well.
            atmosphere[i] = Clamp01((1f - grad * 3f) * (1f - Math.Abs(l - 0.45f) * 2f));
            // Luma of 0.08 or less gives full shadow, and 0.32 or more gives none.
            shadow[i] = Clamp01(1f - SmoothStep(0.08f, 0.32f, l));
            seam[i] = Clamp01(grad * SmoothStep(0.55f, 0.90f, l) * 2f);
        }

        // This first bundle is built only to get the scope mask at analysis size. The returned
        // bundle repeats the maps with the derived confidence and risk.
        var bundle = new HeroFxGraphV2SupportMapBundle(eventId, targetHash, targetRevision, mediaTimeSeconds, mw, mh, true, scope,
            structure, energy, depth, material, atmosphere, shadow, seam, 1f, 0f, 0f);
        var inside = bundle.ScopeMask();
        int insideCount = inside.Count(x => x);
        int informative = 0;
        // A scope pixel counts as informative when its gradient is at least 0.08.
        for (int i = 0; i < size; i++) if (inside[i] && gradient[i] >= 0.08f) informative++;
        float detailShare = insideCount == 0 ? 0f : informative / (float)insideCount;
        // A single frame is treated as stable. Confidence grows with the share of the scope that
        // holds structure; a flat scope makes any effect read as a pasted mask.
        float confidence = Clamp01(0.30f + detailShare * 1.40f);
        // With a detail share of 0, confidence is 0.30 and risk 0.72. At 0.5, confidence reaches 1
        // (0.30 + 0.70), and risk clamps to 0 from a share of 0.45.
        float maskRisk = Clamp01(0.72f - detailShare * 1.60f);
        return new HeroFxGraphV2SupportMapBundle(eventId, targetHash, targetRevision, mediaTimeSeconds, mw, mh, true, scope,
            structure, energy, depth, material, atmosphere, shadow, seam, 1f, confidence, maskRisk);
    }

    private static float At(float[] map, int w, int h, int x, int y)
        => map[Math.Clamp(y, 0, h - 1) * w + Math.Clamp(x, 0, w - 1)];

    private static float SmoothStep(float edge0, float edge1, float value)
    {
        float t = Clamp01((value - edge0) / (edge1 - edge0));
        return t * t * (3f - 2f * t);
    }

    private static float Clamp01(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Clamp(value, 0f, 1f);
}

/// <summary>
/// Bounded cache of support map bundles keyed by event, target hash, revision, time slot and
/// detail pass. When full, the oldest entry is dropped.
/// </summary>
internal sealed class HeroFxGraphV2SupportMapCache
{
    private readonly int _capacity;
    /// <summary>
    /// Keys compare case-insensitively, so ids that differ only in case share an entry.
    /// </summary>
    private readonly Dictionary<string, HeroFxGraphV2SupportMapBundle> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<string> _order = new();
    private readonly object _gate = new();

    public HeroFxGraphV2SupportMapCache(int capacity)
    {
        _capacity = Math.Max(1, capacity);
    }

    public bool TryGet(string eventId, string targetHash, int targetRevision, int slot, bool detailPass, out HeroFxGraphV2SupportMapBundle bundle)
    {
        lock (_gate)
        {
            // On a miss, bundle is null despite the non-nullable type.
            return _entries.TryGetValue(Key(eventId, targetHash, targetRevision, slot, detailPass), out bundle!);
        }
    }

    public void Store(HeroFxGraphV2SupportMapBundle bundle, bool detailPass, int slot = 0)
    {
        if (bundle == null) return;
        string key = Key(bundle.EventId, bundle.TargetHash, bundle.TargetRevision, slot, detailPass);
        lock (_gate)
        {
            // Storing an existing key moves it to the newest position. TryGet never reorders, so
            // eviction drops the oldest stored entry, not the least recently read one.
            if (_entries.ContainsKey(key))
            {
                _order.Remove(key);
            }
            else if (_entries.Count >= _capacity && _order.First != null)
            {
                _entries.Remove(_order.First.Value);
                _order.RemoveFirst();
            }

            _entries[key] = bundle;
            _order.AddLast(key);
        }
    }

    /// <summary>
    /// Numbers use the invariant culture so keys do not change with the current locale. Null ids
    /// map to empty parts.
    /// </summary>
    private static string Key(string eventId, string targetHash, int targetRevision, int slot, bool detailPass)
        => string.Join("|", eventId ?? string.Empty, targetHash ?? string.Empty, targetRevision.ToString(CultureInfo.InvariantCulture), slot.ToString(CultureInfo.InvariantCulture), detailPass ? "detail" : "base");
}

/// <summary>
/// Writes each support map as an 8-bit PGM image plus a small summary file.
/// </summary>
internal static class HeroFxGraphV2SupportMapDebugExporter
{
    public static void Export(string folder, HeroFxGraphV2SupportMapBundle bundle)
    {
        // A null bundle or a blank folder writes nothing.
        if (bundle == null || string.IsNullOrWhiteSpace(folder)) return;
        Directory.CreateDirectory(folder);
        WritePgm(Path.Combine(folder, "structure.pgm"), bundle, bundle.Structure);
        WritePgm(Path.Combine(folder, "energy_path.pgm"), bundle, bundle.EnergyPath);
        WritePgm(Path.Combine(folder, "depth_relief.pgm"), bundle, bundle.DepthRelief);
        WritePgm(Path.Combine(folder, "material_reaction.pgm"), bundle, bundle.MaterialReaction);
        WritePgm(Path.Combine(folder, "atmosphere_emitter.pgm"), bundle, bundle.AtmosphereEmitter);
        WritePgm(Path.Combine(folder, "shadow_anchor.pgm"), bundle, bundle.ShadowAnchor);
        WritePgm(Path.Combine(folder, "highlight_seam.pgm"), bundle, bundle.HighlightSeam);
        var summary = bundle.ToSummary();
        // Invariant formatting keeps a '.' decimal separator so the JSON stays parseable in any
        // locale.
        var ci = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.AppendLine("{");
        sb.Append("  \"width\": ").Append(bundle.Width.ToString(ci)).AppendLine(",");
        sb.Append("  \"height\": ").Append(bundle.Height.ToString(ci)).AppendLine(",");
        sb.Append("  \"realPixelMaps\": ").Append(bundle.HasRealPixelMaps ? "true" : "false").AppendLine(",");
        sb.Append("  \"fusionConfidence\": ").Append(summary.FusionConfidence.ToString("0.0000", ci)).AppendLine(",");
        sb.Append("  \"mapConfidence\": ").Append(summary.MapConfidence.ToString("0.0000", ci)).AppendLine(",");
        sb.Append("  \"maskVisibleRisk\": ").Append(summary.MaskVisibleRisk.ToString("0.0000", ci)).AppendLine();
        sb.AppendLine("}");
        File.WriteAllText(Path.Combine(folder, "support_maps.json"), sb.ToString(), Encoding.UTF8);
    }

    private static void WritePgm(string path, HeroFxGraphV2SupportMapBundle bundle, float[] map)
    {
        // Binary greyscale PGM with maxval 255. A 0x0 bundle writes the header only.
        var header = Encoding.ASCII.GetBytes($"P5\n{bundle.Width} {bundle.Height}\n255\n");
        var data = new byte[bundle.Width * bundle.Height];
        // Values map linearly to bytes: 0.5 gives 127.5, which rounds to even, giving 128.
        // Out-of-range values are clamped.
        for (int i = 0; i < data.Length && i < map.Length; i++) data[i] = (byte)Math.Clamp((int)Math.Round(map[i] * 255f), 0, 255);
        using var stream = File.Create(path);
        stream.Write(header, 0, header.Length);
        stream.Write(data, 0, data.Length);
    }
}

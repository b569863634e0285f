using System;
using System.Globalization;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Phases of one energy crawl along a route, each a fraction of the effect moment. The hash is
/// taken from the clamped values at four decimals, so it does not depend on the machine's locale.
/// </summary>
internal sealed class HeroFxGraphV2CrawlTimeline
{
    /// <summary>
    /// Each phase is only clamped on its own; the constructor does not reorder them, so the caller
    /// keeps them in order.
    /// </summary>
    public HeroFxGraphV2CrawlTimeline(float ignitePhase, float acquisitionPhase, float expansionPhase, float peakPhase, float releasePhase, float durationBias)
    {
        IgnitePhase = Clamp01(ignitePhase);
        AcquisitionPhase = Clamp01(acquisitionPhase);
        ExpansionPhase = Clamp01(expansionPhase);
        PeakPhase = Clamp01(peakPhase);
        ReleasePhase = Clamp01(releasePhase);
        DurationBias = Clamp01(durationBias);
        var culture = CultureInfo.InvariantCulture;
        // The "crawl" prefix keeps this hash apart from other parts that join the same numbers.
        Hash = HeroFxGraphV2SupportBundleSnapshot.StableHash(string.Join("|",
            "crawl",
            IgnitePhase.ToString("0.0000", culture),
            AcquisitionPhase.ToString("0.0000", culture),
            ExpansionPhase.ToString("0.0000", culture),
            PeakPhase.ToString("0.0000", culture),
            ReleasePhase.ToString("0.0000", culture),
            DurationBias.ToString("0.0000", culture)));
    }

    public float IgnitePhase { get; }
    public float AcquisitionPhase { get; }
    public float ExpansionPhase { get; }
    public float PeakPhase { get; }
    public float ReleasePhase { get; }
    public float DurationBias { get; }
    public double Hash { get; }

    /// <summary>
    /// A confident route ignites early and peaks later, giving the crawl time to travel; more
    /// segments stretch the expansion. The phases keep their order for any input in 0..1.
    /// </summary>
    public static HeroFxGraphV2CrawlTimeline FromConfidence(float confidence, int segmentCount)
    {
        // For any confidence and segment count the ranges never overlap: ignite tops out at 0.08,
        // acquisition runs 0.14..0.18, expansion 0.30..0.40, peak 0.52..0.66 and release
        // 0.80..0.86. Confidence 1 with four segments gives 0.04, 0.18, 0.40, 0.66, 0.86 and a
        // duration bias of 0.90.
        float c = Clamp01(confidence);
        // A negative segment count acts as 0, and more than four adds nothing beyond four.
        float segments = Math.Clamp(segmentCount, 0, 4) / 4f;
        float ignite = 0.04f + (1f - c) * 0.04f;
        float acquisition = 0.14f + segments * 0.04f;
        float expansion = 0.30f + segments * 0.10f;
        float peak = 0.52f + c * 0.10f + segments * 0.04f;
        float release = 0.80f + c * 0.06f;
        // The raw bias is at most 0.30 + 0.40 + 0.20 = 0.90, so the clamp here only guards against
        // a non-finite confidence.
        float durationBias = Clamp01(0.30f + c * 0.40f + segments * 0.20f);
        return new HeroFxGraphV2CrawlTimeline(ignite, acquisition, expansion, peak, release, durationBias);
    }

    /// <summary>
    /// NaN and either infinity become 0, so positive infinity lands at the start, not at 1.
    /// </summary>
    private static float Clamp01(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Clamp(value, 0f, 1f);
}

/// <summary>
/// One visible arc segment of an energy crawl, from Start to End between two phases of the moment.
/// </summary>
internal sealed class HeroFxGraphV2ActiveArc
{
    public HeroFxGraphV2ActiveArc(HeroFxGraphV2SupportPoint start, HeroFxGraphV2SupportPoint end, float startPhase, float endPhase, float width, float intensity, int branchLevel, float jitter)
    {
        Start = start;
        End = end;
        StartPhase = Clamp01(startPhase);
        // An arc always ends after it starts.
        EndPhase = Math.Max(StartPhase, Clamp01(endPhase));
        Width = Clamp01(width);
        Intensity = Clamp01(intensity);
        // A negative branch level is read as the main route, level 0.
        BranchLevel = Math.Max(0, branchLevel);
        Jitter = Clamp01(jitter);
        var culture = CultureInfo.InvariantCulture;
        // The endpoint fingerprints are part of the hash, so the same timing between different
        // points hashes differently.
        Hash = HeroFxGraphV2SupportBundleSnapshot.StableHash(string.Join(",",
            Start.Fingerprint(),
            End.Fingerprint(),
            StartPhase.ToString("0.0000", culture),
            EndPhase.ToString("0.0000", culture),
            Width.ToString("0.0000", culture),
            Intensity.ToString("0.0000", culture),
            BranchLevel.ToString(culture),
            Jitter.ToString("0.0000", culture)));
    }

    public HeroFxGraphV2SupportPoint Start { get; }
    public HeroFxGraphV2SupportPoint End { get; }
    public float StartPhase { get; }
    public float EndPhase { get; }
    public float Width { get; }
    public float Intensity { get; }
    public int BranchLevel { get; }
    public float Jitter { get; }
    public double Hash { get; }

    private static float Clamp01(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Clamp(value, 0f, 1f);
}

internal sealed class HeroFxGraphV2EnergyPathNode
{
    public HeroFxGraphV2EnergyPathNode(int id, HeroFxGraphV2SupportPoint point)
    {
        // A negative id collapses to 0 and can then collide with the real node 0.
        Id = Math.Max(0, id);
        Point = point;
        Hash = HeroFxGraphV2SupportBundleSnapshot.StableHash(Fingerprint());
    }

    public int Id { get; }
    public HeroFxGraphV2SupportPoint Point { get; }
    public double Hash { get; }

    public string Fingerprint() => Id.ToString(CultureInfo.InvariantCulture) + ":" + Point.Fingerprint();
}

/// <summary>
/// A link between two route nodes, scored by how well it follows the image structure.
/// </summary>
internal sealed class HeroFxGraphV2EnergyPathEdge
{
    public HeroFxGraphV2EnergyPathEdge(int fromNodeId, int toNodeId, float score, float distance, float directionAlignment, float seamBias)
    {
        // Negative node ids collapse to 0 as well, so such an edge links to node 0.
        FromNodeId = Math.Max(0, fromNodeId);
        ToNodeId = Math.Max(0, toNodeId);
        Score = Clamp01(score);
        Distance = Clamp01(distance);
        DirectionAlignment = Clamp01(directionAlignment);
        SeamBias = Clamp01(seamBias);
        Hash = HeroFxGraphV2SupportBundleSnapshot.StableHash(Fingerprint());
    }

    public int FromNodeId { get; }
    public int ToNodeId { get; }
    public float Score { get; }
    public float Distance { get; }
    public float DirectionAlignment { get; }
    public float SeamBias { get; }
    public double Hash { get; }

    public string Fingerprint()
    {
        var culture = CultureInfo.InvariantCulture;
        return string.Join(",",
            FromNodeId.ToString(culture),
            ToNodeId.ToString(culture),
            Score.ToString("0.0000", culture),
            Distance.ToString("0.0000", culture),
            DirectionAlignment.ToString("0.0000", culture),
            SeamBias.ToString("0.0000", culture));
    }

    private static float Clamp01(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Clamp(value, 0f, 1f);
}

/// <summary>
/// One depth layer of the relief graph. The default value has Hash 0, which readers treat as an
/// empty slot.
/// </summary>
internal readonly struct HeroFxGraphV2DepthLayer
{
    public HeroFxGraphV2DepthLayer(int id, HeroFxGraphV2DepthLayerKind kind, float centerU, float centerV, float depth, float separation, float confidence)
    {
        Id = Math.Max(0, id);
        Kind = kind;
        CenterU = Clamp01(centerU);
        CenterV = Clamp01(centerV);
        Depth = Clamp01(depth);
        Separation = Clamp01(separation);
        Confidence = Clamp01(confidence);
        var culture = CultureInfo.InvariantCulture;
        // The "depth-layer" prefix and the kind's numeric value both enter the hash, so reordering
        // HeroFxGraphV2DepthLayerKind changes layer hashes.
        Hash = HeroFxGraphV2SupportBundleSnapshot.StableHash(string.Join(",",
            "depth-layer",
            Id.ToString(culture),
            ((int)Kind).ToString(culture),
            CenterU.ToString("0.0000", culture),
            CenterV.ToString("0.0000", culture),
            Depth.ToString("0.0000", culture),
            Separation.ToString("0.0000", culture),
            Confidence.ToString("0.0000", culture)));
    }

    public int Id { get; }
    public HeroFxGraphV2DepthLayerKind Kind { get; }
    public float CenterU { get; }
    public float CenterV { get; }
    public float Depth { get; }
    public float Separation { get; }
    public float Confidence { get; }
    public double Hash { get; }

    private static float Clamp01(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Clamp(value, 0f, 1f);
}

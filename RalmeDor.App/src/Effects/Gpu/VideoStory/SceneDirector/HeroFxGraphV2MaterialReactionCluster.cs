/*
 * Holds the immutable value types that describe material glints for the scene director: reflective
 * clusters, per-cluster glint timelines, active glint strokes, and the reaction graph that bundles
 * them. Each of these types clamps its inputs in the constructor and then derives a hash from
 * invariant-culture text through HeroFxGraphV2SupportBundleSnapshot.StableHash, so a hash changes
 * exactly when the clamped, rounded values change. The graph hashes its clusters, glints, material
 * classes and timelines separately, then folds those hashes into one GraphHash. Alongside these
 * sit mutable plan containers for passes and resolved plans, clamped scope, map and visibility
 * structs, and a debug exporter that writes multi-pass validation rows to JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// One reflective region that can carry glints. The hash is built from the clamped values, so two
/// clusters that agree to four decimals fingerprint the same.
/// </summary>
internal sealed class HeroFxGraphV2MaterialReactionCluster
{
    /// <summary>
    /// All float inputs are stored clamped to [0,1], so every property read later is finite and in
    /// range; the hash is computed last because it reads the stored properties rather than the raw
    /// arguments.
    /// </summary>
    public HeroFxGraphV2MaterialReactionCluster(
        int id,
        HeroFxGraphV2SupportPoint center,
        HeroFxGraphV2MaterialClass materialClass,
        HeroFxGraphV2MaterialClusterQuality quality,
        float specularConfidence,
        float highlightSharpness,
        float brightnessStability,
        float localSmoothness,
        float overloadEligibility,
        float reactionRadius)
    {
        // Negative ids are folded to 0, so ids -3 and 0 give equal Id values and matching hash
        // text.
        Id = Math.Max(0, id);
        Center = center;
        MaterialClass = materialClass;
        Quality = quality;
        SpecularConfidence = Clamp01(specularConfidence);
        HighlightSharpness = Clamp01(highlightSharpness);
        BrightnessStability = Clamp01(brightnessStability);
        LocalSmoothness = Clamp01(localSmoothness);
        OverloadEligibility = Clamp01(overloadEligibility);
        ReactionRadius = Clamp01(reactionRadius);
        // Invariant culture keeps the decimal separator a dot on every locale, so the same cluster
        // yields the same hash text on any machine; "0.0000" rounds to four places, so 0.12341 and
        // 0.12344 hash alike.
        var culture = CultureInfo.InvariantCulture;
        Hash = HeroFxGraphV2SupportBundleSnapshot.StableHash(string.Join(",",
            Id.ToString(culture),
            Center.Fingerprint(),
            ((int)MaterialClass).ToString(culture),
            ((int)Quality).ToString(culture),
            SpecularConfidence.ToString("0.0000", culture),
            HighlightSharpness.ToString("0.0000", culture),
            BrightnessStability.ToString("0.0000", culture),
            LocalSmoothness.ToString("0.0000", culture),
            OverloadEligibility.ToString("0.0000", culture),
            ReactionRadius.ToString("0.0000", culture)));
    }

    public int Id { get; }
    public HeroFxGraphV2SupportPoint Center { get; }
    public HeroFxGraphV2MaterialClass MaterialClass { get; }
    public HeroFxGraphV2MaterialClusterQuality Quality { get; }
    public float SpecularConfidence { get; }
    public float HighlightSharpness { get; }
    public float BrightnessStability { get; }
    public float LocalSmoothness { get; }
    public float OverloadEligibility { get; }
    public float ReactionRadius { get; }
    public double Hash { get; }
    /// <summary>
    /// Weak and None clusters are not usable; only Usable and Strong pass this check.
    /// </summary>
    public bool IsUsable => Quality == HeroFxGraphV2MaterialClusterQuality.Usable || Quality == HeroFxGraphV2MaterialClusterQuality.Strong;
    public bool IsStrong => Quality == HeroFxGraphV2MaterialClusterQuality.Strong;

    /// <summary>
    /// NaN and either infinity map to 0 rather than to a bound, so a broken input reads as absent
    /// instead of maximal.
    /// </summary>
    private static float Clamp01(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
        return Math.Clamp(value, 0f, 1f);
    }
}

/// <summary>
/// Six normalized phase markers for one glint's life, each clamped to [0,1], plus a hash over their
/// four-decimal text joined with '|'.
/// </summary>
internal sealed class HeroFxGraphV2MaterialGlintTimeline
{
    public HeroFxGraphV2MaterialGlintTimeline(
        float chargePhase,
        float microGlintPhase,
        float overloadPeakPhase,
        float brownoutPhase,
        float decayPhase,
        float lifetimeBias)
    {
        ChargePhase = Clamp01(chargePhase);
        MicroGlintPhase = Clamp01(microGlintPhase);
        OverloadPeakPhase = Clamp01(overloadPeakPhase);
        BrownoutPhase = Clamp01(brownoutPhase);
        DecayPhase = Clamp01(decayPhase);
        LifetimeBias = Clamp01(lifetimeBias);
        Hash = HeroFxGraphV2SupportBundleSnapshot.StableHash(string.Join("|",
            ChargePhase.ToString("0.0000", CultureInfo.InvariantCulture),
            MicroGlintPhase.ToString("0.0000", CultureInfo.InvariantCulture),
            OverloadPeakPhase.ToString("0.0000", CultureInfo.InvariantCulture),
            BrownoutPhase.ToString("0.0000", CultureInfo.InvariantCulture),
            DecayPhase.ToString("0.0000", CultureInfo.InvariantCulture),
            LifetimeBias.ToString("0.0000", CultureInfo.InvariantCulture)));
    }

    public float ChargePhase { get; }
    public float MicroGlintPhase { get; }
    public float OverloadPeakPhase { get; }
    public float BrownoutPhase { get; }
    public float DecayPhase { get; }
    public float LifetimeBias { get; }
    public double Hash { get; }

    /// <summary>
    /// Derives the phases from a cluster's confidence, sharpness and stability; a null cluster
    /// reads all three as 0. With null: micro 0.24, overload peak 0.44, brownout 0.74, lifetime
    /// bias 0.34. With all three at 1: micro 0.18, peak 0.54, brownout 0.66, bias 0.94.
    /// </summary>
    public static HeroFxGraphV2MaterialGlintTimeline FromCluster(HeroFxGraphV2MaterialReactionCluster? cluster)
    {
        var confidence = cluster?.SpecularConfidence ?? 0f;
        var sharpness = cluster?.HighlightSharpness ?? 0f;
        var stability = cluster?.BrightnessStability ?? 0f;
        // Because cluster values are already in [0,1], the phases always stay ordered: charge
        // 0.05, micro in [0.18,0.24], peak in [0.44,0.54], brownout in [0.66,0.74], decay 0.92, so
        // no clamp in the constructor ever reorders them.
        var chargePhase = 0.05f;
        var microPhase = 0.18f + (1f - stability) * 0.06f;
        var overloadPeak = 0.44f + sharpness * 0.10f;
        var brownout = 0.66f + (1f - confidence) * 0.08f;
        var decay = 0.92f;
        // The weights sum to 0.94 at most, so this clamp only guards the arithmetic and does not
        // bind for clamped cluster inputs.
        var lifetimeBias = Clamp01(0.34f + confidence * 0.36f + stability * 0.24f);
        return new HeroFxGraphV2MaterialGlintTimeline(chargePhase, microPhase, overloadPeak, brownout, decay, lifetimeBias);
    }

    private static float Clamp01(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
        return Math.Clamp(value, 0f, 1f);
    }
}

/// <summary>
/// One glint stroke from Start to End tied to a cluster by ClusterId; scalar inputs are clamped to
/// [0,1] and negative cluster ids become 0.
/// </summary>
internal sealed class HeroFxGraphV2ActiveGlint
{
    public HeroFxGraphV2ActiveGlint(
        int clusterId,
        HeroFxGraphV2SupportPoint start,
        HeroFxGraphV2SupportPoint end,
        HeroFxGraphV2MaterialClass materialClass,
        float width,
        float intensity,
        float startPhase,
        float endPhase,
        float lifetime,
        float flickerSeed)
    {
        ClusterId = Math.Max(0, clusterId);
        Start = start;
        End = end;
        MaterialClass = materialClass;
        Width = Clamp01(width);
        Intensity = Clamp01(intensity);
        StartPhase = Clamp01(startPhase);
        EndPhase = Clamp01(endPhase);
        Lifetime = Clamp01(lifetime);
        FlickerSeed = Clamp01(flickerSeed);
        // Must stay after every assignment, since Fingerprint reads the stored properties; moved
        // earlier it would hash default zeros.
        Hash = StableHash(Fingerprint());
    }

    public int ClusterId { get; }
    public HeroFxGraphV2SupportPoint Start { get; }
    public HeroFxGraphV2SupportPoint End { get; }
    public HeroFxGraphV2MaterialClass MaterialClass { get; }
    public float Width { get; }
    public float Intensity { get; }
    public float StartPhase { get; }
    public float EndPhase { get; }
    public float Lifetime { get; }
    public float FlickerSeed { get; }
    public double Hash { get; }

    /// <summary>
    /// Writes the endpoints' U and V directly at four decimals, then the remaining fields,
    /// comma-separated in invariant culture; this text is the hash input, so reordering fields
    /// changes every glint hash.
    /// </summary>
    public string Fingerprint()
    {
        var culture = CultureInfo.InvariantCulture;
        return string.Join(",",
            ClusterId.ToString(culture),
            Start.U.ToString("0.0000", culture),
            Start.V.ToString("0.0000", culture),
            End.U.ToString("0.0000", culture),
            End.V.ToString("0.0000", culture),
            ((int)MaterialClass).ToString(culture),
            Width.ToString("0.0000", culture),
            Intensity.ToString("0.0000", culture),
            StartPhase.ToString("0.0000", culture),
            EndPhase.ToString("0.0000", culture),
            Lifetime.ToString("0.0000", culture),
            FlickerSeed.ToString("0.0000", culture));
    }

    private static float Clamp01(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
        return Math.Clamp(value, 0f, 1f);
    }

    private static double StableHash(string text) => HeroFxGraphV2SupportBundleSnapshot.StableHash(text);
}

/// <summary>
/// Aggregates clusters and active glints into one reaction result with an overall quality, failure
/// reason, primary class and confidence, and precomputes the hashes that identify it.
/// </summary>
internal sealed class HeroFxGraphV2MaterialReactionGraph
{
    public HeroFxGraphV2MaterialReactionGraph(
        IReadOnlyList<HeroFxGraphV2MaterialReactionCluster> clusters,
        IReadOnlyList<HeroFxGraphV2ActiveGlint> activeGlints,
        HeroFxGraphV2MaterialClusterQuality quality,
        HeroFxGraphV2MaterialFailureReason failureReason,
        HeroFxGraphV2MaterialClass primaryClass,
        float confidence)
    {
        // Null lists become empty and the ToArray copies detach the stored lists from the
        // caller's, so later edits to the passed lists cannot change the hashes computed below.
        Clusters = (clusters ?? Array.Empty<HeroFxGraphV2MaterialReactionCluster>()).ToArray();
        ActiveGlints = (activeGlints ?? Array.Empty<HeroFxGraphV2ActiveGlint>()).ToArray();
        Quality = quality;
        FailureReason = failureReason;
        PrimaryClass = primaryClass;
        Confidence = Clamp01(confidence);
        // Each sub-hash joins per-item hashes in list order, so the same clusters in a different
        // order produce a different ClusterHash; an empty list still hashes the prefix alone.
        ClusterHash = StableHash("material-clusters|" + string.Join("|", Clusters.Select(c => c.Hash.ToString("0", CultureInfo.InvariantCulture))));
        ActiveGlintHash = StableHash("active-glints|" + string.Join("|", ActiveGlints.Select(g => g.Hash.ToString("0", CultureInfo.InvariantCulture))));
        MaterialClassHash = StableHash("material-classes|" + string.Join("|", Clusters.Select(c => ((int)c.MaterialClass).ToString(CultureInfo.InvariantCulture))));
        // Timelines are rebuilt here from each cluster through FromCluster, so TimelineHash
        // follows cluster confidence, sharpness and stability with no timeline passed in.
        TimelineHash = StableHash("material-timeline|" + string.Join("|", Clusters.Select(c => HeroFxGraphV2MaterialGlintTimeline.FromCluster(c).Hash.ToString("0", CultureInfo.InvariantCulture))));
        // The leading tag plus enum integers, four-decimal confidence and the four sub-hashes
        // rounded to integer text make GraphHash change whenever any part does.
        GraphHash = StableHash(string.Join("|",
            "material-reaction-v2",
            ((int)Quality).ToString(CultureInfo.InvariantCulture),
            ((int)FailureReason).ToString(CultureInfo.InvariantCulture),
            ((int)PrimaryClass).ToString(CultureInfo.InvariantCulture),
            Confidence.ToString("0.0000", CultureInfo.InvariantCulture),
            ClusterHash.ToString("0", CultureInfo.InvariantCulture),
            ActiveGlintHash.ToString("0", CultureInfo.InvariantCulture),
            MaterialClassHash.ToString("0", CultureInfo.InvariantCulture),
            TimelineHash.ToString("0", CultureInfo.InvariantCulture)));
    }

    public IReadOnlyList<HeroFxGraphV2MaterialReactionCluster> Clusters { get; }
    public IReadOnlyList<HeroFxGraphV2ActiveGlint> ActiveGlints { get; }
    public HeroFxGraphV2MaterialClusterQuality Quality { get; }
    public HeroFxGraphV2MaterialFailureReason FailureReason { get; }
    public HeroFxGraphV2MaterialClass PrimaryClass { get; }
    public float Confidence { get; }
    public double GraphHash { get; }
    public double ClusterHash { get; }
    public double ActiveGlintHash { get; }
    public double MaterialClassHash { get; }
    public double TimelineHash { get; }
    public bool HasUsableMaterialReaction => ActiveGlints.Count > 0 && (Quality == HeroFxGraphV2MaterialClusterQuality.Weak || Quality == HeroFxGraphV2MaterialClusterQuality.Strong);
    /// <summary>
    /// True for every quality other than Strong, including None and Weak.
    /// </summary>
    public bool SafeGlintOnly => Quality != HeroFxGraphV2MaterialClusterQuality.Strong;

    /// <summary>
    /// A graph with no clusters or glints, quality None, class Unknown and confidence 0; only the
    /// failure reason varies, so empty graphs with the same reason share one GraphHash.
    /// </summary>
    public static HeroFxGraphV2MaterialReactionGraph Empty(HeroFxGraphV2MaterialFailureReason reason)
    {
        return new HeroFxGraphV2MaterialReactionGraph(
            Array.Empty<HeroFxGraphV2MaterialReactionCluster>(),
            Array.Empty<HeroFxGraphV2ActiveGlint>(),
            HeroFxGraphV2MaterialClusterQuality.None,
            reason,
            HeroFxGraphV2MaterialClass.Unknown,
            0f);
    }

    private static float Clamp01(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
        return Math.Clamp(value, 0f, 1f);
    }

    private static double StableHash(string text) => HeroFxGraphV2SupportBundleSnapshot.StableHash(text);
}

/// <summary>
/// Target region in normalized coordinates; Kind is kept as a float in [0,2], the radius is capped
/// at 0.86, and the other fields lie in [0,1].
/// </summary>
internal readonly struct HeroFxGraphV2TargetScope
{
    public HeroFxGraphV2TargetScope(float kind, float centerX, float centerY, float radius, float width, float height)
    {
        Kind = Clamp(kind, 0f, 2f);
        CenterX = Clamp01(centerX);
        CenterY = Clamp01(centerY);
        // A NaN or infinite radius becomes 0, the minimum, as the local Clamp returns min for
        // non-finite input.
        Radius = Clamp(radius, 0f, 0.86f);
        Width = Clamp01(width);
        Height = Clamp01(height);
    }

    public float Kind { get; }
    public float CenterX { get; }
    public float CenterY { get; }
    public float Radius { get; }
    public float Width { get; }
    public float Height { get; }
    /// <summary>
    /// Takes the larger of circle area and box area, capped at 1. Radius 0.3 gives about 0.283 and
    /// a 0.5 by 0.4 box gives 0.2, so the estimate is 0.283; radius 0.86 gives about 2.32, which
    /// clamps to 1.
    /// </summary>
    public float AreaEstimate => Clamp01(Math.Max(Radius * Radius * 3.14159f, Width * Height));

    private static float Clamp01(float value) => Clamp(value, 0f, 1f);

    private static float Clamp(float value, float min, float max)
    {
        // Non-finite input returns the lower bound, which for every caller in this struct is 0.
        if (float.IsNaN(value) || float.IsInfinity(value)) return min;
        return Math.Clamp(value, min, max);
    }
}

/// <summary>
/// Per-map strengths from support maps, each clamped to [0,1] with non-finite inputs read as 0.
/// </summary>
internal readonly struct HeroFxGraphV2SupportMapSummary
{
    public HeroFxGraphV2SupportMapSummary(
        float structure,
        float energyPath,
        float depthRelief,
        float materialReaction,
        float atmosphereEmitter,
        float shadowAnchor,
        float highlightSeam,
        float temporalStability,
        float mapConfidence,
        float maskVisibleRisk)
    {
        Structure = Clamp01(structure);
        EnergyPath = Clamp01(energyPath);
        DepthRelief = Clamp01(depthRelief);
        MaterialReaction = Clamp01(materialReaction);
        AtmosphereEmitter = Clamp01(atmosphereEmitter);
        ShadowAnchor = Clamp01(shadowAnchor);
        HighlightSeam = Clamp01(highlightSeam);
        TemporalStability = Clamp01(temporalStability);
        MapConfidence = Clamp01(mapConfidence);
        MaskVisibleRisk = Clamp01(maskVisibleRisk);
    }

    public float Structure { get; }
    public float EnergyPath { get; }
    public float DepthRelief { get; }
    public float MaterialReaction { get; }
    public float AtmosphereEmitter { get; }
    public float ShadowAnchor { get; }
    public float HighlightSeam { get; }
    public float TemporalStability { get; }
    public float MapConfidence { get; }
    public float MaskVisibleRisk { get; }
    /// <summary>
    /// The weights sum to 1.0, so with clamped inputs the result already lies in [0,1]; all fields
    /// at 0.5 give 0.5. AtmosphereEmitter, ShadowAnchor, MapConfidence and MaskVisibleRisk do not
    /// enter this sum.
    /// </summary>
    public float FusionConfidence => Clamp01(Structure * 0.30f + EnergyPath * 0.20f + MaterialReaction * 0.20f + DepthRelief * 0.12f + HighlightSeam * 0.10f + TemporalStability * 0.08f);
    /// <summary>
    /// Mask risk subtracts up to 0.10. Fusion 0.5, map confidence 1 and risk 1 give 0.36 + 0.28 -
    /// 0.10 = 0.54; all zeros give 0.
    /// </summary>
    public float CompactShaderSupport => Clamp01(FusionConfidence * 0.72f + MapConfidence * 0.28f - MaskVisibleRisk * 0.10f);

    private static float Clamp01(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
        return Math.Clamp(value, 0f, 1f);
    }
}

/// <summary>
/// Visibility thresholds, each clamped into its own range; a non-finite value takes that range's
/// minimum, so NaN floor becomes 0.04.
/// </summary>
internal readonly struct HeroFxGraphV2VisibilityContract
{
    public HeroFxGraphV2VisibilityContract(
        float floor,
        float targetAverageDelta,
        float targetMaxDelta,
        float maxMaskRisk,
        bool failOnMissingUserProof)
    {
        Floor = Clamp(floor, 0.04f, 0.62f);
        TargetAverageDelta = Clamp(targetAverageDelta, 0.006f, 0.12f);
        TargetMaxDelta = Clamp(targetMaxDelta, 0.04f, 0.65f);
        MaxMaskRisk = Clamp(maxMaskRisk, 0.08f, 0.92f);
        FailOnMissingUserProof = failOnMissingUserProof;
    }

    public float Floor { get; }
    public float TargetAverageDelta { get; }
    public float TargetMaxDelta { get; }
    public float MaxMaskRisk { get; }
    public bool FailOnMissingUserProof { get; }

    private static float Clamp(float value, float min, float max)
    {
        // Returning min on NaN or infinity keeps each threshold at its lowest allowed value
        // instead of propagating NaN into comparisons.
        if (float.IsNaN(value) || float.IsInfinity(value)) return min;
        return Math.Clamp(value, min, max);
    }
}

/// <summary>
/// Mutable description of one render pass; defaults span the whole timeline (0 to 1) with unit
/// intensity and boost, a 0.20 visibility floor, and evidence assumed satisfied until a caller
/// clears it.
/// </summary>
internal sealed class HeroFxGraphV2PassPlan
{
    public HeroFxGraphV2PassRole Role { get; set; }
    public double StartNormalized { get; set; }
    public double EndNormalized { get; set; } = 1.0;
    public double FeatureWeight { get; set; }
    public double FlowWeight { get; set; }
    public double DepthWeight { get; set; }
    public double MaterialWeight { get; set; }
    public double AtmosphereWeight { get; set; }
    public double IntensityWeight { get; set; } = 1.0;
    public double VisibilityBoost { get; set; } = 1.0;
    public double VisibilityFloor { get; set; } = 0.20;
    public bool IsSafeFallback { get; set; }
    public string Note { get; set; } = string.Empty;
    public string PlannerName { get; set; } = string.Empty;
    /// <summary>
    /// These lists are get-only and start empty, so callers fill them with Add rather than
    /// replacing them.
    /// </summary>
    public List<HeroFxGraphV2PassEvidenceKind> RequiredEvidence { get; } = new();
    public List<HeroFxGraphV2PassOutputKind> ProducedOutputs { get; } = new();
    public List<HeroFxGraphV2PassRole> DependsOn { get; } = new();
    public bool RequiredEvidenceSatisfied { get; set; } = true;
    public string EvidenceFailureReason { get; set; } = string.Empty;
    public double EvidenceHash { get; set; }
    public double OutputContractHash { get; set; }
    public double DependencyHash { get; set; }
}

/// <summary>
/// Mutable result of plan resolution; a fresh instance carries effect id "VS|PassThrough", no
/// passes, default scope, map and visibility structs, and evidence marked complete.
/// </summary>
internal sealed class HeroFxGraphV2ResolvedPlan
{
    public string EffectId { get; set; } = "VS|PassThrough";
    public HeroFxGraphV2EffectFamily Family { get; set; }
    public List<HeroFxGraphV2PassPlan> Passes { get; } = new();
    public HeroFxGraphV2TargetScope TargetScope { get; set; }
    public HeroFxGraphV2SupportMapSummary Maps { get; set; }
    public HeroFxGraphV2VisibilityContract Visibility { get; set; }
    public bool UserOwned { get; set; }
    public bool RecipeCanOverwrite { get; set; }
    public bool CacheEligible { get; set; }
    public bool RequiresRuntimeProbe { get; set; }
    public bool EvidenceDriven { get; set; }
    public string DiagnosticSummary { get; set; } = string.Empty;
    public string PlannerName { get; set; } = string.Empty;
    public double GraphResolverInputHash { get; set; }
    public double CoreEvidenceHash { get; set; }
    public double PassPlanHash { get; set; }
    public double PassDependencyHash { get; set; }
    public double PassOutputContractHash { get; set; }
    public bool PassEvidenceComplete { get; set; } = true;
    public string PassEvidenceFailureReason { get; set; } = string.Empty;
}

/// <summary>
/// Writes multi-pass validation details and per-layer parameter rows to an indented JSON file under
/// the forensic root, only when forensic debug reports are enabled.
/// </summary>
internal static class HeroFxGraphV2MultiPassDebugExporter
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Exports when validation failed, or when it passed but some layer requests export on failure
    /// and flags itself not trusted or gate-failed. Any exception during path building,
    /// serialization or writing is caught and logged at Debug, so callers never see it.
    /// </summary>
    public static void TryExportRuntimePlan(
        string? owner,
        string? source,
        System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, double>>? layerParams,
        HeroFxGraphV2MultiPassValidation validation)
    {
        if (!HeroFxGraphV2DiagnosticsPathResolver.ForensicDebugReportsEnabled)
        {
            return;
        }

        // A failed validation skips this check and always exports; a passed one needs ShouldExport
        // to find a qualifying layer.
        if (validation.Passed && !ShouldExport(layerParams))
        {
            return;
        }

        try
        {
            var dir = System.IO.Path.Combine(HeroFxGraphV2DiagnosticsPathResolver.ResolveForensicRoot(null, owner), "MultiPass");
            System.IO.Directory.CreateDirectory(dir);
            var safeOwner = Sanitize(owner ?? "unknown-owner");
            // Millisecond UTC stamps keep file names distinct between exports in separate seconds,
            // and the sanitized owner and source, with "none" for a null source, are appended.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff");
            var path = System.IO.Path.Combine(dir, $"multipass_{stamp}_{safeOwner}_{Sanitize(source)}.json");
            // Null dictionaries are dropped; each missing or non-finite key takes its default, so
            // a row without a pass index shows -1 and unknown satisfaction flags show 1.
            var rows = (layerParams ?? Array.Empty<System.Collections.Generic.Dictionary<string, double>>())
                .Where(x => x != null)
                .Select(x => new
                {
                    PassIndex = Read(x!, "sdHeroFxMultiPassPassIndex", -1),
                    Role = Read(x!, "sdHeroFxMultiPassRole", 0),
                    OutputKind = Read(x!, "sdHeroFxMultiPassOutputKind", 0),
                    PassOutputHash = Read(x!, "sdHeroFxMultiPassPassOutputHash", 0),
                    PassDependencyHash = Read(x!, "sdHeroFxMultiPassPassDependencyHash", 0),
                    EvidenceSatisfied = Read(x!, "sdHeroFxMultiPassEvidenceSatisfied", 1),
                    DependencySatisfied = Read(x!, "sdHeroFxMultiPassDependencySatisfied", 1),
                    FinalComposerPass = Read(x!, "sdHeroFxMultiPassFinalComposerPass", 0),
                    SequenceHash = Read(x!, "sdHeroFxMultiPassSequenceHash", 0),
                    SurfaceChainRequired = Read(x!, "sdHeroFxMultiPassSurfaceChainRequired", 0),
                    FallbackNotTrusted = Read(x!, "sdHeroFxMultiPassFallbackNotTrusted", 0)
                })
                .ToArray();
            var payload = new
            {
                UtcTime = DateTime.UtcNow,
                Owner = owner ?? string.Empty,
                Source = source ?? string.Empty,
                Passed = validation.Passed,
                Reason = validation.Reason,
                SequenceHash = validation.SequenceHash,
                OutputHash = validation.OutputHash,
                DependencyHash = validation.DependencyHash,
                Rows = rows
            };
            System.IO.File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(payload, JsonOptions));
            Serilog.Log.Information("[HEROFX_MULTIPASS_DEBUG_EXPORTED] Owner={Owner} Source={Source} Path={Path} Passed={Passed} Reason={Reason}",
                owner, source, path, validation.Passed, validation.Reason);
        }
        catch (Exception ex)
        {
            // Failures are logged with owner and source only, since the path may not have been
            // built yet.
            Serilog.Log.Debug(ex, "[HEROFX_MULTIPASS_DEBUG_EXPORT_FAIL] Owner={Owner} Source={Source}", owner, source);
        }
    }

    /// <summary>
    /// Flags are doubles read as true at 0.5 or above; a missing or non-finite key counts as 0, so
    /// a layer needs the export flag plus one of the two failure flags present.
    /// </summary>
    private static bool ShouldExport(System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, double>>? layerParams)
    {
        return (layerParams ?? Array.Empty<System.Collections.Generic.Dictionary<string, double>>())
            .Any(x => x != null &&
                      Read(x!, "sdHeroFxMultiPassDebugExportOnFail", 0) >= 0.5 &&
                      (Read(x!, "sdHeroFxMultiPassNotTrusted", 0) >= 0.5 ||
                       Read(x!, "sdHeroFxMultiPassGateFail", 0) >= 0.5));
    }

    /// <summary>
    /// Returns the fallback for a null dictionary, an absent key, NaN or either infinity, so
    /// callers only see finite stored values or their own defaults.
    /// </summary>
    private static double Read(System.Collections.Generic.Dictionary<string, double> values, string key, double fallback)
    {
        return values != null && values.TryGetValue(key, out var value) && double.IsFinite(value) ? value : fallback;
    }

    /// <summary>
    /// Replaces every invalid file-name character with '_'; a null value becomes "none" on the
    /// first replacement pass.
    /// </summary>
    private static string Sanitize(string? value)
    {
        foreach (var invalid in System.IO.Path.GetInvalidFileNameChars())
        {
            value = (value ?? "none").Replace(invalid, '_');
        }

        // Whitespace-only results also become "none", and surrounding whitespace is trimmed only
        // after replacement.
        return string.IsNullOrWhiteSpace(value) ? "none" : value!.Trim();
    }
}

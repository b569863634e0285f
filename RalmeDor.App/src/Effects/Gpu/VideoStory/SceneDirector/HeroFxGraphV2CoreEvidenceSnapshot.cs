using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// The scene evidence the pass planner may rely on, read from the support-core keys that the
/// support evidence writer leaves in the values map, plus the plan's target scope and maps.
/// Evidence that was never written counts as missing, so a plan without analysed support maps takes
/// each family's safe fallback.
/// </summary>
internal sealed class HeroFxGraphV2CoreEvidenceSnapshot
{
    /// <summary>
    /// Three signs each count as a target scope: a positive area estimate, a Kind below 0.5, or a
    /// finite centerX in the values.
    /// </summary>
    public HeroFxGraphV2CoreEvidenceSnapshot(Dictionary<string, double>? values, HeroFxGraphV2ResolvedPlan plan)
    {
        // A null plan leaves the scope and maps at their default values, so the evidence is then
        // judged from the values map alone.
        var scope = plan?.TargetScope ?? default;
        var maps = plan?.Maps ?? default;
        HasTargetScope = scope.AreaEstimate > 0f || scope.Kind < 0.5f || Has(values, "centerX");
        EnergyRouteCount = Count(values, "sdHeroFxEnergyRouteCount");
        ActiveArcCount = Count(values, "sdHeroFxActiveArcCount");
        MaterialClusterCount = Count(values, "sdHeroFxMaterialClusterCount");
        ActiveGlintCount = Count(values, "sdHeroFxActiveGlintCount");
        ContactEmitterCount = Count(values, "sdHeroFxContactEmitterCount");
        GazeWaypointCount = Count(values, "sdHeroFxGazeWaypointCount");
        StructureCandidateCount = Count(values, "sdHeroFxStructureCandidateCount");
        HasEnergyRoute = EnergyRouteCount > 0;
        HasActiveArc = ActiveArcCount > 0 || Flag(values, "sdHeroFxCrawlTimelineReady");
        HasMaterialCluster = MaterialClusterCount > 0 || Flag(values, "sdHeroFxUnstableLightHasMaterialClusters");
        HasActiveGlint = ActiveGlintCount > 0;
        // Depth counts when the written flag is set or either depth map reaches 0.12, so a plan
        // with strong maps still has depth without analysed support.
        HasDepthGraph = Flag(values, "sdHeroFxDepthHasUsableDepth") || maps.DepthRelief >= 0.12f || maps.ShadowAnchor >= 0.12f;
        HasRevealStructure = StructureCandidateCount > 0 || HasEnergyRoute || Flag(values, "sdHeroFxRevealPulseHasRevealStructure");
        // A single waypoint is not a path; it takes two or more, or the written flag.
        HasGazePath = GazeWaypointCount >= 2 || Flag(values, "sdHeroFxAttentionSweepHasGazePath");
        HasContactEmitters = ContactEmitterCount > 0 || Flag(values, "sdHeroFxDustBurstHasContactEmitters");
        HasWeakEnergyPath = HasEnergyRoute || HasActiveArc;
        // Without the written flag, material is usable only when clusters and glints are both
        // present.
        HasUsableMaterial = Flag(values, "sdHeroFxMaterialGraphUsable") || (HasMaterialCluster && HasActiveGlint);

        var culture = CultureInfo.InvariantCulture;
        // Numbers are formatted with the invariant culture at four decimals, so the hash does not
        // depend on the machine's locale. Values that differ only past the fourth decimal hash
        // alike. Only the counts, the scope and two derived flags enter the hash, so the other
        // flags can change without changing it.
        CoreEvidenceHash = StableHash(string.Join("|",
            "core-evidence-v2",
            ((int)(plan?.Family ?? HeroFxGraphV2EffectFamily.Unknown)).ToString(culture),
            scope.CenterX.ToString("0.0000", culture),
            scope.CenterY.ToString("0.0000", culture),
            scope.AreaEstimate.ToString("0.0000", culture),
            EnergyRouteCount.ToString(culture),
            ActiveArcCount.ToString(culture),
            MaterialClusterCount.ToString(culture),
            ActiveGlintCount.ToString(culture),
            ContactEmitterCount.ToString(culture),
            GazeWaypointCount.ToString(culture),
            StructureCandidateCount.ToString(culture),
            HasDepthGraph ? "1" : "0",
            HasUsableMaterial ? "1" : "0"));
    }

    public bool HasTargetScope { get; }
    public int EnergyRouteCount { get; }
    public int ActiveArcCount { get; }
    public int MaterialClusterCount { get; }
    public int ActiveGlintCount { get; }
    public int ContactEmitterCount { get; }
    public int GazeWaypointCount { get; }
    public int StructureCandidateCount { get; }
    public bool HasEnergyRoute { get; }
    public bool HasActiveArc { get; }
    public bool HasMaterialCluster { get; }
    public bool HasActiveGlint { get; }
    public bool HasDepthGraph { get; }
    public bool HasRevealStructure { get; }
    public bool HasGazePath { get; }
    public bool HasContactEmitters { get; }
    public bool HasWeakEnergyPath { get; }
    public bool HasUsableMaterial { get; }
    public double CoreEvidenceHash { get; }

    /// <summary>
    /// Any kind not listed here reads as missing.
    /// </summary>
    public bool Has(HeroFxGraphV2PassEvidenceKind kind) => kind switch
    {
        HeroFxGraphV2PassEvidenceKind.TargetScope => HasTargetScope,
        HeroFxGraphV2PassEvidenceKind.EnergyRoute => HasEnergyRoute,
        HeroFxGraphV2PassEvidenceKind.ActiveArc => HasActiveArc,
        HeroFxGraphV2PassEvidenceKind.MaterialCluster => HasMaterialCluster,
        HeroFxGraphV2PassEvidenceKind.ActiveGlint => HasActiveGlint,
        HeroFxGraphV2PassEvidenceKind.DepthGraph => HasDepthGraph,
        HeroFxGraphV2PassEvidenceKind.RevealStructure => HasRevealStructure,
        HeroFxGraphV2PassEvidenceKind.GazePath => HasGazePath,
        HeroFxGraphV2PassEvidenceKind.ContactEmitter => HasContactEmitters,
        _ => false
    };

    /// <summary>
    /// Names the required evidence that is missing, joined with commas in the order required; an
    /// empty string means everything required is there.
    /// </summary>
    public string MissingReason(IEnumerable<HeroFxGraphV2PassEvidenceKind>? required)
    {
        // A null list gives an empty string. With EnergyRoute and GazePath both missing the result
        // is "MissingEnergyRoute,MissingGazePath". A duplicate in the list is named twice.
        return string.Join(",", (required ?? Array.Empty<HeroFxGraphV2PassEvidenceKind>())
            .Where(kind => !Has(kind))
            .Select(kind => "Missing" + kind));
    }

    public static double StableHash(string text) => HeroFxGraphV2SupportBundleSnapshot.StableHash(text);

    /// <summary>
    /// NaN and infinity count as never written.
    /// </summary>
    private static bool Has(Dictionary<string, double>? values, string key)
        => values != null && values.TryGetValue(key, out var value) && double.IsFinite(value);

    /// <summary>
    /// A flag is set at 0.5 or above; a missing or non-finite value is unset.
    /// </summary>
    private static bool Flag(Dictionary<string, double>? values, string key)
        => values != null && values.TryGetValue(key, out var value) && double.IsFinite(value) && value >= 0.5;

    /// <summary>
    /// Counts round to even and never go below zero: 2.5 gives 2, 3.5 gives 4, -1 gives 0, and a
    /// missing or non-finite value gives 0.
    /// </summary>
    private static int Count(Dictionary<string, double>? values, string key)
        => values != null && values.TryGetValue(key, out var value) && double.IsFinite(value) ? (int)Math.Max(0, Math.Round(value)) : 0;
}

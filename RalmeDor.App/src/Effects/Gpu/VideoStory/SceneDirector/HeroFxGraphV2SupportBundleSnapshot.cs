/*
 * Builds a read-only snapshot of support-map analysis for one event and target, which later code
 * checks for job readiness, hashes and dumps for debugging. The constructor does all of the work.
 * It copies the incoming lists and fills in default energy, material, depth and temporal graphs
 * for any that are not supplied. It then derives one hash per part and combines them into
 * SnapshotHash. IsJobReady applies a per-family rule over the Has* flags. ToDebugJson writes a
 * flat JSON object by hand through Write, and StableHash and BuildPointHash compute every hash
 * this class produces itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

internal sealed class HeroFxGraphV2SupportBundleSnapshot
{
    /// <summary>
    /// Assignment order matters here, because later defaults read properties set earlier.
    /// EnergyRoutes must exist before the default EnergyPathGraph is built, MaterialClusters and
    /// Summary before the material graph, and DepthReliefGraph before the default
    /// TemporalContinuity, which reads its GraphHash. All of them must be set before the hashes are
    /// computed.
    /// </summary>
    public HeroFxGraphV2SupportBundleSnapshot(
        string eventId,
        string targetHash,
        int targetRevision,
        HeroFxGraphV2EffectFamily family,
        HeroFxGraphV2TargetScope analysisScope,
        HeroFxGraphV2SupportMapSummary summary,
        IReadOnlyList<HeroFxGraphV2SupportPoint> structureCandidates,
        IReadOnlyList<HeroFxGraphV2EnergyRoute> energyRoutes,
        IReadOnlyList<HeroFxGraphV2SupportPoint> materialClusters,
        IReadOnlyList<HeroFxGraphV2SupportPoint> contactEmitters,
        IReadOnlyList<HeroFxGraphV2SupportPoint> gazePath,
        HeroFxGraphV2EnergyPathGraph? energyPathGraph = null,
        HeroFxGraphV2MaterialReactionGraph? materialReactionGraph = null,
        HeroFxGraphV2DepthReliefGraph? depthReliefGraph = null,
        HeroFxGraphV2TemporalContinuitySnapshot? temporalContinuity = null)
    {
        // Null identity strings become empty, so the hash joins and the debug JSON below never see
        // null.
        EventId = eventId ?? string.Empty;
        TargetHash = targetHash ?? string.Empty;
        TargetRevision = targetRevision;
        Family = family;
        AnalysisScope = analysisScope;
        Summary = summary;
        // ToArray takes a copy, so if the caller later changes its list, the snapshot and the
        // hashes computed from it stay unchanged. A null list becomes an empty array, so every
        // Count and Any below is safe.
        StructureCandidates = structureCandidates?.ToArray() ?? Array.Empty<HeroFxGraphV2SupportPoint>();
        EnergyRoutes = energyRoutes?.ToArray() ?? Array.Empty<HeroFxGraphV2EnergyRoute>();
        MaterialClusters = materialClusters?.ToArray() ?? Array.Empty<HeroFxGraphV2SupportPoint>();
        ContactEmitters = contactEmitters?.ToArray() ?? Array.Empty<HeroFxGraphV2SupportPoint>();
        GazePath = gazePath?.ToArray() ?? Array.Empty<HeroFxGraphV2SupportPoint>();
        // Default energy graph: it has no nodes or edges, keeps the routes, and flattens all their
        // active arcs. Quality is Strong if any route is Strong, otherwise Acceptable if any route
        // is usable, otherwise Failed. For example, one usable Acceptable route plus one Failed
        // route gives Acceptable with reason None. Confidence is the highest route confidence; the
        // Count check is needed because Max throws on an empty sequence.
        EnergyPathGraph = energyPathGraph ?? new HeroFxGraphV2EnergyPathGraph(
            Array.Empty<HeroFxGraphV2EnergyPathNode>(),
            Array.Empty<HeroFxGraphV2EnergyPathEdge>(),
            EnergyRoutes,
            EnergyRoutes.SelectMany(r => r.ActiveArcs).ToArray(),
            EnergyRoutes.Any(r => r.Quality == HeroFxGraphV2EnergyRouteQuality.Strong)
                ? HeroFxGraphV2EnergyRouteQuality.Strong
                : EnergyRoutes.Any(r => r.IsUsable)
                    ? HeroFxGraphV2EnergyRouteQuality.Acceptable
                    : HeroFxGraphV2EnergyRouteQuality.Failed,
            EnergyRoutes.Any(r => r.IsUsable)
                ? HeroFxGraphV2EnergyPathFailureReason.None
                : HeroFxGraphV2EnergyPathFailureReason.FamilyPolicy,
            EnergyRoutes.Count == 0 ? 0f : EnergyRoutes.Max(r => r.Confidence));
        // Read from the graph, so a supplied graph's arcs take precedence over the arcs carried by
        // EnergyRoutes.
        ActiveArcs = EnergyPathGraph.ActiveArcs;
        // Default material graph: each cluster point becomes a reaction cluster indexed by its
        // position, with class Unknown. It is Usable at a score of 0.34 or more and Weak below
        // that, so 0.30 gives Weak. The graph is Usable if any point reaches 0.34; otherwise it is
        // Failed with MissingSourceMask. Confidence is the highest score, or 0 when there are no
        // clusters, because Max would throw on an empty sequence.
        MaterialReactionGraph = materialReactionGraph ?? new HeroFxGraphV2MaterialReactionGraph(
            MaterialClusters.Select((p, i) => new HeroFxGraphV2MaterialReactionCluster(
                i,
                p,
                HeroFxGraphV2MaterialClass.Unknown,
                p.Score >= 0.34f ? HeroFxGraphV2MaterialClusterQuality.Usable : HeroFxGraphV2MaterialClusterQuality.Weak,
                p.Score,
                p.Score,
                Summary.TemporalStability,
                Summary.MaterialReaction,
                p.Score,
                p.Radius)).ToArray(),
            Array.Empty<HeroFxGraphV2ActiveGlint>(),
            MaterialClusters.Any(p => p.Score >= 0.34f)
                ? HeroFxGraphV2MaterialClusterQuality.Usable
                : HeroFxGraphV2MaterialClusterQuality.Failed,
            MaterialClusters.Any(p => p.Score >= 0.34f)
                ? HeroFxGraphV2MaterialFailureReason.None
                : HeroFxGraphV2MaterialFailureReason.MissingSourceMask,
            HeroFxGraphV2MaterialClass.Unknown,
            MaterialClusters.Count == 0 ? 0f : MaterialClusters.Max(p => p.Score));
        // With no depth graph supplied, an empty one is used with MissingMaps and the General
        // policy. It must be assigned before TemporalContinuity, whose default embeds its
        // GraphHash.
        DepthReliefGraph = depthReliefGraph ?? HeroFxGraphV2DepthReliefGraph.Empty(
            HeroFxGraphV2DepthFailureReason.MissingMaps,
            HeroFxGraphV2EffectDepthPolicy.General);
        // Default temporal snapshot: it uses the event identity and the analysis scope's centre,
        // and is marked SingleFrameStable with StaticImage. The argument taken from
        // Summary.TemporalStability is floored at 0.72, so a stability of 0.5 gives 0.72 and 0.9
        // stays 0.9.
        TemporalContinuity = temporalContinuity ?? new HeroFxGraphV2TemporalContinuitySnapshot(
            EventId,
            TargetHash,
            TargetRevision,
            Family,
            false,
            0.0,
            AnalysisScope.CenterX,
            AnalysisScope.CenterY,
            0f,
            0f,
            0f,
            Math.Max(0.72f, Summary.TemporalStability),
            0f,
            0f,
            0f,
            0f,
            0f,
            HeroFxGraphV2TemporalQuality.SingleFrameStable,
            HeroFxGraphV2TemporalFailureReason.StaticImage,
            HeroFxGraphV2TemporalFallbackMode.None,
            0.0,
            0.0,
            DepthReliefGraph.GraphHash,
            0.0,
            0.0,
            0.0,
            1,
            0,
            0);
        // Each point list is hashed with its own prefix, so empty structure and contact lists
        // still hash differently ("structure|" versus "contact|").
        StructureMapHash = BuildPointHash("structure", StructureCandidates);
        // Each route hash is formatted with "0", which rounds it to a whole number, so route
        // hashes differing only in their fraction contribute the same text.
        EnergyRouteHash = StableHash("energy|" + string.Join("|", EnergyRoutes.Select(r => r.Hash.ToString("0", System.Globalization.CultureInfo.InvariantCulture))));
        EnergyPathGraphHash = EnergyPathGraph.GraphHash;
        ActiveArcHash = EnergyPathGraph.ActiveArcHash;
        MaterialClusterHash = BuildPointHash("material", MaterialClusters);
        ContactEmitterHash = BuildPointHash("contact", ContactEmitters);
        GazePathHash = BuildPointHash("gaze", GazePath);
        // Joins a fixed tag, the identity fields and every part hash in a fixed order. Reordering,
        // adding or removing an entry changes the hash of every snapshot. Family enters as its
        // integer value, so renumbering the enum changes hashes but renaming a member does not.
        SnapshotHash = StableHash(string.Join("|", new[]
        {
            "support-core-v2",
            EventId,
            TargetHash,
            TargetRevision.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ((int)Family).ToString(System.Globalization.CultureInfo.InvariantCulture),
            StructureMapHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            EnergyRouteHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            EnergyPathGraphHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            ActiveArcHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            MaterialClusterHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            MaterialReactionGraph.GraphHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            MaterialReactionGraph.ActiveGlintHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            MaterialReactionGraph.MaterialClassHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            DepthReliefGraph.GraphHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            DepthReliefGraph.LayerHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            DepthReliefGraph.ContactPlaneHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            DepthReliefGraph.OcclusionHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            DepthReliefGraph.ReliefNormalHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            DepthReliefGraph.TemporalDepthHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            TemporalContinuity.SnapshotHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            TemporalContinuity.TemporalRouteHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            TemporalContinuity.TemporalMaterialHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            TemporalContinuity.TemporalDepthHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            TemporalContinuity.TemporalEmitterHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            TemporalContinuity.TemporalGazeHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            ContactEmitterHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            GazePathHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
        }));
    }

    public string EventId { get; }
    public string TargetHash { get; }
    public int TargetRevision { get; }
    public HeroFxGraphV2EffectFamily Family { get; }
    public HeroFxGraphV2TargetScope AnalysisScope { get; }
    public HeroFxGraphV2SupportMapSummary Summary { get; }
    public IReadOnlyList<HeroFxGraphV2SupportPoint> StructureCandidates { get; }
    public IReadOnlyList<HeroFxGraphV2EnergyRoute> EnergyRoutes { get; }
    public IReadOnlyList<HeroFxGraphV2SupportPoint> MaterialClusters { get; }
    public IReadOnlyList<HeroFxGraphV2SupportPoint> ContactEmitters { get; }
    public IReadOnlyList<HeroFxGraphV2SupportPoint> GazePath { get; }
    public HeroFxGraphV2EnergyPathGraph EnergyPathGraph { get; }
    public IReadOnlyList<HeroFxGraphV2ActiveArc> ActiveArcs { get; }
    public HeroFxGraphV2MaterialReactionGraph MaterialReactionGraph { get; }
    public HeroFxGraphV2DepthReliefGraph DepthReliefGraph { get; }
    public HeroFxGraphV2TemporalContinuitySnapshot TemporalContinuity { get; }
    public double SnapshotHash { get; }
    public double StructureMapHash { get; }
    public double EnergyRouteHash { get; }
    public double EnergyPathGraphHash { get; }
    public double ActiveArcHash { get; }
    public double MaterialClusterHash { get; }
    public double ContactEmitterHash { get; }
    public double GazePathHash { get; }
    /// <summary>
    /// True when the graph reports a usable crawl, or failing that when any raw route is usable.
    /// </summary>
    public bool HasEnergyRoutes => EnergyPathGraph.HasUsableCrawl || EnergyRoutes.Any(r => r.IsUsable);
    /// <summary>
    /// The 0.12 floor here is lower than the 0.34 Usable threshold in the default material graph. A
    /// point scoring 0.2 therefore makes this true even though that graph would mark the cluster
    /// Weak.
    /// </summary>
    public bool HasMaterialClusters => MaterialReactionGraph.HasUsableMaterialReaction || MaterialClusters.Any(p => p.Score >= 0.12f);
    public bool HasContactEmitters => ContactEmitters.Any(p => p.Score >= 0.12f);
    /// <summary>
    /// A gaze path needs at least two waypoints to count.
    /// </summary>
    public bool HasGazePath => GazePath.Count >= 2;
    public bool HasStructureCandidates => StructureCandidates.Any(p => p.Score >= 0.10f);
    public bool HasDepthRelief => DepthReliefGraph.HasUsableDepth;
    public bool HasContactDepth => DepthReliefGraph.HasContactDepth;
    public bool HasOcclusionGuard => DepthReliefGraph.HasOcclusionGuard;
    public bool HasReliefNormals => DepthReliefGraph.HasReliefNormals;
    /// <summary>
    /// Readiness depends on the effect family. PowerSurge and UnstableLight look only at their
    /// graphs, not at the raw-list fallbacks in HasEnergyRoutes or HasMaterialClusters.
    /// AttentionSweep also accepts depth of Weak quality, and OminousPulse accepts summary scores
    /// of 0.12 or more in place of a depth graph. Any family not listed falls back to
    /// HasStructureCandidates.
    /// </summary>
    public bool IsJobReady
    {
        get
        {
            return Family switch
            {
                HeroFxGraphV2EffectFamily.PowerSurge => EnergyPathGraph.HasUsableCrawl,
                HeroFxGraphV2EffectFamily.UnstableLight => MaterialReactionGraph.HasUsableMaterialReaction,
                HeroFxGraphV2EffectFamily.RevealPulse => (HasStructureCandidates || HasEnergyRoutes) && HasDepthRelief,
                HeroFxGraphV2EffectFamily.AttentionSweep => HasGazePath && (HasDepthRelief || DepthReliefGraph.Quality == HeroFxGraphV2DepthQuality.Weak),
                HeroFxGraphV2EffectFamily.DustBurst => HasContactEmitters && HasContactDepth,
                HeroFxGraphV2EffectFamily.OminousPulse => HasDepthRelief || Summary.DepthRelief >= 0.12f || Summary.ShadowAnchor >= 0.12f,
                _ => HasStructureCandidates
            };
        }
    }

    /// <summary>
    /// Builds JSON by hand, one key per line. Strings and enum names are quoted; numbers and
    /// booleans are written raw, with hashes rounded to whole numbers and confidences given to four
    /// decimals. Only the final field passes last=true to drop the trailing comma, so a field added
    /// after gazeWaypointCount must take over that flag.
    /// </summary>
    public string ToDebugJson()
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("{");
        Write(sb, "eventId", EventId, true);
        Write(sb, "targetHash", TargetHash, true);
        Write(sb, "targetRevision", TargetRevision.ToString(ci), false);
        Write(sb, "family", Family.ToString(), true);
        Write(sb, "snapshotHash", SnapshotHash.ToString("0", ci), false);
        Write(sb, "structureMapHash", StructureMapHash.ToString("0", ci), false);
        Write(sb, "energyRouteHash", EnergyRouteHash.ToString("0", ci), false);
        Write(sb, "energyPathGraphHash", EnergyPathGraphHash.ToString("0", ci), false);
        Write(sb, "activeArcHash", ActiveArcHash.ToString("0", ci), false);
        Write(sb, "materialReactionGraphHash", MaterialReactionGraph.GraphHash.ToString("0", ci), false);
        Write(sb, "materialActiveGlintHash", MaterialReactionGraph.ActiveGlintHash.ToString("0", ci), false);
        Write(sb, "materialClassHash", MaterialReactionGraph.MaterialClassHash.ToString("0", ci), false);
        Write(sb, "materialReactionQuality", MaterialReactionGraph.Quality.ToString(), true);
        Write(sb, "materialReactionFailureReason", MaterialReactionGraph.FailureReason.ToString(), true);
        Write(sb, "materialReactionConfidence", MaterialReactionGraph.Confidence.ToString("0.0000", ci), false);
        Write(sb, "materialPrimaryClass", MaterialReactionGraph.PrimaryClass.ToString(), true);
        Write(sb, "activeGlintCount", MaterialReactionGraph.ActiveGlints.Count.ToString(ci), false);
        Write(sb, "depthReliefGraphHash", DepthReliefGraph.GraphHash.ToString("0", ci), false);
        Write(sb, "depthLayerHash", DepthReliefGraph.LayerHash.ToString("0", ci), false);
        Write(sb, "depthContactPlaneHash", DepthReliefGraph.ContactPlaneHash.ToString("0", ci), false);
        Write(sb, "depthOcclusionHash", DepthReliefGraph.OcclusionHash.ToString("0", ci), false);
        Write(sb, "depthReliefNormalHash", DepthReliefGraph.ReliefNormalHash.ToString("0", ci), false);
        Write(sb, "depthTemporalHash", DepthReliefGraph.TemporalDepthHash.ToString("0", ci), false);
        Write(sb, "depthQuality", DepthReliefGraph.Quality.ToString(), true);
        Write(sb, "depthFailureReason", DepthReliefGraph.FailureReason.ToString(), true);
        Write(sb, "depthPolicy", DepthReliefGraph.Policy.ToString(), true);
        Write(sb, "depthConfidence", DepthReliefGraph.Confidence.ToString("0.0000", ci), false);
        Write(sb, "depthLayerCount", DepthReliefGraph.Layers.Count.ToString(ci), false);
        Write(sb, "depthContactPlaneCount", DepthReliefGraph.ContactPlanes.Count.ToString(ci), false);
        Write(sb, "depthOcclusionEdgeCount", DepthReliefGraph.OcclusionEdges.Count.ToString(ci), false);
        Write(sb, "depthNormalHintCount", DepthReliefGraph.NormalHints.Count.ToString(ci), false);
        Write(sb, "energyPathQuality", EnergyPathGraph.Quality.ToString(), true);
        Write(sb, "energyPathFailureReason", EnergyPathGraph.FailureReason.ToString(), true);
        Write(sb, "energyPathConfidence", EnergyPathGraph.Confidence.ToString("0.0000", ci), false);
        Write(sb, "energyPathNodeCount", EnergyPathGraph.Nodes.Count.ToString(ci), false);
        Write(sb, "energyPathEdgeCount", EnergyPathGraph.Edges.Count.ToString(ci), false);
        Write(sb, "activeArcCount", ActiveArcs.Count.ToString(ci), false);
        Write(sb, "materialClusterHash", MaterialClusterHash.ToString("0", ci), false);
        Write(sb, "contactEmitterHash", ContactEmitterHash.ToString("0", ci), false);
        Write(sb, "gazePathHash", GazePathHash.ToString("0", ci), false);
        Write(sb, "jobReady", IsJobReady ? "true" : "false", false);
        Write(sb, "structureCandidateCount", StructureCandidates.Count.ToString(ci), false);
        // Counts only routes whose IsUsable is true, unlike the other counts, which include every
        // entry.
        Write(sb, "energyRouteCount", EnergyRoutes.Count(r => r.IsUsable).ToString(ci), false);
        Write(sb, "materialClusterCount", MaterialClusters.Count.ToString(ci), false);
        Write(sb, "contactEmitterCount", ContactEmitters.Count.ToString(ci), false);
        Write(sb, "gazeWaypointCount", GazePath.Count.ToString(ci), false, true);
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>
    /// Empty or whitespace text hashes to 0. Other text is trimmed and upper-cased first, so " ab "
    /// and "AB" hash the same. The hash is a base-31 polynomial seeded with 23 that wraps within
    /// int; for example, "A" gives 23 * 31 + 65 = 778.
    /// </summary>
    internal static double StableHash(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0.0;
        }

        var hash = 23;
        var value = text.Trim().ToUpperInvariant();
        foreach (var ch in value)
        {
            hash = unchecked((hash * 31) + ch);
        }

        // Math.Abs(int.MinValue) would throw OverflowException, so that single value is mapped to
        // int.MaxValue. The result is always a non-negative whole number returned as a double.
        return hash == int.MinValue ? int.MaxValue : Math.Abs(hash);
    }

    /// <summary>
    /// Joins the prefix with each point's Fingerprint in list order, so the same points in a
    /// different order give a different hash. A null sequence hashes as the bare prefix followed by
    /// "|".
    /// </summary>
    private static double BuildPointHash(string prefix, IEnumerable<HeroFxGraphV2SupportPoint> points)
    {
        return StableHash(prefix + "|" + string.Join("|", (points ?? Array.Empty<HeroFxGraphV2SupportPoint>()).Select(p => p.Fingerprint())));
    }

    /// <summary>
    /// Writes one indented "key": value line. The quoted flag chooses between a JSON string and a
    /// raw token, and last suppresses the trailing comma.
    /// </summary>
    private static void Write(System.Text.StringBuilder sb, string key, string value, bool quoted, bool last = false)
    {
        sb.Append("  \"").Append(key).Append("\": ");
        if (quoted)
        {
            // Backslashes are doubled before quotes are escaped; the reverse order would double
            // the backslashes added for the quotes. A null value becomes an empty string.
            sb.Append('"').Append((value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
        }
        else
        {
            // A null raw value is written as 0 so the line remains a valid JSON number.
            sb.Append(value ?? "0");
        }

        if (!last)
        {
            sb.Append(',');
        }

        sb.AppendLine();
    }
}

/*
 * Flattens a support-bundle snapshot into a caller-owned name-to-double dictionary of effect
 * parameters. Booleans become 1 or 0, enums become their numeric values, and lists become a fixed
 * number of indexed slots. Write is the only entry point: it writes scalar hashes, counts and
 * flags, then hands off to private helpers for depth relief, routes, arcs, crawl timing, material
 * reactions, point lists and per-family flags, and to a separate temporal continuity writer. Each
 * slot helper writes every slot up to its cap and zero-fills missing entries, so those slot keys
 * exist whatever the list lengths. Existing keys are overwritten in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Stateless static writer; all state it touches lives in the dictionary passed in by the caller.
/// </summary>
internal static class HeroFxGraphV2SupportEvidenceParamWriter
{
    /// <summary>
    /// The snapshot's nested members (EnergyPathGraph, MaterialReactionGraph, DepthReliefGraph,
    /// AnalysisScope, TemporalContinuity and the lists) are read directly here, so they must be
    /// non-null by the time Write runs.
    /// </summary>
    public static void Write(
        Dictionary<string, double> values,
        HeroFxGraphV2SupportBundleSnapshot snapshot,
        bool authoringSynchronized)
    {
        // A null dictionary or snapshot returns before any key is written, which leaves the
        // caller's dictionary untouched.
        if (values == null || snapshot == null)
        {
            return;
        }

        // These two markers are constants that do not depend on the snapshot.
        values["sdHeroFxSupportCoreV2"] = 1d;
        values["sdHeroFxSupportCoreVersion"] = 2d;
        values["sdHeroFxSupportSnapshotHash"] = snapshot.SnapshotHash;
        values["sdHeroFxStructureMapHash"] = snapshot.StructureMapHash;
        values["sdHeroFxEnergyRouteHash"] = snapshot.EnergyRouteHash;
        values["sdHeroFxEnergyPathGraphHash"] = snapshot.EnergyPathGraphHash;
        values["sdHeroFxEnergyPathNodeHash"] = snapshot.EnergyPathGraph.NodeHash;
        values["sdHeroFxEnergyPathEdgeHash"] = snapshot.EnergyPathGraph.EdgeHash;
        values["sdHeroFxActiveArcHash"] = snapshot.ActiveArcHash;
        // Casting an enum to double writes its underlying numeric value, so consumers compare
        // against the enum's numbers, not its names.
        values["sdHeroFxEnergyPathQuality"] = (double)snapshot.EnergyPathGraph.Quality;
        values["sdHeroFxEnergyPathFailureReason"] = (double)snapshot.EnergyPathGraph.FailureReason;
        values["sdHeroFxEnergyPathConfidence"] = snapshot.EnergyPathGraph.Confidence;
        // These counts cover the full lists and are not capped by the slot limits the helpers
        // below use.
        values["sdHeroFxEnergyPathNodeCount"] = snapshot.EnergyPathGraph.Nodes.Count;
        values["sdHeroFxEnergyPathEdgeCount"] = snapshot.EnergyPathGraph.Edges.Count;
        values["sdHeroFxActiveArcCount"] = snapshot.ActiveArcs.Count;
        values["sdHeroFxCrawlTimelineReady"] = snapshot.EnergyPathGraph.HasUsableCrawl ? 1d : 0d;
        // Set for the PowerSurge family whether or not a usable route exists; the route-less case
        // is flagged separately in WriteFamilyFlags.
        values["sdHeroFxRouteOnlyVisibleInfluence"] = snapshot.Family == HeroFxGraphV2EffectFamily.PowerSurge ? 1d : 0d;
        values["sdHeroFxMaterialClusterHash"] = snapshot.MaterialClusterHash;
        values["sdHeroFxMaterialReactionGraphHash"] = snapshot.MaterialReactionGraph.GraphHash;
        values["sdHeroFxMaterialActiveGlintHash"] = snapshot.MaterialReactionGraph.ActiveGlintHash;
        values["sdHeroFxMaterialClassHash"] = snapshot.MaterialReactionGraph.MaterialClassHash;
        values["sdHeroFxMaterialTimelineHash"] = snapshot.MaterialReactionGraph.TimelineHash;
        values["sdHeroFxMaterialReactionQuality"] = (double)snapshot.MaterialReactionGraph.Quality;
        values["sdHeroFxMaterialReactionFailureReason"] = (double)snapshot.MaterialReactionGraph.FailureReason;
        values["sdHeroFxMaterialReactionConfidence"] = snapshot.MaterialReactionGraph.Confidence;
        values["sdHeroFxMaterialPrimaryClass"] = (double)snapshot.MaterialReactionGraph.PrimaryClass;
        values["sdHeroFxMaterialSafeGlintOnly"] = snapshot.MaterialReactionGraph.SafeGlintOnly ? 1d : 0d;
        // Only UnstableLight without a usable material reaction gives 1. UnstableLight with a
        // usable reaction, or any other family, gives 0.
        values["sdHeroFxMaterialNoReactionTinyGlintOnly"] =
            snapshot.Family == HeroFxGraphV2EffectFamily.UnstableLight && !snapshot.MaterialReactionGraph.HasUsableMaterialReaction
                ? 1d
                : 0d;
        // Caps of 4 layers, 6 contact planes, 6 occlusion edges and 8 normal hints fix how many
        // depth slot keys are written. The helper substitutes an empty graph for null, but the
        // lines after it read the graph directly.
        WriteDepthReliefGraph(values, snapshot.DepthReliefGraph, maxLayers: 4, maxContacts: 6, maxOcclusions: 6, maxNormals: 8);
        values["sdHeroFxDepthReliefGraphHash"] = snapshot.DepthReliefGraph.GraphHash;
        values["sdHeroFxDepthLayerHash"] = snapshot.DepthReliefGraph.LayerHash;
        values["sdHeroFxDepthContactPlaneHash"] = snapshot.DepthReliefGraph.ContactPlaneHash;
        values["sdHeroFxDepthOcclusionHash"] = snapshot.DepthReliefGraph.OcclusionHash;
        values["sdHeroFxDepthReliefNormalHash"] = snapshot.DepthReliefGraph.ReliefNormalHash;
        values["sdHeroFxTemporalDepthHash"] = snapshot.DepthReliefGraph.TemporalDepthHash;
        values["sdHeroFxDepthPolicyHash"] = snapshot.DepthReliefGraph.PolicyHash;
        values["sdHeroFxContactEmitterHash"] = snapshot.ContactEmitterHash;
        values["sdHeroFxGazePathHash"] = snapshot.GazePathHash;
        values["sdHeroFxSupportCoreJobReady"] = snapshot.IsJobReady ? 1d : 0d;
        values["sdHeroFxSupportCoreAuthoringSynchronized"] = authoringSynchronized ? 1d : 0d;
        // Written as 0 on every call.
        values["sdHeroFxRuntimeSupportMapsDiagnosticOnly"] = 0d;
        // Temporal continuity keys go into the same dictionary through another writer, so key
        // names must not clash with the ones written here.
        HeroFxGraphV2TemporalContinuityParamWriter.Write(
            values,
            snapshot.TemporalContinuity);

        values["sdHeroFxStructureCandidateCount"] = snapshot.StructureCandidates.Count;
        // Counts usable routes across the whole list. WriteRoutes writes a separate usable count
        // that is capped at 4, so with 6 usable routes this key is 6 and that one is 4.
        values["sdHeroFxEnergyRouteCount"] = snapshot.EnergyRoutes.Count(r => r.IsUsable);
        values["sdHeroFxMaterialClusterCount"] = snapshot.MaterialReactionGraph.Clusters.Count;
        values["sdHeroFxActiveGlintCount"] = snapshot.MaterialReactionGraph.ActiveGlints.Count;
        values["sdHeroFxContactEmitterCount"] = snapshot.ContactEmitters.Count;
        values["sdHeroFxGazeWaypointCount"] = snapshot.GazePath.Count;
        values["sdHeroFxAnalysisCenterX"] = snapshot.AnalysisScope.CenterX;
        values["sdHeroFxAnalysisCenterY"] = snapshot.AnalysisScope.CenterY;
        values["sdHeroFxAnalysisSearchRadius"] = snapshot.AnalysisScope.Radius;
        values["sdHeroFxAnalysisSearchWidth"] = snapshot.AnalysisScope.Width;
        values["sdHeroFxAnalysisSearchHeight"] = snapshot.AnalysisScope.Height;
        // Structure candidates, material clusters and contact emitters get 6 slots each and the
        // gaze path gets 4, all through the same prefix-based writer.
        WritePoints(values, "sdHeroFxStructure", snapshot.StructureCandidates, 6);
        WriteRoutes(values, snapshot.EnergyRoutes, maxRoutes: 4);
        WriteActiveArcs(values, snapshot.ActiveArcs, maxArcs: 8);
        // Crawl phases come from the first usable route only, not from the slot-limited set
        // WriteRoutes chose.
        WriteCrawlTimeline(values, snapshot.EnergyRoutes);
        WritePoints(values, "sdHeroFxMaterialCluster", snapshot.MaterialClusters, 6);
        WriteMaterialReactionGraph(values, snapshot.MaterialReactionGraph, maxClusters: 8, maxGlints: 8);
        WritePoints(values, "sdHeroFxContactEmitter", snapshot.ContactEmitters, 6);
        WritePoints(values, "sdHeroFxGaze", snapshot.GazePath, 4);
        // Family flags are written last. They re-derive values from the snapshot rather than
        // reading keys written above.
        WriteFamilyFlags(values, snapshot);
    }

    /// <summary>
    /// Derives per-family flags. Several repeat earlier values under family-specific names, and
    /// each depth flag needs both a matching depth policy and available depth data.
    /// </summary>
    private static void WriteFamilyFlags(Dictionary<string, double> values, HeroFxGraphV2SupportBundleSnapshot snapshot)
    {
        // These three repeat crawl readiness, path quality and arc count under PowerSurge-specific
        // keys.
        values["sdHeroFxPowerSurgeHasRoutes"] = snapshot.EnergyPathGraph.HasUsableCrawl ? 1d : 0d;
        values["sdHeroFxPowerSurgeRouteQuality"] = (double)snapshot.EnergyPathGraph.Quality;
        values["sdHeroFxPowerSurgeActiveArcCount"] = snapshot.ActiveArcs.Count;
        // 1 only for PowerSurge whose energy path graph has no usable crawl.
        values["sdHeroFxPowerSurgeNoRouteTinySparkOnly"] =
            snapshot.Family == HeroFxGraphV2EffectFamily.PowerSurge && !snapshot.EnergyPathGraph.HasUsableCrawl
                ? 1d
                : 0d;
        values["sdHeroFxUnstableLightHasMaterialClusters"] =
            snapshot.MaterialReactionGraph.HasUsableMaterialReaction ? 1d : 0d;
        values["sdHeroFxUnstableLightActiveGlintCount"] = snapshot.MaterialReactionGraph.ActiveGlints.Count;
        values["sdHeroFxUnstableLightMaterialQuality"] = (double)snapshot.MaterialReactionGraph.Quality;
        // 1 only for UnstableLight whose material graph reports safe-glint-only.
        values["sdHeroFxUnstableLightAreaWashGuard"] =
            snapshot.Family == HeroFxGraphV2EffectFamily.UnstableLight
            && snapshot.MaterialReactionGraph.SafeGlintOnly
                ? 1d
                : 0d;
        values["sdHeroFxDustBurstHasContactEmitters"] = snapshot.HasContactEmitters ? 1d : 0d;
        values["sdHeroFxDustBurstHasContactDepth"] = snapshot.DepthReliefGraph.HasContactDepth ? 1d : 0d;
        values["sdHeroFxAttentionSweepHasGazePath"] = snapshot.HasGazePath ? 1d : 0d;
        values["sdHeroFxAttentionSweepHasFocusDepth"] =
            snapshot.DepthReliefGraph.Policy == HeroFxGraphV2EffectDepthPolicy.FocusDepth
            && snapshot.DepthReliefGraph.HasUsableDepth
                ? 1d
                : 0d;
        // Either structure candidates or energy routes are enough to set the reveal flag.
        values["sdHeroFxRevealPulseHasRevealStructure"] =
            snapshot.HasStructureCandidates || snapshot.HasEnergyRoutes ? 1d : 0d;
        values["sdHeroFxRevealPulseHasLayerRevealDepth"] =
            snapshot.DepthReliefGraph.Policy == HeroFxGraphV2EffectDepthPolicy.LayerRevealDepth
            && snapshot.DepthReliefGraph.HasUsableDepth
                ? 1d
                : 0d;
        values["sdHeroFxOminousPulseHasPressureDepth"] =
            snapshot.DepthReliefGraph.Policy == HeroFxGraphV2EffectDepthPolicy.PressureDepth
            && snapshot.DepthReliefGraph.HasUsableDepth
                ? 1d
                : 0d;
        // Unlike the other depth-policy flags, this one requires relief normals rather than usable
        // depth.
        values["sdHeroFxPowerSurgeHasSurfaceWrapDepth"] =
            snapshot.DepthReliefGraph.Policy == HeroFxGraphV2EffectDepthPolicy.SurfaceWrapDepth
            && snapshot.DepthReliefGraph.HasReliefNormals
                ? 1d
                : 0d;

        // A snapshot that is not job-ready sets both gate-fail and safe-mode. When it is
        // job-ready, safe-mode depends only on mask-visible risk being strictly above 0.42, so
        // 0.42 gives 0 and 0.43 gives 1.
        if (!snapshot.IsJobReady)
        {
            values["sdHeroFxSupportCoreGateFail"] = 1d;
            values["sdHeroFxSupportCoreNeedsSafeMode"] = 1d;
        }
        else
        {
            values["sdHeroFxSupportCoreGateFail"] = 0d;
            values["sdHeroFxSupportCoreNeedsSafeMode"] = snapshot.Summary.MaskVisibleRisk > 0.42f ? 1d : 0d;
        }
    }

    /// <summary>
    /// Keeps only usable routes, takes at most maxRoutes of them, and packs them into consecutive
    /// slots. For example, with three routes where the second is unusable and a cap of 4, slot 0
    /// holds the first route, slot 1 the third, and slots 2 and 3 are zeros.
    /// </summary>
    private static void WriteRoutes(
        Dictionary<string, double> values,
        IReadOnlyList<HeroFxGraphV2EnergyRoute> routes,
        int maxRoutes)
    {
        var usable = (routes ?? Array.Empty<HeroFxGraphV2EnergyRoute>())
            .Where(r => r.IsUsable)
            .Take(maxRoutes)
            .ToArray();
        // This count is capped at maxRoutes, unlike sdHeroFxEnergyRouteCount in Write.
        values["sdHeroFxEnergyRouteUsableCount"] = usable.Length;
        for (var i = 0; i < maxRoutes; i++)
        {
            var route = i < usable.Length ? usable[i] : null;
            // An empty slot writes 0 for hash and confidence through the null-conditional
            // fallbacks.
            values[$"sdHeroFxEnergyRoute{i}Hash"] = route?.Hash ?? 0d;
            values[$"sdHeroFxEnergyRoute{i}Confidence"] = route?.Confidence ?? 0d;
            // Every route slot gets exactly four points. Points past index 3 are dropped, and
            // missing points use a default value whose score is 0.
            for (var p = 0; p < 4; p++)
            {
                var point = route != null && p < route.Points.Length ? route.Points[p] : default;
                // Position is zeroed unless the score is positive, so zero-score points report the
                // origin; score and direction are written as they are.
                values[$"sdHeroFxEnergyRoute{i}P{p}X"] = point.Score > 0f ? point.U : 0d;
                values[$"sdHeroFxEnergyRoute{i}P{p}Y"] = point.Score > 0f ? point.V : 0d;
                values[$"sdHeroFxEnergyRoute{i}P{p}Score"] = point.Score;
                values[$"sdHeroFxEnergyRoute{i}P{p}DirX"] = point.DirX;
                values[$"sdHeroFxEnergyRoute{i}P{p}DirY"] = point.DirY;
            }
        }
    }

    private static void WriteActiveArcs(
        Dictionary<string, double> values,
        IReadOnlyList<HeroFxGraphV2ActiveArc> arcs,
        int maxArcs)
    {
        // Arcs are not filtered for usability: the first maxArcs are taken as they are, and the
        // count is just that capped length.
        var usable = (arcs ?? Array.Empty<HeroFxGraphV2ActiveArc>()).Take(maxArcs).ToArray();
        values["sdHeroFxActiveArcUsableCount"] = usable.Length;
        for (var i = 0; i < maxArcs; i++)
        {
            var arc = i < usable.Length ? usable[i] : null;
            values[$"sdHeroFxActiveArc{i}Hash"] = arc?.Hash ?? 0d;
            // A null slot falls back to 0 for every field, so an empty arc slot writes zeros
            // throughout.
            values[$"sdHeroFxActiveArc{i}StartX"] = arc?.Start.U ?? 0f;
            values[$"sdHeroFxActiveArc{i}StartY"] = arc?.Start.V ?? 0f;
            values[$"sdHeroFxActiveArc{i}EndX"] = arc?.End.U ?? 0f;
            values[$"sdHeroFxActiveArc{i}EndY"] = arc?.End.V ?? 0f;
            values[$"sdHeroFxActiveArc{i}StartPhase"] = arc?.StartPhase ?? 0f;
            values[$"sdHeroFxActiveArc{i}EndPhase"] = arc?.EndPhase ?? 0f;
            values[$"sdHeroFxActiveArc{i}Width"] = arc?.Width ?? 0f;
            values[$"sdHeroFxActiveArc{i}Intensity"] = arc?.Intensity ?? 0f;
            values[$"sdHeroFxActiveArc{i}BranchLevel"] = arc?.BranchLevel ?? 0;
            values[$"sdHeroFxActiveArc{i}Jitter"] = arc?.Jitter ?? 0f;
        }
    }

    /// <summary>
    /// Reads timing from the first usable route in the full list, which is the same route that
    /// fills slot 0 in WriteRoutes.
    /// </summary>
    private static void WriteCrawlTimeline(
        Dictionary<string, double> values,
        IReadOnlyList<HeroFxGraphV2EnergyRoute> routes)
    {
        var usable = (routes ?? Array.Empty<HeroFxGraphV2EnergyRoute>()).FirstOrDefault(r => r.IsUsable);
        // With no usable route, the five phase keys and the timeline hash are written as 0 so
        // values from a previous call do not linger in those keys.
        if (usable == null)
        {
            values["sdHeroFxCrawlIgnitePhase"] = 0d;
            values["sdHeroFxCrawlAcquisitionPhase"] = 0d;
            values["sdHeroFxCrawlExpansionPhase"] = 0d;
            values["sdHeroFxCrawlPeakPhase"] = 0d;
            values["sdHeroFxCrawlReleasePhase"] = 0d;
            values["sdHeroFxCrawlTimelineHash"] = 0d;
            return;
        }

        values["sdHeroFxCrawlIgnitePhase"] = usable.CrawlTimeline.IgnitePhase;
        values["sdHeroFxCrawlAcquisitionPhase"] = usable.CrawlTimeline.AcquisitionPhase;
        values["sdHeroFxCrawlExpansionPhase"] = usable.CrawlTimeline.ExpansionPhase;
        values["sdHeroFxCrawlPeakPhase"] = usable.CrawlTimeline.PeakPhase;
        values["sdHeroFxCrawlReleasePhase"] = usable.CrawlTimeline.ReleasePhase;
        values["sdHeroFxCrawlDurationBias"] = usable.CrawlTimeline.DurationBias;
        values["sdHeroFxCrawlTimelineHash"] = usable.CrawlTimeline.Hash;
    }

    /// <summary>
    /// Writes the material graph summary, then up to maxClusters cluster slots and maxGlints glint
    /// slots. A null graph is replaced by an empty graph marked MissingMaps, so the summary keys
    /// are still written.
    /// </summary>
    private static void WriteMaterialReactionGraph(
        Dictionary<string, double> values,
        HeroFxGraphV2MaterialReactionGraph graph,
        int maxClusters,
        int maxGlints)
    {
        graph ??= HeroFxGraphV2MaterialReactionGraph.Empty(HeroFxGraphV2MaterialFailureReason.MissingMaps);
        values["sdHeroFxMaterialGraphHash"] = graph.GraphHash;
        values["sdHeroFxMaterialGraphQuality"] = (double)graph.Quality;
        values["sdHeroFxMaterialGraphFailureReason"] = (double)graph.FailureReason;
        values["sdHeroFxMaterialGraphConfidence"] = graph.Confidence;
        values["sdHeroFxMaterialGraphPrimaryClass"] = (double)graph.PrimaryClass;
        values["sdHeroFxMaterialGraphClusterHash"] = graph.ClusterHash;
        values["sdHeroFxMaterialGraphActiveGlintHash"] = graph.ActiveGlintHash;
        values["sdHeroFxMaterialGraphClassHash"] = graph.MaterialClassHash;
        values["sdHeroFxMaterialGraphTimelineHash"] = graph.TimelineHash;
        values["sdHeroFxMaterialGraphUsable"] = graph.HasUsableMaterialReaction ? 1d : 0d;
        values["sdHeroFxMaterialGraphSafeGlintOnly"] = graph.SafeGlintOnly ? 1d : 0d;
        var clusters = (graph.Clusters ?? Array.Empty<HeroFxGraphV2MaterialReactionCluster>())
            .Take(maxClusters)
            .ToArray();
        // Usable and strong counts are taken over the capped cluster array. With 10 clusters, all
        // usable, and a cap of 8, the usable count is 8.
        values["sdHeroFxMaterialReactionClusterUsableCount"] = clusters.Count(c => c.IsUsable);
        values["sdHeroFxMaterialReactionClusterStrongCount"] = clusters.Count(c => c.IsStrong);
        for (var i = 0; i < maxClusters; i++)
        {
            var cluster = i < clusters.Length ? clusters[i] : null;
            values[$"sdHeroFxMaterialReactionCluster{i}Hash"] = cluster?.Hash ?? 0d;
            values[$"sdHeroFxMaterialReactionCluster{i}X"] = cluster?.Center.U ?? 0f;
            values[$"sdHeroFxMaterialReactionCluster{i}Y"] = cluster?.Center.V ?? 0f;
            values[$"sdHeroFxMaterialReactionCluster{i}Score"] = cluster?.Center.Score ?? 0f;
            // Enum fields are read only when the cluster exists, and an empty slot gets 0. This
            // also means 0 cannot tell an empty slot from an enum value of 0 without checking the
            // slot hash.
            values[$"sdHeroFxMaterialReactionCluster{i}Class"] = cluster == null ? 0d : (double)cluster.MaterialClass;
            values[$"sdHeroFxMaterialReactionCluster{i}Quality"] = cluster == null ? 0d : (double)cluster.Quality;
            values[$"sdHeroFxMaterialReactionCluster{i}Specular"] = cluster?.SpecularConfidence ?? 0f;
            values[$"sdHeroFxMaterialReactionCluster{i}Sharpness"] = cluster?.HighlightSharpness ?? 0f;
            values[$"sdHeroFxMaterialReactionCluster{i}Stability"] = cluster?.BrightnessStability ?? 0f;
            values[$"sdHeroFxMaterialReactionCluster{i}Smoothness"] = cluster?.LocalSmoothness ?? 0f;
            values[$"sdHeroFxMaterialReactionCluster{i}Overload"] = cluster?.OverloadEligibility ?? 0f;
            values[$"sdHeroFxMaterialReactionCluster{i}Radius"] = cluster?.ReactionRadius ?? 0f;
        }

        var glints = (graph.ActiveGlints ?? Array.Empty<HeroFxGraphV2ActiveGlint>())
            .Take(maxGlints)
            .ToArray();
        // Glints are not filtered, so this count is simply how many were taken, at most maxGlints.
        values["sdHeroFxActiveGlintUsableCount"] = glints.Length;
        for (var i = 0; i < maxGlints; i++)
        {
            var glint = i < glints.Length ? glints[i] : null;
            values[$"sdHeroFxActiveGlint{i}Hash"] = glint?.Hash ?? 0d;
            values[$"sdHeroFxActiveGlint{i}StartX"] = glint?.Start.U ?? 0f;
            values[$"sdHeroFxActiveGlint{i}StartY"] = glint?.Start.V ?? 0f;
            values[$"sdHeroFxActiveGlint{i}EndX"] = glint?.End.U ?? 0f;
            values[$"sdHeroFxActiveGlint{i}EndY"] = glint?.End.V ?? 0f;
            values[$"sdHeroFxActiveGlint{i}Class"] = glint == null ? 0d : (double)glint.MaterialClass;
            values[$"sdHeroFxActiveGlint{i}Width"] = glint?.Width ?? 0f;
            values[$"sdHeroFxActiveGlint{i}Intensity"] = glint?.Intensity ?? 0f;
            values[$"sdHeroFxActiveGlint{i}StartPhase"] = glint?.StartPhase ?? 0f;
            values[$"sdHeroFxActiveGlint{i}EndPhase"] = glint?.EndPhase ?? 0f;
            values[$"sdHeroFxActiveGlint{i}Lifetime"] = glint?.Lifetime ?? 0f;
            values[$"sdHeroFxActiveGlint{i}FlickerSeed"] = glint?.FlickerSeed ?? 0f;
        }
    }

    /// <summary>
    /// Writes the depth summary, full-list counts, and then four slot families: layers, contact
    /// planes, occlusion edges and normal hints, each capped separately. A null graph is replaced
    /// by an empty graph with MissingMaps failure and the General policy.
    /// </summary>
    private static void WriteDepthReliefGraph(
        Dictionary<string, double> values,
        HeroFxGraphV2DepthReliefGraph graph,
        int maxLayers,
        int maxContacts,
        int maxOcclusions,
        int maxNormals)
    {
        graph ??= HeroFxGraphV2DepthReliefGraph.Empty(HeroFxGraphV2DepthFailureReason.MissingMaps, HeroFxGraphV2EffectDepthPolicy.General);
        values["sdHeroFxDepthQuality"] = (double)graph.Quality;
        values["sdHeroFxDepthFailureReason"] = (double)graph.FailureReason;
        values["sdHeroFxDepthPolicy"] = (double)graph.Policy;
        values["sdHeroFxDepthConfidence"] = graph.Confidence;
        values["sdHeroFxDepthHasUsableDepth"] = graph.HasUsableDepth ? 1d : 0d;
        values["sdHeroFxDepthHasContactDepth"] = graph.HasContactDepth ? 1d : 0d;
        values["sdHeroFxDepthHasOcclusionGuard"] = graph.HasOcclusionGuard ? 1d : 0d;
        values["sdHeroFxDepthHasReliefNormals"] = graph.HasReliefNormals ? 1d : 0d;
        values["sdHeroFxDepthTemporalStability"] = graph.TemporalStability.Stability;
        values["sdHeroFxDepthTemporalJitterRisk"] = graph.TemporalStability.JitterRisk;
        // These counts can exceed the slot caps. For example, 10 normal hints give a count of 10,
        // but only 8 slots are written.
        values["sdHeroFxDepthLayerCount"] = graph.Layers.Count;
        values["sdHeroFxDepthContactPlaneCount"] = graph.ContactPlanes.Count;
        values["sdHeroFxDepthOcclusionEdgeCount"] = graph.OcclusionEdges.Count;
        values["sdHeroFxDepthNormalHintCount"] = graph.NormalHints.Count;

        for (var i = 0; i < maxLayers; i++)
        {
            // A missing entry becomes a default value. The hash is written as it is, and every
            // other field is zeroed unless the hash is positive, so a real entry whose hash is 0
            // or negative also reads as empty.
            var layer = i < graph.Layers.Count ? graph.Layers[i] : default;
            values[$"sdHeroFxDepthLayer{i}Hash"] = layer.Hash;
            values[$"sdHeroFxDepthLayer{i}Kind"] = layer.Hash > 0d ? (double)layer.Kind : 0d;
            values[$"sdHeroFxDepthLayer{i}X"] = layer.Hash > 0d ? layer.CenterU : 0d;
            values[$"sdHeroFxDepthLayer{i}Y"] = layer.Hash > 0d ? layer.CenterV : 0d;
            values[$"sdHeroFxDepthLayer{i}Depth"] = layer.Hash > 0d ? layer.Depth : 0d;
            values[$"sdHeroFxDepthLayer{i}Separation"] = layer.Hash > 0d ? layer.Separation : 0d;
            values[$"sdHeroFxDepthLayer{i}Confidence"] = layer.Hash > 0d ? layer.Confidence : 0d;
        }

        for (var i = 0; i < maxContacts; i++)
        {
            // Same rule as the layers: the hash decides whether anchor, normal, depth and
            // confidence are written or zeroed.
            var contact = i < graph.ContactPlanes.Count ? graph.ContactPlanes[i] : default;
            values[$"sdHeroFxDepthContact{i}Hash"] = contact.Hash;
            values[$"sdHeroFxDepthContact{i}X"] = contact.Hash > 0d ? contact.Anchor.U : 0d;
            values[$"sdHeroFxDepthContact{i}Y"] = contact.Hash > 0d ? contact.Anchor.V : 0d;
            values[$"sdHeroFxDepthContact{i}NormalX"] = contact.Hash > 0d ? contact.NormalX : 0d;
            values[$"sdHeroFxDepthContact{i}NormalY"] = contact.Hash > 0d ? contact.NormalY : 0d;
            values[$"sdHeroFxDepthContact{i}Depth"] = contact.Hash > 0d ? contact.Depth : 0d;
            values[$"sdHeroFxDepthContact{i}Confidence"] = contact.Hash > 0d ? contact.Confidence : 0d;
        }

        for (var i = 0; i < maxOcclusions; i++)
        {
            // Same rule again: the hash controls whether blocking, foreground and normal values
            // are written or zeroed.
            var edge = i < graph.OcclusionEdges.Count ? graph.OcclusionEdges[i] : default;
            values[$"sdHeroFxDepthOcclusion{i}Hash"] = edge.Hash;
            values[$"sdHeroFxDepthOcclusion{i}X"] = edge.Hash > 0d ? edge.Point.U : 0d;
            values[$"sdHeroFxDepthOcclusion{i}Y"] = edge.Hash > 0d ? edge.Point.V : 0d;
            values[$"sdHeroFxDepthOcclusion{i}Blocking"] = edge.Hash > 0d ? edge.BlockingStrength : 0d;
            values[$"sdHeroFxDepthOcclusion{i}Foreground"] = edge.Hash > 0d ? edge.ForegroundConfidence : 0d;
            values[$"sdHeroFxDepthOcclusion{i}NormalX"] = edge.Hash > 0d ? edge.NormalX : 0d;
            values[$"sdHeroFxDepthOcclusion{i}NormalY"] = edge.Hash > 0d ? edge.NormalY : 0d;
        }

        for (var i = 0; i < maxNormals; i++)
        {
            // Normal hint slots follow the same rule, with the hash deciding whether position,
            // normal, slope and confidence are written or zeroed.
            var hint = i < graph.NormalHints.Count ? graph.NormalHints[i] : default;
            values[$"sdHeroFxDepthNormal{i}Hash"] = hint.Hash;
            values[$"sdHeroFxDepthNormal{i}X"] = hint.Hash > 0d ? hint.Point.U : 0d;
            values[$"sdHeroFxDepthNormal{i}Y"] = hint.Hash > 0d ? hint.Point.V : 0d;
            values[$"sdHeroFxDepthNormal{i}NormalX"] = hint.Hash > 0d ? hint.NormalX : 0d;
            values[$"sdHeroFxDepthNormal{i}NormalY"] = hint.Hash > 0d ? hint.NormalY : 0d;
            values[$"sdHeroFxDepthNormal{i}Slope"] = hint.Hash > 0d ? hint.Slope : 0d;
            values[$"sdHeroFxDepthNormal{i}Confidence"] = hint.Hash > 0d ? hint.Confidence : 0d;
        }
    }

    /// <summary>
    /// Builds keys from the prefix. For example, prefix sdHeroFxGaze with a cap of 4 writes
    /// sdHeroFxGazeUsableCount, then sdHeroFxGaze0X through sdHeroFxGaze3Radius. No score filter is
    /// applied, so the count is the capped list length.
    /// </summary>
    private static void WritePoints(
        Dictionary<string, double> values,
        string prefix,
        IReadOnlyList<HeroFxGraphV2SupportPoint> points,
        int maxCount)
    {
        var usable = (points ?? Array.Empty<HeroFxGraphV2SupportPoint>()).Take(maxCount).ToArray();
        values[prefix + "UsableCount"] = usable.Length;
        for (var i = 0; i < maxCount; i++)
        {
            var point = i < usable.Length ? usable[i] : default;
            // Position is zeroed for a score of 0 or less, as in WriteRoutes. Score, direction and
            // radius are written as they are, and empty slots are all zeros because of the default
            // value.
            values[$"{prefix}{i}X"] = point.Score > 0f ? point.U : 0d;
            values[$"{prefix}{i}Y"] = point.Score > 0f ? point.V : 0d;
            values[$"{prefix}{i}Score"] = point.Score;
            values[$"{prefix}{i}DirX"] = point.DirX;
            values[$"{prefix}{i}DirY"] = point.DirY;
            values[$"{prefix}{i}Radius"] = point.Radius;
        }
    }
}

/*
 * Builds support-map evidence for HeroFx graph-v2 layers from rendered RGBA frames and records it
 * in each layer's parameter dictionary, which is the state these methods share with each other and
 * with later readers. ApplyHeroFxGraphV2RuntimeSupportMaps resolves a visible scope and an
 * analysis scope from the parameters. It then builds a support-map bundle and core snapshot,
 * writes summary and evidence keys, stamps a bundle hash and may export a forensic package. The
 * delta recorders compare before and after frames and keep running averages per layer. The
 * multi-pass helpers validate a set of plans and mark their parameters with the outcome. Those
 * trust flags later decide failure codes, forensic export and the debug flag on GPU surface
 * passes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Serilog;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Models;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

public static partial class GpuVideoStoryEffectRunner
{
    private static void ApplyHeroFxGraphV2RuntimeSupportMaps(
        StackLayerRuntimePlan plan,
        byte[] rgba,
        int width,
        int height,
        string source)
    {
        // Missing inputs or an empty frame return silently and leave the parameters untouched.
        if (plan == null || plan.LayerParams == null || rgba == null || width <= 0 || height <= 0)
            return;

        if (!IsHeroFxGraphV2RuntimePlan(plan))
            return;

        // Any exception below is logged as a warning rather than thrown, so rendering goes on;
        // keys written before the failure stay in the dictionary.
        try
        {
            Dictionary<string, double> values = plan.LayerParams;
            // The visible scope is resolved first because the analysis scope is derived from it.
            // For point-seed layers, resolving the analysis scope also writes point-seed flags
            // into values.
            HeroFxGraphV2TargetScope scope = ResolveHeroFxGraphV2TargetScope(values);
            HeroFxGraphV2TargetScope analysisScope = ResolveHeroFxGraphV2AnalysisScope(values, scope);

            string effectId = plan.Spec?.EffectId ??
                              plan.Layer?.EffectId;
            HeroFxGraphV2EffectFamily family = HeroFxGraphV2Definitions.ResolveFamily(effectId);

            // Falls back step by step: SceneDirectorEventId, then EventId, then the spec's effect
            // id, then "HeroFxEvent". Blank metadata values count as missing.
            string eventId = HeroFxV2ReadMeta(plan.Layer?.StringMetadata, "SceneDirectorEventId", HeroFxV2ReadMeta(plan.Layer?.StringMetadata, "EventId", plan.Spec?.EffectId ?? "HeroFxEvent"));
            string targetHash = HeroFxV2ReadMeta(plan.Layer?.StringMetadata, "SceneDirectorTargetHash", HeroFxV2ReadMeta(plan.Layer?.StringMetadata, "TargetHash", "runtime-target"));
            // An integer in metadata wins; otherwise the sceneDirectorTargetRevision parameter is
            // rounded, and if neither is present the revision is 0.
            int revision = HeroFxV2ReadIntMeta(plan.Layer?.StringMetadata, "SceneDirectorTargetRevision", (int)Math.Round(Get(values, "sceneDirectorTargetRevision", 0d)));
            // Negative start times are clamped to zero before they go into the bundle.
            double timeSeconds = Math.Max(0d, plan.StartSec);

            HeroFxGraphV2SupportMapBundle bundle = HeroFxGraphV2SupportMapGenerator.BuildFromRgba(
                rgba,
                width,
                height,
                analysisScope,
                eventId,
                targetHash,
                revision,
                timeSeconds,
                384);

            HeroFxGraphV2SupportMapSummary summary = bundle.ToSummary();
            // The snapshot is built from the same bundle and analysis scope, so the summary and
            // the snapshot describe one analysis.
            HeroFxGraphV2SupportBundleSnapshot runtimeCoreSnapshot = HeroFxGraphV2SupportMapCoreV2.BuildSnapshot(bundle, analysisScope, family);

            WriteHeroFxGraphV2SupportMapSummary(values, summary, bundle.HasRealPixelMaps);
            HeroFxGraphV2SupportEvidenceParamWriter.Write(values, runtimeCoreSnapshot, true);
            // The hash is computed from values only after the summary and evidence keys have been
            // written, so it sees those entries. The same number is then stored under three keys.
            double runtimeCanonicalBundleHash = SceneDirectorPreviewFinalPlanParityContract.BuildSupportBundleHash(values);
            values["sdHeroFxSupportBundleHash"] = runtimeCanonicalBundleHash;
            values["sdHeroFxFinalSupportBundleHash"] = runtimeCanonicalBundleHash;
            values["sdHeroFxSupportBundleHashV2"] = runtimeCanonicalBundleHash;
            values["sdHeroFxSupportMapsRuntimeBuilt"] = 1d;
            values["sdHeroFxSupportCoreRuntimeBuilt"] = 1d;
            values["sdHeroFxSupportMapWidth"] = bundle.Width;
            values["sdHeroFxSupportMapHeight"] = bundle.Height;

            // Export runs after every key above is written, because its gates and failure code
            // read those parameters.
            TryExportHeroFxGraphV2SupportMaps(plan, bundle, runtimeCoreSnapshot, source);

            // The key includes source, event and target, so each distinct combination is throttled
            // separately to one log line per 25 seconds.
            string throttleKey = "HeroFxGraphV2:RuntimeSupportMaps:" + plan.Spec?.EffectId + ":" + eventId + ":" + targetHash + ":" + source;
            if (LogThrottle.ShouldLog(throttleKey, TimeSpan.FromSeconds(25), out int suppressed))
            {
                // When lines were held back since the last logged one, their count is reported
                // first at debug level.
                if (suppressed > 0)
                    Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", throttleKey, suppressed, 25);

                Log.Information(
                    "[HEROFX_GRAPHV2_SUPPORT_MAP_RUNTIME] Effect={Effect} Source={Source} EventId={EventId} TargetHash={TargetHash} Revision={Revision} Size={Width}x{Height} " +
                    "Structure={Structure:F3} Energy={Energy:F3} Depth={Depth:F3} Material={Material:F3} Atmosphere={Atmosphere:F3} Shadow={Shadow:F3} Seam={Seam:F3} Temporal={Temporal:F3} Confidence={Confidence:F3} MaskRisk={MaskRisk:F3} " +
                    "SnapshotHash={SnapshotHash} Routes={Routes} Materials={Materials} Emitters={Emitters} Gaze={Gaze} EnergyQuality={EnergyQuality} ActiveArcs={ActiveArcs} EnergyGraphHash={EnergyGraphHash} JobReady={JobReady}",
                    plan.Spec?.EffectId ?? "<none>",
                    source ?? "<none>",
                    eventId,
                    targetHash,
                    revision,
                    bundle.Width,
                    bundle.Height,
                    summary.Structure,
                    summary.EnergyPath,
                    summary.DepthRelief,
                    summary.MaterialReaction,
                    summary.AtmosphereEmitter,
                    summary.ShadowAnchor,
                    summary.HighlightSeam,
                    summary.TemporalStability,
                    summary.MapConfidence,
                    summary.MaskVisibleRisk,
                    runtimeCoreSnapshot.SnapshotHash.ToString("0", CultureInfo.InvariantCulture),
                    runtimeCoreSnapshot.EnergyRoutes.Count,
                    runtimeCoreSnapshot.MaterialClusters.Count,
                    runtimeCoreSnapshot.ContactEmitters.Count,
                    runtimeCoreSnapshot.GazePath.Count,
                    runtimeCoreSnapshot.EnergyPathGraph.Quality,
                    runtimeCoreSnapshot.ActiveArcs.Count,
                    runtimeCoreSnapshot.EnergyPathGraphHash.ToString("0", CultureInfo.InvariantCulture),
                    runtimeCoreSnapshot.IsJobReady);
            }
        }
        catch (Exception ex)
        {
            // Falls back to the layer's effect id when the spec has none, matching the resolution
            // used above.
            Log.Warning(
                ex,
                "[HEROFX_GRAPHV2_SUPPORT_MAP_RUNTIME_FAIL] Effect={Effect} Source={Source} Reason={Reason}",
                plan.Spec?.EffectId ?? plan.Layer?.EffectId ?? "<none>",
                source ?? "<none>",
                ex.Message);
        }
    }

    private static void RecordHeroFxGraphV2RealDeltaForLayer(
        Dictionary<string, double> values,
        string effectId,
        byte[] beforeRgba,
        byte[] afterRgba,
        int width,
        int height,
        double timeSeconds,
        string source)
    {
        // Only effect ids recognized as HeroFx are sampled; the plan-level sdHeroFxGraphV2 flag is
        // not checked here.
        if (values == null || !HeroFxGraphV2Definitions.IsHeroFx(effectId))
            return;

        HeroFxGraphV2PixelDeltaResult delta = HeroFxGraphV2PixelDeltaSampler.Sample(beforeRgba, afterRgba, width, height, 6);
        WriteHeroFxGraphV2RealDelta(values, delta);
    }

    /// <summary>
    /// Keeps running statistics across frames in values. The average and affected-percent are
    /// incremental means. Example: count 2 with average 0.1 and a new delta of 0.4 gives (0.1*2 +
    /// 0.4) / 3 = 0.2 with count 3. The maximum is a running max. Samples and the meaningful flag
    /// reflect only the latest frame.
    /// </summary>
    private static void WriteHeroFxGraphV2RealDelta(Dictionary<string, double> values, HeroFxGraphV2PixelDeltaResult delta)
    {
        double oldCount = Get(values, "sdHeroFxRealPixelDeltaFrameCount", 0d);
        double newCount = oldCount + 1d;
        double oldAvg = Get(values, "sdRealAveragePixelDelta", 0d);
        double oldAffected = Get(values, "sdRealAffectedPixelsPercent", 0d);

        values["sdHeroFxRealPixelDeltaReady"] = 1d;
        values["sdHeroFxRealPixelDeltaFrameCount"] = newCount;
        values["sdRealAveragePixelDelta"] = ((oldAvg * oldCount) + delta.AverageDelta) / newCount;
        values["sdRealMaxPixelDelta"] = Math.Max(Get(values, "sdRealMaxPixelDelta", 0d), delta.MaxDelta);
        values["sdRealAffectedPixelsPercent"] = ((oldAffected * oldCount) + delta.AffectedPixelsPercent) / newCount;
        values["sdRealPixelDeltaSamples"] = delta.Samples;
        values["sdHeroFxRealPixelDeltaMeaningful"] = delta.IsMeaningfullyVisible ? 1d : 0d;
    }

    /// <summary>
    /// A plan qualifies either by a recognized HeroFx effect id or by sdHeroFxGraphV2 being at
    /// least 0.5. That lets parameters opt in for other effect ids.
    /// </summary>
    private static bool IsHeroFxGraphV2RuntimePlan(StackLayerRuntimePlan plan)
    {
        string effectId = plan?.Spec?.EffectId ?? plan?.Layer?.EffectId;
        return HeroFxGraphV2Definitions.IsHeroFx(effectId) || Get(plan?.LayerParams, "sdHeroFxGraphV2", 0d) >= 0.5;
    }

    private static HeroFxGraphV2TargetScope ResolveHeroFxGraphV2TargetScope(Dictionary<string, double> values)
    {
        // Each coordinate prefers the direct key, then the scene-director key, then the frame
        // center 0.5, and is clamped to the normalized range [0, 1].
        float cx = (float)Math.Clamp(Get(values, "centerX", Get(values, "sceneDirectorTargetCenterX", 0.5)), 0.0, 1.0);
        float cy = (float)Math.Clamp(Get(values, "centerY", Get(values, "sceneDirectorTargetCenterY", 0.5)), 0.0, 1.0);
        float w = (float)Math.Clamp(Get(values, "sceneDirectorSearchWidth", Get(values, "targetWidth", Get(values, "sceneDirectorTargetWidth", 0d))), 0.0, 1.0);
        float h = (float)Math.Clamp(Get(values, "sceneDirectorSearchHeight", Get(values, "targetHeight", Get(values, "sceneDirectorTargetHeight", 0d))), 0.0, 1.0);
        // Without an explicit kind, a target that has both width and height above 0.001 becomes
        // kind 2, otherwise kind 1. The result is clamped to [0, 2].
        float kind = (float)Math.Clamp(Get(values, "targetKind", Get(values, "sceneDirectorTargetKind", w > 0.001 && h > 0.001 ? 2d : 1d)), 0.0, 2.0);
        // Kind below 0.5 or the point-seed flag forces radius 0. Otherwise four keys are tried in
        // order, defaulting to 0.16 and clamped to [0, 0.86]. Example: with no keys set, the scope
        // is center (0.5, 0.5), size 0x0, kind 1, radius 0.16.
        float radius = kind < 0.5f || Get(values, "sceneDirectorPointSeedOnly", 0d) >= 0.5 ? 0f : (float)Math.Clamp(Get(values, "sceneDirectorSearchRadius", Get(values, "searchRadius", Get(values, "radius", Get(values, "sceneDirectorTargetRadius", 0.16)))), 0.0, 0.86);

        return new HeroFxGraphV2TargetScope(kind, cx, cy, radius, w, h);
    }

    /// <summary>
    /// Non-point-seed layers analyse exactly the visible scope. Point-seed layers keep their
    /// visible radius and instead get a separate search radius used only for analysis.
    /// </summary>
    private static HeroFxGraphV2TargetScope ResolveHeroFxGraphV2AnalysisScope(Dictionary<string, double> values, HeroFxGraphV2TargetScope visibleScope)
    {
        bool pointSeedOnly = visibleScope.Kind < 0.5f || Get(values, "sceneDirectorPointSeedOnly", 0d) >= 0.5;
        if (!pointSeedOnly)
            return visibleScope;

        // sceneDirectorSearchRadius is read first, so it overrides the analysis-specific keys. The
        // default is 0.145 and the result is clamped to [0.035, 0.32]; for example, 0.5 becomes
        // 0.32.
        float analysisRadius = (float)Math.Clamp(
            Get(values, "sceneDirectorSearchRadius", Get(values, "sdHeroFxAnalysisSearchRadius", Get(values, "sceneDirectorPointSearchRadius", 0.145))),
            0.035,
            0.32);

        // These writes change the caller's parameter dictionary and record that the search radius
        // drives analysis only, not the visible influence.
        values["sdHeroFxPointSeedOnly"] = 1d;
        values["sdHeroFxVisibleInfluenceRadius"] = 0d;
        values["sdHeroFxAnalysisSearchRadius"] = analysisRadius;
        values["sdHeroFxSearchScopeDrivesAnalysisOnly"] = 1d;

        return new HeroFxGraphV2TargetScope(
            visibleScope.Kind,
            visibleScope.CenterX,
            visibleScope.CenterY,
            analysisRadius,
            visibleScope.Width,
            visibleScope.Height);
    }

    private static void WriteHeroFxGraphV2SupportMapSummary(Dictionary<string, double> values, HeroFxGraphV2SupportMapSummary summary, bool realMaps)
    {
        // Both readiness flags follow whether the bundle holds real pixel maps; the field values
        // below are written either way.
        values["sdHeroFxRealSupportMapsReady"] = realMaps ? 1d : 0d;
        values["sdHeroFxRuntimeSupportMapsReady"] = realMaps ? 1d : 0d;
        values["sdHeroFxRuntimeSupportStructureField"] = summary.Structure;
        values["sdHeroFxRuntimeSupportEnergyPathField"] = summary.EnergyPath;
        values["sdHeroFxRuntimeSupportDepthField"] = summary.DepthRelief;
        values["sdHeroFxRuntimeSupportMaterialField"] = summary.MaterialReaction;
        // The material-reaction value is stored under both the material key and the light-reaction
        // key.
        values["sdHeroFxRuntimeSupportLightReactionField"] = summary.MaterialReaction;
        values["sdHeroFxRuntimeSupportAtmosphereField"] = summary.AtmosphereEmitter;
        values["sdHeroFxRuntimeSupportShadowAnchorField"] = summary.ShadowAnchor;
        values["sdHeroFxRuntimeSupportHighlightSeamField"] = summary.HighlightSeam;
        values["sdHeroFxRuntimeSupportTemporalField"] = summary.TemporalStability;
        values["sdHeroFxRuntimeSupportImageFusion"] = summary.FusionConfidence;
        values["sdHeroFxRuntimeSupportCompactShader"] = summary.CompactShaderSupport;
        values["sdHeroFxRuntimeSupportMapConfidence"] = summary.MapConfidence;
        values["sdHeroFxRuntimeSupportMaskVisibleRisk"] = summary.MaskVisibleRisk;
        // The final plan hash is copied from the preview plan hash, else the resolved plan hash,
        // else 0.
        values["sdHeroFxFinalPlanHash"] = Get(values, "sdHeroFxPreviewPlanHash",
            Get(values, "sdHeroFxResolvedPlanHash", 0d));
        values["sdHeroFxRuntimeSupportMapsDiagnosticOnly"] = 0d;
        values["sdHeroFxRuntimeSupportMapsAuthoringSynchronized"] = 1d;
    }

    private static void TryExportHeroFxGraphV2SupportMaps(
        StackLayerRuntimePlan plan,
        HeroFxGraphV2SupportMapBundle bundle,
        HeroFxGraphV2SupportBundleSnapshot snapshot,
        string source)
    {
        if (bundle == null || plan == null)
            return;

        // Family detection is a case-insensitive substring match, so one id can set several flags.
        // A missing id becomes empty and sets none.
        string effectId = plan.Spec?.EffectId ?? plan.Layer?.EffectId ?? string.Empty;
        bool isPower = effectId.IndexOf("PowerSurge", StringComparison.OrdinalIgnoreCase) >= 0;
        bool isUnstable = effectId.IndexOf("UnstableLight", StringComparison.OrdinalIgnoreCase) >= 0;
        bool isReveal = effectId.IndexOf("RevealPulse", StringComparison.OrdinalIgnoreCase) >= 0;
        bool isDust = effectId.IndexOf("DustBurst", StringComparison.OrdinalIgnoreCase) >= 0;
        bool isAttention = effectId.IndexOf("AttentionSweep", StringComparison.OrdinalIgnoreCase) >= 0;
        bool isOminous = effectId.IndexOf("OminousPulse", StringComparison.OrdinalIgnoreCase) >= 0;
        // The failure code is resolved before the gates, because a non-blank code alone is enough
        // to require a failure export.
        string failureCode = ResolveHeroFxForensicFailureCode(plan.LayerParams, snapshot, effectId, isPower, isUnstable, isReveal, isDust, isAttention, isOminous);

        // Thresholds differ per key: the runtime mask risk triggers at 0.46, the other flags at
        // 0.5. Temporal continuity defaults to trusted (1) when absent.
        bool needsForensicFailureExport = Get(plan.LayerParams, "sdHeroFxSupportCoreGateFail", 0d) >= 0.5 ||
                                          Get(plan.LayerParams, "sdSupportMaskVisibleRisk", 0d) >= 0.5 ||
                                          Get(plan.LayerParams, "sdHeroFxRuntimeSupportMaskVisibleRisk", 0d) >= 0.46 ||
                                          Get(plan.LayerParams, "sdHeroFxMultiPassNotTrusted", 0d) >= 0.5 ||
                                          Get(plan.LayerParams, "sdHeroFxTemporalContinuityTrusted", 1d) < 0.5 ||
                                          !string.IsNullOrWhiteSpace(failureCode);

        // Nothing is exported unless forensic reports are enabled. Even then, export needs a
        // failure condition, the sdHeroFxDebugExport parameter, or the environment variable set to
        // "1".
        if (!(HeroFxGraphV2DiagnosticsPathResolver.ForensicDebugReportsEnabled && (needsForensicFailureExport ||
              Get(plan.LayerParams, "sdHeroFxDebugExport", 0d) >= 0.5 ||
              string.Equals(Environment.GetEnvironmentVariable("OBVOVO_HEROFX_DEBUG_EXPORT"), "1", StringComparison.OrdinalIgnoreCase))))
            return;

        string eventId = HeroFxV2ReadMeta(plan.Layer?.StringMetadata, "SceneDirectorEventId", "event");
        string jobId = HeroFxV2ReadMeta(plan.Layer?.StringMetadata, "SceneDirectorJobId", "job");

        // Failure exports are labelled Full and opt-in debug exports Compact. A blank failure code
        // is sent as SDX-SCOPE-003.
        string packageLabel = needsForensicFailureExport ? "Full" : "Compact";
        string packageHash = HeroFxGraphV2ForensicDebugExporter.Export(
            HeroFxGraphV2DiagnosticsPathResolver.ResolveForensicRoot(null, jobId),
            jobId,
            eventId,
            effectId,
            string.IsNullOrWhiteSpace(failureCode) ? "SDX-SCOPE-003" : failureCode,
            plan.LayerParams,
            plan.Layer?.StringMetadata,
            bundle,
            snapshot,
            null,
            packageLabel,
            source ?? "RuntimeSupportMaps");

        // Flags are set only after the exporter returns, and the returned package hash is reduced
        // to a number so it fits the double-valued dictionary.
        plan.LayerParams["sdHeroFxSupportMapDebugExported"] = 1d;
        plan.LayerParams["sdHeroFxSupportCoreDebugExported"] = 1d;
        plan.LayerParams["sdHeroFxForensicDebugExported"] = 1d;
        plan.LayerParams["sdHeroFxForensicDebugPackageHash"] = StableHeroFxV2Hash(packageHash);
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so effect-specific codes take
    /// precedence over the generic multi-pass, temporal and scope codes. An empty string means no
    /// failure.
    /// </summary>
    private static string ResolveHeroFxForensicFailureCode(
        Dictionary<string, double> values,
        HeroFxGraphV2SupportBundleSnapshot snapshot,
        string effectId,
        bool isPower,
        bool isUnstable,
        bool isReveal,
        bool isDust,
        bool isAttention,
        bool isOminous)
    {
        if (values == null)
            return "SDX-RUNTIME-001";

        // The measured affected-pixel percentage is preferred; the estimate is used only when no
        // real delta has been recorded yet.
        double real = Get(values, "sdRealAffectedPixelsPercent", Get(values, "sdEstimatedAffectedPixelsPercent", 0d));

        if (isPower)
        {
            if (!snapshot.EnergyPathGraph.HasUsableCrawl)
                return "SDX-POWER-ROUTE-001";
            // Example: a PowerSurge layer with a usable crawl, in point-seed mode, with 9.0
            // percent of pixels affected returns SDX-POWER-ROUTE-002 because 9.0 exceeds 7.5.
            if (Get(values, "sceneDirectorPointSeedOnly", 0d) >= 0.5 && real > 7.5d)
                return "SDX-POWER-ROUTE-002";
        }

        if (isUnstable)
        {
            if (!snapshot.MaterialReactionGraph.HasUsableMaterialReaction)
                return "SDX-MAT-GLINT-002";
            if (real > 4.8d)
                return "SDX-MAT-WASH-003";
        }

        if (isDust && !snapshot.HasContactEmitters)
            return "SDX-DUST-CONTACT-001";

        if (isAttention && !snapshot.HasGazePath)
            return "SDX-GAZE-PATH-001";

        // Reveal fails only when both structure candidates and energy routes are missing.
        if (isReveal && !snapshot.HasStructureCandidates && !snapshot.HasEnergyRoutes)
            return "SDX-REVEAL-FRONT-001";

        // Ominous fails only when depth relief and shadow anchor are both below 0.12.
        if (isOminous && snapshot.Summary.DepthRelief < 0.12f && snapshot.Summary.ShadowAnchor < 0.12f)
            return "SDX-PULSE-DEPTH-001";

        if (Get(values, "sdHeroFxMultiPassNotTrusted", 0d) >= 0.5)
            return "SDX-MPASS-OUTPUT-004";
        if (Get(values, "sdHeroFxTemporalContinuityTrusted", 1d) < 0.5)
            return "SDX-TEMPORAL-001";
        if (Get(values, "sdSupportMaskVisibleRisk", 0d) >= 0.5 ||
            Get(values, "sdHeroFxRuntimeSupportMaskVisibleRisk", 0d) >= 0.46)
            return "SDX-SCOPE-003";

        return string.Empty;
    }

    /// <summary>
    /// Case-insensitive hash of the trimmed text, mapped to a non-negative double. Example: "a"
    /// becomes "A", and 17*31 + 65 gives 592. Arithmetic wraps silently inside unchecked.
    /// </summary>
    private static double StableHeroFxV2Hash(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0d;

        unchecked
        {
            int hash = 17;
            string value = text.Trim().ToUpperInvariant();
            for (int i = 0; i < value.Length; i++)
                hash = (hash * 31) + value[i];

            // Math.Abs throws on int.MinValue, so that one value is mapped to int.MaxValue
            // instead.
            return hash == int.MinValue ? int.MaxValue : Math.Abs(hash);
        }
    }

    private static string HeroFxV2ReadMeta(Dictionary<string, string> values, string key, string fallback)
    {
        // A missing dictionary, missing key or whitespace-only value returns the fallback.
        // Otherwise the value is returned trimmed.
        return values != null && values.TryGetValue(key, out string raw) && !string.IsNullOrWhiteSpace(raw) ? raw.Trim() : fallback;
    }

    private static int HeroFxV2ReadIntMeta(Dictionary<string, string> values, string key, int fallback)
    {
        // Parsing uses the invariant culture, so text that is not an integer, including decimals,
        // falls back.
        return values != null && values.TryGetValue(key, out string raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : fallback;
    }

    /// <summary>
    /// Null or blank text becomes "none". Each character that is invalid in a file name becomes an
    /// underscore, and the result is cut to at most 64 characters.
    /// </summary>
    private static string MakeHeroFxV2SafeName(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "none";

        foreach (char c in Path.GetInvalidFileNameChars())
            text = text.Replace(c, '_');

        return text.Length <= 64 ? text : text.Substring(0, 64);
    }

    private static void RecordHeroFxGraphV2RealDeltaForPlans(
        IReadOnlyList<StackLayerRuntimePlan> plans,
        byte[] beforeRgba,
        byte[] afterRgba,
        int width,
        int height,
        double timeSeconds,
        string source)
    {
        if (plans == null || plans.Count == 0 || beforeRgba == null || afterRgba == null || width <= 0 || height <= 0)
            return;

        // The delta is sampled lazily, at most once per call, and only when some plan qualifies.
        // Every qualifying plan then accumulates the same frame comparison.
        HeroFxGraphV2PixelDeltaResult? delta = null;
        foreach (StackLayerRuntimePlan plan in plans)
        {
            if (plan == null || plan.LayerParams == null || !IsHeroFxGraphV2RuntimePlan(plan))
                continue;
            // Both bounds are inclusive, so a frame exactly at StartSec or EndSec still counts for
            // the plan.
            if (timeSeconds < plan.StartSec || timeSeconds > plan.EndSec)
                continue;

            delta ??= HeroFxGraphV2PixelDeltaSampler.Sample(beforeRgba, afterRgba, width, height, 6);
            WriteHeroFxGraphV2RealDelta(plan.LayerParams, delta.Value);
            TryExportHeroFxGraphV2FrameProof(plan, beforeRgba, afterRgba, width, height, timeSeconds, source, delta.Value);
        }

        // A null delta means no plan was active at this time, so nothing is logged.
        if (delta == null)
            return;

        ObvovoLogThrottle.Debug(
            Log,
            "HEROFX_GRAPHV2_REAL_PIXEL_DELTA|" + (source ?? "<none>"),
            "[HEROFX_GRAPHV2_REAL_PIXEL_DELTA] Source={Source} Time={Time:F3} Avg={Avg:F5} Max={Max:F5} AffectedPct={Affected:F3} Samples={Samples}",
            new object[]
            {
                source ?? "<none>",
                timeSeconds,
                delta.Value.AverageDelta,
                delta.Value.MaxDelta,
                delta.Value.AffectedPixelsPercent,
                delta.Value.Samples
            });
    }

    private static bool HasHeroFxSemanticMultiPass(IReadOnlyList<StackLayerRuntimePlan> plans)
    {
        // True when at least one non-null plan has sdHeroFxMultiPassContractV2 at 0.5 or more;
        // null or empty lists give false.
        return plans != null && plans.Any(IsHeroFxSemanticMultiPassPlan);
    }

    private static bool IsHeroFxSemanticMultiPassPlan(StackLayerRuntimePlan plan)
    {
        return plan != null && Get(plan.LayerParams, "sdHeroFxMultiPassContractV2", 0d) >= 0.5;
    }

    private static HeroFxGraphV2MultiPassValidation ValidateHeroFxMultiPassRuntimePlans(IReadOnlyList<StackLayerRuntimePlan> plans, string source, string ownerEffectId)
    {
        // Validation sees every plan's parameters, but only plans flagged for semantic multi-pass
        // receive the results below.
        HeroFxGraphV2MultiPassValidation validation = HeroFxGraphV2MultiPassExecutionContract.ValidateRuntimePlans(plans?.Select(p => p.LayerParams));
        if (plans != null)
        {
            foreach (StackLayerRuntimePlan plan in plans.Where(IsHeroFxSemanticMultiPassPlan))
            {
                plan.LayerParams["sdHeroFxRuntimeMultiPassValidationPassed"] = validation.Passed ? 1d : 0d;
                plan.LayerParams["sdHeroFxRuntimeMultiPassSequenceHash"] = validation.SequenceHash;
                plan.LayerParams["sdHeroFxRuntimeMultiPassOutputHash"] = validation.OutputHash;
                plan.LayerParams["sdHeroFxRuntimeMultiPassDependencyHash"] = validation.DependencyHash;
                // On failure, the not-trusted and gate-fail flags are set, and they are never
                // cleared here. The not-trusted flag later yields SDX-MPASS-OUTPUT-004, forces a
                // Full forensic export, and turns on debug export in
                // CreateHeroFxMultiPassSurfacePass.
                if (!validation.Passed)
                {
                    plan.LayerParams["sdHeroFxMultiPassNotTrusted"] = 1d;
                    plan.LayerParams["sdHeroFxMultiPassGateFail"] = 1d;
                }
            }
        }

        Log.Debug(
            "[HEROFX_MULTIPASS_RUNTIME_VALIDATE] Owner={Owner} Source={Source} Plans={Plans} Passed={Passed} Reason={Reason} SequenceHash={SequenceHash} OutputHash={OutputHash} DependencyHash={DependencyHash}",
            ownerEffectId ?? "<none>",
            source,
            plans?.Count ?? 0,
            validation.Passed,
            validation.Reason,
            validation.SequenceHash,
            validation.OutputHash,
            validation.DependencyHash);

        // The debug exporter gets the same parameter sequence and validation result that were
        // logged above.
        HeroFxGraphV2MultiPassDebugExporter.TryExportRuntimePlan(ownerEffectId, source, plans?.Select(p => p.LayerParams), validation);
        return validation;
    }

    private static GpuKernelSurfacePass CreateHeroFxMultiPassSurfacePass(
        StackLayerRuntimePlan plan,
        string kernelSuffix,
        byte[] constantBuffer,
        string effectId,
        int activeSequenceIndex,
        string source)
    {
        // Plans without the multi-pass contract get the plain three-argument pass with no index,
        // role or output metadata.
        if (!IsHeroFxSemanticMultiPassPlan(plan))
            return new GpuKernelSurfacePass(kernelSuffix, constantBuffer, effectId);

        Dictionary<string, double> values = plan.LayerParams;
        // The pass index comes from the runtime key, then the contract key, then the caller's
        // activeSequenceIndex, rounded to the nearest integer.
        int passIndex = (int)Math.Round(Get(values, "sdHeroFxRuntimePassIndex", Get(values, "sdHeroFxMultiPassPassIndex", activeSequenceIndex)));
        int role = (int)Math.Round(Get(values, "sdHeroFxMultiPassRole", Get(values, "sdHeroFxPassRole", 0d)));
        int outputKind = (int)Math.Round(Get(values, "sdHeroFxMultiPassOutputKind", 0d));
        double outputHash = Get(values, "sdHeroFxMultiPassPassOutputHash", Get(values, "sdHeroFxPassOutputHash", 0d));
        // Debug export is requested either by the explicit on-fail flag or because validation
        // marked the plan as not trusted.
        bool debugExport = Get(values, "sdHeroFxMultiPassDebugExportOnFail", 0d) >= 0.5 ||
                           Get(values, "sdHeroFxMultiPassNotTrusted", 0d) >= 0.5;

        // One log line per source, effect, pass index and role every 10 seconds; suppressed counts
        // are discarded here.
        string logKey = "HEROFX_MULTIPASS_SURFACE_PASS|" + source + "|" + effectId + "|" + passIndex + "|" + role;
        if (LogThrottle.ShouldLog(logKey, TimeSpan.FromSeconds(10), out _))
        {
            Log.Debug(
                "[HEROFX_MULTIPASS_SURFACE_PASS] Source={Source} Effect={EffectId} PassIndex={PassIndex} Role={Role} OutputKind={OutputKind} OutputHash={OutputHash} Start={Start:F3} End={End:F3}",
                source,
                effectId,
                passIndex,
                role,
                outputKind,
                outputHash,
                plan.StartSec,
                plan.EndSec);
        }

        return new GpuKernelSurfacePass(
            kernelSuffix,
            constantBuffer,
            effectId,
            passIndex,
            role,
            outputKind,
            outputHash,
            true,
            true,
            debugExport);
    }
}

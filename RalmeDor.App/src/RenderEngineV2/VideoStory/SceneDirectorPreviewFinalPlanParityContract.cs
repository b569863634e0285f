/*
 * Computes integer-valued fingerprints of a scene effect's plan and stamps them onto the preview
 * render and onto each final layer, so the final pass can report whether it renders the plan the
 * preview showed. StampPreviewPlan writes the preview hashes into the parameter dictionary and
 * into the event's metadata and string params. StampFinalPlan and StampFinalLayerFromSegment later
 * read those stamps back, recompute the same hashes from their own inputs, and write match flags.
 * All three go through BuildLayerPlanHash, BuildEventSetHash, BuildExpectedLayerSetHash and
 * BuildSupportBundleHash, which all feed StableOrdinalIgnoreCaseHash. A hash of 0 means "absent"
 * throughout, which is why reads pick the first positive value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

/// <summary>
/// Holds no state. Every method reads only its arguments and the fixed key lists below.
/// </summary>
internal static class SceneDirectorPreviewFinalPlanParityContract
{
    /// <summary>
    /// Forms the first segment of every plan, event-set and layer-set hash input. Changing it
    /// changes all of those hashes, so stamps made under the old value will no longer match freshly
    /// computed ones.
    /// </summary>
    public const string ContractVersion = "SD_PREVIEW_FINAL_PLAN_PARITY_V2";

    /// <summary>
    /// Every number is formatted and parsed with the invariant culture, so the hash input text is
    /// the same whatever the machine's locale.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Whitelist of parameter keys that feed the support bundle hash. Keys outside this list never
    /// affect it, and keys absent from a dictionary are skipped rather than counted as zero.
    /// </summary>
    private static readonly string[] SupportKeys =
    {
        "sdSupportStructureField", "sdSupportEnergyPathField", "sdSupportDepthField", "sdSupportMaterialField",
        "sdSupportLightReactionField", "sdSupportAtmosphereField", "sdSupportShadowAnchorField", "sdSupportHighlightSeamField",
        "sdSupportTemporalField", "sdSupportImageFusion", "sdSupportMaskSuppression", "sdSupportLayerSeparation",
        "sdHeroFxBadImage", "sdHeroFxSafePathMode", "sdHeroFxSafeGlintMode", "sdHeroFxMaxAffectedPixelsPercent",
        "sdHeroFxSupportCoreV2", "sdHeroFxSupportSnapshotHash", "sdHeroFxStructureMapHash", "sdHeroFxEnergyRouteHash",
        "sdHeroFxEnergyPathGraphHash", "sdHeroFxEnergyPathNodeHash", "sdHeroFxEnergyPathEdgeHash", "sdHeroFxActiveArcHash",
        "sdHeroFxEnergyPathQuality", "sdHeroFxEnergyPathFailureReason", "sdHeroFxEnergyPathConfidence", "sdHeroFxEnergyPathNodeCount",
        "sdHeroFxEnergyPathEdgeCount", "sdHeroFxActiveArcCount", "sdHeroFxCrawlTimelineReady", "sdHeroFxRouteOnlyVisibleInfluence",
        "sdHeroFxMaterialClusterHash", "sdHeroFxMaterialReactionGraphHash", "sdHeroFxMaterialActiveGlintHash",
        "sdHeroFxMaterialClassHash", "sdHeroFxMaterialTimelineHash", "sdHeroFxMaterialReactionQuality",
        "sdHeroFxMaterialReactionFailureReason", "sdHeroFxMaterialReactionConfidence", "sdHeroFxMaterialPrimaryClass",
        "sdHeroFxMaterialSafeGlintOnly", "sdHeroFxMaterialNoReactionTinyGlintOnly", "sdHeroFxActiveGlintCount",
        "sdHeroFxActiveGlintUsableCount", "sdHeroFxUnstableLightActiveGlintCount", "sdHeroFxUnstableLightMaterialQuality",
        "sdHeroFxUnstableLightAreaWashGuard", "sdHeroFxMaterialGraphHash", "sdHeroFxMaterialGraphQuality",
        "sdHeroFxMaterialGraphFailureReason", "sdHeroFxMaterialGraphConfidence", "sdHeroFxMaterialGraphPrimaryClass",
        "sdHeroFxMaterialGraphClusterHash", "sdHeroFxMaterialGraphActiveGlintHash", "sdHeroFxMaterialGraphClassHash",
        "sdHeroFxMaterialGraphTimelineHash", "sdHeroFxMaterialGraphUsable", "sdHeroFxMaterialGraphSafeGlintOnly",
        "sdHeroFxContactEmitterHash", "sdHeroFxGazePathHash", "sdHeroFxSupportCoreJobReady", "sdHeroFxStructureCandidateCount",
        "sdHeroFxEnergyRouteCount", "sdHeroFxMaterialClusterCount", "sdHeroFxContactEmitterCount", "sdHeroFxGazeWaypointCount",
        "sdHeroFxPowerSurgeHasRoutes", "sdHeroFxUnstableLightHasMaterialClusters", "sdHeroFxDustBurstHasContactEmitters",
        "sdHeroFxAttentionSweepHasGazePath", "sdHeroFxRevealPulseHasRevealStructure", "sdHeroFxSupportCoreGateFail",
        "sdHeroFxSupportCoreNeedsSafeMode", "sdHeroFxPointSeedOnly", "sdHeroFxAnalysisSearchRadius",
        "sdHeroFxVisibleInfluenceRadius", "sdHeroFxGraphResolverV2", "sdHeroFxEvidenceDrivenResolver",
        "sdHeroFxGraphResolverInputHash", "sdHeroFxCoreEvidenceHash", "sdHeroFxPassPlanHash", "sdHeroFxPassDependencyHash",
        "sdHeroFxPassOutputContractHash", "sdHeroFxPassEvidenceComplete", "sdHeroFxPassSafeFallbackCount",
        "sdHeroFxPassLevelDiagnosticReady", "sdHeroFxBuilderMustNotReinterpretPassPlan", "sdHeroFxGraphLevelParityRequired",
        "sdHeroFxPassEvidenceHash", "sdHeroFxPassOutputHash", "sdHeroFxPassEvidenceSatisfied", "sdHeroFxPassEvidenceMissing",
        "sdHeroFxPassRequiredEvidenceMask", "sdHeroFxPassOutputMask", "sdHeroFxPassDependencyMask"
    };

    /// <summary>
    /// Builds a cache key string that changes whenever the event's authoring plan, target, effect,
    /// edit time or stack order changes. The plan hash comes from the authority contract rather
    /// than from BuildLayerPlanHash, so this key is independent of the parity hashes stamped below.
    /// </summary>
    public static string BuildPreviewCacheRevisionKey(
        SceneDirectorLocalEffectEvent? sceneEvent,
        SceneDirectorTargetBinding? target,
        string? effectId)
    {
        // Every call without an event gets the same constant key.
        if (sceneEvent == null)
            return "parity:no-event";

        var targetHash = SceneDirectorFinalAuthorityContract.BuildTargetHash(target);
        var actualPlanHash = SceneDirectorFinalAuthorityContract.BuildAuthoringPlanHash(
            sceneEvent,
            target,
            sceneEvent.StartTimeSeconds,
            sceneEvent.EndTimeSeconds,
            effectId);

        // The event id uses the "N" format (no hyphens). The target hash string is hashed again
        // here so it is stored as a number.
        return string.Join("|",
            "parity-v2",
            sceneEvent.EventId.ToString("N"),
            Normalize(effectId),
            actualPlanHash.ToString("0", Invariant),
            StableOrdinalIgnoreCaseHash(targetHash).ToString(Invariant),
            sceneEvent.UpdatedAtUtc.Ticks.ToString(Invariant),
            sceneEvent.StackOrder.ToString(Invariant));
    }

    /// <summary>
    /// Computes the preview plan hash for a single layer and stamps it in four places. The four
    /// places are the values dictionary, the event's numeric metadata, its string metadata and its
    /// string params, so a later final stamp can find it in whichever of them survives. Returns the
    /// plan hash, or 0 when the event or values are null, in which case nothing is written.
    /// </summary>
    public static double StampPreviewPlan(
        SceneDirectorLocalEffectEvent? sceneEvent,
        SceneDirectorTargetBinding? target,
        Dictionary<string, double>? values,
        double previewDurationSeconds,
        double frameRate,
        string? effectId)
    {
        if (sceneEvent == null || values == null)
            return 0;

        var targetHash = SceneDirectorFinalAuthorityContract.BuildTargetHash(target);
        var supportHash = BuildSupportBundleHash(values);
        // The preview is always hashed as one layer: order 0, role "PreviewSingleLayer", covering
        // offsets 0 to 1 of the event's own start and end. A final layer's hash equals this one
        // only when it is built from those same fields and the same essential parameters.
        var actualPlanHash = BuildLayerPlanHash(
            sceneEvent.EventId.ToString("D"),
            effectId,
            targetHash,
            sceneEvent.StartTimeSeconds,
            sceneEvent.EndTimeSeconds,
            sceneEvent.StackOrder,
            0,
            "PreviewSingleLayer",
            0,
            1,
            supportHash,
            BuildEssentialParamFingerprint(values));
        // The event-set and layer-set hashes carry no layer fields, so every layer of one event
        // with the same times, stack order and support values shares them.
        var eventSetHash = BuildEventSetHash(sceneEvent.EventId.ToString("D"), effectId, targetHash,
            sceneEvent.StartTimeSeconds, sceneEvent.EndTimeSeconds, sceneEvent.StackOrder, supportHash);
        var layerSetHash = BuildExpectedLayerSetHash(sceneEvent.EventId.ToString("D"), effectId, targetHash,
            sceneEvent.StartTimeSeconds, sceneEvent.EndTimeSeconds, sceneEvent.StackOrder, supportHash);

        // The support bundle hash is taken before these writes, and none of these keys are in
        // SupportKeys, so stamping does not change the hash it records.
        values["sdHeroFxPreviewActualPlanHash"] = actualPlanHash;
        values["sdHeroFxPreviewSupportBundleHash"] = supportHash;
        values["sdHeroFxPreviewEventSetHash"] = eventSetHash;
        values["sdHeroFxPreviewLayerSetHash"] = layerSetHash;
        // Fixed proxy size of 360 by 640. A frame rate that is not positive falls back to 12, and
        // a negative duration is stored as 0.
        values["sdHeroFxPreviewProxyWidth"] = 360;
        values["sdHeroFxPreviewProxyHeight"] = 640;
        values["sdHeroFxPreviewFrameRate"] = frameRate > 0 ? frameRate : 12;
        values["sdHeroFxPreviewDurationSeconds"] = Math.Max(0, previewDurationSeconds);
        values["sdHeroFxPreviewProofAvailable"] = 1;
        values["sdHeroFxPreviewFinalParityContract"] = 2;
        values["sdHeroFxSupportBundleHash"] = supportHash;
        values["sdHeroFxAuthoringEventSetHash"] = eventSetHash;
        values["sdHeroFxAuthoringLayerSetHash"] = layerSetHash;

        // Hashes are written as numbers to the numeric metadata and as integer text via FormatHash
        // to the string stores. This lets StampFinalPlan parse them back with the string overload
        // of Read.
        sceneEvent.ProjectionNumericMetadata["sdHeroFxPreviewActualPlanHash"] = actualPlanHash;
        sceneEvent.ProjectionNumericMetadata["sdHeroFxPreviewSupportBundleHash"] = supportHash;
        sceneEvent.ProjectionNumericMetadata["sdHeroFxPreviewEventSetHash"] = eventSetHash;
        sceneEvent.ProjectionNumericMetadata["sdHeroFxPreviewLayerSetHash"] = layerSetHash;
        sceneEvent.ProjectionNumericMetadata["sdHeroFxPreviewProofAvailable"] = 1;
        sceneEvent.ProjectionNumericMetadata["sdHeroFxPreviewFinalParityContract"] = 2;
        sceneEvent.ProjectionStringMetadata["SceneDirectorPreviewActualPlanHash"] = FormatHash(actualPlanHash);
        sceneEvent.ProjectionStringMetadata["SceneDirectorPreviewSupportBundleHash"] = FormatHash(supportHash);
        sceneEvent.ProjectionStringMetadata["SceneDirectorPreviewEventSetHash"] = FormatHash(eventSetHash);
        sceneEvent.ProjectionStringMetadata["SceneDirectorPreviewLayerSetHash"] = FormatHash(layerSetHash);
        sceneEvent.ProjectionStringMetadata["SceneDirectorPreviewProofAvailable"] = "true";
        sceneEvent.ProjectionStringMetadata["SceneDirectorPreviewFinalParityContract"] = ContractVersion;
        sceneEvent.StringParams["SceneDirectorPreviewActualPlanHash"] = FormatHash(actualPlanHash);
        sceneEvent.StringParams["SceneDirectorPreviewSupportBundleHash"] = FormatHash(supportHash);
        sceneEvent.StringParams["SceneDirectorPreviewEventSetHash"] = FormatHash(eventSetHash);
        sceneEvent.StringParams["SceneDirectorPreviewLayerSetHash"] = FormatHash(layerSetHash);

        return actualPlanHash;
    }

    /// <summary>
    /// Recomputes the plan hashes for one final layer and compares them with any preview stamp.
    /// Returns the final plan hash, or 0 without writing anything when the event or values are
    /// null. When metadata is null, a local dictionary is created, so the metadata writes below are
    /// not visible to the caller.
    /// </summary>
    public static double StampFinalPlan(
        SceneDirectorEventBase? sceneEvent,
        SceneDirectorTargetBinding? target,
        Dictionary<string, double>? values,
        Dictionary<string, string>? metadata,
        double startSeconds,
        double endSeconds,
        string? effectId,
        int layerOrder,
        string? layerRole,
        double startOffsetNormalized,
        double endOffsetNormalized)
    {
        if (sceneEvent == null || values == null)
            return 0;
        metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var targetHash = SceneDirectorFinalAuthorityContract.BuildTargetHash(target);
        var supportHash = BuildSupportBundleHash(values);
        // Uses the caller's start and end seconds rather than the event's. With the same times,
        // layer order 0, role "PreviewSingleLayer", offsets 0 and 1 and unchanged essential
        // parameters, this reproduces the preview hash.
        var actualPlanHash = BuildLayerPlanHash(
            sceneEvent.EventId.ToString("D"),
            effectId,
            targetHash,
            startSeconds,
            endSeconds,
            sceneEvent.StackOrder,
            layerOrder,
            layerRole,
            startOffsetNormalized,
            endOffsetNormalized,
            supportHash,
            BuildEssentialParamFingerprint(values));
        var eventSetHash = BuildEventSetHash(sceneEvent.EventId.ToString("D"), effectId, targetHash,
            startSeconds, endSeconds, sceneEvent.StackOrder, supportHash);
        var layerSetHash = BuildExpectedLayerSetHash(sceneEvent.EventId.ToString("D"), effectId, targetHash,
            startSeconds, endSeconds, sceneEvent.StackOrder, supportHash);

        // Looks for the preview hash in the values, then the metadata, then the event's numeric
        // metadata, then the event's string metadata, and takes the first positive one. Zero,
        // missing, unparseable or non-finite entries fall through to the next source.
        var previewActualHash = FirstPositive(
            Read(values, "sdHeroFxPreviewActualPlanHash"),
            Read(metadata, "SceneDirectorPreviewActualPlanHash"),
            Read(sceneEvent.ProjectionNumericMetadata, "sdHeroFxPreviewActualPlanHash"),
            Read(sceneEvent.ProjectionStringMetadata, "SceneDirectorPreviewActualPlanHash"));
        var previewSupportHash = FirstPositive(
            Read(values, "sdHeroFxPreviewSupportBundleHash"),
            Read(metadata, "SceneDirectorPreviewSupportBundleHash"),
            Read(sceneEvent.ProjectionNumericMetadata, "sdHeroFxPreviewSupportBundleHash"),
            Read(sceneEvent.ProjectionStringMetadata, "SceneDirectorPreviewSupportBundleHash"));
        var previewEventSetHash = FirstPositive(
            Read(values, "sdHeroFxPreviewEventSetHash"),
            Read(metadata, "SceneDirectorPreviewEventSetHash"),
            Read(sceneEvent.ProjectionNumericMetadata, "sdHeroFxPreviewEventSetHash"),
            Read(sceneEvent.ProjectionStringMetadata, "SceneDirectorPreviewEventSetHash"));
        var previewLayerSetHash = FirstPositive(
            Read(values, "sdHeroFxPreviewLayerSetHash"),
            Read(metadata, "SceneDirectorPreviewLayerSetHash"),
            Read(sceneEvent.ProjectionNumericMetadata, "sdHeroFxPreviewLayerSetHash"),
            Read(sceneEvent.ProjectionStringMetadata, "SceneDirectorPreviewLayerSetHash"));
        // Flags a missing preview stamp only for user-owned events. The flag is only set here,
        // never reset to 0, so a stale 1 in values stays.
        if (previewActualHash <= 0 && IsUserOwned(sceneEvent, values, metadata))
            values["sdHeroFxMissingPreviewPlanProof"] = 1;

        values["sdHeroFxFinalActualPlanHash"] = actualPlanHash;
        values["sdHeroFxFinalSupportBundleHash"] = supportHash;
        values["sdHeroFxSupportBundleHash"] = supportHash;
        values["sdHeroFxFinalEventSetHash"] = eventSetHash;
        values["sdHeroFxFinalLayerSetHash"] = layerSetHash;
        values["sdHeroFxFinalProofAvailable"] = 1;
        values["sdHeroFxPreviewFinalParityContract"] = 2;
        // Hashes are whole numbers held in doubles, so a difference of at most 0.5 means the same
        // integer. A missing preview hash always gives 0, never a match.
        values["sdHeroFxPreviewFinalActualMatched"] = previewActualHash > 0 && Math.Abs(previewActualHash - actualPlanHash) <= 0.5 ? 1 : 0;
        values["sdHeroFxSupportBundleMatched"] = previewSupportHash > 0 && Math.Abs(previewSupportHash - supportHash) <= 0.5 ? 1 : 0;
        // Preview hashes found in any source are copied back into values and metadata, so later
        // readers of these dictionaries see them without consulting the event.
        if (previewActualHash > 0) values["sdHeroFxPreviewActualPlanHash"] = previewActualHash;
        if (previewSupportHash > 0) values["sdHeroFxPreviewSupportBundleHash"] = previewSupportHash;
        if (previewEventSetHash > 0) values["sdHeroFxPreviewEventSetHash"] = previewEventSetHash;
        if (previewLayerSetHash > 0) values["sdHeroFxPreviewLayerSetHash"] = previewLayerSetHash;

        // Final hashes are always written to metadata. Preview hashes are written only when one
        // was found, so an earlier value stays in place when none was.
        metadata["SceneDirectorFinalActualPlanHash"] = FormatHash(actualPlanHash);
        metadata["SceneDirectorFinalSupportBundleHash"] = FormatHash(supportHash);
        metadata["SceneDirectorFinalEventSetHash"] = FormatHash(eventSetHash);
        metadata["SceneDirectorFinalLayerSetHash"] = FormatHash(layerSetHash);
        metadata["SceneDirectorFinalProofAvailable"] = "true";
        metadata["SceneDirectorPreviewFinalParityContract"] = ContractVersion;
        if (previewActualHash > 0) metadata["SceneDirectorPreviewActualPlanHash"] = FormatHash(previewActualHash);
        if (previewSupportHash > 0) metadata["SceneDirectorPreviewSupportBundleHash"] = FormatHash(previewSupportHash);
        if (previewEventSetHash > 0) metadata["SceneDirectorPreviewEventSetHash"] = FormatHash(previewEventSetHash);
        if (previewLayerSetHash > 0) metadata["SceneDirectorPreviewLayerSetHash"] = FormatHash(previewLayerSetHash);
        return actualPlanHash;
    }

    /// <summary>
    /// Final-layer stamping for a segment that has no event object. The event id, target hash and
    /// user ownership come from the metadata and values dictionaries instead. Does nothing when
    /// segment or values are null, and skips the metadata writes when metadata is null.
    /// </summary>
    public static void StampFinalLayerFromSegment(
        VideoStoryEffectSegment? segment,
        Dictionary<string, double>? values,
        Dictionary<string, string>? metadata,
        string? effectId,
        int layerOrder,
        string? layerRole,
        double startOffsetNormalized,
        double endOffsetNormalized)
    {
        if (segment == null || values == null)
            return;

        // A missing key gives an empty id or target. Both are hashed as empty text, and that still
        // yields a nonzero hash because of the fixed segments around it. For the plan hash to
        // equal the preview's, the stored id must use the same "D" layout the preview used.
        var eventId = ReadString(metadata, "SceneDirectorEventId");
        var targetHash = ReadString(metadata, "SceneDirectorTargetHash");
        // Negative segment lengths count as zero duration.
        var supportHash = BuildSupportBundleHash(values);
        var duration = Math.Max(0, segment.EndSeconds - segment.StartSeconds);
        // Maps the normalized offsets onto the segment's time range. For a 10 to 14 s segment with
        // offsets 0.25 and 0.75, the duration is 4, so start is 11 and end is 13. An end offset
        // below the start offset is raised to the start offset.
        var start = segment.StartSeconds + duration * Clamp01(startOffsetNormalized);
        var end = segment.StartSeconds + duration * Clamp01(Math.Max(endOffsetNormalized, startOffsetNormalized));
        // An empty window, such as offsets 0.8 and 0.3 on that segment (both giving 13.2), is
        // stretched to end at the segment end (14). If the segment end is also not past the start,
        // end stays equal to start.
        if (end <= start)
            end = Math.Max(segment.EndSeconds, start);

        // The plan hash uses the layer's own sub-window and the raw offsets, which
        // BuildLayerPlanHash clamps. The stack order is read from values and rounded, and it
        // becomes 0 when the key is missing.
        var actualPlanHash = BuildLayerPlanHash(
            eventId,
            effectId,
            targetHash,
            start,
            end,
            (int)Math.Round(Read(values, "sceneDirectorStackOrder")),
            layerOrder,
            layerRole,
            startOffsetNormalized,
            endOffsetNormalized,
            supportHash,
            BuildEssentialParamFingerprint(values));
        // The event-set and layer-set hashes use the whole segment range, not the layer window, so
        // all layers cut from one segment share them.
        var eventSetHash = BuildEventSetHash(eventId, effectId, targetHash,
            segment.StartSeconds, segment.EndSeconds, (int)Math.Round(Read(values, "sceneDirectorStackOrder")), supportHash);
        var layerSetHash = BuildExpectedLayerSetHash(eventId, effectId, targetHash,
            segment.StartSeconds, segment.EndSeconds, (int)Math.Round(Read(values, "sceneDirectorStackOrder")), supportHash);
        // Only values and metadata are searched here, in that order, since there is no event to
        // fall back on.
        var previewActualHash = FirstPositive(
            Read(values, "sdHeroFxPreviewActualPlanHash"),
            Read(metadata, "SceneDirectorPreviewActualPlanHash"));
        var previewSupportHash = FirstPositive(
            Read(values, "sdHeroFxPreviewSupportBundleHash"),
            Read(metadata, "SceneDirectorPreviewSupportBundleHash"));
        var previewEventSetHash = FirstPositive(
            Read(values, "sdHeroFxPreviewEventSetHash"),
            Read(metadata, "SceneDirectorPreviewEventSetHash"));
        var previewLayerSetHash = FirstPositive(
            Read(values, "sdHeroFxPreviewLayerSetHash"),
            Read(metadata, "SceneDirectorPreviewLayerSetHash"));

        values["sdHeroFxFinalActualPlanHash"] = actualPlanHash;
        values["sdHeroFxFinalSupportBundleHash"] = supportHash;
        values["sdHeroFxSupportBundleHash"] = supportHash;
        values["sdHeroFxFinalEventSetHash"] = eventSetHash;
        values["sdHeroFxFinalLayerSetHash"] = layerSetHash;
        values["sdHeroFxFinalProofAvailable"] = 1;
        values["sdHeroFxPreviewFinalParityContract"] = 2;
        values["sdHeroFxPreviewFinalActualMatched"] = previewActualHash > 0 && Math.Abs(previewActualHash - actualPlanHash) <= 0.5 ? 1 : 0;
        values["sdHeroFxSupportBundleMatched"] = previewSupportHash > 0 && Math.Abs(previewSupportHash - supportHash) <= 0.5 ? 1 : 0;
        // Here the missing-proof flag depends only on the numeric "sceneDirectorUserOwned" entry.
        // The metadata flag and the event checks used by IsUserOwned are not consulted.
        if (previewActualHash > 0)
            values["sdHeroFxPreviewActualPlanHash"] = previewActualHash;
        else if (Read(values, "sceneDirectorUserOwned") >= 0.5)
            values["sdHeroFxMissingPreviewPlanProof"] = 1;
        if (previewSupportHash > 0)
            values["sdHeroFxPreviewSupportBundleHash"] = previewSupportHash;
        if (previewEventSetHash > 0)
            values["sdHeroFxPreviewEventSetHash"] = previewEventSetHash;
        if (previewLayerSetHash > 0)
            values["sdHeroFxPreviewLayerSetHash"] = previewLayerSetHash;

        if (metadata != null)
        {
            metadata["SceneDirectorFinalActualPlanHash"] = FormatHash(actualPlanHash);
            metadata["SceneDirectorFinalSupportBundleHash"] = FormatHash(supportHash);
            metadata["SceneDirectorFinalEventSetHash"] = FormatHash(eventSetHash);
            metadata["SceneDirectorFinalLayerSetHash"] = FormatHash(layerSetHash);
            metadata["SceneDirectorFinalProofAvailable"] = "true";
            metadata["SceneDirectorPreviewFinalParityContract"] = ContractVersion;
            if (previewActualHash > 0) metadata["SceneDirectorPreviewActualPlanHash"] = FormatHash(previewActualHash);
            if (previewSupportHash > 0) metadata["SceneDirectorPreviewSupportBundleHash"] = FormatHash(previewSupportHash);
            if (previewEventSetHash > 0) metadata["SceneDirectorPreviewEventSetHash"] = FormatHash(previewEventSetHash);
            if (previewLayerSetHash > 0) metadata["SceneDirectorPreviewLayerSetHash"] = FormatHash(previewLayerSetHash);
        }
    }

    /// <summary>
    /// Hashes the whitelisted support values present in the dictionary. Returns 0 when the
    /// dictionary is null or empty, or when none of the keys has a finite value.
    /// </summary>
    public static double BuildSupportBundleHash(IDictionary<string, double>? values)
    {
        if (values == null || values.Count == 0)
            return 0;
        var parts = new List<string>();
        foreach (var key in SupportKeys)
        {
            // Missing keys and NaN or infinite values are skipped entirely, so they leave the hash
            // unchanged rather than adding an entry.
            if (!values.TryGetValue(key, out var value) || !double.IsFinite(value))
                continue;
            // Rounded to five decimals, so values differing only beyond that hash the same. For
            // example, 0.123456 is written as "sdSupportDepthField=0.12346".
            parts.Add(key + "=" + Math.Round(value, 5).ToString("0.00000", Invariant));
        }

        // Sorting the parts makes the hash independent of the order of SupportKeys.
        return parts.Count == 0
            ? 0
            : StableOrdinalIgnoreCaseHash(string.Join(
                ";",
                parts.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Event-level hash over identity, times and support bundle. Times are rounded to four
    /// decimals. A start of 1.23456 becomes "1.2346".
    /// </summary>
    public static double BuildEventSetHash(
        string? eventId,
        string? effectId,
        string? targetHash,
        double startSeconds,
        double endSeconds,
        int stackOrder,
        double supportBundleHash)
    {
        // The support hash is written as integer text. Null or blank ids contribute empty text
        // between the separators.
        return StableOrdinalIgnoreCaseHash(string.Join("|",
            ContractVersion,
            "EventSet",
            Normalize(eventId),
            Normalize(effectId),
            Normalize(targetHash),
            Math.Round(startSeconds, 4).ToString("0.0000", Invariant),
            Math.Round(endSeconds, 4).ToString("0.0000", Invariant),
            stackOrder.ToString(Invariant),
            supportBundleHash.ToString("0", Invariant)));
    }

    /// <summary>
    /// Takes the same fields as BuildEventSetHash. The "ExpectedLayerSet" tag is the only
    /// difference, and it keeps the two results distinct for equal inputs.
    /// </summary>
    public static double BuildExpectedLayerSetHash(
        string? eventId,
        string? effectId,
        string? targetHash,
        double startSeconds,
        double endSeconds,
        int stackOrder,
        double supportBundleHash)
    {
        return StableOrdinalIgnoreCaseHash(string.Join("|",
            ContractVersion,
            "ExpectedLayerSet",
            Normalize(eventId),
            Normalize(effectId),
            Normalize(targetHash),
            Math.Round(startSeconds, 4).ToString("0.0000", Invariant),
            Math.Round(endSeconds, 4).ToString("0.0000", Invariant),
            stackOrder.ToString(Invariant),
            supportBundleHash.ToString("0", Invariant)));
    }

    /// <summary>
    /// Per-layer hash. It adds the layer order, role, clamped offsets and the essential parameter
    /// fingerprint to the event-level fields, so a change to any of them gives a different hash.
    /// </summary>
    public static double BuildLayerPlanHash(
        string? eventId,
        string? effectId,
        string? targetHash,
        double startSeconds,
        double endSeconds,
        int stackOrder,
        int layerOrder,
        string? layerRole,
        double startOffsetNormalized,
        double endOffsetNormalized,
        double supportBundleHash,
        string? paramsFingerprint)
    {
        return StableOrdinalIgnoreCaseHash(string.Join("|",
            ContractVersion,
            Normalize(eventId),
            Normalize(effectId),
            Normalize(targetHash),
            Math.Round(startSeconds, 4).ToString("0.0000", Invariant),
            Math.Round(endSeconds, 4).ToString("0.0000", Invariant),
            stackOrder.ToString(Invariant),
            layerOrder.ToString(Invariant),
            Normalize(layerRole),
            Math.Round(Clamp01(startOffsetNormalized), 5).ToString("0.00000", Invariant),
            Math.Round(Clamp01(endOffsetNormalized), 5).ToString("0.00000", Invariant),
            supportBundleHash.ToString("0", Invariant),
            Normalize(paramsFingerprint)));
    }

    /// <summary>
    /// Builds a fixed-order text of essential parameters. Every listed key always appears, and
    /// missing, NaN or infinite entries print as "0.00000", so an absent key and a zero value look
    /// the same. Returns empty text when the dictionary is null or empty, which the plan hash then
    /// uses as an empty segment.
    /// </summary>
    public static string BuildEssentialParamFingerprint(IDictionary<string, double>? values)
    {
        if (values == null || values.Count == 0)
            return string.Empty;

        var keys = new[]
        {
            "Intensity", "Spread", "centerX", "centerY", "radius", "sceneDirectorTargetKind",
            "sceneDirectorTargetWidth", "sceneDirectorTargetHeight", "sceneDirectorTargetRadius",
            "sdHeroFxFamily", "sdHeroFxPassRole", "sdHeroFxPassCount", "sdHeroFxSafePathMode",
            "sdHeroFxSafeGlintMode", "sdHeroFxMaxAffectedPixelsPercent", "sdHeroFxBadImage",
            "sdHeroFxSupportSnapshotHash", "sdHeroFxStructureMapHash", "sdHeroFxEnergyRouteHash",
            "sdHeroFxEnergyPathGraphHash", "sdHeroFxActiveArcHash", "sdHeroFxEnergyPathQuality",
            "sdHeroFxCrawlTimelineHash", "sdHeroFxActiveArcUsableCount", "sdHeroFxMaterialClusterHash",
            "sdHeroFxMaterialReactionGraphHash", "sdHeroFxMaterialActiveGlintHash", "sdHeroFxMaterialClassHash",
            "sdHeroFxMaterialTimelineHash", "sdHeroFxMaterialReactionQuality", "sdHeroFxMaterialReactionFailureReason",
            "sdHeroFxMaterialReactionConfidence", "sdHeroFxMaterialPrimaryClass", "sdHeroFxMaterialSafeGlintOnly",
            "sdHeroFxMaterialNoReactionTinyGlintOnly", "sdHeroFxActiveGlintCount", "sdHeroFxActiveGlintUsableCount",
            "sdHeroFxUnstableLightActiveGlintCount", "sdHeroFxUnstableLightMaterialQuality",
            "sdHeroFxUnstableLightAreaWashGuard", "sdHeroFxMaterialGraphHash", "sdHeroFxMaterialGraphQuality",
            "sdHeroFxMaterialGraphFailureReason", "sdHeroFxMaterialGraphConfidence",
            "sdHeroFxMaterialGraphPrimaryClass", "sdHeroFxMaterialGraphClusterHash", "sdHeroFxMaterialGraphActiveGlintHash",
            "sdHeroFxMaterialGraphClassHash", "sdHeroFxMaterialGraphTimelineHash", "sdHeroFxMaterialGraphUsable",
            "sdHeroFxMaterialGraphSafeGlintOnly", "sdHeroFxContactEmitterHash", "sdHeroFxGazePathHash",
            "sdHeroFxSupportCoreJobReady", "sdHeroFxSupportCoreNeedsSafeMode", "sdHeroFxPointSeedOnly",
            "sdHeroFxAnalysisSearchRadius", "sdHeroFxVisibleInfluenceRadius"
        };
        // Keys keep the array's order, so reordering this list changes every plan hash.
        return string.Join(";", keys.Select(k =>
        {
            var v = Read(values, k);
            return k + "=" + (double.IsFinite(v) ? Math.Round(v, 5).ToString("0.00000", Invariant) : "0.00000");
        }));
    }

    /// <summary>
    /// Case- and whitespace-insensitive 31-multiplier string hash starting from 23, returned as a
    /// non-negative integer in a double. Blank or null input returns 0. For example, "a" and " A "
    /// both become "A", giving 23 * 31 + 65 = 778.
    /// </summary>
    public static double StableOrdinalIgnoreCaseHash(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;
        // Multiplication wraps around on overflow instead of throwing.
        unchecked
        {
            var hash = 23;
            var normalized = text.Trim().ToUpperInvariant();
            foreach (var ch in normalized)
                hash = (hash * 31) + ch;
            // Math.Abs would throw on int.MinValue, so that one value is mapped to int.MaxValue
            // instead.
            return hash == int.MinValue ? int.MaxValue : Math.Abs(hash);
        }
    }

    /// <summary>
    /// Formats a hash as integer text with no decimals and no grouping, so it parses back with the
    /// string overload of Read.
    /// </summary>
    public static string FormatHash(double hash)
    {
        return Math.Round(hash, 0).ToString("0", Invariant);
    }

    /// <summary>
    /// An event counts as user-owned if any of three sources says so: the authority contract, a
    /// numeric flag of at least 0.5 in values, or a metadata flag that IsTrue accepts.
    /// </summary>
    private static bool IsUserOwned(
        SceneDirectorEventBase sceneEvent,
        IDictionary<string, double>? values,
        IDictionary<string, string>? metadata)
    {
        return SceneDirectorFinalAuthorityContract.IsUserFinalEvent(sceneEvent) ||
               Read(values, "sceneDirectorUserOwned") >= 0.5 ||
               IsTrue(ReadString(metadata, "SceneDirectorUserOwned"));
    }

    /// <summary>
    /// Returns the first finite value above zero in argument order, or 0 when there is none.
    /// </summary>
    private static double FirstPositive(params double[] values)
    {
        foreach (var value in values)
            if (double.IsFinite(value) && value > 0)
                return value;
        return 0;
    }

    /// <summary>
    /// Missing, NaN and infinite entries all read as 0, which callers treat as absent.
    /// </summary>
    private static double Read(IDictionary<string, double>? values, string key)
    {
        return values != null && values.TryGetValue(key, out var value) && double.IsFinite(value) ? value : 0;
    }

    /// <summary>
    /// Parses the stored text with the invariant culture. Unparseable, empty or non-finite text
    /// reads as 0.
    /// </summary>
    private static double Read(IDictionary<string, string>? values, string key)
    {
        return double.TryParse(ReadString(values, key), NumberStyles.Float, Invariant, out var value) && double.IsFinite(value)
            ? value
            : 0;
    }

    /// <summary>
    /// Turns a null dictionary, a missing key or a null value into empty text.
    /// </summary>
    private static string ReadString(IDictionary<string, string>? values, string key)
    {
        return values != null && values.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Accepts "true", "1", "yes" and "absolute", ignoring case. Anything else, including null, is
    /// false.
    /// </summary>
    private static bool IsTrue(string? value)
    {
        return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "absolute", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims surrounding whitespace but keeps case, since the hash uppercases later anyway.
    /// </summary>
    private static string Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// NaN and infinities become 0. Other values are limited to the range 0 to 1.
    /// </summary>
    private static double Clamp01(double value)
    {
        if (!double.IsFinite(value))
            return 0;
        return value < 0 ? 0 : value > 1 ? 1 : value;
    }
}

/*
 * Writes a JSON debug report for one card that sets each BeatFx effect event of a render package
 * beside the SceneDirector events it was projected into, and returns where the report landed.
 * Write is the only public entry point: it counts clip bindings, then has BuildEffectProof pair
 * each effect event with projected events through FindProjectedMatches and pick one representative
 * projected event. Nearly every proof field is read from that event's string and numeric parameter
 * maps through ReadBindingString and ReadBindingNumber, so a missing event yields empty strings,
 * zeros and false flags. A clip event passes only when a matched projected event carries a raw
 * video segment id, a media unit id and a group id. The JSON is written to a temp file and then
 * renamed into place; any failure is logged and reported as an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalmeDor.App.Features.BeatMusic.RenderSafety;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.BeatMusic.BeatFxPro;

/// <summary>
/// Stateless helper; the serializer options are the only data shared between calls, and they are
/// never modified after creation.
/// </summary>
internal static class BeatFxProVisualPlanDebugWriter
{
    /// <summary>
    /// Indented output keeps the report readable by hand; the options instance is created once and
    /// reused for every write.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Returns the full path of the written report, or an empty string if any step inside the try
    /// block throws, so callers must check for an empty result rather than catch.
    /// </summary>
    public static string Write(BeatMusicRenderPackage package, BeatMusicCardData data, IReadOnlyList<SceneDirectorLocalEffectEvent> projectedEvents)
    {
        // Everything, including folder resolution and serialization, runs inside the try so a
        // debug report can never stop the caller; failures only produce a warning log.
        try
        {
            // The folder comes from the shared debug path resolver, so the file sits beside the
            // package's other debug output and is overwritten on every call for the same folder.
            var path = Path.Combine(BeatMusicDebugPathResolver.ResolveDebugFolder(package), "beat_visual_plan.json");
            // Grouping before ToDictionary avoids the exception ToDictionary raises on duplicate
            // keys; when several projected events share an EventId, the first one in list order is
            // kept.
            var projectedById = projectedEvents.GroupBy(x => x.EventId).ToDictionary(x => x.Key, x => x.First());
            // Medium kind is compared without regard to case, so "clip" and "CLIP" also count; a
            // null MediumKind never matches.
            var clipEvents = package.EffectEvents.Where(e => string.Equals(e.MediumKind, "Clip", StringComparison.OrdinalIgnoreCase)).ToList();
            // A clip event counts as bound when at least one of its matched projected events
            // carries all three video binding ids; for example, four clip events with three bound
            // give 3 here.
            var clipEventsBound = clipEvents.Count(e => FindProjectedMatches(e, projectedEvents).Any(IsBoundToVideoSegment));
            // Every clip event is either bound or missing, so the two counts always add up to the
            // clip total (4 clip events, 3 bound gives 1 missing).
            var clipEventsMissing = clipEvents.Count - clipEventsBound;
            // The solo gate report is built from the card data and the same effect list; only its
            // counters are copied into the payload and the log line.
            var soloGateReport = BeatMusicSoloGateFilter.CreateReport(data, package.EffectEvents);

            // Anonymous object serialized as is, so the property names become the JSON keys.
            // userOnlyPlanPassed is true when the gate is inactive or every effect is user-owned,
            // which includes an empty effect list. clipBindingProof.passed is true with no clip
            // events or none missing: 4 clip events with 1 missing gives false. Slot rows are
            // copied field by field, and effects holds one proof per effect event in package
            // order.
            var payload = new
            {
                schemaState = "RalmeDor.BeatMusic.VisualPlan",
                schemaVersion = 5,
                cardId = package.CardId,
                variant = package.VariantName,
                targetDurationSeconds = package.TargetDurationSeconds,
                musicSegmentStartSeconds = package.MusicSegmentStartSeconds,
                musicSegmentEndSeconds = package.MusicSegmentEndSeconds,
                style = data.SelectedStyle,
                strength = data.SelectedStrength,
                beatFxEventCount = package.EffectEvents.Count,
                sceneDirectorProjectedEventCount = projectedEvents.Count,
                preparedVideoSlotCount = package.MediaSlots.Count(s => s.PreparedAsVideo),
                preparedClipSlotCount = package.MediaSlots.Count(s => string.Equals(s.OriginalKind, "Clip", StringComparison.OrdinalIgnoreCase)),
                userSoloGate = new
                {
                    active = soloGateReport.Active,
                    userOwnedInputCount = soloGateReport.UserOwnedInputCount,
                    keptUserOwnedCount = soloGateReport.KeptUserOwnedCount,
                    generatedInputCount = soloGateReport.GeneratedInputCount,
                    generatedSuppressedCount = soloGateReport.SuppressedGeneratedCount,
                    generatedSuppressedPassed = false,
                    userOnlyPlanPassed = !soloGateReport.Active || package.EffectEvents.All(x => x.IsUserOwned)
                },
                clipBindingProof = new
                {
                    clipEvents = clipEvents.Count,
                    clipEventsBound,
                    clipEventsMissing,
                    passed = clipEvents.Count == 0 || clipEventsMissing == 0,
                    rule = "Clip Beat-FX PASS requires RawVideoSegmentId, MediaUnitId and GroupId on projected SceneDirector event."
                },
                clipSegments = package.MediaSlots.Select(s => new
                {
                    label = s.Label,
                    originalKind = s.OriginalKind,
                    renderKind = s.RenderKind,
                    preparedAsVideo = s.PreparedAsVideo,
                    sourceOffsetApplied = s.SourceOffsetApplied,
                    rawVideoSegmentId = s.RawVideoSegmentId,
                    mediaUnitId = s.MediaUnitId,
                    groupId = s.GroupId,
                    videoBindingState = s.VideoBindingState,
                    hasVideoBindingIds = s.HasVideoBindingIds,
                    videoBindingKind = s.VideoBindingKind,
                    timelineStartSeconds = s.TimelineStartSeconds,
                    timelineEndSeconds = s.TimelineEndSeconds,
                    sourceInSeconds = s.SourceInSeconds,
                    sourceOutSeconds = s.SourceOutSeconds,
                    clipMotionIntensity = s.ClipMotionIntensity,
                    clipActionPeakSeconds = s.ClipActionPeakSeconds,
                    clipDropAlignmentConfidence = s.ClipDropAlignmentConfidence,
                    state = s.State,
                    reason = s.Reason
                }).ToList(),
                effects = package.EffectEvents.Select(e => BuildEffectProof(e, projectedById, projectedEvents)).ToList()
            };

            // The temp file sits beside the target, so the later move stays within one folder.
            var tmp = path + ".tmp";
            // The JSON is serialized and written completely to the temp file before the target is
            // touched, so the target never holds a partly written payload.
            File.WriteAllText(tmp, JsonSerializer.Serialize(payload, JsonOptions));
            // File.Move without the overwrite flag throws when the destination exists, so an older
            // report is deleted first.
            if (File.Exists(path)) File.Delete(path);
            // Once this rename succeeds, the report at the returned path holds the new payload.
            File.Move(tmp, path);
            // The success log repeats the headline counters, with bound and total clip events
            // shown as a ratio, so a run can be checked without opening the file.
            Serilog.Log.Information("[BEAT_FX_PRO_VISUAL_PLAN_OK] Path={Path} Events={Events} Projected={Projected} ClipBindings={Bound}/{ClipEvents} Missing={Missing} SoloGate={SoloGate} GeneratedSuppressed={Suppressed}",
                path,
                package.EffectEvents.Count,
                projectedEvents.Count,
                clipEventsBound,
                clipEvents.Count,
                clipEventsMissing,
                soloGateReport.Active,
                soloGateReport.SuppressedGeneratedCount);
            // Reached only after the file has been moved into place.
            return path;
        }
        catch (Exception ex)
        {
            // The card id in the warning ties the failure to its package, because the caller only
            // receives an empty string.
            Serilog.Log.Warning(ex, "[BEAT_FX_PRO_VISUAL_PLAN_FAIL] Card={CardId}", package.CardId);
            // An empty string is the failure signal; no partial path is returned.
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds one proof row per effect event. The row records the representative projected event's
    /// parameters, whether the event reached SceneDirector, and a status that depends on ownership
    /// and medium.
    /// </summary>
    private static object BuildEffectProof(BeatFxProEvent e, Dictionary<Guid, SceneDirectorLocalEffectEvent> projectedById, IReadOnlyList<SceneDirectorLocalEffectEvent> projectedEvents)
    {
        // May be empty, in which case local below ends up null and every parameter read falls back
        // to empty or zero.
        var matches = FindProjectedMatches(e, projectedEvents);
        // exact is set only when some projected event has this EventId. Those events are also the
        // direct tier of FindProjectedMatches, so exact is then the first entry of matches.
        projectedById.TryGetValue(e.EventId, out var exact);
        // Preference order: the first match bound to a video segment, then the event with the same
        // id, then any match. The bound match comes first so that the binding ids reported below
        // come from a segment-bound event when one exists.
        var local = matches.FirstOrDefault(IsBoundToVideoSegment) ?? exact ?? matches.FirstOrDefault();
        // The event's own Projected flag counts too, so an event can be reported as projected even
        // when no projected event matched and local is null.
        var projected = e.Projected || exact is not null || matches.Count > 0;
        // The raw segment id exists only in the parameter maps, while media unit and group ids
        // prefer the typed properties and fall back to the maps.
        var rawVideoSegmentId = ReadBindingString(local, "RawVideoSegmentId");
        // Only a null property falls through to the map lookup; a non-null property value is used
        // as is.
        var mediaUnitId = local?.MediaUnitId ?? ReadBindingString(local, "MediaUnitId");
        var groupId = local?.GroupId ?? ReadBindingString(local, "GroupId");
        // The same three-id test as IsBoundToVideoSegment, applied here to the chosen local event.
        var hasBindingIds = !string.IsNullOrWhiteSpace(rawVideoSegmentId) && !string.IsNullOrWhiteSpace(mediaUnitId) && !string.IsNullOrWhiteSpace(groupId);
        // Uses the same case-insensitive "Clip" test as Write, so clip counts and per-event
        // statuses agree.
        var isClipEvent = string.Equals(e.MediumKind, "Clip", StringComparison.OrdinalIgnoreCase);
        // All segment-bound matches, not just the chosen one, are kept for the count and for the
        // per-segment proofs.
        var matchedVideoBinding = matches.Where(IsBoundToVideoSegment).ToList();
        // For user-owned events without a bound match, a status recorded on the projected event is
        // reported in place of a generic "MISSING".
        var bindingState = ReadBindingString(local, "BeatFxUserHeroBindingStatus");
        // User-owned events get "OK" as soon as any match is segment-bound, else the recorded
        // status or "MISSING". Other clip events get "PASS" only if projected and local holds all
        // three ids. Non-clip, non-user events get "NOT_REQUIRED". Example: a generated clip event
        // flagged Projected with no matches has a null local, so it gets "MISSING".
        var proofStatus = e.IsUserOwned
            ? matchedVideoBinding.Count > 0 ? "OK" : string.IsNullOrWhiteSpace(bindingState) ? "MISSING" : bindingState
            : isClipEvent
                ? projected && hasBindingIds ? "PASS" : "MISSING"
                : "NOT_REQUIRED";

        // Flags use ReadBindingNumber(...) >= 0.5, so a missing key reads 0 and comes out false.
        // pulseCalibration falls back to BeatFxStrength when the hero punch scale is not positive.
        // boundPart prefers the projected part when the anchor shockwave flag is set, otherwise
        // the user's part unless it is blank. committed and renderUptakePlanned are also set by
        // projection. renderBoundToSceneDirectorState needs "OK" for user events, binding ids for
        // clip events, and only projection for the rest.
        return new
        {
            eventId = e.EventId,
            family = e.Family,
            effectId = e.EffectId,
            displayName = e.DisplayName,
            time = e.StartTimeSeconds,
            peakTime = e.PeakTimeSeconds,
            endTime = e.EndTimeSeconds,
            duration = e.DurationSeconds,
            beatKind = e.BeatKind,
            role = e.Role,
            mediumKind = e.MediumKind,
            matchConfidence = e.MatchConfidence,
            strength = e.Strength,
            userStrengthLabel = e.UserStrengthLabel,
            userStrengthTier = e.UserStrengthTier,
            hasHeroPunchContract = ReadBindingNumber(local, "BeatFxHeroPunchContractV1"),
            heroPunchScale = ReadBindingNumber(local, "BeatFxHeroPunchScale"),
            heroVisibilityScale = ReadBindingNumber(local, "BeatFxHeroVisibilityScale"),
            heroRadiusScale = ReadBindingNumber(local, "BeatFxHeroRadiusScale"),
            heroFlashScale = ReadBindingNumber(local, "BeatFxHeroFlashScale"),
            heroDistortionScale = ReadBindingNumber(local, "BeatFxHeroDistortionScale"),
            heroParticleScale = ReadBindingNumber(local, "BeatFxHeroParticleScale"),
            heroAfterglowScale = ReadBindingNumber(local, "BeatFxHeroAfterglowScale"),
            heroVisibilityFloor = ReadBindingNumber(local, "BeatFxHeroVisibilityFloor"),
            heroPhoneReadability = ReadBindingNumber(local, "BeatFxHeroPhoneReadability"),
            heroPunchFamily = ReadBindingString(local, "BeatFxHeroPunchFamily"),
            pulseCalibration = ReadBindingNumber(local, "BeatFxHeroPunchScale") > 0 ? ReadBindingNumber(local, "BeatFxHeroPunchScale") : ReadBindingNumber(local, "BeatFxStrength"),
            strengthCalibration = ReadBindingNumber(local, "BeatFxStrength"),
            slamCalibration = ReadBindingNumber(local, "BeatFxSlam"),
            radiusCalibration = ReadBindingNumber(local, "radius"),
            hasAnchorShockwaveContract = ReadBindingNumber(local, "BeatFxAnchorShockwaveV1") >= 0.5,
            hasAnchorShockwaveCalibration = ReadBindingNumber(local, "BeatFxAnchorShockwaveCalibrationV1") >= 0.5,
            anchorShockwaveLocalOnly = ReadBindingNumber(local, "BeatFxAnchorShockwaveLocalOnly") >= 0.5,
            anchorShockwaveVisiblePctTarget = ReadBindingNumber(local, "BeatFxAnchorShockwaveVisiblePctTarget"),
            anchorShockwaveDebugProof = ReadBindingNumber(local, "BeatFxAnchorShockwaveDebugProof") >= 0.5,
            anchorShockwaveRadius = ReadBindingNumber(local, "BeatFxAnchorShockwaveRadius"),
            anchorX = ReadBindingNumber(local, "BeatFxAnchorX"),
            anchorY = ReadBindingNumber(local, "BeatFxAnchorY"),
            anchorContractVersion = ReadBindingNumber(local, "BeatFxAnchorContractVersion"),
            hasCoreSystemsABC_MasterA = ReadBindingNumber(local, "HeroFxCoreSystemsABC_MasterA") >= 0.5,
            coreSystemsState = ReadBindingString(local, "HeroFxCoreSystemsState"),
            coreMasterAGateScore = ReadBindingNumber(local, "HeroFxCoreMasterAGateScore"),
            hasAnchorTargetContractV2 = ReadBindingNumber(local, "HeroFxAnchorTargetContractV2") >= 0.5,
            anchorKind = ReadBindingString(local, "HeroFxAnchorKind"),
            anchorSource = ReadBindingString(local, "HeroFxAnchorSource"),
            anchorRadiusV2 = ReadBindingNumber(local, "HeroFxAnchorRadius"),
            anchorConfidenceV2 = ReadBindingNumber(local, "HeroFxAnchorConfidence"),
            poseTrackUsed = ReadBindingNumber(local, "HeroFxPoseTrackUsed") >= 0.5,
            perFrameAnchorAvailable = ReadBindingNumber(local, "HeroFxPerFrameAnchorAvailable") >= 0.5,
            hasGraphSpecV1 = ReadBindingNumber(local, "HeroFxGraphSpecV1") >= 0.5,
            graphId = ReadBindingString(local, "HeroFxGraphId"),
            qualityProfile = ReadBindingString(local, "HeroFxGraphQualityProfile"),
            enabledPassCount = ReadBindingNumber(local, "HeroFxGraphEnabledPassCount"),
            hasLocalFieldV1 = ReadBindingNumber(local, "HeroFxLocalFieldV1") >= 0.5,
            fieldRadius = ReadBindingNumber(local, "HeroFxFieldRadius"),
            fieldWidth = ReadBindingNumber(local, "HeroFxFieldWidth"),
            displacementMagnitude = ReadBindingNumber(local, "HeroFxDisplacementMagnitude"),
            refractionScale = ReadBindingNumber(local, "HeroFxRefractionScale"),
            affectedPixelsPctTarget = ReadBindingNumber(local, "HeroFxAffectedPixelsPctTarget"),
            fieldLocalOnly = ReadBindingNumber(local, "HeroFxLocalOnly") >= 0.5,
            globalWarpDisabled = ReadBindingNumber(local, "HeroFxGlobalWarpDisabled") >= 0.5,
            hasMasterC = ReadBindingNumber(local, "HeroFxMasterC") >= 0.5,
            surfaceGraphRuntimePlanned = ReadBindingNumber(local, "HeroFxSurfaceGraphRuntimePlanned") >= 0.5,
            fieldPassExecutedPlanned = ReadBindingNumber(local, "HeroFxFieldPassExecutedPlanned") >= 0.5,
            displacePassExecutedPlanned = ReadBindingNumber(local, "HeroFxDisplacePassExecutedPlanned") >= 0.5,
            refractLightPassExecutedPlanned = ReadBindingNumber(local, "HeroFxRefractLightPassExecutedPlanned") >= 0.5,
            particleGradePassExecutedPlanned = ReadBindingNumber(local, "HeroFxParticleGradePassExecutedPlanned") >= 0.5,
            compositePassExecutedPlanned = ReadBindingNumber(local, "HeroFxCompositePassExecutedPlanned") >= 0.5,
            zeroProtectionBypassedForField = ReadBindingNumber(local, "HeroFxZeroProtectionBypassedForField") >= 0.5,
            previewFinalParity = ReadBindingNumber(local, "HeroFxPreviewFinalParity") >= 0.5,
            coreSystemsGateScore = ReadBindingNumber(local, "HeroFxCoreSystemsABC_GateScore"),
            hasMasterD = ReadBindingNumber(local, "HeroFxMasterD") >= 0.5,
            materialAtlasV1 = ReadBindingNumber(local, "HeroFxMaterialAtlasV1") >= 0.5,
            materialAtlasBoundPlanned = ReadBindingNumber(local, "HeroFxMaterialAtlasBoundPlanned") >= 0.5,
            materialProfileResolved = ReadBindingNumber(local, "HeroFxMaterialProfileResolved") >= 0.5,
            materialProfileId = ReadBindingString(local, "HeroFxMaterialProfileId"),
            materialFamilyName = ReadBindingString(local, "HeroFxMaterialFamilyName"),
            materialFamily = ReadBindingNumber(local, "HeroFxMaterialFamily"),
            materialWeight = ReadBindingNumber(local, "HeroFxMaterialWeight"),
            materialParticleWeight = ReadBindingNumber(local, "HeroFxMaterialParticleWeight"),
            materialEdgeBreakup = ReadBindingNumber(local, "HeroFxMaterialEdgeBreakup"),
            materialGrainWeight = ReadBindingNumber(local, "HeroFxMaterialGrainWeight"),
            materialFlowWeight = ReadBindingNumber(local, "HeroFxMaterialFlowWeight"),
            materialOpacityCap = ReadBindingNumber(local, "HeroFxMaterialOpacityCap"),
            materialTileBase = ReadBindingNumber(local, "HeroFxMaterialTileBase"),
            materialTileAlt = ReadBindingNumber(local, "HeroFxMaterialTileAlt"),
            materialPassesUsingAtlas = ReadBindingNumber(local, "HeroFxMaterialPassesUsingAtlas"),
            materialFallbacks = ReadBindingNumber(local, "HeroFxMaterialFallbacks"),
            materialContributionPct = ReadBindingNumber(local, "HeroFxMaterialContributionPct"),
            materialMobileReadable = ReadBindingNumber(local, "HeroFxMaterialMobileReadable") >= 0.5,
            materialSystemD_GateScore = ReadBindingNumber(local, "HeroFxMaterialSystemD_GateScore"),
            firstClassAssetProof = BuildFirstClassAssetProof(local),
            hasMasterE = ReadBindingNumber(local, "HeroFxMasterE") >= 0.5,
            subjectOcclusionV1 = ReadBindingNumber(local, "HeroFxSubjectOcclusionV1") >= 0.5,
            subjectMaskEnabled = ReadBindingNumber(local, "HeroFxSubjectMaskEnabled") >= 0.5,
            subjectMaskPassExecutedPlanned = ReadBindingNumber(local, "HeroFxSubjectMaskPassExecutedPlanned") >= 0.5,
            subjectMaskSurfaceBoundPlanned = ReadBindingNumber(local, "HeroFxSubjectMaskSurfaceBoundPlanned") >= 0.5,
            subjectCenterX = ReadBindingNumber(local, "HeroFxSubjectCenterX"),
            subjectCenterY = ReadBindingNumber(local, "HeroFxSubjectCenterY"),
            subjectWidth = ReadBindingNumber(local, "HeroFxSubjectWidth"),
            subjectHeight = ReadBindingNumber(local, "HeroFxSubjectHeight"),
            subjectMaskCoveragePct = ReadBindingNumber(local, "HeroFxSubjectMaskCoveragePct"),
            subjectMaskConfidence = ReadBindingNumber(local, "HeroFxSubjectMaskConfidence"),
            occlusionStrength = ReadBindingNumber(local, "HeroFxOcclusionStrength"),
            foregroundBias = ReadBindingNumber(local, "HeroFxForegroundBias"),
            behindBodySuppression = ReadBindingNumber(local, "HeroFxBehindBodySuppression"),
            edgeWrapStrength = ReadBindingNumber(local, "HeroFxEdgeWrapStrength"),
            depthishBodyMask = ReadBindingNumber(local, "HeroFxDepthishBodyMask") >= 0.5,
            subjectFallbackUsed = ReadBindingNumber(local, "HeroFxSubjectFallbackUsed") >= 0.5,
            subjectMaskSource = ReadBindingString(local, "HeroFxSubjectMaskSource"),
            subjectOcclusionGateScore = ReadBindingNumber(local, "HeroFxSubjectOcclusionGateScore"),
            hasMasterF = ReadBindingNumber(local, "HeroFxMasterF") >= 0.5,
            temporalBufferV1 = ReadBindingNumber(local, "HeroFxTemporalBufferV1") >= 0.5,
            temporalEnabled = ReadBindingNumber(local, "HeroFxTemporalEnabled") >= 0.5,
            temporalPassExecutedPlanned = ReadBindingNumber(local, "HeroFxTemporalPassExecutedPlanned") >= 0.5,
            temporalPassExecutedActualPlanned = ReadBindingNumber(local, "HeroFxTemporalPassExecutedActualPlanned") >= 0.5,
            temporalHistorySrvBoundPlanned = ReadBindingNumber(local, "HeroFxTemporalHistorySrvBoundPlanned") >= 0.5,
            temporalHistoryStoredPlanned = ReadBindingNumber(local, "HeroFxTemporalHistoryStoredPlanned") >= 0.5,
            temporalReset = ReadBindingNumber(local, "HeroFxTemporalReset") >= 0.5,
            temporalStrength = ReadBindingNumber(local, "HeroFxTemporalStrength"),
            temporalDecay = ReadBindingNumber(local, "HeroFxTemporalDecay"),
            trailStrength = ReadBindingNumber(local, "HeroFxTrailStrength"),
            afterglowStrength = ReadBindingNumber(local, "HeroFxAfterglowStrength"),
            residueStrength = ReadBindingNumber(local, "HeroFxResidueStrength"),
            echoSmearStrength = ReadBindingNumber(local, "HeroFxEchoSmearStrength"),
            ghostSuppression = ReadBindingNumber(local, "HeroFxGhostSuppression"),
            maxPersistenceSeconds = ReadBindingNumber(local, "HeroFxMaxPersistenceSeconds"),
            temporalLocalOnly = ReadBindingNumber(local, "HeroFxTemporalLocalOnly") >= 0.5,
            temporalPreviewFinalParity = ReadBindingNumber(local, "HeroFxTemporalPreviewFinalParity") >= 0.5,
            temporalGateScore = ReadBindingNumber(local, "HeroFxTemporalGateScore"),
            hasProductizationWave = ReadBindingNumber(local, "HeroFxProductizationWave") >= 0.5,
            hasMasterWave = ReadBindingNumber(local, "HeroFxBeatProductizationMasterWave") >= 0.5,
            stackBudgetActive = ReadBindingNumber(local, "HeroFxStackBudgetActive") >= 0.5,
            activeHeroFxCount = ReadBindingNumber(local, "HeroFxFrameActiveHeroFxCount"),
            activeFamilyCount = ReadBindingNumber(local, "HeroFxFrameActiveFamilyCount"),
            displacementBudgetUsed = ReadBindingNumber(local, "HeroFxStackDisplacementBudgetUsed"),
            refractionBudgetUsed = ReadBindingNumber(local, "HeroFxStackRefractionBudgetUsed"),
            materialBudgetUsed = ReadBindingNumber(local, "HeroFxStackMaterialBudgetUsed"),
            particleBudgetUsed = ReadBindingNumber(local, "HeroFxStackParticleBudgetUsed"),
            temporalBudgetUsed = ReadBindingNumber(local, "HeroFxStackTemporalBudgetUsed"),
            stackBudgetScale = ReadBindingNumber(local, "HeroFxStackBudgetScale"),
            familyPriorityWinner = ReadBindingString(local, "HeroFxFamilyPriorityWinner"),
            suppressedByStackBudget = ReadBindingNumber(local, "HeroFxSuppressedByStackBudget") >= 0.5,
            anchorConflictResolved = ReadBindingNumber(local, "HeroFxAnchorConflictResolved") >= 0.5,
            anchorConflictCount = ReadBindingNumber(local, "HeroFxAnchorConflictCount"),
            productizationPolicy = ReadBindingString(local, "HeroFxProductizationPolicy"),
            productizationReason = ReadBindingString(local, "HeroFxProductizationReason"),
            productizationGateScore = ReadBindingNumber(local, "HeroFxProductizationGateScore"),
            flashCalibration = ReadBindingNumber(local, "BeatFxFlash"),
            contrastCalibration = ReadBindingNumber(local, "BeatFxContrast"),
            shakeCalibration = ReadBindingNumber(local, "BeatFxShake"),
            motionGateCalibration = ReadBindingNumber(local, "BeatFxMotionGate"),
            visibilityBoost = ReadBindingNumber(local, "sdVisibilityBoost"),
            visibilityFloor = ReadBindingNumber(local, "sdVisibilityFloor"),
            boundPart = ReadBindingNumber(local, "BeatFxAnchorShockwaveV1") >= 0.5 ? ReadBindingString(local, "BeatFxBoundPart") : string.IsNullOrWhiteSpace(e.UserBoundPart) ? ReadBindingString(local, "BeatFxBoundPart") : e.UserBoundPart,
            renderPoseTrackTarget = ReadBindingString(local, "BeatFxRenderPoseTrackTarget"),
            renderPoseTrackBoundPart = ReadBindingString(local, "BeatFxRenderPoseTrackBoundPart"),
            renderPoseTrackSource = ReadBindingString(local, "BeatFxRenderPoseTrackSource"),
            renderPoseTrackEvent = ReadBindingString(local, "BeatFxRenderPoseTrackEvent"),
            poseTrackPathPoints = ReadBindingNumber(local, "BeatFxPoseTrackPathPoints"),
            poseTrackSampleCount = ReadBindingNumber(local, "BeatFxPoseTrackSampleCount"),
            bindingConfidence = ReadBindingNumber(local, "BeatFxBindingConfidence"),
            maskCoverageTargetPct = ReadBindingNumber(local, "BeatFxMaskCoverageTargetPct"),
            hasUnsafeGlobalTint = ReadBindingNumber(local, "BeatFxGlobalTintBlocked") >= 0.5,
            hasAnchorTrackV25 = ReadBindingNumber(local, "BeatFxAnchorTrackV25") >= 0.5,
            sourcePath = e.SourcePath,
            reason = e.Reason,
            isUserOwned = e.IsUserOwned,
            userLocked = e.UserLocked,
            userPlacementId = e.UserPlacementId,
            userTargetRegion = e.UserTargetRegion,
            isClipEvent,
            sceneDirectorProjected = projected,
            committed = e.Committed || projected,
            renderUptakePlanned = e.RenderUptakePlanned || projected,
            projectedEventCount = matches.Count,
            matchedVideoSegmentCount = matchedVideoBinding.Count,
            rawVideoSegmentId,
            mediaUnitId,
            groupId,
            boundVideoSourcePath = ReadBindingString(local, "BeatFxBoundVideoSourcePath"),
            videoBindingState = ReadBindingString(local, "BeatFxVideoBindingState"),
            segmentsBoundToEvent = matchedVideoBinding.Select(BuildSegmentProof).ToList(),
            motionFxPrimitive = ResolveMotionFxPrimitive(e.EffectId),
            sceneDirectorProjectionState = true,
            renderBoundToSceneDirectorState = e.IsUserOwned ? projected && proofStatus == "OK" : isClipEvent ? projected && hasBindingIds : projected,
            heroPunchReadiness = BuildHeroPunchReadiness(e, local),
            proofStatus
        };
    }

    /// <summary>
    /// Checks whether a user who asked for high strength got hero punch, visibility and floor
    /// values above fixed thresholds on the projected event; other events pass automatically.
    /// </summary>
    private static object BuildHeroPunchReadiness(BeatFxProEvent e, SceneDirectorLocalEffectEvent? local)
    {
        // Either signal is enough: a "High" label in any letter case, or a tier of 1.5 or more,
        // for example a tier of 2 with an empty label.
        var highUser = string.Equals(e.UserStrengthLabel, "High", StringComparison.OrdinalIgnoreCase) || e.UserStrengthTier >= 1.5d;
        // The three values come from the representative projected event, so a null local gives
        // zeros and any high-intent event then fails.
        var heroScale = ReadBindingNumber(local, "BeatFxHeroPunchScale");
        var visibilityFloor = ReadBindingNumber(local, "BeatFxHeroVisibilityFloor");
        var visibility = ReadBindingNumber(local, "BeatFxHeroVisibilityScale");
        // The has* fields carry the raw numbers rather than booleans. All three limits are strict:
        // scale 1.8, floor 0.25 and visibility 1.2 fail on visibility, while 1.71, 0.21 and 1.26
        // pass.
        return new
        {
            highUserIntentRequired = highUser,
            hasHeroPunch = heroScale,
            hasVisibility = visibility,
            hasVisibilityFloor = visibilityFloor,
            pass = !highUser || (heroScale > 1.70d && visibilityFloor > 0.20d && visibility > 1.25d),
            finalClipLockedRule = "High user-owned BeatLab HeroFX must preserve punch > 1.70 and visibility floor > 0.20 through projection."
        };
    }

    /// <summary>
    /// An event counts as bound to a video segment only when the raw segment id, the media unit id
    /// and the group id are all non-blank; the caller must pass a non-null event.
    /// </summary>
    private static bool IsBoundToVideoSegment(SceneDirectorLocalEffectEvent local)
    {
        // The raw segment id is read from the parameter maps only; unlike the other two ids, it
        // has no typed property to check first.
        var rawVideoSegmentId = ReadBindingString(local, "RawVideoSegmentId");
        // A null property falls back to the maps; a non-null property value is used as is and is
        // never checked against the maps.
        var mediaUnitId = local.MediaUnitId ?? ReadBindingString(local, "MediaUnitId");
        var groupId = local.GroupId ?? ReadBindingString(local, "GroupId");
        // Whitespace-only ids count as missing, the same as empty ones.
        return !string.IsNullOrWhiteSpace(rawVideoSegmentId)
            && !string.IsNullOrWhiteSpace(mediaUnitId)
            && !string.IsNullOrWhiteSpace(groupId);
    }

    /// <summary>
    /// Finds the projected events that belong to one effect event, using three keys in turn: same
    /// EventId, then a recorded original event id, then a user placement id. The first tier that
    /// finds anything wins, and tiers are never merged.
    /// </summary>
    private static IReadOnlyList<SceneDirectorLocalEffectEvent> FindProjectedMatches(BeatFxProEvent e, IReadOnlyList<SceneDirectorLocalEffectEvent>? projectedEvents)
    {
        // A null or empty projected list yields an empty result instead of throwing, so callers
        // can always call Count and Any.
        if (projectedEvents is null || projectedEvents.Count == 0)
            return Array.Empty<SceneDirectorLocalEffectEvent>();

        // Every projected event with the same id is kept, not just the first, so duplicates all
        // count here.
        var direct = projectedEvents.Where(local => local.EventId == e.EventId).ToList();
        // When direct matches exist, the other tiers are never consulted, even if they would find
        // more events.
        if (direct.Count > 0) return direct;

        // The "D" format gives the hyphenated 36-character form, which is compared without regard
        // to case against the recorded original id.
        var eventId = e.EventId.ToString("D");
        // Catches projected events that carry a different EventId but record this event's id under
        // BeatFxFullClipOriginalEventId.
        var originalEventMatches = projectedEvents.Where(local =>
            string.Equals(ReadBindingString(local, "BeatFxFullClipOriginalEventId"), eventId, StringComparison.OrdinalIgnoreCase)).ToList();
        // Any original-id match ends the search before placement ids are tried.
        if (originalEventMatches.Count > 0) return originalEventMatches;

        // The placement tier is skipped for events without a non-blank placement id, so blank
        // placement ids never match each other.
        if (!string.IsNullOrWhiteSpace(e.UserPlacementId))
        {
            var placementMatches = projectedEvents.Where(local =>
                string.Equals(ReadBindingString(local, "BeatFxUserPlacementId"), e.UserPlacementId, StringComparison.OrdinalIgnoreCase)).ToList();
            // Placement ids are compared without regard to case, like the original-id tier.
            if (placementMatches.Count > 0) return placementMatches;
        }

        // No tier matched; the event will be reported with zero matches.
        return Array.Empty<SceneDirectorLocalEffectEvent>();
    }

    /// <summary>
    /// Summarizes the first-class asset flags of the projected event; a null event yields all false
    /// flags, zero numbers and empty strings, and noFallbackUnstyled then reads false.
    /// </summary>
    private static object BuildFirstClassAssetProof(SceneDirectorLocalEffectEvent? local)
    {
        // Read once because noFallbackUnstyled and visualCalibrationPass both depend on it.
        var firstClassActive = ReadBindingNumber(local, "HeroFxFirstClassAssetsV1") >= 0.5d;
        // Any positive fallback count fails both noFallbackUnstyled and visualCalibrationPass; a
        // missing key reads 0 and counts as no fallbacks.
        var firstClassFallbacks = ReadBindingNumber(local, "HeroFxFirstClassFallbacks");
        // Composite fields combine flags: sparkWarmRealisticColor also needs the object-agnostic
        // flag, surfaceGraphRuntime accepts either the runtime or the planned flag,
        // graphShaderPassesReal needs all four displace, refract, particle and composite flags,
        // and visualCalibrationPass needs active assets, calibration, red marker suppression and
        // zero fallbacks. passUsage and usedInPasses read the same key from the numeric and string
        // maps.
        return new
        {
            firstClassAssetsActive = firstClassActive,
            agingShaderBound = ReadBindingNumber(local, "HeroFxFirstClassReferenceIntegrationV1") >= 0.5d,
            visualCalibrationV3 = ReadBindingNumber(local, "HeroFxFirstClassVisualCalibrationV3") >= 0.5d,
            redMarkerSuppressed = ReadBindingNumber(local, "HeroFxFirstClassRedMarkerSuppressed") >= 0.5d,
            accentPreserved = ReadBindingNumber(local, "HeroFxFirstClassAccentPreserve") >= 0.5d,
            sparksVisible = ReadBindingNumber(local, "HeroFxFirstClassSparkMinVisibility") >= 0.5d,
            impactVisible = ReadBindingNumber(local, "HeroFxFirstClassImpactMinVisibility") >= 0.5d,
            genericSparkV2 = ReadBindingNumber(local, "HeroFxSparkGenericBurstV2") >= 0.5d,
            sparkContactSprayV1 = ReadBindingNumber(local, "HeroFxSparkContactSprayV1") >= 0.5d,
            sparkNotRing = ReadBindingNumber(local, "HeroFxSparkNotRing") >= 0.5d,
            sparkWarmRealisticColor = ReadBindingNumber(local, "HeroFxSparkWarmRealisticColor") >= 0.5d && ReadBindingNumber(local, "HeroFxSparkObjectAgnostic") >= 0.5d,
            sparkObjectAgnostic = ReadBindingNumber(local, "HeroFxSparkObjectAgnostic") >= 0.5d,
            refractionShockwavePunch = ReadBindingNumber(local, "HeroFxFirstClassShockwavePunchScale"),
            atlasBound = ReadBindingNumber(local, "HeroFxFirstClassAtlasBoundPlanned") >= 0.5d,
            fallbackUnstyled = firstClassFallbacks,
            noFallbackUnstyled = firstClassActive && firstClassFallbacks <= 0.0d,
            passUsage = ReadBindingNumber(local, "HeroFxFirstClassUsedInPasses"),
            tileGrid = ReadBindingNumber(local, "HeroFxFirstClassAtlasGrid"),
            tileBase = ReadBindingNumber(local, "HeroFxFirstClassTileBase"),
            tileAlt = ReadBindingNumber(local, "HeroFxFirstClassTileAlt"),
            familyAssetId = ReadBindingNumber(local, "HeroFxFirstClassFamilyAssetId"),
            packId = ReadBindingString(local, "HeroFxFirstClassPackId"),
            roles = ReadBindingString(local, "HeroFxFirstClassRoles"),
            usedInPasses = ReadBindingString(local, "HeroFxFirstClassUsedInPasses"),
            integrationMode = ReadBindingString(local, "HeroFxFirstClassIntegrationMode"),
            integrationVersion = ReadBindingString(local, "HeroFxFirstClassIntegrationVersion"),
            surfaceGraphRuntime = ReadBindingNumber(local, "HeroFxSurfaceGraphRuntime") >= 0.5d || ReadBindingNumber(local, "HeroFxSurfaceGraphRuntimePlanned") >= 0.5d,
            graphShaderPassesReal = ReadBindingNumber(local, "HeroFxDisplacePassExecutedPlanned") >= 0.5d
                && ReadBindingNumber(local, "HeroFxRefractLightPassExecutedPlanned") >= 0.5d
                && ReadBindingNumber(local, "HeroFxParticleGradePassExecutedPlanned") >= 0.5d
                && ReadBindingNumber(local, "HeroFxCompositePassExecutedPlanned") >= 0.5d,
            visualCalibrationPass = firstClassActive
                && ReadBindingNumber(local, "HeroFxFirstClassVisualCalibrationV3") >= 0.5d
                && ReadBindingNumber(local, "HeroFxFirstClassRedMarkerSuppressed") >= 0.5d
                && firstClassFallbacks <= 0.0d,
            sparkGenericV2Pass = ReadBindingNumber(local, "HeroFxSparkGenericBurstV2") >= 0.5d
                && ReadBindingNumber(local, "HeroFxSparkNotRing") >= 0.5d
                && ReadBindingNumber(local, "HeroFxSparkWarmRealisticColor") >= 0.5d
                && ReadBindingNumber(local, "HeroFxSparkObjectAgnostic") >= 0.5d
        };
    }

    /// <summary>
    /// One row per segment-bound match, reading the ids the same way IsBoundToVideoSegment does.
    /// The source offset is read from NumericParams alone, without the metadata fallback, and
    /// defaults to 0.
    /// </summary>
    private static object BuildSegmentProof(SceneDirectorLocalEffectEvent local)
        => new
        {
            eventId = local.EventId,
            start = local.StartTimeSeconds,
            end = local.EndTimeSeconds,
            rawVideoSegmentId = ReadBindingString(local, "RawVideoSegmentId"),
            mediaUnitId = local.MediaUnitId ?? ReadBindingString(local, "MediaUnitId"),
            groupId = local.GroupId ?? ReadBindingString(local, "GroupId"),
            sourceOffsetSeconds = local.NumericParams.TryGetValue("sourceOffsetSeconds", out var sourceOffset) ? sourceOffset : 0.0d,
            bindingStatus = ReadBindingString(local, "BeatFxUserHeroBindingStatus")
        };

    /// <summary>
    /// Returns the non-blank StringParams value, otherwise whatever ProjectionStringMetadata holds
    /// for the key, otherwise empty. For example, GroupId " " in params and "g1" in metadata gives
    /// "g1"; a null event gives an empty string.
    /// </summary>
    private static string ReadBindingString(SceneDirectorLocalEffectEvent? local, string key)
        => local is null
            ? string.Empty
            : local.StringParams.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
                ? value
                : local.ProjectionStringMetadata.TryGetValue(key, out value)
                    ? value
                    : string.Empty;

    /// <summary>
    /// Reads a number from NumericParams, then ProjectionNumericMetadata, skipping NaN and
    /// infinities, and returns 0 when neither holds a finite value; a stored 0 and a missing key
    /// therefore look the same.
    /// </summary>
    private static double ReadBindingNumber(SceneDirectorLocalEffectEvent? local, string key)
    {
        // A null event is allowed, so callers can pass the possibly-null representative event
        // straight in.
        if (local is null) return 0.0d;
        // A non-finite params value is ignored instead of returned, so NaN in params with 2 in
        // metadata yields 2.
        if (local.NumericParams.TryGetValue(key, out var value) && !double.IsNaN(value) && !double.IsInfinity(value))
            return value;
        // Metadata is consulted only when params had no finite value for the key.
        if (local.ProjectionNumericMetadata.TryGetValue(key, out value) && !double.IsNaN(value) && !double.IsInfinity(value))
            return value;
        // Zero is also what makes every ">= 0.5" flag test false for absent keys.
        return 0.0d;
    }

    /// <summary>
    /// Maps an effect id to a motion primitive name by case-insensitive substring tests taken in a
    /// fixed order, where the first hit wins; a null id throws, which Write's catch turns into an
    /// empty result.
    /// </summary>
    private static string ResolveMotionFxPrimitive(string effectId)
    {
        // Checked first, so "ColorTrailEcho" yields "EnergyRibbon" rather than "SwipeTrail".
        if (effectId.Contains("ColorTrail", StringComparison.OrdinalIgnoreCase)) return "EnergyRibbon";
        // Precedes the spark test, so "HipSpark" yields "ParticleRibbon".
        if (effectId.Contains("Hip", StringComparison.OrdinalIgnoreCase)) return "ParticleRibbon";
        // Swipe and Echo share one primitive; this test runs before Step and Spark, so "EchoStep"
        // yields "SwipeTrail".
        if (effectId.Contains("Swipe", StringComparison.OrdinalIgnoreCase) || effectId.Contains("Echo", StringComparison.OrdinalIgnoreCase)) return "SwipeTrail";
        if (effectId.Contains("Step", StringComparison.OrdinalIgnoreCase) || effectId.Contains("Spark", StringComparison.OrdinalIgnoreCase)) return "ContactSpark";
        if (effectId.Contains("Orbit", StringComparison.OrdinalIgnoreCase)) return "OrbitField";
        if (effectId.Contains("Flash", StringComparison.OrdinalIgnoreCase) || effectId.Contains("Pulse", StringComparison.OrdinalIgnoreCase)) return "LocalizedBeatPop";
        if (effectId.Contains("Blur", StringComparison.OrdinalIgnoreCase) || effectId.Contains("Smear", StringComparison.OrdinalIgnoreCase)) return "SmearVector";
        // Ids that contain none of the keywords get the generic name.
        return "EffectSpecific";
    }
}

/*
 * Converts one beat effect event into a scene-director local effect event, or returns null when
 * the event must not be materialised. The event's time window is first clamped into its optional
 * video segment, keeping at least 0.1 s. A dance target, a render scope and a motion gate are then
 * resolved, and together they decide ownership, target binding and how strongly the visual amounts
 * are scaled. The results fill the event's StringParams and NumericParams and are mirrored into
 * its projection metadata dictionaries. Logging, pose-track stamping and time-range normalisation
 * finish the event.
 */
using System;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;
using RalmeDor.App.Features.BeatMusic.BeatFxPro;
using RalmeDor.App.Features.BeatMusic.RenderSafety;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.BeatMusic
{
    internal static partial class BeatMusicVideoStoryProjection
    {
        /// <summary>
        /// Builds the local event for one beat. The stack value becomes StackOrder, and slot,
        /// preparedSlot and videoSegment may each be null. Returns null in two cases: a variant
        /// auto effect whose pose glow blob must be suppressed, or a user-owned, motion-required
        /// event whose motion gate has collapsed. Every other path returns a fully populated event.
        /// </summary>
        private static SceneDirectorLocalEffectEvent? CreateLocalBeatEvent(
            BeatFxProEvent beatEvent,
            int stack,
            BeatMusicMediaSlot slot,
            BeatMusicPreparedMediaSlot? preparedSlot,
            SceneDirectorVideoEvent? videoSegment)
        {
            // Negative start times are pulled up to zero before any other bound is applied.
            var startTimeSeconds = Math.Max(0d, beatEvent.StartTimeSeconds);
            // The window is at least 0.1 s long. For example, start -0.3 and end 0.05 become 0 and
            // 0.1.
            var endTimeSeconds = Math.Max(startTimeSeconds + 0.1d, beatEvent.EndTimeSeconds);

            if (videoSegment is not null)
            {
                // The segment is normalised the same way as the event, with a minimum length of
                // 0.12 s, so a degenerate segment still yields a usable window.
                var segmentStart = Math.Max(0d, videoSegment.StartTimeSeconds);
                var segmentEnd = Math.Max(segmentStart + 0.12d, videoSegment.EndTimeSeconds);
                // Exact bounds let the event reach the segment edges. Otherwise the event is inset
                // by 6 ms on each side, so it does not land on the first or last frame of the
                // clip.
                if (ShouldUseExactBeatVideoSegmentBounds(beatEvent))
                {
                    startTimeSeconds = Math.Max(startTimeSeconds, segmentStart);
                    endTimeSeconds = Math.Min(endTimeSeconds, segmentEnd);
                }
                else
                {
                    startTimeSeconds = Math.Max(startTimeSeconds, segmentStart + 0.006d);
                    endTimeSeconds = Math.Min(endTimeSeconds, segmentEnd - 0.006d);
                }

                // Clipping to the segment can shrink or invert the window. Any result shorter than
                // 0.1 s is rebuilt around the beat peak.
                if (endTimeSeconds < startTimeSeconds + 0.1d)
                {
                    // Keeps the centre at least 80 ms from either segment edge so the 0.12 s
                    // window stays inside the clip. A segment shorter than 0.16 s uses its middle.
                    var segmentMiddle = (segmentStart + segmentEnd) / 2d;
                    var center = Math.Clamp(beatEvent.PeakTimeSeconds, Math.Min(segmentStart + 0.08d, segmentMiddle), Math.Max(segmentEnd - 0.08d, segmentMiddle));
                    // The window starts 50 ms before the centre and runs 0.12 s, trimmed by the
                    // segment end. Example: segment 2.0–2.5 with peak 2.48 clamps the centre to
                    // 2.42 and gives 2.37–2.49. A minimal 1.0–1.12 segment gives centre 1.06 and
                    // 1.01–1.12, which is only 0.11 s.
                    startTimeSeconds = Math.Max(segmentStart, center - 0.05d);
                    endTimeSeconds = Math.Min(segmentEnd, startTimeSeconds + 0.12d);
                }
            }

            var rawVideoSegmentId = ReadVideoSegmentId(videoSegment);
            var mediaUnitId = videoSegment?.MediaUnitId ?? string.Empty;
            var groupId = videoSegment?.GroupId ?? string.Empty;
            // A video segment counts as bindable only when its segment id, media unit id and group
            // id are all non-blank. A segment that is present but lacks any of them is treated
            // like no binding for the binding flags below.
            var canBindVideoSegment =
                !string.IsNullOrWhiteSpace(rawVideoSegmentId) &&
                !string.IsNullOrWhiteSpace(mediaUnitId) &&
                !string.IsNullOrWhiteSpace(groupId);
            // The resolved dance target supplies the region, the localisation flag, the centre,
            // radius, size and confidence, and the fallback, guard and stabilisation flags. Most
            // placement values later in this method come from it.
            var danceTarget = BeatFxDanceTargetResolver.Resolve(beatEvent);
            // Scope and trigger mode are normalised once, and the same strings go into both
            // parameter dictionaries and the log lines.
            var renderScope = NormalizeBeatFxRenderScope(beatEvent.RenderScope);
            var triggerMode = NormalizeBeatFxTriggerMode(beatEvent.TriggerMode);
            var isVariantAutoFx = IsVariantAutoFx(beatEvent);
            // The suppression check runs before anything is built. A suppressed variant effect is
            // logged and dropped with no event at all.
            if (isVariantAutoFx && BeatVariantVisualContract.ShouldSuppressPoseGlowBlob(beatEvent))
            {
                Serilog.Log.Warning(
                    "[BEAT_VARIANT_POSEGLOW_BLOB_GUARD] Effect={Effect} Name={Name} Start={Start:F3} Action=SuppressHypePoseGlowBlob",
                    beatEvent.EffectId,
                    beatEvent.DisplayName,
                    startTimeSeconds);
                return null;
            }

            // Only variant auto effects can be scene-wide. For them the render scope is forced to
            // FullScene, which then drives every full-scene branch below regardless of what the
            // event asked for.
            var isDirectorSceneWideBeatFx = isVariantAutoFx && IsDirectorSceneWideBeatFx(beatEvent);
            if (isDirectorSceneWideBeatFx)
            {
                renderScope = "FullScene";
            }

            // Both scope checks ignore case. A scope that is neither FullScene nor Smart falls
            // through to the localised, mask-only policies.
            var isFullSceneBeatFx = renderScope.Equals("FullScene", StringComparison.OrdinalIgnoreCase);
            var isSmartBeatFx = renderScope.Equals("Smart", StringComparison.OrdinalIgnoreCase);
            // The bound part and the strength label and tier are resolved before the shockwave
            // check, because the shockwave resolver takes the part found here as an input.
            var renderMovingPart = ResolveMagicTrailBoundPart(beatEvent, danceTarget.Region);
            var magicTrailStrengthLabel = NormalizeMagicTrailStrengthLabel(beatEvent.UserStrengthLabel);
            var magicTrailStrengthTier = ResolveMagicTrailStrengthTier(magicTrailStrengthLabel, beatEvent.UserStrengthTier);
            var isAnchorShockwave = IsAnchorShockwaveBodySlam(beatEvent);
            if (isAnchorShockwave)
            {
                renderMovingPart = ResolveAnchorShockwaveBoundPart(beatEvent, danceTarget.Region, renderMovingPart);
            }

            // Shockwaves size their radius from the strength tier. Every other effect uses the
            // dance target's own radius.
            var renderRadius = isAnchorShockwave
                ? ResolveAnchorShockwaveRadius(danceTarget, magicTrailStrengthTier)
                : danceTarget.Radius;
            // Exact binding needs a localised, non-full-scene target plus a bindable segment. It
            // only selects the LocalizedDanceRegionClipSegment uptake mode.
            var shouldBindExactVideo =
                !isFullSceneBeatFx &&
                danceTarget.Localized &&
                canBindVideoSegment;
            // This is 1 when the effect covers the full frame, either because the scope is
            // FullScene or because the target could not be localised. It is written out as
            // sceneDirectorFullFrame.
            var localCompositeMandatory = isFullSceneBeatFx || !danceTarget.Localized ? 1d : 0d;
            // Full-frame video forcing requires both a full-frame composite and a bindable
            // segment.
            var forceVideoFullFrameBeatFx = localCompositeMandatory > 0.5d && canBindVideoSegment ? 1d : 0d;
            // Motion evidence comes from the event and both slots. The gate derived from it scales
            // the motion-sensitive amounts written further down.
            var motionEvidence = ResolveBeatFxMotionEvidence(beatEvent, slot, preparedSlot);
            var motionGate = ResolveBeatFxMotionGate(beatEvent, motionEvidence);
            var triggerGateReason = ResolveBeatFxTriggerGateReason(beatEvent, motionEvidence, motionGate);
            // Only user-owned events that require motion are skipped, and only when the gate is at
            // or below 0.001. Other events keep going even with a near-zero gate, which just
            // scales their amounts down.
            var skippedByMotionGate = beatEvent.IsUserOwned && beatEvent.MotionRequired && motionGate <= 0.001d;
            // The clip's timeline start is taken from the prepared slot, then the slot, then the
            // video segment, and finally 0. The source offset on the next line uses the same
            // order.
            var sourceClipTimelineStart = preparedSlot?.TimelineStartSeconds ?? slot?.StartSeconds ?? videoSegment?.StartTimeSeconds ?? 0d;
            var sourceClipSourceOffset = preparedSlot?.SourceInSeconds ?? slot?.SourceOffsetSeconds ?? videoSegment?.SourceInSeconds ?? 0d;
            // The source offset advances by how far the event starts past the clip's timeline
            // start, and never moves backwards. Example: a clip at 10 s with source-in 3 s and an
            // event at 12.5 s gives 5.5. An event starting at 9 s gives 3.
            var computedSourceOffsetSeconds = sourceClipSourceOffset + Math.Max(0d, startTimeSeconds - sourceClipTimelineStart);
            // The offset is computed before this check so the skipped event can still be logged
            // with the source position it would have used.
            if (skippedByMotionGate)
            {
                Serilog.Log.Information(
                    "[BEAT_FX_TRIGGER_GATE] EffectId={EffectId} UserOwned={UserOwned} TriggerMode={TriggerMode} MotionRequired={MotionRequired} MotionEvidence={MotionEvidence:F3} MotionGate={MotionGate:F3} Skipped=true IntensityScale=0.000 Reason={Reason} Action=EventNotMaterialized",
                    beatEvent.EffectId,
                    beatEvent.IsUserOwned,
                    triggerMode,
                    beatEvent.MotionRequired,
                    motionEvidence,
                    motionGate,
                    triggerGateReason);
                Serilog.Log.Information(
                    "[BEAT_FX_SKIPPED_SOURCE_PASSTHROUGH] EffectId={EffectId} Start={Start:F3} End={End:F3} Reason={Reason} SourceOffset={SourceOffset:F3}",
                    beatEvent.EffectId,
                    startTimeSeconds,
                    endTimeSeconds,
                    triggerGateReason,
                    computedSourceOffsetSeconds);
                return null;
            }
            // Variant auto effects are director-owned. All other events are marked user-defined
            // here, whatever their IsUserOwned flag says. A target binding exists only for
            // localised effects that are not full-scene.
            var localEvent = new SceneDirectorLocalEffectEvent
            {
                EventId = beatEvent.EventId,
                Source = isVariantAutoFx
                    ? SceneDirectorEventSource.DirectorAuto
                    : SceneDirectorEventSource.UserDefined,
                OwnershipState = isVariantAutoFx
                    ? SceneDirectorOwnershipState.DirectorOwned
                    : SceneDirectorOwnershipState.UserOwned,
                LockState = SceneDirectorEventLockState.Unlocked,
                StartTimeSeconds = startTimeSeconds,
                EndTimeSeconds = endTimeSeconds,
                StackOrder = stack,
                Label = beatEvent.DisplayName,
                EffectId = NormalizeEffectId(beatEvent.EffectId),
                ToyId = NormalizeToyId(beatEvent.DisplayName),
                TargetBinding = isFullSceneBeatFx
                    ? null
                    : danceTarget.Localized
                        ? CreateDanceTargetBinding(danceTarget, beatEvent)
                        : null,
                PreviewMode = SceneDirectorPreviewQualityHint.Lite,
                UsesSimplifiedLivePreview = true,
                MediaUnitId = mediaUnitId,
                GroupId = groupId
            };
            localEvent.StringParams["Origin"] = "BeatMusicCard";
            localEvent.StringParams["CreatedFrom"] = "BeatFxProFoundation";
            localEvent.StringParams["SceneDirectorLayerMode"] = "Beat";
            localEvent.StringParams["TimelineLane"] = "Beats";
            // The presentation strings depend only on full-scene versus localised. Full-scene wins
            // even when the target is localised.
            localEvent.StringParams["StagePresentation"] = isFullSceneBeatFx
                ? "FullFrameBeatFxPro"
                : danceTarget.Localized ? "DanceRegion" : "FullFrame";
            localEvent.StringParams["PreviewPresentation"] = isFullSceneBeatFx
                ? "FullFrameBeatFxPro"
                : danceTarget.Localized ? "DanceRegionBeatFxPro" : "FullFrameBeatFxPro";
            // Full-scene takes precedence, then Smart, then a localised target. An unlocalised
            // non-Smart effect gets NoneFullFrame.
            localEvent.StringParams["TargetPolicy"] = isFullSceneBeatFx
                ? "FullFrameAnchoredMotion"
                : isSmartBeatFx
                    ? "SmartBeatAndMotion"
                    : danceTarget.Localized ? "DanceMotionRegion" : "NoneFullFrame";
            localEvent.StringParams["BeatFxAnchorTarget"] = beatEvent.UserAnchorTarget;
            localEvent.StringParams["BeatFxRenderScope"] = renderScope;
            localEvent.StringParams["BeatFxTriggerMode"] = triggerMode;
            localEvent.StringParams["BeatFxMotionRequired"] = beatEvent.MotionRequired ? "true" : "false";
            localEvent.StringParams["BeatFxSkippedByMotionGate"] = skippedByMotionGate ? "true" : "false";
            localEvent.StringParams["BeatFxTriggerGateReason"] = triggerGateReason;
            // The composite policy mirrors the scope three ways. Every non-full-scene, non-Smart
            // effect is mask-only, whether or not its target was localised.
            localEvent.StringParams["BeatFxCompositePolicy"] = isFullSceneBeatFx
                ? "FullSceneBeatAndMotion"
                : isSmartBeatFx ? "SmartBeatAndMotion" : "LocalMaskOnly";
            localEvent.StringParams["BeatFxDanceTargetRegion"] = danceTarget.Region;
            localEvent.StringParams["BeatFxTargetSource"] = danceTarget.Source;
            localEvent.StringParams["BeatFxTargetReason"] = danceTarget.Reason;
            localEvent.StringParams["BeatFxTargetFallback"] = danceTarget.UsedFallback ? "true" : "false";
            localEvent.StringParams["BeatFxTargetGuard"] = danceTarget.BadLightGuardApplied ? "true" : "false";
            localEvent.StringParams["BeatFxTargetStabilized"] = danceTarget.Stabilized ? "true" : "false";
            localEvent.StringParams["BeatFxProFamily"] = beatEvent.Family;
            localEvent.StringParams["BeatFxProReason"] = beatEvent.Reason;
            localEvent.StringParams["BeatEffectReason"] = beatEvent.Reason;
            localEvent.StringParams["BeatFxBeatKind"] = beatEvent.BeatKind;
            localEvent.StringParams["BeatFxRole"] = beatEvent.Role;
            localEvent.StringParams["BeatFxMediumKind"] = beatEvent.MediumKind;
            localEvent.StringParams["BeatFxVariantStyle"] = beatEvent.VariantStyle;
            // This is true only for a prepared slot explicitly prepared as video. A null slot
            // reports false.
            localEvent.StringParams["BeatFxVideoUptake"] = preparedSlot?.PreparedAsVideo == true ? "true" : "false";
            // In StringParams the middle case depends only on whether a segment object was passed.
            // The projection metadata copy further down depends on canBindVideoSegment instead.
            localEvent.StringParams["BeatFxVideoUptakeMode"] = shouldBindExactVideo
                ? "LocalizedDanceRegionClipSegment"
                : videoSegment is not null ? "FullFrameClipSegment" : "StillFrame";
            // The prepared kind falls back from the render kind to the prepared slot's kind, then
            // to the event's medium kind.
            localEvent.StringParams["BeatFxPreparedKind"] = preparedSlot?.RenderKind ?? preparedSlot?.Kind ?? beatEvent.MediumKind;
            localEvent.StringParams["BeatFxPreparedPath"] = preparedSlot?.RenderPath ?? string.Empty;
            localEvent.StringParams["BeatFxRenderExpectation"] = videoSegment is not null ? "VideoSegmentUptake" : "StillImageUptake";
            localEvent.StringParams["BeatFxVideoBindingState"] = canBindVideoSegment ? "BoundToPreparedVideoSegment" : "NoPreparedVideoSegment";
            localEvent.StringParams["BeatFxFinalRenderSegmentBound"] = canBindVideoSegment ? "true" : "false";
            localEvent.StringParams["EffectFitFamily"] = beatEvent.EffectFitFamily;
            // A blank fit reason is replaced by the general beat reason, so the key never carries
            // an empty explanation while a reason exists.
            localEvent.StringParams["EffectFitReason"] = string.IsNullOrWhiteSpace(beatEvent.EffectFitReason)
                ? beatEvent.Reason
                : beatEvent.EffectFitReason;
            // Variant auto effects always report not user-owned and not locked, even if the
            // underlying event carries those flags.
            localEvent.StringParams["BeatFxUserOwned"] = isVariantAutoFx ? "false" : beatEvent.IsUserOwned ? "true" : "false";
            localEvent.StringParams["BeatFxUserLocked"] = isVariantAutoFx ? "false" : beatEvent.UserLocked ? "true" : "false";
            localEvent.StringParams["BeatFxDirectorOwnedEditable"] = isVariantAutoFx ? "true" : "false";
            // The authority has three levels: director scene-wide, director-editable local for
            // other variant effects, and user authority for everything else.
            localEvent.StringParams["BeatFxSceneAuthority"] = isDirectorSceneWideBeatFx
                ? "DirectorSceneWide"
                : isVariantAutoFx ? "DirectorEditableLocal" : "UserAuthority";
            localEvent.StringParams["BeatFxUserPlacementId"] = beatEvent.UserPlacementId;
            localEvent.StringParams["BeatFxUserTargetRegion"] = beatEvent.UserTargetRegion;
            // Receives the already-resolved bound part and strength. It runs before the slot and
            // prepared-slot fields below, which then overwrite any of the same keys it may set.
            ApplyMagicTrailRuntimeUptakeV2(localEvent, beatEvent, renderMovingPart, magicTrailStrengthLabel, magicTrailStrengthTier);
            // Variant effects and generated (non-user-owned) effects get fixed statuses. Only
            // user-owned events compute a status from the binding state and both media inputs.
            var userHeroBindingStatus = isVariantAutoFx
                ? "DirectorOwnedEditableAutoFx"
                : beatEvent.IsUserOwned
                ? ResolveUserHeroBindingStatus(canBindVideoSegment, preparedSlot, videoSegment)
                : "GeneratedFx";
            localEvent.StringParams["BeatFxUserHeroBindingStatus"] = userHeroBindingStatus;
            // The segment identity goes into both dictionaries only when binding is possible, so a
            // partial identity is never written.
            if (canBindVideoSegment)
            {
                localEvent.StringParams["RawVideoSegmentId"] = rawVideoSegmentId;
                localEvent.StringParams["BeatFxAttachedVideoSegment"] = rawVideoSegmentId;
                localEvent.StringParams["MediaUnitId"] = mediaUnitId;
                localEvent.StringParams["GroupId"] = groupId;
                localEvent.StringParams["BeatFxBoundVideoSourcePath"] = videoSegment?.SourcePath ?? string.Empty;
                localEvent.StringParams["BeatFxBoundVideoLabel"] = videoSegment?.Label ?? string.Empty;
                localEvent.ProjectionStringMetadata["RawVideoSegmentId"] = rawVideoSegmentId;
                localEvent.ProjectionStringMetadata["BeatFxAttachedVideoSegment"] = rawVideoSegmentId;
                localEvent.ProjectionStringMetadata["MediaUnitId"] = mediaUnitId;
                localEvent.ProjectionStringMetadata["GroupId"] = groupId;
                localEvent.ProjectionStringMetadata["BeatFxBoundVideoSourcePath"] = videoSegment?.SourcePath ?? string.Empty;
                localEvent.ProjectionStringMetadata["BeatFxBoundVideoLabel"] = videoSegment?.Label ?? string.Empty;
            }
            // Slot evidence is copied first. The prepared-slot block below can then raise the
            // three clip scores.
            if (slot is not null)
            {
                localEvent.StringParams["EvidenceRole"] = slot.Role;
                localEvent.StringParams["EvidenceReason"] = slot.EvidenceReason;
                localEvent.NumericParams["EvidenceScore"] = slot.EvidenceScore;
                localEvent.NumericParams["FlashRisk"] = slot.FlashRisk;
                localEvent.NumericParams["ClipMotionIntensity"] = slot.ClipMotionIntensity;
                localEvent.NumericParams["ClipActionPeakSeconds"] = slot.ClipActionPeakSeconds;
                localEvent.NumericParams["ClipDropAlignmentConfidence"] = slot.ClipDropAlignmentConfidence;
            }
            if (preparedSlot is not null)
            {
                localEvent.StringParams["PreparedSlotLabel"] = preparedSlot.Label;
                localEvent.StringParams["PreparedSlotOriginalKind"] = preparedSlot.OriginalKind;
                localEvent.StringParams["PreparedSlotRenderKind"] = preparedSlot.RenderKind;
                localEvent.StringParams["PreparedSlotVideoBindingState"] = preparedSlot.VideoBindingState;
                localEvent.NumericParams["BeatFxPreparedAsVideo"] = preparedSlot.PreparedAsVideo ? 1d : 0d;
                localEvent.NumericParams["BeatFxSourceInSeconds"] = preparedSlot.SourceInSeconds;
                localEvent.NumericParams["BeatFxSourceOutSeconds"] = preparedSlot.SourceOutSeconds;
                localEvent.NumericParams["BeatFxSourceOffsetApplied"] = preparedSlot.SourceOffsetApplied ? 1d : 0d;
                localEvent.NumericParams["sourceOffsetSeconds"] = computedSourceOffsetSeconds;
                localEvent.NumericParams["BeatFxComputedSourceOffsetSeconds"] = computedSourceOffsetSeconds;
                localEvent.NumericParams["BeatFxSourceClipTimelineStart"] = sourceClipTimelineStart;
                localEvent.NumericParams["BeatFxSourceClipSourceOffset"] = sourceClipSourceOffset;
                // Each clip score keeps the larger of the slot and prepared-slot values. When the
                // key is missing, 0 is the floor. Example: slot 0.4 and prepared 0.7 give 0.7.
                localEvent.NumericParams["ClipMotionIntensity"] = Math.Max(localEvent.NumericParams.TryGetValue("ClipMotionIntensity", out var motion) ? motion : 0d, preparedSlot.ClipMotionIntensity);
                localEvent.NumericParams["ClipActionPeakSeconds"] = Math.Max(localEvent.NumericParams.TryGetValue("ClipActionPeakSeconds", out var actionPeak) ? actionPeak : 0d, preparedSlot.ClipActionPeakSeconds);
                localEvent.NumericParams["ClipDropAlignmentConfidence"] = Math.Max(localEvent.NumericParams.TryGetValue("ClipDropAlignmentConfidence", out var dropAlignment) ? dropAlignment : 0d, preparedSlot.ClipDropAlignmentConfidence);
            }

            // The source offset keys are written in both branches, so they are present whether or
            // not a prepared slot exists.
            if (preparedSlot is null)
            {
                localEvent.NumericParams["sourceOffsetSeconds"] = computedSourceOffsetSeconds;
                localEvent.NumericParams["BeatFxComputedSourceOffsetSeconds"] = computedSourceOffsetSeconds;
                localEvent.NumericParams["BeatFxSourceClipTimelineStart"] = sourceClipTimelineStart;
                localEvent.NumericParams["BeatFxSourceClipSourceOffset"] = sourceClipSourceOffset;
            }

            // Intensity, impact and strength are scaled by the motion gate. For example, strength
            // 0.8 with gate 0.5 gives 0.4. BeatFxRawStrength keeps the unscaled value for
            // comparison.
            localEvent.NumericParams["Intensity"] = beatEvent.Strength * motionGate;
            localEvent.NumericParams["Impact"] = beatEvent.Strength * motionGate;
            localEvent.NumericParams["Duration"] = beatEvent.DurationSeconds;
            localEvent.NumericParams["BeatFxPro"] = 1d;
            localEvent.NumericParams["BeatFxStrength"] = beatEvent.Strength * motionGate;
            localEvent.NumericParams["BeatFxRawStrength"] = beatEvent.Strength;
            localEvent.NumericParams["BeatFxStrengthTier"] = magicTrailStrengthTier;
            localEvent.NumericParams["BeatFxBindingConfidence"] = danceTarget.Confidence;
            localEvent.NumericParams["BeatFxLocalCompositeMandatory"] = 1d;
            localEvent.NumericParams["BeatFxDirectorOwnedEditable"] = isVariantAutoFx ? 1d : 0d;
            localEvent.NumericParams["BeatFxSceneAuthority"] = isDirectorSceneWideBeatFx ? 1d : 0d;
            localEvent.NumericParams["BeatFxGlobalTintBlocked"] = isDirectorSceneWideBeatFx ? 0d : 1d;
            // Full-scene effects target full coverage. Shockwaves take a target from the strength
            // tier, and the rest take it from the bound moving part.
            localEvent.NumericParams["BeatFxMaskCoverageTargetPct"] = isFullSceneBeatFx
                ? 1.0d
                : isAnchorShockwave
                    ? ResolveAnchorShockwaveVisiblePctTarget(magicTrailStrengthTier)
                    : ResolveMagicTrailMaskCoverageTarget(renderMovingPart);
            localEvent.NumericParams["BeatFxRenderScopeFullScene"] = isFullSceneBeatFx ? 1d : 0d;
            localEvent.NumericParams["BeatFxRenderScopeSmart"] = isSmartBeatFx ? 1d : 0d;
            localEvent.NumericParams["BeatFxMotionRequired"] = beatEvent.MotionRequired ? 1d : 0d;
            localEvent.NumericParams["BeatFxMotionEvidence"] = motionEvidence;
            localEvent.NumericParams["BeatFxMotionGate"] = motionGate;
            localEvent.NumericParams["BeatFxSkippedByMotionGate"] = skippedByMotionGate ? 1d : 0d;
            localEvent.NumericParams["BeatFxHeroQualityLayer"] = 1d;
            localEvent.NumericParams["BeatFxHeroMaterialTextureLayer"] = 1d;
            // The hero quality and material layers are always on. Only the particle layer is
            // resolved per event.
            localEvent.NumericParams["BeatFxHeroParticleLayer"] = ResolveBeatFxHeroParticleLayer(beatEvent);
            localEvent.NumericParams["BeatFxCooldownSeconds"] = beatEvent.CooldownSeconds;
            // Pre-pull, recoil and cooldown pass through unscaled. Slam, shake, blur, flash,
            // chromatic, vignette and contrast are all multiplied by the motion gate.
            localEvent.NumericParams["BeatFxPrePull"] = beatEvent.PrePullAmount;
            localEvent.NumericParams["BeatFxSlam"] = beatEvent.SlamAmount * motionGate;
            localEvent.NumericParams["BeatFxRecoil"] = beatEvent.RecoilAmount;
            localEvent.NumericParams["BeatFxShake"] = beatEvent.ShakeAmount * motionGate;
            localEvent.NumericParams["BeatFxBlur"] = beatEvent.BlurAmount * motionGate;
            localEvent.NumericParams["BeatFxFlash"] = beatEvent.FlashAmount * motionGate;
            localEvent.NumericParams["BeatFxChromatic"] = beatEvent.ChromaticAmount * motionGate;
            localEvent.NumericParams["BeatFxVignette"] = beatEvent.VignettePulse * motionGate;
            localEvent.NumericParams["BeatFxContrast"] = beatEvent.ContrastPop * motionGate;
            localEvent.NumericParams["BeatFxDirectionX"] = beatEvent.DirectionX;
            localEvent.NumericParams["BeatFxDirectionY"] = beatEvent.DirectionY;
            localEvent.NumericParams["BeatFxAnticipation"] = beatEvent.AnticipationRatio;
            localEvent.NumericParams["BeatFxImpactRatio"] = beatEvent.ImpactRatio;
            localEvent.NumericParams["BeatFxRecovery"] = beatEvent.RecoveryRatio;
            localEvent.NumericParams["BeatFxSharpness"] = beatEvent.ImpactSharpness;
            localEvent.NumericParams["BeatFxPeakTime"] = beatEvent.PeakTimeSeconds;
            localEvent.NumericParams["BeatFxEffectDuration"] = beatEvent.DurationSeconds;
            localEvent.NumericParams["BeatFxManualTarget"] = IsManualBeatFxTarget(beatEvent) ? 1d : 0d;
            // A case-insensitive marker inside the free-text Reason switches the colour trail to
            // full-clip lifetime.
            localEvent.NumericParams["BeatFxColorTrailLifetimeMode"] = beatEvent.Reason.Contains("UserDurationMode=FullClip", StringComparison.OrdinalIgnoreCase) ? 1d : 0d;
            // The variant contract runs after the base values are written. Whatever it writes
            // replaces them and is what the authority log below reports.
            if (isVariantAutoFx)
            {
                BeatVariantVisualContract.ApplyToLocalEvent(localEvent, beatEvent, isDirectorSceneWideBeatFx);
            }
            // Scene-wide visibility authority is applied only after the variant contract, because
            // the scene-wide flag implies a variant effect.
            if (isDirectorSceneWideBeatFx)
            {
                ApplyDirectorSceneFxVisibilityAuthority(localEvent, beatEvent);
            }
            localEvent.NumericParams["MatchConfidence"] = beatEvent.MatchConfidence;
            localEvent.NumericParams["EffectFitScore"] = beatEvent.EffectFitScore;
            localEvent.NumericParams["EffectSceneSupportScore"] = beatEvent.EffectSceneSupportScore;
            localEvent.NumericParams["EffectQuotaPenalty"] = beatEvent.EffectQuotaPenalty;
            localEvent.NumericParams["sceneDirectorBeatLayer"] = 1d;
            // This is the full-frame flag derived earlier: 1 for full-scene or unlocalised
            // targets.
            localEvent.NumericParams["sceneDirectorFullFrame"] = localCompositeMandatory;
            localEvent.NumericParams["sceneDirectorVisualOwner"] = 1d;
            localEvent.NumericParams["sceneDirectorUserOwned"] = isVariantAutoFx ? 0d : 1d;
            localEvent.NumericParams["sceneDirectorDirectorOwnedEditable"] = isVariantAutoFx ? 1d : 0d;
            localEvent.NumericParams["sceneDirectorBeatVideoUptake"] = preparedSlot?.PreparedAsVideo == true ? 1d : 0d;
            localEvent.NumericParams["sceneDirectorRawVideoSegmentCarrier"] = 0d;
            localEvent.NumericParams["sceneDirectorCarrierPassive"] = 0d;
            localEvent.NumericParams["sceneDirectorForceVideoFullFrameBeatFx"] = forceVideoFullFrameBeatFx;
            // A bindable segment gets an uptake strength of at least 1. For example, strength 0.6
            // becomes 1 and 1.4 stays 1.4. Without binding it is 0.
            localEvent.NumericParams["BeatFxVideoUptakeStrength"] = canBindVideoSegment ? Math.Max(1d, beatEvent.Strength) : 0d;
            localEvent.NumericParams["BeatFxVideoSegmentBound"] = canBindVideoSegment ? 1d : 0d;
            localEvent.NumericParams["BeatFxFinalRenderSegmentBound"] = canBindVideoSegment ? 1d : 0d;
            // A localised target supplies the centre. Otherwise the slot anchor is used, or 0.5
            // when there is no slot. The result is clamped to the 0–1 range.
            localEvent.NumericParams["centerX"] = Clamp01(danceTarget.Localized ? danceTarget.CenterX : slot?.AnchorX ?? 0.5);
            localEvent.NumericParams["centerY"] = Clamp01(danceTarget.Localized ? danceTarget.CenterY : slot?.AnchorY ?? 0.5);
            // Shockwaves use the tier-based radius, colour-trail effects use an emitter radius,
            // and all others use the dance target radius.
            localEvent.NumericParams["radius"] = isAnchorShockwave
                ? renderRadius
                : IsColorTrailPro(beatEvent)
                ? ResolveColorTrailEmitterRadius(danceTarget)
                : danceTarget.Radius;
            localEvent.NumericParams["BeatFxAnchorShockwaveV1"] = isAnchorShockwave ? 1d : 0d;
            // The anchor copies the clamped centre, so it must be written after centerX and
            // centerY.
            localEvent.NumericParams["BeatFxAnchorX"] = localEvent.NumericParams["centerX"];
            localEvent.NumericParams["BeatFxAnchorY"] = localEvent.NumericParams["centerY"];
            localEvent.NumericParams["BeatFxAnchorShockwaveRadius"] = renderRadius;
            // The contract version is 2 for shockwaves and 0 otherwise, alongside the other
            // shockwave flags that are 1 only for shockwaves.
            localEvent.NumericParams["BeatFxAnchorContractVersion"] = isAnchorShockwave ? 2d : 0d;
            localEvent.NumericParams["BeatFxAnchorShockwaveCalibrationV1"] = isAnchorShockwave ? 1d : 0d;
            localEvent.NumericParams["BeatFxAnchorShockwaveLocalOnly"] = isAnchorShockwave ? 1d : 0d;
            localEvent.NumericParams["BeatFxAnchorShockwaveVisiblePctTarget"] = isAnchorShockwave
                ? ResolveAnchorShockwaveVisiblePctTarget(magicTrailStrengthTier)
                : 0d;
            localEvent.NumericParams["BeatFxAnchorShockwaveDebugProof"] = isAnchorShockwave ? 1d : 0d;
            // Colour-trail effects replace the target size with emitter dimensions. Other effects
            // use the dance target's width and height.
            localEvent.NumericParams["targetWidth"] = IsColorTrailPro(beatEvent)
                ? ResolveColorTrailEmitterWidth(danceTarget)
                : danceTarget.TargetWidth;
            localEvent.NumericParams["targetHeight"] = IsColorTrailPro(beatEvent)
                ? ResolveColorTrailEmitterHeight(danceTarget)
                : danceTarget.TargetHeight;
            // A target counts as localised only when the effect is not full-scene.
            localEvent.NumericParams["BeatFxDanceLocalized"] = isFullSceneBeatFx ? 0d
                : danceTarget.Localized ? 1d
                : 0d;
            localEvent.NumericParams["BeatFxTargetConfidence"] = danceTarget.Confidence;
            localEvent.NumericParams["BeatFxTargetFallback"] = danceTarget.UsedFallback ? 1d : 0d;
            localEvent.NumericParams["BeatFxTargetGuard"] = danceTarget.BadLightGuardApplied ? 1d : 0d;
            localEvent.NumericParams["BeatFxTargetStabilized"] = danceTarget.Stabilized ? 1d : 0d;
            localEvent.NumericParams["BeatFxUserOwned"] = isVariantAutoFx ? 0d : beatEvent.IsUserOwned ? 1d : 0d;
            localEvent.NumericParams["BeatFxUserLocked"] = isVariantAutoFx ? 0d : beatEvent.UserLocked ? 1d : 0d;
            localEvent.NumericParams["BeatFxUserTargetX"] = beatEvent.UserTargetX;
            localEvent.NumericParams["BeatFxUserTargetY"] = beatEvent.UserTargetY;
            // The colour-trail mode, background flag, length and spark boost are resolved for
            // every effect, not only for colour trails.
            localEvent.NumericParams["BeatFxColorTrailTargetMode"] = ResolveColorTrailTargetMode(renderMovingPart, danceTarget.Region);
            localEvent.NumericParams["BeatFxColorTrailBackgroundMode"] = string.Equals(danceTarget.Region, "Background", StringComparison.OrdinalIgnoreCase) ? 1d : 0d;
            localEvent.NumericParams["BeatFxTrailConfidence"] = danceTarget.Confidence;
            localEvent.NumericParams["BeatFxTrailLength"] = ResolveColorTrailLength(beatEvent, danceTarget);
            localEvent.NumericParams["BeatFxColorTrailSparks"] = ResolveColorTrailSparkBoost(beatEvent, danceTarget);
            // Most projection metadata is read back from NumericParams. Those keys must therefore
            // already exist, or the indexer lookups fail.
            localEvent.ProjectionNumericMetadata["sceneDirectorVisualOwner"] = 1d;
            localEvent.ProjectionNumericMetadata["sceneDirectorUserOwned"] = isVariantAutoFx ? 0d : 1d;
            localEvent.ProjectionNumericMetadata["sceneDirectorDirectorOwnedEditable"] = isVariantAutoFx ? 1d : 0d;
            localEvent.ProjectionNumericMetadata["BeatFxPro"] = 1d;
            localEvent.ProjectionNumericMetadata["BeatFxStrength"] = localEvent.NumericParams["BeatFxStrength"];
            localEvent.ProjectionNumericMetadata["BeatFxRawStrength"] = localEvent.NumericParams["BeatFxRawStrength"];
            localEvent.ProjectionNumericMetadata["BeatFxStrengthTier"] = magicTrailStrengthTier;
            localEvent.ProjectionNumericMetadata["BeatFxBindingConfidence"] = localEvent.NumericParams["BeatFxBindingConfidence"];
            localEvent.ProjectionNumericMetadata["BeatFxLocalCompositeMandatory"] = 1d;
            localEvent.ProjectionNumericMetadata["BeatFxDirectorOwnedEditable"] = isVariantAutoFx ? 1d : 0d;
            localEvent.ProjectionNumericMetadata["BeatFxSceneAuthority"] = isDirectorSceneWideBeatFx ? 1d : 0d;
            localEvent.ProjectionNumericMetadata["BeatFxGlobalTintBlocked"] = isDirectorSceneWideBeatFx ? 0d : 1d;
            localEvent.ProjectionNumericMetadata["BeatFxMaskCoverageTargetPct"] = localEvent.NumericParams["BeatFxMaskCoverageTargetPct"];
            localEvent.ProjectionNumericMetadata["BeatFxRenderScopeFullScene"] = localEvent.NumericParams["BeatFxRenderScopeFullScene"];
            localEvent.ProjectionNumericMetadata["BeatFxRenderScopeSmart"] = localEvent.NumericParams["BeatFxRenderScopeSmart"];
            localEvent.ProjectionNumericMetadata["BeatFxMotionRequired"] = localEvent.NumericParams["BeatFxMotionRequired"];
            localEvent.ProjectionNumericMetadata["BeatFxMotionEvidence"] = localEvent.NumericParams["BeatFxMotionEvidence"];
            localEvent.ProjectionNumericMetadata["BeatFxMotionGate"] = localEvent.NumericParams["BeatFxMotionGate"];
            localEvent.ProjectionNumericMetadata["BeatFxSkippedByMotionGate"] = localEvent.NumericParams["BeatFxSkippedByMotionGate"];
            localEvent.ProjectionNumericMetadata["sourceOffsetSeconds"] = computedSourceOffsetSeconds;
            localEvent.ProjectionNumericMetadata["BeatFxComputedSourceOffsetSeconds"] = computedSourceOffsetSeconds;
            localEvent.ProjectionNumericMetadata["BeatFxSourceClipTimelineStart"] = sourceClipTimelineStart;
            localEvent.ProjectionNumericMetadata["BeatFxSourceClipSourceOffset"] = sourceClipSourceOffset;
            localEvent.ProjectionNumericMetadata["BeatFxHeroQualityLayer"] = localEvent.NumericParams["BeatFxHeroQualityLayer"];
            localEvent.ProjectionNumericMetadata["BeatFxHeroMaterialTextureLayer"] = localEvent.NumericParams["BeatFxHeroMaterialTextureLayer"];
            localEvent.ProjectionNumericMetadata["BeatFxHeroParticleLayer"] = localEvent.NumericParams["BeatFxHeroParticleLayer"];
            localEvent.ProjectionNumericMetadata["BeatFxCooldownSeconds"] = localEvent.NumericParams["BeatFxCooldownSeconds"];
            // Unlike NumericParams, the metadata slam value is the raw amount without the motion
            // gate.
            localEvent.ProjectionNumericMetadata["BeatFxSlam"] = beatEvent.SlamAmount;
            localEvent.ProjectionNumericMetadata["BeatFxPreparedAsVideo"] = preparedSlot?.PreparedAsVideo == true ? 1d : 0d;
            localEvent.ProjectionNumericMetadata["BeatFxEffectDuration"] = beatEvent.DurationSeconds;
            localEvent.ProjectionNumericMetadata["BeatFxManualTarget"] = localEvent.NumericParams["BeatFxManualTarget"];
            localEvent.ProjectionNumericMetadata["BeatFxColorTrailLifetimeMode"] = localEvent.NumericParams["BeatFxColorTrailLifetimeMode"];
            localEvent.ProjectionNumericMetadata["sceneDirectorRawVideoSegmentCarrier"] = 0d;
            localEvent.ProjectionNumericMetadata["sceneDirectorForceVideoFullFrameBeatFx"] = forceVideoFullFrameBeatFx;
            localEvent.ProjectionNumericMetadata["sceneDirectorFullFrame"] = localCompositeMandatory;
            localEvent.ProjectionNumericMetadata["BeatFxVideoUptakeStrength"] = canBindVideoSegment ? Math.Max(1d, beatEvent.Strength) : 0d;
            localEvent.ProjectionNumericMetadata["BeatFxVideoSegmentBound"] = canBindVideoSegment ? 1d : 0d;
            localEvent.ProjectionNumericMetadata["BeatFxFinalRenderSegmentBound"] = canBindVideoSegment ? 1d : 0d;
            localEvent.ProjectionNumericMetadata["centerX"] = localEvent.NumericParams["centerX"];
            localEvent.ProjectionNumericMetadata["centerY"] = localEvent.NumericParams["centerY"];
            localEvent.ProjectionNumericMetadata["radius"] = localEvent.NumericParams["radius"];
            localEvent.ProjectionNumericMetadata["BeatFxAnchorShockwaveV1"] = localEvent.NumericParams["BeatFxAnchorShockwaveV1"];
            localEvent.ProjectionNumericMetadata["BeatFxAnchorX"] = localEvent.NumericParams["BeatFxAnchorX"];
            localEvent.ProjectionNumericMetadata["BeatFxAnchorY"] = localEvent.NumericParams["BeatFxAnchorY"];
            localEvent.ProjectionNumericMetadata["BeatFxAnchorShockwaveRadius"] = localEvent.NumericParams["BeatFxAnchorShockwaveRadius"];
            localEvent.ProjectionNumericMetadata["BeatFxAnchorContractVersion"] = localEvent.NumericParams["BeatFxAnchorContractVersion"];
            localEvent.ProjectionNumericMetadata["BeatFxAnchorShockwaveCalibrationV1"] =
                localEvent.NumericParams["BeatFxAnchorShockwaveCalibrationV1"];
            localEvent.ProjectionNumericMetadata["BeatFxAnchorShockwaveLocalOnly"] =
                localEvent.NumericParams["BeatFxAnchorShockwaveLocalOnly"];
            localEvent.ProjectionNumericMetadata["BeatFxAnchorShockwaveVisiblePctTarget"] =
                localEvent.NumericParams["BeatFxAnchorShockwaveVisiblePctTarget"];
            localEvent.ProjectionNumericMetadata["BeatFxAnchorShockwaveDebugProof"] =
                localEvent.NumericParams["BeatFxAnchorShockwaveDebugProof"];
            localEvent.ProjectionNumericMetadata["targetWidth"] = localEvent.NumericParams["targetWidth"];
            localEvent.ProjectionNumericMetadata["targetHeight"] = localEvent.NumericParams["targetHeight"];
            localEvent.ProjectionNumericMetadata["BeatFxDanceLocalized"] = localEvent.NumericParams["BeatFxDanceLocalized"];
            localEvent.ProjectionNumericMetadata["BeatFxTargetConfidence"] = localEvent.NumericParams["BeatFxTargetConfidence"];
            localEvent.ProjectionNumericMetadata["BeatFxTargetFallback"] = localEvent.NumericParams["BeatFxTargetFallback"];
            localEvent.ProjectionNumericMetadata["BeatFxTargetGuard"] = localEvent.NumericParams["BeatFxTargetGuard"];
            localEvent.ProjectionNumericMetadata["BeatFxTargetStabilized"] = localEvent.NumericParams["BeatFxTargetStabilized"];
            localEvent.ProjectionStringMetadata["Origin"] = "BeatMusicCard";
            // This is based on canBindVideoSegment. A segment without complete ids is reported as
            // StillFrame here, but as FullFrameClipSegment in StringParams.
            localEvent.ProjectionStringMetadata["BeatFxVideoUptakeMode"] = shouldBindExactVideo
                ? "LocalizedDanceRegionClipSegment"
                : canBindVideoSegment ? "FullFrameClipSegment" : "StillFrame";
            localEvent.ProjectionStringMetadata["BeatFxVideoBindingState"] = canBindVideoSegment ? "BoundToPreparedVideoSegment" : "NoPreparedVideoSegment";
            localEvent.ProjectionStringMetadata["BeatFxProFamily"] = beatEvent.Family;
            localEvent.ProjectionStringMetadata["BeatFxProReason"] = beatEvent.Reason;
            localEvent.ProjectionStringMetadata["BeatEffectReason"] = beatEvent.Reason;
            localEvent.ProjectionStringMetadata["BeatFxDanceTargetRegion"] = danceTarget.Region;
            localEvent.ProjectionStringMetadata["BeatFxTargetSource"] = danceTarget.Source;
            localEvent.ProjectionStringMetadata["BeatFxTargetReason"] = danceTarget.Reason;
            localEvent.ProjectionStringMetadata["BeatFxTargetFallback"] = danceTarget.UsedFallback ? "true" : "false";
            localEvent.ProjectionStringMetadata["BeatFxTargetGuard"] = danceTarget.BadLightGuardApplied ? "true" : "false";
            localEvent.ProjectionStringMetadata["BeatFxTargetStabilized"] = danceTarget.Stabilized ? "true" : "false";
            localEvent.ProjectionStringMetadata["EffectFitFamily"] = beatEvent.EffectFitFamily;
            localEvent.ProjectionStringMetadata["EffectFitReason"] = string.IsNullOrWhiteSpace(beatEvent.EffectFitReason)
                ? beatEvent.Reason
                : beatEvent.EffectFitReason;
            localEvent.ProjectionNumericMetadata["EffectFitScore"] = beatEvent.EffectFitScore;
            localEvent.ProjectionNumericMetadata["EffectSceneSupportScore"] = beatEvent.EffectSceneSupportScore;
            localEvent.ProjectionNumericMetadata["EffectQuotaPenalty"] = beatEvent.EffectQuotaPenalty;
            localEvent.ProjectionNumericMetadata["BeatFxUserOwned"] = isVariantAutoFx ? 0d : beatEvent.IsUserOwned ? 1d : 0d;
            localEvent.ProjectionNumericMetadata["BeatFxUserLocked"] = isVariantAutoFx ? 0d : beatEvent.UserLocked ? 1d : 0d;
            localEvent.ProjectionNumericMetadata["BeatFxDirectorOwnedEditable"] = isVariantAutoFx ? 1d : 0d;
            localEvent.ProjectionStringMetadata["BeatFxDirectorOwnedEditable"] = isVariantAutoFx ? "true" : "false";
            // Reads the authority string set earlier in StringParams, keeping both copies
            // identical.
            localEvent.ProjectionStringMetadata["BeatFxSceneAuthority"] = localEvent.StringParams["BeatFxSceneAuthority"];
            localEvent.ProjectionStringMetadata["BeatFxUserPlacementId"] = beatEvent.UserPlacementId;
            localEvent.ProjectionStringMetadata["BeatFxUserTargetRegion"] = beatEvent.UserTargetRegion;
            localEvent.ProjectionStringMetadata["BeatFxAnchorTarget"] = beatEvent.UserAnchorTarget;
            localEvent.ProjectionStringMetadata["BeatFxRenderScope"] = renderScope;
            localEvent.ProjectionStringMetadata["BeatFxTriggerMode"] = triggerMode;
            localEvent.ProjectionStringMetadata["BeatFxTriggerGateReason"] = triggerGateReason;
            localEvent.ProjectionStringMetadata["BeatFxBoundPart"] = renderMovingPart;
            localEvent.ProjectionStringMetadata["BeatFxStrengthLabel"] = magicTrailStrengthLabel;
            localEvent.ProjectionStringMetadata["BeatFxCompositePolicy"] = isFullSceneBeatFx
                ? "FullSceneBeatAndMotion"
                : isSmartBeatFx ? "SmartBeatAndMotion" : "LocalMaskOnly";
            localEvent.ProjectionStringMetadata["BeatFxUserHeroBindingStatus"] = userHeroBindingStatus;
            localEvent.ProjectionNumericMetadata["BeatFxColorTrailTargetMode"] = localEvent.NumericParams["BeatFxColorTrailTargetMode"];
            localEvent.ProjectionNumericMetadata["BeatFxColorTrailBackgroundMode"] = localEvent.NumericParams["BeatFxColorTrailBackgroundMode"];
            localEvent.ProjectionNumericMetadata["BeatFxTrailConfidence"] = localEvent.NumericParams["BeatFxTrailConfidence"];
            localEvent.ProjectionNumericMetadata["BeatFxTrailLength"] = localEvent.NumericParams["BeatFxTrailLength"];
            // The metadata takes the slot's own clip values, not the maximum merged with the
            // prepared slot.
            if (slot is not null)
            {
                localEvent.ProjectionStringMetadata["EvidenceRole"] = slot.Role;
                localEvent.ProjectionStringMetadata["EvidenceReason"] = slot.EvidenceReason;
                localEvent.ProjectionNumericMetadata["ClipMotionIntensity"] = slot.ClipMotionIntensity;
                localEvent.ProjectionNumericMetadata["ClipActionPeakSeconds"] = slot.ClipActionPeakSeconds;
            }
            // Logged after the variant contract, so the flash, vignette, chromatic and blur values
            // shown are the final ones.
            if (isVariantAutoFx)
            {
                Serilog.Log.Information(
                    "[BEAT_VARIANT_DIRECTOR_FX_AUTHORITY] Effect={Effect} PlacementId={PlacementId} SceneAuthority={SceneAuthority} Scope={Scope} GlobalTintBlocked={GlobalTintBlocked:F0} ScreenFlashAllowed={ScreenFlashAllowed} Strength={Strength:F3} Flash={Flash:F3} Vignette={Vignette:F3} Chromatic={Chromatic:F3} Blur={Blur:F3} Start={Start:F3} End={End:F3}",
                    beatEvent.EffectId,
                    beatEvent.UserPlacementId,
                    localEvent.StringParams["BeatFxSceneAuthority"],
                    renderScope,
                    localEvent.NumericParams["BeatFxGlobalTintBlocked"],
                    isDirectorSceneWideBeatFx,
                    localEvent.NumericParams["BeatFxStrength"],
                    localEvent.NumericParams["BeatFxFlash"],
                    localEvent.NumericParams["BeatFxVignette"],
                    localEvent.NumericParams["BeatFxChromatic"],
                    localEvent.NumericParams["BeatFxBlur"],
                    startTimeSeconds,
                    endTimeSeconds);
            }
            // Diagnostic logs are written only for user-owned, non-variant events. The shockwave
            // calibration line is added only for shockwave effects.
            if (beatEvent.IsUserOwned && !isVariantAutoFx)
            {
                if (isAnchorShockwave)
                {
                    Serilog.Log.Information(
                        "[BEATLAB_ANCHOR_SHOCKWAVE_CALIBRATION_V1_CONTRACT] Effect={Effect} PlacementId={PlacementId} UserAnchor={UserAnchor} TargetRegion={TargetRegion} BoundPart={BoundPart} Anchor=({AnchorX:F3},{AnchorY:F3}) Radius={Radius:F3} VisiblePctTarget={VisiblePct:F3} Strength={Strength} Tier={Tier:F1} PoseTrackPlanned=true LocalOnly=true",
                        beatEvent.EffectId,
                        beatEvent.UserPlacementId,
                        beatEvent.UserAnchorTarget,
                        danceTarget.Region,
                        renderMovingPart,
                        localEvent.NumericParams["BeatFxAnchorX"],
                        localEvent.NumericParams["BeatFxAnchorY"],
                        localEvent.NumericParams["BeatFxAnchorShockwaveRadius"],
                        localEvent.NumericParams["BeatFxAnchorShockwaveVisiblePctTarget"],
                        magicTrailStrengthLabel,
                        magicTrailStrengthTier);
                }
                Serilog.Log.Information(
                    "[USER_HEROFX_BOUND] Effect={Effect} UserPlacementId={PlacementId} Target={Target} Anchor={Anchor} Scope={Scope} Trigger={Trigger} BoundPart={BoundPart} Strength={Strength} StrengthTier={StrengthTier:F1} MotionEvidence={MotionEvidence:F3} MotionGate={MotionGate:F3} BindingConfidence={BindingConfidence:F3} Start={Start:F3} End={End:F3} SegmentId={SegmentId} SourceOffset={SourceOffset:F3} Projected=true Committed=true RenderUptakePlanned=true BindingStatus={BindingStatus}",
                    beatEvent.EffectId,
                    beatEvent.UserPlacementId,
                    danceTarget.Region,
                    beatEvent.UserAnchorTarget,
                    renderScope,
                    triggerMode,
                    renderMovingPart,
                    magicTrailStrengthLabel,
                    magicTrailStrengthTier,
                    motionEvidence,
                    motionGate,
                    danceTarget.Confidence,
                    startTimeSeconds,
                    endTimeSeconds,
                    rawVideoSegmentId,
                    computedSourceOffsetSeconds,
                    userHeroBindingStatus);
                Serilog.Log.Information(
                    "[BEAT_LAB_SCOPE_AUTHORITY] Effect={Effect} PlacementId={PlacementId} Anchor={Anchor} RenderScope={Scope} TriggerMode={Trigger} Localized={Localized} FullFrame={FullFrame} MaskCoverage={MaskCoverage:F3} MotionRequired={MotionRequired} MotionEvidence={MotionEvidence:F3} MotionGate={MotionGate:F3}",
                    beatEvent.EffectId,
                    beatEvent.UserPlacementId,
                    beatEvent.UserAnchorTarget,
                    renderScope,
                    triggerMode,
                    localEvent.NumericParams["BeatFxDanceLocalized"],
                    localEvent.NumericParams["sceneDirectorFullFrame"],
                    localEvent.NumericParams["BeatFxMaskCoverageTargetPct"],
                    beatEvent.MotionRequired,
                    motionEvidence,
                    motionGate);
                Serilog.Log.Information(
                    "[BEAT_FX_TRIGGER_GATE] EffectId={EffectId} UserOwned={UserOwned} TriggerMode={TriggerMode} MotionRequired={MotionRequired} MotionEvidence={MotionEvidence:F3} MotionGate={MotionGate:F3} Skipped={Skipped} IntensityScale={IntensityScale:F3} Reason={Reason}",
                    beatEvent.EffectId,
                    beatEvent.IsUserOwned,
                    triggerMode,
                    beatEvent.MotionRequired,
                    motionEvidence,
                    motionGate,
                    skippedByMotionGate,
                    motionGate,
                    triggerGateReason);
                // The check passes when the computed offset is no lower than -0.001. The old
                // offset shown skips the video segment in its fallback chain.
                Serilog.Log.Information(
                    "[BEAT_FX_SEGMENT_OFFSET_PROOF] EffectId={EffectId} TimelineStart={TimelineStart:F3} TimelineEnd={TimelineEnd:F3} SourceClipTimelineStart={SourceClipTimelineStart:F3} SourceClipSourceOffset={SourceClipSourceOffset:F3} ComputedSourceOffset={ComputedSourceOffset:F3} OldSourceOffset={OldSourceOffset:F3} Pass={Pass}",
                    beatEvent.EffectId,
                    startTimeSeconds,
                    endTimeSeconds,
                    sourceClipTimelineStart,
                    sourceClipSourceOffset,
                    computedSourceOffsetSeconds,
                    preparedSlot?.SourceInSeconds ?? slot?.SourceOffsetSeconds ?? 0d,
                    computedSourceOffsetSeconds >= -0.001);
            }
            // Pose-track stamping prefers the prepared render path and falls back to the event's
            // source path.
            BeatLabRenderPoseTrackStamper.TryStamp(
                localEvent,
                beatEvent,
                danceTarget,
                preparedSlot?.RenderPath ?? beatEvent.SourcePath,
                startTimeSeconds,
                endTimeSeconds);
            HeroFxCoreProjectionStamp.TryStamp(localEvent, "BeatLabProjectionMasterA");
            // Normalisation comes last, after all parameters are written, using the same 0.1 s
            // minimum applied at the top of the method.
            localEvent.NormalizeTimeRange(0.1d);
            return localEvent;
        }
    }
}

/*
 * Audio timeline edits (split, trim left, trim right, set range), beat-effect placement, clipboard
 * copy and paste, and creator-control reads for the selected effect. Each public edit runs inside
 * ExecuteGuardedOperation and starts from the selected visible event or the playhead. Audio edits
 * clone the selected event, change the clone's timeline and source ranges, mark it as user-edited
 * and touch it, then hand it to the command coordinator with a source tag and detail text.
 * Selection moves to the new or replacement event only when that commit succeeds. Raw-video
 * original-audio monitor events may be split but are refused for trims and range edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Wave;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;
using Serilog;

namespace RalmeDor.App.Features.SceneDirector;

public sealed partial class SceneDirectorEventOperationsService
{
    /// <summary>
    /// Cuts the selected audio event at the playhead into two clones that share one source point.
    /// Example: an event spanning 2–6 s with SourceIn 10 and playhead 3.5 gives leftOffset 1.5 and
    /// a split source of 11.5. The left half spans 2–3.5 with SourceOut 11.5, and the right half
    /// spans 3.5–6 with SourceIn 11.5. The left half keeps the selected EventId, while the right
    /// half gets a fresh id.
    /// </summary>
    public bool SplitSelectedAudioEventAtPlayhead()
    {
        return ExecuteGuardedOperation(nameof(SplitSelectedAudioEventAtPlayhead), () =>
        {
            if (ResolveSelectedVisibleEvent() is not SceneDirectorAudioEvent selected)
            {
                return false;
            }
            // For raw-video original audio this flag changes only the log tag. Splitting is still
            // allowed, unlike the trim and range edits below.
            bool rawVideoDerived = IsRawVideoOriginalAudioMonitorTrack(selected);

            var playhead = _sessionController.SessionState.PlayheadSeconds;
            // The playhead must lie strictly more than the minimum duration inside both edges, so
            // that neither half can be shorter than MinimumDirectEventDurationSeconds.
            if (playhead <= selected.StartTimeSeconds + MinimumDirectEventDurationSeconds
                || playhead >= selected.EndTimeSeconds - MinimumDirectEventDurationSeconds)
            {
                return false;
            }

            var left = (SceneDirectorAudioEvent)selected.Clone();
            var right = (SceneDirectorAudioEvent)selected.Clone();
            var leftOffsetSeconds = playhead - selected.StartTimeSeconds;
            var splitSourceSeconds = selected.SourceInSeconds + leftOffsetSeconds;
            left.EndTimeSeconds = playhead;
            left.SourceOutSeconds = splitSourceSeconds;
            left.NormalizeAudio();
            MarkEventAsUserEdited(left, contentChanged: true);
            left.Touch();

            // The right half needs a new identity and new timestamps because it is added next to
            // the left half. The left half reuses the selected event's id.
            right.EventId = Guid.NewGuid();
            right.StartTimeSeconds = playhead;
            right.SourceInSeconds = splitSourceSeconds;
            right.Label = selected.Label;
            right.CreatedAtUtc = DateTime.UtcNow;
            right.UpdatedAtUtc = DateTime.UtcNow;
            right.NormalizeAudio();
            MarkEventAsUserEdited(right, contentChanged: true);
            right.Touch();

            var events = new List<SceneDirectorEventBase> { left, right };
            // Both halves are committed in one call, with the right half's id as the primary
            // event. If that call fails, the selection is left unchanged.
            if (!_commandCoordinator.UpsertEvents(events, right.EventId, source: "SoundTimeline", detail: $"Split sound {selected.EventId:D}"))
            {
                return false;
            }

            // Selection goes to the right half, which starts at the playhead.
            _selectionService.SelectEvent(_sessionController.SessionState.Selection, right.EventId);
            Log.Information(rawVideoDerived
                    ? "[SD_RAW_VIDEO_ORIGINAL_AUDIO_SPLIT] CardId={CardId} SourceEventId={SourceEventId} Left={LeftId} Right={RightId} Playhead={Playhead:F3} Policy=CutAllowedMoveTrimStillProtected"
                    : "[SD_AUDIO_EVENT_SPLIT] CardId={CardId} SourceEventId={SourceEventId} Left={LeftId} Right={RightId} Playhead={Playhead:F3}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                selected.EventId,
                left.EventId,
                right.EventId,
                playhead);
            return true;
        });
    }

    /// <summary>
    /// Moves the start of the selected audio to the playhead and advances SourceIn by the same
    /// offset, so that the remaining audio stays in sync. The playhead must be more than the
    /// minimum duration past the start and before the end.
    /// </summary>
    public bool TrimSelectedAudioLeftToPlayhead()
    {
        return ExecuteGuardedOperation(nameof(TrimSelectedAudioLeftToPlayhead), () =>
        {
            if (ResolveSelectedVisibleEvent() is not SceneDirectorAudioEvent selected)
            {
                return false;
            }
            if (IsRawVideoOriginalAudioMonitorTrack(selected))
            {
                Log.Information("[SD_RAW_VIDEO_ORIGINAL_AUDIO_EDIT_BLOCKED] CardId={CardId} EventId={EventId} Action=Split Reason=EditVideoLineInstead",
                    _sessionController.SessionState.ActiveCardId ?? "<none>",
                    selected.EventId);
                return false;
            }

            var playhead = _sessionController.SessionState.PlayheadSeconds;
            if (playhead <= selected.StartTimeSeconds + MinimumDirectEventDurationSeconds
                || playhead >= selected.EndTimeSeconds)
            {
                return false;
            }

            var replacement = (SceneDirectorAudioEvent)selected.Clone();
            var startOffset = playhead - selected.StartTimeSeconds;
            replacement.StartTimeSeconds = playhead;
            // SourceIn is capped at SourceOut minus the minimum duration. Example: start 2,
            // playhead 3, SourceIn 10, SourceOut 14 gives an offset of 1, so SourceIn becomes
            // min(14 − minimum, 11), which is 11.
            replacement.SourceInSeconds = Math.Min(
                replacement.SourceOutSeconds - MinimumDirectEventDurationSeconds,
                replacement.SourceInSeconds + startOffset);
            replacement.NormalizeAudio();
            MarkEventAsUserEdited(replacement, contentChanged: true);
            replacement.Touch();
            return UpsertAudioReplacement(replacement, selected, "Trim sound left");
        });
    }

    /// <summary>
    /// Moves the end of the selected audio to the playhead. The playhead must be after the start
    /// and at least the minimum duration before the end.
    /// </summary>
    public bool TrimSelectedAudioRightToPlayhead()
    {
        return ExecuteGuardedOperation(nameof(TrimSelectedAudioRightToPlayhead), () =>
        {
            if (ResolveSelectedVisibleEvent() is not SceneDirectorAudioEvent selected)
            {
                return false;
            }
            if (IsRawVideoOriginalAudioMonitorTrack(selected))
            {
                Log.Information("[SD_RAW_VIDEO_ORIGINAL_AUDIO_EDIT_BLOCKED] CardId={CardId} EventId={EventId} Action=Split Reason=EditVideoLineInstead",
                    _sessionController.SessionState.ActiveCardId ?? "<none>",
                    selected.EventId);
                return false;
            }

            var playhead = _sessionController.SessionState.PlayheadSeconds;
            if (playhead <= selected.StartTimeSeconds
                || playhead >= selected.EndTimeSeconds - MinimumDirectEventDurationSeconds)
            {
                return false;
            }

            var replacement = (SceneDirectorAudioEvent)selected.Clone();
            replacement.EndTimeSeconds = playhead;
            // SourceOut is rebuilt from SourceIn plus the kept length, with the minimum duration
            // as a floor. Example: start 2, playhead 4.5, SourceIn 10 gives SourceOut 12.5.
            replacement.SourceOutSeconds = replacement.SourceInSeconds + Math.Max(MinimumDirectEventDurationSeconds, playhead - selected.StartTimeSeconds);
            replacement.NormalizeAudio();
            MarkEventAsUserEdited(replacement, contentChanged: true);
            replacement.Touch();
            return UpsertAudioReplacement(replacement, selected, "Trim sound right");
        });
    }

    /// <summary>
    /// Applies a requested timeline range to the selected audio, then chooses one of three ways to
    /// map the source. With adjustSourceStart, the source start moves by as much as the timeline
    /// start moved. With adjustSourceEnd, the source end follows the new duration. Otherwise the
    /// source range is kept unchanged.
    /// </summary>
    public bool SetSelectedAudioEventTimeRangeSeconds(
        double startTimeSeconds,
        double endTimeSeconds,
        double previousStartTimeSeconds,
        double previousEndTimeSeconds,
        bool adjustSourceStart,
        bool adjustSourceEnd)
    {
        return ExecuteGuardedOperation(nameof(SetSelectedAudioEventTimeRangeSeconds), () =>
        {
            if (ResolveSelectedVisibleEvent() is not SceneDirectorAudioEvent selected)
            {
                return false;
            }
            if (IsRawVideoOriginalAudioMonitorTrack(selected))
            {
                Log.Information("[SD_RAW_VIDEO_ORIGINAL_AUDIO_EDIT_BLOCKED] CardId={CardId} EventId={EventId} Action=SetRange Reason=OriginalAudioFollowsVideoLine",
                    _sessionController.SessionState.ActiveCardId ?? "<none>",
                    selected.EventId);
                return false;
            }

            var replacement = (SceneDirectorAudioEvent)selected.Clone();
            // The old source bounds are read from the selected event before the range is applied.
            // The replacement's values are then overwritten in every branch below.
            var oldSourceIn = selected.SourceInSeconds;
            var oldSourceOut = selected.SourceOutSeconds;
            ApplyTimeRangeInsideSession(replacement, startTimeSeconds, endTimeSeconds);

            if (adjustSourceStart)
            {
                // The delta is measured from the start after ApplyTimeRangeInsideSession, not from
                // the requested start. Example: a previous start of 5, a resulting start of 5.4
                // and an old SourceIn of 1 give a SourceIn of 1.4. A negative result is floored at
                // 0.
                var startDelta = replacement.StartTimeSeconds - previousStartTimeSeconds;
                replacement.SourceInSeconds = Math.Max(0d, oldSourceIn + startDelta);
                replacement.SourceOutSeconds = oldSourceOut;
            }
            else if (adjustSourceEnd)
            {
                replacement.SourceInSeconds = oldSourceIn;
                // Example: SourceIn 3 with a new duration of 2.5 gives SourceOut 5.5, whatever the
                // old SourceOut was.
                replacement.SourceOutSeconds = oldSourceIn + replacement.DurationSeconds;
            }
            else
            {
                replacement.SourceInSeconds = oldSourceIn;
                replacement.SourceOutSeconds = oldSourceOut;
            }

            replacement.NormalizeAudio();
            MarkEventAsUserEdited(replacement, contentChanged: true);
            replacement.Touch();
            return UpsertAudioReplacement(replacement, selected, "Set sound range");
        });
    }

    /// <summary>
    /// Shared commit step for the trims and the range edit. It upserts a single replacement and
    /// moves the selection to it only if the coordinator accepts the upsert.
    /// </summary>
    private bool UpsertAudioReplacement(
        SceneDirectorAudioEvent replacement,
        SceneDirectorAudioEvent selected,
        string detail)
    {
        if (!_commandCoordinator.UpsertEvent(
                replacement,
                source: "SoundTimeline",
                detail: $"{detail} {selected.EventId:D}"))
        {
            return false;
        }

        _selectionService.SelectEvent(_sessionController.SessionState.Selection, replacement.EventId);
        return true;
    }

    /// <summary>
    /// Returns a file's length in seconds. It tries AudioFileReader first and then
    /// MediaFoundationReader, and returns 0 when both throw.
    /// </summary>
    private static double ProbeAudioDurationSeconds(string path)
    {
        try
        {
            using var reader = new AudioFileReader(path);
            return reader.TotalTime.TotalSeconds;
        }
        catch
        {
        }

        try
        {
            using var reader = new MediaFoundationReader(path);
            return reader.TotalTime.TotalSeconds;
        }
        catch
        {
            return 0d;
        }
    }

    /// <summary>
    /// Picks a role from keywords in the lowercased file name without its extension. The first
    /// matching group in the listed order wins, so "ambient_hit" yields Ambience, and "sunrise"
    /// yields Riser through "rise". A null path or a name with no keyword yields Sound.
    /// </summary>
    private static string GuessAudioRole(string path)
    {
        var fileName = Path.GetFileNameWithoutExtension(path)?.ToLowerInvariant() ?? string.Empty;
        if (fileName.Contains("ambient") || fileName.Contains("ambience") || fileName.Contains("atmo"))
        {
            return "Ambience";
        }
        if (fileName.Contains("whoosh") || fileName.Contains("swoosh") || fileName.Contains("transition"))
        {
            return "Whoosh";
        }
        if (fileName.Contains("hit") || fileName.Contains("impact") || fileName.Contains("boom"))
        {
            return "Impact";
        }
        if (fileName.Contains("riser") || fileName.Contains("rise"))
        {
            return "Riser";
        }
        return "Sound";
    }
    /// <summary>
    /// Places or refreshes a beat effect for a toy. If the timeline already has a beat for that
    /// toy, the earliest one is replaced through UpdateSelected. If not, a new beat is added,
    /// together with a modifier attachment on the raw-video segment under the playhead when one
    /// exists and the effect has adjustment layers.
    /// </summary>
    public bool ApplyBeatEffectToScene(string toyId)
    {
        return ExecuteGuardedOperation(nameof(ApplyBeatEffectToScene), () =>
        {
            var timeline = _sessionController.ActiveTimeline;
            if (timeline is null)
            {
                return false;
            }

            var local = BuildBeatLocalEffect(toyId);
            // The toy id is matched case-insensitively, and the results are ordered by start so
            // that the earliest existing beat's id is reused.
            var existing = timeline.Events
                .OfType<SceneDirectorLocalEffectEvent>()
                .Where(x => string.Equals(x.ToyId, toyId, StringComparison.OrdinalIgnoreCase) && SceneDirectorEffectIds.IsSceneDirectorBeat(x.EffectId))
                .OrderBy(x => x.StartTimeSeconds)
                .ToList();
            if (existing.Count > 0)
            {
                // A clone of the freshly built effect takes over the existing event's id, so the
                // update replaces that beat instead of adding a second one.
                var beat = (SceneDirectorLocalEffectEvent)local.Clone();
                beat.EventId = existing[0].EventId;
                beat.StartTimeSeconds = ClampToDuration(Math.Max(0d, beat.StartTimeSeconds));
                beat.EndTimeSeconds = ClampToDuration(Math.Max(beat.StartTimeSeconds + MinimumBeatSceneEventDurationSeconds, beat.EndTimeSeconds));
                // If clamping pulls the end back to within start plus the minimum duration, the
                // end is forced to exactly start plus the minimum, even when that lies past the
                // clamped value.
                if (beat.EndTimeSeconds <= beat.StartTimeSeconds + MinimumBeatSceneEventDurationSeconds)
                {
                    beat.EndTimeSeconds = beat.StartTimeSeconds + MinimumBeatSceneEventDurationSeconds;
                }
                StampBeatFullFrameSceneEvent(beat, toyId);
                return UpdateSelected(beat, "Beat effect");
            }

            // Only a raw-video source segment that contains the playhead can host the modifier.
            var referenceVideo = FindVideoSegmentAtTime(_sessionController.SessionState.PlayheadSeconds);
            if (referenceVideo is not null)
            {
                MirrorPrimaryAssignment(referenceVideo, local);
            }

            var events = new List<SceneDirectorEventBase> { local };
            // The modifier covers the video segment's own time range and carries a clone of only
            // the first adjustment layer.
            if (referenceVideo is not null && local.AdjustmentStack.Layers.Count > 0)
            {
                var modifier = new SceneDirectorModifierAttachmentEvent
                {
                    StartTimeSeconds = referenceVideo.StartTimeSeconds,
                    EndTimeSeconds = referenceVideo.EndTimeSeconds,
                    Label = "Beat effect on video",
                    ParentEventId = referenceVideo.EventId,
                    HostVideoEventId = referenceVideo.EventId,
                    ToyId = toyId,
                    StackOrder = ResolveNextBeatSceneStackOrder(),
                    FilterLayer = local.AdjustmentStack.Layers[0].Clone()
                };
                // The effect is parented to the host video, so both new events point to the same
                // segment.
                local.ParentEventId = referenceVideo.EventId;
                modifier.UsageRole = "effect";
                modifier.StickToVideo = true;
                modifier.SeedSource = "timeline";
                modifier.OrderPolicy = "afterClips";
                modifier.ManualOrderLocked = false;
                modifier.UpdatedAtUtc = DateTime.UtcNow;
                events.Add(modifier);
            }

            // Both events are committed together, with the beat effect as the primary event.
            return UpsertProductionEvents(events, local.EventId, "AdjustmentsTimeline", $"Placed beat effect {toyId}");
        });
    }

    /// <summary>
    /// Turns a beat local effect into a full-frame event. It applies the same start and end
    /// clamping as ApplyBeatEffectToScene, clears the target binding, and fills in a blank ToyId or
    /// Label. It then writes a fixed set of string and numeric parameters, centered at 0.5/0.5 with
    /// unit sizes. It does nothing for null input or for an effect id that is not a beat. The
    /// indexer writes overwrite any existing values for these keys.
    /// </summary>
    private void StampBeatFullFrameSceneEvent(SceneDirectorLocalEffectEvent local, string toyId)
    {
        if (local is null || !SceneDirectorEffectIds.IsSceneDirectorBeat(local.EffectId))
        {
            return;
        }

        var start = ClampToDuration(Math.Max(0d, local.StartTimeSeconds));
        var end = ClampToDuration(Math.Max(start + MinimumBeatSceneEventDurationSeconds, local.EndTimeSeconds));
        if (end <= start + MinimumBeatSceneEventDurationSeconds)
        {
            end = start + MinimumBeatSceneEventDurationSeconds;
        }
        local.StartTimeSeconds = start;
        local.EndTimeSeconds = end;
        local.TargetBinding = null;
        local.ToyId = string.IsNullOrWhiteSpace(local.ToyId) ? toyId : local.ToyId;
        local.StringParams["SceneDirectorLayerMode"] = "Beat";
        local.StringParams["TimelineLane"] = "Beats";
        local.StringParams["StagePresentation"] = "FullFrame";
        local.StringParams["EditSurface"] = "PreviewAndTimeline";
        local.StringParams["PreviewPresentation"] = "FullFrameHit";
        local.StringParams["TargetPolicy"] = "NoneFullFrame";
        local.NumericParams["sceneDirectorBeatLayer"] = 1d;
        local.NumericParams["sceneDirectorAmbientLayer"] = 0d;
        local.NumericParams["sceneDirectorFullFrame"] = 1d;
        local.NumericParams["sceneDirectorPointSeedOnly"] = 0d;
        local.NumericParams["targetKind"] = 2d;
        local.NumericParams["sceneDirectorTargetKind"] = 2d;
        local.NumericParams["centerX"] = 0.5d;
        local.NumericParams["centerY"] = 0.5d;
        local.NumericParams["radius"] = 1d;
        local.NumericParams["visibleRadius"] = 1d;
        local.NumericParams["searchRadius"] = 1d;
        local.NumericParams["targetWidth"] = 1d;
        local.NumericParams["targetHeight"] = 1d;
        local.NumericParams["sceneDirectorTargetWidth"] = 1d;
        local.NumericParams["sceneDirectorTargetHeight"] = 1d;
        local.NumericParams["sceneDirectorSearchWidth"] = 1d;
        local.NumericParams["sceneDirectorSearchHeight"] = 1d;
        local.NumericParams["sceneDirectorVisibleWidth"] = 1d;
        local.NumericParams["sceneDirectorVisibleHeight"] = 1d;
        local.NumericParams["sceneDirectorVisibleRadius"] = 1d;
        local.NumericParams["sceneDirectorAvoidTargetChrome"] = 1d;
        local.Label = string.IsNullOrWhiteSpace(local.Label) ? "Beat effect" : local.Label;
    }
    /// <summary>
    /// Both range ends are inclusive. At a cut where one segment ends and the next begins at the
    /// same time, the segment with the earlier start is returned.
    /// </summary>
    private SceneDirectorVideoEvent? FindVideoSegmentAtTime(double startSeconds)
    {
        var timeline = _sessionController.ActiveTimeline;
        if (timeline is null)
        {
            return null;
        }

        return timeline.Events
            .OfType<SceneDirectorVideoEvent>()
            .Where(IsRawVideoSourceVideoSegment)
            .Where(x => startSeconds >= x.StartTimeSeconds && startSeconds <= x.EndTimeSeconds)
            .OrderBy(x => x.StartTimeSeconds)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns one more than the highest StackOrder among local effects in the Beats lane, compared
    /// case-insensitively. Example: existing orders 0 and 3 give 4. With no such effects,
    /// DefaultIfEmpty yields null, which maps to −1, so the result is 0.
    /// </summary>
    private int ResolveNextBeatSceneStackOrder()
    {
        var timeline = _sessionController.ActiveTimeline;
        if (timeline is null)
        {
            return 0;
        }

        return timeline.Events
            .OfType<SceneDirectorLocalEffectEvent>()
            .Where(x => x.StringParams.TryGetValue("TimelineLane", out var lane)
                && string.Equals(lane, "Beats", StringComparison.OrdinalIgnoreCase))
            .DefaultIfEmpty()
            .Max(x => x?.StackOrder ?? -1) + 1;
    }

    /// <summary>
    /// Copies the selected event together with its behavior group or support cluster. The clipboard
    /// label falls back to the event kind when Label is null.
    /// </summary>
    public bool CopySelectedEventToClipboard()
    {
        return ExecuteGuardedOperation(nameof(CopySelectedEventToClipboard), () =>
        {
            var selected = ResolveSelectedVisibleEvent();
            if (selected is null)
            {
                return false;
            }

            var copyEvents = ResolveClipboardCopySet(selected);
            if (copyEvents.Count == 0)
            {
                return false;
            }

            // The selected event's id is passed along with the set so that the paste can pick its
            // primary event.
            _clipboardService.CopyEvents(copyEvents, selected.EventId, selected.Label ?? selected.Kind.ToString());
            Log.Information(
                "[SCENE_DIRECTOR_CLIPBOARD_COPY] CardId={CardId} SelectedEventId={EventId} Count={Count} ClusterAware={ClusterAware}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                selected.EventId,
                copyEvents.Count,
                copyEvents.Count > 1);
            return true;
        });
    }

    /// <summary>
    /// A null paste location places the paste at the playhead.
    /// </summary>
    public bool PasteClipboardAtPlayhead()
    {
        return PasteClipboard(null);
    }

    /// <summary>
    /// Builds paste events from the clipboard, using the playhead, the session duration, the active
    /// media unit and an optional stage location. Each event is prepared as an appended event
    /// before one combined upsert.
    /// </summary>
    public bool PasteClipboard(SceneDirectorStagePasteLocation? pasteLocation)
    {
        return ExecuteGuardedOperation(nameof(PasteClipboard), () =>
        {
            if (!_clipboardService.HasContent)
            {
                return false;
            }

            var events = _clipboardService.CreatePasteEvents(
                _sessionController.SessionState.PlayheadSeconds,
                _sessionController.SessionState.TotalDurationSeconds,
                _sessionController.SessionState.ActiveMediaUnitId,
                pasteLocation,
                out var pastedPrimaryEventId);
            if (events.Count == 0)
            {
                return false;
            }

            foreach (var pastedEvent in events)
            {
                PrepareAppendedEvent(pastedEvent);
            }

            if (!_commandCoordinator.UpsertEvents(
                    events,
                    pastedPrimaryEventId,
                    source: "Clipboard",
                    detail: $"Paste {_clipboardService.Count} Scene Director item(s)"))
            {
                return false;
            }

            // The primary id can be empty, and in that case the selection is left as it is.
            if (pastedPrimaryEventId != Guid.Empty)
            {
                _selectionService.SelectEvent(_sessionController.SessionState.Selection, pastedPrimaryEventId);
            }

            // PasteMode is StageMouse only when the location reports IsOverStage. Mouse
            // coordinates are logged as −1 when no location was given.
            Log.Information(
                "[SCENE_DIRECTOR_CLIPBOARD_PASTE] CardId={CardId} SelectedCloneEventId={EventId} Count={Count} Playhead={Playhead:F3} PasteMode={PasteMode} MouseX={MouseX:F3} MouseY={MouseY:F3}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                pastedPrimaryEventId,
                events.Count,
                _sessionController.SessionState.PlayheadSeconds,
                pasteLocation?.IsOverStage == true ? "StageMouse" : "Playhead",
                pasteLocation?.XNorm ?? -1d,
                pasteLocation?.YNorm ?? -1d);
            return true;
        });
    }

    /// <summary>
    /// Decides what is copied. A behavior event brings its whole group, an event in a support
    /// cluster brings the cluster's members when there are any, and anything else is copied alone.
    /// </summary>
    private List<SceneDirectorEventBase> ResolveClipboardCopySet(SceneDirectorEventBase selected)
    {
        if (selected is SceneDirectorBehaviorEvent behavior)
        {
            return ResolveBehaviorGroupEvents(behavior);
        }

        if (TryGetSupportCluster(selected, out _, out _))
        {
            var clusterMembers = ResolveSupportClusterMembers(selected).Cast<SceneDirectorEventBase>().ToList();
            if (clusterMembers.Count > 0)
            {
                return clusterMembers;
            }
        }

        return [selected];
    }
    /// <summary>
    /// Reads the selected local effect's numeric parameters into 0–1 controls. Each control has a
    /// default and a list of accepted parameter keys. Any other selection returns an unavailable
    /// snapshot with a hint message.
    /// </summary>
    public SceneDirectorCreatorControlSnapshot BuildSelectedCreatorControlSnapshot()
    {
        if (ResolveSelectedVisibleEvent() is not SceneDirectorLocalEffectEvent effect)
        {
            return SceneDirectorCreatorControlSnapshot.Empty("Select a placed effect to adjust its look.");
        }

        var parameters = effect.NumericParams;
        var isAtmosphere = SceneDirectorAmbientLayerRules.IsAmbientEvent(effect);
        return new SceneDirectorCreatorControlSnapshot
        {
            IsAvailable = true,
            IsAtmosphere = isAtmosphere,
            Amount = Read01(parameters, 0.65d, "Amount", "Intensity"),
            Texture = Read01(parameters, 0.50d, "TextureAmount", "sdTextureAmount", "ambientTextureAmount", "Density", "Particles", "Crystals", "Shimmer"),
            Depth = Read01(parameters, 0.50d, "Depth", "DepthLayering", "sdDepthAmount", "ambientDepthAmount"),
            Lens = Read01(parameters, 0.25d, "Lens", "LensAmount", "LensDust", "LensDebris", "sdLensAmount", "ambientLensDensity"),
            Direction = Read01(parameters, 0.50d, "Direction", "Angle", "direction", "sdDirection01"),
            KeepCaptionsClear = Read01(parameters, 0.50d, "CaptionSafety", "CaptionSafe", "sdCaptionSuppression", "ambientCaptionSuppression"),
            ProtectSubject = Read01(parameters, 0.50d, "SubjectProtection", "ProtectSubject", "FaceProtection", "sdFaceProtection", "ambientSubjectProtection"),
            Summary = isAtmosphere
                ? "Adjust the atmosphere without changing the story timing."
                : "Adjust the selected effect without letting recipes overwrite your choice."
        };
    }

    /// <summary>
    /// Reads the current value of one control from a fresh snapshot and writes back current plus
    /// delta, passed through Clamp01. A kind not listed in the switch falls back to Amount.
    /// </summary>
    public bool NudgeSelectedCreatorControl(SceneDirectorCreatorControlKind kind, double delta)
    {
        var snapshot = BuildSelectedCreatorControlSnapshot();
        if (!snapshot.IsAvailable)
        {
            return false;
        }

        var current = kind switch
        {
            SceneDirectorCreatorControlKind.Texture => snapshot.Texture,
            SceneDirectorCreatorControlKind.Depth => snapshot.Depth,
            SceneDirectorCreatorControlKind.Lens => snapshot.Lens,
            SceneDirectorCreatorControlKind.Direction => snapshot.Direction,
            SceneDirectorCreatorControlKind.KeepCaptionsClear => snapshot.KeepCaptionsClear,
            SceneDirectorCreatorControlKind.ProtectSubject => snapshot.ProtectSubject,
            _ => snapshot.Amount
        };
        return SetSelectedCreatorControl(kind, Clamp01(current + delta));
    }
}

/*
 * Edits transitions and video clips in the scene director. ApplyTransitionDirection sets a
 * transition's swipe gesture from a direction name and rebuilds its label, taking the style part
 * from ResolveTransitionStyleLabel. The two public video operations both read the selected event,
 * change clones of it and commit them through _commandCoordinator. Only after a successful commit
 * do they select the result and write a log entry. Small static helpers normalise labels and
 * directions, clamp values and strip creator-recipe keys from an event's metadata.
 */
using Serilog;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace RalmeDor.App.Features.SceneDirector;

public sealed partial class SceneDirectorEventOperationsService
{
    /// <summary>
    /// Every entry written through this logger carries a Component property naming this service.
    /// </summary>
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", nameof(SceneDirectorEventOperationsService));

    /// <summary>
    /// Each tuple is (start X, start Y, end X, end Y, angle in degrees) in normalised coordinates.
    /// The match is case-sensitive, so "Right", "left" or any unknown string takes the default
    /// left-to-right swipe at 0°.
    /// </summary>
    private static void ApplyTransitionDirection(
        SceneDirectorTransitionEvent transition,
        string direction)
    {
        var hint = direction switch
        {
            "Left" => (0.82, 0.50, 0.18, 0.50, 180.0),
            "Up" => (0.50, 0.82, 0.50, 0.18, -90.0),
            "Down" => (0.50, 0.18, 0.50, 0.82, 90.0),
            "UpRight" => (0.18, 0.82, 0.82, 0.18, -45.0),
            "DownRight" => (0.18, 0.18, 0.82, 0.82, 45.0),
            "UpLeft" => (0.82, 0.82, 0.18, 0.18, -135.0),
            "DownLeft" => (0.82, 0.18, 0.18, 0.82, 135.0),
            _ => (0.18, 0.50, 0.82, 0.50, 0.0)
        };
        transition.DirectionalHint = direction;
        transition.Gesture ??= new SceneDirectorTransitionGesture();
        transition.Gesture.StartXNorm = hint.Item1;
        transition.Gesture.StartYNorm = hint.Item2;
        transition.Gesture.EndXNorm = hint.Item3;
        transition.Gesture.EndYNorm = hint.Item4;
        transition.Gesture.GestureToken = direction;
        // Raises the magnitude to at least 0.35 and never lowers it, so a stored 0.6 stays 0.6.
        transition.Gesture.Magnitude = Math.Max(0.35d, transition.Gesture.Magnitude);
        transition.Gesture.AngleDegrees = hint.Item5;
        // Normalize runs only after every gesture field has been assigned.
        transition.Gesture.Normalize();
        transition.Label = BuildTransitionStyleLabel(ResolveTransitionStyleLabel(transition), direction);
    }

    /// <summary>
    /// The three built-in effect ids are matched without regard to case and win over any stored
    /// label. Otherwise a blank label becomes "Transition", and every "Recipe · " in the label is
    /// removed, wherever it appears.
    /// </summary>
    private static string ResolveTransitionStyleLabel(SceneDirectorTransitionEvent transition)
    {
        if (string.Equals(transition.TransitionEffectId, "VS|Transition.SD.ForwardPush", StringComparison.OrdinalIgnoreCase))
        {
            return "Forward push";
        }

        if (string.Equals(transition.TransitionEffectId, "VS|Transition.SD.DiagonalTear", StringComparison.OrdinalIgnoreCase))
        {
            return "Diagonal tear";
        }

        if (string.Equals(transition.TransitionEffectId, "VS|Transition.SD.Gate", StringComparison.OrdinalIgnoreCase))
        {
            return "Gate";
        }

        return string.IsNullOrWhiteSpace(transition.Label)
            ? "Transition"
            : transition.Label.Replace("Recipe · ", string.Empty);
    }

    private static string NormalizeTransitionDirection(string direction)
    {
        return string.IsNullOrWhiteSpace(direction) ? "Right" : direction.Trim();
    }

    private static string NormalizeManualLabel(string label)
    {
        return string.IsNullOrWhiteSpace(label)
            ? "Manual event"
            : label.Replace("Recipe · ", string.Empty).Trim();
    }

    /// <summary>
    /// Each of the six keys is removed from both the string and numeric metadata, while
    /// "CreatorRecipeLookOwner" is removed only from the numeric metadata. Local effect events also
    /// lose the same recipe entries from their own parameters, where the strength is stored as
    /// "RecipeStrength".
    /// </summary>
    private static void ClearRecipeMetadata(SceneDirectorEventBase sceneEvent)
    {
        foreach (var key in new[]
        {
            "CreatorRecipeLook",
            "CreatorRecipeKey",
            "CreatorRecipeTitle",
            "CreatorRecipeStrength",
            "CreatorRecipeAppliedUtc",
            "CreatorRecipeLayer"
        })
        {
            sceneEvent.ProjectionStringMetadata.Remove(key);
            sceneEvent.ProjectionNumericMetadata.Remove(key);
        }
        sceneEvent.ProjectionNumericMetadata.Remove("CreatorRecipeLookOwner");

        if (sceneEvent is SceneDirectorLocalEffectEvent local)
        {
            local.StringParams.Remove("CreatorRecipeLook");
            local.StringParams.Remove("CreatorRecipeKey");
            local.StringParams.Remove("CreatorRecipeTitle");
            local.NumericParams.Remove("RecipeStrength");
        }
    }

    /// <summary>
    /// NaN and both infinities return min, so +∞ gives min rather than max. Other values are
    /// clamped, for example 5 in [0, 1] gives 1.
    /// </summary>
    private static double ClampRange(double value, double min, double max)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return min;
        }

        if (value < min)
        {
            return min;
        }

        return value > max ? max : value;
    }

    /// <summary>
    /// Dispatches on the selected event's type. Returns false when nothing is selected or the
    /// selection is neither video nor audio.
    /// </summary>
    public bool SplitSelectedTimelineMediaAtPlayhead()
    {
        var sceneEvent = ResolveSelectedVisibleEvent();
        if (sceneEvent is SceneDirectorVideoEvent)
        {
            return SplitSelectedVideoEventAtPlayhead();
        }

        return sceneEvent is SceneDirectorAudioEvent && SplitSelectedAudioEventAtPlayhead();
    }

    public bool SplitSelectedVideoEventAtPlayhead()
    {
        return ExecuteGuardedOperation(nameof(SplitSelectedVideoEventAtPlayhead), () =>
        {
            if (ResolveSelectedVisibleEvent() is not SceneDirectorVideoEvent video)
            {
                return false;
            }

            var playhead = _sessionController.SessionState.PlayheadSeconds;
            // The playhead must be more than 0.05 s inside both ends. For a clip from 10 s to 20
            // s, a playhead of 10.05 is rejected and 10.06 is accepted.
            const double minimumFragmentSeconds = 0.05d;
            if (playhead <= video.StartTimeSeconds + minimumFragmentSeconds
                || playhead >= video.EndTimeSeconds - minimumFragmentSeconds)
            {
                return false;
            }

            var left = (SceneDirectorVideoEvent)SceneDirectorEventCloneUtility.Clone(video);
            var right = (SceneDirectorVideoEvent)SceneDirectorEventCloneUtility.Clone(video);
            // Maps the playhead into source time. Clip 10–20 s with SourceIn 3 s and playhead 14 s
            // gives 7 s, so the left part plays source 3–7 and the right part starts at source 7.
            var sourceSplitSeconds = video.SourceInSeconds + (playhead - video.StartTimeSeconds);

            // The left part keeps the original EventId, while the right part gets a new one below.
            // The right part's EndTimeSeconds and SourceOutSeconds are not reassigned.
            left.EndTimeSeconds = playhead;
            left.SourceOutSeconds = sourceSplitSeconds;
            left.NormalizeVideo();
            MarkEventAsUserEdited(left, true);
            left.Touch();

            right.EventId = Guid.NewGuid();
            right.StartTimeSeconds = playhead;
            right.SourceInSeconds = sourceSplitSeconds;
            right.Label = video.Label;
            right.CreatedAtUtc = DateTime.UtcNow;
            right.UpdatedAtUtc = DateTime.UtcNow;
            right.NormalizeVideo();
            MarkEventAsUserEdited(right, true);
            right.Touch();

            var events = new List<SceneDirectorEventBase> { left, right };
            // Both parts go in one upsert, with the right part's id passed alongside. Selection
            // and logging happen only if the coordinator accepts the change.
            if (!_commandCoordinator.UpsertEvents(events, right.EventId, "VideoTimeline", $"Split video {video.EventId:D}"))
            {
                return false;
            }

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, right.EventId);
            Log.Information(
                "[SD_VIDEO_EVENT_SPLIT] CardId={CardId} SourceEventId={SourceEventId} Left={LeftId} Right={RightId} Playhead={Playhead:F3} SourceSplit={SourceSplit:F3}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                video.EventId,
                left.EventId,
                right.EventId,
                playhead,
                sourceSplitSeconds);
            return true;
        });
    }

    public bool SetSelectedVideoEventTimeRangeSeconds(
        double startTimeSeconds,
        double endTimeSeconds,
        double previousStartTimeSeconds,
        double previousEndTimeSeconds,
        bool adjustSourceStart,
        bool adjustSourceEnd)
    {
        return ExecuteGuardedOperation(nameof(SetSelectedVideoEventTimeRangeSeconds), () =>
        {
            if (ResolveSelectedVisibleEvent() is not SceneDirectorVideoEvent video)
            {
                return false;
            }

            var updated = (SceneDirectorVideoEvent)SceneDirectorEventCloneUtility.Clone(video);
            // Reads the source bounds from the unchanged event, so each branch below starts from
            // the values before the edit.
            var currentSourceIn = video.SourceInSeconds;
            var currentSourceOut = video.SourceOutSeconds;

            ApplyTimeRangeInsideSession(updated, startTimeSeconds, endTimeSeconds);

            if (adjustSourceStart)
            {
                // Uses the start actually applied by ApplyTimeRangeInsideSession. Previous start
                // 10 s, applied start 12 s and SourceIn 3 s give a new SourceIn of 5 s, and the
                // result is floored at 0.
                var startDelta = updated.StartTimeSeconds - previousStartTimeSeconds;
                updated.SourceInSeconds = Math.Max(0d, currentSourceIn + startDelta);
                updated.SourceOutSeconds = currentSourceOut;
            }
            else if (adjustSourceEnd)
            {
                updated.SourceInSeconds = currentSourceIn;
                updated.SourceOutSeconds = currentSourceIn + updated.DurationSeconds;
            }
            else
            {
                updated.SourceInSeconds = currentSourceIn;
                updated.SourceOutSeconds = currentSourceOut;
            }

            updated.NormalizeVideo();
            MarkEventAsUserEdited(updated, true);
            updated.Touch();

            if (!_commandCoordinator.UpsertEvent(updated, "VideoTimeline", $"Set video range {video.EventId:D}"))
            {
                return false;
            }

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, updated.EventId);
            Log.Information(
                "[SD_VIDEO_EVENT_RANGE_SET] CardId={CardId} EventId={EventId} Start={Start:F3} End={End:F3} SourceIn={SourceIn:F3} SourceOut={SourceOut:F3}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                updated.EventId,
                updated.StartTimeSeconds,
                updated.EndTimeSeconds,
                updated.SourceInSeconds,
                updated.SourceOutSeconds);
            return true;
        });
    }
}

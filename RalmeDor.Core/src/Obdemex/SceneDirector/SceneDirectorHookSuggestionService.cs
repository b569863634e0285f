/*
 * Turns a video story card's beat data into hook suggestion events for the scene director
 * timeline. BuildSuggestions clamps the duration to at least 1 second. It then emits a local
 * effect for each of up to three beats, and a transition at the start of beats 2 and 3, skipping
 * any whose effect or transition id is blank. A beat ends at the next beat's start when that start
 * is positive, otherwise at a fixed offset. When nothing is produced and fallback is allowed,
 * AddFallbackSuggestions places up to three effects at fractions of the clip length. All events
 * are auto-suggested, system-protected Hook events.
 */
using System;
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Core.Obdemex.SceneDirector;

public static class SceneDirectorHookSuggestionService
{
    public static IReadOnlyList<SceneDirectorEventBase> BuildSuggestions(VideoStoryCardData? data, double totalDurationSeconds, string? mediaUnitId = null, bool allowFallbackSuggestions = false)
    {
        var result = new List<SceneDirectorEventBase>();
        if (data is null)
        {
            return result;
        }

        // Keeps the clamps below from capping end times at zero or a negative total.
        var safeTotal = Math.Max(1.0, totalDurationSeconds);

        // Beat 1 ends at beat 2's start, or at a fixed 1.35 s when beat 2 is missing or not
        // positive. For example, beat 2 at 3.0 s in a 10 s clip gives an end of 3.0.
        AddEffectSuggestion(
            result,
            data.Beat1EffectId,
            data.Beat1StartSeconds,
            ResolveBeatEnd(data.Beat2StartSeconds, safeTotal, 1.35),
            x: 0.50,
            y: 0.30,
            mediaUnitId: mediaUnitId,
            label: "Hook Beat 1",
            semanticTag: "hook.beat1",
            accentHex: "#47DEFF");

        if (data.Beat2StartSeconds.HasValue)
        {
            var beat2Start = Math.Max(0, data.Beat2StartSeconds.Value);
            // Unlike beat 1, the fallback end here is relative to beat 2's start: a start of 4.0
            // with no beat 3 gives min(total, 5.15).
            var beat2End = ResolveBeatEnd(
                data.Beat3StartSeconds,
                safeTotal,
                beat2Start + 1.15);

            AddEffectSuggestion(result, data.Beat2EffectId, beat2Start, beat2End,
                x: 0.54,
                y: 0.50,
                mediaUnitId: mediaUnitId,
                label: "Hook Beat 2",
                semanticTag: "hook.beat2",
                accentHex: "#A76BFF");

            // Transition 1 starts with beat 2 and uses the Beat1 transition fields, so it exists
            // only when beat 2 does.
            AddTransitionSuggestion(result, data, 1, data.Beat1TransitionEffectId, beat2Start, data.Beat1TransitionDurationSec, data.Beat1TransitionFadeOutSec, data.Beat1TransitionIntensity,
                mediaUnitId: mediaUnitId,
                label: "Hook Transition 1",
                gestureDirection: "LeftToRight");
        }

        if (data.Beat3StartSeconds.HasValue)
        {
            var beat3Start = Math.Max(0, data.Beat3StartSeconds.Value);
            // The inner Max always yields start + 1.05, so beat 3 lasts 1.05 s, capped at the clip
            // end.
            var beat3End = Math.Min(safeTotal, Math.Max(beat3Start + 1.05, beat3Start + 0.9));

            AddEffectSuggestion(result, data.Beat3EffectId, beat3Start, beat3End,
                x: 0.50,
                y: 0.70,
                mediaUnitId: mediaUnitId,
                label: "Hook Beat 3",
                semanticTag: "hook.beat3",
                accentHex: "#FFCB63");

            AddTransitionSuggestion(result, data, 2, data.Beat2TransitionEffectId, beat3Start, data.Beat2TransitionDurationSec, data.Beat2TransitionFadeOutSec, data.Beat2TransitionIntensity,
                mediaUnitId: mediaUnitId,
                label: "Hook Transition 2",
                gestureDirection: "BottomUp");
        }

        // Reached, for example, when every effect and transition id is blank.
        if (allowFallbackSuggestions && result.Count == 0)
        {
            AddFallbackSuggestions(result, data, safeTotal, mediaUnitId);
        }

        return result;
    }

    /// <summary>
    /// A next-beat start at or below 0 counts as absent. Either branch floors the end at 0.2 s and
    /// caps it at the total; for example, a next start of 0.1 in a 5 s clip gives 0.2.
    /// </summary>
    private static double ResolveBeatEnd(double? nextBeatStart, double totalDurationSeconds, double fallbackEnd)
    {
        if (nextBeatStart.HasValue && nextBeatStart.Value > 0)
        {
            return Math.Min(totalDurationSeconds, Math.Max(nextBeatStart.Value, 0.2));
        }

        return Math.Min(totalDurationSeconds, Math.Max(0.2, fallbackEnd));
    }

    private static void AddEffectSuggestion(
        List<SceneDirectorEventBase> result,
        string? effectId,
        double start,
        double end,
        double x,
        double y,
        string? mediaUnitId,
        string label,
        string semanticTag,
        string accentHex)
    {
        // A blank effect id means the beat has no effect, so no event is added.
        if (string.IsNullOrWhiteSpace(effectId))
        {
            return;
        }

        var binding = new SceneDirectorTargetBinding
        {
            Kind = SceneDirectorTargetKind.Circle,
            XNorm = x,
            YNorm = y,
            RadiusNorm = 0.14,
            Label = label,
            SuggestedSemanticTag = semanticTag
        };
        binding.Normalize();

        // Start is floored at 0, but the minimum length uses the raw start. For example, start -1
        // with end 0.5 gives 0 to 0.5, and end = max(-0.8, 0.5).
        var ev = new SceneDirectorLocalEffectEvent
        {
            Source = SceneDirectorEventSource.Hook,
            OwnershipState = SceneDirectorOwnershipState.AutoSuggested,
            LockState = SceneDirectorEventLockState.SystemProtected,
            StartTimeSeconds = Math.Max(0, start),
            EndTimeSeconds = Math.Max(start + 0.2, end),
            Label = label,
            EffectId = effectId,
            ToyId = semanticTag,
            TargetBinding = binding,
            MediaUnitId = mediaUnitId,
            PreviewMode = SceneDirectorPreviewQualityHint.Ghost,
            UsesSimplifiedLivePreview = true,
            StringParams = new Dictionary<string, string>
            {
                ["Origin"] = "HookSuggestion",
                ["AccentHex"] = accentHex,
                ["SemanticTag"] = semanticTag
            },
            NumericParams = new Dictionary<string, double>
            {
                ["Intensity"] = 0.6,
                ["Spread"] = 0.3
            }
        };
        ev.NormalizeTimeRange(0.01);
        result.Add(ev);
    }

    private static void AddTransitionSuggestion(
        List<SceneDirectorEventBase> result,
        VideoStoryCardData data,
        int transitionIndex,
        string? transitionId,
        double start,
        double duration,
        double fadeOut,
        double intensity,
        string? mediaUnitId,
        string label,
        string gestureDirection)
    {
        if (string.IsNullOrWhiteSpace(transitionId))
        {
            return;
        }

        // These tokens fill BoundaryStartMediaUnitId and BoundaryEndMediaUnitId on the event.
        ResolveTransitionBoundaryPair(data, transitionIndex, out var boundaryStartToken, out var boundaryEndToken);

        // Duration is floored at 0.2 s both for the end time and for the override. An intensity of
        // 0 or less becomes 1.0. Any direction other than BottomUp gets the left-to-right gesture.
        var ev = new SceneDirectorTransitionEvent
        {
            Source = SceneDirectorEventSource.Hook,
            OwnershipState = SceneDirectorOwnershipState.AutoSuggested,
            LockState = SceneDirectorEventLockState.SystemProtected,
            StartTimeSeconds = Math.Max(0, start),
            EndTimeSeconds = Math.Max(start + 0.2, start + Math.Max(0.2, duration)),
            Label = label,
            TransitionEffectId = transitionId,
            Placement = SceneDirectorTransitionPlacement.MediaBoundary,
            Intensity = intensity > 0 ? intensity : 1.0,
            DurationSecondsOverride = Math.Max(0.2, duration),
            FadeOutSeconds = Math.Max(0, fadeOut),
            DirectionalHint = gestureDirection,
            MediaUnitId = mediaUnitId,
            BoundaryStartMediaUnitId = boundaryStartToken,
            BoundaryEndMediaUnitId = boundaryEndToken,
            Gesture = gestureDirection switch
            {
                "BottomUp" => new SceneDirectorTransitionGesture
                {
                    StartXNorm = 0.50,
                    StartYNorm = 0.85,
                    EndXNorm = 0.50,
                    EndYNorm = 0.15,
                    GestureToken = gestureDirection
                },
                _ => new SceneDirectorTransitionGesture
                {
                    StartXNorm = 0.15,
                    StartYNorm = 0.50,
                    EndXNorm = 0.85,
                    EndYNorm = 0.50,
                    GestureToken = gestureDirection
                }
            }
        };
        ev.NormalizeTimeRange(0.01);
        result.Add(ev);
    }

    private static void ResolveTransitionBoundaryPair(VideoStoryCardData data, int transitionIndex, out string boundaryStartToken, out string boundaryEndToken)
    {
        // Negative counts are treated as zero.
        var stillCount = Math.Max(0, data?.GetOrderedStillImageCount(false) ?? 0);
        // With fewer than two stills, transition 1 spans Start to Middle, and index 2 or higher
        // spans Start to End.
        if (stillCount < 2)
        {
            boundaryStartToken = "Start";
            boundaryEndToken = transitionIndex >= 2 ? "End" : "Middle";
            return;
        }

        if (stillCount == 2)
        {
            boundaryStartToken = "Node:0";
            boundaryEndToken = "Node:1";
            return;
        }

        // With three or more stills, transition n spans nodes n-1 and n, clamped to the last pair.
        // With 4 stills, index 2 gives Node:1 to Node:2 and index 5 gives Node:2 to Node:3.
        var startIndex = transitionIndex <= 1 ? 0 : Math.Min(stillCount - 2, transitionIndex - 1);
        var endIndex = Math.Min(stillCount - 1, startIndex + 1);
        boundaryStartToken = $"Node:{startIndex}";
        boundaryEndToken = $"Node:{endIndex}";
    }

    private static void AddFallbackSuggestions(List<SceneDirectorEventBase> result, VideoStoryCardData data, double totalDurationSeconds, string? mediaUnitId)
    {
        var safeTotal = Math.Max(1.0, totalDurationSeconds);
        // Prefers the global effect, then beat 1's effect, then a built-in id, so the fallbacks
        // never lack an effect id.
        var fallbackEffectId = string.IsNullOrWhiteSpace(data.GlobalEffectId)
            ? (!string.IsNullOrWhiteSpace(data.Beat1EffectId)
                ? data.Beat1EffectId
                : "scene.director.fallback")
            : data.GlobalEffectId;

        // The opening spans 0.10 to 0.90 s, which always fits because the total is at least 1 s.
        AddEffectSuggestion(
            result,
            fallbackEffectId,
            start: 0.10,
            end: Math.Min(safeTotal, 0.90),
            x: 0.32,
            y: 0.34,
            mediaUnitId: mediaUnitId,
            label: "Story opening",
            semanticTag: "scene.opening",
            accentHex: "#47DEFF");

        // The build starts at 35% of the clip, but no later than 0.9 s before the end, and ends at
        // 62%. A 2.0 s total gives start min(0.7, 1.1) = 0.7 and end 1.24.
        if (safeTotal >= 1.8)
        {
            AddEffectSuggestion(
                result,
                fallbackEffectId,
                start: Math.Min(safeTotal * 0.35, Math.Max(0.2, safeTotal - 0.9)),
                end: Math.Min(safeTotal, safeTotal * 0.62),
                x: 0.56,
                y: 0.48,
                mediaUnitId: mediaUnitId,
                label: "Story build",
                semanticTag: "scene.build",
                accentHex: "#A76BFF");
        }

        if (safeTotal >= 2.5)
        {
            // The payoff starts at 72% and lasts 0.9 s, capped at the end; a 3.0 s total gives
            // 2.16 to 3.0.
            var laterStart = Math.Max(0.2, safeTotal * 0.72);
            AddEffectSuggestion(
                result,
                fallbackEffectId,
                start: laterStart,
                end: Math.Min(safeTotal, laterStart + 0.9),
                x: 0.52,
                y: 0.68,
                mediaUnitId: mediaUnitId,
                label: "Story payoff",
                semanticTag: "scene.payoff",
                accentHex: "#FFCB63");
        }
    }
}

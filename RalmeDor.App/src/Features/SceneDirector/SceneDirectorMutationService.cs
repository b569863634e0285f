/*
 * Produces four variant events from one Scene Director event. Each variant is cloned through
 * SceneDirectorEventCloneUtility and gets a new id, a label with a profile suffix, and a later
 * start time while keeping its length. Local effect variants also get a scaled intensity, wider
 * spread, a direction bias and hint strings in their parameter dictionaries. Behaviour variants
 * get shifted timing and a notes string, and any other event type yields an empty list.
 */
using System;
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorMutationService
{
    public IReadOnlyList<SceneDirectorEventBase> BuildMutations(SceneDirectorEventBase sourceEvent)
    {
        if (sourceEvent is null) throw new ArgumentNullException(nameof(sourceEvent));
        // The match is on runtime type, so subclasses of the two event types take the same path.
        return sourceEvent switch
        {
            SceneDirectorLocalEffectEvent local => BuildLocalMutations(local),
            SceneDirectorBehaviorEvent behavior => BuildBehaviorMutations(behavior),
            _ => Array.Empty<SceneDirectorEventBase>()
        };
    }

    private static IReadOnlyList<SceneDirectorEventBase> BuildLocalMutations(SceneDirectorLocalEffectEvent source)
    {
        // The profiles escalate from Subtle to Chaotic. Starting from intensity 0.6 and spread
        // 0.30, intensity becomes 0.504, 0.6, 0.672 and 0.708, and spread becomes 0.32, 0.36, 0.40
        // and 0.44.
        var subtle = CloneLocal(source, "Subtle", timeShift: 0.02, intensityScale: 0.84, spreadAdd: 0.02, directionBias: -0.04);
        // This call runs after CloneLocal and overwrites the direction hint that CloneLocal
        // derived from the bias, so the wording passed here is what the variant keeps.
        ApplyLocalPreviewHints(subtle, "holds tighter around the source", "tight falloff", "keeps almost the same beat window");
        var cinematic = CloneLocal(source, "Cinematic", timeShift: 0.05, intensityScale: 1.0, spreadAdd: 0.06, directionBias: 0.04);
        ApplyLocalPreviewHints(cinematic, "opens slightly toward the surrounding frame", "medium spread", "nudges the moment forward for a cleaner read");
        var intense = CloneLocal(source, "Intense", timeShift: 0.08, intensityScale: 1.12, spreadAdd: 0.10, directionBias: 0.10);
        ApplyLocalPreviewHints(intense, "pushes outward with more pressure", "wide spread", "extends the active read a little longer");
        var chaotic = CloneLocal(source, "Chaotic", timeShift: 0.12, intensityScale: 1.18, spreadAdd: 0.14, directionBias: 0.16);
        // Chaos is read from the source with a default of 0.25, raised by 0.20 and capped at 1. A
        // missing value gives 0.45, and 0.9 gives 1.0.
        chaotic.NumericParams["Chaos"] = Math.Min(1.0, Get(source, "Chaos", 0.25) + 0.20);
        ApplyLocalPreviewHints(chaotic, "breaks harder and spreads wider", "burst spread", "leans into instability without destroying the timing");

        return new SceneDirectorEventBase[] { subtle, cinematic, intense, chaotic };
    }

    private static SceneDirectorLocalEffectEvent CloneLocal(SceneDirectorLocalEffectEvent source, string profile, double timeShift, double intensityScale, double spreadAdd, double directionBias)
    {
        var clone = (SceneDirectorLocalEffectEvent)SceneDirectorEventCloneUtility.Clone(source);
        clone.EventId = Guid.NewGuid();
        clone.Label = (source.Label ?? source.ToyId) + " · " + profile;

        // Lengths under 0.18 s are stretched to 0.18, and the shifted start never goes below 0.
        // For example, a 1.00–1.10 source cloned as Intense becomes 1.08–1.26.
        var duration = Math.Max(0.18, source.EndTimeSeconds - source.StartTimeSeconds);
        clone.StartTimeSeconds = Math.Max(0d, source.StartTimeSeconds + timeShift);
        clone.EndTimeSeconds = clone.StartTimeSeconds + duration;
        // Intensity is capped at 1.0 and spread at 0.95. Missing keys default to 0.6 and 0.30
        // respectively.
        clone.NumericParams["Intensity"] = Math.Min(1.0, Get(source, "Intensity", 0.6) * intensityScale);
        clone.NumericParams["Spread"] = Math.Min(0.95, Get(source, "Spread", 0.30) + spreadAdd);
        clone.NumericParams["DirectionBias"] = directionBias;
        clone.StringParams["MutationProfile"] = profile;
        // Of the biases used (-0.04, 0.04, 0.10, 0.16), only 0.10 and 0.16 exceed 0.08. Subtle's
        // -0.04 is not below -0.04, so it reads as balanced until the preview hints replace it.
        clone.StringParams["MutationDirectionHint"] = directionBias > 0.08 ? "pushes outward" : directionBias < -0.04 ? "holds tighter around the source" : "stays balanced around the source";
        clone.StringParams["MutationCommitHint"] = "Preview the variant, then duplicate it or replace the source.";
        // End is already at least start plus 0.18, so this call only re-asserts the minimum
        // window.
        ClampTimeWindow(clone);
        clone.Touch();
        return clone;
    }

    private static IReadOnlyList<SceneDirectorEventBase> BuildBehaviorMutations(SceneDirectorBehaviorEvent source)
    {
        // Behaviour variants shift by 0.04, 0.08, 0.10 and 0.12 s. Their parameters are left
        // alone, and the profile and hints exist only in the Notes text, which replaces any
        // existing notes.
        var focused = CloneBehavior(source, "Focused", 0.04, "locks the read tighter around the selected area");
        var cinematic = CloneBehavior(source, "Cinematic", 0.08, "opens the timing slightly for a cleaner reveal");
        var escalated = CloneBehavior(source, "Escalated", 0.10, "leans harder into the current behavior stack");
        var unsettled = CloneBehavior(source, "Unsettled", 0.12, "keeps the same idea but lets the behavior breathe more unevenly");

        return new SceneDirectorEventBase[] { focused, cinematic, escalated, unsettled };
    }

    private static SceneDirectorBehaviorEvent CloneBehavior(SceneDirectorBehaviorEvent source, string profile, double timeShift, string note)
    {
        var clone = (SceneDirectorBehaviorEvent)SceneDirectorEventCloneUtility.Clone(source);
        clone.EventId = Guid.NewGuid();
        clone.Label = (source.Label ?? source.BehaviorId) + " · " + profile;
        // The minimum length for behaviour variants is 0.20 s, compared with 0.18 s for local
        // effects, and no later clamp is applied.
        var duration = Math.Max(0.20, source.EndTimeSeconds - source.StartTimeSeconds);
        clone.StartTimeSeconds = Math.Max(0d, source.StartTimeSeconds + timeShift);
        clone.EndTimeSeconds = clone.StartTimeSeconds + duration;
        clone.Notes = $"MutationProfile={profile}; {note}; MutationDirectionHint=behavior-led focus; MutationSpreadHint=expanded group read; MutationCommitHint=Preview the behavior shell first, then replace or duplicate it.";
        clone.Touch();
        return clone;
    }

    private static void ApplyLocalPreviewHints(SceneDirectorLocalEffectEvent local, string directionHint, string spreadHint, string timingHint)
    {
        local.StringParams["MutationDirectionHint"] = directionHint;
        local.StringParams["MutationSpreadHint"] = spreadHint;
        local.StringParams["MutationTimingHint"] = timingHint;
    }

    private static void ClampTimeWindow(SceneDirectorLocalEffectEvent local)
    {
        if (local.EndTimeSeconds < local.StartTimeSeconds + 0.18)
            local.EndTimeSeconds = local.StartTimeSeconds + 0.18;
    }

    /// <summary>
    /// Returns the stored value when the key exists and the given fallback otherwise.
    /// </summary>
    private static double Get(SceneDirectorLocalEffectEvent source, string key, double fallback)
        => source.NumericParams.TryGetValue(key, out var value) ? value : fallback;
}

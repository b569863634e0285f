/*
 * Repairs loaded video story data in place, and returns at once on null. It fills a missing audio
 * and hook-engine state, passes the card to the scene director migration, then maps both beat
 * transition ids through NormalizeTransitionId. It finishes by fixing each clip's loop mode,
 * speed, target duration and transition effect id.
 */
using System;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.Core.Obdemex.Models.VideoStory;

public static class VideoStoryMigration
{
    public static void Normalize(VideoStoryCardData? data)
    {
        if (data == null)
        {
            return;
        }

        data.Audio ??= new VideoStoryAudioSettings();
        data.HookEngine ??= new HookEngineState();
        SceneDirectorMigrationService.Normalize(data);

        // Blank or aliased beat ids become the canonical gate transition.
        data.Beat1TransitionEffectId = NormalizeTransitionId(data.Beat1TransitionEffectId, "VS|Transition.CineThreeStageGate");
        data.Beat2TransitionEffectId = NormalizeTransitionId(data.Beat2TransitionEffectId, "VS|Transition.CineThreeStageGate");

        // The beat transitions above are normalized even when the card has no clips.
        if (data.Clips == null || data.Clips.Count == 0)
        {
            return;
        }

        for (int i = 0; i < data.Clips.Count; i++)
        {
            var clip = data.Clips[i];
            // Null entries are skipped and left in the list.
            if (clip == null)
            {
                continue;
            }

            // A numeric value outside the defined enum members falls back to Loop.
            if (!Enum.IsDefined(typeof(VideoStoryLoopMode), clip.LoopMode))
            {
                clip.LoopMode = VideoStoryLoopMode.Loop;
            }

            // A zero or negative speed becomes 1. A negative target duration becomes 0, and a
            // duration of 0 is kept.
            if (clip.PlaybackSpeed <= 0)
            {
                clip.PlaybackSpeed = 1;
            }

            if (clip.TargetDurationSeconds < 0)
            {
                clip.TargetDurationSeconds = 0;
            }

            // Only effect ids with the transition prefix are rewritten; the prefix check ignores
            // case, and other ids stay untouched.
            if (!string.IsNullOrWhiteSpace(clip.EffectId) &&
                clip.EffectId.StartsWith("VS|Transition.", StringComparison.OrdinalIgnoreCase))
            {
                clip.EffectId = NormalizeTransitionId(clip.EffectId, "VS|Transition.CineThreeStageGate");
            }
        }
    }

    /// <summary>
    /// For example, "vs|transition.inkrevealmorph" returns the fallback in its own casing. Ids that
    /// are not aliases come back unchanged, casing included.
    /// </summary>
    private static string NormalizeTransitionId(string? effectId, string fallback)
    {
        if (string.IsNullOrWhiteSpace(effectId))
        {
            return fallback;
        }

        if (string.Equals(effectId, fallback, StringComparison.OrdinalIgnoreCase))
        {
            return fallback;
        }

        // These aliases map back to the canonical transition.
        if (string.Equals(effectId, "VS|Transition.CineForwardGate", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(effectId, "VS|Transition.RevealTearMorph", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(effectId, "VS|Transition.InkRevealMorph", StringComparison.OrdinalIgnoreCase))
        {
            return fallback;
        }

        return effectId;
    }
}

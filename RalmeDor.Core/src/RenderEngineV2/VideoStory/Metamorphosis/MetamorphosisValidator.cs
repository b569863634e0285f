/*
 * Checks that a video story is ready for the Metamorphosis effect and, on success, reports the
 * story's end time. TryValidate runs its checks in a fixed order and returns at the first failure
 * with a message, most of which carry a Fix hint for the user. storyEndSeconds is filled in only
 * once both enable flags pass.
 */
using System;
using System.IO;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Core.RenderEngineV2.VideoStory.Metamorphosis;

public static class MetamorphosisValidator
{
    public static bool TryValidate(VideoStoryCardData story, out double storyEndSeconds, out string reason)
    {
        storyEndSeconds = 0;
        reason = string.Empty;

        if (story == null)
        {
            reason = "Story is null.";
            return false;
        }

        if (!story.MetamorphosisEnabled)
        {
            reason = "MetamorphosisEnabled=false.";
            return false;
        }

        if (!story.BeatMarkersEnabled)
        {
            reason = "BeatMarkersEnabled=false (Metamorphosis requires Beat Mode timeline). Fix=Enable Beat Mode and run Beat preflight.";
            return false;
        }

        storyEndSeconds = ResolveStoryEndSeconds(story);
        // This uses the same 0.01 s threshold as ResolveStoryEndSeconds, so it fails only when
        // both stored durations are at or below it.
        if (storyEndSeconds <= 0.01)
        {
            reason = "StoryEndSeconds is missing. Fix=Run Beat preflight/editor so narration duration is cached.";
            return false;
        }

        if (story.Beat2StartSeconds == null || story.Beat3StartSeconds == null)
        {
            reason = "Beat2 or Beat3 is unset. Fix=Open Beat Markers and set Beat2 + Beat3.";
            return false;
        }

        double beat2 = story.Beat2StartSeconds.Value;
        double beat3 = story.Beat3StartSeconds.Value;
        if (beat2 < 0 || beat3 < 0)
        {
            reason = "Beat2/Beat3 must be >= 0. Fix=Re-set beat markers.";
            return false;
        }

        // Beats need more than 0.02 s of separation: Beat2=1.00 with Beat3=1.02 fails, and so does
        // a Beat3 within 0.02 s of the end. The negated form also rejects NaN values.
        if (!(beat2 + 0.02 < beat3))
        {
            reason = $"Beat order invalid. Beat2={beat2:F3}s Beat3={beat3:F3}s Fix=Beat2 must be earlier than Beat3.";
            return false;
        }

        if (!(beat3 + 0.02 < storyEndSeconds))
        {
            reason = $"Beat3 must be before StoryEnd. Beat3={beat3:F3}s End={storyEndSeconds:F3}s Fix=Move Beat3 earlier or fix narration duration.";
            return false;
        }

        if (!HasValidFile(story.ImageStartPath))
        {
            reason = "Start image missing/invalid. Fix=Pick ImageStartPath.";
            return false;
        }

        if (!HasValidFile(story.ImageMidPath))
        {
            reason = "Mid image missing/invalid. Fix=Pick ImageMidPath.";
            return false;
        }

        if (!HasValidFile(story.ImageEndPath))
        {
            reason = "End image missing/invalid. Fix=Pick ImageEndPath.";
            return false;
        }

        return true;
    }

    public static double ResolveStoryEndSeconds(VideoStoryCardData story)
    {
        if (story == null)
            return 0;

        // StoryEndSeconds takes precedence over NarrationDurationSeconds, and each counts only
        // above 0.01 s, so zero or tiny values fall through to the next.
        if (story.StoryEndSeconds > 0.01)
            return story.StoryEndSeconds;

        if (story.NarrationDurationSeconds > 0.01)
            return story.NarrationDurationSeconds;

        return 0;
    }

    private static bool HasValidFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Any exception from File.Exists is treated as a missing file, and the path is trimmed
        // first so surrounding spaces do not matter.
        try
        {
            return File.Exists(path.Trim());
        }
        catch
        {
            return false;
        }
    }
}

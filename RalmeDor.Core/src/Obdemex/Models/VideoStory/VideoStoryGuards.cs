/*
 * Static checks on video story data: throw when there are no clips, give the reason a clip should
 * be skipped, and flag clips whose original audio plays at a changed speed.
 */
using System;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Core.Obdemex.Models.VideoStory;

internal static class VideoStoryGuards
{
    /// <summary>
    /// These codes appear in brackets in exception messages.
    /// </summary>
    public const string NoClips = "VS_GUARD_NO_CLIPS";
    public const string NoAudio = "VS_GUARD_NO_AUDIO";
    public const string InvalidDuration = "VS_GUARD_BAD_DURATION";

    public static void EnsureHasClips(VideoStoryCardData data)
    {
        if (data == null || data.Clips.Count == 0)
        {
            // A null card is reported with the same NoClips code.
            throw new InvalidOperationException($"[{NoClips}]");
        }
    }

    /// <summary>
    /// Checks run in order and the first failure sets reason. Reason is empty exactly when the
    /// method returns false.
    /// </summary>
    public static bool ShouldSkipClip(VideoStoryClipData? clip, out string reason)
    {
        if (clip == null)
        {
            reason = "Clip is null";
            return true;
        }

        if (!clip.HasValidVideoPath())
        {
            reason = "Missing video path";
            return true;
        }

        if (!clip.HasValidTargetDuration())
        {
            reason = "Invalid target duration";
            return true;
        }

        reason = string.Empty;
        return false;
    }

    public static bool RequiresAudioSpeedWarning(VideoStoryClipData? clip)
    {
        if (clip == null)
        {
            return false;
        }

        // A tolerance of 0.0001 applies, so a speed of 1.00005 raises no warning.
        return clip.UseOriginalAudio && Math.Abs(clip.PlaybackSpeed - 1.0) > 0.0001;
    }
}

using System;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

/// <summary>
/// Effect ids of the video-story family and how they are classified.
/// </summary>
public static class VideoStoryEffectCatalog
{
    public const string PassThroughEffectId = "VS|PassThrough";

    public static bool IsPassThrough(string? effectId)
    {
        if (string.IsNullOrWhiteSpace(effectId))
            return true;

        string id = effectId.Trim();
        return string.Equals(id, PassThroughEffectId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(id, "PassThrough", StringComparison.OrdinalIgnoreCase)
            || string.Equals(id, "None", StringComparison.OrdinalIgnoreCase);
    }
}

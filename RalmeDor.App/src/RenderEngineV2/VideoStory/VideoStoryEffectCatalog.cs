using System;
using RalmeDor.Core.RenderEngineV2.Effects;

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

    public static bool IsTransition(string? effectId)
    {
        return !string.IsNullOrWhiteSpace(effectId)
            && effectId.Trim().StartsWith("VS|Transition.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the effect's registered media contract takes a video primary source but no
    /// image.
    /// </summary>
    public static bool IsVideoOnly(string? effectId)
    {
        if (IsPassThrough(effectId))
            return false;

        EffectMediaContract contract = EffectRegistry.GetEffectKeyContract(effectId);
        return contract.SupportsVideoPrimary && !contract.SupportsImagePrimary;
    }
}

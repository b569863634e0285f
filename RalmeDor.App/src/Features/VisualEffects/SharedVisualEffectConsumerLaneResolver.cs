namespace RalmeDor.App.Features.VisualEffects;

/// <summary>
/// Sorts an effect consumer into the lane its parity counters belong to. The consumer name
/// decides first (e.g. "GpuVideoStory.SlideMaterialBinding" is the video story lane); a
/// consumer name that says nothing falls back to the effect id's family.
/// </summary>
internal static class SharedVisualEffectConsumerLaneResolver
{
    public static SharedVisualEffectConsumerLane Resolve(string? consumer, string? effectId)
    {
        var name = consumer ?? string.Empty;
        if (Has(name, "Preview")) return SharedVisualEffectConsumerLane.Preview;
        if (Has(name, "SceneDirector")) return SharedVisualEffectConsumerLane.SceneDirector;
        if (Has(name, "Beat")) return SharedVisualEffectConsumerLane.BeatCard;
        if (Has(name, "VideoStory")) return SharedVisualEffectConsumerLane.VideoStory;
        if (Has(name, "Story")) return SharedVisualEffectConsumerLane.StoryCard;
        if (Has(name, "Render")) return SharedVisualEffectConsumerLane.Render;

        var id = effectId ?? string.Empty;
        if (Has(id, "VS|SD.")) return SharedVisualEffectConsumerLane.SceneDirector;
        if (Has(id, "Beat")) return SharedVisualEffectConsumerLane.BeatCard;
        if (id.StartsWith("VS|", StringComparison.OrdinalIgnoreCase)) return SharedVisualEffectConsumerLane.VideoStory;
        return SharedVisualEffectConsumerLane.Unknown;
    }

    private static bool Has(string text, string part) => text.Contains(part, StringComparison.OrdinalIgnoreCase);
}

namespace RalmeDor.App.Features.Story.Guidance;

/// <summary>
/// What the story card does for a repair action key sent by the guidance builders.
/// </summary>
public enum StoryCardRepairRoute
{
    None,
    StoryEditor,
    ImagesTab,
    VoiceTab,
    Preset,
    Captions,
    SceneDirector,
    HookEngine,
    RebuildPreview,
    PlayPreview,
    Render,
    Settings
}

public static class StoryCardRepairRoutes
{
    /// <summary>
    /// Keys match in any letter case and with surrounding blanks; unknown keys give None.
    /// </summary>
    public static StoryCardRepairRoute Resolve(string? actionKey)
    {
        return (actionKey ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "open_story" or "open_narration" => StoryCardRepairRoute.StoryEditor,
            "open_video_source" or "open_assets" or "open_assets_images" or "open_assets_clip" => StoryCardRepairRoute.ImagesTab,
            "open_voice" or "open_assets_ambient" => StoryCardRepairRoute.VoiceTab,
            "open_preset" => StoryCardRepairRoute.Preset,
            "open_captions" => StoryCardRepairRoute.Captions,
            "open_scene_director" => StoryCardRepairRoute.SceneDirector,
            "open_hook" => StoryCardRepairRoute.HookEngine,
            "rebuild_preview" => StoryCardRepairRoute.RebuildPreview,
            "open_preview" => StoryCardRepairRoute.PlayPreview,
            "ready_render" or "open_render" => StoryCardRepairRoute.Render,
            "open_settings" => StoryCardRepairRoute.Settings,
            _ => StoryCardRepairRoute.None
        };
    }
}

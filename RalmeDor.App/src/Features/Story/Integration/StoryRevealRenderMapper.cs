/*
 * Builds the render-time effect plan for a story by delegating to the preview mapper.
 */
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.App.Features.Story.Reveal;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Integration;

public static class StoryRevealRenderMapper
{
    /// <summary>
    /// Passes forRender: true, so the render variant of the shared mapping is used.
    /// </summary>
    public static VideoStoryEffectPlan Map(VideoStoryCardData story, StoryRevealSessionState state, double totalDurationSeconds)
        => StoryRevealPreviewMapper.MapInternal(story, state, totalDurationSeconds, forRender: true);
}

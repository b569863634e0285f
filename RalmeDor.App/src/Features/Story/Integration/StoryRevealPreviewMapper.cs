using RalmeDor.App.Features.Story.Effects;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Integration;

/// <summary>
/// Builds the card's effect plan and puts the reveal session's narration-locked policy on it. The
/// result is kept on the session as its preview or render plan.
/// </summary>
public static class StoryRevealPreviewMapper
{
    private static readonly StoryEffectPlanAugmenter Augmenter = new();

    internal static VideoStoryEffectPlan MapInternal(VideoStoryCardData story, StoryRevealSessionState state, double totalDurationSeconds, bool forRender)
    {
        if (story is null)
            throw new ArgumentNullException(nameof(story));
        if (state is null)
            throw new ArgumentNullException(nameof(state));

        var total = totalDurationSeconds > 0.01 ? totalDurationSeconds : state.ResolvedDurationSeconds;
        var plan = VideoStoryEffectPlanBuilder.Build(story, total);
        plan.IsNlrs = true;
        Augmenter.Augment(story, state, plan, forRender);
        if (forRender)
            state.RenderPlan = plan;
        else
            state.PreviewPlan = plan;
        return plan;
    }
}

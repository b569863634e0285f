/*
 * Picks the one next action a creator should take on a story card, given as a title, detail text,
 * button label, action key and target surface. Resolve reads the card's saved preset and a
 * recovery snapshot, then walks ordered gates and returns at the first unmet one, so each later
 * gate can assume the earlier ones passed. MapActionToSurface serves only the recovery branch,
 * turning a recovery action key into a surface; the other branches set their surface directly.
 */
using RalmeDor.App.Features.CreatorFlow;
using RalmeDor.App.Features.CreatorRecipes;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Guidance;

/// <summary>
/// Holds no state of its own, so calls do not depend on each other and repeated calls for the same
/// card differ only if the persisted session, registry or card data changed.
/// </summary>
public static class StoryCardGuidanceActionResolver
{
    /// <summary>
    /// Returns the single next creator step, checked in fixed priority: critical recovery, source,
    /// style, story, images, voice, Scene Director, render. Reordering the checks changes which
    /// step is shown first.
    /// </summary>
    public static CreatorFlowNextAction Resolve(ObdemexCardData? card)
    {
        VideoStoryCardData? story = card?.VideoStory;
        // Session and preset state are read fresh on each call. A null card never resolves a
        // preset.
        CreatorFlowSessionPersistence sessionPersistence = new();
        CreatorFlowPresetRegistry presetRegistry = new();
        // The preset comes from the session's stored key for this card's Id; when the registry
        // resolves nothing, preset stays null and the style gate below stops the flow.
        CreatorRecipeDefinition? preset = card is null ? null : presetRegistry.Resolve(sessionPersistence.GetPresetKey(card.Id));

        // The snapshot is built before the null-story check, so it receives the card and story
        // even when either is null.
        StoryCardRecoverySnapshot recovery = new StoryCardRecoveryService().Build(card, story);
        // A critical recovery issue wins even over a missing style, and it maps its own action key
        // to a surface.
        if (recovery.PrimaryIssue is not null && recovery.PrimaryIssue.IsCritical)
        {
            return new CreatorFlowNextAction
            {
                Title = recovery.PrimaryIssue.Title,
                Detail = recovery.PrimaryIssue.Detail,
                ButtonText = "Fix it",
                ActionKey = recovery.PrimaryIssue.ActionKey,
                Surface = MapActionToSurface(recovery.PrimaryIssue.ActionKey)
            };
        }

        // This gate sits before the preset gate, so a card with no video story asks for a source
        // first even when no style has been chosen.
        if (story is null)
        {
            return new CreatorFlowNextAction
            {
                Title = "Choose the Short source",
                Detail = "Start with story + images, or drop in one finished MP4 and polish it with Scene Director.",
                ButtonText = "Open source setup",
                ActionKey = "open_video_source",
                Surface = CreatorFlowSurface.AssetCommander
            };
        }

        // All five readiness flags are computed up front, before any of them is tested. The image
        // check also reports targetImageCount, which the visual title and detail builders reuse.
        bool hasVideoSource = StoryCardGuidanceRules.HasVideoSource(card, story, false);
        bool hasStoryText = StoryCardGuidanceRules.HasStoryText(story);
        bool hasImages = StoryCardGuidanceRules.HasMinimumStoryImages(card, story, out int targetImageCount);
        bool hasNarration = StoryCardGuidanceRules.HasNarrationReady(story);
        bool hasOpeningReady = StoryCardGuidanceRules.HasOpeningReady(card, story);

        // Past this point preset is known to be non-null, so its hints can be read directly.
        if (preset is null)
        {
            return new CreatorFlowNextAction
            {
                Title = "Choose the Short style",
                Detail = "Pick a creator recipe first. Obvovo will set the mood, captions, motion defaults, and upload tone before you build the story.",
                ButtonText = "Choose style",
                ActionKey = "open_preset",
                Surface = CreatorFlowSurface.StoryCard
            };
        }

        // A video-source workflow skips the story-text requirement.
        if (!hasVideoSource && !hasStoryText)
        {
            return new CreatorFlowNextAction
            {
                Title = $"Write the {preset.Title} story",
                Detail = preset.StoryHint,
                ButtonText = "Open story",
                ActionKey = "open_story",
                Surface = CreatorFlowSurface.StoryCard
            };
        }

        // When a video source exists, this failing means the MP4 reference needs reconnecting
        // rather than images being missing.
        if (!hasImages)
        {
            // The detail text is chosen in three ways. With a video source it is fixed text. In
            // the three-image flow it is the preset's ImageHint, falling back to the built detail
            // when that hint is null. Otherwise it is the built detail. For example, a text story
            // in the three-image flow whose preset has no ImageHint gets BuildVisualNextDetail
            // with targetImageCount.
            return new CreatorFlowNextAction
            {
                Title = hasVideoSource ? "Reconnect the main video" : StoryCardGuidanceRules.BuildVisualNextTitle(story, targetImageCount),
                Detail = hasVideoSource
                    ? "The guide found a video-source workflow, but the MP4 reference needs attention."
                    : StoryCardGuidanceRules.UsesThreeImageFlow(story)
                        ? preset?.ImageHint ?? StoryCardGuidanceRules.BuildVisualNextDetail(story, targetImageCount)
                        : StoryCardGuidanceRules.BuildVisualNextDetail(story, targetImageCount),
                ButtonText = hasVideoSource ? "Open video source" : "Open Asset Commander",
                ActionKey = hasVideoSource ? "open_video_source" : "open_assets",
                Surface = CreatorFlowSurface.AssetCommander
            };
        }

        // Narration is not required when a video source supplies the audio.
        if (!hasVideoSource && !hasNarration)
        {
            // A preset with no TimingHint falls back to the generic voice text.
            return new CreatorFlowNextAction
            {
                Title = "Lock the spoken timing",
                Detail = preset?.TimingHint ?? "Use ElevenLabs, custom narration audio, or the stored line durations before render.",
                ButtonText = "Open voice",
                ActionKey = "open_narration",
                Surface = CreatorFlowSurface.StoryCard
            };
        }

        // Unlike the story-text and narration gates, this check applies to both the video-source
        // and the story-plus-images workflows.
        if (!hasOpeningReady)
        {
            return new CreatorFlowNextAction
            {
                Title = "Open Scene Director",
                Detail = hasVideoSource
                    ? "Scene Director is the polish layer: effects, local light, transitions, and final motion toggle."
                    : "Scene Director opens without generating narration now. Polish the look, then render when you are happy.",
                ButtonText = "Open Scene Director",
                ActionKey = "open_scene_director",
                Surface = CreatorFlowSurface.StoryCard
            };
        }

        // Reached only when every earlier gate passed. The detail text names the workflow by
        // whether a video source was found.
        return new CreatorFlowNextAction
        {
            Title = "Render when you are happy",
            Detail = hasVideoSource
                ? "Video source and Scene Director are ready. Render the final MP4 when the polish feels right."
                : "Story, visuals, and voice are ready. Scene Director can polish the look; render when you are happy.",
            ButtonText = "Render final",
            ActionKey = "ready_render",
            Surface = CreatorFlowSurface.Render
        };
    }

    /// <summary>
    /// Unknown action keys fall back to the story card.
    /// </summary>
    private static CreatorFlowSurface MapActionToSurface(string actionKey)
    {
        // For example, a critical issue keyed "open_assets_clip" opens Asset Commander, while a
        // key missing from this table, such as "open_preset", lands on the story card.
        return actionKey switch
        {
            "open_assets" => CreatorFlowSurface.AssetCommander,
            "open_assets_images" => CreatorFlowSurface.AssetCommander,
            "open_assets_clip" => CreatorFlowSurface.AssetCommander,
            "open_assets_ambient" => CreatorFlowSurface.AssetCommander,
            "open_video_source" => CreatorFlowSurface.AssetCommander,
            "open_narration" => CreatorFlowSurface.StoryCard,
            "open_hook" => CreatorFlowSurface.StoryCard,
            "open_scene_director" => CreatorFlowSurface.StoryCard,
            "rebuild_preview" => CreatorFlowSurface.StoryCard,
            "open_preview" => CreatorFlowSurface.StoryCard,
            "open_render" => CreatorFlowSurface.Render,
            "ready_render" => CreatorFlowSurface.Render,
            _ => CreatorFlowSurface.StoryCard
        };
    }
}

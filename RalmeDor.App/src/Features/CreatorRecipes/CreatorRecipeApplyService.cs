using System;
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.CreatorRecipes;

public sealed class CreatorRecipeApplyService
{
    private static readonly string[] MetadataKeys =
    {
        "creatorRecipeKey",
        "creatorRecipeTitle",
        "creatorRecipeCategory",
        "creatorRecipeUploadTone",
        "creatorRecipePublishTemplateKey",
        "creatorRecipeTitlePrompt",
        "creatorRecipeDescriptionPrompt",
        "creatorRecipeTagPrompt",
        "creatorRecipeCaptionStyleKey",
        "creatorRecipeCaptionLabel",
        "creatorRecipeSceneDirectorHint",
        "creatorRecipeNextStepHint",
        "creatorRecipeAppliedUtc"
    };

    public CreatorRecipeApplyResult Apply(ObdemexCardData? card, CreatorRecipeDefinition? recipe, string? previousPresetKey)
    {
        if (card?.VideoStory == null)
        {
            return new CreatorRecipeApplyResult
            {
                Success = false,
                Message = "Open a Story Card first."
            };
        }

        if (recipe == null)
        {
            return new CreatorRecipeApplyResult
            {
                Success = false,
                Message = "Recipe not found."
            };
        }

        var story = card.VideoStory;
        var undo = BuildUndoState(card, story, recipe.Title, previousPresetKey);

        ApplyStoryDefaults(card, story, recipe);

        var nextStepKey = ResolveNextStepKey(card, story);
        var nextStepLabel = BuildNextStepLabel(nextStepKey, recipe);

        return new CreatorRecipeApplyResult
        {
            Success = true,
            Recipe = recipe,
            UndoState = undo,
            NextStepKey = nextStepKey,
            NextStepLabel = nextStepLabel,
            Message = string.IsNullOrWhiteSpace(recipe.ApplySummary)
                ? recipe.Title + " is ready. Next: " + nextStepLabel
                : recipe.ApplySummary + " Next: " + nextStepLabel
        };
    }

    public bool Undo(ObdemexCardData? card, CreatorRecipeUndoState? undo)
    {
        if (card?.VideoStory == null || undo == null)
        {
            return false;
        }

        var story = card.VideoStory;
        story.SceneDirectorBaseMotionMode = undo.PreviousBaseMotionMode;
        story.SceneDirectorVideoSourceBaseMotionFinalRenderEnabled = undo.PreviousFinalBaseMotionEnabled;

        story.Audio ??= new VideoStoryAudioSettings();
        story.Audio.NarrationPresetKey = undo.PreviousNarrationPresetKey ?? string.Empty;

        var captions = story.EnsureCaptions();
        captions.BurnInEnabled = undo.PreviousCaptionBurnInEnabled;
        captions.ExportSidecars = undo.PreviousCaptionExportSidecars;
        captions.StyleKey = undo.PreviousCaptionStyleKey;
        captions.TimingOffsetMilliseconds = undo.PreviousCaptionTimingOffsetMilliseconds;
        captions.SafeZoneGuardEnabled = undo.PreviousCaptionSafeZoneGuardEnabled;
        captions.ApplyStyleToAll = true;
        captions.NormalizeInPlace();

        story.Beat1EffectId = undo.PreviousBeat1EffectId;
        story.Beat2EffectId = undo.PreviousBeat2EffectId;
        story.Beat3EffectId = undo.PreviousBeat3EffectId;
        story.Beat1EffectDurationSeconds = undo.PreviousBeat1EffectDurationSeconds;
        story.Beat2EffectDurationSeconds = undo.PreviousBeat2EffectDurationSeconds;
        story.Beat3EffectDurationSeconds = undo.PreviousBeat3EffectDurationSeconds;
        story.Beat1FadeOutSeconds = undo.PreviousBeat1FadeOutSeconds;
        story.Beat2FadeOutSeconds = undo.PreviousBeat2FadeOutSeconds;
        story.Beat3FadeOutSeconds = undo.PreviousBeat3FadeOutSeconds;
        story.Beat1TransitionEffectId = undo.PreviousBeat1TransitionEffectId;
        story.Beat2TransitionEffectId = undo.PreviousBeat2TransitionEffectId;
        story.Beat1TransitionDurationSec = undo.PreviousBeat1TransitionDurationSec;
        story.Beat2TransitionDurationSec = undo.PreviousBeat2TransitionDurationSec;
        story.Beat1TransitionFadeOutSec = undo.PreviousBeat1TransitionFadeOutSec;
        story.Beat2TransitionFadeOutSec = undo.PreviousBeat2TransitionFadeOutSec;
        story.Beat1TransitionIntensity = undo.PreviousBeat1TransitionIntensity;
        story.Beat2TransitionIntensity = undo.PreviousBeat2TransitionIntensity;
        story.DirectorRandomnessEnabled = undo.PreviousDirectorRandomnessEnabled;
        story.DirectorSeedLocked = undo.PreviousDirectorSeedLocked;

        card.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in undo.PreviousMetadataValues)
        {
            if (pair.Value == null)
            {
                card.Metadata.Remove(pair.Key);
            }
            else
            {
                card.Metadata[pair.Key] = pair.Value;
            }
        }

        card.LastEditedAt = DateTime.UtcNow;
        return true;
    }

    private static CreatorRecipeUndoState BuildUndoState(
        ObdemexCardData card,
        VideoStoryCardData story,
        string recipeTitle,
        string? previousPresetKey)
    {
        var metadata = card.Metadata ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var previousMetadata = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in MetadataKeys)
        {
            previousMetadata[key] = metadata.TryGetValue(key, out var value) ? value : null;
        }

        return new CreatorRecipeUndoState
        {
            RecipeTitle = recipeTitle ?? string.Empty,
            PreviousPresetKey = previousPresetKey ?? string.Empty,
            PreviousNarrationPresetKey = story.Audio?.NarrationPresetKey ?? string.Empty,
            PreviousCaptionBurnInEnabled = story.EnsureCaptions().BurnInEnabled,
            PreviousCaptionExportSidecars = story.EnsureCaptions().ExportSidecars,
            PreviousCaptionStyleKey = story.EnsureCaptions().StyleKey,
            PreviousCaptionTimingOffsetMilliseconds = story.EnsureCaptions().TimingOffsetMilliseconds,
            PreviousCaptionSafeZoneGuardEnabled = story.EnsureCaptions().SafeZoneGuardEnabled,
            PreviousBaseMotionMode = SceneDirectorBaseMotionModeHelper.Normalize(story.SceneDirectorBaseMotionMode),
            PreviousFinalBaseMotionEnabled = story.SceneDirectorVideoSourceBaseMotionFinalRenderEnabled,
            PreviousBeat1EffectId = story.Beat1EffectId ?? string.Empty,
            PreviousBeat2EffectId = story.Beat2EffectId ?? string.Empty,
            PreviousBeat3EffectId = story.Beat3EffectId ?? string.Empty,
            PreviousBeat1EffectDurationSeconds = story.Beat1EffectDurationSeconds,
            PreviousBeat2EffectDurationSeconds = story.Beat2EffectDurationSeconds,
            PreviousBeat3EffectDurationSeconds = story.Beat3EffectDurationSeconds,
            PreviousBeat1FadeOutSeconds = story.Beat1FadeOutSeconds,
            PreviousBeat2FadeOutSeconds = story.Beat2FadeOutSeconds,
            PreviousBeat3FadeOutSeconds = story.Beat3FadeOutSeconds,
            PreviousBeat1TransitionEffectId = story.Beat1TransitionEffectId ?? string.Empty,
            PreviousBeat2TransitionEffectId = story.Beat2TransitionEffectId ?? string.Empty,
            PreviousBeat1TransitionDurationSec = story.Beat1TransitionDurationSec,
            PreviousBeat2TransitionDurationSec = story.Beat2TransitionDurationSec,
            PreviousBeat1TransitionFadeOutSec = story.Beat1TransitionFadeOutSec,
            PreviousBeat2TransitionFadeOutSec = story.Beat2TransitionFadeOutSec,
            PreviousBeat1TransitionIntensity = story.Beat1TransitionIntensity,
            PreviousBeat2TransitionIntensity = story.Beat2TransitionIntensity,
            PreviousDirectorRandomnessEnabled = story.DirectorRandomnessEnabled,
            PreviousDirectorSeedLocked = story.DirectorSeedLocked,
            PreviousMetadataValues = previousMetadata
        };
    }

    private static void ApplyStoryDefaults(ObdemexCardData card, VideoStoryCardData story, CreatorRecipeDefinition recipe)
    {
        story.SceneDirectorBaseMotionMode = SceneDirectorBaseMotionModeHelper.Normalize(recipe.BaseMotionMode);
        story.SceneDirectorVideoSourceBaseMotionFinalRenderEnabled = SceneDirectorBaseMotionModeHelper.ShouldEnableVideoSourceFinalRender(recipe.BaseMotionMode);

        story.Audio ??= new VideoStoryAudioSettings();
        story.Audio.NarrationPresetKey = recipe.NarrationPresetKey ?? string.Empty;

        var captions = story.EnsureCaptions();
        captions.BurnInEnabled = true;
        captions.ExportSidecars = true;
        captions.StyleKey = VideoStoryCaptionSettings.NormalizeStyleKey(recipe.CaptionStyleKey);
        captions.TimingOffsetMilliseconds = -120;
        captions.SafeZoneGuardEnabled = true;
        captions.ApplyStyleToAll = true;
        captions.NormalizeInPlace();

        story.Beat1EffectId = recipe.Beat1EffectId;
        story.Beat2EffectId = recipe.Beat2EffectId;
        story.Beat3EffectId = recipe.Beat3EffectId;
        story.Beat1EffectDurationSeconds = recipe.Beat1EffectDurationSeconds;
        story.Beat2EffectDurationSeconds = recipe.Beat2EffectDurationSeconds;
        story.Beat3EffectDurationSeconds = recipe.Beat3EffectDurationSeconds;
        story.Beat1FadeOutSeconds = recipe.Beat1FadeOutSeconds;
        story.Beat2FadeOutSeconds = recipe.Beat2FadeOutSeconds;
        story.Beat3FadeOutSeconds = recipe.Beat3FadeOutSeconds;
        story.Beat1TransitionEffectId = recipe.Beat1TransitionEffectId;
        story.Beat2TransitionEffectId = recipe.Beat2TransitionEffectId;
        story.Beat1TransitionDurationSec = recipe.Beat1TransitionDurationSec;
        story.Beat2TransitionDurationSec = recipe.Beat2TransitionDurationSec;
        story.Beat1TransitionFadeOutSec = recipe.Beat1TransitionFadeOutSec;
        story.Beat2TransitionFadeOutSec = recipe.Beat2TransitionFadeOutSec;
        story.Beat1TransitionIntensity = recipe.Beat1TransitionIntensity;
        story.Beat2TransitionIntensity = recipe.Beat2TransitionIntensity;
        story.DirectorRandomnessEnabled = recipe.DirectorRandomnessEnabled;
        story.DirectorSeedLocked = recipe.DirectorSeedLocked;

        story.SceneDirectorBasePreviewFresh = false;
        if (story.HookEngine != null)
        {
            story.HookEngine.LastPreviewFresh = false;
        }

        card.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        card.Metadata["creatorRecipeKey"] = recipe.Key;
        card.Metadata["creatorRecipeTitle"] = recipe.Title;
        card.Metadata["creatorRecipeCategory"] = recipe.Category;
        card.Metadata["creatorRecipeUploadTone"] = recipe.UploadTone;
        card.Metadata["creatorRecipePublishTemplateKey"] = recipe.PublishTemplateKey;
        card.Metadata["creatorRecipeTitlePrompt"] = recipe.TitlePrompt;
        card.Metadata["creatorRecipeDescriptionPrompt"] = recipe.DescriptionPrompt;
        card.Metadata["creatorRecipeTagPrompt"] = recipe.TagPrompt;
        card.Metadata["creatorRecipeCaptionStyleKey"] = recipe.CaptionStyleKey;
        card.Metadata["creatorRecipeCaptionLabel"] = recipe.CaptionLabel;
        card.Metadata["creatorRecipeSceneDirectorHint"] = recipe.SceneDirectorHint;
        card.Metadata["creatorRecipeNextStepHint"] = recipe.NextStepHint;
        card.Metadata["creatorRecipeAppliedUtc"] = DateTime.UtcNow.ToString("O");
        card.LastEditedAt = DateTime.UtcNow;
    }

    private static string ResolveNextStepKey(ObdemexCardData card, VideoStoryCardData story)
    {
        if (!Features.Story.Guidance.StoryCardGuidanceRules.HasStoryText(story))
        {
            return "story";
        }

        if (!Features.Story.Guidance.StoryCardGuidanceRules.HasMinimumStoryImages(card, story, out _))
        {
            return "images";
        }

        if (!Features.Story.Guidance.StoryCardGuidanceRules.HasNarrationReady(story))
        {
            return "narration";
        }

        if (!Features.Story.Guidance.StoryCardGuidanceRules.HasOpeningReady(card, story))
        {
            return "director";
        }

        if (!Features.Story.Guidance.StoryCardGuidanceRules.HasFreshPreview(story))
        {
            return "preview";
        }

        return "render";
    }

    private static string BuildNextStepLabel(string nextStepKey, CreatorRecipeDefinition recipe)
    {
        return nextStepKey switch
        {
            "story" => "write or drop your story text",
            "images" => string.IsNullOrWhiteSpace(recipe.NextStepHint) ? "add your key images" : recipe.NextStepHint,
            "narration" => "make the voice ready",
            "director" => "build the opening plan",
            "preview" => "refresh the preview",
            "render" => "render the Short",
            _ => "continue the card"
        };
    }
}

public sealed class CreatorRecipeApplyResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string NextStepKey { get; init; } = string.Empty;
    public string NextStepLabel { get; init; } = string.Empty;
    public CreatorRecipeUndoState? UndoState { get; init; }
    public CreatorRecipeDefinition? Recipe { get; init; }
}

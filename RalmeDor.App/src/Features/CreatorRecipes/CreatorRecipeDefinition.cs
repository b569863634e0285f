/*
 * Holds one creator recipe as a flat set of init-only preset values: text for display and prompts,
 * caption and narration choices, and timing and effect settings for three beats and the
 * transitions between them. It has no logic and no validation. Each value is set once in an object
 * initializer and can only be read after that.
 */
using System.Collections.Generic;

namespace RalmeDor.App.Features.CreatorRecipes;

public sealed class CreatorRecipeDefinition
{
    /// <summary>
    /// String properties start as empty strings, not null, so readers can compare or test them
    /// without null checks unless an initializer assigns null on purpose.
    /// </summary>
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string BestFor { get; init; } = string.Empty;
    public string Outcome { get; init; } = string.Empty;
    public string ApplySummary { get; init; } = string.Empty;
    public string UploadTone { get; init; } = string.Empty;
    public string PublishTemplateKey { get; init; } = string.Empty;
    public string TitlePrompt { get; init; } = string.Empty;
    public string DescriptionPrompt { get; init; } = string.Empty;
    public string TagPrompt { get; init; } = string.Empty;
    public string StoryHint { get; init; } = string.Empty;
    public string ImageHint { get; init; } = string.Empty;
    public string TimingHint { get; init; } = string.Empty;
    public string PlanFamilyHint { get; init; } = string.Empty;
    public string FocusHint { get; init; } = string.Empty;
    public string AccentLabel { get; init; } = string.Empty;
    public string SceneDirectorHint { get; init; } = string.Empty;
    public string NextStepHint { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the other labels, this one has a non-empty default, so a recipe that leaves it out
    /// still shows "High fit".
    /// </summary>
    public string ConfidenceLabel { get; init; } = "High fit";
    public string MotionLabel { get; init; } = string.Empty;
    public RalmeDor.Core.Obdemex.Models.VideoStory.SceneDirectorBaseMotionMode BaseMotionMode { get; init; } = RalmeDor.Core.Obdemex.Models.VideoStory.SceneDirectorBaseMotionMode.Cinematic;
    public string CaptionStyleKey { get; init; } = "clean_white";
    public string CaptionLabel { get; init; } = "Clean captions";
    public string NarrationPresetKey { get; init; } = string.Empty;
    public string NarrationLabel { get; init; } = string.Empty;
    public string Beat1EffectId { get; init; } = "VS|Motion.CineAnchorFlow";
    public string Beat2EffectId { get; init; } = "VS|Motion.CineAnchorFlow";
    public string Beat3EffectId { get; init; } = "VS|Motion.CinePayoffLock";
    /// <summary>
    /// The effect durations default to 0, while the fade-outs below have non-zero defaults; this
    /// class does not define what a zero duration means.
    /// </summary>
    public double Beat1EffectDurationSeconds { get; init; }
    public double Beat2EffectDurationSeconds { get; init; }
    public double Beat3EffectDurationSeconds { get; init; }
    public double Beat1FadeOutSeconds { get; init; } = 0.36;
    public double Beat2FadeOutSeconds { get; init; } = 0.38;
    public double Beat3FadeOutSeconds { get; init; } = 0.34;
    /// <summary>
    /// Only two transition slots exist for the three beats.
    /// </summary>
    public string Beat1TransitionEffectId { get; init; } = "VS|Transition.CineThreeStageGate";
    public string Beat2TransitionEffectId { get; init; } = "VS|Transition.CineThreeStageGate";
    public double Beat1TransitionDurationSec { get; init; } = 1.55;
    public double Beat2TransitionDurationSec { get; init; } = 1.55;
    public double Beat1TransitionFadeOutSec { get; init; } = 0.18;
    public double Beat2TransitionFadeOutSec { get; init; } = 0.18;
    public double Beat1TransitionIntensity { get; init; } = 1.0;
    public double Beat2TransitionIntensity { get; init; } = 1.0;
    /// <summary>
    /// By default, director randomness is on and the seed is not locked.
    /// </summary>
    public bool DirectorRandomnessEnabled { get; init; } = true;
    public bool DirectorSeedLocked { get; init; }
    /// <summary>
    /// The default is a new empty list, so reading this property gives an empty list, not null,
    /// unless an initializer assigns null.
    /// </summary>
    public IReadOnlyList<string> PreviewBullets { get; init; } = new List<string>();
}

/*
 * Defines a fixed catalog of six video story recipes. Each one pairs creator-facing guidance text
 * (title, category, prompts for title, description and tags, story, image and timing hints,
 * preview bullets) with concrete settings: a caption style key, a narration preset key, a
 * SceneDirectorBaseMotionMode, motion effect ids and fade-outs for three beats, and transition ids
 * and durations for two boundaries, plus intensities in five recipes. The static Items initializer
 * calls BuildRecipes once, and both public methods only read that list. GetAll hands back the
 * whole list, while Resolve scans it front to back for one key, so a lookup costs at most six
 * comparisons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.CreatorRecipes;

/// <summary>
/// Holds the fixed set of creator recipes and looks them up by key; every instance shares the one
/// static list, so recipes are never added or changed at run time.
/// </summary>
public sealed class CreatorRecipeRegistry
{
    /// <summary>
    /// Returns the shared list itself, in declaration order, so callers that show recipes see them
    /// in the order written in BuildRecipes.
    /// </summary>
    public IReadOnlyList<CreatorRecipeDefinition> GetAll() => Items;

    /// <summary>
    /// Returns null for a null, empty or whitespace key, and also when no recipe matches, so
    /// callers must check for null before applying a recipe.
    /// </summary>
    public CreatorRecipeDefinition Resolve(string key)
    {
        // The guard must run before the lookup because the predicate calls key.Trim(), which would
        // throw a NullReferenceException on a null key. A key of only spaces, such as "   ", is
        // also stopped here, so the list is never scanned for a key that trims to empty.
        if (string.IsNullOrWhiteSpace(key))
        {
            // A blank key gives the same null as an unknown one, so Resolve("  ") and
            // Resolve("unknown_recipe") look identical to the caller. A caller that needs to tell
            // these cases apart must test the key itself before calling.
            return null;
        }

        // The key is trimmed and compared ignoring case, so " Top5_Countdown " resolves to the
        // same recipe as "top5_countdown"; if two recipes ever shared a key, only the first in the
        // list would be found.
        return Items.FirstOrDefault(x => string.Equals(x.Key, key.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Built once when the type is first used and reused afterwards; GetAll and Resolve both read
    /// this same instance.
    /// </summary>
    private static readonly IReadOnlyList<CreatorRecipeDefinition> Items = BuildRecipes();

    /// <summary>
    /// Each recipe's Key is its lookup key and matches its PublishTemplateKey, so keys must stay
    /// unique across the list or Resolve will only ever find the first match.
    /// </summary>
    private static IReadOnlyList<CreatorRecipeDefinition> BuildRecipes()
    {
        // The history recipe sets no transition intensities, so those two values keep whatever
        // default CreatorRecipeDefinition gives them, unlike the other five recipes.
        return new List<CreatorRecipeDefinition>
        {
            new()
            {
                // Effect and transition ids share a "VS|" prefix followed by a Motion or
                // Transition name; three beats carry motion effects and two boundaries carry
                // transitions, so a three-beat story has two transitions between its beats.
                Key = "dark_mystery_fact",
                Title = "Dark Mystery Fact",
                Subtitle = "A cold hook, slow pressure, one final answer.",
                Category = "Mystery",
                BestFor = "Unsolved cases, strange places, lost tech, creepy facts.",
                Outcome = "Tension first, explanation second, payoff last.",
                ApplySummary = "Mystery recipe applied: slower voice, cinematic motion, darker reveal timing and upload tone.",
                UploadTone = "Curious, serious, no cheap clickbait.",
                PublishTemplateKey = "dark_mystery_fact",
                TitlePrompt = "Start with the unanswered question or the strangest detail.",
                DescriptionPrompt = "Keep it short: one sentence of context, one reason to watch, one soft CTA.",
                TagPrompt = "mystery, strange history, facts, documentary shorts",
                StoryHint = "Open with the question, delay certainty, reveal the answer only after the viewer understands the stakes.",
                ImageHint = "Use a hook image, a detail image, and a final proof/reveal image.",
                TimingHint = "Let the first line breathe; keep the middle tight; make the last line feel final.",
                PlanFamilyHint = "Mystery reveal",
                FocusHint = "Question first",
                AccentLabel = "Mystery",
                SceneDirectorHint = "Use one local pulse on the clue and a strong reveal transition only at the image boundary.",
                NextStepHint = "Add the hook image next so the mystery has a face.",
                ConfidenceLabel = "High demand fit",
                MotionLabel = "Cinematic motion",
                CaptionStyleKey = "cinematic_lower",
                CaptionLabel = "Cinematic lower captions",
                NarrationPresetKey = "mysterious",
                NarrationLabel = "Mysterious voice",
                BaseMotionMode = SceneDirectorBaseMotionMode.MotionLab,
                Beat1EffectId = "VS|Motion.CineAnchorFlow",
                Beat2EffectId = "VS|Motion.CineAnchorFlow",
                Beat3EffectId = "VS|Motion.CinePayoffLock",
                Beat1FadeOutSeconds = 0.42,
                Beat2FadeOutSeconds = 0.42,
                Beat3FadeOutSeconds = 0.36,
                Beat1TransitionEffectId = "VS|Transition.CineThreeStageGate",
                Beat2TransitionEffectId = "VS|Transition.CineThreeStageGate",
                Beat1TransitionDurationSec = 1.65,
                Beat2TransitionDurationSec = 1.75,
                Beat1TransitionIntensity = 1.00,
                Beat2TransitionIntensity = 1.08,
                PreviewBullets = new[]
                {
                    "Hook: ask the question fast.",
                    "Visuals: clue → pressure → answer.",
                    "Upload tone: serious curiosity."
                }
            },
            new()
            {
                Key = "top5_countdown",
                Title = "Top 5 Countdown",
                Subtitle = "Fast facts, clean rhythm, strongest entry last.",
                Category = "Countdown",
                BestFor = "Rankings, size comparisons, strongest/rarest/most expensive lists.",
                Outcome = "Readable pacing with a clear reason to stay until #1.",
                ApplySummary = "Countdown recipe applied: energetic voice, safe motion, punchy forward transitions and upload tone.",
                UploadTone = "Direct, fast, promise the #1 payoff.",
                PublishTemplateKey = "top5_countdown",
                TitlePrompt = "Lead with the comparison: Top 5 biggest, rarest, strongest, or most unbelievable.",
                DescriptionPrompt = "Mention the topic and that #1 is the biggest payoff.",
                TagPrompt = "top5, countdown, facts, comparison, shorts",
                StoryHint = "Each line should beat the previous one. Save the biggest fact for the last line.",
                ImageHint = "Use one clear image per entry. Avoid clutter and tiny subjects.",
                TimingHint = "Keep line length similar so the countdown feels predictable and fast.",
                PlanFamilyHint = "Countdown",
                FocusHint = "Payoff ladder",
                AccentLabel = "Top 5",
                SceneDirectorHint = "Use clean transitions and avoid too many local effects; clarity wins countdowns.",
                NextStepHint = "Add the five visuals in the exact ranking order.",
                ConfidenceLabel = "High demand fit",
                MotionLabel = "Smooth motion",
                CaptionStyleKey = "yellow_punch",
                CaptionLabel = "Yellow punch captions",
                NarrationPresetKey = "energetic",
                NarrationLabel = "Energetic voice",
                BaseMotionMode = SceneDirectorBaseMotionMode.Smooth,
                Beat1EffectId = "VS|Motion.CineAnchorFlow",
                Beat2EffectId = "VS|Motion.CineAnchorFlow",
                Beat3EffectId = "VS|Motion.CinePayoffLock",
                Beat1FadeOutSeconds = 0.30,
                Beat2FadeOutSeconds = 0.30,
                Beat3FadeOutSeconds = 0.28,
                Beat1TransitionEffectId = "VS|Transition.CineForwardGate",
                Beat2TransitionEffectId = "VS|Transition.CineForwardGate",
                Beat1TransitionDurationSec = 1.15,
                Beat2TransitionDurationSec = 1.15,
                Beat1TransitionIntensity = 0.92,
                Beat2TransitionIntensity = 0.96,
                PreviewBullets = new[]
                {
                    "Hook: promise the #1 payoff.",
                    "Visuals: smallest to biggest impact.",
                    "Upload tone: quick and confident."
                }
            },
            new()
            {
                Key = "history_reveal",
                Title = "History Reveal",
                Subtitle = "Real-world context with a cinematic reveal.",
                Category = "History",
                BestFor = "Weapons, ancient tech, vanished places, strange historical machines.",
                Outcome = "Documentary trust with enough drama to hold attention.",
                ApplySummary = "History recipe applied: calm-cinematic voice, proof-first hints, stable motion and reveal transitions.",
                UploadTone = "Credible, clear, dramatic only where the fact earns it.",
                PublishTemplateKey = "history_reveal",
                TitlePrompt = "Use the object, event, or machine name and one shocking fact.",
                DescriptionPrompt = "One short context line, then the strongest detail from the story.",
                TagPrompt = "history, historical facts, documentary, rare machines, shorts",
                StoryHint = "Name the subject early, explain why it matters, end with the surprising scale or consequence.",
                ImageHint = "Use real references when possible: object, scale/context, final proof.",
                TimingHint = "Do not rush the name or scale numbers; those are the credibility beats.",
                PlanFamilyHint = "Documentary reveal",
                FocusHint = "Proof wins",
                AccentLabel = "History",
                SceneDirectorHint = "Let the proof image stay readable. Use effects as emphasis, not fog.",
                NextStepHint = "Add the strongest real reference image next.",
                ConfidenceLabel = "High demand fit",
                MotionLabel = "Smooth motion",
                CaptionStyleKey = "clean_white",
                CaptionLabel = "Clean white captions",
                NarrationPresetKey = "calm",
                NarrationLabel = "Calm clear voice",
                BaseMotionMode = SceneDirectorBaseMotionMode.Smooth,
                Beat1EffectId = "VS|Motion.CineAnchorFlow",
                Beat2EffectId = "VS|Motion.CineAnchorFlow",
                Beat3EffectId = "VS|Motion.CinePayoffLock",
                Beat1FadeOutSeconds = 0.34,
                Beat2FadeOutSeconds = 0.36,
                Beat3FadeOutSeconds = 0.34,
                Beat1TransitionEffectId = "VS|Transition.CineThreeStageGate",
                Beat2TransitionEffectId = "VS|Transition.CineThreeStageGate",
                Beat1TransitionDurationSec = 1.45,
                Beat2TransitionDurationSec = 1.55,
                PreviewBullets = new[]
                {
                    "Hook: name the real subject.",
                    "Visuals: object → scale → proof.",
                    "Upload tone: credible and sharp."
                }
            },
            new()
            {
                Key = "creature_lore",
                Title = "Creature Lore",
                Subtitle = "A threat, a trace, then the full reveal.",
                Category = "Creature",
                BestFor = "Monster lore, mythical animals, cryptids, sci-fi creatures, horror facts.",
                Outcome = "A clear creature arc that feels tense without becoming messy.",
                ApplySummary = "Creature recipe applied: mysterious voice, cinematic motion, threat-focused reveal rhythm.",
                UploadTone = "Atmospheric, visual, built around the reveal.",
                PublishTemplateKey = "creature_lore",
                TitlePrompt = "Lead with what makes the creature dangerous, huge, ancient, or unknown.",
                DescriptionPrompt = "Sell the creature concept in one clean sentence.",
                TagPrompt = "creature lore, monsters, cryptids, fantasy facts, shorts",
                StoryHint = "Start with the trace or threat, raise the stakes, then show what it is.",
                ImageHint = "Use silhouette/clue first, environment second, creature reveal third.",
                TimingHint = "The reveal needs a slightly longer beat than the setup.",
                PlanFamilyHint = "Threat reveal",
                FocusHint = "Reveal shape",
                AccentLabel = "Creature",
                SceneDirectorHint = "Use one local effect near the creature face or silhouette, not over the whole image.",
                NextStepHint = "Add the creature reveal image last so the payoff stays strong.",
                ConfidenceLabel = "High demand fit",
                MotionLabel = "Cinematic motion",
                CaptionStyleKey = "cinematic_lower",
                CaptionLabel = "Cinematic lower captions",
                NarrationPresetKey = "mysterious",
                NarrationLabel = "Mysterious voice",
                BaseMotionMode = SceneDirectorBaseMotionMode.MotionLab,
                Beat1EffectId = "VS|Motion.CineAnchorFlow",
                Beat2EffectId = "VS|Motion.CineAnchorFlow",
                Beat3EffectId = "VS|Motion.CinePayoffLock",
                Beat1FadeOutSeconds = 0.42,
                Beat2FadeOutSeconds = 0.44,
                Beat3FadeOutSeconds = 0.38,
                Beat1TransitionEffectId = "VS|Transition.CineThreeStageGate",
                Beat2TransitionEffectId = "VS|Transition.CineThreeStageGate",
                Beat1TransitionDurationSec = 1.60,
                Beat2TransitionDurationSec = 1.80,
                Beat1TransitionIntensity = 1.06,
                Beat2TransitionIntensity = 1.16,
                PreviewBullets = new[]
                {
                    "Hook: show danger before detail.",
                    "Visuals: trace → scale → reveal.",
                    "Upload tone: dark but readable."
                }
            },
            new()
            {
                Key = "science_space_fact",
                Title = "Space / Science Fact",
                Subtitle = "Clean wonder, big scale, simple explanation.",
                Category = "Science",
                BestFor = "Space facts, physics curiosities, technology, natural phenomena.",
                Outcome = "Big idea made easy to understand in under a minute.",
                ApplySummary = "Science recipe applied: calm voice, clean motion, readable pacing and educational upload tone.",
                UploadTone = "Clear, curious, awe without confusion.",
                PublishTemplateKey = "science_space_fact",
                TitlePrompt = "Use the scale or impossible-sounding part of the fact.",
                DescriptionPrompt = "Explain the fact in one line and keep the rest simple.",
                TagPrompt = "science facts, space facts, technology, explained, shorts",
                StoryHint = "Make the hard idea feel simple: claim, explanation, consequence.",
                ImageHint = "Use one clear subject, one scale/context image, one final awe image.",
                TimingHint = "Keep captions and narration readable; do not stack too many numbers at once.",
                PlanFamilyHint = "Wonder explainer",
                FocusHint = "Simple scale",
                AccentLabel = "Science",
                SceneDirectorHint = "Use clean highlights rather than heavy distortion; the fact must stay readable.",
                NextStepHint = "Add the image that explains scale first.",
                ConfidenceLabel = "High demand fit",
                MotionLabel = "Smooth motion",
                CaptionStyleKey = "clean_white",
                CaptionLabel = "Clean white captions",
                NarrationPresetKey = "calm",
                NarrationLabel = "Calm clear voice",
                BaseMotionMode = SceneDirectorBaseMotionMode.Smooth,
                Beat1EffectId = "VS|Motion.CineAnchorFlow",
                Beat2EffectId = "VS|Motion.CineAnchorFlow",
                Beat3EffectId = "VS|Motion.CinePayoffLock",
                Beat1FadeOutSeconds = 0.30,
                Beat2FadeOutSeconds = 0.32,
                Beat3FadeOutSeconds = 0.30,
                Beat1TransitionEffectId = "VS|Transition.CineForwardGate",
                Beat2TransitionEffectId = "VS|Transition.CineThreeStageGate",
                Beat1TransitionDurationSec = 1.20,
                Beat2TransitionDurationSec = 1.45,
                Beat1TransitionIntensity = 0.86,
                Beat2TransitionIntensity = 0.92,
                PreviewBullets = new[]
                {
                    "Hook: big scale made simple.",
                    "Visuals: subject → scale → awe.",
                    "Upload tone: smart, not dry."
                }
            },
            new()
            {
                Key = "epic_comparison",
                Title = "Epic Comparison",
                Subtitle = "Two or more things, one clear winner.",
                Category = "Comparison",
                BestFor = "Bigger vs smaller, old vs new, weak vs powerful, before vs after.",
                Outcome = "Immediate contrast with a satisfying final winner/payoff.",
                ApplySummary = "Comparison recipe applied: punchy voice, stronger motion, forward transitions and comparison upload tone.",
                UploadTone = "Confident, direct, built around contrast.",
                PublishTemplateKey = "epic_comparison",
                TitlePrompt = "Use the contrast: X vs Y, then the surprising winner or scale difference.",
                DescriptionPrompt = "State what is compared and why the final result is surprising.",
                TagPrompt = "comparison, vs, facts, strongest, biggest, shorts",
                StoryHint = "Make the contrast obvious before you explain it. End with the biggest difference.",
                ImageHint = "Use visuals that clearly show size, power, age, cost, or danger.",
                TimingHint = "Short setup, fast contrast, final line with the strongest difference.",
                PlanFamilyHint = "Comparison payoff",
                FocusHint = "Contrast",
                AccentLabel = "Compare",
                SceneDirectorHint = "Use transitions at comparison boundaries. Avoid effects that hide the object size.",
                NextStepHint = "Add the two clearest comparison images first.",
                ConfidenceLabel = "High demand fit",
                MotionLabel = "Max impact motion",
                CaptionStyleKey = "yellow_punch",
                CaptionLabel = "Yellow punch captions",
                NarrationPresetKey = "energetic",
                NarrationLabel = "Energetic voice",
                BaseMotionMode = SceneDirectorBaseMotionMode.MaxImpact,
                Beat1EffectId = "VS|Motion.CineAnchorFlow",
                Beat2EffectId = "VS|Motion.CineAnchorFlow",
                Beat3EffectId = "VS|Motion.CinePayoffLock",
                Beat1FadeOutSeconds = 0.28,
                Beat2FadeOutSeconds = 0.30,
                Beat3FadeOutSeconds = 0.28,
                Beat1TransitionEffectId = "VS|Transition.CineForwardGate",
                Beat2TransitionEffectId = "VS|Transition.CineForwardGate",
                Beat1TransitionDurationSec = 1.10,
                Beat2TransitionDurationSec = 1.20,
                Beat1TransitionIntensity = 1.08,
                Beat2TransitionIntensity = 1.16,
                PreviewBullets = new[]
                {
                    "Hook: make the contrast obvious.",
                    "Visuals: compare clean shapes.",
                    "Upload tone: direct and punchy."
                }
            }
        };
    }
}

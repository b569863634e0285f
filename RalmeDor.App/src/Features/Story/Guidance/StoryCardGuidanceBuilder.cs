/*
 * Turns a Story Card into the creator-flow snapshot the UI shows: a headline and detail, five
 * ordered steps, status chips and an attention request. Readiness flags are computed once through
 * StoryCardGuidanceRules. The first unready one among style, story, images and voice becomes the
 * current step, which then sets each step's state and each chip's tone and pulse. Recovery issues
 * take over the detail text and add a trailing chip.
 */
using RalmeDor.App.Features.CreatorFlow;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Guidance;

public sealed class StoryCardGuidanceBuilder
{
    /// <summary>
    /// A null card is accepted: no preset is looked up, the headline falls back to choosing a
    /// style, and the rule helpers receive nulls for the card, its story and its output path.
    /// </summary>
    public CreatorFlowSnapshot Build(ObdemexCardData card)
    {
        var persistence = new CreatorFlowSessionPersistence();
        var registry = new CreatorFlowPresetRegistry();
        // A null result from Resolve marks the Style step unready and switches the headline, hints
        // and chip text to their generic wording.
        var preset = card is null ? null : registry.Resolve(persistence.GetPresetKey(card.Id));
        // The wizard state is computed but not read in this method; a null card gets the
        // "open a Story Card first" state.
        var legacy = new StoryCardWizardController().Build(card);
        var recovery = new StoryCardRecoveryService().Build(card, card?.VideoStory);
        var nextAction = StoryCardGuidanceActionResolver.Resolve(card);
        // Detail prefers the recovery headline over the preset outcome whenever recovery reports
        // issues.
        var snapshot = new CreatorFlowSnapshot
        {
            Headline = preset is null ? "Choose the Short style first" : $"{preset.Title} • ready to build",
            Detail = recovery.HasIssues
                ? recovery.Headline
                : preset?.Outcome ?? "Pick a creator recipe, then follow the glowing step. The card only highlights the next useful move.",
            NextAction = nextAction
        };

        var story = card?.VideoStory;
        // When the card has a video source, the Story and Voice steps count as ready whatever the
        // text or narration, and step and chip labels switch to the video wording.
        var sourceMode = StoryCardGuidanceRules.HasVideoSource(card, story, false);
        var hasRecipe = preset is not null;
        var storyReady = sourceMode || StoryCardGuidanceRules.HasStoryText(story);
        var imagesReady = StoryCardGuidanceRules.HasMinimumStoryImages(card, story, out var missingSlot);
        var narrationReady = sourceMode || StoryCardGuidanceRules.HasNarrationReady(story);
        var hasFreshPreview = StoryCardGuidanceRules.HasFreshPreview(story);
        // Render readiness is kept out of the current-step choice, so all four earlier steps can
        // be ready while the Render step still shows Next and pulses.
        var canRender = StoryCardGuidanceRules.CanRender(card, story, card?.OutputPath);
        var current = ResolveCurrentStep(hasRecipe, storyReady, imagesReady, narrationReady);

        // Every step gets a fixed Order from 1 to 5 and the same current kind. For example, with
        // style and story ready but no images, current is Images: Style and Story show Done,
        // Images shows Next and pulses, and Voice and Render show Waiting unless already ready,
        // which shows Done.
        snapshot.Steps =
        [
            BuildStep(1, CreatorFlowStepKind.Style, "Style", hasRecipe ? preset!.Title : "Choose the Short you want", hasRecipe, current),
            BuildStep(2,
                CreatorFlowStepKind.Story,
                sourceMode ? "Intent" : "Story",
                sourceMode ? "Optional note for finished video" : preset?.StoryHint ?? "Write the hook and promise",
                storyReady,
                current),
            BuildStep(3,
                CreatorFlowStepKind.Images,
                sourceMode ? "Video" : StoryCardGuidanceRules.BuildVisualStepTitle(story),
                sourceMode ? "Video 1 drives the timeline" : StoryCardGuidanceRules.UsesThreeImageFlow(story)
                    ? preset?.ImageHint ?? "Add hook, build, payoff"
                    : "Add the visual proof",
                imagesReady,
                current),
            BuildStep(4,
                CreatorFlowStepKind.Narration,
                sourceMode ? "Sound" : "Voice",
                sourceMode ? "Original sound or custom voice" : preset?.TimingHint ?? "AI voice or own audio",
                narrationReady,
                current),
            BuildStep(5,
                CreatorFlowStepKind.Render,
                "Render",
                canRender ? "Ready when you are" : hasFreshPreview ? "Almost ready" : "Export when ready",
                canRender,
                current)
        ];

        // Only the first four steps get chips, and Render has none; the captions chip and the
        // recovery chip are appended after them, in that order.
        snapshot.StatusChips =
        [
            BuildChip(hasRecipe ? $"Style ready: {preset!.Title}" : "Choose a Short style", hasRecipe, current == CreatorFlowStepKind.Style),
            BuildChip(sourceMode ? "Video workflow" : storyReady ? "Story ready" : "Story missing", storyReady, current == CreatorFlowStepKind.Story),
            BuildChip(sourceMode ? imagesReady ? "Main video ready" : "Main video missing" : StoryCardGuidanceRules.BuildVisualReadyChip(story, imagesReady), imagesReady, current == CreatorFlowStepKind.Images),
            BuildChip(sourceMode ? "Sound optional" : narrationReady ? "Voice ready" : "Voice missing", narrationReady, current == CreatorFlowStepKind.Narration)
        ];

        if (story?.Captions?.BurnInEnabled == true)
            snapshot.StatusChips.Add(new CreatorFlowStatusChip
            {
                Text = "Captions on • timed to voice",
                Tone = CreatorFlowStatusChipTone.Success,
                Pulse = false
            });

        // Only the first recovery issue becomes a chip: a critical one gets Warning tone and
        // pulses, and any other gets Attention without a pulse.
        if (recovery.HasIssues)
            snapshot.StatusChips.Add(new CreatorFlowStatusChip
            {
                Text = recovery.Issues[0].Title,
                Tone = recovery.Issues[0].IsCritical ? CreatorFlowStatusChipTone.Warning : CreatorFlowStatusChipTone.Attention,
                Pulse = recovery.Issues[0].IsCritical
            });

        snapshot.CanRender = canRender;
        snapshot.PulseNextAction = true;
        // The attention request copies the resolved next action's surface, title and detail, so
        // the highlighted surface matches the NextAction text.
        snapshot.Attention = new CreatorFlowAttentionRequest
        {
            Surface = snapshot.NextAction.Surface,
            Headline = snapshot.NextAction.Title,
            Detail = snapshot.NextAction.Detail
        };

        return snapshot;
    }

    /// <summary>
    /// Ready outranks current: a ready chip stays Ready even when it is current, an unready current
    /// chip is Attention and pulses, and every other chip is Info.
    /// </summary>
    private static CreatorFlowStatusChip BuildChip(string text, bool ready, bool current) => new()
    {
        Text = text,
        Tone = ready ? CreatorFlowStatusChipTone.Ready : current ? CreatorFlowStatusChipTone.Attention : CreatorFlowStatusChipTone.Info,
        Pulse = !ready && current
    };

    private static CreatorFlowStep BuildStep(int order, CreatorFlowStepKind kind, string title, string subtitle, bool ready, CreatorFlowStepKind current)
    {
        // Each ready/current pair maps to one state. Ready and not current is Completed, and ready
        // and current is Ready, which only Render can reach because no earlier ready step is
        // picked as current. Unready and current is InProgress, and unready elsewhere is Empty.
        var state = ready && kind != current
            ? CreatorFlowStepState.Completed
            : ready
                ? CreatorFlowStepState.Ready
                : kind == current
                    ? CreatorFlowStepState.InProgress
                    : CreatorFlowStepState.Empty;

        return new CreatorFlowStep
        {
            Kind = kind,
            Order = order,
            Title = title,
            Subtitle = subtitle,
            State = state,
            StateLabel = state switch
            {
                CreatorFlowStepState.Completed => "Done",
                CreatorFlowStepState.Ready => "Ready",
                CreatorFlowStepState.InProgress => "Next",
                _ => "Waiting"
            },
            IsCurrent = kind == current,
            Pulse = kind == current && !ready
        };
    }

    /// <summary>
    /// Checks run in flow order, so the earliest gap wins: no recipe returns Style even when every
    /// later flag is true, and all four true returns Render whether or not rendering is possible.
    /// </summary>
    private static CreatorFlowStepKind ResolveCurrentStep(bool recipeReady, bool storyReady, bool imagesReady, bool narrationReady)
    {
        if (!recipeReady) return CreatorFlowStepKind.Style;
        if (!storyReady) return CreatorFlowStepKind.Story;
        if (!imagesReady) return CreatorFlowStepKind.Images;
        if (!narrationReady) return CreatorFlowStepKind.Narration;
        return CreatorFlowStepKind.Render;
    }
}

/*
 * Turns a Scene Director session into the data a command panel shows: a title and hint for the
 * current selection, three suggested actions, four status chips and chips for the layers live at
 * the playhead. Build reads the visible events and playhead once. It keeps the enabled events that
 * contain the playhead, sorted by stack order, and hands that list or its count to the private
 * helpers. BuildActions and BuildSafetyChips both combine that count with the brain summary's
 * health level, so the action list and the density chip switch to their busy variants under the
 * same condition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.DirectorPolish;

public sealed class SceneDirectorCommandCenterBuilder
{
    public SceneDirectorCommandCenterSummary Build(
        SceneDirectorSessionController controller,
        VideoStoryCardData story,
        SceneDirectorCoreBrainSummary brain)
    {
        // A missing controller or timeline yields the shared empty summary; the null-conditional
        // read keeps a null controller from throwing before the check.
        var timeline = controller?.ActiveTimeline;
        if (controller == null || timeline == null)
        {
            return SceneDirectorCommandCenterSummary.Empty;
        }

        var visible = controller.GetVisibleEvents();
        var playhead = controller.SessionState.PlayheadSeconds;
        // Disabled events are dropped here. For example, at playhead 2.0, an enabled event
        // spanning 1–3 stays and a disabled one spanning 0–4 is excluded.
        var activeNow = visible
            .Where(x => x.IsEnabled && x.ContainsTime(playhead))
            .OrderBy(x => x.StackOrder)
            .ToList();
        var selection = BuildSelection(controller);
        // Every branch of BuildActions returns exactly three entries, which is what makes the
        // fixed indexes below valid.
        var actions = BuildActions(controller, brain, activeNow.Count);
        var safety = BuildSafetyChips(brain, activeNow.Count, story);
        var activeLayers = BuildActiveLayers(activeNow, playhead);

        return new SceneDirectorCommandCenterSummary(
            selection.Title,
            selection.Hint,
            actions[0],
            actions[1],
            actions[2],
            safety,
            activeLayers);
    }

    /// <summary>
    /// Checks run in priority order: target, then event, then mood field, then attention field,
    /// then nothing. The first match decides both the title and the hint.
    /// </summary>
    private static (string Title, string Hint) BuildSelection(SceneDirectorSessionController controller)
    {
        var state = controller.SessionState.Selection;
        if (state.HasTargetSelection && state.SelectedTargetId.HasValue)
        {
            var target = controller.ActiveTimeline?.FindTarget(state.SelectedTargetId.Value);
            // Kind.ToString() is never null, so "focus area" is reached only when the target id is
            // not found on the timeline.
            var label = target?.Label ?? target?.SuggestedSemanticTag ?? target?.Kind.ToString() ?? "focus area";
            return ("Target selected", label + " · use local looks and keep the viewer's eye guided.");
        }

        if (state.HasEventSelection && state.SelectedEventId.HasValue)
        {
            // A selected event that is no longer visible gets its own message instead of a null
            // dereference.
            var selected = controller.FindVisibleEvent(state.SelectedEventId.Value);
            if (selected == null)
            {
                return ("Event selected", "Selection exists, but the event is currently hidden or unavailable.");
            }

            var label = selected.Label ?? DescribeEvent(selected);
            // Times are shown in seconds with one decimal, e.g. start 1.24 and end 3 give "1.2s →
            // 3.0s".
            var timing = FormatSeconds(selected.StartTimeSeconds) + " → " + FormatSeconds(selected.EndTimeSeconds);
            if (selected is SceneDirectorTransitionEvent transition)
            {
                var direction = string.IsNullOrWhiteSpace(transition.DirectionalHint) ? "direction open" : transition.DirectionalHint;
                // An intensity of zero or below is presented as automatic rather than as a number.
                var power = transition.Intensity > 0 ? "strength " + transition.Intensity.ToString("0.0", CultureInfo.InvariantCulture) : "strength auto";
                return ("Transition selected", $"{label} · {timing} · {direction} · {power}");
            }

            return ("Look selected", label + " · " + timing);
        }

        if (state.HasMoodFieldSelection)
        {
            return ("Mood field selected", "Use this as atmosphere support. Keep the strongest visual beat on the target.");
        }

        if (state.HasAttentionFieldSelection)
        {
            return ("Attention field selected", "Use this to guide the eye, not to cover the whole frame.");
        }

        return ("Nothing selected", "Pick a target, look or transition. SD will show the next useful actions here.");
    }

    private static IReadOnlyList<string> BuildActions(
        SceneDirectorSessionController controller,
        SceneDirectorCoreBrainSummary brain,
        int activeNow)
    {
        var state = controller.SessionState.Selection;
        // Event selection is tested before target selection here, the reverse of BuildSelection's
        // order, so with both set the actions follow the event.
        if (state.HasEventSelection && state.SelectedEventId.HasValue)
        {
            var selected = controller.FindVisibleEvent(state.SelectedEventId.Value);
            // A hidden selected event gives a null Kind, which is not Transition, so it falls
            // through to the look actions.
            if (selected?.Kind == SceneDirectorEventKind.Transition)
            {
                return ["Preview boundary", "Replace style", "Adjust strength"];
            }

            return ["Replace selected", "Lower strength", "Remove if noisy"];
        }

        if (state.HasTargetSelection)
        {
            return ["Try best look", "Make it cinematic", "Keep it local"];
        }

        // With no targets, adding one is suggested before any density advice.
        if (controller.ActiveTimeline?.Targets.Count == 0)
        {
            return ["Add focus area", "Guide the eye", "Preview after target"];
        }

        // More than three active layers or a Busy health level switches to cleanup actions; the
        // density chip uses the same test.
        if (activeNow > 3 || brain.HealthLevel == SceneDirectorShotHealthLevel.Busy)
        {
            return ["Reduce active layers", "Keep strongest look", "Preview cleanup"];
        }

        return ["Select best target", "Preview shot", "Save when clean"];
    }

    private static IReadOnlyList<SceneDirectorCommandChip> BuildSafetyChips(
        SceneDirectorCoreBrainSummary brain,
        int activeNow,
        VideoStoryCardData story)
    {
        // For example, four active layers give the Warning chip even when the health level is
        // Ready.
        var density = activeNow > 3 || brain.HealthLevel == SceneDirectorShotHealthLevel.Busy
            ? new SceneDirectorCommandChip("Visual weight high", SceneDirectorCommandChipTone.Warning)
            : new SceneDirectorCommandChip("Weight readable", SceneDirectorCommandChipTone.Good);

        return
        [
            density,
            new SceneDirectorCommandChip("Targets stay inside", SceneDirectorCommandChipTone.Good),
            new SceneDirectorCommandChip("Transitions can start outside", SceneDirectorCommandChipTone.Strong),
            new SceneDirectorCommandChip("SD override safe", SceneDirectorCommandChipTone.Strong)
        ];
    }

    /// <summary>
    /// At most four chips are produced, in stack order; transitions get the Warning tone and all
    /// other kinds get Strong.
    /// </summary>
    private static IReadOnlyList<SceneDirectorCommandChip> BuildActiveLayers(
        IReadOnlyList<SceneDirectorEventBase> activeNow,
        double playhead)
    {
        // With nothing active, a single neutral chip still reports the playhead, e.g. "12.0s · no
        // active layer".
        if (activeNow.Count == 0)
        {
            return
            [
                new SceneDirectorCommandChip(FormatSeconds(playhead) + " · no active layer", SceneDirectorCommandChipTone.Neutral)
            ];
        }

        return activeNow
            .Take(4)
            .Select(x => new SceneDirectorCommandChip(
                $"{DescribeEvent(x)} · {FormatSeconds(x.StartTimeSeconds)}-{FormatSeconds(x.EndTimeSeconds)}",
                x.Kind == SceneDirectorEventKind.Transition ? SceneDirectorCommandChipTone.Warning : SceneDirectorCommandChipTone.Strong))
            .ToArray();
    }

    /// <summary>
    /// The effect id for the event's subtype is preferred, and the kind name is the fallback when
    /// the id is blank.
    /// </summary>
    private static string DescribeEvent(SceneDirectorEventBase sceneEvent)
    {
        if (sceneEvent is SceneDirectorLocalEffectEvent local && !string.IsNullOrWhiteSpace(local.EffectId))
        {
            return local.EffectId;
        }

        if (sceneEvent is SceneDirectorTransitionEvent transition && !string.IsNullOrWhiteSpace(transition.TransitionEffectId))
        {
            return transition.TransitionEffectId;
        }

        return sceneEvent.Kind.ToString();
    }

    /// <summary>
    /// Invariant culture keeps the decimal point fixed regardless of locale, e.g. 0.04 becomes
    /// "0.0s".
    /// </summary>
    private static string FormatSeconds(double seconds)
        => seconds.ToString("0.0", CultureInfo.InvariantCulture) + "s";
}

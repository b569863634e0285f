/*
 * Builds the status summary for the scene director by running several analyzers and builders and
 * combining their results with counts of the visible timeline events. The script beats are
 * produced before the transition brain, which takes them as input. The core brain result is passed
 * to the command center builder. When the controller or timeline is missing, every sub-result is
 * still computed and attached to the Empty summary. The counting helpers use the same rules as the
 * guidance builder, so the counts shown here agree with its hints.
 */
using System;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.DirectorPolish;

public sealed class SceneDirectorDirectorStatusBuilder
{
    /// <summary>
    /// Each builder is created once per status builder and reused on every Build call.
    /// </summary>
    private readonly SceneDirectorDirectorGuidanceBuilder _guidanceBuilder = new();
    private readonly SceneDirectorCoreBrainAnalyzer _coreBrainAnalyzer = new();
    private readonly SceneDirectorCommandCenterBuilder _commandCenterBuilder = new();
    private readonly SceneDirectorScriptBeatBuilder _scriptBeatBuilder = new();
    private readonly SceneDirectorTransitionBrainBuilder _transitionBrainBuilder = new();
    private readonly SceneDirectorEffectQaBuilder _effectQaBuilder = new();

    public SceneDirectorDirectorStatusSummary Build(SceneDirectorSessionController? controller, VideoStoryCardData? story)
    {
        var timeline = controller?.ActiveTimeline;
        // These run before the null check so that the empty summary still carries them. When the
        // controller is null, script beats get 0 for both duration and playhead.
        var coreBrain = _coreBrainAnalyzer.Analyze(controller, story);
        var scriptBeats = _scriptBeatBuilder.Build(story, controller?.SessionState.TotalDurationSeconds ?? 0, controller?.SessionState.PlayheadSeconds ?? 0);
        // This must follow the script beat step, because it consumes scriptBeats.
        var transitionBrain = _transitionBrainBuilder.Build(controller, story, scriptBeats);
        var effectQa = _effectQaBuilder.Build(controller, story);
        if (controller == null || timeline == null)
            return SceneDirectorDirectorStatusSummary.Empty with { CoreBrain = coreBrain, CommandCenter = _commandCenterBuilder.Build(controller, story, coreBrain), ScriptBeats = scriptBeats, TransitionBrain = transitionBrain, EffectQa = effectQa };

        var visibleEvents = controller.GetVisibleEvents();
        var manualLooks = visibleEvents.Count(IsManualLook);
        var recipeMoves = visibleEvents.Count(IsRecipeMove);
        var transitions = visibleEvents.Count(x => x.Kind == Core.Obdemex.Models.SceneDirector.SceneDirectorEventKind.Transition);
        // Disabled events are still included in the visible totals and category counts. They are
        // only reported separately in the detail line.
        var disabled = visibleEvents.Count(x => !x.IsEnabled);
        var targets = timeline.Targets.Count;
        var selection = BuildSelectionLabel(controller);
        var activeAtPlayhead = visibleEvents.Count(x => x.ContainsTime(controller.SessionState.PlayheadSeconds));
        // Any one of the four sources is enough. For example, a timeline holding just one mood
        // field shows "Shot layers: 0 · active now 0" instead of "No director layers yet".
        var hasAnyVisualSignal = targets > 0 || visibleEvents.Count > 0 || timeline.MoodFields.Count > 0 || timeline.AttentionFields.Count > 0;
        var summary = hasAnyVisualSignal ? $"Shot layers: {visibleEvents.Count} · active now {activeAtPlayhead}" : "No director layers yet";
        var detail = hasAnyVisualSignal ? BuildDetail(manualLooks, recipeMoves, transitions, disabled, timeline.HasUnsavedChanges) : "Add a target on the stage, then audition looks from the left shelf.";
        // The arguments are positional, so their order must match the summary's constructor
        // parameters.
        return new SceneDirectorDirectorStatusSummary(
            summary,
            detail,
            selection,
            $"Layers: {visibleEvents.Count} visible · {activeAtPlayhead} at playhead",
            $"Manual looks: {manualLooks}",
            $"Recipe moves: {recipeMoves}",
            $"Transitions: {transitions}",
            $"Targets: {targets}",
            BuildShortcutHint(controller),
            controller.SessionState.Selection.HasSelection,
            hasAnyVisualSignal,
            _guidanceBuilder.Build(controller),
            coreBrain,
            _commandCenterBuilder.Build(controller, story, coreBrain),
            scriptBeats,
            transitionBrain,
            effectQa);
    }

    /// <summary>
    /// For example, dirty true with 2 manual, 1 recipe, 0 transitions and 1 disabled gives "Unsaved
    /// changes · 2 manual · 1 recipe · 0 transitions · 1 disabled". With no disabled events, that
    /// last segment is left off.
    /// </summary>
    private static string BuildDetail(int manualLooks, int recipeMoves, int transitions, int disabled, bool dirty)
    {
        var state = dirty ? "Unsaved changes" : "Saved";
        var disabledText = disabled > 0 ? $" · {disabled} disabled" : string.Empty;
        return $"{state} · {manualLooks} manual · {recipeMoves} recipe · {transitions} transitions{disabledText}";
    }

    /// <summary>
    /// These are the same rules as in the guidance builder; changing one without the other makes
    /// the panel counts and the hints disagree.
    /// </summary>
    private static bool IsManualLook(Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase sceneEvent)
    {
        return sceneEvent.Kind != Core.Obdemex.Models.SceneDirector.SceneDirectorEventKind.Transition
            && !IsRecipeMove(sceneEvent)
            && (sceneEvent.Source == Core.Obdemex.Models.SceneDirector.SceneDirectorEventSource.User
                || sceneEvent.OwnershipState == Core.Obdemex.Models.SceneDirector.SceneDirectorOwnershipState.CustomLocked
                || sceneEvent.OwnershipState == Core.Obdemex.Models.SceneDirector.SceneDirectorOwnershipState.UserOwned
                || sceneEvent.OwnershipState == Core.Obdemex.Models.SceneDirector.SceneDirectorOwnershipState.FineTunedFromGenerated);
    }

    private static bool IsRecipeMove(Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase sceneEvent)
    {
        if (sceneEvent.ProjectionStringMetadata == null) return false;
        return sceneEvent.ProjectionStringMetadata.ContainsKey("RecipeKey")
            || sceneEvent.ProjectionStringMetadata.ContainsKey("RecipeApplyId")
            || sceneEvent.ProjectionStringMetadata.ContainsKey("CreatedByRecipe")
            || sceneEvent.ProjectionStringMetadata.ContainsKey("CreatorRecipeTitle");
    }

    /// <summary>
    /// The order of precedence is target, then event, then mood field, then attention field. The
    /// first kind that is present decides the label.
    /// </summary>
    private static string BuildSelectionLabel(SceneDirectorSessionController controller)
    {
        var selection = controller.SessionState.Selection;
        if (selection.HasTargetSelection && selection.SelectedTargetId.HasValue)
        {
            var target = controller.ActiveTimeline?.FindTarget(selection.SelectedTargetId.Value);
            // If the target is not found or has no label, the label falls back to the target's
            // kind, and then to "focus area".
            return $"Selection: target · {target?.Label ?? target?.Kind.ToString() ?? "focus area"}";
        }
        if (selection.HasEventSelection && selection.SelectedEventId.HasValue)
        {
            // The lookup goes through FindVisibleEvent, so a selected event that is not visible
            // falls back to "timeline item".
            var sceneEvent = controller.FindVisibleEvent(selection.SelectedEventId.Value);
            return $"Selection: event · {sceneEvent?.Label ?? sceneEvent?.Kind.ToString() ?? "timeline item"}";
        }
        if (selection.HasMoodFieldSelection) return "Selection: mood field";
        if (selection.HasAttentionFieldSelection) return "Selection: attention field";
        return "Selection: none";
    }

    /// <summary>
    /// The hint switches on the same broad HasSelection flag that is reported in the summary.
    /// </summary>
    private static string BuildShortcutHint(SceneDirectorSessionController controller)
    {
        if (controller.SessionState.Selection.HasSelection)
            return "Enter applies focused look · Ctrl+Z undo · Delete removes selection";
        return "Tab jumps targets · Click or drag looks to place them";
    }
}

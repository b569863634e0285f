/*
 * Chooses one guidance message (title, explanation, hint and tone) for the scene director from the
 * active timeline, the visible events and the current selection. All event counts are taken up
 * front. The rules are then tested in a fixed priority order, and the first rule that matches
 * decides the message. A null controller or a missing timeline yields the Empty guidance.
 */
using System.Linq;

namespace RalmeDor.App.Features.SceneDirector.DirectorPolish;

public sealed class SceneDirectorDirectorGuidanceBuilder
{
    public SceneDirectorDirectorGuidance Build(SceneDirectorSessionController? controller)
    {
        var timeline = controller?.ActiveTimeline;
        // The early return means the rest of the method can dereference controller and timeline
        // without further null checks.
        if (controller == null || timeline == null) return SceneDirectorDirectorGuidance.Empty;
        var events = controller.GetVisibleEvents();
        var selection = controller.SessionState.Selection;
        var hasSelection = selection.HasTargetSelection;
        var hasEventSelection = selection.HasEventSelection;
        // This counts visible events whose time span contains the playhead. Only the "busy moment"
        // rule below uses it.
        var activeAtPlayhead = events.Count(x => x.ContainsTime(controller.SessionState.PlayheadSeconds));
        var manualLooks = events.Count(IsManualLook);
        var recipeMoves = events.Count(IsRecipeMove);
        var transitions = events.Count(x => x.Kind == Core.Obdemex.Models.SceneDirector.SceneDirectorEventKind.Transition);

        // The order of the checks matters. A timeline with no targets gets this hint even if it
        // already has events or a selection.
        if (timeline.Targets.Count == 0)
            return new SceneDirectorDirectorGuidance(
                "Place the first focus area",
                "The stage is ready. Mark the face, object or detail the viewer should notice first.",
                "Click Point, Rect or Circle, then place it on the preview.",
                SceneDirectorDirectorGuidanceTone.Try);

        // Only target and event selections count here, so a selected mood or attention field still
        // leads to the "Select a target" hint.
        if (!hasSelection && !hasEventSelection)
            return new SceneDirectorDirectorGuidance(
                "Select a target",
                "Choose a focus area so Look Audition can show close-up previews and place looks safely.",
                "Press Tab to jump through targets.",
                SceneDirectorDirectorGuidanceTone.Try);

        // Transitions and generated events that are neither user-made nor recipe-made are not
        // counted. A target can therefore have several of them and still get this prompt.
        if (hasSelection && manualLooks == 0 && recipeMoves == 0)
            return new SceneDirectorDirectorGuidance(
                "Try a look on this target",
                "Pick a look from the left shelf. The stage stays still until you click or drag.",
                "Click to place it, or drag it onto the shot.",
                SceneDirectorDirectorGuidanceTone.Ready);

        // The threshold is strict. Three overlapping events at the playhead pass through, and four
        // trigger the warning.
        if (activeAtPlayhead > 3)
            return new SceneDirectorDirectorGuidance(
                "This moment is getting busy",
                "Several looks are active at the same time. Keep the strongest move for the reveal.",
                "Try replacing one look instead of stacking more.",
                SceneDirectorDirectorGuidanceTone.Warning);

        // This needs at least two visible events and no transitions, so a single look never
        // triggers the transition hint.
        if (transitions == 0 && events.Count > 1)
            return new SceneDirectorDirectorGuidance(
                "Add movement between beats",
                "The shot has looks, but no transition layer yet. A gentle transition can make the beat feel directed.",
                "Open Transitions in the left shelf when you are ready.",
                SceneDirectorDirectorGuidanceTone.Neutral);

        return new SceneDirectorDirectorGuidance(
            "Shot is taking shape",
            "Manual looks, recipe moves and targets are visible. Preview the beat and keep only what helps the viewer read it faster.",
            "Space previews · Ctrl+Z safely undoes the last move.",
            SceneDirectorDirectorGuidanceTone.Ready);
    }

    /// <summary>
    /// Transitions and recipe moves are excluded first, so no event counts as both manual and
    /// recipe. After that, the event needs a user source or one of the three listed ownership
    /// states.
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

    /// <summary>
    /// Only the presence of any of the four keys matters; their values are never read. Null
    /// metadata means the event is not a recipe move.
    /// </summary>
    private static bool IsRecipeMove(Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase sceneEvent)
    {
        return sceneEvent.ProjectionStringMetadata != null
            && (sceneEvent.ProjectionStringMetadata.ContainsKey("RecipeKey")
                || sceneEvent.ProjectionStringMetadata.ContainsKey("RecipeApplyId")
                || sceneEvent.ProjectionStringMetadata.ContainsKey("CreatedByRecipe")
                || sceneEvent.ProjectionStringMetadata.ContainsKey("CreatorRecipeTitle"));
    }
}

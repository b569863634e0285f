/*
 * Turns a drag into an edit of a scene event, where horizontal movement changes duration and
 * vertical movement changes intensity. BuildPreviewMessage only names the direction of change.
 * Apply edits the object returned by the clone utility, adjusts it according to the event kind,
 * and passes it to the command coordinator as an upsert.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorDragEvolveService
{
    private readonly SceneDirectorCommandCoordinator _commandCoordinator;

    public SceneDirectorDragEvolveService(SceneDirectorCommandCoordinator commandCoordinator)
    {
        _commandCoordinator = commandCoordinator ?? throw new ArgumentNullException(nameof(commandCoordinator));
    }

    public string BuildPreviewMessage(SceneDirectorEventBase sceneEvent, double deltaX, double deltaY)
    {
        // A negative deltaY reads as "stronger", matching Apply, where -deltaY raises intensity. A
        // delta of exactly zero reads as "calmer" or "shorter".
        var intensityDirection = deltaY < 0 ? "stronger" : "calmer";
        var durationDirection = deltaX > 0 ? "longer" : "shorter";
        return $"Drag-to-Evolve: {intensityDirection}, {durationDirection}. Release to commit.";
    }

    public bool Apply(SceneDirectorEventBase sceneEvent, double deltaX, double deltaY)
    {
        if (sceneEvent == null)
        {
            return false;
        }

        var updated = SceneDirectorEventCloneUtility.Clone(sceneEvent);
        // Example: deltaX 10 and deltaY -0.5 add 12 to EndTimeSeconds and give an intensityDelta
        // of +0.30.
        var durationDelta = deltaX * 1.20;
        var intensityDelta = -deltaY * 0.60;
        // The end time never drops below start + 0.05, so a large leftward drag shrinks the event
        // to that minimum instead of inverting it.
        updated.EndTimeSeconds = Math.Max(updated.StartTimeSeconds + 0.05, updated.EndTimeSeconds + durationDelta);

        switch (updated)
        {
            case SceneDirectorLocalEffectEvent local:
                // Missing Intensity or Chaos values start from 0.65 or 0.20. Chaos moves at 55% of
                // the intensity change, so +0.30 adds 0.165 before clamping.
                local.NumericParams["Intensity"] = Clamp01(GetNumeric(local, "Intensity", 0.65) + intensityDelta);
                local.NumericParams["Chaos"] = Clamp01(GetNumeric(local, "Chaos", 0.20) + (intensityDelta * 0.55));
                local.Label = string.IsNullOrWhiteSpace(local.Label) ? "Evolved local event" : local.Label;
                break;
            case SceneDirectorTransitionEvent transition:
                transition.Intensity = Clamp01(transition.Intensity + intensityDelta);
                transition.Label = string.IsNullOrWhiteSpace(transition.Label) ? "Evolved transition" : transition.Label;
                break;
            // Behavior events get no numeric change; the drag deltas replace any existing Notes.
            case SceneDirectorBehaviorEvent behavior:
                behavior.Label = string.IsNullOrWhiteSpace(behavior.Label) ? "Evolved behavior" : behavior.Label;
                behavior.Notes = $"Drag-evolved Δx={deltaX:0.00} Δy={deltaY:0.00}";
                break;
        }

        // Touch runs after all edits and before the upsert; other event kinds reach it with only
        // their end time changed.
        updated.Touch();
        // Returns the coordinator's result, and the description uses the id of the event passed
        // in.
        return _commandCoordinator.UpsertEvent(updated, "DragEvolve", $"Drag evolve {sceneEvent.EventId:D}");
    }

    private static double GetNumeric(SceneDirectorLocalEffectEvent local, string key, double fallback)
    {
        return local.NumericParams.TryGetValue(key, out var value) ? value : fallback;
    }

    private static double Clamp01(double value)
    {
        if (value < 0)
        {
            return 0;
        }

        if (value > 1)
        {
            return 1;
        }

        return value;
    }
}

/*
 * Turns a Scene Director diagnostics summary, or a pair of event counts, into a single guidance
 * string. Each method tests its conditions in a fixed order and returns the message of the first
 * one that matches.
 */
using System;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorHintService
{
    public string BuildOnboarding(SceneDirectorDiagnosticsSummary diagnostics)
    {
        if (diagnostics is null) throw new ArgumentNullException(nameof(diagnostics));
        // The first matching check wins. With no preview surface, this message appears even when
        // an apply is pending or the scene is empty.
        if (!diagnostics.HasPreviewSurface) return "Create preview now, then place a focus area directly on the real shot.";
        if (!diagnostics.HasHookPlan) return "You can direct manually already, or ask the Hook engine for scene guidance first.";
        if (diagnostics.HasPendingApply) return "You changed the shot. Apply before render if this Scene Director pass should own the visual result.";
        if (diagnostics.IsEmptyState) return "Start by placing a target, then try a toy, behavior or transition on that part of the shot.";
        return "The shot is ready. Use compare, diagnostics and the event list when you want an extra confidence pass.";
    }

    public string BuildOwnerHint(SceneDirectorDiagnosticsSummary diagnostics)
    {
        if (diagnostics is null) throw new ArgumentNullException(nameof(diagnostics));
        // An active override takes precedence over the pending-apply flag. The pending flag
        // decides between the other two messages only when there is no override.
        if (diagnostics.OverrideActive) return "Render owner: Hook keeps story/timing while Scene Director owns the visual pass.";
        if (!diagnostics.HasPendingApply) return "Render owner: Hook still owns the current visual result.";
        return "Render owner: Hook visuals still win until you apply this Scene Director pass.";
    }

    public string BuildEventListHint(int visibleCount, int totalCount)
    {
        // Worked cases: 0 of 0 gives the empty message, 0 of 5 gives the hidden-by-filter message,
        // and 3 of 5 gives "Visible events 3 of total 5."
        if (visibleCount == 0 && totalCount == 0) return "No events yet. Place a target and apply your first idea.";
        if (visibleCount == 0) return "Events exist, but the current compare/solo/filter state hides them right now.";
        return $"Visible events {visibleCount} of total {totalCount}.";
    }
}

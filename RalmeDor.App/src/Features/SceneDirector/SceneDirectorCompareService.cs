/*
 * Turns the session controller's compare state into display text: a status sentence, a short A/B
 * pair label, and a one-letter badge for a given event. Each public method rejects a null
 * controller and then reads SessionState and GetActiveComparePair. In that pair the first element
 * is A and the second is B, and any further elements are ignored. Only BuildStatus checks solo
 * mode, and solo mode takes precedence there over compare mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Produces user-facing compare status text from the runtime session.
/// </summary>
public sealed class SceneDirectorCompareService
{
    /// <summary>
    /// Orders the visible events by StackOrder, then by start time. Because LINQ ordering is
    /// stable, events that tie on both keys keep the order the controller returned them in. The
    /// result is a new list.
    /// </summary>
    public IReadOnlyList<SceneDirectorEventBase> GetEffectiveVisibleEvents(SceneDirectorSessionController sessionController)
    {
        if (sessionController is null)
        {
            throw new ArgumentNullException(nameof(sessionController));
        }

        return sessionController.GetVisibleEvents()
            .OrderBy(x => x.StackOrder)
            .ThenBy(x => x.StartTimeSeconds)
            .ToList();
    }

    public string BuildStatus(SceneDirectorSessionController sessionController)
    {
        if (sessionController is null)
        {
            throw new ArgumentNullException(nameof(sessionController));
        }

        var state = sessionController.SessionState;
        if (state.SoloEventId.HasValue)
        {
            // The "D" format is the hyphenated 36-character form, so [..8] takes the hex digits
            // before the first hyphen as a short id.
            return $"Solo mode keeps only one event active ({state.SoloEventId.Value.ToString("D")[..8]}).";
        }

        if (!state.IsCompareMode)
        {
            return "Compare mode is off. The full visible event stack is shown.";
        }

        // The pair is materialized once so that Count and the indexers work on a single
        // enumeration.
        var pair = sessionController.GetActiveComparePair().ToList();
        if (pair.Count >= 2)
        {
            return $"Compare A/B is active. A = {BuildShortLabel(pair[0])} · B = {BuildShortLabel(pair[1])}.";
        }

        if (pair.Count == 1)
        {
            return $"Compare mode has only one strong candidate: {BuildShortLabel(pair[0])}.";
        }

        return "Compare mode is enabled, but there is no compare-ready event pair yet.";
    }

    public string BuildPairLabel(SceneDirectorSessionController sessionController)
    {
        if (sessionController is null)
        {
            throw new ArgumentNullException(nameof(sessionController));
        }

        if (!sessionController.SessionState.IsCompareMode)
        {
            return "Compare pair inactive.";
        }

        var pair = sessionController.GetActiveComparePair().ToList();
        if (pair.Count >= 2)
        {
            return $"A/B pair · A = {BuildShortLabel(pair[0])} · B = {BuildShortLabel(pair[1])}";
        }

        if (pair.Count == 1)
        {
            return $"A/B pair incomplete · A = {BuildShortLabel(pair[0])}";
        }

        return "A/B pair not ready.";
    }

    public string BuildBadge(SceneDirectorSessionController sessionController, Guid eventId)
    {
        if (sessionController is null)
        {
            throw new ArgumentNullException(nameof(sessionController));
        }

        if (!sessionController.SessionState.IsCompareMode)
        {
            return string.Empty;
        }

        var pair = sessionController.GetActiveComparePair().ToList();
        if (pair.Count == 0)
        {
            return string.Empty;
        }

        // A is tested before B, so an id that matches both positions gets "A".
        if (pair[0].EventId == eventId)
        {
            return "A";
        }

        if (pair.Count > 1 && pair[1].EventId == eventId)
        {
            return "B";
        }

        return string.Empty;
    }

    /// <summary>
    /// A non-blank Label always wins. Otherwise the text falls back to the event kind, and any kind
    /// not listed reads "Event".
    /// </summary>
    private static string BuildShortLabel(SceneDirectorEventBase sceneEvent)
    {
        if (!string.IsNullOrWhiteSpace(sceneEvent.Label))
        {
            return sceneEvent.Label;
        }

        return sceneEvent.Kind switch
        {
            SceneDirectorEventKind.LocalEffect => "Local effect",
            SceneDirectorEventKind.Transition => "Transition",
            SceneDirectorEventKind.Behavior => "Behavior",
            _ => "Event"
        };
    }
}

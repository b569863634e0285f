/*
 * Combines a timeline's committed events with freshly generated hook suggestions into one sorted
 * list for display. Build works on copies made by SceneDirectorEventCloneUtility.Clone. It first
 * adds committed events to the visible list, leaving out suggestion-like ones when suggestions are
 * hidden. It then checks each suggestion against the committed events and either suppresses it
 * with a recorded conflict or, when suggestions are visible, adds it. Sort runs last and reorders
 * the visible collection in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.Core.Obdemex.SceneDirector;

/// <summary>
/// Records why a hook suggestion was suppressed; Build sets UserEventId to the committed event that
/// matched the hook.
/// </summary>
public sealed class SceneDirectorMergeConflict
{
    public Guid HookEventId { get; set; }
    public Guid? UserEventId { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? Summary { get; set; }
}

/// <summary>
/// Output of Build: HookSuggestions holds every suggestion passed in, suppressed or not.
/// VisibleEvents holds the committed events that pass filtering, plus the unsuppressed suggestions
/// when SuggestionsVisible is true.
/// </summary>
public sealed class SceneDirectorMergeResult
{
    public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;
    public ObservableCollection<SceneDirectorEventBase> HookSuggestions { get; set; } = new();
    public ObservableCollection<SceneDirectorEventBase> VisibleEvents { get; set; } = new();
    public ObservableCollection<SceneDirectorEventBase> SuppressedHookEvents { get; set; } = new();
    public ObservableCollection<SceneDirectorMergeConflict> Conflicts { get; set; } = new();
    public bool SuggestionsVisible { get; set; } = true;

    public int VisibleEventCount => VisibleEvents.Count;
    public int HookSuggestionCount => HookSuggestions.Count;
    public int SuppressedHookCount => SuppressedHookEvents.Count;
    public int ConflictCount => Conflicts.Count;

    /// <summary>
    /// Linear search returning the first match or null; a suppressed hook is found by
    /// FindHookSuggestion but not by FindVisibleEvent.
    /// </summary>
    public SceneDirectorEventBase? FindVisibleEvent(Guid eventId) => VisibleEvents.FirstOrDefault(x => x.EventId == eventId);
    public SceneDirectorEventBase? FindHookSuggestion(Guid eventId) => HookSuggestions.FirstOrDefault(x => x.EventId == eventId);
}

public static class SceneDirectorHookMergeService
{
    public static SceneDirectorMergeResult Build(
        SceneDirectorTimeline? timeline,
        IReadOnlyList<SceneDirectorEventBase> hookSuggestions,
        bool suggestionsVisible)
    {
        var result = new SceneDirectorMergeResult
        {
            SuggestionsVisible = suggestionsVisible
        };

        // A null timeline yields an empty list. Hook matching later runs against this whole list,
        // including suggestion-like events hidden from view, so a hidden committed event can still
        // suppress a hook.
        var persisted = timeline?.Events
            .Select(SceneDirectorEventCloneUtility.Clone)
            .ToList() ?? new List<SceneDirectorEventBase>();

        foreach (var committedEvent in persisted)
        {
            if (!suggestionsVisible && IsSuggestionLikeCommittedEvent(committedEvent))
            {
                continue;
            }

            result.VisibleEvents.Add(committedEvent);
        }

        // With no suggestions the committed events are still sorted before returning.
        if (hookSuggestions is null || hookSuggestions.Count == 0)
        {
            Sort(result);
            return result;
        }

        foreach (var hook in hookSuggestions.Select(SceneDirectorEventCloneUtility.Clone))
        {
            result.HookSuggestions.Add(hook);

            // AlreadyAccepted is checked before protected overrides and the loop continues after a
            // match. Each hook therefore gets at most one conflict, and a hook matching both kinds
            // is reported only as AlreadyAccepted.
            var equivalent = persisted.FirstOrDefault(x => SceneDirectorOwnershipRules.ShouldTreatAsAlreadyAccepted(x, hook));
            if (equivalent is not null)
            {
                result.SuppressedHookEvents.Add(hook);
                // When Label is null the summary uses the first 8 characters of the GUID in D
                // format, which is its first hyphen-free group.
                result.Conflicts.Add(new SceneDirectorMergeConflict
                {
                    HookEventId = hook.EventId,
                    UserEventId = equivalent.EventId,
                    Reason = "AlreadyAccepted",
                    Summary = $"{hook.Label ?? hook.EventId.ToString("D")[..8]} already exists in the committed timeline."
                });
                continue;
            }

            var protectedConflict = persisted.FirstOrDefault(x => SceneDirectorOwnershipRules.ShouldSuppressHookSuggestion(x, hook));
            if (protectedConflict is not null)
            {
                result.SuppressedHookEvents.Add(hook);
                result.Conflicts.Add(new SceneDirectorMergeConflict
                {
                    HookEventId = hook.EventId,
                    UserEventId = protectedConflict.EventId,
                    Reason = "ProtectedUserOverride",
                    Summary = $"{hook.Label ?? hook.EventId.ToString("D")[..8]} was suppressed by a protected user event."
                });
                continue;
            }

            // Unsuppressed hooks stay in HookSuggestions even when suggestions are hidden; they
            // are only kept out of VisibleEvents.
            if (suggestionsVisible)
            {
                result.VisibleEvents.Add(hook);
            }
        }

        Sort(result);
        return result;
    }

    /// <summary>
    /// A committed event counts as suggestion-like if its SuggestionVisibility metadata is
    /// HideWithSuggestions, ignoring case, or if its Notes contain the legacy-import text.
    /// </summary>
    private static bool IsSuggestionLikeCommittedEvent(SceneDirectorEventBase sceneEvent)
    {
        if (sceneEvent is null)
        {
            return false;
        }

        if (sceneEvent.ProjectionStringMetadata is not null &&
            sceneEvent.ProjectionStringMetadata.TryGetValue("SuggestionVisibility", out var visibility) &&
            string.Equals(visibility, "HideWithSuggestions", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(sceneEvent.Notes) &&
               sceneEvent.Notes.Contains("Imported from legacy Beat Marker fields", StringComparison.OrdinalIgnoreCase);
    }

    private static void Sort(SceneDirectorMergeResult result)
    {
        // Orders by start time, then puts committed events before hook events at the same start,
        // then orders by StackOrder. For example, a user event and a hook both starting at 2.0 s
        // put the user event first whatever their StackOrder.
        var ordered = result.VisibleEvents
            .OrderBy(x => x.StartTimeSeconds)
            .ThenBy(x => x.Source == SceneDirectorEventSource.Hook ? 1 : 0)
            .ThenBy(x => x.StackOrder)
            .ToList();

        // Clears and re-adds the items rather than assigning a new collection, so holders of this
        // ObservableCollection instance get change notifications for the new order.
        result.VisibleEvents.Clear();
        foreach (var item in ordered)
        {
            result.VisibleEvents.Add(item);
        }
    }
}

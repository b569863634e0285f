using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.Core.Obdemex.SceneDirector;

/// <summary>
/// Keeps the user's edits final on a timeline. A user-edited event is stamped so automatic passes
/// leave it alone, and a deleted event leaves a tombstone so a later hook import does not bring it
/// back. Re-adding the event from the user's side (undo, redo, restore) clears the tombstone.
/// </summary>
public static class SceneDirectorUserAuthorityCore
{
    public const string UserFinalKey = "SceneDirectorUserFinalAuthority";
    public const string UserFinalReasonKey = "SceneDirectorUserFinalReason";
    public const string UserFinalNumericKey = "sceneDirectorUserFinalAuthority";
    public const string ProvenanceSourceKey = "SceneDirectorProvenanceSource";
    public const string RestoreDeletedKey = "SceneDirectorRestoreDeletedUserEvent";

    public static bool IsUserFinal(SceneDirectorEventBase? sceneEvent)
    {
        return sceneEvent?.ProjectionStringMetadata != null
               && sceneEvent.ProjectionStringMetadata.TryGetValue(UserFinalKey, out var value)
               && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsRestoreOfDeletedEvent(SceneDirectorEventBase? sceneEvent)
    {
        return sceneEvent?.ProjectionStringMetadata != null
               && sceneEvent.ProjectionStringMetadata.TryGetValue(RestoreDeletedKey, out var value)
               && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Marks the event as a final user edit: a Hook event becomes Hybrid, an automatic ownership
    /// becomes UserModifiedAuto, an unset one UserCreated, and every other state is kept.
    /// </summary>
    public static void StampUserFinalAuthority(SceneDirectorEventBase? sceneEvent, string reason)
    {
        if (sceneEvent is null)
        {
            return;
        }

        sceneEvent.ProjectionStringMetadata ??= new Dictionary<string, string>();
        sceneEvent.ProjectionNumericMetadata ??= new Dictionary<string, double>();

        if (sceneEvent.Source == SceneDirectorEventSource.Hook)
        {
            sceneEvent.Source = SceneDirectorEventSource.Hybrid;
        }
        else if (sceneEvent.Source == SceneDirectorEventSource.Unknown)
        {
            sceneEvent.Source = SceneDirectorEventSource.User;
        }

        sceneEvent.OwnershipState = sceneEvent.OwnershipState switch
        {
            SceneDirectorOwnershipState.None => SceneDirectorOwnershipState.UserCreated,
            SceneDirectorOwnershipState.AutoSuggested
                or SceneDirectorOwnershipState.AutoAccepted
                or SceneDirectorOwnershipState.HookOwned => SceneDirectorOwnershipState.UserModifiedAuto,
            _ => sceneEvent.OwnershipState
        };

        sceneEvent.ProjectionStringMetadata[UserFinalKey] = "true";
        sceneEvent.ProjectionStringMetadata[UserFinalReasonKey] = string.IsNullOrWhiteSpace(reason) ? "UserEdit" : reason.Trim();
        sceneEvent.ProjectionNumericMetadata[UserFinalNumericKey] = 1d;
    }

    /// <summary>
    /// True when the event was deleted earlier and comes back as an unaccepted hook import. Events
    /// from the user's side (user sources, accepted or user-owned events, restores) are let through.
    /// </summary>
    public static bool ShouldSkipUpsertBecauseDeleted(SceneDirectorTimeline timeline, SceneDirectorEventBase sceneEvent)
    {
        if (timeline?.DeletedUserEventTombstones == null || sceneEvent is null)
        {
            return false;
        }

        if (IsRestoreOfDeletedEvent(sceneEvent) || !IsAutomaticImport(sceneEvent))
        {
            return false;
        }

        return timeline.DeletedUserEventTombstones.ContainsKey(BuildTombstoneKey(sceneEvent.EventId));
    }

    private static bool IsAutomaticImport(SceneDirectorEventBase sceneEvent)
    {
        return sceneEvent.Source == SceneDirectorEventSource.Hook
               && !IsUserFinal(sceneEvent)
               && !SceneDirectorOwnershipRules.IsProtectedUserEvent(sceneEvent)
               && sceneEvent.OwnershipState is SceneDirectorOwnershipState.None
                   or SceneDirectorOwnershipState.AutoSuggested
                   or SceneDirectorOwnershipState.HookOwned;
    }

    /// <summary>
    /// Puts provenance on the event before it is stored and clears its tombstone, since the event
    /// is back on the timeline. An event that replaces a user-final one keeps the user's authority,
    /// so a re-import cannot demote a user edit.
    /// </summary>
    public static void PrepareForTimelineUpsert(
        SceneDirectorTimeline timeline,
        SceneDirectorEventBase sceneEvent,
        SceneDirectorEventBase? existing,
        string source)
    {
        if (sceneEvent is null)
        {
            return;
        }

        sceneEvent.ProjectionStringMetadata ??= new Dictionary<string, string>();
        sceneEvent.ProjectionNumericMetadata ??= new Dictionary<string, double>();

        timeline?.DeletedUserEventTombstones?.Remove(BuildTombstoneKey(sceneEvent.EventId));

        if (!sceneEvent.ProjectionStringMetadata.ContainsKey(ProvenanceSourceKey))
        {
            sceneEvent.ProjectionStringMetadata[ProvenanceSourceKey] = string.IsNullOrWhiteSpace(source) ? "Unknown" : source.Trim();
        }

        if (existing != null && IsUserFinal(existing) && !IsUserFinal(sceneEvent))
        {
            existing.ProjectionStringMetadata.TryGetValue(UserFinalReasonKey, out var reason);
            StampUserFinalAuthority(sceneEvent, reason ?? source);
        }
    }

    /// <summary>
    /// Writes a tombstone for the removed event, keyed by its id, holding the source and time of
    /// the delete.
    /// </summary>
    public static void RecordDeletedUserEvent(SceneDirectorTimeline timeline, SceneDirectorEventBase sceneEvent, string source)
    {
        if (timeline is null || sceneEvent is null)
        {
            return;
        }

        timeline.DeletedUserEventTombstones ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        timeline.DeletedUserEventTombstones[BuildTombstoneKey(sceneEvent.EventId)] =
            $"{(string.IsNullOrWhiteSpace(source) ? "Unknown" : source.Trim())}|{sceneEvent.Kind}|{DateTime.UtcNow:O}";
    }

    /// <summary>
    /// Run on load: drops blank tombstones and any tombstone whose event is present again, and
    /// makes sure a user-final event still reads as user-owned.
    /// </summary>
    public static void NormalizeTimelineAuthority(SceneDirectorTimeline timeline)
    {
        if (timeline is null)
        {
            return;
        }

        timeline.DeletedUserEventTombstones ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var liveKeys = new HashSet<string>(timeline.Events.Select(x => BuildTombstoneKey(x.EventId)), StringComparer.OrdinalIgnoreCase);
        foreach (var key in timeline.DeletedUserEventTombstones.Keys.ToList())
        {
            if (string.IsNullOrWhiteSpace(key) || liveKeys.Contains(key))
            {
                timeline.DeletedUserEventTombstones.Remove(key);
            }
        }

        foreach (var sceneEvent in timeline.Events)
        {
            if (IsUserFinal(sceneEvent) && !SceneDirectorOwnershipRules.IsProtectedUserEvent(sceneEvent))
            {
                sceneEvent.ProjectionStringMetadata.TryGetValue(UserFinalReasonKey, out var reason);
                StampUserFinalAuthority(sceneEvent, reason ?? "Normalize");
            }
        }
    }

    private static string BuildTombstoneKey(Guid eventId) => eventId.ToString("D");
}

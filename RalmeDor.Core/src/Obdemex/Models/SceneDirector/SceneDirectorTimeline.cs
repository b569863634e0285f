/*
 * Keeps a scene-director timeline: events, target bindings, mood fields and attention fields in
 * observable collections, along with edit bookkeeping and tombstones of deleted user events. Each
 * successful upsert or remove ends in MarkDirty, which bumps Revision and sets HasUnsavedChanges;
 * MarkSaved clears only the flag. Targets are shared by id. Upserting a target, or an event or
 * field that carries one, writes the target into Targets and copies its values into every event
 * and field bound to the same id. Events are re-sorted by start time, stack order and creation
 * time after Normalize and after each event upsert.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

public sealed class SceneDirectorTimeline
{
    /// <summary>
    /// New timelines start at the current model version. Normalize passes any loaded value through
    /// the version helper, and UpgradeToCurrentModel overwrites it with the current version.
    /// </summary>
    public int ModelVersion { get; set; } = Core.Obdemex.SceneDirector.SceneDirectorModelVersions.Current;
    /// <summary>
    /// Goes up by one on each MarkDirty; MarkSaved leaves it unchanged, so it keeps counting edits
    /// across saves.
    /// </summary>
    public int Revision { get; set; }

    public bool HasUnsavedChanges { get; set; }
    public bool SuggestionsVisible { get; set; } = true;

    // MarkDirty records the playback time and media-unit id the user was on at the time of the edit.
    public double? LastEditedAtSeconds { get; set; }

    public string? LastEditedMediaUnitId { get; set; }

    public System.Collections.ObjectModel.ObservableCollection<SceneDirectorEventBase> Events { get; set; } = new();
    public System.Collections.ObjectModel.ObservableCollection<SceneDirectorTargetBinding> Targets { get; set; } = new();
    public System.Collections.ObjectModel.ObservableCollection<SceneDirectorMoodField> MoodFields { get; set; } = new();
    public System.Collections.ObjectModel.ObservableCollection<SceneDirectorAttentionField> AttentionFields { get; set; } = new();

    /// <summary>
    /// Tombstones of events the user deleted, so later imports can skip them.
    /// </summary>
    public Dictionary<string, string> DeletedUserEventTombstones { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public bool HasAnyEvents() => Events.Count > 0;
    public bool HasAnyTargets() => Targets.Count > 0;
    public bool HasAnyMoodFields() => MoodFields.Count > 0;
    public bool HasAnyAttentionFields() => AttentionFields.Count > 0;

    /// <summary>
    /// The version is set before Normalize runs, so the normalization pass works from the current
    /// version rather than the loaded one.
    /// </summary>
    public void UpgradeToCurrentModel()
    {
        ModelVersion = Core.Obdemex.SceneDirector.SceneDirectorModelVersions.Current;
        Normalize();
    }

    /// <summary>
    /// Repairs the timeline in place. It normalizes the version, the targets and the fields, then
    /// each event's time range and type-specific data, then hands the timeline to the authority
    /// rules, and sorts last.
    /// </summary>
    public void Normalize()
    {
        ModelVersion = Core.Obdemex.SceneDirector.SceneDirectorModelVersions.Normalize(ModelVersion);

        foreach (var target in Targets)
        {
            // Whatever Normalize does to UpdatedAtUtc is undone, so a normalization pass leaves
            // each target's timestamp as it was.
            var preservedUpdatedAtUtc = target.UpdatedAtUtc;
            target.Normalize();
            target.UpdatedAtUtc = preservedUpdatedAtUtc;
        }

        foreach (var moodField in MoodFields)
        {
            moodField.Normalize(false);
        }

        foreach (var attentionField in AttentionFields)
        {
            attentionField.Normalize(false);
        }

        // The public setter can leave this null, for example after deserialization. It is replaced
        // with a new case-insensitive dictionary so later tombstone lookups have something to work
        // on.
        DeletedUserEventTombstones ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var sceneEvent in Events)
        {
            var preservedUpdatedAtUtc = sceneEvent.UpdatedAtUtc;
            // AddOrReplaceEvent uses the same 0.01 argument. A video event runs NormalizeTimeRange
            // again with 0.05 inside NormalizeVideo.
            sceneEvent.NormalizeTimeRange(0.01);
            sceneEvent.UpdatedAtUtc = preservedUpdatedAtUtc;

            // The first branch that matches ends with continue, so the later type checks are
            // skipped for that event. Bound targets keep their UpdatedAtUtc, the same way entries
            // in Targets do.
            if (sceneEvent is SceneDirectorLocalEffectEvent localEffect && localEffect.TargetBinding is not null)
            {
                var preservedBindingUpdatedAtUtc = localEffect.TargetBinding.UpdatedAtUtc;
                localEffect.TargetBinding.Normalize();
                localEffect.TargetBinding.UpdatedAtUtc = preservedBindingUpdatedAtUtc;
                continue;
            }

            if (sceneEvent is SceneDirectorBehaviorEvent behavior && behavior.TargetBinding is not null)
            {
                var preservedBindingUpdatedAtUtc = behavior.TargetBinding.UpdatedAtUtc;
                behavior.TargetBinding.Normalize();
                behavior.TargetBinding.UpdatedAtUtc = preservedBindingUpdatedAtUtc;
                continue;
            }

            // A transition with a null Gesture gets only its time range normalized.
            if (sceneEvent is SceneDirectorTransitionEvent transition && transition.Gesture is not null)
            {
                transition.Gesture.Normalize();
                continue;
            }

            if (sceneEvent is SceneDirectorAudioEvent audio)
            {
                audio.NormalizeAudio();
                continue;
            }

            if (sceneEvent is SceneDirectorVideoEvent video)
            {
                video.NormalizeVideo();
            }
        }

        // Runs after all the per-event passes, so the authority rules see normalized events.
        // Sorting comes last so the order reflects any start times changed above.
        Core.Obdemex.SceneDirector.SceneDirectorUserAuthorityCore.NormalizeTimelineAuthority(this);

        SortEventsInPlace();
    }

    /// <summary>
    /// Both position arguments overwrite the previous values even when they are null, so a call
    /// without them clears the last edit position.
    /// </summary>
    public void MarkDirty(double? currentTimeSeconds = null, string? mediaUnitId = null)
    {
        Revision++;
        HasUnsavedChanges = true;
        LastEditedAtSeconds = currentTimeSeconds;
        LastEditedMediaUnitId = mediaUnitId;
    }

    /// <summary>
    /// Only the flag is cleared; Revision and the last edit position stay as they are.
    /// </summary>
    public void MarkSaved()
    {
        HasUnsavedChanges = false;
    }

    /// <summary>
    /// Returns the first event with this id, or null when there is none.
    /// </summary>
    public SceneDirectorEventBase? FindEvent(Guid eventId)
    {
        return Events.FirstOrDefault(x => x.EventId == eventId);
    }

    /// <summary>
    /// Events whose TargetBinding is null never match, because the lifted comparison of null with a
    /// Guid is false.
    /// </summary>
    public SceneDirectorLocalEffectEvent? FindFirstLocalEffectByTarget(Guid targetId)
    {
        return Events
            .OfType<SceneDirectorLocalEffectEvent>()
            .FirstOrDefault(x => x.TargetBinding?.TargetId == targetId);
    }

    /// <summary>
    /// Upserts by EventId in this order: normalize the time range, look up any existing event, and
    /// return early on the deleted-event check. Then prepare provenance, register any bound target,
    /// insert or replace, re-sort and mark dirty. The normal path returns the argument, which is
    /// now the object in the list.
    /// </summary>
    public SceneDirectorEventBase AddOrReplaceEvent(
        SceneDirectorEventBase sceneEvent,
        double? currentTimeSeconds = null,
        string? mediaUnitId = null)
    {
        if (sceneEvent is null)
        {
            throw new ArgumentNullException(nameof(sceneEvent));
        }

        // The caller's object is changed before any check, so even an event that ends up skipped
        // has its time range normalized.
        sceneEvent.NormalizeTimeRange(0.01);
        var existing = FindEvent(sceneEvent.EventId);

        // Events the user previously deleted are not added back.
        if (Core.Obdemex.SceneDirector.SceneDirectorUserAuthorityCore.ShouldSkipUpsertBecauseDeleted(this, sceneEvent))
        {
            // The skip path still bumps Revision and marks unsaved changes, although no collection
            // changes.
            MarkDirty(currentTimeSeconds, mediaUnitId);
            // When an event with the same id is already present, that stored event is returned.
            // Otherwise the argument is returned even though it was not added.
            return existing ?? sceneEvent;
        }

        // Make sure provenance metadata is on the event.
        Core.Obdemex.SceneDirector.SceneDirectorUserAuthorityCore.PrepareForTimelineUpsert(this, sceneEvent, existing, "TimelineAddOrReplace");

        var localEffect = sceneEvent as SceneDirectorLocalEffectEvent;
        var behavior = sceneEvent as SceneDirectorBehaviorEvent;
        if (localEffect?.TargetBinding is not null)
        {
            // This registers the binding in Targets and copies it into every other object bound to
            // the same id, without marking dirty. It can also raise the binding's
            // TargetEditSequence above the stored one.
            EnsureTargetReferenceWithoutDirty(localEffect.TargetBinding);
        }

        if (behavior?.TargetBinding is not null)
        {
            EnsureTargetReferenceWithoutDirty(behavior.TargetBinding);
        }

        // The lookup is repeated after the timeline has been handed to PrepareForTimelineUpsert,
        // so the insert-or-replace decision uses the list as it is now.
        existing = FindEvent(sceneEvent.EventId);
        if (existing is null)
        {
            Events.Add(sceneEvent);
        }
        else
        {
            // Replacing at the same index keeps the item count. The new event's final position is
            // settled by the sort below.
            var index = Events.IndexOf(existing);
            Events[index] = sceneEvent;
        }

        SortEventsInPlace();
        MarkDirty(currentTimeSeconds, mediaUnitId);
        return sceneEvent;
    }

    /// <summary>
    /// Returns false, with no tombstone and no dirty mark, when the id is unknown or the event is
    /// protected monitor audio. Otherwise it tombstones the event, removes it and marks dirty.
    /// </summary>
    public bool RemoveEvent(Guid eventId, double? currentTimeSeconds = null, string? mediaUnitId = null)
    {
        var existing = FindEvent(eventId);
        if (existing is null)
        {
            return false;
        }

        // Raw-video monitor audio is app-owned and is never removed here.
        if (IsProtectedRawVideoMonitorAudio(existing))
        {
            return false;
        }

        // Record the deletion as a tombstone so a later import doesn't put the same event back.
        Core.Obdemex.SceneDirector.SceneDirectorUserAuthorityCore.RecordDeletedUserEvent(this, existing, "TimelineRemoveEvent");

        Events.Remove(existing);
        MarkDirty(currentTimeSeconds, mediaUnitId);
        return true;
    }

    /// <summary>
    /// True only for an audio event whose ProjectionStringMetadata holds RawVideoOriginalAudio with
    /// the value "true" in any letter case. "TRUE" qualifies; "yes" or a missing key does not.
    /// </summary>
    private static bool IsProtectedRawVideoMonitorAudio(SceneDirectorEventBase sceneEvent)
    {
        if (sceneEvent is not SceneDirectorAudioEvent audio)
        {
            return false;
        }

        if (!audio.ProjectionStringMetadata.TryGetValue("RawVideoOriginalAudio", out var value))
        {
            return false;
        }

        return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a sorted copy, then clears and refills the same collection, so holders of the Events
    /// reference keep it; observers see a reset followed by one add per item. OrderBy is stable, so
    /// events equal on all three keys keep their relative order. Example: start times 5, 2, 2 with
    /// stack orders 0, 1, 0 come out as (2,0), (2,1), (5,0).
    /// </summary>
    public void SortEventsInPlace()
    {
        var sorted = Events
            .OrderBy(x => x.StartTimeSeconds)
            .ThenBy(x => x.StackOrder)
            .ThenBy(x => x.CreatedAtUtc)
            .ToList();

        Events.Clear();
        foreach (var item in sorted)
        {
            Events.Add(item);
        }
    }

    public SceneDirectorTargetBinding? FindTarget(Guid targetId)
    {
        return Targets.FirstOrDefault(x => x.TargetId == targetId);
    }

    public SceneDirectorMoodField? FindMoodField(Guid moodFieldId)
    {
        return MoodFields.FirstOrDefault(x => x.MoodFieldId == moodFieldId);
    }

    public SceneDirectorAttentionField? FindAttentionField(Guid attentionFieldId)
    {
        return AttentionFields.FirstOrDefault(x => x.AttentionFieldId == attentionFieldId);
    }

    /// <summary>
    /// Returns a new list, so later changes to Events don't show in the result.
    /// </summary>
    public IReadOnlyList<SceneDirectorEventBase> GetEventsBoundToTarget(Guid targetId)
    {
        return Events.Where(x => IsEventBoundToTarget(x, targetId)).ToList();
    }

    public IReadOnlyList<SceneDirectorMoodField> GetMoodFieldsBoundToTarget(Guid targetId)
    {
        return MoodFields.Where(x => x.ReferencesTarget(targetId)).ToList();
    }

    public IReadOnlyList<SceneDirectorAttentionField> GetAttentionFieldsBoundToTarget(Guid targetId)
    {
        return AttentionFields.Where(x => x.ReferencesTarget(targetId)).ToList();
    }

    /// <summary>
    /// Each object counts once in its own collection. Among events, only local-effect and behavior
    /// events can count.
    /// </summary>
    public int CountObjectsBoundToTarget(Guid targetId)
    {
        return GetEventsBoundToTarget(targetId).Count
            + GetMoodFieldsBoundToTarget(targetId).Count
            + GetAttentionFieldsBoundToTarget(targetId).Count;
    }

    /// <summary>
    /// Keeps TargetEditSequence rising per id: an incoming value not above the stored one becomes
    /// stored + 1. Example: stored 4 with incoming 2 or 4 gives 5; incoming 7 stays 7. A new target
    /// is stored as a clone; an existing one is updated in place and touched. The return value is
    /// the stored object, not the argument.
    /// </summary>
    public SceneDirectorTargetBinding UpsertTarget(
        SceneDirectorTargetBinding target,
        double? currentTimeSeconds = null,
        string? mediaUnitId = null)
    {
        if (target is null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        target.Normalize();
        var existing = FindTarget(target.TargetId);
        if (existing is not null && target.TargetEditSequence <= existing.TargetEditSequence)
        {
            target.TargetEditSequence = existing.TargetEditSequence + 1;
        }

        if (existing is null)
        {
            Targets.Add(target.Clone());
        }
        else
        {
            ApplyTarget(existing, target);
            existing.Touch();
        }

        // Propagation uses the argument, whose sequence was just adjusted, so every bound copy
        // gets the same sequence as the stored target.
        PropagateTargetReferenceWithoutDirty(target);
        // Only an explicit target upsert stamps bound events with user authority. Target changes
        // that arrive through event or field upserts do not.
        PromoteTargetBoundEventsToUserAuthority(target);
        MarkDirty(currentTimeSeconds, mediaUnitId);
        return FindTarget(target.TargetId)!;
    }

    public SceneDirectorMoodField UpsertMoodField(
        SceneDirectorMoodField field,
        double? currentTimeSeconds = null,
        string? mediaUnitId = null)
    {
        if (field is null)
        {
            throw new ArgumentNullException(nameof(field));
        }

        // The binding is registered and propagated before the field is stored.
        // EnsureTargetReferenceWithoutDirty throws ArgumentNullException if TargetBinding is null
        // at this point.
        field.Normalize();
        EnsureTargetReferenceWithoutDirty(field.TargetBinding);

        var existing = FindMoodField(field.MoodFieldId);
        if (existing is null)
        {
            MoodFields.Add(field.Clone());
        }
        else
        {
            // Properties are copied onto the stored object so references held elsewhere stay
            // valid. Only the listed properties are transferred.
            existing.MoodId = field.MoodId;
            existing.Label = field.Label;
            existing.AccentHex = field.AccentHex;
            existing.Intensity = field.Intensity;
            existing.SuggestedBehaviorId = field.SuggestedBehaviorId;
            existing.FallbackToyId = field.FallbackToyId;
            existing.Notes = field.Notes;
            existing.MediaUnitId = field.MediaUnitId;
            existing.StartTimeSeconds = field.StartTimeSeconds;
            existing.EndTimeSeconds = field.EndTimeSeconds;
            // The binding is cloned so the stored field does not share a binding object with the
            // caller.
            existing.TargetBinding = field.TargetBinding.Clone();
            existing.Touch();
        }

        MarkDirty(currentTimeSeconds, mediaUnitId);
        return FindMoodField(field.MoodFieldId)!;
    }

    public SceneDirectorAttentionField UpsertAttentionField(
        SceneDirectorAttentionField field,
        double? currentTimeSeconds = null,
        string? mediaUnitId = null)
    {
        if (field is null)
        {
            throw new ArgumentNullException(nameof(field));
        }

        // Same order as UpsertMoodField: normalize, register the binding, then add a clone or copy
        // the listed properties onto the stored field.
        field.Normalize();
        EnsureTargetReferenceWithoutDirty(field.TargetBinding);

        var existing = FindAttentionField(field.AttentionFieldId);
        if (existing is null)
        {
            AttentionFields.Add(field.Clone());
        }
        else
        {
            existing.AttentionId = field.AttentionId;
            existing.Label = field.Label;
            existing.AccentHex = field.AccentHex;
            existing.Weight = field.Weight;
            existing.SuggestedToyId = field.SuggestedToyId;
            existing.Notes = field.Notes;
            existing.MediaUnitId = field.MediaUnitId;
            existing.StartTimeSeconds = field.StartTimeSeconds;
            existing.EndTimeSeconds = field.EndTimeSeconds;
            existing.TargetBinding = field.TargetBinding.Clone();
            existing.Touch();
        }

        MarkDirty(currentTimeSeconds, mediaUnitId);
        return FindAttentionField(field.AttentionFieldId)!;
    }

    /// <summary>
    /// Removes only the entry in Targets. Events and fields keep their own bindings with this id,
    /// and no tombstone is recorded.
    /// </summary>
    public bool RemoveTarget(Guid targetId, double? currentTimeSeconds = null, string? mediaUnitId = null)
    {
        var existing = FindTarget(targetId);
        if (existing is null)
        {
            return false;
        }

        Targets.Remove(existing);
        MarkDirty(currentTimeSeconds, mediaUnitId);
        return true;
    }

    /// <summary>
    /// No tombstone is recorded; only RemoveEvent records one.
    /// </summary>
    public bool RemoveMoodField(Guid moodFieldId, double? currentTimeSeconds = null, string? mediaUnitId = null)
    {
        var existing = FindMoodField(moodFieldId);
        if (existing is null)
        {
            return false;
        }

        MoodFields.Remove(existing);
        MarkDirty(currentTimeSeconds, mediaUnitId);
        return true;
    }

    public bool RemoveAttentionField(Guid attentionFieldId, double? currentTimeSeconds = null, string? mediaUnitId = null)
    {
        var existing = FindAttentionField(attentionFieldId);
        if (existing is null)
        {
            return false;
        }

        AttentionFields.Remove(existing);
        MarkDirty(currentTimeSeconds, mediaUnitId);
        return true;
    }

    /// <summary>
    /// Applies the same sequence rule and add-or-apply step as UpsertTarget, but without stamping
    /// authority or marking dirty; the calling upsert marks dirty once. Both branches propagate the
    /// target to the other bound objects.
    /// </summary>
    private void EnsureTargetReferenceWithoutDirty(SceneDirectorTargetBinding target)
    {
        if (target is null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        target.Normalize();
        var existing = FindTarget(target.TargetId);
        if (existing is not null && target.TargetEditSequence <= existing.TargetEditSequence)
        {
            target.TargetEditSequence = existing.TargetEditSequence + 1;
        }

        if (existing is null)
        {
            Targets.Add(target.Clone());
            PropagateTargetReferenceWithoutDirty(target);
            return;
        }

        ApplyTarget(existing, target);
        existing.Touch();
        PropagateTargetReferenceWithoutDirty(target);
    }
    /// <summary>
    /// Overwrites every event and field binding whose TargetId matches with the source's values,
    /// its UpdatedAtUtc and its sequence. The entry in Targets is handled by the callers, not here.
    /// An empty id is ignored; otherwise every binding with an empty id would be rewritten at once.
    /// </summary>
    private void PropagateTargetReferenceWithoutDirty(SceneDirectorTargetBinding target)
    {
        if (target is null || target.TargetId == Guid.Empty)
        {
            return;
        }

        foreach (var sceneEvent in Events)
        {
            if (sceneEvent is SceneDirectorLocalEffectEvent localEffect && localEffect.TargetBinding?.TargetId == target.TargetId)
            {
                ApplyTarget(localEffect.TargetBinding!, target);
                localEffect.TargetBinding.UpdatedAtUtc = target.UpdatedAtUtc;
                localEffect.TargetBinding.TargetEditSequence = target.TargetEditSequence;
                continue;
            }

            if (sceneEvent is SceneDirectorBehaviorEvent behavior && behavior.TargetBinding?.TargetId == target.TargetId)
            {
                ApplyTarget(behavior.TargetBinding!, target);
                behavior.TargetBinding.UpdatedAtUtc = target.UpdatedAtUtc;
                behavior.TargetBinding.TargetEditSequence = target.TargetEditSequence;
            }
        }

        foreach (var moodField in MoodFields)
        {
            if (moodField.TargetBinding?.TargetId == target.TargetId)
            {
                ApplyTarget(moodField.TargetBinding!, target);
                moodField.TargetBinding.UpdatedAtUtc = target.UpdatedAtUtc;
                moodField.TargetBinding.TargetEditSequence = target.TargetEditSequence;
            }
        }

        foreach (var attentionField in AttentionFields)
        {
            if (attentionField.TargetBinding?.TargetId == target.TargetId)
            {
                ApplyTarget(attentionField.TargetBinding!, target);
                attentionField.TargetBinding.UpdatedAtUtc = target.UpdatedAtUtc;
                attentionField.TargetBinding.TargetEditSequence = target.TargetEditSequence;
            }
        }
    }

    /// <summary>
    /// Copies geometry, role, policy, label, tag and sequence. Keyframes are replaced with a new
    /// collection of clones, so destination and source never share keyframe objects. TargetId,
    /// UpdatedAtUtc and any property not listed keep the destination's values.
    /// </summary>
    private static void ApplyTarget(
        SceneDirectorTargetBinding destination,
        SceneDirectorTargetBinding source)
    {
        destination.Kind = source.Kind;
        destination.XNorm = source.XNorm;
        destination.YNorm = source.YNorm;
        destination.WidthNorm = source.WidthNorm;
        destination.HeightNorm = source.HeightNorm;
        destination.RadiusNorm = source.RadiusNorm;
        destination.SearchRadiusNorm = source.SearchRadiusNorm;
        destination.TargetEditSequence = source.TargetEditSequence;
        destination.Role = source.Role;
        destination.VisibleInfluencePolicy = source.VisibleInfluencePolicy;

        destination.Label = source.Label;
        destination.SuggestedSemanticTag = source.SuggestedSemanticTag;
        destination.Keyframes = new System.Collections.ObjectModel.ObservableCollection<SceneDirectorTargetKeyframe>(
            source.Keyframes.Select(x => x.Clone()));
    }

    /// <summary>
    /// Only local-effect and behavior events can be bound. Every other event kind, and a null
    /// binding, yields false.
    /// </summary>
    private static bool IsEventBoundToTarget(SceneDirectorEventBase sceneEvent, Guid targetId)
    {
        return sceneEvent switch
        {
            SceneDirectorLocalEffectEvent localEffect => localEffect.TargetBinding?.TargetId == targetId,
            SceneDirectorBehaviorEvent behavior => behavior.TargetBinding?.TargetId == targetId,
            _ => false
        };
    }

    private void PromoteTargetBoundEventsToUserAuthority(SceneDirectorTargetBinding target)
    {
        if (target is null || target.TargetId == Guid.Empty)
        {
            return;
        }

        foreach (var sceneEvent in Events)
        {
            if (!IsEventBoundToTarget(sceneEvent, target.TargetId))
            {
                continue;
            }

            Core.Obdemex.SceneDirector.SceneDirectorUserAuthorityCore.StampUserFinalAuthority(sceneEvent, "TargetEditedByUser");
        }
    }
}

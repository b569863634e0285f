using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

/// <summary>
/// What the editor has selected. One kind is selected at a time: selecting an event, target,
/// field or group clears the others.
/// </summary>
public sealed class SceneDirectorSelectionState
{
    public SceneDirectorSelectionKind Kind { get; private set; }
    public Guid? SelectedEventId { get; private set; }
    public Guid? SelectedTargetId { get; private set; }
    public Guid? SelectedMoodFieldId { get; private set; }
    public Guid? SelectedAttentionFieldId { get; private set; }
    public List<Guid> SelectedGroupEventIds { get; } = new();

    public bool HasSelection => Kind != SceneDirectorSelectionKind.None;
    public bool HasEventSelection => SelectedEventId.HasValue;
    public bool HasTargetSelection => SelectedTargetId.HasValue;
    public bool HasMoodFieldSelection => SelectedMoodFieldId.HasValue;
    public bool HasAttentionFieldSelection => SelectedAttentionFieldId.HasValue;

    /// <summary>
    /// An empty id clears the selection instead of selecting nothing.
    /// </summary>
    public void SelectEvent(Guid eventId)
    {
        Clear();
        if (eventId == Guid.Empty)
        {
            return;
        }

        Kind = SceneDirectorSelectionKind.Event;
        SelectedEventId = eventId;
    }

    public void SelectTarget(Guid targetId)
    {
        Clear();
        if (targetId == Guid.Empty)
        {
            return;
        }

        Kind = SceneDirectorSelectionKind.Target;
        SelectedTargetId = targetId;
    }

    public void SelectMoodField(Guid moodFieldId)
    {
        Clear();
        if (moodFieldId == Guid.Empty)
        {
            return;
        }

        Kind = SceneDirectorSelectionKind.MoodField;
        SelectedMoodFieldId = moodFieldId;
    }

    public void SelectAttentionField(Guid attentionFieldId)
    {
        Clear();
        if (attentionFieldId == Guid.Empty)
        {
            return;
        }

        Kind = SceneDirectorSelectionKind.AttentionField;
        SelectedAttentionFieldId = attentionFieldId;
    }

    /// <summary>
    /// Empty and repeated ids are dropped; the first id of the group also counts as the selected
    /// event, so event-based commands act on it.
    /// </summary>
    public void SelectGroup(params Guid[] eventIds)
    {
        Clear();
        var ids = (eventIds ?? Array.Empty<Guid>()).Where(x => x != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
        {
            return;
        }

        Kind = SceneDirectorSelectionKind.Group;
        SelectedGroupEventIds.AddRange(ids);
        SelectedEventId = ids[0];
    }

    public void Clear()
    {
        Kind = SceneDirectorSelectionKind.None;
        SelectedEventId = null;
        SelectedTargetId = null;
        SelectedMoodFieldId = null;
        SelectedAttentionFieldId = null;
        SelectedGroupEventIds.Clear();
    }

    public bool ReferencesEvent(Guid eventId)
    {
        return eventId != Guid.Empty && (SelectedEventId == eventId || SelectedGroupEventIds.Contains(eventId));
    }
}

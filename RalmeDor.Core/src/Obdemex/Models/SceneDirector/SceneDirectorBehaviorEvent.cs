/*
 * A Behavior-kind timeline event that names a behavior and lists the ids of its constituent
 * events. The collection is observable, so bound views see adds and removes.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using System.Collections.ObjectModel;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

public sealed class SceneDirectorBehaviorEvent : SceneDirectorEventBase
{
    public string BehaviorId { get; set; } = string.Empty;
    public ObservableCollection<string> ConstituentEventIds { get; set; } = new();
    public bool UsesSimplifiedLivePreview { get; set; } = true;

    public SceneDirectorBehaviorEvent()
    {
        Kind = SceneDirectorEventKind.Behavior;
    }
    
    public string? Category { get; set; }

    public SceneDirectorTargetBinding? TargetBinding { get; set; }

    public bool IsExpanded { get; set; }
}

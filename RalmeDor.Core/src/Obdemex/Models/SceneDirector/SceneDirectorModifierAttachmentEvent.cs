using System;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

/// <summary>
/// An adjustment layer attached to a host video segment, so a beat effect also filters the
/// video it sits on.
/// </summary>
public sealed class SceneDirectorModifierAttachmentEvent : SceneDirectorEventBase
{
    public SceneDirectorModifierAttachmentEvent()
    {
        Kind = SceneDirectorEventKind.ModifierAttachment;
    }

    public Guid? ParentEventId { get; set; }
    public Guid? HostVideoEventId { get; set; }
    public string? ToyId { get; set; }
    public SceneDirectorAdjustmentLayer? FilterLayer { get; set; }
    public string? UsageRole { get; set; }
    public bool StickToVideo { get; set; }
    public string? SeedSource { get; set; }
    public string? OrderPolicy { get; set; }
    public bool ManualOrderLocked { get; set; }
}

/*
 * Tracks a hover preview of a toy behavior at an anchor time: whether it is active, its target,
 * its preview quality, the preview event and the last cache key. Clear returns it to an idle
 * state.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using System;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

public sealed class SceneDirectorHoverAuditionState
{
    public bool IsActive { get; set; }
    public string? ToyId { get; set; }
    public string? BehaviorId { get; set; }
    public DateTime StartedAtUtc { get; set; } = DateTime.UtcNow;
    public double AnchorTimeSeconds { get; set; }
    public SceneDirectorTargetBinding? TargetBinding { get; set; }
    public SceneDirectorPreviewQualityHint PreviewQuality { get; set; }
    public Guid? PreviewEventId { get; set; }
    public string? LastCacheKey { get; set; }

    /// <summary>
    /// Resets PreviewQuality to Ghost rather than the enum default, and restarts StartedAtUtc
    /// instead of keeping the old time.
    /// </summary>
    public void Clear()
    {
        IsActive = false;
        ToyId = null;
        BehaviorId = null;
        AnchorTimeSeconds = 0;
        TargetBinding = null;
        PreviewQuality = SceneDirectorPreviewQualityHint.Ghost;
        StartedAtUtc = DateTime.UtcNow;
        PreviewEventId = null;
        LastCacheKey = null;
    }
}

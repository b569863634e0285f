using System;
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.Core.Obdemex.SceneDirector;

/// <summary>
/// A saved copy of a story's Scene Director state: the timeline, the plan projected from it and
/// the flags that say whether the render follows it. A snapshot built before any commit has no
/// saved time.
/// </summary>
public sealed class SceneDirectorSnapshot
{
    public int Version { get; set; } = SceneDirectorModelVersions.Current;
    public DateTime? SavedAtUtc { get; set; }
    public int TimelineRevision { get; set; }
    public bool SceneDirectorEnabled { get; set; }
    public bool RenderOverrideEnabled { get; set; }
    public bool BasePreviewFresh { get; set; }
    public DateTime? ProjectedAtUtc { get; set; }
    public string? ProjectionSummary { get; set; }
    public SceneDirectorTimeline? Timeline { get; set; }
    public SceneDirectorProjectedPlan? CommittedProjectedPlan { get; set; }
#pragma warning disable CS0618
    public List<SceneDirectorCommittedStructureSegment>? CommittedStructureSegments { get; set; }
#pragma warning restore CS0618
}

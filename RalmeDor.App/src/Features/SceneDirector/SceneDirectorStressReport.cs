/*
 * Holds the counts from a scene director stress run and derives two flags from them, where only
 * nonzero counts matter.
 */
using RalmeDor.Core;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Counts gathered by a scene director stress run, with derived
/// hard-error and warning flags.
/// </summary>
public sealed record SceneDirectorStressReport(
    int TimelineEventCount,
    int RenderEventCount,
    int DuplicateTimelineEvents,
    int DuplicateRenderEvents,
    int MicroTimelineEvents,
    int MicroRenderEvents,
    int OutOfRangeTimelineEvents,
    int OutOfRangeRenderEvents,
    int OverlappingTargetEvents,
    int OrphanTargetCount,
    int DisabledRenderEvents,
    int SourceMixedSegments,
    int OwnerMixedSegments)
{
    /// <summary>
    /// True when a render event is duplicated or out of range; the same problems in timeline events
    /// never raise this flag.
    /// </summary>
    public bool HasHardErrors =>
        this.DuplicateRenderEvents > 0 ||
        this.OutOfRangeRenderEvents > 0;

    /// <summary>
    /// Computed separately from HasHardErrors, so both flags can be true at once; for example, one
    /// orphan target alone makes this true.
    /// </summary>
    public bool HasWarnings =>
        this.DuplicateTimelineEvents > 0 ||
        this.MicroRenderEvents > 0 ||
        this.OverlappingTargetEvents > 0 ||
        this.OrphanTargetCount > 0 ||
        this.DisabledRenderEvents > 0 ||
        this.SourceMixedSegments > 0 ||
        this.OwnerMixedSegments > 0;
}

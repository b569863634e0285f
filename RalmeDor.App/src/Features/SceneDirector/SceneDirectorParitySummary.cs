namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// How far the live timeline, the projected plan and the committed projection agree. Missing
/// counts ids absent from the projection; extra counts projected ids nothing else holds.
/// </summary>
public sealed record SceneDirectorParitySummary(
    bool IsAligned,
    int ProjectedItemCount,
    int MissingInProjection,
    int ExtraInProjection,
    bool OverrideActive,
    string ActiveVisualOwnershipSummary,
    string Summary,
    int DuplicateProjectionCount,
    int InvalidTimingCount,
    int OwnerDriftCount);

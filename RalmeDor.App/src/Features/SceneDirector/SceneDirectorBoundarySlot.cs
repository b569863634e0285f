/*
 * Holds one boundary as an immutable value: its token span, start, end and boundary times in
 * seconds, and whether it was snapped.
 */
namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Being a readonly record struct, two slots with equal fields compare equal.
/// </summary>
public readonly record struct SceneDirectorBoundarySlot(
    string? StartToken,
    string? EndToken,
    double StartSeconds,
    double EndSeconds,
    double BoundaryTimeSeconds,
    double DistanceSeconds,
    bool WasSnapped,
    string? SnapReason,
    string? Source);

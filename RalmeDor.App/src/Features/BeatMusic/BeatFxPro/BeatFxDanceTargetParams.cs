/*
 * Immutable record holding a target's center, radius, size and region, plus optional metadata on
 * how that target was chosen.
 */
namespace RalmeDor.App.Features.BeatMusic.BeatFxPro;

internal sealed record BeatFxDanceTargetParams(
    double CenterX,
    double CenterY,
    double Radius,
    double TargetWidth,
    double TargetHeight,
    string Region,
    bool Localized,
    double Confidence = 0,
    string Source = "",
    string Reason = "",
    bool UsedFallback = false,
    bool BadLightGuardApplied = false,
    bool Stabilized = false)
{
    /// <summary>
    /// Shared default with Localized false; the metadata keeps zero confidence, empty strings and
    /// false flags.
    /// </summary>
    public static BeatFxDanceTargetParams FullFrame { get; } = new(0.5, 0.5, 1.0, 1.0, 1.0, "FullFrame", false);
}

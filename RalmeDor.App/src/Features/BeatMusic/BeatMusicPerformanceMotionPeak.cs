/*
 * Immutable data holding a time in seconds, a strength value and a text reason.
 */
namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// As a positional record, two instances are equal when all three values match.
/// </summary>
internal sealed record BeatMusicPerformanceMotionPeak(
    double TimeSeconds,
    double Strength,
    string Reason);

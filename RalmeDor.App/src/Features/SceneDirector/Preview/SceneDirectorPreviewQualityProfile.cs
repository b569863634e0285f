/*
 * Defines the two preview render settings, Fast and Quality, and maps a kind or quality hint to
 * one of two shared instances. Each profile derives its cache token, user label and hint from
 * Kind, and clamps requested clip durations to its own limits.
 */
using System;

namespace RalmeDor.App.Features.SceneDirector.Preview;

/// <summary>
/// Explicit render-quality profile that keeps Fast Preview as the default path
/// while allowing a stronger on-demand render mode.
/// </summary>
public sealed class SceneDirectorPreviewQualityProfile
{
    public SceneDirectorPreviewQualityProfileKind Kind { get; init; }

    /// <summary>
    /// Any kind other than Quality reads as fast here, as in Resolve.
    /// </summary>
    public string CacheToken => Kind == SceneDirectorPreviewQualityProfileKind.Quality
        ? "q:quality-v2"
        : "q:fast-v2";

    public string UserLabel => Kind == SceneDirectorPreviewQualityProfileKind.Quality
        ? "Quality Preview"
        : "Fast Preview";

    public RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorPreviewQualityHint QualityHint
        => Kind == SceneDirectorPreviewQualityProfileKind.Quality
            ? RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorPreviewQualityHint.Quality
            : RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorPreviewQualityHint.Fast;

    public int Width { get; init; } = 360;

    public int Height { get; init; } = 640;

    public double FrameRate { get; init; } = 12.0d;

    public double MinDurationSeconds { get; init; } = 0.25;

    public double MaxDurationSeconds { get; init; } = 1.6;

    public double MaxAtmosphereDurationSeconds { get; init; } = 6.0;

    /// <summary>
    /// Fast takes every property default: 360x640 at 12 fps, clips of 0.25 to 1.6 s, and up to 6 s
    /// for atmosphere clips.
    /// </summary>
    public static SceneDirectorPreviewQualityProfile Fast { get; } = new();

    public static SceneDirectorPreviewQualityProfile Quality { get; } = new()
    {
        Kind = SceneDirectorPreviewQualityProfileKind.Quality,
        Width = 720,
        Height = 1280,
        FrameRate = 24.0d,
        MinDurationSeconds = 0.35,
        MaxDurationSeconds = 2.4,
        MaxAtmosphereDurationSeconds = 8.0
    };

    public static SceneDirectorPreviewQualityProfile Resolve(SceneDirectorPreviewQualityProfileKind kind)
        => kind == SceneDirectorPreviewQualityProfileKind.Quality ? Quality : Fast;

    public static SceneDirectorPreviewQualityProfile Resolve(
        RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorPreviewQualityHint hint)
        => hint switch
        {
            >= RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorPreviewQualityHint.Quality => Quality,
            _ => Fast
        };

    public double ClampDuration(double durationSeconds)
    {
        return ClampDuration(durationSeconds, allowAtmosphereLength: false);
    }

    public double ClampDuration(double durationSeconds, bool allowAtmosphereLength)
    {
        // Non-finite or near-zero requests (0.01 s or less) are replaced by 3.2 s for atmosphere
        // clips or 1.1 s otherwise, then clamped like any other value.
        if (!double.IsFinite(durationSeconds) || durationSeconds <= 0.01d)
        {
            durationSeconds = allowAtmosphereLength ? 3.2d : 1.1d;
        }

        // Math.Max keeps the atmosphere cap at least as long as the normal cap. With Fast, 5.0 s
        // gives 1.6 s normally and 5.0 s with atmosphere, and 0.1 s gives 0.25 s. Math.Clamp
        // throws if MinDurationSeconds exceeds the chosen maximum.
        var maxDuration = allowAtmosphereLength
            ? Math.Max(MaxDurationSeconds, MaxAtmosphereDurationSeconds)
            : MaxDurationSeconds;
        return Math.Clamp(durationSeconds, MinDurationSeconds, maxDuration);
    }
}

namespace RalmeDor.App.Features.SceneDirector.Preview;

/// <summary>
/// The media a local effect preview plays under the effect: a video read from StartOffsetSeconds,
/// or a still image.
/// </summary>
public sealed record SceneDirectorLocalEffectPreviewSource(
    string SourceToken,
    string PhysicalPath,
    string DisplayName,
    bool IsVideo,
    double StartOffsetSeconds,
    double DurationHintSeconds,
    string? StillImagePath,
    string SourceKind);

/// <summary>
/// One side of a transition: the media of the node before or after the boundary.
/// </summary>
public sealed record SceneDirectorTransitionPreviewSource(
    string SourceToken,
    string PhysicalPath,
    string DisplayName,
    bool IsVideo,
    int Index,
    double StartSeconds,
    double EndSeconds,
    string SourceKind);

public sealed record SceneDirectorTransitionPreviewSourcePair(
    SceneDirectorTransitionPreviewSource Start,
    SceneDirectorTransitionPreviewSource End,
    string SourceKind)
{
    /// <summary>
    /// Where the pair was found: the base preview timing map or the story's media units.
    /// </summary>
    public string ResolutionSource => SourceKind;

    public bool HasVideoSource => Start?.IsVideo == true || End?.IsVideo == true;

    /// <summary>
    /// For example "BasePreviewTimingMap · image → video".
    /// </summary>
    public string StatusText => $"{SourceKind} · {(Start?.IsVideo == true ? "video" : "image")} → {(End?.IsVideo == true ? "video" : "image")}";

    /// <summary>
    /// Changes when either side's media or node range changes, so a cached transition render is
    /// not reused for other media.
    /// </summary>
    public string CacheFingerprint => string.Join(
        "|",
        SourceKind,
        Start?.SourceToken,
        Start?.PhysicalPath,
        Start?.StartSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
        End?.SourceToken,
        End?.PhysicalPath,
        End?.StartSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
}

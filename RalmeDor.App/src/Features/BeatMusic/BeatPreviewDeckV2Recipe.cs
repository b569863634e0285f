/*
 * Holds one preview variant's source window, frame rate and size, and derives from them the
 * window's end time and a summary line.
 */
namespace RalmeDor.App.Features.BeatMusic;

internal sealed record BeatPreviewDeckV2Recipe(
    string VariantName,
    string CreatorLabel,
    string Recipe,
    string Intent,
    double SourceWindowStartSeconds,
    double PreviewDurationSeconds,
    int PreviewFrameRate,
    int Width,
    int Height)
{
    public double SourceWindowEndSeconds => SourceWindowStartSeconds + PreviewDurationSeconds;

    /// <summary>
    /// Starts up to 0.001s count as zero, so a start of 0.0005 with a 12-second duration reads
    /// "label; 12.0s full-flow look".
    /// </summary>
    public string Summary => SourceWindowStartSeconds <= 0.001
        ? $"{CreatorLabel}; {PreviewDurationSeconds:0.0}s full-flow look"
        : $"{CreatorLabel}; {PreviewDurationSeconds:0.0}s highlight window @ {SourceWindowStartSeconds:0.0}s";
}

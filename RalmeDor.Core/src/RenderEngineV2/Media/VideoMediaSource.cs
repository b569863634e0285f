/*
 * Describes a video file as an IMediaSource with optional playback hints: a start offset into the
 * file, a duration hint and a representative frame path. The constructor normalizes these hints so
 * that later code sees no negative offset and no non-positive duration.
 */
namespace RalmeDor.Core.RenderEngineV2.Media;

public class VideoMediaSource : IMediaSource
{
    public string Id { get; }
    public MediaType MediaType => MediaType.Video;
    public string PhysicalPath { get; }
    public string VideoPath => PhysicalPath;
    public double StartOffsetSeconds { get; }
    public double? DurationHintSeconds { get; }
    public string? RepresentativeFramePath { get; }

    public VideoMediaSource(
        string id,
        string physicalPath,
        double startOffsetSeconds = 0.0,
        double? durationHintSeconds = null,
        string? representativeFramePath = null)
    {
        Id = id;
        PhysicalPath = physicalPath;
        // Zero, negative and NaN offsets are stored as 0.0; for example -2.5 becomes 0.0.
        StartOffsetSeconds = startOffsetSeconds > 0.0 ? startOffsetSeconds : 0.0;
        // A hint of 0, a negative value or NaN is stored as null.
        DurationHintSeconds = durationHintSeconds is > 0.0 ? durationHintSeconds : null;
        RepresentativeFramePath = representativeFramePath;
    }
}

using RalmeDor.Core.RenderEngineV2.Media;

namespace RalmeDor.Core.Media.Sources;

/// <summary>
/// A local file of any media type, for probing and rendering through the media loader.
/// </summary>
public sealed class FileMediaSource : IMediaSource
{
    public string Id { get; }
    public MediaType MediaType { get; }
    public string PhysicalPath { get; }

    public FileMediaSource(string id, MediaType mediaType, string physicalPath)
    {
        Id = id;
        MediaType = mediaType;
        PhysicalPath = physicalPath;
    }
}

/*
 * Wraps an audio file's identifier and path as an IMediaSource whose media type is fixed to Audio.
 */
namespace RalmeDor.Core.RenderEngineV2.Media;

public class AudioMediaSource : IMediaSource
{
    public string Id { get; }
    public MediaType MediaType => MediaType.Audio;
    public string PhysicalPath { get; }

    public AudioMediaSource(string id, string physicalPath)
    {
        Id = id;
        PhysicalPath = physicalPath;
    }
}

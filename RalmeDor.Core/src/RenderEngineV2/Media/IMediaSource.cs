/*
 * A media source with id, type and file path; an unset MediaType reads as Image (0).
 */
namespace RalmeDor.Core.RenderEngineV2.Media;

public enum MediaType
{
    Image,
    Video,
    Audio
}

public interface IMediaSource
{
    string Id { get; }
    MediaType MediaType { get; }
    string PhysicalPath { get; }
}

/*
 * Wraps an image file's identifier and path as an IMediaSource whose media type is fixed to Image.
 */
namespace RalmeDor.Core.RenderEngineV2.Media;

public class ImageMediaSource : IMediaSource
{
    public string Id { get; }
    public MediaType MediaType => MediaType.Image;
    public string PhysicalPath { get; }

    public ImageMediaSource(string id, string physicalPath)
    {
        Id = id;
        PhysicalPath = physicalPath;
    }
}

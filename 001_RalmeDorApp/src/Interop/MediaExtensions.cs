using System.IO;

namespace RalmeDor.App.Interop;

/// <summary>
/// Tells media files apart by their extension, case-insensitively.
/// </summary>
public static class MediaExtensions
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp", ".tif", ".tiff"
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".m4v", ".avi", ".wmv", ".mkv", ".webm"
    };

    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".m4a", ".aac", ".ogg", ".flac", ".opus", ".wma"
    };

    public static bool IsImage(string? path) => HasExtension(path, ImageExtensions);

    public static bool IsVideo(string? path) => HasExtension(path, VideoExtensions);

    public static bool IsAudio(string? path) => HasExtension(path, AudioExtensions);

    private static bool HasExtension(string? path, HashSet<string> extensions)
        => !string.IsNullOrWhiteSpace(path) && extensions.Contains(Path.GetExtension(path));
}

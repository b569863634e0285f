using System;
using System.Collections.Generic;
using System.IO;

namespace RalmeDor.App.Interop;

/// <summary>
/// Media kind by file extension alone, matched case-insensitively; the file itself is not read.
/// </summary>
public static class MediaExtensions
{
    private static readonly HashSet<string> Images = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".bmp", ".webp", ".gif" };

    private static readonly HashSet<string> Videos = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".mov", ".m4v", ".avi", ".wmv", ".mkv", ".webm" };

    private static readonly HashSet<string> Audios = new(StringComparer.OrdinalIgnoreCase)
        { ".mp3", ".wav", ".m4a", ".aac", ".flac", ".ogg", ".opus", ".wma" };

    public static bool IsImage(string? path) => Has(Images, path);

    public static bool IsVideo(string? path) => Has(Videos, path);

    public static bool IsAudio(string? path) => Has(Audios, path);

    private static bool Has(HashSet<string> set, string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        return set.Contains(Path.GetExtension(path.Trim()));
    }
}

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace RalmeDor.Core.Media.Sources;

/// <summary>
/// Where a media source comes from: a local file or a URL. StableId is derived from the kind and
/// the normalised value, so the same file or URL always gets the same id.
/// </summary>
public sealed class SourceRef
{
    public static readonly SourceRef Empty = new(SourceRefKind.LocalFile, string.Empty);

    public SourceRefKind Kind { get; }
    public string Value { get; }
    public string StableId { get; }

    [JsonConstructor]
    public SourceRef(SourceRefKind kind, string value)
    {
        Kind = kind;
        Value = value?.Trim() ?? string.Empty;
        StableId = Value.Length == 0 ? string.Empty : BuildStableId(kind, Value);
    }

    public static SourceRef FromLocalFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return Empty;
        var trimmed = path.Trim();
        try { trimmed = Path.GetFullPath(trimmed); } catch { }
        return new SourceRef(SourceRefKind.LocalFile, trimmed);
    }

    public static SourceRef FromUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return Empty;
        return new SourceRef(SourceRefKind.Url, url.Trim());
    }

    private static string BuildStableId(SourceRefKind kind, string value)
    {
        // File paths compare case-insensitively (Windows), URLs exactly.
        var key = kind == SourceRefKind.LocalFile ? "file:" + value.ToLowerInvariant() : "url:" + value;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return (kind == SourceRefKind.LocalFile ? "file_" : "url_") + Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }

    public override string ToString() => $"{Kind}:{Value}";
}

/// <summary>
/// What probing a local media file found; zero values mean unknown.
/// </summary>
public sealed class SourceMediaInfo
{
    public double DurationSeconds { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public double FrameRate { get; init; }
    public bool HasVideo { get; init; }
    public bool HasAudio { get; init; }
}

/// <summary>
/// A source made available as a local file, with what probing it found (null when it could not be
/// probed).
/// </summary>
public sealed class ResolvedSource
{
    public SourceRef Source { get; init; } = SourceRef.Empty;
    public string StableId => Source?.StableId ?? string.Empty;
    public string LocalPath { get; init; } = string.Empty;
    public SourceMediaInfo? MediaInfo { get; init; }
}

public sealed class SourceErrorException : Exception
{
    public SourceErrorCode Code { get; }
    public string? StableId { get; }

    public SourceErrorException(SourceErrorCode code, string message, string? sourceId = null, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
        StableId = sourceId;
    }
}

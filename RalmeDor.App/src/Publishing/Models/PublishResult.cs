using System.Collections.Generic;

namespace RalmeDor.App.Publishing.Models;

/// <summary>
/// The outcome of one platform upload, as the review window summarizes it.
/// </summary>
public sealed class PublishResult
{
    public PublishPlatform Platform { get; set; }
    public string VideoId { get; set; } = string.Empty;
    public string? FinalUrl { get; set; }
    public string FinalVisibility { get; set; } = string.Empty;
    public bool ThumbnailUploaded { get; set; }
    public bool CaptionsUploaded { get; set; }
    public bool PlaylistAdded { get; set; }
    public string? PlaylistTitle { get; set; }
    public string? StudioTask { get; set; }
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// One progress report during an upload: a stage name and the share done, 0 to 1.
/// </summary>
public sealed class PublishProgressInfo
{
    public double Progress01 { get; set; }
    public string Stage { get; set; } = string.Empty;
}

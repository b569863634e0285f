using System.Collections.Generic;

namespace RalmeDor.App.Publishing.Models;

/// <summary>
/// The choices the review window offers for a connected channel.
/// </summary>
public sealed class YouTubePublishOptions
{
    /// <summary>
    /// Every list defaults to empty and never null, so the window can fill its combos from any of
    /// them without a check.
    /// </summary>
    public IReadOnlyList<YouTubeCategoryOption> Categories { get; set; } = new List<YouTubeCategoryOption>();
    public IReadOnlyList<YouTubePlaylistOption> Playlists { get; set; } = new List<YouTubePlaylistOption>();
    public IReadOnlyList<YouTubeVideoOption> RelatedVideoCandidates { get; set; } = new List<YouTubeVideoOption>();
    public string StatusMessage { get; set; } = string.Empty;
}

/// <summary>
/// Id and Title start as empty strings, here and in the two option types below.
/// </summary>
public sealed class YouTubeCategoryOption
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}

public sealed class YouTubePlaylistOption
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}

public sealed class YouTubeVideoOption
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}

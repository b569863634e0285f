using System;
using System.Collections.Generic;

namespace RalmeDor.App.Publishing.Models;

/// <summary>
/// The files of one exported Post Kit, as returned to the caller of the export.
/// </summary>
public sealed class PublishPack
{
    public string RootPath { get; set; } = string.Empty;
    public string VideoPath { get; set; } = string.Empty;
    public string BackupVideoPath { get; set; } = string.Empty;
    /// <summary>
    /// Caption and recommended-thumbnail paths are nullable. The other paths default to empty
    /// strings, so they are tested for emptiness, not null.
    /// </summary>
    public string? SrtPath { get; set; }
    public string? VttPath { get; set; }
    public string MetadataJsonPath { get; set; } = string.Empty;
    public string ManifestJsonPath { get; set; } = string.Empty;
    public string TitleSuggestionsPath { get; set; } = string.Empty;
    public string DescriptionPath { get; set; } = string.Empty;
    public string TagsPath { get; set; } = string.Empty;
    public string HashtagsPath { get; set; } = string.Empty;
    public string YouTubeFieldsPath { get; set; } = string.Empty;
    public string DiscordPromoPath { get; set; } = string.Empty;
    public string PlatformCheckPath { get; set; } = string.Empty;
    public string RenderReportPath { get; set; } = string.Empty;
    public string RecipeSummaryPath { get; set; } = string.Empty;
    public string UploadNotesPath { get; set; } = string.Empty;
    public string SourceManifestPath { get; set; } = string.Empty;
    public string DiagnosticsLightPath { get; set; } = string.Empty;
    public string ThumbnailFolderPath { get; set; } = string.Empty;
    public string? RecommendedThumbnailPath { get; set; }
    /// <summary>
    /// Each instance gets its own list.
    /// </summary>
    public List<string> ThumbnailCandidatePaths { get; set; } = new();
    /// <summary>
    /// Stays DateTime.MinValue until set.
    /// </summary>
    public DateTime ExportedAtUtc { get; set; }
}

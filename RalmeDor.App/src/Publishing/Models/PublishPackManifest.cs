using System;
using System.Collections.Generic;

namespace RalmeDor.App.Publishing.Models;

/// <summary>
/// The manifest written into a Post Kit as upload_pack_manifest.json: where each file of the kit
/// lies and what it was made from.
/// </summary>
public sealed class PublishPackManifest
{
    /// <summary>
    /// Each new manifest gets a fresh id of 32 hex digits without hyphens ("N" format).
    /// </summary>
    public string PackId { get; set; } = Guid.NewGuid().ToString("N");
    public Guid DraftId { get; set; }
    public Guid CardId { get; set; }
    /// <summary>
    /// Stays DateTime.MinValue until set.
    /// </summary>
    public DateTime CreatedUtc { get; set; }
    public string RootPath { get; set; } = string.Empty;
    public string TemplateKey { get; set; } = string.Empty;
    public string TemplateDisplayName { get; set; } = string.Empty;
    public string OutputVideoPath { get; set; } = string.Empty;
    public string PackedVideoPath { get; set; } = string.Empty;
    public string BackupVideoPath { get; set; } = string.Empty;
    /// <summary>
    /// Caption and recommended-thumbnail paths are nullable; every other path defaults to an empty
    /// string.
    /// </summary>
    public string? CaptionsSrtPath { get; set; }
    public string? CaptionsVttPath { get; set; }
    public string? RecommendedThumbnailPath { get; set; }
    /// <summary>
    /// Each instance gets its own list.
    /// </summary>
    public List<string> ThumbnailCandidatePaths { get; set; } = new();
    /// <summary>
    /// This field is named TitleOptionsPath here, while PublishPack uses TitleSuggestionsPath, so
    /// copying between the two models cannot rely on matching names.
    /// </summary>
    public string TitleOptionsPath { get; set; } = string.Empty;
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
}

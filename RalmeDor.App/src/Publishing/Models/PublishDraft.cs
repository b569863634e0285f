using System;
using System.Collections.Generic;

namespace RalmeDor.App.Publishing.Models;

/// <summary>
/// Everything the review window edits for one finished video: the post text, the YouTube and
/// TikTok options, the schedule and the state of the last Post Kit and upload.
/// </summary>
public sealed class PublishDraft
{
    /// <summary>
    /// Guid.Empty until a draft is created for a render; an empty id counts as no draft.
    /// </summary>
    public Guid DraftId { get; set; }
    public Guid CardId { get; set; }

    public string OutputVideoPath { get; set; } = string.Empty;
    public string? CaptionsPath { get; set; }
    public string? VttCaptionsPath { get; set; }
    public string? ThumbnailPath { get; set; }
    public string? ThumbnailSourceLabel { get; set; }

    public string TemplateKey { get; set; } = "story";
    public string TemplateDisplayName { get; set; } = "Story Short";

    public string SelectedTitle { get; set; } = string.Empty;
    public string SelectedDescription { get; set; } = string.Empty;
    public List<string> SuggestedTitles { get; set; } = new();
    public List<string> SuggestedTags { get; set; } = new();
    public List<string> Warnings { get; set; } = new();

    public string? SelectedLanguage { get; set; } = "en";
    public string? SelectedAudioLanguage { get; set; } = "en";
    public string SelectedVisibility { get; set; } = "private";
    public string SelectedCategoryId { get; set; } = "24";
    public string SelectedCategoryLabel { get; set; } = "Entertainment";
    public string SelectedPlaylistId { get; set; } = string.Empty;
    public string SelectedPlaylistTitle { get; set; } = string.Empty;
    public string SelectedRelatedVideoId { get; set; } = string.Empty;
    public string SelectedRelatedVideoTitle { get; set; } = string.Empty;
    public bool SelectedAudienceIsMadeForKids { get; set; }
    public bool UploadCaptions { get; set; } = true;
    public bool ContainsSyntheticMedia { get; set; }
    public bool HasPaidProductPlacement { get; set; }
    public bool AllowEmbedding { get; set; } = true;
    public bool PublicStatsViewable { get; set; } = true;

    public bool UploadToYouTube { get; set; } = true;
    public bool UploadToTikTok { get; set; }
    public TikTokPostOptions TikTok { get; set; } = new();

    /// <summary>
    /// Set only when the user schedules; null means publish on upload.
    /// </summary>
    public DateTime? ScheduledPublishAtUtc { get; set; }
    public DateTime? SuggestedPublishAtUtc { get; set; }

    public DateTime LastReviewUtc { get; set; } = DateTime.MinValue;
    public string? LastPublishPackRoot { get; set; }
    public string? LastPublishPackManifestPath { get; set; }
    public DateTime? LastPublishPackCreatedUtc { get; set; }
    public DateTime? LastSuccessfulUploadUtc { get; set; }
    public string? LastUploadSummary { get; set; }
    public string? LastUploadError { get; set; }
}

/// <summary>
/// TikTok post settings; the Disable* flags follow the TikTok API, so the UI shows their negation.
/// </summary>
public sealed class TikTokPostOptions
{
    public string Caption { get; set; } = string.Empty;
    public string? PrivacyLevel { get; set; } = "SELF_ONLY";
    public bool DisableComment { get; set; }
    public bool DisableDuet { get; set; }
    public bool DisableStitch { get; set; }
    public bool IsAiGenerated { get; set; }
}

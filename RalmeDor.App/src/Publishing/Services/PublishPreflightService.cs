/*
 * Runs pre-upload checks on a publish draft and gathers every finding as an issue in a single
 * result. Validate runs the checks in a fixed order: video, metadata, cover, targets, YouTube
 * details, captions. The issue list therefore reads as a checklist in that order, and the first
 * reported blocker comes from the earliest failing check. Only blocking issues stop an upload
 * through CanUpload and carry a Fix hint; the other entries are ✅ confirmations or ⓘ notes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.App.Publishing.Models;

namespace RalmeDor.App.Publishing.Services;

/// <summary>
/// Flags describing the chosen targets and their connection state, supplied by the caller rather
/// than read from the draft.
/// </summary>
public sealed class PublishPreflightOptions
{
    public bool WantsYouTube { get; set; }
    public bool WantsTikTok { get; set; }
    public bool HasConnectedYouTubeChannel { get; set; }
    public bool HasConnectedTikTokAccount { get; set; }
    public bool ScheduleMode { get; set; }
}

public sealed class PublishPreflightIssue
{
    public bool IsBlocking { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Fix { get; set; } = string.Empty;

    /// <summary>
    /// Blocking issues always get a "⚠ " prefix. Non-blocking messages that already start with ✅ or
    /// ⓘ are returned as they are, and any other message gets "ⓘ " in front, so "Note" becomes "ⓘ
    /// Note".
    /// </summary>
    public string ToChecklistLine()
    {
        var icon = IsBlocking ? "⚠" : Message.StartsWith("✅", StringComparison.Ordinal) || Message.StartsWith("ⓘ", StringComparison.Ordinal) ? "" : "ⓘ";
        return IsBlocking ? $"⚠ {Message}" : (string.IsNullOrWhiteSpace(icon) ? Message : $"{icon} {Message}");
    }
}

public sealed class PublishPreflightResult
{
    /// <summary>
    /// True whenever no issue is blocking, including when the list is empty.
    /// </summary>
    public bool CanUpload => !Issues.Any(x => x.IsBlocking);

    /// <summary>
    /// A new list is built on every access, in the same order as Issues.
    /// </summary>
    public IReadOnlyList<PublishPreflightIssue> BlockingIssues
        => Issues.Where(x => x.IsBlocking).ToList();

    public string FirstBlockingMessage
        => BlockingIssues.FirstOrDefault()?.Message ?? string.Empty;

    public string FirstFix
        => BlockingIssues.FirstOrDefault()?.Fix ?? string.Empty;

    public List<PublishPreflightIssue> Issues { get; } = new();
}

public static class PublishPreflightService
{
    /// <summary>
    /// 2 × 1024 × 1024 = 2,097,152 bytes.
    /// </summary>
    public const long MaxYouTubeThumbnailBytes = 2L * 1024L * 1024L;

    // Obvovo's social-upload path should be forgiving for creator quality covers.
    // The YouTube uploader will create a YouTube-safe compressed JPG when a selected
    // cover is larger than this practical transport target.
    public const long SafeYouTubeThumbnailBytes = 1800L * 1024L;

    /// <summary>
    /// A null draft returns a single blocker at once. Otherwise every check runs, so one result can
    /// hold several blockers.
    /// </summary>
    public static PublishPreflightResult Validate(PublishDraft? draft, PublishPreflightOptions options)
    {
        var result = new PublishPreflightResult();

        if (draft is null)
        {
            AddBlocker(result, "Post details are missing.",
                "Close this window and reopen Publish from the finished Short.");
            return result;
        }

        ValidateVideo(result, draft);
        ValidateMetadata(result, draft);
        ValidateThumbnail(result, draft);
        ValidateTargets(result, options);
        ValidateYouTubeSpecifics(result, draft, options);
        ValidateCaptions(result, draft);

        return result;
    }

    /// <summary>
    /// Stops at the first failure, so this check adds at most one issue.
    /// </summary>
    private static void ValidateVideo(PublishPreflightResult result, PublishDraft draft)
    {
        if (string.IsNullOrWhiteSpace(draft.OutputVideoPath))
        {
            AddBlocker(result, "Final MP4 path is empty.",
                "Render the card again, then reopen Publish Review.");
            return;
        }

        if (!File.Exists(draft.OutputVideoPath))
        {
            AddBlocker(result, "Final MP4 file is missing.",
                "Render the card again or choose the correct output file before upload.");
            return;
        }

        // The extension is lowercased before the comparison, so .MP4 passes.
        var ext = Path.GetExtension(draft.OutputVideoPath).ToLowerInvariant();
        if (ext != ".mp4")
        {
            AddBlocker(result, "Final video is not an MP4 file.",
                "Render/export the final YouTube-safe MP4 before upload.");
            return;
        }

        result.Issues.Add(new PublishPreflightIssue { Message = "✅ Final video found" });
    }

    private static void ValidateMetadata(PublishPreflightResult result, PublishDraft draft)
    {
        // Trimming comes before the length checks, so surrounding spaces don't count toward 100
        // and an all-space title counts as missing.
        var title = draft.SelectedTitle?.Trim() ?? string.Empty;
        var description = draft.SelectedDescription?.Trim() ?? string.Empty;

        if (title.Length == 0)
        {
            AddBlocker(result, "Title is missing.",
                "Enter a clear title before upload.");
        }
        else if (title.Length > 100)
        {
            // A 101-character title blocks while exactly 100 passes; the length counts UTF-16
            // characters.
            AddBlocker(result, "Title is longer than 100 characters.",
                "Shorten the title to 100 characters or less.");
        }
        else
        {
            result.Issues.Add(new PublishPreflightIssue { Message = $"✅ Title ready ({title.Length}/100)" });
        }

        // There is no upper length check on the description here.
        if (description.Length == 0)
        {
            AddBlocker(result, "Description is missing.",
                "Add at least one useful sentence for the viewer and YouTube Studio.");
        }
        else
        {
            result.Issues.Add(new PublishPreflightIssue { Message = $"✅ Description ready ({description.Length} chars)" });
        }

        // Tags never block; only their count is reported.
        if (draft.SuggestedTags is null || draft.SuggestedTags.Count == 0)
        {
            result.Issues.Add(new PublishPreflightIssue
            {
                Message = "ⓘ No tags set. Upload can continue, but add a few relevant tags if useful."
            });
        }
        else
        {
            result.Issues.Add(new PublishPreflightIssue { Message = $"✅ Tags ready ({draft.SuggestedTags.Count})" });
        }
    }

    /// <summary>
    /// Never adds a blocker: every cover problem is an ⓘ note. The checks stop at the first one
    /// that applies, in the order missing path, missing file, unsupported extension, oversize.
    /// </summary>
    private static void ValidateThumbnail(PublishPreflightResult result, PublishDraft draft)
    {
        if (string.IsNullOrWhiteSpace(draft.ThumbnailPath))
        {
            // A cover is strongly recommended for Shorts, especially YouTube, but it should
            // not hard-block the whole upload because the user may want to post first and
            // pick a cover afterwards.
            result.Issues.Add(new PublishPreflightIssue
            {
                Message = "ⓘ Cover missing. You can still post, but picking one is strongly recommended."
            });
            return;
        }

        if (!File.Exists(draft.ThumbnailPath))
        {
            result.Issues.Add(new PublishPreflightIssue
            {
                Message = "ⓘ Cover file not found. You can still post without it."
            });
            return;
        }

        var ext = Path.GetExtension(draft.ThumbnailPath).ToLowerInvariant();
        // .webp and every other extension fall into the unsupported note below.
        var supported = ext is ".jpg" or ".jpeg" or ".png";
        var size = new FileInfo(draft.ThumbnailPath).Length;

        if (!supported)
        {
            result.Issues.Add(new PublishPreflightIssue
            {
                Message = "ⓘ Cover is not JPG/PNG. YouTube cover upload may fail."
            });
            return;
        }

        // Do not block on the hard 2 MB API limit. A compressed/resized upload copy is
        // prepared automatically, which is better UX for normal creator PNG covers that
        // are only a few MB too large.
        if (size > SafeYouTubeThumbnailBytes)
        {
            // Compared against SafeYouTubeThumbnailBytes (1,843,200 bytes), not the 2 MiB maximum.
            // For example, a 2,621,440-byte PNG reports "2.50 MB" in this note.
            result.Issues.Add(new PublishPreflightIssue
            {
                Message = $"ⓘ Cover is larger than Obvovo's safe upload target ({FormatBytes(size)}). It will be prepared as a YouTube-safe JPG before upload."
            });
            return;
        }

        result.Issues.Add(new PublishPreflightIssue { Message = $"✅ Cover ready ({FormatBytes(size)})" });
    }

    /// <summary>
    /// Having no target gives a single blocker. Otherwise each selected service that isn't
    /// connected adds its own blocker, and TikTok in schedule mode adds another even when TikTok is
    /// connected.
    /// </summary>
    private static void ValidateTargets(PublishPreflightResult result, PublishPreflightOptions options)
    {
        if (!options.WantsYouTube && !options.WantsTikTok)
        {
            AddBlocker(result, "No upload target selected.", "Select YouTube, TikTok, or both.");
            return;
        }

        if (options.WantsYouTube && !options.HasConnectedYouTubeChannel)
        {
            AddBlocker(result, "YouTube is selected but not connected.",
                "Direct upload needs approved access first. Obvovo can still prepare a Post Kit for manual posting: video, cover, captions and copy-ready text.");
        }
        else if (options.WantsYouTube)
        {
            result.Issues.Add(new PublishPreflightIssue { Message = "✅ YouTube channel connected" });
        }

        if (options.WantsTikTok && !options.HasConnectedTikTokAccount)
        {
            AddBlocker(result, "TikTok is selected but not connected.",
                "Connect TikTok or disable TikTok for this upload.");
        }
        else if (options.WantsTikTok)
        {
            result.Issues.Add(new PublishPreflightIssue { Message = "✅ TikTok account connected" });
        }

        if (options.ScheduleMode && options.WantsTikTok)
        {
            AddBlocker(result, "TikTok scheduling is not available in this flow.",
                "Disable TikTok or use Upload Now.");
        }
    }

    private static void ValidateYouTubeSpecifics(PublishPreflightResult result, PublishDraft draft, PublishPreflightOptions options)
    {
        if (!options.WantsYouTube)
            return;

        // The label is displayed when present, but only the id decides the blocker, so a label
        // without an id still blocks.
        var category = string.IsNullOrWhiteSpace(draft.SelectedCategoryLabel)
            ? draft.SelectedCategoryId
            : draft.SelectedCategoryLabel;

        if (string.IsNullOrWhiteSpace(draft.SelectedCategoryId))
        {
            AddBlocker(result, "YouTube category is missing.", "Choose Entertainment or another category.");
        }
        else
        {
            result.Issues.Add(new PublishPreflightIssue { Message = $"✅ Category: {category}" });
        }

        // The video language defaults to "en", and the audio language falls back to the resolved
        // video language, so both show "en" when neither is set.
        var videoLanguage = string.IsNullOrWhiteSpace(draft.SelectedLanguage) ? "en" : draft.SelectedLanguage!;
        var audioLanguage = string.IsNullOrWhiteSpace(draft.SelectedAudioLanguage) ? videoLanguage : draft.SelectedAudioLanguage!;

        result.Issues.Add(new PublishPreflightIssue { Message = $"✅ Video language: {videoLanguage}" });
        result.Issues.Add(new PublishPreflightIssue { Message = $"✅ Audio language: {audioLanguage}" });

        result.Issues.Add(new PublishPreflightIssue
        {
            Message = draft.ContainsSyntheticMedia
                ? "✅ AI/Synthetic disclosure set"
                : "ⓘ AI/Synthetic disclosure is off"
        });

        if (!string.IsNullOrWhiteSpace(draft.SelectedPlaylistId))
        {
            result.Issues.Add(new PublishPreflightIssue { Message = $"✅ Playlist selected: {draft.SelectedPlaylistTitle}" });
        }
        else
        {
            result.Issues.Add(new PublishPreflightIssue { Message = "ⓘ Playlist is optional and not selected" });
        }

        if (!string.IsNullOrWhiteSpace(draft.SelectedRelatedVideoId))
        {
            result.Issues.Add(new PublishPreflightIssue
            {
                Message = $"ⓘ Related Video helper selected: {draft.SelectedRelatedVideoTitle}"
            });
        }
    }

    private static void ValidateCaptions(PublishPreflightResult result, PublishDraft draft)
    {
        // Either an existing SRT or an existing VTT file is enough, and a missing caption file
        // never blocks.
        var hasSrt = !string.IsNullOrWhiteSpace(draft.CaptionsPath) && File.Exists(draft.CaptionsPath);
        var hasVtt = !string.IsNullOrWhiteSpace(draft.VttCaptionsPath) && File.Exists(draft.VttCaptionsPath);

        result.Issues.Add(new PublishPreflightIssue
        {
            Message = hasSrt || hasVtt ? "✅ Captions file found" : "ⓘ Captions missing. Upload can continue, but Shorts usually perform better with captions."
        });
    }

    /// <summary>
    /// The only place where issues are marked as blocking.
    /// </summary>
    private static void AddBlocker(PublishPreflightResult result, string message, string fix)
    {
        result.Issues.Add(new PublishPreflightIssue
        {
            IsBlocking = true,
            Message = message,
            Fix = fix
        });
    }

    /// <summary>
    /// Uses 1024-based units and the current culture's number format. For example, 512 gives "512
    /// B", 1536 gives "1.5 KB" and 1,843,200 gives "1.76 MB"; values from 1024 KB upward are shown
    /// in MB.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        var kb = bytes / 1024.0;
        if (kb < 1024) return $"{kb:0.0} KB";
        var mb = kb / 1024.0;
        return $"{mb:0.00} MB";
    }
}

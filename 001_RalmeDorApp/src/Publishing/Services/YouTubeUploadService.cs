using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Upload;
using Google.Apis.YouTube.v3;
using Google.Apis.YouTube.v3.Data;
using Serilog;
using RalmeDor.App.Publishing.Models;

namespace RalmeDor.App.Publishing.Services;

/// <summary>
/// Uploads a reviewed draft to the active YouTube channel and loads the choices the review window
/// offers for it.
/// </summary>
public sealed class YouTubeUploadService
{
    /// <summary>
    /// YouTube's assignable video categories (ids as the Data API defines them).
    /// </summary>
    private static readonly (string Id, string Title)[] AssignableCategories =
    [
        ("1", "Film & Animation"),
        ("2", "Autos & Vehicles"),
        ("10", "Music"),
        ("15", "Pets & Animals"),
        ("17", "Sports"),
        ("19", "Travel & Events"),
        ("20", "Gaming"),
        ("22", "People & Blogs"),
        ("23", "Comedy"),
        ("24", "Entertainment"),
        ("25", "News & Politics"),
        ("26", "Howto & Style"),
        ("27", "Education"),
        ("28", "Science & Technology"),
        ("29", "Nonprofits & Activism")
    ];

    private readonly YouTubeConnectionService _connectionService;

    public YouTubeUploadService(YouTubeConnectionService connectionService)
    {
        _connectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
    }

    /// <summary>
    /// Categories are the fixed assignable list; playlists and related videos are not read from
    /// the channel, so both lists stay empty.
    /// </summary>
    public Task<YouTubePublishOptions> LoadPublishOptionsAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new YouTubePublishOptions
        {
            Categories = AssignableCategories.Select(x => new YouTubeCategoryOption { Id = x.Id, Title = x.Title }).ToList(),
            Playlists = new List<YouTubePlaylistOption>(),
            RelatedVideoCandidates = new List<YouTubeVideoOption>(),
            StatusMessage = string.Empty
        });
    }

    /// <summary>
    /// Uploads through the active channel's stored sign-in.
    /// </summary>
    public async Task<PublishResult> UploadDraftAsync(PublishDraft draft, Action<PublishProgressInfo>? progress, CancellationToken ct)
    {
        if (draft is null) throw new ArgumentNullException(nameof(draft));
        Report(progress, 0, "Preparing upload");
        using var service = await _connectionService.GetAuthorizedServiceAsync(ct).ConfigureAwait(false);
        return await UploadDraftAsync(service, draft, progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the final MP4 with its title, description, tags and status as one resumable upload.
    /// On success the draft records the upload; on failure it is left unchanged and the error is
    /// thrown.
    /// </summary>
    public async Task<PublishResult> UploadDraftAsync(YouTubeService service, PublishDraft draft, Action<PublishProgressInfo>? progress, CancellationToken ct)
    {
        if (service is null) throw new ArgumentNullException(nameof(service));
        if (draft is null) throw new ArgumentNullException(nameof(draft));
        if (string.IsNullOrWhiteSpace(draft.OutputVideoPath) || !File.Exists(draft.OutputVideoPath))
            throw new FileNotFoundException("Rendered video file not found.", draft.OutputVideoPath);

        var video = BuildVideo(draft);
        await using var stream = File.OpenRead(draft.OutputVideoPath);
        var totalBytes = Math.Max(1L, stream.Length);

        var request = service.Videos.Insert(video, "snippet,status", stream, "video/mp4");
        Video? uploaded = null;
        request.ResponseReceived += v => uploaded = v;
        request.ProgressChanged += p =>
        {
            // The last 5% are kept for the processing answer, so the bar never shows 100% before
            // YouTube returned the video id.
            if (p.Status == UploadStatus.Uploading || p.Status == UploadStatus.Completed)
                Report(progress, Math.Min(0.95, p.BytesSent / (double)totalBytes * 0.95), "Uploading video");
        };

        Log.Information("[PUBLISH_YT_UPLOAD_START] Video={Video} Size={Size} Visibility={Visibility} Scheduled={Scheduled}",
            draft.OutputVideoPath, totalBytes, video.Status.PrivacyStatus, video.Status.PublishAtRaw ?? string.Empty);
        Report(progress, 0, "Uploading video");
        var outcome = await request.UploadAsync(ct).ConfigureAwait(false);
        if (outcome.Status != UploadStatus.Completed)
        {
            var reason = outcome.Exception?.Message ?? "the upload did not finish";
            throw new InvalidOperationException("YouTube upload failed: " + reason, outcome.Exception);
        }
        if (uploaded is null || string.IsNullOrWhiteSpace(uploaded.Id))
            throw new InvalidOperationException("YouTube upload failed: YouTube returned no video id.");

        Report(progress, 0.97, "Processing on YouTube");
        var result = BuildResult(draft, uploaded);
        draft.LastSuccessfulUploadUtc = DateTime.UtcNow;
        draft.LastUploadError = null;
        draft.LastUploadSummary = "Uploaded to YouTube: " + result.FinalUrl;
        Report(progress, 1.0, "Upload complete");
        Log.Information("[PUBLISH_YT_UPLOAD_OK] VideoId={VideoId} Visibility={Visibility}", uploaded.Id, result.FinalVisibility);
        return result;
    }

    private static Video BuildVideo(PublishDraft draft)
    {
        var language = string.IsNullOrWhiteSpace(draft.SelectedLanguage) ? "en" : draft.SelectedLanguage!.Trim();
        var audioLanguage = string.IsNullOrWhiteSpace(draft.SelectedAudioLanguage) ? language : draft.SelectedAudioLanguage!.Trim();
        var scheduled = draft.ScheduledPublishAtUtc.HasValue;
        var status = new VideoStatus
        {
            // YouTube publishes a scheduled video only from private, so the visibility choice is
            // overridden while a schedule is set.
            PrivacyStatus = scheduled ? "private" : NormalizeVisibility(draft.SelectedVisibility),
            SelfDeclaredMadeForKids = draft.SelectedAudienceIsMadeForKids,
            ContainsSyntheticMedia = draft.ContainsSyntheticMedia,
            Embeddable = draft.AllowEmbedding,
            PublicStatsViewable = draft.PublicStatsViewable
        };
        if (scheduled)
            status.PublishAtDateTimeOffset = new DateTimeOffset(DateTime.SpecifyKind(draft.ScheduledPublishAtUtc!.Value, DateTimeKind.Utc));

        return new Video
        {
            Snippet = new VideoSnippet
            {
                Title = draft.SelectedTitle.Trim(),
                Description = draft.SelectedDescription?.Trim() ?? string.Empty,
                Tags = (draft.SuggestedTags ?? new List<string>())
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                CategoryId = string.IsNullOrWhiteSpace(draft.SelectedCategoryId) ? "24" : draft.SelectedCategoryId.Trim(),
                DefaultLanguage = language,
                DefaultAudioLanguage = audioLanguage
            },
            Status = status
        };
    }

    /// <summary>
    /// Covers, captions and playlists are not sent with the video; each one the draft asks for
    /// becomes a warning and a YouTube Studio task.
    /// </summary>
    private static PublishResult BuildResult(PublishDraft draft, Video uploaded)
    {
        var result = new PublishResult
        {
            Platform = PublishPlatform.YouTube,
            VideoId = uploaded.Id,
            FinalUrl = "https://youtube.com/shorts/" + uploaded.Id,
            FinalVisibility = draft.ScheduledPublishAtUtc.HasValue
                ? "scheduled for " + draft.ScheduledPublishAtUtc.Value.ToLocalTime().ToString("dd MMM HH:mm", CultureInfo.InvariantCulture)
                : uploaded.Status?.PrivacyStatus ?? NormalizeVisibility(draft.SelectedVisibility)
        };

        var studioTasks = new List<string>();
        if (!string.IsNullOrWhiteSpace(draft.ThumbnailPath) && File.Exists(draft.ThumbnailPath))
        {
            result.Warnings.Add("The cover was not uploaded. Set it in YouTube Studio.");
            studioTasks.Add("set the cover");
        }
        var hasCaptions = (!string.IsNullOrWhiteSpace(draft.CaptionsPath) && File.Exists(draft.CaptionsPath))
            || (!string.IsNullOrWhiteSpace(draft.VttCaptionsPath) && File.Exists(draft.VttCaptionsPath));
        if (draft.UploadCaptions && hasCaptions)
        {
            result.Warnings.Add("Captions were not uploaded. Add the caption file in YouTube Studio.");
            studioTasks.Add("add the captions");
        }
        if (!string.IsNullOrWhiteSpace(draft.SelectedPlaylistId))
        {
            result.Warnings.Add("The video was not added to the playlist. Add it in YouTube Studio.");
            studioTasks.Add("add it to the playlist");
        }
        if (studioTasks.Count > 0)
            result.StudioTask = "In YouTube Studio, " + string.Join(", ", studioTasks) + ".";
        return result;
    }

    private static string NormalizeVisibility(string? visibility)
    {
        var value = (visibility ?? string.Empty).Trim().ToLowerInvariant();
        return value is "public" or "unlisted" or "private" ? value : "private";
    }

    private static void Report(Action<PublishProgressInfo>? progress, double progress01, string stage)
    {
        try
        {
            progress?.Invoke(new PublishProgressInfo { Progress01 = progress01, Stage = stage });
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[PUBLISH_YT_PROGRESS_CALLBACK_FAIL]");
        }
    }
}

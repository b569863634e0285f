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
    /// YouTube's assignable video categories (ids as the Data API defines them), offered when the
    /// channel's category list comes back empty.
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
    /// Reads the choices through the active channel's stored sign-in.
    /// </summary>
    public async Task<YouTubePublishOptions> LoadPublishOptionsAsync(CancellationToken ct)
    {
        using var service = await _connectionService.GetAuthorizedServiceAsync(ct).ConfigureAwait(false);
        return await LoadPublishOptionsAsync(service, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Categories are the assignable ones YouTube lists (for region US, whose ids the fixed list
    /// holds) and playlists are the channel's own (first 50); related videos are not read, so that
    /// list stays empty.
    /// </summary>
    public async Task<YouTubePublishOptions> LoadPublishOptionsAsync(YouTubeService service, CancellationToken ct)
    {
        if (service is null) throw new ArgumentNullException(nameof(service));

        var categoriesRequest = service.VideoCategories.List("snippet");
        // The region is fixed to US, so the returned ids match the ids in the fallback list above.
        categoriesRequest.RegionCode = "US";
        var categoryList = await categoriesRequest.ExecuteAsync(ct).ConfigureAwait(false);
        // Items may be null. Only assignable categories with an id are offered, and a missing
        // title shows the id instead.
        var categories = (categoryList.Items ?? new List<VideoCategory>())
            .Where(x => x.Snippet?.Assignable == true && !string.IsNullOrWhiteSpace(x.Id))
            .Select(x => new YouTubeCategoryOption { Id = x.Id, Title = x.Snippet.Title ?? x.Id })
            .ToList();
        // An empty answer falls back to the fixed list, so this path never leaves the category
        // choice empty.
        if (categories.Count == 0)
            categories = AssignableCategories.Select(x => new YouTubeCategoryOption { Id = x.Id, Title = x.Title }).ToList();

        var playlistsRequest = service.Playlists.List("snippet");
        playlistsRequest.Mine = true;
        // Only the first page is read, so a channel with more than 50 playlists shows just these.
        playlistsRequest.MaxResults = 50;
        var playlistList = await playlistsRequest.ExecuteAsync(ct).ConfigureAwait(false);
        var playlists = (playlistList.Items ?? new List<Playlist>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Id))
            .Select(x => new YouTubePlaylistOption { Id = x.Id, Title = x.Snippet?.Title ?? x.Id })
            .ToList();

        return new YouTubePublishOptions
        {
            Categories = categories,
            Playlists = playlists,
            RelatedVideoCandidates = new List<YouTubeVideoOption>(),
            StatusMessage = string.Empty
        };
    }

    /// <summary>
    /// Uploads through the active channel's stored sign-in.
    /// </summary>
    public async Task<PublishResult> UploadDraftAsync(PublishDraft draft, Action<PublishProgressInfo>? progress, CancellationToken ct)
    {
        if (draft is null) throw new ArgumentNullException(nameof(draft));
        Report(progress, 0, "Preparing upload");
        // The service is disposed once the upload and its follow-up steps have finished or failed.
        using var service = await _connectionService.GetAuthorizedServiceAsync(ct).ConfigureAwait(false);
        return await UploadDraftAsync(service, draft, progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the final MP4 with its title, description, tags and status as one resumable upload,
    /// then sets the cover, uploads the captions and adds the video to the chosen playlist. On
    /// success the draft records the upload; if the video fails it is left unchanged and the error
    /// is thrown, while a failed cover, caption or playlist step becomes a warning.
    /// </summary>
    public async Task<PublishResult> UploadDraftAsync(YouTubeService service, PublishDraft draft, Action<PublishProgressInfo>? progress, CancellationToken ct)
    {
        if (service is null) throw new ArgumentNullException(nameof(service));
        if (draft is null) throw new ArgumentNullException(nameof(draft));
        // A blank path or a missing file stops the upload here, before any request is sent.
        if (string.IsNullOrWhiteSpace(draft.OutputVideoPath) || !File.Exists(draft.OutputVideoPath))
            throw new FileNotFoundException("Rendered video file not found.", draft.OutputVideoPath);

        var video = BuildVideo(draft);
        await using var stream = File.OpenRead(draft.OutputVideoPath);
        // The size is floored at 1 so the progress division below never divides by zero for an
        // empty file.
        var totalBytes = Math.Max(1L, stream.Length);

        var request = service.Videos.Insert(video, "snippet,status", stream, "video/mp4");
        Video? uploaded = null;
        // This captures the inserted video from the response. It stays null when no response body
        // arrived.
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
        // A failed upload shows up in the returned status, so it is checked here. The draft is
        // still untouched at this point.
        if (outcome.Status != UploadStatus.Completed)
        {
            var reason = outcome.Exception?.Message ?? "the upload did not finish";
            throw new InvalidOperationException("YouTube upload failed: " + reason, outcome.Exception);
        }
        if (uploaded is null || string.IsNullOrWhiteSpace(uploaded.Id))
            throw new InvalidOperationException("YouTube upload failed: YouTube returned no video id.");

        // 0.97 sits between the 0.95 cap of the upload bar and the 1.0 reported at the end.
        Report(progress, 0.97, "Processing on YouTube");
        // Each of these steps returns false on error instead of throwing, so the video counts as
        // uploaded even when they fail. Cancellation still propagates, and then the draft is not
        // updated although the video exists.
        var thumbnailUploaded = await TrySetThumbnailAsync(service, draft, uploaded.Id, ct).ConfigureAwait(false);
        var captionsUploaded = await TryInsertCaptionsAsync(service, draft, uploaded.Id, ct).ConfigureAwait(false);
        var playlistAdded = await TryAddToPlaylistAsync(service, draft, uploaded.Id, ct).ConfigureAwait(false);
        var result = BuildResult(draft, uploaded, thumbnailUploaded, captionsUploaded, playlistAdded);
        // The draft records success only after all follow-up steps have run.
        draft.LastSuccessfulUploadUtc = DateTime.UtcNow;
        draft.LastUploadError = null;
        draft.LastUploadSummary = "Uploaded to YouTube: " + result.FinalUrl;
        Report(progress, 1.0, "Upload complete");
        Log.Information("[PUBLISH_YT_UPLOAD_OK] VideoId={VideoId} Visibility={Visibility}", uploaded.Id, result.FinalVisibility);
        return result;
    }

    /// <summary>
    /// The cover is prepared as a YouTube-safe 1280x720 JPG first.
    /// </summary>
    private static async Task<bool> TrySetThumbnailAsync(YouTubeService service, PublishDraft draft, string videoId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(draft.ThumbnailPath) || !File.Exists(draft.ThumbnailPath))
            return false;
        // Cancellation is not caught below, so a cancel ends the whole upload instead of becoming
        // a warning. The same holds for the caption and playlist steps.
        try
        {
            // The prepared file is what is sent. The failure warning logs the draft's own cover
            // path instead.
            var prepared = YouTubeThumbnailPreprocessor.PrepareForYouTubeUpload(draft.ThumbnailPath);
            await using var stream = File.OpenRead(prepared.UploadPath);
            var outcome = await service.Thumbnails.Set(videoId, stream, "image/jpeg").UploadAsync(ct).ConfigureAwait(false);
            if (outcome.Status != UploadStatus.Completed)
                throw new InvalidOperationException(outcome.Exception?.Message ?? "the upload did not finish", outcome.Exception);
            Log.Information("[PUBLISH_YT_THUMBNAIL_OK] VideoId={VideoId} Cover={Cover}", videoId, prepared.UploadPath);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "[PUBLISH_YT_THUMBNAIL_FAIL] VideoId={VideoId} Cover={Cover}", videoId, draft.ThumbnailPath);
            return false;
        }
    }

    /// <summary>
    /// The SRT is sent when there is one, else the VTT, as a published track in the video language.
    /// </summary>
    private static async Task<bool> TryInsertCaptionsAsync(YouTubeService service, PublishDraft draft, string videoId, CancellationToken ct)
    {
        // SRT wins over VTT, and a blank or missing path falls through to the next choice.
        var captionsPath = !string.IsNullOrWhiteSpace(draft.CaptionsPath) && File.Exists(draft.CaptionsPath)
            ? draft.CaptionsPath
            : !string.IsNullOrWhiteSpace(draft.VttCaptionsPath) && File.Exists(draft.VttCaptionsPath) ? draft.VttCaptionsPath : null;
        // With captions turned off nothing is sent, and BuildResult adds no warning for it.
        if (!draft.UploadCaptions || captionsPath is null)
            return false;
        try
        {
            var caption = new Caption
            {
                Snippet = new CaptionSnippet { VideoId = videoId, Language = ResolveLanguage(draft), Name = string.Empty }
            };
            await using var stream = File.OpenRead(captionsPath);
            var outcome = await service.Captions.Insert(caption, "snippet", stream, "application/octet-stream").UploadAsync(ct).ConfigureAwait(false);
            if (outcome.Status != UploadStatus.Completed)
                throw new InvalidOperationException(outcome.Exception?.Message ?? "the upload did not finish", outcome.Exception);
            Log.Information("[PUBLISH_YT_CAPTIONS_OK] VideoId={VideoId} Captions={Captions}", videoId, captionsPath);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "[PUBLISH_YT_CAPTIONS_FAIL] VideoId={VideoId} Captions={Captions}", videoId, captionsPath);
            return false;
        }
    }

    private static async Task<bool> TryAddToPlaylistAsync(YouTubeService service, PublishDraft draft, string videoId, CancellationToken ct)
    {
        // A blank id is what the "No playlist" entry of the review window carries.
        if (string.IsNullOrWhiteSpace(draft.SelectedPlaylistId))
            return false;
        try
        {
            var item = new PlaylistItem
            {
                Snippet = new PlaylistItemSnippet
                {
                    PlaylistId = draft.SelectedPlaylistId.Trim(),
                    ResourceId = new ResourceId { Kind = "youtube#video", VideoId = videoId }
                }
            };
            await service.PlaylistItems.Insert(item, "snippet").ExecuteAsync(ct).ConfigureAwait(false);
            Log.Information("[PUBLISH_YT_PLAYLIST_OK] VideoId={VideoId} Playlist={Playlist}", videoId, draft.SelectedPlaylistId);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "[PUBLISH_YT_PLAYLIST_FAIL] VideoId={VideoId} Playlist={Playlist}", videoId, draft.SelectedPlaylistId);
            return false;
        }
    }

    /// <summary>
    /// A blank language becomes "en". The value is trimmed but not otherwise checked.
    /// </summary>
    private static string ResolveLanguage(PublishDraft draft)
        => string.IsNullOrWhiteSpace(draft.SelectedLanguage) ? "en" : draft.SelectedLanguage!.Trim();

    private static Video BuildVideo(PublishDraft draft)
    {
        var language = ResolveLanguage(draft);
        // The audio language falls back to the video language.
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
        // SpecifyKind gives the DateTimeOffset a zero offset. A Local or Unspecified value would
        // otherwise be read with the machine's offset and shift the publish time.
        if (scheduled)
            status.PublishAtDateTimeOffset = new DateTimeOffset(DateTime.SpecifyKind(draft.ScheduledPublishAtUtc!.Value, DateTimeKind.Utc));

        // SelectedTitle must not be null, because it is trimmed without a check. Tags are trimmed,
        // blanks are dropped, and duplicates are removed ignoring case while the first spelling is
        // kept. Example: [" cats", "Cats", ""] becomes ["cats"]. A blank category becomes "24",
        // which is Entertainment in the fixed list and the same default the review window selects.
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
    /// Each cover, caption or playlist step the draft asks for that did not go through becomes a
    /// warning and a YouTube Studio task.
    /// </summary>
    private static PublishResult BuildResult(PublishDraft draft, Video uploaded, bool thumbnailUploaded, bool captionsUploaded, bool playlistAdded)
    {
        // A scheduled video is described by its publish day, month and time in local time.
        // Otherwise it is described by the status YouTube returned, or by the normalized choice
        // when none came back.
        var result = new PublishResult
        {
            Platform = PublishPlatform.YouTube,
            VideoId = uploaded.Id,
            FinalUrl = "https://youtube.com/shorts/" + uploaded.Id,
            FinalVisibility = draft.ScheduledPublishAtUtc.HasValue
                ? "scheduled for " + draft.ScheduledPublishAtUtc.Value.ToLocalTime().ToString("dd MMM HH:mm", CultureInfo.InvariantCulture)
                : uploaded.Status?.PrivacyStatus ?? NormalizeVisibility(draft.SelectedVisibility),
            ThumbnailUploaded = thumbnailUploaded,
            CaptionsUploaded = captionsUploaded,
            PlaylistAdded = playlistAdded,
            PlaylistTitle = playlistAdded
                ? (string.IsNullOrWhiteSpace(draft.SelectedPlaylistTitle) ? draft.SelectedPlaylistId : draft.SelectedPlaylistTitle)
                : null
        };

        var studioTasks = new List<string>();
        // Each warning condition mirrors the skip condition of its step, so a step the draft never
        // asked for is not reported as failed.
        if (!thumbnailUploaded && !string.IsNullOrWhiteSpace(draft.ThumbnailPath) && File.Exists(draft.ThumbnailPath))
        {
            result.Warnings.Add("The cover was not uploaded. Set it in YouTube Studio.");
            studioTasks.Add("set the cover");
        }
        var hasCaptions = (!string.IsNullOrWhiteSpace(draft.CaptionsPath) && File.Exists(draft.CaptionsPath))
            || (!string.IsNullOrWhiteSpace(draft.VttCaptionsPath) && File.Exists(draft.VttCaptionsPath));
        if (!captionsUploaded && draft.UploadCaptions && hasCaptions)
        {
            result.Warnings.Add("Captions were not uploaded. Add the caption file in YouTube Studio.");
            studioTasks.Add("add the captions");
        }
        if (!playlistAdded && !string.IsNullOrWhiteSpace(draft.SelectedPlaylistId))
        {
            result.Warnings.Add("The video was not added to the playlist. Add it in YouTube Studio.");
            studioTasks.Add("add it to the playlist");
        }
        // Example: a failed cover and playlist give "In YouTube Studio, set the cover, add it to
        // the playlist."
        if (studioTasks.Count > 0)
            result.StudioTask = "In YouTube Studio, " + string.Join(", ", studioTasks) + ".";
        return result;
    }

    private static string NormalizeVisibility(string? visibility)
    {
        var value = (visibility ?? string.Empty).Trim().ToLowerInvariant();
        // Any other value becomes private, including null or blank. Example: " Public " gives
        // "public".
        return value is "public" or "unlisted" or "private" ? value : "private";
    }

    private static void Report(Action<PublishProgressInfo>? progress, double progress01, string stage)
    {
        // Errors from the caller's progress callback are only logged, so a failing handler never
        // aborts an upload.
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

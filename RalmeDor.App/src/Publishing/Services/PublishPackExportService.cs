/*
 * Turns a finished render and its PublishDraft into a folder of upload files placed beside the
 * video. ExportAsync checks the draft, picks a new pack root and copies the video twice, along
 * with any caption and thumbnail files. It fills a PublishPackManifest with every target path,
 * then asks PublishPackTextBuilder for each text file; several of those builders read the manifest
 * and probe the copied files on disk. A CreatorPack subfolder then gets short-named copies, and
 * JSON snapshots of the draft, the manifest and an all-"unknown" upload status are written.
 * Finally the draft is stamped with the new pack's location and a PublishPack describing every
 * path is returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.App.Publishing.Models;
using Serilog;

namespace RalmeDor.App.Publishing.Services;

/// <summary>
/// Exports a complete local upload pack for finished Obvovo videos.
/// </summary>
public sealed partial class PublishPackExportService
{
    /// <summary>
    /// Produces candidate frame files inside the pack root; its first result serves as the
    /// recommended thumbnail when the draft has none of its own.
    /// </summary>
    private readonly PublishPackThumbnailExtractor _thumbnailExtractor = new();

    /// <summary>
    /// The argument checks throw before anything touches the disk. Cancellation through ct can
    /// still stop the export partway, leaving the files written so far in place. The draft passed
    /// in is modified on success.
    /// </summary>
    public async Task<PublishPack> ExportAsync(PublishDraft draft, CancellationToken ct)
    {
        if (draft == null) throw new ArgumentNullException(nameof(draft));
        // A blank path is treated like a missing file; the exception carries the offending path.
        if (string.IsNullOrWhiteSpace(draft.OutputVideoPath) || !File.Exists(draft.OutputVideoPath)) throw new FileNotFoundException("Rendered video file not found.", draft.OutputVideoPath);

        // CreatePackRoot already creates the parent UploadPacks folder; this call creates the pack
        // folder itself.
        var root = CreatePackRoot(draft);
        Directory.CreateDirectory(root);

        var videoPath = Path.Combine(root, "final_youtube_shorts.mp4");
        await CopyAsync(draft.OutputVideoPath, videoPath, ct).ConfigureAwait(false);

        // Names the backup by local export time in yyyyMMdd_HHmmss form. It is a second full copy
        // of the draft's source video, not of the packed file.
        var backupVideoPath = Path.Combine(root, $"final_backup_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");
        await CopyAsync(draft.OutputVideoPath, backupVideoPath, ct).ConfigureAwait(false);

        // A caption path stays null when the draft's file is absent; the manifest, checklist,
        // report and creator pack all treat null as "no sidecar".
        string? srtPath = null;
        if (!string.IsNullOrWhiteSpace(draft.CaptionsPath) && File.Exists(draft.CaptionsPath))
        {
            srtPath = Path.Combine(root, "captions_en.srt");
            await CopyAsync(draft.CaptionsPath, srtPath, ct).ConfigureAwait(false);
        }

        string? vttPath = null;
        if (!string.IsNullOrWhiteSpace(draft.VttCaptionsPath) && File.Exists(draft.VttCaptionsPath))
        {
            vttPath = Path.Combine(root, "captions_en.vtt");
            await CopyAsync(draft.VttCaptionsPath, vttPath, ct).ConfigureAwait(false);
        }

        // Candidates are extracted before the recommended thumbnail is chosen because the first
        // candidate is the fallback.
        var thumbnailCandidates = await _thumbnailExtractor.CreateCandidatesAsync(draft, root, ct).ConfigureAwait(false);
        // A thumbnail supplied on the draft wins over any extracted candidate; when neither
        // exists, the recommended path is null.
        var recommendedThumbnail = await CopyRecommendedThumbnailAsync(
            !string.IsNullOrWhiteSpace(draft.ThumbnailPath) && File.Exists(draft.ThumbnailPath)
                ? draft.ThumbnailPath
                : thumbnailCandidates.FirstOrDefault(),
            root,
            ct).ConfigureAwait(false);

        var titlePath = Path.Combine(root, "title_options.txt");
        var descPath = Path.Combine(root, "description_youtube.txt");
        var tagsPath = Path.Combine(root, "tags_youtube.txt");
        var hashtagsPath = Path.Combine(root, "hashtags_tiktok_reels.txt");
        var ytFieldsPath = Path.Combine(root, "copy_all_youtube_fields.txt");
        var discordPromoPath = Path.Combine(root, "discord_promo.txt");
        var platformCheckPath = Path.Combine(root, "quick_post_check.txt");
        var renderReportPath = Path.Combine(root, "render_report.txt");
        var recipeSummaryPath = Path.Combine(root, "recipe_summary.txt");
        var uploadNotesPath = Path.Combine(root, "upload_notes.txt");
        var sourceManifestPath = Path.Combine(root, "source_assets_manifest.txt");
        var diagnosticsPath = Path.Combine(root, "diagnostics_light.txt");
        var metaPath = Path.Combine(root, "publish_draft_metadata.json");
        var manifestPath = Path.Combine(root, "upload_pack_manifest.json");
        var statusPath = Path.Combine(root, "upload_status.json");

        // Built before any text file is written because the checklist, render report and
        // diagnostics builders read these paths and test them with File.Exists. Those tests only
        // pass because the video and thumbnail were copied above.
        var manifest = new PublishPackManifest
        {
            DraftId = draft.DraftId,
            CardId = draft.CardId,
            CreatedUtc = DateTime.UtcNow,
            RootPath = root,
            TemplateKey = draft.TemplateKey,
            TemplateDisplayName = draft.TemplateDisplayName,
            OutputVideoPath = draft.OutputVideoPath,
            PackedVideoPath = videoPath,
            BackupVideoPath = backupVideoPath,
            CaptionsSrtPath = srtPath,
            CaptionsVttPath = vttPath,
            RecommendedThumbnailPath = recommendedThumbnail,
            ThumbnailCandidatePaths = thumbnailCandidates.ToList(),
            TitleOptionsPath = titlePath,
            DescriptionPath = descPath,
            TagsPath = tagsPath,
            HashtagsPath = hashtagsPath,
            YouTubeFieldsPath = ytFieldsPath,
            DiscordPromoPath = discordPromoPath,
            PlatformCheckPath = platformCheckPath,
            RenderReportPath = renderReportPath,
            RecipeSummaryPath = recipeSummaryPath,
            UploadNotesPath = uploadNotesPath,
            SourceManifestPath = sourceManifestPath,
            DiagnosticsLightPath = diagnosticsPath,
        };

        await File.WriteAllLinesAsync(titlePath, PublishPackTextBuilder.BuildTitleOptions(draft), ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(descPath, PublishPackTextBuilder.BuildDescription(draft), ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(tagsPath, string.Join(", ", PublishPackTextBuilder.BuildTags(draft)), ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(hashtagsPath, PublishPackTextBuilder.BuildHashtags(draft), ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(ytFieldsPath, PublishPackTextBuilder.BuildYouTubeFields(draft), ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(discordPromoPath, PublishPackTextBuilder.BuildDiscordPromo(draft), ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(platformCheckPath, PublishPackTextBuilder.BuildPlatformCheck(draft, manifest), ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(renderReportPath, PublishPackTextBuilder.BuildRenderReport(draft, manifest), ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(recipeSummaryPath, PublishPackTextBuilder.BuildRecipeSummary(draft), ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(uploadNotesPath, PublishPackTextBuilder.BuildUploadNotes(draft), ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(sourceManifestPath, PublishPackTextBuilder.BuildSourceManifest(draft), ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(diagnosticsPath, PublishPackTextBuilder.BuildDiagnosticsLight(draft, manifest), ct).ConfigureAwait(false);

        // Must run after the YouTube fields file is written, because the creator pack copies that
        // file as copy_fields.txt.
        await CopySimpleCreatorPackAsync(root, videoPath, srtPath, vttPath, recommendedThumbnail, ytFieldsPath, ct).ConfigureAwait(false);
        // Serialized before the draft's LastPublishPack properties are assigned below, so this
        // JSON holds whatever values those properties had before this export.
        await File.WriteAllTextAsync(metaPath, JsonSerializer.Serialize(draft, JsonOptions()), ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(manifest, JsonOptions()), ct).ConfigureAwait(false);
        // Every platform starts as "unknown" with an empty error. LastAttemptUtc reuses the
        // manifest time, so all records of one export share a timestamp.
        await File.WriteAllTextAsync(statusPath, JsonSerializer.Serialize(new
        {
            LastAttemptUtc = manifest.CreatedUtc,
            SourceVideoPath = draft.OutputVideoPath,
            Youtube = "unknown",
            Discord = "unknown",
            TikTok = "unknown",
            LastError = string.Empty,
        }, JsonOptions()), ct).ConfigureAwait(false);

        // Updates the caller's draft so it remembers this pack; the draft is not persisted in this
        // method.
        draft.LastPublishPackRoot = root;
        draft.LastPublishPackManifestPath = manifestPath;
        draft.LastPublishPackCreatedUtc = manifest.CreatedUtc;

        Log.Information(
            "[PUBLISH_PACK_EXPORT_OK] Root={Root} Video={Video} Thumbnails={ThumbCount}",
            root,
            videoPath,
            thumbnailCandidates.Count);

        // ThumbnailFolderPath names the thumbnail_candidates subfolder by convention; this method
        // neither creates nor checks it.
        return new PublishPack
        {
            RootPath = root,
            VideoPath = videoPath,
            BackupVideoPath = backupVideoPath,
            SrtPath = srtPath,
            VttPath = vttPath,
            MetadataJsonPath = metaPath,
            ManifestJsonPath = manifestPath,
            TitleSuggestionsPath = titlePath,
            DescriptionPath = descPath,
            TagsPath = tagsPath,
            HashtagsPath = hashtagsPath,
            YouTubeFieldsPath = ytFieldsPath,
            DiscordPromoPath = discordPromoPath,
            PlatformCheckPath = platformCheckPath,
            RenderReportPath = renderReportPath,
            RecipeSummaryPath = recipeSummaryPath,
            UploadNotesPath = uploadNotesPath,
            SourceManifestPath = sourceManifestPath,
            DiagnosticsLightPath = diagnosticsPath,
            ThumbnailFolderPath = Path.Combine(root, "thumbnail_candidates"),
            RecommendedThumbnailPath = recommendedThumbnail,
            ThumbnailCandidatePaths = thumbnailCandidates.ToList(),
            ExportedAtUtc = manifest.CreatedUtc,
        };
    }
    /// <summary>
    /// Each source is re-checked for existence, so a null caption, thumbnail or fields path just
    /// skips that copy. The README is written in every case and describes the fixed short names
    /// used here.
    /// </summary>
    private static async Task CopySimpleCreatorPackAsync(
        string root,
        string videoPath,
        string? srtPath,
        string? vttPath,
        string? thumbnailPath,
        string? youtubeFieldsPath,
        CancellationToken ct)
    {
        var creatorRoot = Path.Combine(root, "CreatorPack");
        Directory.CreateDirectory(creatorRoot);

        if (!string.IsNullOrWhiteSpace(videoPath) && File.Exists(videoPath))
            await CopyAsync(videoPath, Path.Combine(creatorRoot, "final.mp4"), ct).ConfigureAwait(false);

        if (!string.IsNullOrWhiteSpace(srtPath) && File.Exists(srtPath))
            await CopyAsync(srtPath, Path.Combine(creatorRoot, "captions.srt"), ct).ConfigureAwait(false);

        if (!string.IsNullOrWhiteSpace(vttPath) && File.Exists(vttPath))
            await CopyAsync(vttPath, Path.Combine(creatorRoot, "captions.vtt"), ct).ConfigureAwait(false);

        if (!string.IsNullOrWhiteSpace(thumbnailPath) && File.Exists(thumbnailPath))
        {
            // The extension keeps its original case here, unlike the recommended thumbnail, so
            // "frame.JPG" becomes "cover.JPG"; a file with no extension falls back to ".png".
            var ext = Path.GetExtension(thumbnailPath);
            if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
            await CopyAsync(thumbnailPath, Path.Combine(creatorRoot, "cover" + ext), ct).ConfigureAwait(false);
        }

        if (!string.IsNullOrWhiteSpace(youtubeFieldsPath) && File.Exists(youtubeFieldsPath))
            await CopyAsync(youtubeFieldsPath, Path.Combine(creatorRoot, "copy_fields.txt"), ct).ConfigureAwait(false);

        await File.WriteAllTextAsync(Path.Combine(creatorRoot, "README.txt"),
            "Obvovo Creator Pack\r\n" +
            "=======================\r\n" +
            "final.mp4 = upload-ready video\r\n" +
            "cover.* = selected cover frame if available\r\n" +
            "captions.srt/vtt = caption sidecars if available\r\n" +
            "copy_fields.txt = title, description and tags for manual upload\r\n\r\n" +
            "Direct upload is optional. This folder is the safe manual upload fallback.\r\n",
            ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Returns the new path inside the pack, or null when there is no usable source. The extension
    /// is lower-cased, so "shot.JPG" becomes "thumbnail_frame.jpg", and a source without one is
    /// named "thumbnail_frame.png".
    /// </summary>
    private static async Task<string?> CopyRecommendedThumbnailAsync(
        string? sourcePath,
        string root,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return null;
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(ext)) ext = ".png";

        var output = Path.Combine(root, "thumbnail_frame" + ext);
        await CopyAsync(sourcePath, output, ct).ConfigureAwait(false);
        return output;
    }

    /// <summary>
    /// Places packs in an UploadPacks folder next to the rendered video, named date_title_style.
    /// For example, output "D:\out\clip.mp4" with title "My Story!" and no template name gives
    /// "D:\out\UploadPacks\&lt;yyyy-MM-dd&gt;_My_Story_StoryShort". If that folder already exists,
    /// the local HHmmss time is appended, so a repeat export on the same day gets its own folder.
    /// </summary>
    private static string CreatePackRoot(PublishDraft draft)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(draft.OutputVideoPath));
        // Falls back to the working directory when no parent directory can be derived from the
        // output path.
        if (string.IsNullOrWhiteSpace(dir)) dir = Environment.CurrentDirectory;

        // Without a chosen title the video's file name stands in, so "clip.mp4" contributes
        // "clip".
        var title = SanitizeSlug(string.IsNullOrWhiteSpace(draft.SelectedTitle)
            ? Path.GetFileNameWithoutExtension(draft.OutputVideoPath)
            : draft.SelectedTitle);
        var style = SanitizeSlug(string.IsNullOrWhiteSpace(draft.TemplateDisplayName)
            ? "StoryShort"
            : draft.TemplateDisplayName);
        var packsRoot = Path.Combine(dir, "UploadPacks");
        Directory.CreateDirectory(packsRoot);

        var datePart = $"{DateTime.Now:yyyy-MM-dd}_{title}_{style}";
        var path = Path.Combine(packsRoot, datePart);
        if (!Directory.Exists(path)) return path;
        return Path.Combine(packsRoot, datePart + "_" + DateTime.Now.ToString("HHmmss"));
    }

    /// <summary>
    /// Creates the target folder first. File.Create truncates an existing target, so copying to an
    /// existing name overwrites it. Both streams are disposed once the copy finishes or ct cancels
    /// it.
    /// </summary>
    private static async Task CopyAsync(string source, string target, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await using var src = File.OpenRead(source);
        await using var dst = File.Create(target);
        await src.CopyToAsync(dst, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Trace: "  Did you know? Cats!  " trims to "Did you know? Cats!". Every character that is not
    /// a letter or digit becomes '_', giving "Did_you_know__Cats_". Doubled underscores collapse to
    /// "Did_you_know_Cats_", and the edge trim gives "Did_you_know_Cats". char.IsLetterOrDigit
    /// keeps non-ASCII letters. Blank input, or a result with nothing left, yields "Short".
    /// </summary>
    private static string SanitizeSlug(string value)
    {
        value = string.IsNullOrWhiteSpace(value) ? "Short" : value.Trim();
        foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
        var slug = new string(value.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        while (slug.Contains("__", StringComparison.Ordinal)) slug = slug.Replace("__", "_");
        slug = slug.Trim('_');
        // Cutting at 48 characters can leave a trailing '_', hence the second trim.
        if (slug.Length > 48) slug = slug[..48].Trim('_');
        return string.IsNullOrWhiteSpace(slug) ? "Short" : slug;
    }

    /// <summary>
    /// Indented output keeps the JSON files readable by hand; each call creates a fresh options
    /// instance.
    /// </summary>
    private static JsonSerializerOptions JsonOptions() => new() { WriteIndented = true };
}

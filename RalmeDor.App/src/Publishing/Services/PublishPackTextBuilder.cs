/*
 * Builds every text file of an upload pack from a PublishDraft as plain strings and writes nothing
 * itself. The tag path is layered: BuildTags cleans and caps tags, BuildHashtags derives hashtags
 * from them, BuildDescription appends the hashtags, and BuildYouTubeFields combines all of these.
 * A change to tag cleaning therefore shows up in four files. The checklist, render report and
 * diagnostics builders also take the manifest and probe the file system, so their output depends
 * on what the export has already copied. Private helpers collapse whitespace, clean tags and cap
 * title length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RalmeDor.App.Publishing.Models;

namespace RalmeDor.App.Publishing.Services;

public static class PublishPackTextBuilder
{
    /// <summary>
    /// Starts from the chosen title, else the first suggestion, else "Untitled Short", then adds
    /// all suggestions and eight fixed templates. With base "Did you know the moon drifts away",
    /// the stripped form "the moon drifts away" feeds lines such as "the moon drifts away | The
    /// Reveal". Blank entries and case-insensitive duplicates are removed, and at most 12 survive.
    /// A base title plus 11 suggestions therefore pushes out every template. SuggestedTitles must
    /// be non-null.
    /// </summary>
    public static IReadOnlyList<string> BuildTitleOptions(PublishDraft draft)
    {
        var baseTitle = FirstNonEmpty(draft.SelectedTitle, draft.SuggestedTitles.FirstOrDefault(), "Untitled Short");
        baseTitle = NormalizeLine(baseTitle);
        var list = new List<string>();
        Add(list, baseTitle);
        foreach (var item in draft.SuggestedTitles) Add(list, item);
        // The prefix strip applies only to the template lines, so the first option keeps the title
        // exactly as normalized.
        var withoutLeadIn = StripCommonPrefixes(baseTitle);
        Add(list, $"{withoutLeadIn} | The Reveal");
        Add(list, "The Detail Most People Missed");
        Add(list, "This Story Gets Stranger Fast");
        Add(list, $"The Short Version: {withoutLeadIn}");
        Add(list, $"Why {withoutLeadIn} Still Matters");
        Add(list, "The Final Fact Changes Everything");
        Add(list, "A Fast Story You Can Watch in One Minute");
        Add(list, $"The Hidden Part of {withoutLeadIn}");
        return list
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(TrimTitle)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToList();
    }

    /// <summary>
    /// Lays out the title, then the chosen description or a stock sentence, then a fixed credit and
    /// links block of placeholder text, an early-access note and the hashtag line. The final Trim
    /// drops the trailing blank line when there are no hashtags. The title here falls back to "this
    /// Short" and, unlike BuildTitleOptions, is neither whitespace-collapsed nor length-capped.
    /// </summary>
    public static string BuildDescription(PublishDraft draft)
    {
        var sb = new StringBuilder();
        var title = FirstNonEmpty(draft.SelectedTitle, draft.SuggestedTitles.FirstOrDefault(), "this Short");
        sb.AppendLine(title.Trim());
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(draft.SelectedDescription))
        {
            sb.AppendLine(draft.SelectedDescription.Trim());
        }
        else
        {
            sb.AppendLine("A compact Story Short built for quick watching, clear captions and a ready-to-post workflow.");
        }
        sb.AppendLine();
        sb.AppendLine("Created with RalmeDor.");
        sb.AppendLine();
        sb.AppendLine("Links:");
        sb.AppendLine("Discord: add your Discord link in Publish settings");
        sb.AppendLine("Download: add your download link in Publish settings");
        sb.AppendLine("VirusTotal: add your scan link in Publish settings");
        sb.AppendLine();
        sb.AppendLine("Early Access note: RalmeDor is still in Early Access. Features, UI and workflows may change while the app improves.");
        sb.AppendLine();
        sb.AppendLine(BuildHashtags(draft));
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Suggested tags come first, followed by the three fixed tags and the template key. With 20 or
    /// more distinct usable suggestions, Take(20) drops the fixed tags. A null SuggestedTags counts
    /// as empty. Cleaning runs before Distinct, so "#Space" and "space" count once.
    /// </summary>
    public static IReadOnlyList<string> BuildTags(PublishDraft draft)
    {
        var tags = draft.SuggestedTags?.ToList() ?? [];
        tags.Add("shorts");
        tags.Add("storyshorts");
        tags.Add("ralmedor");
        if (!string.IsNullOrWhiteSpace(draft.TemplateKey)) tags.Add(draft.TemplateKey);
        return tags
            .Select(NormalizeTag)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .ToList();
    }

    /// <summary>
    /// Hashtags come from the already capped tags, so only those 20 can contribute. A second
    /// Distinct is needed because removing spaces, underscores and hyphens can merge tags:
    /// "deep-sea" and "deep sea" both become "#deepsea". At most 8 are joined with single spaces,
    /// and the result is empty when no tag survives.
    /// </summary>
    public static string BuildHashtags(PublishDraft draft)
    {
        var hashtags = BuildTags(draft)
            .Select(NormalizeHashtag)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8);
        return string.Join(" ", hashtags);
    }

    /// <summary>
    /// The title is the first title option, which is the normalized base title capped at 95
    /// characters plus an ellipsis.
    /// </summary>
    public static string BuildYouTubeFields(PublishDraft draft)
    {
        var title = BuildTitleOptions(draft).FirstOrDefault() ?? draft.SelectedTitle ?? string.Empty;
        var description = BuildDescription(draft);
        var tags = string.Join(", ", BuildTags(draft));
        var hashtags = BuildHashtags(draft);
        var sb = new StringBuilder();
        sb.AppendLine("TITLE");
        sb.AppendLine(title);
        sb.AppendLine();
        sb.AppendLine("DESCRIPTION");
        sb.AppendLine(description);
        sb.AppendLine();
        sb.AppendLine("TAGS");
        sb.AppendLine(tags);
        sb.AppendLine();
        sb.AppendLine("HASHTAGS");
        sb.AppendLine(hashtags);
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Falls back to "New Short" when there is no title; the hashtag block and its blank line are
    /// left out when there are no hashtags.
    /// </summary>
    public static string BuildDiscordPromo(PublishDraft draft)
    {
        var title = FirstNonEmpty(draft.SelectedTitle, draft.SuggestedTitles.FirstOrDefault(), "New Short");
        var hashtags = BuildHashtags(draft);
        var promo = new StringBuilder();
        promo.AppendLine("New Short is ready:");
        promo.AppendLine(title);
        promo.AppendLine();
        promo.AppendLine("Watch the final MP4 from the upload pack.");
        if (!string.IsNullOrWhiteSpace(hashtags)) { promo.AppendLine(); promo.AppendLine(hashtags); }
        return promo.ToString().Trim();
    }

    /// <summary>
    /// Each check emits one "[OK]" or "[WARN]" line. The video and thumbnail checks look at the
    /// packed copies, so they pass only if the export copied those files first. The caption check
    /// only asks whether a path was recorded. Title, description and tags are rebuilt from the
    /// draft, not read back from the written files.
    /// </summary>
    public static string BuildPlatformCheck(PublishDraft draft, PublishPackManifest manifest)
    {
        var sb = new StringBuilder();
        Append(sb, File.Exists(manifest.PackedVideoPath), "Final MP4 is in the upload pack", "Final MP4 is missing from the upload pack");
        Append(sb, Path.GetExtension(manifest.PackedVideoPath).Equals(".mp4", StringComparison.OrdinalIgnoreCase), "MP4 format", "Output is not an MP4 file");
        Append(sb, !string.IsNullOrWhiteSpace(manifest.CaptionsSrtPath) || !string.IsNullOrWhiteSpace(manifest.CaptionsVttPath), "Caption sidecar included", "No SRT/VTT sidecar found");
        Append(sb, BuildTitleOptions(draft).Count > 0, "Title ideas included", "No title ideas were generated");
        Append(sb, !string.IsNullOrWhiteSpace(BuildDescription(draft)), "Description included", "Description is empty");
        Append(sb, BuildTags(draft).Count > 0, "Tags included", "Tags are empty");
        Append(sb, !string.IsNullOrWhiteSpace(manifest.RecommendedThumbnailPath) && File.Exists(manifest.RecommendedThumbnailPath), "Thumbnail candidate included", "No thumbnail candidate could be created");
        // The exporter's fixed packed name "final_youtube_shorts.mp4" has only letters,
        // underscores and a dot, so this check passes for it.
        Append(sb, IsSafeFileName(Path.GetFileName(manifest.PackedVideoPath)), "Filename is upload-safe", "Filename contains characters that may be annoying on some platforms");
        sb.AppendLine();
        sb.AppendLine("Note: This is a local checklist. Platforms can still apply their own checks after upload.");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The Created line uses the local clock at build time rather than manifest.CreatedUtc. The
    /// size is read from the packed video and shows as "unknown" if that file is absent.
    /// </summary>
    public static string BuildRenderReport(PublishDraft draft, PublishPackManifest manifest)
    {
        var fileInfo = File.Exists(manifest.PackedVideoPath) ? new FileInfo(manifest.PackedVideoPath) : null;
        var sb = new StringBuilder();
        sb.AppendLine("Ready to post report");
        sb.AppendLine($"Created: {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"Short style: {FirstNonEmpty(draft.TemplateDisplayName, "Story Short")}");
        sb.AppendLine($"Video: {Path.GetFileName(manifest.PackedVideoPath)}");
        sb.AppendLine($"Size: {(fileInfo is null ? "unknown" : FormatBytes(fileInfo.Length))}");
        sb.AppendLine($"Captions: {(!string.IsNullOrWhiteSpace(manifest.CaptionsSrtPath) || !string.IsNullOrWhiteSpace(manifest.CaptionsVttPath) ? "sidecar included" : "not found")}");
        sb.AppendLine($"Thumbnail candidates: {manifest.ThumbnailCandidatePaths.Count}");
        sb.AppendLine($"Upload pack: {manifest.RootPath}");
        return sb.ToString().TrimEnd();
    }

    public static string BuildRecipeSummary(PublishDraft draft)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Short setup summary");
        sb.AppendLine($"Style: {FirstNonEmpty(draft.TemplateDisplayName, "Story Short")}");
        sb.AppendLine($"Template key: {FirstNonEmpty(draft.TemplateKey, "story")}");
        sb.AppendLine($"Visibility draft: {FirstNonEmpty(draft.SelectedVisibility, "private")}");
        sb.AppendLine($"Captions upload: {(draft.UploadCaptions ? "on" : "off")}");
        sb.AppendLine();
        sb.AppendLine("Use this as a starting point when you make another Short like this.");
        return sb.ToString().TrimEnd();
    }

    public static string BuildUploadNotes(PublishDraft draft)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Upload notes");
        sb.AppendLine("1. Watch the first seconds before posting.");
        sb.AppendLine("2. Pick the title that best matches your channel tone.");
        sb.AppendLine("3. Use only tags that actually fit the Short.");
        sb.AppendLine("4. Check captions on mobile if the Short has important spoken lines.");
        sb.AppendLine("5. Mark the pack as posted in your own workflow after upload.");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Because ?? only catches null, a null path prints "not found" while an empty string prints an
    /// empty value.
    /// </summary>
    public static string BuildSourceManifest(PublishDraft draft)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Source files used for this upload pack");
        sb.AppendLine($"Rendered video: {draft.OutputVideoPath}");
        sb.AppendLine($"SRT captions: {draft.CaptionsPath ?? "not found"}");
        sb.AppendLine($"VTT captions: {draft.VttCaptionsPath ?? "not found"}");
        sb.AppendLine($"Thumbnail source: {draft.ThumbnailPath ?? "not found"}");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The existence checks reflect the moment this runs, which during export is before the creator
    /// pack and JSON files are written.
    /// </summary>
    public static string BuildDiagnosticsLight(PublishDraft draft, PublishPackManifest manifest)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Light diagnostics");
        sb.AppendLine($"DraftId: {draft.DraftId}");
        sb.AppendLine($"CardId: {draft.CardId}");
        sb.AppendLine($"PackId: {manifest.PackId}");
        sb.AppendLine($"CreatedUtc: {manifest.CreatedUtc:o}");
        sb.AppendLine($"Output exists: {File.Exists(draft.OutputVideoPath)}");
        sb.AppendLine($"Pack root exists: {Directory.Exists(manifest.RootPath)}");
        return sb.ToString().TrimEnd();
    }

    private static void Add(List<string> list, string value)
    {
        // Normalizes and caps the value before the blank check, so whitespace-only suggestions are
        // dropped.
        value = TrimTitle(NormalizeLine(value));
        if (!string.IsNullOrWhiteSpace(value)) list.Add(value);
    }

    /// <summary>
    /// Collapses every whitespace run, including tabs and line breaks, to one space; null becomes
    /// empty.
    /// </summary>
    private static string NormalizeLine(string value)
        => Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();

    private static string NormalizeTag(string value)
    {
        value = NormalizeLine(value).Trim('#');
        // Only ASCII letters, digits, space, underscore and hyphen survive: "#Café Noir!" loses
        // its leading '#', then 'é' and '!', leaving "Caf Noir".
        value = Regex.Replace(value, @"[^A-Za-z0-9 _-]+", string.Empty).Trim();
        return value;
    }

    private static string NormalizeHashtag(string value)
    {
        value = NormalizeTag(value);
        // Continuing the example, "Caf Noir" becomes "#CafNoir"; letter case is preserved.
        value = Regex.Replace(value, @"[\s_-]+", string.Empty);
        return string.IsNullOrWhiteSpace(value) ? string.Empty : "#" + value;
    }

    private static string TrimTitle(string value)
    {
        value = NormalizeLine(value);
        // Titles longer than 95 characters keep their first 95, minus trailing spaces, plus "...",
        // so a result is at most 98 characters.
        return value.Length <= 95 ? value : value[..95].TrimEnd() + "...";
    }

    private static string StripCommonPrefixes(string value)
    {
        // Removes at most one leading prefix, and only when whitespace follows it. "Did you know?
        // Cats" gives "Cats", while "Top picks:" on its own is unchanged. An empty result becomes
        // "this Short".
        value = Regex.Replace(value, @"^(did you know\??|top picks:|the story of)\s+", string.Empty, RegexOptions.IgnoreCase).Trim();
        return string.IsNullOrWhiteSpace(value) ? "this Short" : value;
    }

    /// <summary>
    /// Returns the first value that is neither null nor whitespace, trimmed, or an empty string
    /// when none qualifies.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;

    private static void Append(StringBuilder sb, bool ok, string good, string warn)
        => sb.AppendLine(ok ? "[OK] " + good : "[WARN] " + warn);

    /// <summary>
    /// Accepts any Unicode letter or digit plus '.', '_' and '-'; a single space makes the name
    /// fail.
    /// </summary>
    private static bool IsSafeFileName(string name)
        => !string.IsNullOrWhiteSpace(name) && name.All(c => char.IsLetterOrDigit(c) || c is '.' or '_' or '-');

    /// <summary>
    /// Steps by 1024 and formats one decimal in the current culture: 5,400,000 bytes is about 5.149
    /// MB (5,400,000 / 1,048,576), shown as "5.1 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024d).ToString("0.0") + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / 1024d / 1024d).ToString("0.0") + " MB";
        return (bytes / 1024d / 1024d / 1024d).ToString("0.0") + " GB";
    }
}

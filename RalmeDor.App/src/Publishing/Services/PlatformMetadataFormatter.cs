using System;
using System.Text;
using RalmeDor.App.Publishing.Models;

namespace RalmeDor.App.Publishing.Services;

/// <summary>
/// Builds platform-specific post text from a draft.
/// </summary>
public static class PlatformMetadataFormatter
{
    /// <summary>
    /// TikTok's caption limit in characters.
    /// </summary>
    public const int TikTokCaptionMaxLength = 2200;

    /// <summary>
    /// Title line, then the hashtags built from the draft's tags; cut to the TikTok limit.
    /// </summary>
    public static string BuildTikTokCaption(PublishDraft draft)
    {
        if (draft is null) throw new ArgumentNullException(nameof(draft));
        var sb = new StringBuilder();
        var title = draft.SelectedTitle?.Trim();
        if (!string.IsNullOrWhiteSpace(title))
            sb.Append(title);
        var hashtags = PublishPackTextBuilder.BuildHashtags(draft);
        if (!string.IsNullOrWhiteSpace(hashtags))
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(hashtags);
        }
        var caption = sb.ToString();
        return caption.Length <= TikTokCaptionMaxLength ? caption : caption[..TikTokCaptionMaxLength].TrimEnd();
    }
}

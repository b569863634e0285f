/*
 * Data shape for one update manifest read from JSON. Each property is bound to a camelCase key,
 * and every string defaults to empty when its key is absent. Two helpers derive values from it:
 * whether the download link is usable, and a short multi-line what's-new text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RalmeDor.App.Features.Updates;

public sealed class UpdateManifest
{
    [JsonPropertyName("latestVersion")]
    public string LatestVersion { get; set; } = string.Empty;

    [JsonPropertyName("releaseDate")]
    public string ReleaseDate { get; set; } = string.Empty;

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;

    [JsonPropertyName("changelogUrl")]
    public string ChangelogUrl { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("summary")]
    public string Summary { get; set; } = string.Empty;

    [JsonPropertyName("changes")]
    public List<string> Changes { get; set; } = new();

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    /// <summary>
    /// Not serialized. True only for an absolute http or https DownloadUrl, so empty or relative
    /// values give false.
    /// </summary>
    [JsonIgnore]
    public bool HasUsableDownload =>
        Uri.TryCreate(DownloadUrl, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    public string BuildWhatsNewSummary(int maxItems = 3)
    {
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(Summary))
        {
            lines.Add(Summary.Trim());
        }

        // Blank changes are filtered out before Take, so they do not use up slots, and a maxItems
        // below 1 still shows one item. Example: maxItems 0 with changes "", "Fix A" and "Fix B"
        // adds only "• Fix A".
        foreach (var change in Changes.Where(c => !string.IsNullOrWhiteSpace(c)).Take(Math.Max(1, maxItems)))
        {
            lines.Add("• " + change.Trim());
        }

        return lines.Count == 0
            ? "A new Early Access ZIP is available."
            : string.Join(Environment.NewLine, lines);
    }
}

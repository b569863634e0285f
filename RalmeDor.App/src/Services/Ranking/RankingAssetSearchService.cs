/*
 * Finds a downloadable image for a ranking slot by building a prioritised list of text queries and
 * trying each one against Wikimedia Commons, then Openverse, until a candidate downloads.
 * SearchAndDownloadAsync runs the loop: BuildQueries supplies the queries, each Try method returns
 * its first usable hit or null, and DownloadAsync saves the hit under a per-card temp folder. All
 * requests share one static HttpClient. Failures come back as a result with Success false and an
 * ErrorMessage. Errors raised by the search requests themselves are not caught here and reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Obdemex.Models.Ranking;
using Serilog;

namespace RalmeDor.App.Services.Ranking;

public sealed class RankingAssetSearchService
{
    /// <summary>
    /// Shared by every instance so connections are reused; its 20-second timeout applies to both
    /// search and download requests.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    private static readonly ILogger Log = Serilog.Log.ForContext<RankingAssetSearchService>();

    public async Task<RankingAssetSearchResult> SearchAndDownloadAsync(
        Guid cardId,
        RankingSlot slot,
        string topic,
        string styleHint,
        CancellationToken ct)
    {
        if (slot == null)
        {
            throw new ArgumentNullException(nameof(slot));
        }

        var queries = BuildQueries(slot, topic, styleHint)
            .ToList();

        if (queries.Count == 0)
        {
            return new RankingAssetSearchResult
            {
                Success = false,
                ErrorMessage = "No usable asset query could be built."
            };
        }

        foreach (var query in queries)
        {
            ct.ThrowIfCancellationRequested();

            // Openverse is queried only when Wikimedia gives no usable candidate for this same
            // query.
            var candidate = await TrySearchWikimediaAsync(query, ct).ConfigureAwait(false);
            candidate ??= await TrySearchOpenverseAsync(query, ct).ConfigureAwait(false);

            if (candidate == null)
            {
                continue;
            }

            // A failed download is logged and the loop moves on to the next query, so one broken
            // image URL does not end the search.
            try
            {
                var localPath = await DownloadAsync(
                    cardId,
                    slot.SlotId,
                    candidate.Url,
                    ct).ConfigureAwait(false);

                // SearchQuery reports which query won, so callers can tell whether the override or
                // a fallback produced the image.
                return new RankingAssetSearchResult
                {
                    Success = true,
                    LocalPath = localPath,
                    Attribution = candidate.Attribution,
                    SearchQuery = query
                };
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[RC_ASSET_DOWNLOAD_FAIL] Query={Query} Url={Url}", query, candidate.Url);
            }
        }

        return new RankingAssetSearchResult
        {
            Success = false,
            ErrorMessage = "No image candidate could be downloaded."
        };
    }

    /// <summary>
    /// The order sets priority: override, automatic query, title plus topic, title, title plus
    /// style, then topic alone. Blank parts are dropped and case-insensitive duplicates skipped.
    /// Example: title "Ferrari", topic "cars", style "neon" and no other queries yield "Ferrari
    /// cars", "Ferrari", "Ferrari neon", "cars".
    /// </summary>
    private static IEnumerable<string> BuildQueries(RankingSlot slot, string topic, string styleHint)
    {
        var list = new List<string>();

        static void add(string? text, List<string> bag)
        {
            var clean = (text ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(clean) && !bag.Contains(clean, StringComparer.OrdinalIgnoreCase))
            {
                bag.Add(clean);
            }
        }

        add(slot.QueryOverrideText, list);
        add(slot.AutoAssetQuery, list);

        if (!string.IsNullOrWhiteSpace(slot.OptionalTitle) && !string.IsNullOrWhiteSpace(topic))
        {
            add(slot.OptionalTitle + " " + topic, list);
        }

        add(slot.OptionalTitle, list);

        if (!string.IsNullOrWhiteSpace(styleHint) && !string.IsNullOrWhiteSpace(slot.OptionalTitle))
        {
            add(slot.OptionalTitle + " " + styleHint, list);
        }

        add(topic, list);
        return list;
    }

    private static HttpClient CreateClient()
    {
        var http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        http.DefaultRequestHeaders.UserAgent.ParseAdd("RalmeDor-Ranking/1.0");
        return http;
    }

    private async Task<Candidate?> TrySearchWikimediaAsync(string query, CancellationToken ct)
    {
        var url = "https://commons.wikimedia.org/w/api.php?action=query&generator=search&gsrnamespace=6&gsrlimit=8&prop=imageinfo&iiprop=url&iiurlwidth=1280&format=json&origin=*&gsrsearch=" +
                  Uri.EscapeDataString(query);

        await using var stream = await Http.GetStreamAsync(url, ct).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);

        if (!doc.RootElement.TryGetProperty("query", out var queryNode) ||
            !queryNode.TryGetProperty("pages", out var pages))
        {
            return null;
        }

        // Pages are taken in the order the response lists them. The first page whose first
        // imageinfo entry has a non-blank url wins, and its title feeds the attribution.
        foreach (var page in pages.EnumerateObject())
        {
            var pageObj = page.Value;
            if (!pageObj.TryGetProperty("imageinfo", out var infoArr) ||
                infoArr.GetArrayLength() == 0)
            {
                continue;
            }

            var info = infoArr[0];
            if (!info.TryGetProperty("url", out var urlNode))
            {
                continue;
            }

            // GetString on a JSON null returns null, which is mapped to empty here so the blank
            // check skips it.
            var imageUrl = urlNode.GetString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                continue;
            }

            var title = pageObj.TryGetProperty("title", out var titleNode)
                ? titleNode.GetString() ?? "Wikimedia Commons"
                : "Wikimedia Commons";

            return new Candidate
            {
                Url = imageUrl,
                Attribution = $"{title} • Wikimedia Commons"
            };
        }

        return null;
    }

    private async Task<Candidate?> TrySearchOpenverseAsync(string query, CancellationToken ct)
    {
        var url = "https://api.openverse.org/v1/images/?page_size=8&q=" + Uri.EscapeDataString(query);

        await using var stream = await Http.GetStreamAsync(url, ct).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);

        if (!doc.RootElement.TryGetProperty("results", out var results))
        {
            return null;
        }

        foreach (var node in results.EnumerateArray())
        {
            // Prefers the full image url and uses the thumbnail only when url is missing or blank.
            string? imageUrl = null;
            if (node.TryGetProperty("url", out var urlNode))
            {
                imageUrl = urlNode.GetString();
            }

            if (string.IsNullOrWhiteSpace(imageUrl) && node.TryGetProperty("thumbnail", out var thumbNode))
            {
                imageUrl = thumbNode.GetString();
            }

            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                continue;
            }

            var creator = node.TryGetProperty("creator", out var creatorNode) ? creatorNode.GetString() : null;
            var license = node.TryGetProperty("license", out var licenseNode) ? licenseNode.GetString() : null;
            // "Openverse" is used only when the source property is absent; a source that is
            // present but null is dropped by the filter below. Example: only license "by" and no
            // source property gives "by • Openverse".
            var source = node.TryGetProperty("source", out var sourceNode) ? sourceNode.GetString() : "Openverse";
            var attribution = string.Join(" • ", new[] { creator, license, source }.Where(x => !string.IsNullOrWhiteSpace(x)));

            return new Candidate
            {
                Url = imageUrl,
                Attribution = string.IsNullOrWhiteSpace(attribution) ? "Openverse" : attribution
            };
        }

        return null;
    }

    /// <summary>
    /// Files are saved as temp/RalmeDor/RankingAssets/&lt;card id&gt;/&lt;slot id&gt;&lt;ext&gt;,
    /// with each id written as 32 hex digits without hyphens. A later download for the same slot
    /// with the same extension therefore replaces the earlier file.
    /// </summary>
    private async Task<string> DownloadAsync(Guid cardId, Guid slotId, string assetUrl, CancellationToken ct)
    {
        var dir = Path.Combine(Path.GetTempPath(), "RalmeDor", "RankingAssets", cardId.ToString("N"));
        Directory.CreateDirectory(dir);

        // ResponseHeadersRead lets the body stream straight into the file instead of being
        // buffered in memory. A non-success status throws, and the query loop catches it.
        using var response = await Http.GetAsync(assetUrl, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var ext = GuessExtension(assetUrl, response.Content.Headers.ContentType?.MediaType);
        var path = Path.Combine(dir, $"{slotId:N}{ext}");

        await using var fs = File.Create(path);
        await response.Content.CopyToAsync(fs, ct).ConfigureAwait(false);
        return path;
    }

    private static string GuessExtension(string url, string? contentType)
    {
        // Uses the URL path's extension when it is at most five characters including the dot, so
        // ".jpeg" passes and case is kept (".PNG" stays ".PNG"). Otherwise the content type
        // decides, with ".jpg" for any type not listed.
        var fromPath = Path.GetExtension(new Uri(url).AbsolutePath);
        if (!string.IsNullOrWhiteSpace(fromPath) && fromPath.Length <= 5)
        {
            return fromPath;
        }

        return (contentType ?? string.Empty).ToLowerInvariant() switch
        {
            "image/png" => ".png",
            "image/webp" => ".webp",
            "image/bmp" => ".bmp",
            _ => ".jpg"
        };
    }

    /// <summary>
    /// Returned for every outcome that is not an exception; on failure only ErrorMessage is filled
    /// and the other strings stay empty.
    /// </summary>
    public sealed class RankingAssetSearchResult
    {
        public bool Success { get; init; }
        public string LocalPath { get; init; } = string.Empty;
        public string Attribution { get; init; } = string.Empty;
        public string SearchQuery { get; init; } = string.Empty;
        public string ErrorMessage { get; init; } = string.Empty;
    }

    private sealed class Candidate
    {
        public string Url { get; init; } = string.Empty;
        public string Attribution { get; init; } = string.Empty;
    }
}

/*
 * Fetches up to ten voices from the voice service and turns each JSON entry into a display-ready
 * option for a dropdown. LoadTopVoicesAsync builds both endpoint addresses from the configured
 * base address. It sends one authenticated client to the search endpoint first, and to the plain
 * voices endpoint only when search yields no voices. TryLoadFromEndpointAsync parses the response
 * body and hands each element to MapVoice. MapVoice reads fields through GetString and ReadLabels
 * and composes the language and use-case summaries. ElevenLabsVoiceOption formats those strings
 * for display and substitutes placeholders for empty fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Services;
using Serilog;

namespace RalmeDor.App.Services.ElevenLabs;

/// <summary>
/// Loads a small top-10 ElevenLabs voice catalog for the UI.
/// This is intentionally a curated "smart dropdown" source, not a full voice library browser.
///
/// First tries ElevenLabs Voice Search:
///   GET {ElevenLabsApiBaseUrl}/v1/voices/search?page_size=10
///
/// If search returns nothing or fails, falls back to:
///   GET {ElevenLabsApiBaseUrl}/v1/voices
///
/// The base address comes from the settings, as for the text-to-speech requests.
/// </summary>
public sealed class ElevenLabsVoiceCatalogService
{
    private static readonly ILogger Logger = Log.ForContext<ElevenLabsVoiceCatalogService>();
    private const string DefaultBaseUrl = "https://api.elevenlabs.io";

    public async Task<IReadOnlyList<ElevenLabsVoiceOption>> LoadTopVoicesAsync(
        string apiKey,
        int limit = 10,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new ArgumentException("ElevenLabs API key is missing.", nameof(apiKey));

        // The limit is clamped to 1..10, so 0 becomes 1 and 25 becomes 10. The search query always
        // asks for page_size=10, and the cut to the limit happens while reading the results.
        var safeLimit = Math.Clamp(limit, 1, 10);
        var configured = SettingsService.Current?.ElevenLabsApiBaseUrl;
        // A null or blank setting falls back to the default. Trimming trailing slashes and then
        // adding exactly one keeps the relative paths below appended to the base. With a base
        // ending in /api and no slash, Uri would resolve v1/voices by replacing the api segment.
        var baseUri = new Uri((string.IsNullOrWhiteSpace(configured) ? DefaultBaseUrl : configured.Trim()).TrimEnd('/') + "/");
        var searchVoicesUri = new Uri(baseUri, "v1/voices/search?page_size=10");
        var legacyVoicesUri = new Uri(baseUri, "v1/voices");
        // The client is created per call and disposed at the end. The 18-second timeout applies to
        // each of the up to two requests.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(18) };
        // The trimmed key goes in the xi-api-key header of both requests.
        client.DefaultRequestHeaders.Add("xi-api-key", apiKey.Trim());

        var searchResults = await TryLoadFromEndpointAsync(client, searchVoicesUri, safeLimit, cancellationToken)
            .ConfigureAwait(false);

        // An empty list here covers several cases: an HTTP error status, an empty body, an
        // unrecognised JSON shape, or no entry with a voice id. Each of them triggers the
        // fallback. Exceptions from the network, a timeout or malformed JSON are not caught here,
        // so they propagate and the fallback is skipped.
        if (searchResults.Count > 0)
            return searchResults;

        Logger.Information("[ELEVENLABS_VOICE_CATALOG_FALLBACK] Search endpoint returned no voices. Trying legacy voices endpoint.");

        return await TryLoadFromEndpointAsync(client, legacyVoicesUri, safeLimit, cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task<IReadOnlyList<ElevenLabsVoiceOption>> TryLoadFromEndpointAsync(
        HttpClient client,
        Uri endpoint,
        int limit,
        CancellationToken cancellationToken)
    {
        using var response = await client.GetAsync(endpoint, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that its length can be logged on failure.
        // Only the length is logged, not the content.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            Logger.Warning(
                "[ELEVENLABS_VOICE_CATALOG_HTTP_FAIL] Endpoint={Endpoint} Status={StatusCode} BodyLength={BodyLength}",
                endpoint,
                (int)response.StatusCode,
                body?.Length ?? 0);
            return Array.Empty<ElevenLabsVoiceOption>();
        }

        if (string.IsNullOrWhiteSpace(body))
            return Array.Empty<ElevenLabsVoiceOption>();

        using var document = JsonDocument.Parse(body);
        // Both an object with a voices array and a bare top-level array are accepted. Any other
        // shape yields no voices.
        if (!TryGetVoicesArray(document.RootElement, out var voicesElement))
            return Array.Empty<ElevenLabsVoiceOption>();

        var results = new List<ElevenLabsVoiceOption>();

        foreach (var voiceElement in voicesElement.EnumerateArray())
        {
            var option = MapVoice(voiceElement);
            // Entries without a voice id are dropped and do not count toward the limit. The loop
            // stops as soon as limit options have been kept.
            if (!string.IsNullOrWhiteSpace(option.VoiceId))
                results.Add(option);

            if (results.Count >= limit)
                break;
        }

        return results;
    }

    private static bool TryGetVoicesArray(JsonElement root, out JsonElement voicesElement)
    {
        voicesElement = default;

        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("voices", out var voices) && voices.ValueKind == JsonValueKind.Array)
        {
            voicesElement = voices;
            return true;
        }

        if (root.ValueKind == JsonValueKind.Array)
        {
            voicesElement = root;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Missing or non-string fields become empty strings through GetString, so no option property
    /// is null. The use-case summary receives the full description, while Description itself is cut
    /// to 220 characters.
    /// </summary>
    private static ElevenLabsVoiceOption MapVoice(JsonElement voiceElement)
    {
        var voiceId = GetString(voiceElement, "voice_id");
        var name = GetString(voiceElement, "name");
        var description = GetString(voiceElement, "description");
        var previewUrl = GetString(voiceElement, "preview_url");
        var labels = ReadLabels(voiceElement);

        return new ElevenLabsVoiceOption
        {
            VoiceId = voiceId,
            Name = name,
            Description = Shorten(description, 220),
            PreviewUrl = previewUrl,
            LanguageSummary = BuildLanguageSummary(voiceElement, labels),
            UseCaseSummary = BuildUseCaseSummary(voiceElement, labels, description)
        };
    }

    private static Dictionary<string, string> ReadLabels(JsonElement voiceElement)
    {
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Absent labels, or labels that are not a JSON object, yield an empty map. Non-string and
        // blank values are skipped. Because the map ignores key case, Language and language count
        // as one key, and the later value wins.
        if (!voiceElement.TryGetProperty("labels", out var labelsElement) || labelsElement.ValueKind != JsonValueKind.Object)
            return labels;

        foreach (var property in labelsElement.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.String)
                continue;

            var value = property.Value.GetString();
            if (!string.IsNullOrWhiteSpace(value))
                labels[property.Name] = value.Trim();
        }

        return labels;
    }

    private static string BuildLanguageSummary(JsonElement voiceElement, IReadOnlyDictionary<string, string> labels)
    {
        var verifiedLanguages = ReadVerifiedLanguages(voiceElement);
        if (verifiedLanguages.Count > 0)
            return string.Join(", ", verifiedLanguages.Take(2));

        var pieces = new List<string>();
        AddLabel(pieces, labels, "language");
        AddLabel(pieces, labels, "accent");
        AddLabel(pieces, labels, "locale");

        if (pieces.Count == 0)
            return "Language not listed";

        // Label values are joined in language, accent, locale order, with case-insensitive
        // duplicates removed. For example, language=English with locale=english yields just
        // English.
        return string.Join(" / ", pieces.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    private static List<string> ReadVerifiedLanguages(JsonElement voiceElement)
    {
        var results = new List<string>();

        if (!voiceElement.TryGetProperty("verified_languages", out var verifiedLanguages) ||
            verifiedLanguages.ValueKind != JsonValueKind.Array)
        {
            return results;
        }

        foreach (var item in verifiedLanguages.EnumerateArray())
        {
            // Each entry uses the first non-empty value of language, locale or name. The accent is
            // appended after a slash when present, and an entry with neither a language nor an
            // accent is skipped.
            var language = FirstNonEmpty(GetString(item, "language"), GetString(item, "locale"), GetString(item, "name"));
            var accent = GetString(item, "accent");
            var summary = string.IsNullOrWhiteSpace(accent) ? language : language + " / " + accent;

            if (!string.IsNullOrWhiteSpace(summary))
                results.Add(summary.Trim());
        }

        return results;
    }

    private static string BuildUseCaseSummary(JsonElement voiceElement, IReadOnlyDictionary<string, string> labels, string description)
    {
        var pieces = new List<string>();
        // Both the underscore and the space spelling of the use-case key are tried. The
        // case-insensitive map also matches differently cased keys.
        AddLabel(pieces, labels, "use_case");
        AddLabel(pieces, labels, "use case");
        AddLabel(pieces, labels, "descriptive");
        AddLabel(pieces, labels, "style");
        AddLabel(pieces, labels, "gender");
        AddLabel(pieces, labels, "age");

        // The category, when present, goes last. Duplicates are removed case-insensitively and the
        // result is cut to 150 characters. With no pieces at all, the description stands in, also
        // cut to 150.
        var category = GetString(voiceElement, "category");
        if (!string.IsNullOrWhiteSpace(category))
            pieces.Add(category);

        if (pieces.Count == 0)
            return Shorten(description, 150);

        return Shorten(string.Join(" • ", pieces.Distinct(StringComparer.OrdinalIgnoreCase)), 150);
    }

    private static void AddLabel(List<string> parts, IReadOnlyDictionary<string, string> labels, string key)
    {
        if (labels.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            parts.Add(value.Trim());
    }

    private static string GetString(JsonElement element, string propertyName)
    {
        // Non-object elements, missing properties and non-string values such as numbers or null
        // all return an empty string, never null.
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String)
            return value.GetString()?.Trim() ?? string.Empty;

        return string.Empty;
    }

    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return string.Empty;
    }

    private static string Shorten(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var trimmed = value.Trim();
        if (trimmed.Length <= maxLength)
            return trimmed;

        // The result is exactly maxLength characters including the ellipsis. For example, a
        // 230-character text with a limit of 220 keeps 219 characters plus the ellipsis. Math.Max
        // stops a limit of 0 from giving Substring a negative length.
        return trimmed.Substring(0, Math.Max(0, maxLength - 1)) + "…";
    }
}

/// <summary>
/// UI-safe voice option used by the dropdown.
/// </summary>
public sealed class ElevenLabsVoiceOption
{
    public string VoiceId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string LanguageSummary { get; init; } = string.Empty;
    public string UseCaseSummary { get; init; } = string.Empty;
    public string PreviewUrl { get; init; } = string.Empty;

    public string DisplayName
    {
        get
        {
            var name = string.IsNullOrWhiteSpace(Name) ? "Unnamed voice" : Name.Trim();
            var language = string.IsNullOrWhiteSpace(LanguageSummary) ? "language not listed" : LanguageSummary.Trim();
            // Blank values get placeholders. For example, name Calm with language English gives
            // "Calm  •  English", with two spaces on each side of the bullet.
            return $"{name}  •  {language}";
        }
    }

    public string Details
    {
        get
        {
            var id = string.IsNullOrWhiteSpace(VoiceId) ? "unknown" : VoiceId.Trim();
            var useCase = string.IsNullOrWhiteSpace(UseCaseSummary) ? "No use-case hint available from ElevenLabs." : UseCaseSummary.Trim();
            // The description line is appended only when non-blank; otherwise Details ends at the
            // voice ID.
            var descriptionPart = string.IsNullOrWhiteSpace(Description) ? string.Empty : "\n" + Description.Trim();

            return $"Best for: {useCase}\nVoice ID: {id}{descriptionPart}";
        }
    }

    /// <summary>
    /// Controls that render items through ToString show the same text as DisplayName.
    /// </summary>
    public override string ToString() => DisplayName;
}

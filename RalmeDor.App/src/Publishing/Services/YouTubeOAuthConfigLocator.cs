/*
 * Finds and imports the Google OAuth desktop client file used for YouTube sign-in. LoadAsync
 * checks three paths in order: the imported file under local app data first, then two files beside
 * the executable. It returns the client id and secret of the first file that exists, or null if
 * none does. ImportAsync and ImportRawJsonAsync both write to that first path, so an imported file
 * overrides any file beside the executable.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Serilog;
using RalmeDor.App.Publishing.Models;

namespace RalmeDor.App.Publishing.Services;

public sealed class YouTubeOAuthConfigLocator
{
    private static readonly string PublishRoot =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "RalmeDor", "publish");
    private static readonly string PreferredPath = Path.Combine(PublishRoot, "google-oauth-client.json");
    private static readonly string FallbackPath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "youtube_oauth_client.json");
    private static readonly string PythonStyleFallbackPath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "client_id.json");

    public string PreferredConfigPath => PreferredPath;

    public bool HasAnyConfig() => File.Exists(PreferredPath) || File.Exists(FallbackPath) || File.Exists(PythonStyleFallbackPath);

    /// <summary>
    /// Only existence picks the file, so an invalid preferred file is parsed and throws rather than
    /// falling back to the next one. Missing fields become empty strings, which ConnectAsync
    /// rejects.
    /// </summary>
    public async Task<YouTubeOAuthClientConfig?> LoadAsync(CancellationToken ct)
    {
        string? source = null;
        if (File.Exists(PreferredPath))
            source = PreferredPath;
        else if (File.Exists(FallbackPath))
            source = FallbackPath;
        else if (File.Exists(PythonStyleFallbackPath))
            source = PythonStyleFallbackPath;

        if (string.IsNullOrWhiteSpace(source))
            return null;

        await using var stream = File.OpenRead(source);
        var parsed = GoogleClientSecrets.FromStream(stream);
        return new YouTubeOAuthClientConfig
        {
            ClientId = parsed.Secrets.ClientId ?? string.Empty,
            ClientSecret = parsed.Secrets.ClientSecret ?? string.Empty
        };
    }

    /// <summary>
    /// Parses the file first and rejects it without a client id and secret, before File.Create can
    /// overwrite an already imported file; the file is then reopened and copied byte for byte.
    /// </summary>
    public async Task<string> ImportAsync(string sourceFile, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(sourceFile) || !File.Exists(sourceFile))
            throw new FileNotFoundException("Google connection file not found.", sourceFile);

        Directory.CreateDirectory(PublishRoot);
        await using (var source = File.OpenRead(sourceFile))
        {
            var parsed = GoogleClientSecrets.FromStream(source);
            if (string.IsNullOrWhiteSpace(parsed.Secrets.ClientId)
                || string.IsNullOrWhiteSpace(parsed.Secrets.ClientSecret))
            {
                throw new InvalidOperationException("The selected file is not a valid Google desktop app file.");
            }
        }

        await using var input = File.OpenRead(sourceFile);
        await using var output = File.Create(PreferredPath);
        await input.CopyToAsync(output, ct).ConfigureAwait(false);
        Log.Information("[PUBLISH_GOOGLE_CONFIG_IMPORTED] Path={Path}", PreferredPath);
        return PreferredPath;
    }

    /// <summary>
    /// Stores pasted JSON as it stands; malformed text makes the deserializer throw, but unlike
    /// ImportAsync the client id and secret are not checked.
    /// </summary>
    public async Task<string> ImportRawJsonAsync(string rawJson, CancellationToken ct)
    {
        Directory.CreateDirectory(PublishRoot);
        // Validate shape before persisting.
        var parsed = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(rawJson);
        if (parsed.ValueKind == System.Text.Json.JsonValueKind.Undefined)
            throw new InvalidOperationException("Invalid Google connection file content.");
        await File.WriteAllTextAsync(PreferredPath, rawJson, ct).ConfigureAwait(false);
        Log.Information("[PUBLISH_GOOGLE_CONFIG_IMPORTED_RAW] Path={Path}", PreferredPath);
        return PreferredPath;
    }
}

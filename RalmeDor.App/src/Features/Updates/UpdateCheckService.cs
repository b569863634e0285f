/*
 * Runs one update check from start to finish. CheckAsync reads the current version and the
 * settings, builds a deduplicated list from the configured URL and the two built-in ones, and
 * passes it to LoadBestManifestAsync. That method fetches each URL in turn through
 * TryLoadManifestAsync, which turns HTTP, JSON and timeout failures into null, and keeps the
 * manifest with the highest LatestVersion. Only when some manifest loads does CheckAsync record
 * the check time and seen version and report whether that version is newer. Caller cancellation
 * and any other exception become a failed result rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using RalmeDor.Core.Services;

namespace RalmeDor.App.Features.Updates;

/// <summary>
/// Silent RalmeDor update check.
///
/// Loads the configured and built-in update manifests, selects the newest version
/// among them and records the result in the settings. Startup checks can be turned
/// off in the settings; forced checks always run.
/// </summary>
public sealed class UpdateCheckService
{
    /// <summary>
    /// Pairs a parsed manifest with the URL it came from, so the selected source can be logged.
    /// </summary>
    private sealed record ManifestCandidate(string Url, UpdateManifest Manifest);

    private const string PrimaryManifestUrl = "https://updates.example/update.json";
    private const string StratoManifestUrl  = "http://mirror.example/update.json";

    private static readonly ILogger Log =
        Serilog.Log.ForContext("Component", "EA.UpdateCheck");

    /// <summary>
    /// Used twice: as the HttpClient timeout and as the per-URL linked cancellation delay. Each
    /// request therefore gets about four seconds, and a check over three URLs takes roughly twelve
    /// at most.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Lets JSON keys match the attribute names whatever their letter case.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// A non-forced check, so a disabled startup setting makes it return Skipped.
    /// </summary>
    public Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
        => CheckAsync(forceCheck: false, ct: ct);

    public async Task<UpdateCheckResult> CheckAsync(bool forceCheck, CancellationToken ct = default)
    {
        var currentVersion = AppVersionInfo.CurrentVersion;
        var settings = SettingsService.Current;
        // Without settings there is nowhere to read the startup flag from or store the result, so
        // the check fails before any network work.
        if (settings is null)
        {
            return UpdateCheckResult.Failed("SettingsUnavailable", currentVersion);
        }

        if (!forceCheck && !settings.CheckForUpdatesOnStartup)
        {
            return UpdateCheckResult.Skipped("DisabledInSettings", currentVersion);
        }

        // The list is materialized once because it is iterated by the loader and also joined into
        // log lines. It is empty only if none of the three candidates is an absolute http or https
        // URL.
        var manifestUrls = ResolveManifestUrls(settings.UpdateManifestUrl).ToArray();
        if (manifestUrls.Length == 0)
        {
            return UpdateCheckResult.Skipped("ManifestUrlMissing", currentVersion);
        }

        try
        {
            // One client serves every URL of this check and is disposed when the try block ends.
            using var client = new HttpClient { Timeout = Timeout };
            var selectedManifest = await LoadBestManifestAsync(client, manifestUrls, ct).ConfigureAwait(false);
            if (selectedManifest is null)
            {
                Log.Information("[EA_UPDATE_CHECK_FAIL] Reason=ManifestUnavailable Urls={Urls}",
                    string.Join(";", manifestUrls));
                return UpdateCheckResult.Failed("ManifestUnavailable", currentVersion);
            }

            var manifest = selectedManifest.Manifest;
            // Compared against the running version after the best manifest is picked; equal
            // versions give UpToDate.
            var available = UpdateVersionComparer.IsNewer(manifest.LatestVersion, currentVersion);
            // The settings are updated on every successful load, whether or not the version is
            // newer. Failed, skipped and cancelled checks leave them untouched.
            settings.LastUpdateCheckUtc = DateTime.UtcNow;
            settings.LastSeenUpdateVersion = manifest.LatestVersion.Trim();
            settings.SaveAsync();

            Log.Information(
                "[EA_UPDATE_CHECK_OK] Current={CurrentVersion} Latest={LatestVersion} Available={Available} Url={Url} Forced={Forced}",
                currentVersion,
                manifest.LatestVersion,
                available,
                selectedManifest.Url,
                forceCheck);

            return new UpdateCheckResult
            {
                Succeeded = true,
                UpdateAvailable = available,
                Reason = available ? "UpdateAvailable" : "UpToDate",
                CurrentVersion = currentVersion,
                LatestVersion = manifest.LatestVersion.Trim(),
                Manifest = manifest,
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Reached only when the caller's token is cancelled; per-URL timeouts are handled
            // inside TryLoadManifestAsync instead.
            Log.Information("[EA_UPDATE_CHECK_CANCELLED]");
            return UpdateCheckResult.Failed("Cancelled", currentVersion);
        }
        catch (Exception ex)
        {
            // Any other exception, including one that escapes TryLoadManifestAsync, ends the whole
            // check and uses the exception type name as the reason.
            Log.Information(ex, "[EA_UPDATE_CHECK_FAIL] Urls={Urls}", string.Join(";", manifestUrls));
            return UpdateCheckResult.Failed(ex.GetType().Name, currentVersion);
        }
    }

    private static async Task<ManifestCandidate?> LoadBestManifestAsync(
        HttpClient client,
        IReadOnlyList<string> manifestUrls,
        CancellationToken ct)
    {
        // Stays null if every URL fails, which CheckAsync reports as ManifestUnavailable.
        ManifestCandidate? bestCandidate = null;

        foreach (var manifestUrl in manifestUrls)
        {
            // Checked between URLs so that a cancelled caller does not start the next request.
            ct.ThrowIfCancellationRequested();

            var candidate = await TryLoadManifestAsync(client, manifestUrl, ct).ConfigureAwait(false);
            if (candidate is null)
            {
                continue;
            }

            // IsNewer is strict, so on a tie the earlier URL is kept. Example: versions 1.4.0,
            // 1.4.0 and 1.5.0 in that order select the third, while 1.4.0 three times selects the
            // first.
            if (bestCandidate is null ||
                UpdateVersionComparer.IsNewer(candidate.Manifest.LatestVersion, bestCandidate.Manifest.LatestVersion))
            {
                bestCandidate = candidate;
            }
        }

        if (bestCandidate is not null)
        {
            Log.Information("[EA_UPDATE_MANIFEST_SELECTED] Url={Url} Latest={LatestVersion}",
                bestCandidate.Url,
                bestCandidate.Manifest.LatestVersion);
        }

        return bestCandidate;
    }

    private static async Task<ManifestCandidate?> TryLoadManifestAsync(
        HttpClient client,
        string url,
        CancellationToken ct)
    {
        try
        {
            // Linked to the caller's token, so either the caller or the four-second delay can
            // cancel this request; it is disposed after each URL.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(Timeout);

            // A non-success status is logged with its numeric code and returns null, so the loop
            // moves on to the next URL.
            using var response = await client.GetAsync(url, timeoutCts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Log.Information("[EA_UPDATE_CHECK_HTTP_FAIL] Status={StatusCode} Url={Url}",
                    (int)response.StatusCode, url);
                return null;
            }

            var raw = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(raw, ManifestJsonOptions);
            // A manifest without a version cannot be compared, so it is dropped; JSON text that is
            // literally null also deserializes to null here.
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.LatestVersion))
            {
                Log.Information("[EA_UPDATE_MANIFEST_INVALID] Url={Url}", url);
                return null;
            }

            // Trimmed here so that later comparisons, log lines and settings all see the bare
            // version.
            manifest.LatestVersion = manifest.LatestVersion.Trim();
            Log.Information("[EA_UPDATE_MANIFEST_LOADED] Url={Url} Latest={LatestVersion}",
                url,
                manifest.LatestVersion);

            return new ManifestCandidate(url, manifest);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter catches timeouts, whether from timeoutCts or from HttpClient.Timeout, and
            // lets caller cancellation propagate to CheckAsync.
            Log.Information("[EA_UPDATE_CHECK_TIMEOUT] Url={Url}", url);
            return null;
        }
        catch (HttpRequestException httpEx)
        {
            // Network-level failures return null so that the next URL is still tried.
            Log.Information(httpEx, "[EA_UPDATE_MANIFEST_LOAD_FAIL] Url={Url}", url);
            return null;
        }
        catch (JsonException jsonEx)
        {
            Log.Information(jsonEx, "[EA_UPDATE_MANIFEST_JSON_FAIL] Url={Url}", url);
            return null;
        }
    }

    private static IEnumerable<string> ResolveManifestUrls(string configuredUrl)
    {
        // The order matters: the configured URL comes first, so it wins version ties in
        // LoadBestManifestAsync.
        var candidates = new[]
        {
            configuredUrl,
            PrimaryManifestUrl,
            StratoManifestUrl,
        };

        // Deduplication is case-insensitive on the normalized form. A configured URL equal to a
        // built-in one, or a blank one that resolves to PrimaryManifestUrl, is fetched only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            var normalized = ResolveManifestUrl(candidate);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                continue;
            }

            if (seen.Add(normalized))
            {
                yield return normalized;
            }
        }
    }

    private static string ResolveManifestUrl(string? value)
    {
        // Blank input falls back to PrimaryManifestUrl. Anything that is not an absolute http or
        // https URI becomes empty and is skipped by the caller. Uri.ToString supplies the
        // normalized text used for deduplication.
        var text = string.IsNullOrWhiteSpace(value) ? PrimaryManifestUrl : value.Trim();
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri.ToString()
            : string.Empty;
    }
}

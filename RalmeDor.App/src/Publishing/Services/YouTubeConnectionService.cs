/*
 * Connects, checks, switches and removes YouTube channel profiles for publishing. ConnectAsync
 * runs the browser OAuth sign-in under a fresh per-profile token key, reads the signed-in
 * account's channel and saves it as the active record. Later calls load a record through the
 * channel store and find its token with ResolveCredentialStoreKey. OAuth settings are reloaded
 * through LoadOAuthConfigAsync on each call, and every token read, save or delete goes through a
 * new encrypted store opened with the same StoreName. CheckConnectionHealthAsync turns each
 * outcome into a saved health state, while GetAuthorizedServiceAsync and
 * RefreshConnectedChannelAsync throw instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Google.Apis.YouTube.v3;
using Google.Apis.YouTube.v3.Data;
using Serilog;
using RalmeDor.App.Publishing.Auth;
using RalmeDor.App.Publishing.Models;
using RalmeDor.App.Publishing.Storage;

namespace RalmeDor.App.Publishing.Services;

public sealed class YouTubeConnectionService
{
    /// <summary>
    /// Name of the encrypted token store; the flow and every delete here open it by this name, so
    /// deletes reach the tokens the flow saved.
    /// </summary>
    private const string StoreName = "youtube-v1";
    /// <summary>
    /// Base of the per-profile token keys, and also the key used as it stands for records that have
    /// no profile id or stored key.
    /// </summary>
    private const string LegacyUserKey = "obvovo-publish-user";
    /// <summary>
    /// Days a connection stays usable locally, set at connect and not extended by health checks:
    /// connecting on day 0 forces a reconnect from day 30 even if Google still accepts the token.
    /// </summary>
    private const int LocalSessionDays = 30;
    /// <summary>
    /// Scopes requested at sign-in and attached to every flow; the health check reports a 403 from
    /// Google as missing upload access.
    /// </summary>
    private static readonly string[] Scopes =
    [
        YouTubeService.Scope.YoutubeUpload,
        YouTubeService.Scope.YoutubeForceSsl
    ];
    /// <summary>
    /// One shared client for all revoke requests, so each revoke reuses it instead of creating a
    /// new client.
    /// </summary>
    private static readonly HttpClient RevocationHttpClient = new();

    private readonly ConnectedChannelStore _channelStore = new();
    private readonly YouTubeOAuthConfigLocator _configLocator = new();

    public Task<ConnectedChannel?> GetStoredChannelAsync() => _channelStore.LoadAsync();

    public Task<IReadOnlyList<ConnectedChannel>> GetStoredChannelsAsync() => _channelStore.LoadAllAsync();

    /// <summary>
    /// True when a build-time config is present or any of the locator's client files exists; the
    /// files are not parsed here.
    /// </summary>
    public bool HasGoogleClientConfig() => YouTubeOAuthAppConfig.IsConfigured || _configLocator.HasAnyConfig();

    public async Task<string> ImportGoogleClientConfigAsync(string sourceFile, CancellationToken ct)
        => await _configLocator.ImportAsync(sourceFile, ct).ConfigureAwait(false);

    /// <summary>
    /// Signs in through the browser and registers the result as a new active profile; any failure
    /// after the flow is built deletes the token saved under the new key and rethrows.
    /// </summary>
    public async Task<ConnectedChannel> ConnectAsync(CancellationToken ct)
    {
        var cfg = await LoadOAuthConfigAsync(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("YouTube sign-in is not available in this build.");
        if (string.IsNullOrWhiteSpace(cfg.ClientId) || string.IsNullOrWhiteSpace(cfg.ClientSecret))
            throw new InvalidOperationException("YouTube sign-in is not available in this build.");

        // 32 hex digits with no hyphens; because the key is always new, AuthorizeAsync finds no
        // stored token for it and always prompts, so a second account gets its own profile.
        var profileId = Guid.NewGuid().ToString("N");
        var userKey = BuildUserKey(profileId);
        var flow = BuildFlow(cfg);
        try
        {
            var receiver = BuildCodeReceiver();
            var app = new AuthorizationCodeInstalledApp(flow, receiver);
            // Opens the browser, waits on a loopback listener for the code, exchanges it and saves
            // the token under userKey.
            var credential = await app.AuthorizeAsync(userKey, ct).ConfigureAwait(false);
            var service = BuildService(credential);
            // Throws if the account has no channel; the catch below then removes the token that
            // was just saved.
            var channel = await QueryMineAsync(service, ct).ConfigureAwait(false);
            channel.ProfileId = profileId;
            channel.IsActive = true;
            channel.CredentialStoreKey = userKey;
            channel.ConnectedAtUtc = DateTime.UtcNow;
            // Connecting at noon on day 0 gives an expiry at noon on day 30.
            channel.LocalSessionExpiresUtc = DateTime.UtcNow.AddDays(LocalSessionDays);
            channel.LastTokenRefreshUtc = DateTime.UtcNow;
            ApplyHealthyConnectionState(channel, "Ready to upload.");
            await _channelStore.SaveAsync(channel).ConfigureAwait(false);
            Log.Information("[PUBLISH_YT_CONNECT_OK] ProfileId={ProfileId} ChannelId={ChannelId} Channel={Channel}",
                channel.ProfileId, channel.ChannelId, channel.ChannelTitle);
            return channel;
        }
        catch
        {
            // A cleanup failure is only logged, so the sign-in error, not the delete error,
            // reaches the caller.
            try
            {
                var store = new EncryptedGoogleDataStore(StoreName);
                await store.DeleteAsync<TokenResponse>(userKey).ConfigureAwait(false);
            }
            catch (Exception deleteEx)
            {
                Log.Warning(deleteEx, "[PUBLISH_YT_CONNECT_CLEANUP_FAIL] ProfileId={ProfileId}", profileId);
            }
            // A bare throw keeps the original exception and its stack trace.
            throw;
        }
    }

    /// <summary>
    /// Returns null for an unknown profile; otherwise runs a full health check, which reloads the
    /// channel from the store instead of using the one SetActiveAsync returned.
    /// </summary>
    public async Task<ConnectedChannel?> SetActiveProfileAsync(string profileId, CancellationToken ct)
    {
        var channel = await _channelStore.SetActiveAsync(profileId).ConfigureAwait(false);
        if (channel is null)
            return null;
        return await CheckConnectionHealthAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the connection locally only, leaving the grant at Google. The token is deleted
    /// before the record, so a failed delete leaves the record in place for a retry; errors are
    /// logged and rethrown.
    /// </summary>
    public async Task DisconnectAsync()
    {
        try
        {
            var active = await _channelStore.LoadAsync().ConfigureAwait(false);
            if (active is null)
                return;
            var store = new EncryptedGoogleDataStore(StoreName);
            await store.DeleteAsync<TokenResponse>(ResolveCredentialStoreKey(active)).ConfigureAwait(false);
            await _channelStore.RemoveAsync(active.ProfileId).ConfigureAwait(false);
            Log.Information("[PUBLISH_YT_DISCONNECT_OK] ProfileId={ProfileId} ChannelId={ChannelId}",
                active.ProfileId, active.ChannelId);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[PUBLISH_YT_DISCONNECT_FAIL]");
            throw;
        }
    }

    /// <summary>
    /// Works like DisconnectAsync but first revokes the grant at Google. Config is required because
    /// the token is loaded through the flow; without it the method throws and nothing local is
    /// removed.
    /// </summary>
    public async Task RevokeActiveConnectionAsync(CancellationToken ct)
    {
        try
        {
            var active = await _channelStore.LoadAsync().ConfigureAwait(false);
            if (active is null)
                return;

            var cfg = await LoadOAuthConfigAsync(ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("YouTube sign-in is not available in this build. Open Google account access settings and remove Obvovo there if needed.");

            var flow = BuildFlow(cfg);
            var userKey = ResolveCredentialStoreKey(active);
            var token = await flow.LoadTokenAsync(userKey, ct).ConfigureAwait(false);
            if (token is not null)
            {
                // Prefers the refresh token and falls back to the access token when no refresh
                // token was stored.
                var tokenToRevoke = string.IsNullOrWhiteSpace(token.RefreshToken)
                    ? token.AccessToken
                    : token.RefreshToken;
                if (!string.IsNullOrWhiteSpace(tokenToRevoke))
                    await RevokeGoogleTokenAsync(tokenToRevoke, ct).ConfigureAwait(false);
            }

            // Reached only if revocation succeeded or Google answered 400; any other failure
            // throws and keeps the local token and record.
            var store = new EncryptedGoogleDataStore(StoreName);
            await store.DeleteAsync<TokenResponse>(userKey).ConfigureAwait(false);
            await _channelStore.RemoveAsync(active.ProfileId).ConfigureAwait(false);
            Log.Information("[PUBLISH_YT_REVOKE_OK] ProfileId={ProfileId} ChannelId={ChannelId}",
                active.ProfileId, active.ChannelId);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[PUBLISH_YT_REVOKE_FAIL]");
            throw;
        }
    }

    /// <summary>
    /// Never returns null: with no record it returns an unsaved Disconnected placeholder, and every
    /// other path saves and returns the channel with a state of Connected, Expired, Invalid or
    /// Error.
    /// </summary>
    public async Task<ConnectedChannel?> CheckConnectionHealthAsync(CancellationToken ct)
    {
        var stored = await _channelStore.LoadAsync().ConfigureAwait(false);
        if (stored is null)
        {
            return new ConnectedChannel
            {
                ConnectionHealthState = ConnectionHealthState.Disconnected,
                LastHealthCheckUtc = DateTime.UtcNow,
                LastHealthMessage = "Not connected."
            };
        }

        // Fills gaps in older records first, so the expiry test and the key lookup always see a
        // value.
        EnsureProfileFields(stored);
        if (IsLocalSessionExpired(stored))
        {
            // The token is deleted, not just flagged, so the profile needs a new sign-in; the
            // record stays, marked Expired.
            await DeleteTokenForChannelAsync(stored).ConfigureAwait(false);
            return await MarkStoredChannelAsync(stored, ConnectionHealthState.Expired,
                "Please reconnect YouTube. Local access is refreshed every 30 days.").ConfigureAwait(false);
        }

        var cfg = await LoadOAuthConfigAsync(ct).ConfigureAwait(false);
        if (cfg is null)
        {
            return await MarkStoredChannelAsync(stored, ConnectionHealthState.Invalid,
                "YouTube sign-in is not available in this build.").ConfigureAwait(false);
        }

        try
        {
            // Reloads config and channel; its InvalidOperationException for a missing token lands
            // in the Invalid branch below.
            var service = await GetAuthorizedServiceAsync(ct).ConfigureAwait(false);
            // A live channel read, which proves the token still works and picks up the current
            // channel title.
            var fresh = await QueryMineAsync(service, ct).ConfigureAwait(false);
            // Identity, session window and flags are copied from the stored record, so saving
            // fresh replaces it without restarting the 30-day window.
            fresh.ProfileId = stored.ProfileId;
            fresh.IsActive = true;
            fresh.ConnectedAtUtc = stored.ConnectedAtUtc == default ? DateTime.UtcNow : stored.ConnectedAtUtc;
            fresh.LocalSessionExpiresUtc = stored.LocalSessionExpiresUtc ?? DateTime.UtcNow.AddDays(LocalSessionDays);
            fresh.CredentialStoreKey = ResolveCredentialStoreKey(stored);
            fresh.PrivateOnlyLimitationKnown = stored.PrivateOnlyLimitationKnown;
            fresh.AnalyticsEnabled = stored.AnalyticsEnabled;
            fresh.LastTokenRefreshUtc = DateTime.UtcNow;
            ApplyHealthyConnectionState(fresh, "Ready to upload.");
            await _channelStore.SaveAsync(fresh).ConfigureAwait(false);
            Log.Information("[PUBLISH_YT_HEALTH_OK] ProfileId={ProfileId} ChannelId={ChannelId} Channel={Channel}",
                fresh.ProfileId, fresh.ChannelId, fresh.ChannelTitle);
            return fresh;
        }
        catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.Unauthorized)
        {
            // A 401 from Google means the saved grant is no longer accepted.
            Log.Warning(ex, "[PUBLISH_YT_HEALTH_EXPIRED] ProfileId={ProfileId} ChannelId={ChannelId}", stored.ProfileId, stored.ChannelId);
            return await MarkStoredChannelAsync(stored, ConnectionHealthState.Expired,
                "Please reconnect YouTube. Google no longer accepts the saved access.").ConfigureAwait(false);
        }
        catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.Forbidden)
        {
            // A 403 is reported as missing upload access.
            Log.Warning(ex, "[PUBLISH_YT_HEALTH_FORBIDDEN] ProfileId={ProfileId} ChannelId={ChannelId}", stored.ProfileId, stored.ChannelId);
            return await MarkStoredChannelAsync(stored, ConnectionHealthState.Invalid,
                "Upload access is missing. Reconnect YouTube and approve upload access.").ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            // Covers a missing token and an account with no channel; the exception message is
            // shown to the user as it stands.
            Log.Warning(ex, "[PUBLISH_YT_HEALTH_INVALID] ProfileId={ProfileId} ChannelId={ChannelId}", stored.ProfileId, stored.ChannelId);
            return await MarkStoredChannelAsync(stored, ConnectionHealthState.Invalid, ex.Message).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Anything else, such as a network error, becomes Error while the stored data is kept.
            Log.Warning(ex, "[PUBLISH_YT_HEALTH_ERROR] ProfileId={ProfileId} ChannelId={ChannelId}", stored.ProfileId, stored.ChannelId);
            return await MarkStoredChannelAsync(stored, ConnectionHealthState.Error,
                "Could not check YouTube right now. Check your internet connection or reconnect.").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds a YouTube client for the stored channel without any browser prompt. Throws
    /// InvalidOperationException for missing config, no channel, an expired local session (after
    /// deleting its token) or no saved token.
    /// </summary>
    public async Task<YouTubeService> GetAuthorizedServiceAsync(CancellationToken ct)
    {
        var cfg = await LoadOAuthConfigAsync(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("YouTube sign-in is not available in this build.");
        var channel = await _channelStore.LoadAsync().ConfigureAwait(false)
            ?? throw new InvalidOperationException("Connect YouTube before uploading.");
        EnsureProfileFields(channel);
        if (IsLocalSessionExpired(channel))
        {
            await DeleteTokenForChannelAsync(channel).ConfigureAwait(false);
            throw new InvalidOperationException("Please reconnect YouTube. Local access is refreshed every 30 days.");
        }
        var flow = BuildFlow(cfg);
        var userKey = ResolveCredentialStoreKey(channel);
        var token = await flow.LoadTokenAsync(userKey, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Reconnect YouTube before uploading.");
        // Set as the client's HttpClientInitializer, the credential adds the access token to each
        // request and can refresh it through the flow and its store.
        var credential = new UserCredential(flow, userKey, token);
        return BuildService(credential);
    }

    public async Task<ConnectedChannel> RefreshConnectedChannelAsync(CancellationToken ct)
    {
        var channel = await CheckConnectionHealthAsync(ct).ConfigureAwait(false);
        // The health check never returns null, so the ! holds; any state but Connected becomes an
        // exception that carries the check's message.
        if (channel!.ConnectionHealthState != ConnectionHealthState.Connected)
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(channel.LastHealthMessage)
                    ? "YouTube connection is not ready."
                    : channel.LastHealthMessage);
        }
        return channel;
    }

    /// <summary>
    /// Build-time config wins, and the locator's files are read only when TryCreate returns null.
    /// </summary>
    private async Task<YouTubeOAuthClientConfig?> LoadOAuthConfigAsync(CancellationToken ct)
    {
        var bundled = YouTubeOAuthAppConfig.TryCreate();
        if (bundled is not null)
            return bundled;
        return await _configLocator.LoadAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a new flow on each call; its token store is opened with StoreName, the same name the
    /// delete paths use.
    /// </summary>
    private GoogleAuthorizationCodeFlow BuildFlow(YouTubeOAuthClientConfig cfg)
    {
        var initializer = new GoogleAuthorizationCodeFlow.Initializer
        {
            ClientSecrets = new ClientSecrets
            {
                ClientId = cfg.ClientId,
                ClientSecret = cfg.ClientSecret
            },
            Scopes = Scopes,
            DataStore = new EncryptedGoogleDataStore(StoreName)
        };
        return new GoogleAuthorizationCodeFlow(initializer);
    }

    private static LocalServerCodeReceiver BuildCodeReceiver() => new();

    private static YouTubeService BuildService(UserCredential credential) => new(new BaseClientService.Initializer
    {
        HttpClientInitializer = credential,
        ApplicationName = "RalmeDor"
    });

    /// <summary>
    /// Reads the signed-in account's channel snippet, at most one item. A missing id becomes empty
    /// and a missing title becomes a placeholder, while no item at all throws.
    /// </summary>
    private static async Task<ConnectedChannel> QueryMineAsync(YouTubeService service, CancellationToken ct)
    {
        var req = service.Channels.List("snippet");
        req.Mine = true;
        req.MaxResults = 1;
        var resp = await req.ExecuteAsync(ct).ConfigureAwait(false);
        var first = resp.Items?.FirstOrDefault()
            ?? throw new InvalidOperationException("No YouTube channel was found for the selected Google account.");
        return new ConnectedChannel
        {
            ChannelId = first.Id ?? string.Empty,
            ChannelTitle = first.Snippet?.Title ?? "Unknown channel",
            ConnectedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Sets the fixed success fields; AnalyticsEnabled ends up false whatever value was copied in.
    /// </summary>
    private static void ApplyHealthyConnectionState(ConnectedChannel channel, string message)
    {
        channel.PermissionsSummary = "Upload access approved";
        channel.AnalyticsEnabled = false;
        channel.ConnectionHealthState = ConnectionHealthState.Connected;
        channel.LastHealthCheckUtc = DateTime.UtcNow;
        channel.LastHealthMessage = message;
    }

    /// <summary>
    /// Keeps the stored data and only records the new state, time and message before saving.
    /// </summary>
    private async Task<ConnectedChannel> MarkStoredChannelAsync(ConnectedChannel channel, ConnectionHealthState state, string message)
    {
        EnsureProfileFields(channel);
        channel.ConnectionHealthState = state;
        channel.LastHealthCheckUtc = DateTime.UtcNow;
        channel.LastHealthMessage = message;
        await _channelStore.SaveAsync(channel).ConfigureAwait(false);
        return channel;
    }

    /// <summary>
    /// Failures are logged and swallowed, so expiry handling still marks the record or throws its
    /// own message.
    /// </summary>
    private async Task DeleteTokenForChannelAsync(ConnectedChannel channel)
    {
        try
        {
            var store = new EncryptedGoogleDataStore(StoreName);
            await store.DeleteAsync<TokenResponse>(ResolveCredentialStoreKey(channel)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PUBLISH_YT_TOKEN_EXPIRE_DELETE_FAIL] ProfileId={ProfileId}", channel.ProfileId);
        }
    }

    /// <summary>
    /// Reaching the expiry exactly counts as expired and a null expiry never does, though both
    /// callers run EnsureProfileFields first, which fills it.
    /// </summary>
    private static bool IsLocalSessionExpired(ConnectedChannel channel)
        => channel.LocalSessionExpiresUtc.HasValue && channel.LocalSessionExpiresUtc.Value <= DateTime.UtcNow;

    /// <summary>
    /// Posts the URL-escaped token to Google's revoke endpoint. Success or a 400 returns, and any
    /// other status throws with its code and reason.
    /// </summary>
    private static async Task RevokeGoogleTokenAsync(string token, CancellationToken ct)
    {
        var uri = "https://oauth2.googleapis.com/revoke?token=" + Uri.EscapeDataString(token);
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        using var response = await RevocationHttpClient.SendAsync(request, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
            return;

        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            // Token may already be revoked/expired. Treat as local cleanup path.
            Log.Warning("[PUBLISH_YT_REVOKE_ALREADY_INVALID] Status={Status}", response.StatusCode);
            return;
        }

        throw new InvalidOperationException($"Google access revoke failed: {(int)response.StatusCode} {response.ReasonPhrase}");
    }

    /// <summary>
    /// Example: profile id "abc" gives "obvovo-publish-user-abc".
    /// </summary>
    private static string BuildUserKey(string profileId) => $"{LegacyUserKey}-{profileId}";

    /// <summary>
    /// Picks the token key: the stored key first, then the key built from the profile id, then
    /// LegacyUserKey alone.
    /// </summary>
    private static string ResolveCredentialStoreKey(ConnectedChannel channel)
    {
        if (!string.IsNullOrWhiteSpace(channel.CredentialStoreKey))
            return channel.CredentialStoreKey;
        if (!string.IsNullOrWhiteSpace(channel.ProfileId))
            return BuildUserKey(channel.ProfileId);
        return LegacyUserKey;
    }

    /// <summary>
    /// Repairs records saved without profile fields, in place; callers save the change later or not
    /// at all. A record connected on day 0 with no expiry gets day 30, and one with no connect time
    /// gets now plus 30 days.
    /// </summary>
    private static void EnsureProfileFields(ConnectedChannel channel)
    {
        if (string.IsNullOrWhiteSpace(channel.ProfileId))
            channel.ProfileId = Guid.NewGuid().ToString("N");
        // A missing key falls back to LegacyUserKey itself, not to a key built from the profile
        // id.
        if (string.IsNullOrWhiteSpace(channel.CredentialStoreKey))
            channel.CredentialStoreKey = LegacyUserKey;
        if (channel.LocalSessionExpiresUtc is null)
        {
            var connectedAt = channel.ConnectedAtUtc > DateTime.MinValue ? channel.ConnectedAtUtc : DateTime.UtcNow;
            channel.LocalSessionExpiresUtc = connectedAt.AddDays(LocalSessionDays);
        }
    }
}

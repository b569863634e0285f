using RalmeDor.App.Publishing.Models;

namespace RalmeDor.App.Publishing.Auth;

/// <summary>
/// The Google client built into the app. This build carries none, so sign-in uses a client file
/// that the user imports (see YouTubeOAuthConfigLocator).
/// </summary>
public static class YouTubeOAuthAppConfig
{
    private const string ClientId = "";
    private const string ClientSecret = "";

    public static bool IsConfigured => !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);

    public static YouTubeOAuthClientConfig? TryCreate()
        => IsConfigured
            ? new YouTubeOAuthClientConfig { ClientId = ClientId, ClientSecret = ClientSecret }
            : null;
}

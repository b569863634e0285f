namespace RalmeDor.App.Publishing.Models;

/// <summary>
/// The Google desktop-app client (id and secret) used for YouTube sign-in.
/// </summary>
public sealed class YouTubeOAuthClientConfig
{
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
}

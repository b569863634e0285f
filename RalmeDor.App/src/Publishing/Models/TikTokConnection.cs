using System;

namespace RalmeDor.App.Publishing.Models;

/// <summary>
/// The state of the TikTok account connection as the review window shows it.
/// </summary>
public sealed class TikTokConnection
{
    public string DisplayName { get; set; } = string.Empty;
    public ConnectionHealthState ConnectionHealthState { get; set; } = ConnectionHealthState.Disconnected;
    public DateTime? LastHealthCheckUtc { get; set; }
    public string LastHealthMessage { get; set; } = string.Empty;
}

using System;

namespace RalmeDor.App.Publishing.Models;

/// <summary>
/// One saved YouTube channel profile. The OAuth token itself lives in the encrypted data store
/// under CredentialStoreKey; this record holds only what the UI shows and the local session dates.
/// </summary>
public sealed class ConnectedChannel
{
    public string ProfileId { get; set; } = string.Empty;
    public string ChannelId { get; set; } = string.Empty;
    public string ChannelTitle { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public string CredentialStoreKey { get; set; } = string.Empty;
    public DateTime ConnectedAtUtc { get; set; }
    public DateTime? LocalSessionExpiresUtc { get; set; }
    public DateTime? LastTokenRefreshUtc { get; set; }
    public string PermissionsSummary { get; set; } = string.Empty;
    public bool AnalyticsEnabled { get; set; }
    public bool PrivateOnlyLimitationKnown { get; set; }
    public ConnectionHealthState ConnectionHealthState { get; set; } = ConnectionHealthState.Disconnected;
    public DateTime? LastHealthCheckUtc { get; set; }
    public string LastHealthMessage { get; set; } = string.Empty;
}

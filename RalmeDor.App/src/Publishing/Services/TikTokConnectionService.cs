using System;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.App.Publishing.Models;

namespace RalmeDor.App.Publishing.Services;

/// <summary>
/// TikTok account connection. This build has no TikTok sign-in, so the account is never connected.
/// </summary>
public sealed class TikTokConnectionService
{
    public const string NotAvailableMessage = "TikTok publishing is not available in this build.";

    public Task<TikTokConnection> CheckConnectionHealthAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new TikTokConnection
        {
            ConnectionHealthState = ConnectionHealthState.Disconnected,
            LastHealthCheckUtc = DateTime.UtcNow,
            LastHealthMessage = NotAvailableMessage
        });
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.App.Publishing.Models;

namespace RalmeDor.App.Publishing.Services;

/// <summary>
/// TikTok upload. This build has no TikTok sign-in, so every upload is refused with the
/// connection's message.
/// </summary>
public sealed class TikTokUploadService
{
    private readonly TikTokConnectionService _connectionService;

    public TikTokUploadService(TikTokConnectionService connectionService)
    {
        _connectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
    }

    public async Task<PublishResult> UploadDraftAsync(PublishDraft draft, Action<PublishProgressInfo>? progress, CancellationToken ct)
    {
        if (draft is null) throw new ArgumentNullException(nameof(draft));
        var connection = await _connectionService.CheckConnectionHealthAsync(ct).ConfigureAwait(false);
        // Without a connected account nothing can be sent; this build never has one.
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(connection.LastHealthMessage)
            ? "Connect TikTok before uploading."
            : connection.LastHealthMessage);
    }
}

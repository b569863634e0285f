/*
 * Runs one render of a ranking card to a 1080x1920 MP4 in the configured output folder. It checks
 * the card and header, asks the license service whether rendering is allowed, and prepares the
 * slots that have a local source. It then marks the card as rendering, draws the title overlay and
 * passes fixed limits to the CPU render flow. Any exception after BeginRender is logged and
 * returned as a failed result, and the card is completed as failed.
 */
using RalmeDor.App.Services.Rendering.Ranking;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;
using RalmeDor.Core.Licensing;
using RalmeDor.Core.Services;
using Serilog;
using System.IO;

namespace RalmeDor.App.Services.Ranking;

public sealed class RankingRenderCoordinator
{
    private static readonly ILogger Log = Serilog.Log.ForContext<RankingRenderCoordinator>();
    private readonly RankingTitleOverlayRenderer _titleOverlayRenderer = new();

    public async Task<RenderExecutionResult> RenderCurrentAsync(ObdemexCardData card, string fileSuffix, CancellationToken ct)
    {
        if (card is null)
        {
            throw new ArgumentNullException(nameof(card));
        }

        if (card.RankingHeader is null)
        {
            throw new InvalidOperationException("[RCE_RENDER_HEADER_MISSING] Ranking header is missing.");
        }

        // The license check comes before PrepareCardForRender, so a refused card is left
        // unmodified and its refusal reason is returned to the caller.
        if (!LicenseService.Instance.IsCardFeatureAllowed(LicenseFeatures.RenderCard, card.Id, "RankingRenderCoordinator.RenderCurrentAsync", out var licenseReason))
        {
            Log.Warning("[LIC_GATE_RANKING_COORD_BLOCK] Card={CardId} Reason={Reason}", card.Id, licenseReason);
            return new RenderExecutionResult { Success = false, Message = licenseReason };
        }

        // This runs before BeginRender and outside the try, so an exception here reaches the
        // caller directly instead of becoming a failed result.
        PrepareCardForRender(card);

        // A fresh token is created for each call and passed to BeginRender, while CompleteRender
        // takes only the success flag.
        var runToken = Guid.NewGuid();
        card.BeginRender(runToken);
        try
        {
            // The overlay path is stored on the header before the render flow reads the card. If
            // overlay rendering throws, the catch records a failed render.
            card.RankingHeader.TitleOverlayImagePath = _titleOverlayRenderer.RenderOrThrow(
                card.Id,
                card.RankingHeader.Line1Text,
                card.RankingHeader.Line2Text,
                card.RankingHeader.TitleColorHex);

            var outDir = SettingsService.Current.OutputFolder;
            Directory.CreateDirectory(outDir);
            // A blank fileSuffix adds nothing; otherwise spaces become underscores and a leading
            // underscore is added, so "final cut" becomes "_final_cut".
            var suffix = string.IsNullOrWhiteSpace(fileSuffix) ? string.Empty : ("_" + fileSuffix.Replace(' ', '_'));
            var outputPath = Path.Combine(outDir, $"ranking_{card.Id}_{DateTime.UtcNow:yyyyMMdd_HHmmss}{suffix}.mp4");
            var resolvedFfmpeg = FfmpegHelper.GetResolvedFfmpegPath();

            var settings = new RankingCpuRenderFlow.RenderSettings
            {
                OutputPath = outputPath,
                FfmpegPath = !string.IsNullOrWhiteSpace(resolvedFfmpeg) ? resolvedFfmpeg : SettingsService.Current.FfmpegPath,
                Width = 1080,
                Height = 1920,
                Fps = SettingsService.Current.Fps,
                MaxTotalDurationSeconds = 600.0,
                MaxSegments = 100,
                MinFreeDiskBytes = 500L * 1024 * 1024,
                RenderTimeout = TimeSpan.FromMinutes(20),
                StartupTimeout = TimeSpan.FromSeconds(10),
                StallTimeout = TimeSpan.FromSeconds(20),
                MaxWallClockRuntime = TimeSpan.FromMinutes(30)
            };

            var output = await RankingCpuRenderFlow.RenderAsync(card, settings, ct).ConfigureAwait(false);
            card.OutputPath = output;
            card.CompleteRender(true);
            return new RenderExecutionResult { Success = true, OutputPath = output, Message = $"Render complete: {Path.GetFileName(output)}" };
        }
        catch (Exception ex)
        {
            // catch (Exception) also catches cancellation exceptions, so a cancelled render is
            // reported as a failure with the same generic message.
            card.CompleteRender(false);
            Log.Error(ex, "[RCE_RENDER_COORDINATOR_FAIL] Card={CardId}", card.Id);
            return new RenderExecutionResult { Success = false, Message = "Render failed. Check logs." };
        }
    }

    /// <summary>
    /// Does nothing when the slots or header are null; null slots and slots without a usable local
    /// source are skipped. Each remaining slot is set to Ready and its media kind is refreshed.
    /// Video slots get a trim start of 0 and a trim end equal to their effective duration from the
    /// header defaults.
    /// </summary>
    private static void PrepareCardForRender(ObdemexCardData card)
    {
        if (card.RankingSlots is null || card.RankingHeader is null)
        {
            return;
        }

        foreach (var slot in card.RankingSlots.Where(x => x is not null))
        {
            if (!slot.HasUsableLocalSource)
            {
                continue;
            }

            slot.State = RankingSlot.RankingSlotState.Ready;
            // The refresh must come before the MediaKind check so that the video branch sees the
            // kind of the current source.
            slot.RefreshMediaKindFromSource();
            if (slot.MediaKind == RankingMediaKind.Video)
            {
                slot.TrimStartSeconds = 0;
                slot.TrimEndSeconds = slot.GetEffectiveDuration(
                    card.RankingHeader.DefaultStillDurationSeconds,
                    card.RankingHeader.DefaultVideoFallbackDurationSeconds);
            }
        }
    }

    public sealed class RenderExecutionResult
    {
        public bool Success { get; init; }
        public string OutputPath { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
    }
}

using System.IO;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.App.TuningBridge.Contracts;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Storage;
using Serilog;

namespace RalmeDor.App.TuningBridge;

/// <summary>
/// Renders a preview of a card on request of the tuning client: the requested card, else the
/// focused card, else the first video story. "Full" mode (or FullPreview) renders the whole
/// story; any other mode renders the head of DurationSeconds.
/// </summary>
public sealed class PreviewRequestHandler
{
    private static readonly ILogger Log = Serilog.Log.ForContext<PreviewRequestHandler>();
    private readonly DiagnosticEventPublisher _diagnostics;

    public PreviewRequestHandler(DiagnosticEventPublisher diagnostics)
    {
        _diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
    }

    public async Task<PreviewResultDto> TriggerAsync(PreviewRequestDto request, CancellationToken ct)
    {
        request ??= new PreviewRequestDto();
        var fullPreview = request.FullPreview || string.Equals(request.Mode, "Full", StringComparison.OrdinalIgnoreCase);
        var mode = fullPreview ? "Full" : "Head";

        var card = ResolveCard(request.CardId);
        if (card is null)
        {
            return new PreviewResultDto
            {
                Success = false,
                Mode = mode,
                CardId = request.CardId ?? Guid.Empty,
                Summary = request.CardId is Guid id ? $"Card {id} was not found." : "No card is available for a preview."
            };
        }

        var headSeconds = request.DurationSeconds > 0.05 ? request.DurationSeconds : 3.0;
        try
        {
            var path = await AppRenderEngineConnector.Instance
                .RenderBridgePreviewAsync(card, fullPreview, headSeconds, ct)
                .ConfigureAwait(false);

            var ok = !string.IsNullOrWhiteSpace(path) && File.Exists(path);
            _diagnostics.PublishInfo(
                ok ? "TB_PREVIEW_DONE" : "TB_PREVIEW_EMPTY",
                "Preview",
                ok ? "Preview rendered." : "Preview render returned no file.",
                $"Card={card.Id}; Mode={mode}; Path={path}");

            return new PreviewResultDto
            {
                Success = ok,
                CardId = card.Id,
                Mode = mode,
                VideoPath = ok ? path : null,
                Summary = ok
                    ? (fullPreview ? "Full preview rendered." : $"Head preview of {headSeconds:0.##} s rendered.")
                    : "The preview render returned no file."
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[TUNING_BRIDGE_PREVIEW_FAIL] Card={CardId} Mode={Mode}", card.Id, mode);
            _diagnostics.PublishError(
                "TB_PREVIEW_FAIL",
                "Preview",
                "Preview render failed.",
                ex.Message,
                "Check the preview render log for the failing stage.",
                "PreviewRequestHandler.cs",
                "TriggerAsync",
                card.Id.ToString(),
                "",
                "",
                "");

            return new PreviewResultDto
            {
                Success = false,
                CardId = card.Id,
                Mode = mode,
                Summary = "Preview render failed: " + ex.Message
            };
        }
    }

    private static ObdemexCardData? ResolveCard(Guid? requestedId)
    {
        if (requestedId is Guid id)
            return GlobalCardStorage.Get(id);

        if (GlobalCardStorage.GetCurrentlyFocusedCardId() is Guid focusedId && GlobalCardStorage.Get(focusedId) is { } focused)
            return focused;

        return GlobalCardStorage.GetAll().FirstOrDefault(x => x is not null && x.Kind == ObdemexCardKind.VideoStory);
    }
}

/*
 * Passes render start, progress and completion events on to a card object, so that a failure
 * inside the card never reaches the caller. Each method first returns early with a warning when
 * the card is null. It then makes the card call inside a try/catch that logs any exception and
 * does not rethrow it. A start with no job id still begins a render, using an empty id instead.
 */
using RalmeDor.Core.Obdemex.Models;
using System;
using Serilog;

namespace RalmeDor.App.Render;

/// <summary>
/// Defensive adapter for updating render progress UI safely.
/// </summary>
public sealed class RenderProgressAdapter
{
    private static readonly ILogger Log = Serilog.Log.ForContext<RenderProgressAdapter>();

    public void OnRenderStarted(ObdemexCardData card, Guid? jobId = null)
    {
        if (card == null)
        {
            Log.Warning("[RENDER_ADAPTER] OnRenderStarted called with null card.");
            return;
        }

        try
        {
            // A null jobId and Guid.Empty are treated alike. Both take the else branch, which
            // still begins the render and logs the job as CPU_ONLY.
            if (jobId.HasValue && jobId.Value != Guid.Empty)
            {
                card.BeginRender(jobId.Value);
                Log.Information("[RENDER_ADAPTER] BeginRender Card={CardId} Job={JobId}", card.Id, jobId.Value);
            }
            else
            {
                card.BeginRender(Guid.Empty);
                Log.Information("[RENDER_ADAPTER] BeginRender Card={CardId} Job=<CPU_ONLY>", card.Id);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so the caller keeps running. jobId is logged
            // as passed, which may be null.
            Log.Error(ex,
                "[RENDER_ADAPTER_BEGIN_FAIL] Method=BeginRender Card={CardId} Job={JobId}",
                card.Id,
                jobId);
        }
    }

    public void OnRenderProgress(ObdemexCardData card, double progress, string? stage = null)
    {
        if (card == null)
        {
            Log.Warning("[RENDER_ADAPTER] OnRenderProgress called with null card.");
            return;
        }

        try
        {
            // Neither the progress range nor the stage is checked here; both go to the card
            // exactly as given. Unlike start and completion, a successful update writes no log
            // entry, which keeps frequent progress calls out of the log.
            card.UpdateRenderProgress(progress, stage);
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "[RENDER_ADAPTER_PROGRESS_FAIL] Method=UpdateRenderProgress Card={CardId} Progress={Progress} Stage={Stage}",
                card.Id,
                progress,
                stage);
        }
    }

    public void OnRenderCompleted(ObdemexCardData card, bool success)
    {
        if (card == null)
        {
            Log.Warning("[RENDER_ADAPTER] OnRenderCompleted called with null card.");
            return;
        }

        try
        {
            // The success entry is logged only if CompleteRender returns without throwing.
            card.CompleteRender(success);
            Log.Information("[RENDER_ADAPTER] CompleteRender Card={CardId} Success={Success}", card.Id, success);
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "[RENDER_ADAPTER_COMPLETE_FAIL] Method=CompleteRender Card={CardId} Success={Success}",
                card.Id,
                success);
        }
    }
}

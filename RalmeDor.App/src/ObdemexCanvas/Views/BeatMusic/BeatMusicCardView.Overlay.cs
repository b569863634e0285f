/*
 * Runs Beat Lab mix builds one at a time per view and folds requests that arrive during a build
 * into a single rerun. It shares the running and queued flags, the queued reason and the
 * generation serial with BuildSingleBeatLabMixPreviewAsync, which also raises the queued flag when
 * its output is stale.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Dsp;
using OpenCvSharp;
using RalmeDor.App.Features.BeatMusic;
using RalmeDor.App.Services;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Storage;
using SkiaSharp;
using Vortice.Direct3D11;
using Vortice.DXGI;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.App.UI;

namespace RalmeDor.App.ObdemexCanvas.Views.BeatMusic;

public partial class BeatMusicCardView
{
    private async System.Threading.Tasks.Task RunSerializedVariantPreviewBuildAsync(RalmeDor.Core.Obdemex.Models.ObdemexCardData card, string variantName, string reason)
    {
        if (card == null) throw new ArgumentNullException(nameof(card));
        // A call that arrives during a build does not render. It marks a rerun, stores its reason,
        // requests cancellation of the current token and returns, leaving the running loop to do
        // the work.
        if (_beatLabMixBuildRunning)
        {
            _beatLabMixBuildQueued = true;
            _beatLabMixQueuedReason = string.IsNullOrWhiteSpace(reason) ? "Queued mix update" : reason;
            try { _beatLabMixBuildCts?.Cancel(); } catch { }
            await Dispatcher.InvokeAsync(() =>
            {
                Model.Data.LastBeatLabHeroEffectSummary = "Latest mix request is replacing the current build.";
                RalmeDor.App.UI.UiFeedback.Toast("Replacing current mix build…");
            }, DispatcherPriority.Background);
            Log.Information("[BEAT_LAB_SHOW_MIX_CANCEL_PREVIOUS_V1] Card={CardId} Variant={Variant} Reason={Reason}", card.Id, variantName, reason);
            return;
        }

        _beatLabMixBuildRunning = true;
        try
        {
            do
            {
                _beatLabMixBuildQueued = false;
                // Each pass gets the next generation number, for example 1 and then 2 on a rerun,
                // which the logs use to tell passes apart.
                var generation = ++_beatLabMixBuildSerial;
                var serialReason = string.IsNullOrWhiteSpace(reason) ? _beatLabMixQueuedReason : reason;
                await BuildSingleBeatLabMixPreviewAsync(card, variantName, serialReason, generation).ConfigureAwait(true);
                // Later passes use the reason stored by whoever requested the rerun.
                reason = _beatLabMixQueuedReason;
            }
            while (_beatLabMixBuildQueued);
        }
        finally
        {
            // Both flags are reset even when a pass throws, so the next call can start a fresh
            // loop.
            _beatLabMixBuildRunning = false;
            _beatLabMixBuildQueued = false;
        }
    }
}

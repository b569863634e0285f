/*
 * Renders one Beat Lab mix preview and installs it only when the draft has not changed during the
 * render. It snapshots the draft revision and effect signature, renders off the UI thread and
 * waits for the output file. Back on the dispatcher, it compares the snapshot with the current
 * draft. A stale result is rejected and raises the queued flag, which
 * RunSerializedVariantPreviewBuildAsync checks to run another pass. Failures mark the preview
 * stale with a retry message, and the busy state is cleared on the dispatcher in every outcome.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Dsp;
using OpenCvSharp;
using SkiaSharp;
using Serilog;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.App.UI;

namespace RalmeDor.App.ObdemexCanvas.Views.BeatMusic;

public partial class BeatMusicCardView
{
    private async Task BuildSingleBeatLabMixPreviewAsync(
        RalmeDor.Core.Obdemex.Models.ObdemexCardData card,
        string variantName,
        string reason,
        int generation,
        bool autoPlay = true)
    {
        try
        {
            RalmeDor.Core.Obdemex.Storage.GlobalCardStorage.Register(card);
            SetRemixDeckBusy(true);
            // Full HD gives 1080x1920 and the default gives 720x1280; both are portrait.
            var previewWidth = Model.UseFullHdBeatLabPreview ? 1080 : 720;
            var previewHeight = Model.UseFullHdBeatLabPreview ? 1920 : 1280;
            var qualityLabel = Model.UseFullHdBeatLabPreview ? "Full HD" : "HD";
            // The revision and signature are captured before any await, so the later check
            // compares against the draft as it was when rendering began.
            var requestedRevision = Model.Data.BeatLabDraftRevision;
            var requestedSignature = Model.Data.BuildBeatLabDraftEffectSignature();
            // The playback position is kept so the refreshed source can resume there; it is 0 when
            // RemixDeckMedia is null.
            var resumePositionSeconds = RemixDeckMedia?.Position.TotalSeconds ?? 0d;

            await EnsureAnalysisAsync().ConfigureAwait(true);
            RalmeDor.App.Features.BeatMusic.BeatLabSelectedMixCarrierLock.Arm(Model.Data, Model.Data.SelectedVariant ?? "Beat Lab");
            Log.Information("[BEAT_LAB_MIX_BEGIN] Card={CardId} Generation={Generation} Revision={Revision} Reason={Reason} Quality={Quality} Effects={Effects}",
                card.Id, generation, requestedRevision, reason, qualityLabel, Model.Data.EffectChips?.Count ?? 0);

            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
            // model and UI work below goes through Dispatcher.InvokeAsync.
            var previewPath = await AppRenderEngineConnector.Instance.RenderBeatMusicBeatLabFastPreviewAsync(
                card,
                Model.Data.SelectedVariant ?? "Beat Lab",
                width: previewWidth,
                height: previewHeight).ConfigureAwait(false);

            // A missing or unready file becomes an IOException, so the catch block marks the
            // preview stale.
            if (!await WaitForPreviewFileReadyAsync(previewPath).ConfigureAwait(false))
            {
                throw new IOException("Beat Lab mix output was not ready: " + previewPath);
            }

            var installResult = await Dispatcher.InvokeAsync(() =>
            {
                // Example: the render starts at revision 5 and the user edits to revision 6
                // meanwhile. The check fails, the output is dropped and the queued flag is raised,
                // so the caller's loop renders again.
                if (!Model.Data.IsBeatLabDraftCurrent(requestedRevision, requestedSignature))
                {
                    _beatLabMixBuildQueued = true;
                    _beatLabMixQueuedReason = "Latest Beat Lab edits changed during render.";
                    Model.MarkPreviewStale("Beat Lab changed while rendering. Building the latest mix…", true);
                    Log.Warning(
                        "[BEAT_LAB_MIX_STALE_OUTPUT_REJECTED] Card={CardId} Generation={Generation} RenderRevision={RenderRevision} CurrentRevision={CurrentRevision}",
                        card.Id,
                        generation,
                        requestedRevision,
                        Model.Data.BeatLabDraftRevision);
                    return false;
                }

                Model.MarkPreviewReady(previewPath, requestedRevision, requestedSignature);
                return true;
            }, DispatcherPriority.Background);

            // A rejected result returns silently with no toast; the finally block still clears the
            // busy state.
            if (!installResult)
            {
                return;
            }

            await RefreshRemixDeckSourceAsync(previewPath, autoPlay, resumePositionSeconds).ConfigureAwait(true);
            await Dispatcher.InvokeAsync(() =>
            {
                LoadLivePreview(previewPath, autoPlay: false);
                UiFeedback.Toast("Mix updated ✨");
                Log.Information("[BEAT_LAB_MIX_READY] Card={CardId} Generation={Generation} Reason={Reason} Preview={Preview}",
                    card.Id, generation, reason, previewPath);
            }, DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            // The failure state is set on the dispatcher, while the error is logged from whatever
            // thread the catch block runs on.
            await Dispatcher.InvokeAsync(() =>
            {
                Model.Data.IsPreviewStale = true;
                Model.Data.LastPreviewStatus = "Something went wrong while baking the mix. Your effects are saved — tap Show Mix to retry.";
                UiFeedback.Toast("Mix build failed — try again");
            }, DispatcherPriority.Background);
            Log.Error(ex, "[BEAT_LAB_MIX_FAIL] Card={CardId} Generation={Generation} Reason={Reason}", card.Id, generation, reason);
        }
        finally
        {
            await Dispatcher.InvokeAsync(() => SetRemixDeckBusy(false), DispatcherPriority.Background);
        }
    }
}

/*
 * Drives the Beat Lab and beat-map parts of the card: it projects the hero-target overlay onto the
 * remix deck video, runs a timer that keeps the reactive beat map in step with the live preview,
 * and handles the buttons that edit the FX draft. Draft edits go through Model and then
 * ClearBeatLabVisibleMixAfterDraftChange, which rebinds a paused carrier and marks the preview
 * stale, so a new mix is only rendered when Show Mix calls
 * RebuildBeatLabPreviewAfterControlChangeAsync. Shared state includes _beatMapPlaybackTimer with
 * its one-time hook flag, Model/_model, and the two media elements. EnsureBeatMapTimer must run
 * before the timer is started or stopped. A positive viewport must exist before the overlay timer
 * starts. Analysis and music import report progress through the Model hype calls.
 */
using Microsoft.Win32;
using RalmeDor.App.Features.BeatMusic;
using RalmeDor.App.Features.MediaEvidence;
using RalmeDor.App.UI;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Storage;
using RalmeDor.Core.Media.Evidence;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MediaPath = System.IO.Path;

namespace RalmeDor.App.ObdemexCanvas.Views.BeatMusic;

public partial class BeatMusicCardView : UserControl
{
    /// <summary>
    /// Returns true only when all four sizes are positive and the model took them. Returns false
    /// when a size is zero, such as before the video opens or before layout, and the earlier marker
    /// projection is left as it was. An exception is logged and also gives false, so callers treat
    /// it the same as not ready.
    /// </summary>
    private bool UpdateBeatLabTargetOverlayViewport()
    {
        try
        {
            // A missing RemixDeckMedia gives 0 for every size here, which leads into the wait
            // branch below.
            var videoWidth = RemixDeckMedia?.NaturalVideoWidth ?? 0;
            var videoHeight = RemixDeckMedia?.NaturalVideoHeight ?? 0;
            var surfaceWidth = RemixDeckMedia?.ActualWidth ?? 0;
            var surfaceHeight = RemixDeckMedia?.ActualHeight ?? 0;

            if (videoWidth <= 0 || videoHeight <= 0 || surfaceWidth <= 0 || surfaceHeight <= 0)
            {
                ObvovoLogThrottle.Debug(
                    Log,
                    "BEAT_LAB_TARGET_OVERLAY_VIEWPORT_WAIT",
                    "[BEAT_LAB_TARGET_OVERLAY_VIEWPORT_WAIT] Video={VideoWidth}x{VideoHeight} Surface={SurfaceWidth:0.0}x{SurfaceHeight:0.0} Reason=Skip 0x0 viewport; preserve previous marker projection.",
                    videoWidth,
                    videoHeight,
                    surfaceWidth,
                    surfaceHeight);
                return false;
            }

            // Reached only with four positive values, because the guard above returns first.
            Model.SetBeatLabMarkerViewport(videoWidth, videoHeight, surfaceWidth, surfaceHeight);
            ObvovoLogThrottle.Debug(
                Log,
                "BEAT_LAB_TARGET_OVERLAY_VIEWPORT_OK",
                "[BEAT_LAB_TARGET_OVERLAY_VIEWPORT] Video={VideoWidth}x{VideoHeight} Surface={SurfaceWidth:0.0}x{SurfaceHeight:0.0}",
                videoWidth,
                videoHeight,
                surfaceWidth,
                surfaceHeight);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[BEAT_LAB_TARGET_OVERLAY_VIEWPORT_FAIL]");
            return false;
        }
    }

    /// <summary>
    /// Order matters: the viewport is set first, and if it is not ready the timer, time sync and
    /// track preparation are all skipped. For example, media that opens while the control has
    /// ActualWidth 0 returns early. A later SizeChanged then refreshes the viewport but does not
    /// start the timer.
    /// </summary>
    private void OnRemixDeckMediaOpened(object sender, RoutedEventArgs e)
    {
        if (!UpdateBeatLabTargetOverlayViewport())
        {
            return;
        }

        StartBeatLabTargetOverlayTimer();
        // Aligns the overlay with wherever the deck is now, or with 0 when there is no media
        // element.
        UpdateBeatLabTargetOverlayTime(RemixDeckMedia?.Position.TotalSeconds ?? 0.0);
        if (!string.IsNullOrWhiteSpace(_beatLabTargetOverlayPreviewPath))
        {
            // Runs only when a preview path was remembered for the overlay, and the call is not
            // awaited here.
            PrepareBeatLabTargetTrackForPreviewAsync(_beatLabTargetOverlayPreviewPath);
        }
    }

    private void OnRemixDeckMediaSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Do not touch MediaElement.Position or Play/Pause here.
        UpdateBeatLabTargetOverlayViewport();
    }

    /// <summary>
    /// When the live preview reaches its end, the beat map is rewound to 0:00 and the variant
    /// playback hold is released.
    /// </summary>
    private void OnLivePreviewEnded(object sender, RoutedEventArgs e)
    {
        StopBeatMapPulse(resetToStart: true);
        EndVariantPreviewPlaybackHold();
    }

    /// <summary>
    /// Hooks the tick handler once and pushes the current markers. It marks the map as playing at
    /// the current preview position, then starts the timer so later ticks keep it moving.
    /// </summary>
    private void StartBeatMapPulse()
    {
        EnsureBeatMapTimer();
        SyncReactiveBeatMapData();
        ReactiveBeatMap.SetPlayback(ReadLivePreviewSeconds(), ResolveBeatMapDurationSeconds(), true);
        UpdateBeatMapTimeText(ReadLivePreviewSeconds(), ResolveBeatMapDurationSeconds());
        _beatMapPlaybackTimer.Start();
    }

    private void StopBeatMapPulse()
    {
        StopBeatMapPulse(resetToStart: false);
    }

    /// <summary>
    /// With resetToStart the map and time text go back to 0:00. Otherwise the map freezes at the
    /// current preview position with playing set to false.
    /// </summary>
    private void StopBeatMapPulse(bool resetToStart)
    {
        EnsureBeatMapTimer();
        _beatMapPlaybackTimer.Stop();
        if (resetToStart)
        {
            ReactiveBeatMap.ResetPlayback();
            UpdateBeatMapTimeText(0.0, ResolveBeatMapDurationSeconds());
        }
        else
        {
            ReactiveBeatMap.SetPlayback(ReadLivePreviewSeconds(), ResolveBeatMapDurationSeconds(), false);
            UpdateBeatMapTimeText(ReadLivePreviewSeconds(), ResolveBeatMapDurationSeconds());
        }
    }

    /// <summary>
    /// The _beatMapTimerHooked flag stops a second Tick handler from being added, which would
    /// repeat all the per-tick work. Each tick re-reads position and duration and re-sends the
    /// markers, so marker edits made during playback show up on the next tick.
    /// </summary>
    private void EnsureBeatMapTimer()
    {
        if (_beatMapTimerHooked)
        {
            return;
        }

        _beatMapPlaybackTimer.Tick += (_, _) =>
        {
            var currentSeconds = ReadLivePreviewSeconds();
            var durationSeconds = ResolveBeatMapDurationSeconds();
            SyncReactiveBeatMapData();
            ReactiveBeatMap.SetPlayback(currentSeconds, durationSeconds, true);
            UpdateBeatMapTimeText(currentSeconds, durationSeconds);
        };
        _beatMapTimerHooked = true;
    }

    /// <summary>
    /// Does nothing until _model is set. Otherwise it sends the beat, drop, high-energy and
    /// segment-start lists together with the resolved duration.
    /// </summary>
    private void SyncReactiveBeatMapData()
    {
        if (_model == null)
        {
            return;
        }

        var data = _model.Data;
        var durationSeconds = ResolveBeatMapDurationSeconds();
        ReactiveBeatMap.SetMarkers(
            data.BeatMarkersSeconds,
            data.DropMarkersSeconds,
            data.HighEnergyMarkersSeconds,
            data.MusicSegmentStartSeconds,
            durationSeconds);
    }

    /// <summary>
    /// Gives the preview position clamped to zero. It gives 0.0 when no source is set or when
    /// reading the position throws.
    /// </summary>
    private double ReadLivePreviewSeconds()
    {
        try
        {
            if (BeatPreviewMedia.Source != null)
            {
                return Math.Max(0.0, BeatPreviewMedia.Position.TotalSeconds);
            }
        }
        catch
        {
            // Playback position is optional. The beat map still needs a safe fallback.
        }

        return 0.0;
    }

    /// <summary>
    /// Uses the media's natural duration only when it is known and longer than 1 s. Otherwise it
    /// uses the model's effective short duration, raised to at least 1 s. With no model it uses 24
    /// s. Example: a natural duration of 0.8 s falls through, and a model value of 0 becomes 1.0.
    /// </summary>
    private double ResolveBeatMapDurationSeconds()
    {
        try
        {
            if (BeatPreviewMedia.NaturalDuration.HasTimeSpan && BeatPreviewMedia.NaturalDuration.TimeSpan.TotalSeconds > 1.0)
            {
                return BeatPreviewMedia.NaturalDuration.TimeSpan.TotalSeconds;
            }
        }
        catch
        {
            // NaturalDuration can briefly throw while loading. The segment duration fallback is enough for display.
        }

        return _model == null ? 24.0 : Math.Max(1.0, _model.Data.EffectiveShortDurationSeconds());
    }

    private void UpdateBeatMapTimeText(double currentSeconds, double durationSeconds)
    {
        if (BeatMapTimeText == null)
        {
            return;
        }

        // Produces text such as "0:12 / 1:05".
        BeatMapTimeText.Text = FormatBeatMapTime(currentSeconds) + " / " + FormatBeatMapTime(durationSeconds);
    }

    /// <summary>
    /// Negative input clamps to 0, and halves round away from zero before the minutes:seconds
    /// split. Example: 125.5 rounds to 126, which shows as 2:06. 59.5 rounds to 60, which shows as
    /// 1:00.
    /// </summary>
    private static string FormatBeatMapTime(double seconds)
    {
        seconds = Math.Max(0.0, seconds);
        var wholeSeconds = (int)Math.Round(seconds, MidpointRounding.AwayFromZero);
        var minutes = wholeSeconds / 60;
        var restSeconds = wholeSeconds % 60;
        return minutes.ToString("0") + ":" + restSeconds.ToString("00");
    }

    /// <summary>
    /// Stops and rewinds only the live preview element. The beat map is not touched here.
    /// </summary>
    private void OnBeatFixDeckLivePreviewStopClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        BeatPreviewMedia.Stop();
        BeatPreviewMedia.Position = TimeSpan.Zero;
    }
    /// <summary>
    /// The button's CommandParameter holds the favorite's placement id. A blank id, or a sender
    /// that is not a button, is ignored.
    /// </summary>
    private void OnFavoritePreviewClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Button { CommandParameter: string placementId } || string.IsNullOrWhiteSpace(placementId))
        {
            return;
        }

        // On success the restored file path is played at once. On failure only a toast is shown.
        if (Model.TryRestoreFavorite(placementId, out var path))
        {
            PlayPreview(path);
            if (DataContext is ObdemexCardData card)
            {
                // The manifest is written only when DataContext is a ObdemexCardData, since the card
                // id is required.
                BeatMusicFixDeckManifestWriter.Write(card.Id, Model.Data, path, "FavoriteLoaded");
            }

            UiFeedback.Toast("Favorite loaded into Live Preview");
        }
        else
        {
            UiFeedback.Toast("Favorite preview is missing. Build fresh previews.");
        }
    }

    /// <summary>
    /// async void event entry. The task it awaits is already complete, because OpenBeatFixDeckAsync
    /// runs its work synchronously.
    /// </summary>
    private async void OnBeatFixDeckActionClick(object sender, RoutedEventArgs e)
    {
        await OpenBeatFixDeckAsync();
    }

    private System.Threading.Tasks.Task OpenBeatFixDeckAsync()
    {
        OpenRemixDeckOrAskForPreview();
        return System.Threading.Tasks.Task.CompletedTask;
    }

    private void OnBeatLabHeroEffectClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Button { CommandParameter: string effectIdRaw } || string.IsNullOrWhiteSpace(effectIdRaw))
        {
            return;
        }

        Model.SelectBeatLabHeroEffect(effectIdRaw);
        // The toast uses the name the model resolved from the raw effect id, not the raw
        // parameter.
        UiFeedback.Toast(Model.Data.SelectedBeatLabHeroEffectName + " selected.");
        Log.Information("[BEAT_LAB_HERO_EFFECT_SELECTED] Effect={Effect} Target={Target}", Model.Data.SelectedBeatLabHeroEffectId, Model.Data.SelectedBeatLabHeroTarget);
    }

    private void OnBeatLabHeroTargetClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Button { CommandParameter: string targetRegion } || string.IsNullOrWhiteSpace(targetRegion))
        {
            return;
        }

        // Move mode: Ctrl + target chip explicitly moves the selected FX
        // without entering preview or showing the mix. Plain click stays selection-only.
        var ctrlDown = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control;
        if (ctrlDown)
        {
            // Only an explicit FX selection counts as something to move. Without one the
            // Ctrl+click is refused and nothing changes.
            var movingPlacementId = Model.ResolveExplicitSelectedBeatLabFxPlacementId();
            if (string.IsNullOrWhiteSpace(movingPlacementId))
            {
                UiFeedback.Toast("Select an FX bubble first, then Ctrl+click a target to move it.");
                Log.Information("[BEAT_LAB_HERO_TARGET_MOVE_BLOCKED_UI] Target={Target} Reason=NoExplicitFxSelection", targetRegion);
                return;
            }

            // A successful move clears the visible mix, because the rendered video no longer
            // matches the draft. A refused move leaves the mix alone and shows the model's reason.
            if (Model.MoveBeatLabHeroEffectTarget(movingPlacementId, targetRegion, out var moveStatus))
            {
                ClearBeatLabVisibleMixAfterDraftChange("Target moved · press Show Mix to preview.");
                UiFeedback.Toast(moveStatus);
                Log.Information("[BEAT_LAB_HERO_TARGET_MOVED_UI] PlacementId={PlacementId} Target={Target} Mode=CtrlExplicit", movingPlacementId, targetRegion);
            }
            else
            {
                UiFeedback.Toast(string.IsNullOrWhiteSpace(moveStatus) ? "This FX cannot use that target." : moveStatus);
                Log.Information("[BEAT_LAB_HERO_TARGET_MOVE_BLOCKED_UI] PlacementId={PlacementId} Target={Target} Reason=CompatibilityGuard", movingPlacementId, targetRegion);
            }
            return;
        }

        // Plain click selects the target for the next FX only. It never overwrites
        // the currently selected FX and never auto-shows a mix.
        Model.SelectBeatLabHeroTarget(targetRegion);
        // "Tap" and "DrawArea" are the two targets that arm OnBeatLabTargetSurfaceMouseDown for a
        // click on the preview surface.
        var isManual = targetRegion is "Tap" or "DrawArea";
        UiFeedback.Toast(isManual
            ? "Click the Beat Lab preview to place the next FX."
            : "Target set for next FX: " + targetRegion);
        Log.Information("[BEAT_LAB_HERO_TARGET_SELECTED_FOR_NEXT] Effect={Effect} Target={Target} SelectedFx={SelectedFx} MoveExisting=false", Model.Data.SelectedBeatLabHeroEffectId, Model.Data.SelectedBeatLabHeroTarget, Model.BeatLabSelectedFx?.PlacementId ?? string.Empty);
    }

    private void OnBeatLabHeroDurationClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // A missing or non-string parameter becomes "Auto". Any value other than "FullClip" is
        // passed to the model as it is, but is announced as Auto.
        var mode = (sender as Button)?.CommandParameter as string ?? "Auto";
        Model.SelectBeatLabHeroDurationMode(mode);
        UiFeedback.Toast(mode == "FullClip" ? "Trail length: Full clip" : "Trail length: Auto");
        Log.Information("[BEAT_LAB_HERO_DURATION_SELECTED] Effect={Effect} Mode={Mode}", Model.Data.SelectedBeatLabHeroEffectId, Model.Data.BeatLabHeroEffectDurationMode);
    }

    private void OnBeatLabTargetSurfaceMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Surface clicks are ignored unless a manual target ("Tap" or "DrawArea") is selected.
        var manualTargetArmed = Model.Data.SelectedBeatLabHeroTarget is "Tap" or "DrawArea";
        if (!manualTargetArmed)
        {
            return;
        }

        // Surfaces of 1 px or less are skipped so the division below cannot blow up small offsets.
        if (sender is not FrameworkElement surface || surface.ActualWidth <= 1 || surface.ActualHeight <= 1)
        {
            return;
        }

        var point = e.GetPosition(surface);
        // Normalizes the click to 0..1 of the surface. Example: a click at (320, 90) on a 640x360
        // surface gives (0.5, 0.25) before the model maps it to video coordinates.
        var surfaceX = Math.Clamp(point.X / surface.ActualWidth, 0.0, 1.0);
        var surfaceY = Math.Clamp(point.Y / surface.ActualHeight, 0.0, 1.0);
        var video = Model.ConvertBeatLabSurfacePointToVideoPoint(surfaceX, surfaceY);
        Model.SetBeatLabManualTarget(video.X, video.Y);
        // The event is marked handled only when a target was actually placed, so other clicks keep
        // routing.
        e.Handled = true;
        UiFeedback.Toast($"Hero target placed: {video.X:0.00}, {video.Y:0.00}");
        Log.Information("[BEAT_LAB_HERO_TARGET_TAP] Effect={Effect} SurfaceX={SurfaceX:F3} SurfaceY={SurfaceY:F3} VideoX={X:F3} VideoY={Y:F3}", Model.Data.SelectedBeatLabHeroEffectId, surfaceX, surfaceY, video.X, video.Y);
    }

    private void OnBeatLabDeleteHeroEffectClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // A blank id or a refusal from the model leaves the draft and the visible mix unchanged.
        var placementId = ResolveBeatLabFxPlacementFromSender(sender);
        if (string.IsNullOrWhiteSpace(placementId) || !Model.DeleteBeatLabHeroEffect(placementId))
        {
            UiFeedback.Toast("Effect could not be removed.");
            return;
        }

        ClearBeatLabVisibleMixAfterDraftChange("Removed FX · press Show Mix to preview.");
        UiFeedback.Toast("FX removed. Show Mix when ready.");
        Log.Information("[BEAT_LAB_DRAFT_ONLY_CHANGE] Action=Delete PlacementId={PlacementId} AutoShowMix=false", placementId);
    }

    private void OnBeatLabReplaceHeroEffectClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var placementId = ResolveBeatLabFxPlacementFromSender(sender);
        if (string.IsNullOrWhiteSpace(placementId) || !Model.ReplaceBeatLabHeroEffect(placementId))
        {
            UiFeedback.Toast("Effect could not be replaced.");
            return;
        }

        ClearBeatLabVisibleMixAfterDraftChange("Swapped FX · press Show Mix to preview.");
        UiFeedback.Toast("FX swapped. Show Mix when ready.");
        Log.Information("[BEAT_LAB_DRAFT_ONLY_CHANGE] Action=Replace PlacementId={PlacementId} AutoShowMix=false", placementId);
    }

    private void OnBeatLabStrengthClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var placementId = ResolveBeatLabFxPlacementFromSender(sender);
        // The strength level comes from the button's parameter and defaults to "Mid". The
        // placement comes from the bubble the button sits in, or from the current selection.
        var strength = (sender as Button)?.CommandParameter as string ?? "Mid";
        if (string.IsNullOrWhiteSpace(placementId) || !Model.SetBeatLabHeroEffectStrength(placementId, strength))
        {
            UiFeedback.Toast("Select an active FX bubble first.");
            return;
        }

        ClearBeatLabVisibleMixAfterDraftChange(strength + " intensity · press Show Mix to preview.");
        UiFeedback.Toast(strength + " intensity set. Show Mix when ready.");
        Log.Information("[BEAT_LAB_DRAFT_ONLY_CHANGE] Action=Strength PlacementId={PlacementId} Strength={Strength} AutoShowMix=false", placementId, strength);
    }

    /// <summary>
    /// Prefers the applied-effect item bound to the sender and selects it in the model first, so
    /// the following edit and the UI agree on which FX is active. Otherwise it falls back to the
    /// model's current selection, which may be blank.
    /// </summary>
    private string ResolveBeatLabFxPlacementFromSender(object sender)
    {
        if (sender is FrameworkElement { DataContext: BeatLabAppliedHeroEffectItem appliedItem } && !string.IsNullOrWhiteSpace(appliedItem.PlacementId))
        {
            Model.SelectBeatLabAppliedHeroEffect(appliedItem.PlacementId);
            return appliedItem.PlacementId;
        }

        return Model.ResolveSelectedBeatLabFxPlacementId();
    }

    /// <summary>
    /// Only selects the bubble for editing. Unlike the draft edits, this does not clear the visible
    /// mix.
    /// </summary>
    private void OnBeatLabFxStackItemMouseDown(object sender, MouseButtonEventArgs _)
    {
        if (sender is not FrameworkElement { DataContext: BeatLabAppliedHeroEffectItem item })
        {
            return;
        }

        Model.SelectBeatLabAppliedHeroEffect(item.PlacementId);
        UiFeedback.Toast($"Editing {item.EffectName} · {item.StrengthLabel}");
        Log.Information("[BEAT_LAB_FX_STACK_SELECTED] PlacementId={PlacementId} Effect={Effect} Origin={Origin} Strength={Strength}", item.PlacementId, item.EffectId, item.OriginBadgeText, item.StrengthLabel);
    }

    /// <summary>
    /// The carrier is resolved before the hold and overlay are torn down. It is rebound paused at 0
    /// if it exists on disk, otherwise the visual input fallback is loaded. Any exception also ends
    /// in the fallback. MarkPreviewStale runs with clearPath false, so LastPreviewPath survives and
    /// can be rebound again after the next edit.
    /// </summary>
    private void ClearBeatLabVisibleMixAfterDraftChange(string message)
    {
        var carrier = ResolveBeatLabVisibleCarrierPath();

        try
        {
            EndVariantPreviewPlaybackHold();
            StopBeatLabTargetOverlay();
            if (!string.IsNullOrWhiteSpace(carrier) && File.Exists(carrier))
            {
                RebindBeatLabVisibleCarrier(carrier);
            }
            else
            {
                LoadVisualInputFallback(autoPlay: false);
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[BEAT_LIVE_PREVIEW_REBOUND_FAIL]");
            LoadVisualInputFallback(autoPlay: false);
        }

        Model.MarkPreviewStale(message, clearPath: false);
        UpdateLivePreviewPlaceholder();
    }

    /// <summary>
    /// Priority order: LastPreviewPath, then the selected variant preview, the final carrier, and
    /// the locked carrier. The first non-blank path that exists on disk wins, and an empty string
    /// is returned when none do.
    /// </summary>
    private string ResolveBeatLabVisibleCarrierPath()
    {
        var currentCarrier = Model.Data.LastPreviewPath;
        if (!string.IsNullOrWhiteSpace(currentCarrier) && File.Exists(currentCarrier))
        {
            return currentCarrier;
        }

        return new[]
        {
            Model.Data.BeatLabSelectedVariantPreviewPath,
            Model.Data.BeatLabFinalCarrierPath,
            Model.Data.BeatLabLockedCarrierPath
        }.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x!)) ?? string.Empty;
    }

    /// <summary>
    /// Puts the same file on both the live preview and the remix deck, paused at the start, with
    /// the overlay time reset to match.
    /// </summary>
    private void RebindBeatLabVisibleCarrier(string carrier)
    {
        LoadLivePreview(carrier, autoPlay: false);
        AssignRemixDeckSource(carrier);
        RemixDeckMedia.Position = TimeSpan.Zero;
        RemixDeckMedia.Pause();
        UpdateBeatLabTargetOverlayTime(0.0);
        Log.Information("[BEAT_LIVE_PREVIEW_REBOUND] Source={Source} Reason=BeatLabDraftChanged PreviewPathPreserved=true", Path.GetFileName(carrier));
    }

    /// <summary>
    /// Needs an ObdemexCardData DataContext for the build. Any build exception is caught and turned
    /// into a toast and an error log, so callers that await this never see it.
    /// </summary>
    private async Task RebuildBeatLabPreviewAfterControlChangeAsync(string toast)
    {
        var card = DataContext as ObdemexCardData;
        if (card == null)
        {
            UiFeedback.Toast("Beat Lab preview could not rebuild.");
            return;
        }

        try
        {
            GlobalCardStorage.Register(card);
            UiFeedback.Toast(toast);
            // The variant name falls back to "Beat Lab" when none is selected.
            await RunSerializedVariantPreviewBuildAsync(card, Model.Data.SelectedVariant ?? "Beat Lab", toast);
        }
        catch (Exception ex)
        {
            UiFeedback.Toast("Beat Lab mix failed. Check the log.");
            Log.Error(ex, "[BEAT_LAB_CONTROL_REBUILD_FAIL]");
        }
    }

    private void OnBeatLabApplyHeroEffectClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        double currentSeconds;
        try
        {
            // The chip is anchored at the remix deck's position at click time, or at 0 when there
            // is no deck. A null chip means no FX was picked, and nothing else happens.
            currentSeconds = RemixDeckMedia?.Position.TotalSeconds ?? 0.0;
            var chip = Model.ApplySelectedBeatLabHeroEffect(currentSeconds);
            if (chip == null)
            {
                UiFeedback.Toast("Pick an FX first.");
                return;
            }

            if (DataContext is ObdemexCardData card)
            {
                GlobalCardStorage.Register(card);
            }

            UiFeedback.Toast($"Added to your mix: {chip.Name} → {chip.DanceTargetRegion}. Show Mix when ready.");
            Log.Information("[BEAT_LAB_DRAFT_FX_ADDED] Effect={Effect} Target={Target} Time={Time:F3} X={X:F3} Y={Y:F3}", chip.EffectId, chip.DanceTargetRegion, chip.TimeSeconds, chip.DanceDirectionX, chip.DanceDirectionY);
            // Runs only after the chip exists, so the stale mix is cleared for a real draft
            // change. Any exception on this path becomes a toast and a log entry.
            ClearBeatLabVisibleMixAfterDraftChange("FX added · press Show Mix to preview.");
            Log.Information("[BEAT_LAB_DRAFT_ONLY_CHANGE] Action=Add PlacementId={PlacementId} AutoShowMix=false", chip.UserPlacementId);
        }
        catch (Exception ex)
        {
            UiFeedback.Toast("FX could not be added. Check the log.");
            Log.Error(ex, "[BEAT_LAB_DRAFT_FX_ADD_FAIL]");
        }
    }

    private async void OnBeatLabShowMixClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        // Counts only chips the guard treats as editable Beat Lab FX. A null chip list counts as
        // zero and blocks the build.
        var effectCount = Model.Data.EffectChips?.Count(BeatMusicUserHeroEffectGuard.IsEditableBeatLabFx) ?? 0;
        if (effectCount <= 0)
        {
            UiFeedback.Toast("Add at least one FX to the mix first.");
            return;
        }

        await RebuildBeatLabPreviewAfterControlChangeAsync("Building mix preview…");
    }

    private void OnBeatLabDensityClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        // A missing parameter requests "Balanced". The toast and log report the mode the model
        // actually stored.
        var density = (sender as Button)?.CommandParameter as string ?? "Balanced";
        Model.SelectBeatLabFxDensityMode(density);
        ClearBeatLabVisibleMixAfterDraftChange("Density changed · press Show Mix to preview.");
        UiFeedback.Toast("Density: " + Model.Data.BeatLabFxDensityMode + ". Show Mix when ready.");
        Log.Information("[BEAT_LAB_DENSITY_SELECTED] Mode={Mode} AutoShowMix=false", Model.Data.BeatLabFxDensityMode);
    }

    private void OnBeatLabPreviewQualityToggleClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        // Only flips the flag and announces it. No preview is rebuilt here.
        Model.UseFullHdBeatLabPreview = !Model.UseFullHdBeatLabPreview;
        UiFeedback.Toast(Model.UseFullHdBeatLabPreview ? "Preview: Full HD" : "Preview: HD");
    }

    private void OnBeatLabPreviewDurationToggleClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        // Only flips the flag. Per the toast, the limited setting means 15 seconds.
        Model.UseFullBeatLabPreviewDuration = !Model.UseFullBeatLabPreviewDuration;
        UiFeedback.Toast(Model.UseFullBeatLabPreviewDuration
            ? "Full preview enabled. This can take longer."
            : "Preview limited to 15 seconds.");
    }

    /// <summary>
    /// Starts the hype display and awaits 50 ms before running the work. Success ends with "Ready".
    /// Failure ends with "Stopped" and rethrows, so callers still get the exception.
    /// </summary>
    private async Task RunWithHypeAsync(string headline, string subline, Func<Task> action)
    {
        Model.StartHype(headline, subline, "Warming up");
        await Task.Delay(50);
        try
        {
            await action();
            Model.StopHype("Ready");
        }
        catch
        {
            Model.StopHype("Stopped");
            throw;
        }
    }

    private async Task EnsureAnalysisAsync()
    {
        // The silent-analysis check runs first and may leave the data already analyzed, in which
        // case the method returns straight away.
        if (DataContext is ObdemexCardData card)
        {
            Model.EnsureSilentAnalysisIfNeeded(card.Id);
        }

        if (Model.Data.IsAnalyzed)
        {
            return;
        }

        var musicPath = Model.Data.MusicAudioPath;
        if (string.IsNullOrWhiteSpace(musicPath))
        {
            // Without a music path there is nothing to analyze, so the caller gets an
            // InvalidOperationException carrying a message the user can read.
            throw new InvalidOperationException("Choose clip sound, add music, or continue effects-only first.");
        }

        // Durations of 0.1 s or less count as unknown. Example: 0.05 falls back to
        // TargetShortDurationSeconds.
        var audioDuration = Model.Data.AudioDurationSeconds > 0.1
            ? Model.Data.AudioDurationSeconds
            : Model.Data.TargetShortDurationSeconds;

        Model.UpdateHype(
            Model.Data.IsSilentMovementMode ? "Reading movement" : "Reading the beat",
            0.18,
            "▂ ▄ ▆ █ ▆ ▄ ▂");

        // The analysis runs on the thread pool. Silent movement mode builds its analysis from the
        // data. Otherwise shared media evidence is used when it has audio, and the direct beat
        // analyzer is used when it does not.
        var analysis = await Task.Run(() =>
        {
            if (Model.Data.IsSilentMovementMode)
            {
                return BeatMusicSilentAnalysisFactory.Create(Model.Data, audioDuration);
            }

            var evidence = SharedMediaEvidenceResolver.Shared.AnalyzeMedia(musicPath, 0, storyText: null, forceRefresh: false);
            return evidence.Audio == null
                ? BeatMusicBeatAnalyzer.Analyze(musicPath, audioDuration)
                : MediaEvidenceAudioAnalyzerBridge.ToBeatMusicAnalysis(evidence.Audio);
        });

        Model.UpdateHype(
            Model.Data.IsSilentMovementMode ? "Preparing movement moments" : "Finding the strongest song moment",
            0.34,
            "▃ ▅ ▇ █ ▇ ▅ ▃");

        // ConfigureAwait(true) keeps any continuation on the calling (UI) context.
        await Model.ApplyAnalysisRuntimeAsync(analysis).ConfigureAwait(true);
    }

    private void UpdateHypeForVariant(string? variantName, string stage, double progress)
    {
        var publicName = string.IsNullOrWhiteSpace(variantName) ? "preview" : variantName;
        var style = BeatVariantDirectorStyleProfile.Resolve(publicName);
        // Progress below 0.55 shows the first bar pattern, and 0.55 and above shows the second. A
        // blank variant name is resolved as "preview".
        Model.UpdateHype(stage + ": " + style.PublicName, progress, progress < 0.55 ? "▁ ▃ ▅ ▇ ▅ ▃ ▁" : "▂ ▅ █ ▇ █ ▅ ▂");
        Log.Debug("[BEAT_HYPE_STAGE] Stage={Stage} Variant={Variant} Style={Style} Rule={Rule} Progress={Progress:0.00}", stage, publicName, style.PublicName, style.RhythmRule, progress);
    }

    private void OnAddMusicClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var dialog = new OpenFileDialog
        {
            Title = "Choose your own music, audio, or music video",
            Filter = "Audio / video audio|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.wma;*.mp4;*.mov;*.mkv;*.webm|Audio files|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.wma|Video files with audio|*.mp4;*.mov;*.mkv;*.webm|All files|*.*",
            Multiselect = false
        };

        // Cancelling the dialog returns before any hype or model change.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        Model.StartHype("Track dropped in", "Duration, beat scan and preview cache are warming up in the background.", "Charging beat lab");

        // UI-thread duration read must never block on ffprobe. Use instant bitrate estimate only.
        var fastDuration = BeatMusicMediaInfoCache.TryGetDurationSeconds(dialog.FileName, out var instantDurationSeconds)
            ? instantDurationSeconds
            : Model.Data.TargetShortDurationSeconds;

        Model.SetMusic(dialog.FileName, fastDuration);
        UiFeedback.Toast("Music added. Beat Lab keeps working in the background.");
        Log.Information("[BEAT_CARD_AUDIO_ADDED_FAST] Path={Path} InstantDuration={Duration}", dialog.FileName, fastDuration);

        // The precise duration is refined in the background. ContinueWith runs after success or
        // failure alike, and BeginInvoke moves StopHype back onto the dispatcher thread.
        _ = Model.UpdateMusicDurationRuntimeAsync(dialog.FileName, fastDuration)
            .ContinueWith(_ => Dispatcher.BeginInvoke(() => Model.StopHype("Track ready")));
    }
}

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RalmeDor.App.Features.BeatMusic;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.App.UI;
using RalmeDor.Core.Obdemex.Models;
using Serilog;

namespace RalmeDor.App.ObdemexCanvas.Views.BeatMusic;

public partial class BeatMusicCardView
{
    private static readonly ILogger Log = Serilog.Log.ForContext<BeatMusicCardView>();

    private readonly DispatcherTimer _beatMapPlaybackTimer = new() { Interval = TimeSpan.FromMilliseconds(66) };
    private ObdemexCardData? _boundCard;
    private string _beatLabTargetOverlayPreviewPath = string.Empty;
    private string _beatLabQueuedReason = string.Empty;
    private string _beatLabMixQueuedReason = string.Empty;
    private double _beatLabWorkspaceRestoreWidth = 1180;
    private double _beatLabWorkspaceRestoreHeight = 760;

    public BeatMusicCardView()
    {
        InitializeComponent();
        // The model follows the card: a new DataContext drops the old model and binds again.
        DataContextChanged += (_, _) =>
        {
            _model = null;
            BindCard();
        };
        Unloaded += (_, _) =>
        {
            CancelVariantPreviewDeckBuild();
            EndVariantPreviewPlaybackHold();
            _beatMapPlaybackTimer.Stop();
            UnhookBeatRenderCancelEvents();
        };
    }

    /// <summary>
    /// Creates the view model for the bound card once and hands it to the card shell and the Beat
    /// Lab workspace; without a card there is nothing to bind.
    /// </summary>
    private void BindCard()
    {
        if (DataContext is not ObdemexCardData card)
        {
            return;
        }

        if (_model is not null && ReferenceEquals(_boundCard, card))
        {
            return;
        }

        _boundCard = card;
        _model = new BeatMusicCardViewModel(card);
        BeatCardShell.DataContext = _model;
        RemixDeckRoot.DataContext = _model;
        RestoreBeatOverlaySizes();
        TryLoadExistingPreview();
        UpdateLivePreviewPlaceholder();
        Log.Information("[BEAT_CARD_VIEW_BOUND] Card={CardId}", card.Id);
    }

    private double BeatLabSeconds() => RemixDeckMedia?.Position.TotalSeconds ?? 0;

    /// <summary>Pauses background preview work while a preview plays; one hold at a time.</summary>
    private void BeginVariantPreviewPlaybackHold(string reason)
    {
        if (_variantPreviewPlaybackHold is not null)
        {
            return;
        }

        try
        {
            _variantPreviewPlaybackHold = AppRenderEngineConnector.Instance.BeginInteractivePreviewPlayback(reason);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[BEAT_PREVIEW_PLAYBACK_HOLD_FAIL] Reason={Reason}", reason);
        }
    }

    private void EndVariantPreviewPlaybackHold()
    {
        var hold = Interlocked.Exchange(ref _variantPreviewPlaybackHold, null);
        hold?.Dispose();
    }

    private void CancelVariantPreviewDeckBuild()
    {
        // A new generation makes a build still in flight drop its results.
        Interlocked.Increment(ref _variantPreviewBuildGeneration);
        var cts = Interlocked.Exchange(ref _variantPreviewBuildCts, null);
        try
        {
            cts?.Cancel();
            cts?.Dispose();
        }
        catch
        {
        }
    }

    private static string ResolveVariantDeckActionToast(string action) => action switch
    {
        "New 4" or "Reroll all" => "Building 4 new looks...",
        "Keep scene" or "Reroll effects" => "Same scenes, new effects...",
        "Keep effects" or "Reroll scene" => "Same effects, new scenes...",
        _ => action + ": building fresh looks..."
    };

    /// <summary>
    /// Opens the variant deck and renders the looks that are not cached yet, one at a time. A
    /// newer start cancels this one.
    /// </summary>
    private async Task StartVariantPreviewOverlayAsync()
    {
        if (DataContext is not ObdemexCardData card)
        {
            return;
        }

        CancelVariantPreviewDeckBuild();
        var cts = new CancellationTokenSource();
        _variantPreviewBuildCts = cts;
        var generation = _variantPreviewBuildGeneration;
        await EnsureAnalysisAsync().ConfigureAwait(true);
        Model.ShowVariantOverlay();
        Model.MarkVariantPreviewBuildStarted();
        _variantPreviewBuildTask = BuildVariantPreviewTilesAsync(card, generation, cts.Token);
        await _variantPreviewBuildTask.ConfigureAwait(true);
    }

    private async Task BuildVariantPreviewTilesAsync(ObdemexCardData card, int generation, CancellationToken ct)
    {
        try
        {
            foreach (var tile in Model.VariantPreviewTiles.ToList())
            {
                if (ct.IsCancellationRequested || generation != _variantPreviewBuildGeneration)
                {
                    return;
                }

                if (tile.IsReady && File.Exists(tile.PreviewPath))
                {
                    continue;
                }

                Model.MarkVariantPreviewRendering(tile.Name, cached: false);
                try
                {
                    var path = await AppRenderEngineConnector.Instance.RenderBeatMusicVariantPreviewAsync(card, tile.Name, width: 360, height: 640).ConfigureAwait(true);
                    if (generation != _variantPreviewBuildGeneration)
                    {
                        return;
                    }

                    Model.MarkVariantPreviewReady(tile.Name, path, cached: false);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[BEAT_VARIANT_DECK_TILE_FAIL] Card={CardId} Variant={Variant}", card.Id, tile.Name);
                    Model.MarkVariantPreviewFailed(tile.Name, "Preview failed. Try again.");
                }
            }
        }
        finally
        {
            if (generation == _variantPreviewBuildGeneration)
            {
                Model.MarkVariantPreviewBuildComplete();
                BeatMusicVariantPreviewCacheManager.WriteManifest(card.Id, Model.BuildSharedVariantFingerprint(), Model.Data.SelectedVariant, Model.VariantPreviewTiles);
            }
        }
    }

    /// <summary>
    /// A ready variant tile is selected, then opens in Beat Lab after the entry choice: with its
    /// Auto-FX stack, without it, or straight to the final render.
    /// </summary>
    private void OnVariantTileOpenBeatLabClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is not BeatMusicVariantPreviewTileViewModel tile || !tile.HasPreview || !File.Exists(tile.PreviewPath))
        {
            UiFeedback.Toast("Select a ready version first, then open Beat Lab.");
            return;
        }

        Model.SelectVariantPreview(tile);
        Model.HasVariantAutoFxManifest(tile.PreviewPath, tile.Name, out var autoFxCount, out var autoFxSummary);
        var mode = BeatLabVariantEntryDialog.Ask(Window.GetWindow(this), tile.Name, autoFxCount, autoFxSummary);
        if (mode == BeatLabVariantEntryMode.Cancel)
        {
            return;
        }

        Model.HideVariantOverlay();
        var entry = Model.ApplyVariantBeatLabEntry(tile.Name, tile.PreviewPath, mode);
        Log.Information("[BEAT_LAB_VARIANT_ENTRY] Variant={Variant} Mode={Mode} ImportedAutoFx={Imported}", entry.VariantName, mode, entry.ImportedAutoFxCount);
        if (mode == BeatLabVariantEntryMode.DirectRender)
        {
            StartBeatRenderRequest();
            return;
        }

        ShowRemixDeck(tile.PreviewPath);
    }

    private void ToggleBeatLabWorkspaceMaximized()
    {
        if (_isBeatLabWorkspaceMaximized)
        {
            RemixDeckFrame.Width = _beatLabWorkspaceRestoreWidth;
            RemixDeckFrame.Height = _beatLabWorkspaceRestoreHeight;
            _isBeatLabWorkspaceMaximized = false;
        }
        else
        {
            StoreBeatLabWorkspaceRestoreSizeFromFrame();
            var available = ResolveOverlayAvailableSize("RemixDeckFrame");
            RemixDeckFrame.Width = ClampOverlayDimension(available.Width, ResolveFinite(RemixDeckFrame.MinWidth, 640), 3200);
            RemixDeckFrame.Height = ClampOverlayDimension(available.Height, ResolveFinite(RemixDeckFrame.MinHeight, 420), 2100);
            _isBeatLabWorkspaceMaximized = true;
        }

        UpdateBeatLabWorkspaceMaximizeButton();
        RepositionRemixDeckPopup();
    }

    private void ResetBeatLabWorkspace()
    {
        var available = ResolveOverlayAvailableSize("RemixDeckFrame");
        RemixDeckFrame.Width = ClampOverlayDimension(1180, ResolveFinite(RemixDeckFrame.MinWidth, 640), available.Width);
        RemixDeckFrame.Height = ClampOverlayDimension(760, ResolveFinite(RemixDeckFrame.MinHeight, 420), available.Height);
        _isBeatLabWorkspaceMaximized = false;
        StoreBeatOverlaySize("RemixDeckFrame", RemixDeckFrame);
        UpdateBeatLabWorkspaceMaximizeButton();
        RepositionRemixDeckPopup();
    }

    private void UpdateBeatLabWorkspaceMaximizeButton()
    {
        BeatLabWorkspaceMaximizeButton.Content = _isBeatLabWorkspaceMaximized ? "Restore" : "Maximize";
    }

    private static void ApplyOverlaySize(FrameworkElement target, double width, double height)
    {
        // Unset or broken stored sizes leave the element's own size alone.
        if (IsUsableDimension(width)) target.Width = Math.Max(ResolveFinite(target.MinWidth, 0), width);
        if (IsUsableDimension(height)) target.Height = Math.Max(ResolveFinite(target.MinHeight, 0), height);
    }

    /// <summary>The value when it is a finite size above zero, else the fallback.</summary>
    private static double ResolveFinite(double value, double fallback)
        => double.IsFinite(value) && value > 0 ? value : fallback;

    private static bool IsUsableDimension(double value) => double.IsFinite(value) && value >= 1;

    /// <summary>Explicit size first, then the laid-out size, then the fallback; never below the minimum.</summary>
    private static double ResolveOverlayDimension(double explicitValue, double actualValue, double minimum, double fallback)
    {
        var value = IsUsableDimension(explicitValue) ? explicitValue : IsUsableDimension(actualValue) ? actualValue : fallback;
        return value <= 0 ? value : Math.Max(ResolveFinite(minimum, 0), value);
    }

    /// <summary>
    /// The smallest of the element's own maximum, the available space less the margin, and the
    /// hard cap; never below the minimum.
    /// </summary>
    private static double ResolveOverlayMax(double elementMax, double available, double minimum, double hardCap, double margin)
    {
        var max = hardCap;
        if (IsUsableDimension(elementMax)) max = Math.Min(max, elementMax);
        if (IsUsableDimension(available - margin)) max = Math.Min(max, available - margin);
        return Math.Max(minimum, max);
    }

    private static double ClampOverlayDimension(double value, double minimum, double maximum)
    {
        if (!double.IsFinite(value)) return minimum;
        return Math.Clamp(value, minimum, Math.Max(minimum, maximum));
    }
}

/*
 * Drives the Beat card's live preview surface and the Beat Lab remix deck overlay. Picking clips
 * or images updates the model, and the preview element then shows one of these: a rendered preview
 * from the render engine, a ready deck tile, the first input clip or image found on disk, or a
 * bundled mock phone image. The tracked path, _livePreviewSourceKind and
 * _livePreviewAutoPlayAfterOpen connect the load calls to the MediaOpened and MediaFailed
 * handlers, which finish or undo each load. _livePreviewBuildRunning keeps builds from
 * overlapping. The deck handlers open, minimize and hide the workspace, and commit the selected
 * variant's Auto-FX and draft mix when a mix is chosen for render.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using RalmeDor.App.ObdemexCanvas.Core;
using RalmeDor.App.Features.BeatMusic;
using RalmeDor.App.Features.BeatMusic.Brain;
using RalmeDor.App.ObdemexCanvas.Controllers;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.App.UI;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Storage;
using Path = System.IO.Path;

namespace RalmeDor.App.ObdemexCanvas.Views.BeatMusic;

public partial class BeatMusicCardView
{
    /// <summary>
    /// Records what the preview element holds, so later calls can decide whether to reuse, reload
    /// or replace it. EnsureLivePreviewPlayingAsync treats None and MockPlaceholder as "nothing
    /// playable". UpdateLivePreviewPlaceholder reloads the input fallback only for those two
    /// values. OnLivePreviewMediaFailed chooses its recovery from the value that failed.
    /// </summary>
    private enum LivePreviewSourceKind
    {
        None,
        MockPlaceholder,
        InputVideo,
        InputImage,
        RenderedPreview
    }

    /// <summary>
    /// After the clips are added, the card shows the first clip that exists on disk, paused,
    /// instead of a placeholder.
    /// </summary>
    private void OnAddClipsClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var dialog = new OpenFileDialog
        {
            Title = "Choose your clips",
            Filter = "Video files|*.mp4;*.mov;*.mkv;*.webm;*.avi|All files|*.*",
            Multiselect = true
        };
        // ShowDialog returns bool?, so both a cancel (false) and a closed dialog (null) end here
        // without changing anything.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        Model.AddClips(dialog.FileNames);
        LoadVisualInputFallback(autoPlay: false);
        UpdateLivePreviewPlaceholder();
        UiFeedback.Toast($"{dialog.FileNames.Length} clip(s) added");
        Log.Information("[BEAT_CARD_CLIPS_ADDED] Count={Count}", dialog.FileNames.Length);
        // Started without awaiting, so the toast and log above are not delayed by any audio prompt
        // this raises.
        _ = OfferClipAudioIfNeededAsync();
    }

    /// <summary>
    /// Unlike the clip handler, this one does not refresh the preview surface. The new images are
    /// shown only when a later placeholder update or fallback load picks them up.
    /// </summary>
    private void OnAddImagesClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var dialog = new OpenFileDialog
        {
            Title = "Choose your images",
            Filter = "Image files|*.png;*.jpg;*.jpeg;*.webp;*.bmp|All files|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        Model.AddImages(dialog.FileNames);
        UiFeedback.Toast($"{dialog.FileNames.Length} image(s) added");
        Log.Information("[BEAT_CARD_IMAGES_ADDED] Count={Count}", dialog.FileNames.Length);
    }

    /// <summary>
    /// Returns a cached duration first. Otherwise it reads the file as audio and clamps the result
    /// to at least 1 second, so a 0.4 s file reports 1. If the audio read throws, it probes the
    /// file as video and keeps a result above 0.35 s, for example 12.5. A probe of 0.2 or less
    /// falls through to a logged warning and a fixed 24 seconds.
    /// </summary>
    private static double TryReadAudioDuration(string path)
    {
        if (BeatMusicMediaInfoCache.TryGetDurationSeconds(path, out var cachedSeconds))
        {
            return cachedSeconds;
        }

        try
        {
            using var reader = new NAudio.Wave.AudioFileReader(path);
            return Math.Max(1, reader.TotalTime.TotalSeconds);
        }
        catch (Exception ex)
        {
            var probed = BeatMusicFlowModeService.ResolveVideoDurationSeconds(path);
            if (probed > 0.35)
            {
                return probed;
            }

            Log.Warning(ex, "[BEAT_CARD_AUDIO_DURATION_FALLBACK] Path={Path}", path);
            return 24;
        }
    }

    /// <summary>
    /// async void handler. BuildLivePreviewAsync catches render failures itself and reports them by
    /// toast and log.
    /// </summary>
    private async void OnBuildPreviewClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        await BuildLivePreviewAsync(autoPlay: true);
    }

    /// <summary>
    /// On reload, a rendered preview saved earlier is shown paused. Without one, the first existing
    /// input is shown. Any exception is logged at debug level and the card keeps whatever it
    /// showed.
    /// </summary>
    private void TryLoadExistingPreview()
    {
        try
        {
            if (Model.HasPreview && Model.PreviewSourceUri != null)
            {
                LoadLivePreview(Model.PreviewSourceUri.LocalPath, autoPlay: false);
                return;
            }

            LoadVisualInputFallback(autoPlay: false);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[BEAT_CARD_PREVIEW_RELOAD_SKIPPED]");
        }
    }

    /// <summary>
    /// The gates run in order. A running build ends the call. While the deck is building or its
    /// overlay is visible, a ready deck tile is used in place of a full render. If the deck is
    /// active but has no ready tile, the user is told to wait. With nothing to preview, the input
    /// fallback is shown. Only after all of these does the method render.
    /// </summary>
    private async Task BuildLivePreviewAsync(bool autoPlay)
    {
        if (_livePreviewBuildRunning)
        {
            return;
        }

        if (TryUseReadyDeckPreviewForLivePreview(autoPlay, "live-build-gate"))
        {
            return;
        }

        // TryUseReadyDeckPreviewForLivePreview returns false whenever the deck is inactive, so
        // this branch is reached only when the deck is active but no tile is ready.
        if (Model.IsBuildingVariantPreviews || Model.IsVariantOverlayVisible)
        {
            UiFeedback.Toast("Pick a ready deck preview first. Full live preview waits until the deck is closed.");
            return;
        }

        if (!Model.CanPreview)
        {
            LoadVisualInputFallback(autoPlay: false);
            // When the audio decision returns false, the method ends without the "add at least one
            // clip" toast.
            if (!EnsureAudioDecisionBeforePreview(autoPlay))
            {
                return;
            }

            UiFeedback.Toast("Add at least one clip or image first.");
            return;
        }

        // This check comes before the try block, so its exception is not handled by the catch
        // below and leaves the method directly.
        if (DataContext is not ObdemexCardData card)
        {
            throw new InvalidOperationException("Beat Card is not bound to a previewable card.");
        }

        // Set only after every early return and cleared in finally, so a failed or thrown render
        // cannot leave later builds blocked.
        _livePreviewBuildRunning = true;
        try
        {
            await RunWithHypeAsync("Building live preview", "Your preview loads into the phone.", async () =>
            {
                // ConfigureAwait(true) keeps the following model and toast calls on the UI thread.
                await EnsureAnalysisAsync().ConfigureAwait(true);
                Model.MarkPreviewRendering();
                Model.UpdateHype("Rendering live preview", 0.66, "▂ ▅ █ ▇ █ ▅ ▂");
                UiFeedback.Toast("Building live preview...");
                // Full HD renders at 1920x1080 and otherwise at 1280x720. The connector receives
                // height before width.
                var previewHeight = Model.UseFullHdBeatLabPreview ? 1080 : 720;
                var previewWidth = Model.UseFullHdBeatLabPreview ? 1920 : 1280;
                // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
                // the model and element updates below are marshalled through
                // Dispatcher.InvokeAsync.
                var previewPath = await AppRenderEngineConnector.Instance
                    .RenderBeatMusicPreviewAsync(card, CancellationToken.None, previewHeight, previewWidth)
                    .ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    Model.MarkPreviewReady(previewPath);
                    LoadLivePreview(previewPath, autoPlay);
                    UiFeedback.Toast("Live preview ready");
                });
            });
        }
        catch (Exception ex)
        {
            // A failed render marks the model and shows the input clip or image, paused, in place
            // of the broken preview.
            Model.MarkPreviewFailed("Preview failed. Check the log.");
            LoadVisualInputFallback(autoPlay: false);
            UiFeedback.Toast("Live preview failed. Check the log.");
            Log.Error(ex, "[BEAT_CARD_PREVIEW_FAIL] Segment={Segment} Length={Length}", Model.SegmentText, Model.ShortLengthText);
        }
        finally
        {
            _livePreviewBuildRunning = false;
            // Runs after both success and failure so the placeholder and hint match the final
            // source.
            UpdateLivePreviewPlaceholder();
        }
    }

    private void PlayPreview(string path)
    {
        LoadLivePreview(path, autoPlay: true);
    }

    /// <summary>
    /// Every caller that loads a rendered file goes through here, including deck tiles and restored
    /// favourites. All of them are therefore tagged RenderedPreview.
    /// </summary>
    private void LoadLivePreview(string path, bool autoPlay)
    {
        LoadMediaSource(path, autoPlay, LivePreviewSourceKind.RenderedPreview);
    }

    /// <summary>
    /// Chooses in priority order: the first clip that exists on disk, then the first image that
    /// exists on disk, then the mock image. It checks the _model field before Model is read and
    /// does nothing when the field is null.
    /// </summary>
    private void LoadVisualInputFallback(bool autoPlay)
    {
        if (_model == null)
        {
            return;
        }

        var clip = Model.Data.ClipPaths.FirstOrDefault(File.Exists);
        if (!string.IsNullOrWhiteSpace(clip))
        {
            LoadMediaSource(clip, autoPlay, LivePreviewSourceKind.InputVideo);
            return;
        }

        var image = Model.Data.ImagePaths.FirstOrDefault(File.Exists);
        if (!string.IsNullOrWhiteSpace(image))
        {
            try
            {
                // An image is shown through the placeholder Image, not the media element. The
                // media source is cleared, so no MediaOpened event follows and the beat pulse is
                // stopped directly.
                BeatPreviewMedia.Stop();
                BeatPreviewMedia.Source = null;
                _livePreviewCurrentPath = image;
                _livePreviewSourceKind = LivePreviewSourceKind.InputImage;
                SetPreviewPlaceholderImage(image, absoluteFile: true);
                BeatPreviewPlaceholder.Visibility = Visibility.Visible;
                BeatPreviewEmptyHint.Visibility = Visibility.Collapsed;
                StopBeatMapPulse();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[BEAT_LIVE_PREVIEW_IMAGE_FALLBACK_FAIL] Path={Path}", image);
                // If the image cannot be decoded or read, the mock placeholder takes its place, so
                // the card is never left blank.
                ResetToMockPreviewPlaceholder();
            }
            return;
        }

        ResetToMockPreviewPlaceholder();
    }

    /// <summary>
    /// A blank or missing path returns without changing anything. A new source is only assigned
    /// here. Play or pause for it happens in OnLivePreviewMediaOpened, using the stored flag. A
    /// source that is already loaded is played or paused immediately.
    /// </summary>
    private void LoadMediaSource(string path, bool autoPlay, LivePreviewSourceKind sourceKind)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        // Stored before anything else so OnLivePreviewMediaOpened applies the autoPlay value from
        // this latest request.
        _livePreviewAutoPlayAfterOpen = autoPlay;
        // Reuse needs the same path (case-insensitive), a non-null source and the same kind. A
        // file loaded as InputVideo and then requested as RenderedPreview is therefore reloaded.
        var sameSourceAlreadyLoaded = string.Equals(_livePreviewCurrentPath, path, StringComparison.OrdinalIgnoreCase)
                                       && BeatPreviewMedia.Source != null
                                       && _livePreviewSourceKind == sourceKind;
        if (!sameSourceAlreadyLoaded)
        {
            BeatPreviewMedia.Stop();
            BeatPreviewMedia.Source = null;
            _livePreviewCurrentPath = path;
            _livePreviewSourceKind = sourceKind;
            BeatPreviewMedia.Source = new Uri(path, UriKind.Absolute);
        }

        // The live preview is the visible card itself. No duplicate image,
        // no separate video tile, no placeholder legacy graphic.
        BeatPreviewPlaceholder.Visibility = Visibility.Collapsed;
        BeatPreviewEmptyHint.Visibility = Visibility.Collapsed;

        // A new source has not opened yet. Playing or pausing now would act on media that is not
        // ready, so the opened handler takes over.
        if (!sameSourceAlreadyLoaded)
        {
            return;
        }

        // Reached only for the already-loaded source. The playback hold starts before Play,
        // matching the opened handler and the resume path.
        if (autoPlay)
        {
            BeatPreviewMedia.Volume = 1;
            BeginVariantPreviewPlaybackHold("Live Preview");

            BeatPreviewMedia.Play();
            StartBeatMapPulse();
        }
        else
        {
            BeatPreviewMedia.Pause();
            StopBeatMapPulse();
        }
    }

    /// <summary>
    /// Every newly opened source starts at zero. It then plays or pauses according to the flag from
    /// the last LoadMediaSource call. The pause branch also releases the playback hold. Errors are
    /// logged and ignored, and the placeholder refresh still runs.
    /// </summary>
    private void OnLivePreviewMediaOpened(object sender, RoutedEventArgs e)
    {
        try
        {
            BeatPreviewMedia.Position = TimeSpan.Zero;
            if (_livePreviewAutoPlayAfterOpen)
            {
                BeatPreviewMedia.Volume = 1;
                BeginVariantPreviewPlaybackHold("Live Preview");
                BeatPreviewMedia.Play();
                StartBeatMapPulse();
            }
            else
            {
                BeatPreviewMedia.Pause();
                StopBeatMapPulse();
                EndVariantPreviewPlaybackHold();
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[BEAT_LIVE_PREVIEW_MEDIA_OPENED_RECOVERED]");
        }

        UpdateLivePreviewPlaceholder();
    }

    private void OnLivePreviewMediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // Captured before the fields below reset the kind to None.
        var failedKind = _livePreviewSourceKind;
        StopBeatMapPulse();
        BeatPreviewMedia.Source = null;
        _livePreviewCurrentPath = null;
        _livePreviewSourceKind = LivePreviewSourceKind.None;
        // A failed input video came from the first existing clip, and the fallback would pick that
        // same clip again. The mock is used in that case. A failed rendered preview falls back to
        // the inputs, paused.
        if (failedKind == LivePreviewSourceKind.InputVideo)
        {
            ResetToMockPreviewPlaceholder();
        }
        else
        {
            LoadVisualInputFallback(autoPlay: false);
        }
        UiFeedback.Toast("Preview could not play. Rebuild it in Beat Lab.");
        Log.Warning(e.ErrorException, "[BEAT_LIVE_PREVIEW_MEDIA_FAILED]");
    }

    /// <summary>
    /// Plays in this order of preference: the loaded real source, resumed or rewound; the saved
    /// rendered preview; the first clip; a ready deck tile; a new build when the model can preview;
    /// and last, after the audio decision, the input fallback. Unlike BuildLivePreviewAsync, an
    /// input clip is preferred over a deck tile here.
    /// </summary>
    private async Task EnsureLivePreviewPlayingAsync()
    {
        if (_livePreviewBuildRunning)
        {
            UiFeedback.Toast("Preview is still loading.");
            return;
        }

        // Keep this path non-destructive: if the source already exists, rewind/play it;
        // only reload when the source really changed.
        if (BeatPreviewMedia.Source != null && _livePreviewSourceKind != LivePreviewSourceKind.None && _livePreviewSourceKind != LivePreviewSourceKind.MockPlaceholder)
        {
            try
            {
                // Rewinds only when the media is longer than 250 ms and within 80 ms of its end.
                // For a 10 s file, 9.95 s restarts from zero but 9.90 s resumes in place. Media of
                // 250 ms or less resumes from its current position.
                if (BeatPreviewMedia.NaturalDuration.HasTimeSpan)
                {
                    var duration = BeatPreviewMedia.NaturalDuration.TimeSpan;
                    if (duration.TotalMilliseconds > 250 && BeatPreviewMedia.Position >= duration - TimeSpan.FromMilliseconds(80))
                    {
                        BeatPreviewMedia.Position = TimeSpan.Zero;
                    }
                }
            }
            catch
            {
                // If reading the duration or position throws, playback restarts from the
                // beginning.
                BeatPreviewMedia.Position = TimeSpan.Zero;
            }

            BeatPreviewPlaceholder.Visibility = Visibility.Collapsed;
            BeatPreviewEmptyHint.Visibility = Visibility.Collapsed;
            BeatPreviewMedia.Volume = 1;
            BeginVariantPreviewPlaybackHold("Live Preview");
            BeatPreviewMedia.Play();
            StartBeatMapPulse();
            return;
        }

        if (Model.HasPreview && Model.PreviewSourceUri != null)
        {
            LoadLivePreview(Model.PreviewSourceUri.LocalPath, autoPlay: true);
            return;
        }

        var clip = Model.Data.ClipPaths.FirstOrDefault(File.Exists);
        if (!string.IsNullOrWhiteSpace(clip))
        {
            LoadMediaSource(clip, autoPlay: true, LivePreviewSourceKind.InputVideo);
            return;
        }


        if (TryUseReadyDeckPreviewForLivePreview(autoPlay: true, reason: "live-play-gate"))
        {
            return;
        }

        if (Model.IsBuildingVariantPreviews || Model.IsVariantOverlayVisible)
        {
            UiFeedback.Toast("Pick a ready deck preview first. Full live preview waits until the deck is closed.");
            return;
        }

        if (Model.CanPreview)
        {
            await BuildLivePreviewAsync(autoPlay: true);
            return;
        }

        if (!EnsureAudioDecisionBeforePreview(autoPlay: true))
        {
            return;
        }

        // With autoPlay true, a clip plays. An image still appears as a static placeholder.
        LoadVisualInputFallback(autoPlay: true);
    }

    /// <summary>
    /// Also checks the named elements for null, so calls that arrive before they exist do nothing.
    /// A loaded media source hides both overlays. When inputs exist but nothing real is shown, the
    /// fallback is loaded. With no inputs, the mock is shown.
    /// </summary>
    private void UpdateLivePreviewPlaceholder()
    {
        if (_model == null || BeatPreviewPlaceholder == null || BeatPreviewEmptyHint == null)
        {
            return;
        }

        // Both File.Exists checks run on every call, even when the media branch below returns
        // without using them.
        var hasClip = Model.Data.ClipPaths.Any(File.Exists);
        var hasImage = Model.Data.ImagePaths.Any(File.Exists);
        if (BeatPreviewMedia.Source != null)
        {
            // A real video source is already loaded inside the visible card.
            // Keep the mockup completely away so we do not get a second image under the real preview.
            BeatPreviewPlaceholder.Visibility = Visibility.Collapsed;
            BeatPreviewEmptyHint.Visibility = Visibility.Collapsed;
            return;
        }

        if (hasClip || hasImage)
        {
            // An image shown as InputImage leaves Source null, and this kind check keeps repeated
            // calls from reloading it each time.
            if (_livePreviewSourceKind is LivePreviewSourceKind.None or LivePreviewSourceKind.MockPlaceholder)
            {
                LoadVisualInputFallback(autoPlay: false);
            }

            BeatPreviewEmptyHint.Visibility = Visibility.Collapsed;
            return;
        }

        ResetToMockPreviewPlaceholder();
    }

    /// <summary>
    /// Failures while stopping or clearing the media are swallowed, so the state fields and the
    /// mock image are still applied.
    /// </summary>
    private void ResetToMockPreviewPlaceholder()
    {
        try
        {
            BeatPreviewMedia.Stop();
            BeatPreviewMedia.Source = null;
        }
        catch
        {
        }

        _livePreviewCurrentPath = null;
        _livePreviewSourceKind = LivePreviewSourceKind.MockPlaceholder;
        SetPreviewPlaceholderImage("pack://application:,,,/RalmeDor.App;component/Assets/Ui/BeatMusic/beat_mock_phone_preview.png", absoluteFile: false);
        BeatPreviewPlaceholder.Visibility = Visibility.Visible;
        BeatPreviewEmptyHint.Visibility = Visibility.Visible;
        StopBeatMapPulse();
    }

    /// <summary>
    /// OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
    /// IgnoreImageCache makes a replaced file at the same path load again. Freeze makes the bitmap
    /// immutable. Both branches build the same absolute Uri, and pack URIs are absolute as well.
    /// </summary>
    private void SetPreviewPlaceholderImage(string pathOrPackUri, bool absoluteFile)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        image.UriSource = absoluteFile
            ? new Uri(pathOrPackUri, UriKind.Absolute)
            : new Uri(pathOrPackUri, UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        BeatPreviewPlaceholder.Source = image;
    }

    /// <summary>
    /// Active only while the deck is building or its overlay is visible. It picks the first tile
    /// that is marked ready and whose file exists. It returns true only after loading that tile, so
    /// callers stop there.
    /// </summary>
    private bool TryUseReadyDeckPreviewForLivePreview(bool autoPlay, string reason)
    {
        if (_model == null || !(Model.IsBuildingVariantPreviews || Model.IsVariantOverlayVisible))
        {
            return false;
        }

        var readyTile = Model.VariantPreviewTiles.FirstOrDefault(x => x.IsReady && !string.IsNullOrWhiteSpace(x.PreviewPath) && File.Exists(x.PreviewPath!));
        if (readyTile == null)
        {
            return false;
        }

        Log.Information("[BEAT_LIVE_PREVIEW_DECK_SOURCE] Variant={Variant} Reason={Reason} Path={Path}", readyTile.Name, reason, readyTile.PreviewPath);
        LoadLivePreview(readyTile.PreviewPath!, autoPlay);
        return true;
    }

    /// <summary>
    /// Opens Beat Lab only when the last preview file exists. It first fills in the selected
    /// variant's Auto-FX draft, refreshes the control layer only if any were added, and reports
    /// that count in the toast. Any exception becomes a toast and an error log.
    /// </summary>
    private void OpenRemixDeckOrAskForPreview()
    {
        try
        {
            var path = Model.Data.LastPreviewPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                UiFeedback.Toast("Select a ready version first, then open Beat Lab.");
                return;
            }

            var hydratedAutoFxCount = BeatMusicVariantAutoFxBeatLabHandoff.EnsureSelectedVariantAutoFxForBeatLabDraft(Model.Data, Model.Data.SelectedVariant, "OpenBeatLab");
            if (hydratedAutoFxCount > 0)
            {
                Model.RefreshBeatLabControlLayer();
            }

            ShowRemixDeck(path);
            UiFeedback.Toast(hydratedAutoFxCount > 0 ? $"Beat Lab ready · {hydratedAutoFxCount} Auto-FX editable." : "Beat Lab ready.");
            Log.Information("[BEAT_LAB_OPEN] Variant={Variant} Preview={Preview} HydratedAutoFx={HydratedAutoFx}", Model.Data.SelectedVariant, path, hydratedAutoFxCount);
        }
        catch (Exception ex)
        {
            UiFeedback.Toast("Beat Lab could not open. Check the log.");
            Log.Error(ex, "[BEAT_LAB_OPEN_FAIL]");
        }
    }

    /// <summary>
    /// The host is ensured before its DataContext, sizes and source are set. The deck fades in over
    /// 180 ms and slides up from 34 px over 260 ms. The media plays immediately, and a
    /// Background-priority callback later rewinds and pauses it.
    /// </summary>
    private void ShowRemixDeck(string previewPath)
    {
        EnsureRemixDeckInAppWorkspaceHost();
        RemixDeckRoot.DataContext = BeatCardShell.DataContext;
        RestoreBeatOverlaySizes();
        AssignRemixDeckSource(previewPath);

        RemixDeckFrame.Visibility = Visibility.Visible;
        RemixDeckMinimizedBar.Visibility = Visibility.Collapsed;
        SetBeatLabWorkspaceBackdrop(false);
        RemixDeckRoot.Visibility = Visibility.Visible;
        SetBeatLabInAppOverlayVisible(true);
        RepositionRemixDeckPopup();
        RemixDeckRoot.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        RemixDeckTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new DoubleAnimation(34, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.32 } });
        RemixDeckMedia.Position = TimeSpan.Zero;
        RemixDeckMedia.Play();
        _ = RemixDeckMedia.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                // Prime the editor video onto the first frame once the workspace
                // has been laid out, so the editor does not start already running.
                RemixDeckMedia.Position = TimeSpan.Zero;
                RemixDeckMedia.Pause();
                UpdateBeatLabTargetOverlayTime(0d);
            }
            catch
            {
                // A failed first-pose seek must never block opening the workspace.
            }
        }), DispatcherPriority.Background);

    }

    /// <summary>
    /// The toast reads the flag after the toggle, so it describes the new state.
    /// </summary>
    private void OnBeatLabWorkspaceMaximizeClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ToggleBeatLabWorkspaceMaximized();
        UiFeedback.Toast(_isBeatLabWorkspaceMaximized ? "Beat Lab maximized." : "Beat Lab restored.");
    }

    private void OnBeatLabWorkspaceResetClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ResetBeatLabWorkspace();
        UiFeedback.Toast("Beat Lab workspace reset.");
    }

    /// <summary>
    /// Playback, the target overlay and the playback hold stop at once. Visibility and overlay
    /// state change only when the 150 ms fade completes. The fade starts from the current opacity,
    /// so a hide during the open fade continues from where it is.
    /// </summary>
    private void HideRemixDeck()
    {
        RemixDeckMedia.Pause();
        StopBeatLabTargetOverlay();
        EndVariantPreviewPlaybackHold();
        var fade = new DoubleAnimation(RemixDeckRoot.Opacity, 0, TimeSpan.FromMilliseconds(150));
        fade.Completed += (_, _) =>
        {
            RemixDeckRoot.Visibility = Visibility.Collapsed;
            // Keep the editor frame alive but hidden so the next open
            // reuses the already-loaded workspace.
            RemixDeckFrame.Visibility = Visibility.Visible;
            RemixDeckMinimizedBar.Visibility = Visibility.Collapsed;
            SetBeatLabInAppOverlayVisible(false);
        };
        RemixDeckRoot.BeginAnimation(UIElement.OpacityProperty, fade);
        RemixDeckTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new DoubleAnimation(0, 28, TimeSpan.FromMilliseconds(160)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } });
    }

    private void OnRemixDeckFavoriteClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        Model.SaveSelectedPreviewAsFavorite();
        UiFeedback.Toast("Favorite saved");
    }

    private void OnRemixFavoritePreviewClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The favourite id travels in the button's CommandParameter. A null, non-string or blank
        // value does nothing.
        if ((sender as Button)?.CommandParameter is not string favoritePath || string.IsNullOrWhiteSpace(favoritePath))
        {
            return;
        }

        // On a successful restore, the deck and the card both switch to the restored file. The
        // card stays paused and the deck replays from the start. A failed restore only shows a
        // toast.
        if (Model.TryRestoreFavorite(favoritePath, out var restoredPath))
        {
            AssignRemixDeckSource(restoredPath);
            LoadLivePreview(restoredPath, autoPlay: false);
            RemixDeckMedia.Position = TimeSpan.Zero;
            RemixDeckMedia.Play();
            UiFeedback.Toast("Favorite loaded");
            return;
        }

        UiFeedback.Toast("Favorite preview is missing.");
    }


    /// <summary>
    /// Resolves the manifest preview from the locked carrier path when one is set, otherwise from
    /// the last preview. It commits the selected variant's Auto-FX and accepts the current draft
    /// only when the committed mix is not current. It then shows the last preview, paused, on the
    /// card and records and stores the choice when a parent card is bound. Finally it hides the
    /// deck.
    /// </summary>
    private void OnRemixDeckUseForRenderClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        // Resolve the selected sound manifest before treating Beat Lab chips as render truth.
        var resolvedManifestPreviewPath = BeatMusicVariantAutoFxBeatLabHandoff.ResolveSelectedVariantAutoFxManifestPreviewPath(
            Model.Data,
            !string.IsNullOrWhiteSpace(Model.Data.BeatLabLockedCarrierPath) ? Model.Data.BeatLabLockedCarrierPath : Model.Data.LastPreviewPath,
            Model.Data.SelectedVariant);
        var committedAutoFxCount = BeatMusicVariantAutoFxBeatLabHandoff.CommitSelectedVariantAutoFxForRender(Model.Data, resolvedManifestPreviewPath, Model.Data.SelectedVariant);

        // Only accept the current draft as committed truth when the committed mix is missing or stale.
        if (!Model.Data.IsBeatLabCommittedMixCurrent())
        {
            var committedSignature = Model.Data.BuildBeatLabDraftEffectSignature();
            Model.Data.AcceptBeatLabCommittedMixTruth(
                Model.Data.BeatLabDraftRevision,
                committedSignature,
                resolvedManifestPreviewPath);
            Log.Information(
                "[BEAT_REMIX_DECK_USE_FOR_RENDER_ACCEPTED_WITHOUT_SHOW_MIX] Variant={Variant} DraftRevision={DraftRevision} Preview={Preview} Reason=UseForRenderMayCommitCurrentDraft;FinalRenderUsesCurrentEffectChips",
                Model.Data.SelectedVariant,
                Model.Data.BeatLabDraftRevision,
                Path.GetFileName(resolvedManifestPreviewPath ?? string.Empty));
        }

        // A blank or missing LastPreviewPath leaves the card unchanged, because LoadMediaSource
        // returns early.
        LoadLivePreview(Model.Data.LastPreviewPath, autoPlay: false);

        // Feedback, manifest and storage registration need the parent card id, so they are skipped
        // when the view is not bound to a ObdemexCardData.
        var parent = DataContext as ObdemexCardData;
        if (parent != null)
        {
            BeatMusicFeedbackMemory.RecordSelectedForRender(Model.Data);
            BeatMusicBrainManifestWriter.Write(parent.Id, Model.Data);
            GlobalCardStorage.Register(parent);
        }

        HideRemixDeck();
        UiFeedback.Toast(committedAutoFxCount > 0 ? $"This mix is ready for render ({committedAutoFxCount} FX)." : "This mix is ready for render.");
        Log.Information(
            "[BEAT_REMIX_DECK_USE_FOR_RENDER] Variant={Variant} Preview={Preview} Candidate={Candidate} CommittedMixRevision={CommittedRevision} RenderTruthFx={RenderTruthFx}",
            Model.Data.SelectedVariant,
            Model.Data.LastPreviewPath,
            Model.Data.ActiveRemixCandidate?.CandidateId,
            Model.Data.BeatLabCommittedMixRevision,
            committedAutoFxCount);
    }

    private void OnRemixDeckCloseClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        HideRemixDeck();
    }

    /// <summary>
    /// The restore size is stored first, while the frame is still visible. Playback and overlays
    /// stop the same way as in HideRemixDeck, but the root stays shown with only the minimized bar.
    /// </summary>
    private void OnRemixDeckMinimizeClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        StoreBeatLabWorkspaceRestoreSizeFromFrame();
        RemixDeckMedia.Pause();
        StopBeatLabTargetOverlay();
        EndVariantPreviewPlaybackHold();
        EnsureRemixDeckInAppWorkspaceHost();

        // Keep this workspace host active. Minimized mode collapses only
        // the editor frame and shows the minimized bar.
        RemixDeckRoot.BeginAnimation(UIElement.OpacityProperty, null);
        RemixDeckRoot.Opacity = 1;
        RemixDeckRoot.Visibility = Visibility.Visible;
        RemixDeckFrame.Visibility = Visibility.Collapsed;
        RemixDeckMinimizedBar.Visibility = Visibility.Visible;
        SetBeatLabWorkspaceBackdrop(true);
        SetBeatLabInAppOverlayVisible(true);
        RepositionRemixDeckPopup();
        UiFeedback.Toast("Beat Lab minimized.");
        Log.Information("[BEAT_LAB_WORKSPACE_MINIMIZED]");
    }
}

/*
 * Part of the Beat Music card view that handles two jobs on the WPF dispatcher. The first is a
 * consent overlay that asks whether a clip's own audio should drive beat sync before a render or
 * preview may go ahead. The Ensure gates call OfferClipAudioIfNeededAsync, which moves the overlay
 * through its checking, offer and warning states; the click handlers record the choice and
 * ContinueAfterAudioDecision resumes the blocked action. The second job rebuilds the Beat Lab mix
 * preview, swaps it into RemixDeckMedia while keeping the play position, and starts a timer that
 * feeds playback time to the target overlay. Shared flags and a generation counter keep builds
 * serialized and discard stale results.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using RalmeDor.App.Features.BeatMusic;
using RalmeDor.App.UI;
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.App.ObdemexCanvas.Views.BeatMusic
{
    public partial class BeatMusicCardView
    {
        /// <summary>
        /// Built lazily by InitializeAudioConsentUi and attached to the shell's root grid; it stays
        /// null when that root is not a Grid, and every show and hide call then does nothing.
        /// </summary>
        private Grid? _audioConsentOverlay;
        private TranslateTransform? _audioConsentTranslate;
        private TextBlock? _audioConsentTitle;
        private TextBlock? _audioConsentBody;
        private Button? _audioConsentPrimary;
        private Button? _audioConsentSecondary;
        private Button? _audioConsentClose;
        /// <summary>
        /// Result of the last clip audio lookup; null means no readable audio was found, and the
        /// primary button then falls back to effects-only mode.
        /// </summary>
        private BeatMusicClipAudioOffer? _clipAudioOffer;
        /// <summary>
        /// True while the overlay shows the no-music warning; it changes what both buttons do:
        /// primary confirms effects-only, and secondary closes the overlay instead of opening the
        /// warning.
        /// </summary>
        private bool _audioConsentIsNoMusicWarning;
        /// <summary>
        /// Set when a render or preview was blocked while awaiting the audio choice;
        /// ContinueAfterAudioDecision is the only place that clears these flags and reruns the
        /// blocked action.
        /// </summary>
        private bool _pendingRenderAfterAudioConsent;
        private bool _pendingPreviewAfterAudioConsent;
        private bool _pendingPreviewAutoPlay;
        /// <summary>
        /// Token source for the audio lookup in flight; each new lookup swaps in a fresh one and
        /// cancels the previous one, so only the latest lookup holds a live token.
        /// </summary>
        private CancellationTokenSource? _audioConsentCts;
        /// <summary>
        /// Mix build guard: while a build runs, further requests only set the queued flag and the
        /// running loop builds once more; the generation counter lets a finished build see that a
        /// newer run has started.
        /// </summary>
        private bool _beatLabMixRunning;
        private bool _beatLabMixQueued;
        private int _beatLabMixGeneration;
        private DispatcherTimer? _beatLabTargetOverlayTimer;
        /// <summary>
        /// Stops target track preparations from overlapping; a request that arrives while one is in
        /// progress is dropped, not queued.
        /// </summary>
        private bool _beatLabTargetTrackPreparing;
        private bool _beatMapTimerHooked;
        private bool _livePreviewAutoPlayAfterOpen;
        private bool _livePreviewBuildRunning;
        private string? _livePreviewCurrentPath;
        private LivePreviewSourceKind _livePreviewSourceKind;
        private bool _isBeatLabWorkspaceMaximized;
        private Grid? _beatLabInAppOverlayHost;
        private Panel? _beatLabInAppOverlayOwner;
        private Border? _beatRenderCancelPanel;
        private bool _renderCancelEventsHooked;
        private Button? _variantInspectBackButton;
        private StackPanel? _variantInspectMiniStrip;
        private bool _variantInspectControlsReady;
        private const int VariantPreviewMaxParallelRenders = 1;
        private CancellationTokenSource? _variantPreviewBuildCts;
        private Task? _variantPreviewBuildTask;
        private int _variantPreviewBuildGeneration;
        private bool _beatLabMixBuildRunning;
        private bool _beatLabMixBuildQueued;
        private int _beatLabMixBuildSerial;
        private CancellationTokenSource? _beatLabMixBuildCts;
        private IDisposable? _variantPreviewPlaybackHold;
        private BeatMusicCardViewModel? _model;

        /// <summary>
        /// Creates the consent overlay once and adds it to the shell's root grid; later calls
        /// return at once, so every show path can call it freely. Nothing is built if
        /// BeatCardShell's child is not a Grid.
        /// </summary>
        private void InitializeAudioConsentUi()
        {
            var root = BeatCardShell?.Child as Grid;
            if (root is null || _audioConsentOverlay is not null) return;

            // Starts 24 px low, which matches the slide-up animation in ShowAudioConsent.
            _audioConsentTranslate = new TranslateTransform { Y = 24 };
            // Starts collapsed and transparent; the translucent dark background dims the card
            // beneath while the overlay is shown.
            _audioConsentOverlay = new Grid
            {
                Visibility = Visibility.Collapsed,
                Opacity = 0,
                Background = new SolidColorBrush(Color.FromArgb(182, 3, 7, 18)),
                RenderTransform = _audioConsentTranslate
            };
            // The high z-index keeps the overlay above any other root grid children that use a
            // lower value.
            Panel.SetZIndex(_audioConsentOverlay, 86);

            var card = new Border
            {
                Width = 560,
                MaxWidth = 620,
                Padding = new Thickness(24),
                CornerRadius = new CornerRadius(28),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                BorderBrush = new SolidColorBrush(Color.FromRgb(117, 246, 255)),
                BorderThickness = new Thickness(1.4),
                Background = new LinearGradientBrush(Color.FromRgb(7, 13, 31), Color.FromRgb(35, 8, 48), 36),
                Effect = new DropShadowEffect { BlurRadius = 42, ShadowDepth = 0, Color = Color.FromRgb(255, 43, 214), Opacity = .48 }
            };
            var panel = new StackPanel();
            card.Child = panel;
            panel.Children.Add(new TextBlock { Text = "♫", FontSize = 42, Foreground = new SolidColorBrush(Color.FromRgb(140, 246, 255)), HorizontalAlignment = HorizontalAlignment.Center });
            // Title and body start empty; SetAudioConsentText fills them for each state.
            _audioConsentTitle = new TextBlock { FontSize = 28, FontWeight = FontWeights.Black, Foreground = Brushes.White, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            _audioConsentBody = new TextBlock { FontSize = 14, Foreground = new SolidColorBrush(Color.FromRgb(217, 242, 255)), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14, 10, 14, 0) };
            panel.Children.Add(_audioConsentTitle);
            panel.Children.Add(_audioConsentBody);

            // Three columns: two equal button columns with a fixed 14 px gap, so the secondary
            // choice sits on the left and the primary on the right.
            var buttons = new Grid { Margin = new Thickness(0, 24, 0, 0) };
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            _audioConsentSecondary = MakeAudioConsentButton("Effects only", false);
            _audioConsentPrimary = MakeAudioConsentButton("Use clip sound", true);
            Grid.SetColumn(_audioConsentSecondary, 0);
            Grid.SetColumn(_audioConsentPrimary, 2);
            buttons.Children.Add(_audioConsentSecondary);
            buttons.Children.Add(_audioConsentPrimary);
            panel.Children.Add(buttons);
            // Closes the overlay without recording any choice; the pending render or preview flags
            // stay set, so a later choice still resumes them.
            _audioConsentClose = MakeAudioConsentButton("Not now", false);
            _audioConsentClose.Height = 34;
            _audioConsentClose.Margin = new Thickness(0, 14, 0, 0);
            _audioConsentClose.Click += (_, e) => { e.Handled = true; HideAudioConsent(); };
            panel.Children.Add(_audioConsentClose);

            _audioConsentSecondary.Click += OnAudioConsentSecondaryClick;
            _audioConsentPrimary.Click += OnAudioConsentPrimaryClick;
            _audioConsentOverlay.Children.Add(card);
            root.Children.Add(_audioConsentOverlay);

        }

        /// <summary>
        /// Primary buttons get dark text on a cyan-to-magenta gradient with a stronger glow;
        /// secondary buttons get white text on a translucent fill with a fainter cyan glow.
        /// </summary>
        private static Button MakeAudioConsentButton(string text, bool primary) => new()
        {
            Content = text,
            Height = 46,
            FontWeight = FontWeights.Bold,
            Foreground = primary ? Brushes.Black : Brushes.White,
            BorderThickness = new Thickness(1.1),
            BorderBrush = new SolidColorBrush(primary ? Color.FromRgb(255, 118, 232) : Color.FromRgb(85, 204, 255)),
            Background = primary
                ? new LinearGradientBrush(Color.FromRgb(47, 235, 255), Color.FromRgb(255, 43, 214), 0)
                : new SolidColorBrush(Color.FromArgb(88, 5, 18, 38)),
            Effect = new DropShadowEffect
            {
                BlurRadius = primary ? 24 : 12,
                ShadowDepth = 0,
                Color = primary ? Color.FromRgb(255, 43, 214) : Color.FromRgb(0, 223, 255),
                Opacity = primary ? .6 : .28
            }
        };

        /// <summary>
        /// Returns when no decision is needed and shows the warning directly when the card has no
        /// clips. Otherwise it shows a disabled checking state, looks for audio in the clips, and
        /// then shows either the offer or the no-audio warning.
        /// </summary>
        private async Task OfferClipAudioIfNeededAsync()
        {
            if (!Model.NeedsAudioDecision) return;
            InitializeAudioConsentUi();
            if (Model.Data.ClipPaths.Count == 0)
            {
                ShowNoMusicWarningState("No music selected", "No clip sound is available. You can still render movement-based effects, but Beat Card sync will be limited.");
                return;
            }

            // The checking state is drawn before the lookup starts, so the user sees feedback
            // during a slow probe.
            await ShowAudioCheckingStateAsync();
            var cts = new CancellationTokenSource();
            // Installs the new token source atomically, then cancels and disposes the one from any
            // earlier lookup; failures from that cleanup are ignored so they cannot stop the new
            // lookup.
            var previous = Interlocked.Exchange(ref _audioConsentCts, cts);
            try { previous?.Cancel(); previous?.Dispose(); } catch { }
            var card = DataContext as ObdemexCardData;
            // The card id is used only for logging; Guid.Empty is logged when the DataContext is
            // not a card.
            var cardId = card?.Id ?? Guid.Empty;
            Log.Information("[BEAT_CLIP_AUDIO_OFFER_CHECK_START] Card={Card} Clips={Clips}", cardId, Model.Data.ClipPaths.Count);
            var offer = await Model.FindClipAudioOfferAsync(cts.Token);
            // Checked again after the await because the decision may have been made while the
            // lookup ran; a late result is then dropped without changing the overlay.
            if (!Model.NeedsAudioDecision) return;
            _clipAudioOffer = offer;
            if (offer is not null)
            {
                Log.Information("[BEAT_CLIP_AUDIO_OFFER_READY] Card={Card} Clip={Clip} Duration={Duration:0.000}", cardId, Path.GetFileName(offer.ClipPath), offer.DurationSeconds);
                ShowAudioOfferState(offer);
                return;
            }
            Log.Warning("[BEAT_CLIP_AUDIO_OFFER_NONE] Card={Card} Clips={Clips}", cardId, Model.Data.ClipPaths.Count);
            ShowNoMusicWarningState("No clip sound found", "This clip has no readable audio track. You can still render movement-based effects, but Beat Card sync will be limited.");
        }

        /// <summary>
        /// Gate for rendering. It returns true when no decision is pending; otherwise it remembers
        /// the request, opens the overlay without awaiting it and returns false, so the caller must
        /// stop and let ContinueAfterAudioDecision restart the render.
        /// </summary>
        private bool EnsureAudioDecisionBeforeRender()
        {
            if (!Model.NeedsAudioDecision) return true;
            _pendingRenderAfterAudioConsent = true;
            _ = OfferClipAudioIfNeededAsync();
            return false;
        }

        /// <summary>
        /// Same gate for previews; the autoPlay choice is stored so the deferred preview is built
        /// with it, and a later call overwrites the stored value.
        /// </summary>
        private bool EnsureAudioDecisionBeforePreview(bool autoPlay)
        {
            if (!Model.NeedsAudioDecision) return true;
            _pendingPreviewAfterAudioConsent = true;
            _pendingPreviewAutoPlay = autoPlay;
            _ = OfferClipAudioIfNeededAsync();
            return false;
        }

        private async Task ShowAudioCheckingStateAsync()
        {
            _audioConsentIsNoMusicWarning = false;
            SetAudioConsentText("Checking clip sound…", "Obvovo is checking whether your clip already has usable audio.", "Use clip sound", "Effects only");
            SetAudioConsentButtonsEnabled(false);
            ShowAudioConsent();
            // Yields at Render priority so the overlay can be drawn before the caller moves on to
            // the audio lookup.
            await Dispatcher.Yield(DispatcherPriority.Render);
        }

        private void ShowAudioOfferState(BeatMusicClipAudioOffer offer)
        {
            _audioConsentIsNoMusicWarning = false;
            // The secondary button reads No music here but does not pick it directly;
            // OnAudioConsentSecondaryClick first switches to the warning state for confirmation.
            SetAudioConsentText("Use existing clip sound?", "This clip has audio. Use it for beat sync and choreography timing?\n" + Path.GetFileName(offer.ClipPath), "Use clip sound", "No music");
            SetAudioConsentButtonsEnabled(true);
            ShowAudioConsent();
        }

        private void ShowNoMusicWarningState(string title, string body)
        {
            _audioConsentIsNoMusicWarning = true;
            // Adds a confirmation line to the given body; primary then confirms effects-only, and
            // secondary acts as Back, which closes the overlay.
            SetAudioConsentText(title, body + "\n\nConfirm only if you want effects based on movement without real music sync.", "Continue effects only", "Back");
            SetAudioConsentButtonsEnabled(true);
            ShowAudioConsent();
        }

        /// <summary>
        /// Builds the overlay first if needed; each control is null-checked because nothing is
        /// built when the shell root is not a Grid.
        /// </summary>
        private void SetAudioConsentText(string title, string body, string primary, string secondary)
        {
            InitializeAudioConsentUi();
            if (_audioConsentTitle is not null) _audioConsentTitle.Text = title;
            if (_audioConsentBody is not null) _audioConsentBody.Text = body;
            if (_audioConsentPrimary is not null) _audioConsentPrimary.Content = primary;
            if (_audioConsentSecondary is not null) _audioConsentSecondary.Content = secondary;
        }

        /// <summary>
        /// Used to block clicks during the checking state and while a choice is being applied.
        /// </summary>
        private void SetAudioConsentButtonsEnabled(bool enabled)
        {
            if (_audioConsentPrimary is not null) _audioConsentPrimary.IsEnabled = enabled;
            if (_audioConsentSecondary is not null) _audioConsentSecondary.IsEnabled = enabled;
            if (_audioConsentClose is not null) _audioConsentClose.IsEnabled = enabled;
        }

        /// <summary>
        /// An async void event handler, so all the work sits inside the try and failures become a
        /// log entry and a toast. It returns silently when the DataContext is not a card. The
        /// buttons stay disabled while the choice is applied; on failure they are enabled again and
        /// the overlay stays open for another try.
        /// </summary>
        private async void OnAudioConsentPrimaryClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (DataContext is not ObdemexCardData card) return;
            try
            {
                SetAudioConsentButtonsEnabled(false);
                // Effects-only is chosen either to confirm the warning or when no offer exists, so
                // the primary button never applies clip audio without a found offer.
                if (_audioConsentIsNoMusicWarning || _clipAudioOffer is null)
                {
                    Model.UseSilentMovementOnly(card.Id);
                    UiFeedback.Toast("Effects-only mode enabled.");
                }
                else
                {
                    await Model.UseOriginalClipAudioAsync(card.Id, _clipAudioOffer.ClipPath, _clipAudioOffer.DurationSeconds);
                    UiFeedback.Toast("Clip sound selected.");
                }
                // The overlay closes only after the choice succeeds, and then any blocked render
                // or preview resumes.
                HideAudioConsent();
                ContinueAfterAudioDecision();
            }
            catch (Exception ex)
            {
                SetAudioConsentButtonsEnabled(true);
                UiFeedback.Toast("Audio choice failed. Try adding music manually.");
                Log.Warning(ex, "[BEAT_AUDIO_CONSENT_APPLY_FAIL]");
            }
        }

        /// <summary>
        /// A two-step refusal: from the offer state this only shows the warning; from the warning
        /// state it closes the overlay without recording a choice.
        /// </summary>
        private void OnAudioConsentSecondaryClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_audioConsentIsNoMusicWarning)
            {
                HideAudioConsent();
                return;
            }
            ShowNoMusicWarningState("No music selected", "Beat Card works best with music. Without it, Obvovo can still render movement-aware effects, but the result will not be true beat-synced editing.");
        }

        /// <summary>
        /// Reruns the actions blocked by the Ensure gates. Both are posted at Background priority,
        /// so they run after the current click handling; if both were pending, both are scheduled,
        /// render first.
        /// </summary>
        private void ContinueAfterAudioDecision()
        {
            if (_pendingRenderAfterAudioConsent)
            {
                _pendingRenderAfterAudioConsent = false;
                Dispatcher.BeginInvoke(new Action(StartBeatRenderRequest), DispatcherPriority.Background);
            }
            if (_pendingPreviewAfterAudioConsent)
            {
                // Copied before the flag is cleared so the posted lambda keeps this value even if
                // a later gate call changes the field.
                var autoPlay = _pendingPreviewAutoPlay;
                _pendingPreviewAfterAudioConsent = false;
                Dispatcher.BeginInvoke(new Action(async () => await BuildLivePreviewAsync(autoPlay)), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Fades the overlay in over 180 ms while it slides up from 24 px below over 240 ms, with a
        /// slight overshoot.
        /// </summary>
        private void ShowAudioConsent()
        {
            InitializeAudioConsentUi();
            if (_audioConsentOverlay is null || _audioConsentTranslate is null) return;
            _audioConsentOverlay.Visibility = Visibility.Visible;
            _audioConsentOverlay.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = new QuadraticEase() });
            _audioConsentTranslate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(24, 0, TimeSpan.FromMilliseconds(240)) { EasingFunction = new BackEase { Amplitude = .24, EasingMode = EasingMode.EaseOut } });
        }

        /// <summary>
        /// Fades out over 150 ms from the current opacity, so a hide during the show animation does
        /// not jump; the overlay slides 18 px down meanwhile and is collapsed only when the fade
        /// completes.
        /// </summary>
        private void HideAudioConsent()
        {
            if (_audioConsentOverlay is null || _audioConsentTranslate is null) return;
            var hide = new DoubleAnimation(_audioConsentOverlay.Opacity, 0, TimeSpan.FromMilliseconds(150));
            hide.Completed += (_, _) => _audioConsentOverlay.Visibility = Visibility.Collapsed;
            _audioConsentOverlay.BeginAnimation(OpacityProperty, hide);
            _audioConsentTranslate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, 18, TimeSpan.FromMilliseconds(150)));
        }

        /// <summary>
        /// Serializes mix preview builds. A call made during a running build records its reason,
        /// marks the deck busy and returns, and the running loop then builds again. Any number of
        /// queued requests therefore collapse into one extra build that uses the last reason. The
        /// card and autoPlay values of queued calls are not used; the loop keeps the first
        /// caller's.
        /// </summary>
        private async Task RunBeatLabMixPreviewAsync(ObdemexCardData card, string reason, bool autoPlay = true)
        {
            if (card is null) return;
            if (_beatLabMixRunning)
            {
                _beatLabMixQueued = true;
                _beatLabQueuedReason = string.IsNullOrWhiteSpace(reason) ? "queued" : reason;
                // The busy state is set only when the call is already on the UI thread.
                if (Dispatcher.CheckAccess())
                {
                    SetRemixDeckBusy(true);
                }
                UiFeedback.Toast("Mix queued. Updating after current build…");
                Log.Information("[BEAT_LAB_MIX_QUEUED] Card={CardId} Reason={Reason}", card.Id, reason);
                return;
            }

            _beatLabMixRunning = true;
            // The generation goes up once per outer run, not once per loop pass, so queued
            // rebuilds share the generation of the run that absorbed them.
            var generation = ++_beatLabMixGeneration;
            try
            {
                do
                {
                    _beatLabMixQueued = false;
                    // A blank reason falls back to the stored queued reason; after each pass, the
                    // queued reason becomes the reason for the next pass.
                    var currentReason = string.IsNullOrWhiteSpace(reason) ? _beatLabQueuedReason : reason;
                    await BuildBeatLabMixOnceAsync(card, currentReason, generation, autoPlay);
                    reason = _beatLabQueuedReason;
                }
                while (_beatLabMixQueued);
            }
            finally
            {
                // The flags are cleared even on failure so the next request can start a build, and
                // the busy state is cleared on the UI thread whichever thread runs the finally.
                _beatLabMixRunning = false;
                _beatLabMixQueued = false;
                if (Dispatcher.CheckAccess())
                {
                    SetRemixDeckBusy(false);
                }
                else
                {
                    await Dispatcher.InvokeAsync(() => SetRemixDeckBusy(false), DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// One build pass. It captures the player position, picks the variant or remix preview path
        /// from the reason, and creates the file only if it is missing. If the pass is still
        /// current and the file becomes readable, it swaps the file into the deck and starts target
        /// overlay preparation. Any exception is logged and ends the pass.
        /// </summary>
        private async Task BuildBeatLabMixOnceAsync(ObdemexCardData card, string reason, int generation, bool autoPlay)
        {
            try
            {
                int resumeMs = 0;
                double resumeAt = 0;
                bool wasPlaying = false;
                // Player state is read through the dispatcher because the media element is a UI
                // object.
                await Dispatcher.InvokeAsync(() =>
                {
                    resumeMs = (int)Math.Max(0, RemixDeckMedia.Position.TotalMilliseconds);
                    resumeAt = RemixDeckMedia.Position.TotalSeconds;
                    wasPlaying = RemixDeckMedia.Clock?.CurrentState == ClockState.Active;
                }, DispatcherPriority.Normal);
                // When playback is past 0.1 s, the resume point is the position cut to whole
                // milliseconds: 12.3456 s gives 12345 ms, so 12.345 s. Otherwise the raw seconds
                // are kept, which still restores a paused position.
                if (wasPlaying && resumeAt > 0.1)
                {
                    resumeAt = Math.Max(0, resumeMs / 1000d);
                }

                var prefs = BeatVideoPreferences.Load();
                // Any reason that contains variant, in any letter case, selects the variant
                // preview, and every other reason selects the remix preview; the same test picks
                // the creation call below.
                var previewPath = reason.Contains("variant", StringComparison.OrdinalIgnoreCase)
                    ? Model.BuildVariantQuickMixPreviewPath(prefs)
                    : Model.BuildQuickMixPreviewPath(prefs);

                // An existing file at the path is reused as it is; only a missing file triggers a
                // build.
                var alreadyExists = File.Exists(previewPath);
                Log.Information("[BEAT_LAB_MIX_PREVIEW_START] Card={CardId} Reason={Reason} Gen={Generation} Existing={Existing} Path={Path}",
                    card.Id,
                    reason,
                    generation,
                    alreadyExists,
                    previewPath);

                if (!alreadyExists)
                {
                    // Progress text is sent to the UI thread when it is reported from another
                    // thread.
                    var progress = new Progress<string>(text =>
                    {
                        if (Dispatcher.CheckAccess())
                        {
                            Model.ProgressText = text;
                        }
                        else
                        {
                            _ = Dispatcher.BeginInvoke(() => Model.ProgressText = text);
                        }
                    });

                    if (reason.Contains("variant", StringComparison.OrdinalIgnoreCase))
                    {
                        await Model.CreateVariantQuickMixPreviewAsync(prefs, progress);
                    }
                    else
                    {
                        await Model.CreateRemixQuickMixPreviewAsync(prefs, progress);
                    }
                }

                // A build whose generation is no longer the latest is discarded before it touches
                // the player.
                if (generation != _beatLabMixGeneration)
                {
                    Log.Information("[BEAT_LAB_MIX_PREVIEW_STALE] Card={CardId} Gen={Generation} Current={Current}", card.Id, generation, _beatLabMixGeneration);
                    return;
                }

                // A file that never becomes readable is logged and left unplayed, and the current
                // deck source is not changed.
                if (!await WaitForPreviewFileReadyAsync(previewPath))
                {
                    Log.Warning("[BEAT_LAB_MIX_PREVIEW_NOT_READY] Card={CardId} Path={Path}", card.Id, previewPath);
                    return;
                }

                Log.Information("[BEAT_LAB_MIX_PREVIEW_READY] Card={CardId} Reason={Reason} Gen={Generation} ResumeAt={ResumeAt:0.000} Path={Path}", card.Id, reason, generation, resumeAt, previewPath);

                await RefreshRemixDeckSourceAsync(previewPath, autoPlay, resumeAt);

                // Do not create target tracks from the old silent media state.
                // Wait for the new MediaElement to report its real NaturalVideoSize
                // before building or showing a target map.
                BeginBeatLabTargetOverlayForPreview(previewPath);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[BEAT_LAB_MIX_PREVIEW_FAIL] Card={CardId} Reason={Reason} Gen={Generation}", card.Id, reason, generation);
            }
        }

        /// <summary>
        /// Swaps the deck's media. On the UI thread it ends any playback hold, stops the target
        /// overlay, stops the player and clears its source; after a short pause it assigns the new
        /// path, seeks, and either plays or pauses. It returns early when the file does not exist,
        /// and failures are logged.
        /// </summary>
        private async Task RefreshRemixDeckSourceAsync(string previewPath, bool autoPlay, double resumeAt)
        {
            if (string.IsNullOrWhiteSpace(previewPath) || !File.Exists(previewPath)) return;

            try
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    EndVariantPreviewPlaybackHold();
                    StopBeatLabTargetOverlay();
                    RemixDeckMedia.Stop();
                    // Clearing the source first makes the later assignment a real change, even
                    // when the new preview uses the same path.
                    RemixDeckMedia.Source = null;
                }, DispatcherPriority.Render);

                // ConfigureAwait(false) lets the rest run off the UI thread, which is why the next
                // step goes back through the dispatcher.
                await Task.Delay(80).ConfigureAwait(false);

                await Dispatcher.InvokeAsync(() =>
                {
                    AssignRemixDeckSource(previewPath);

                    // If the old preview was playing, continue from that position.
                    if (resumeAt > 0.05)
                        RemixDeckMedia.Position = TimeSpan.FromSeconds(Math.Max(0, resumeAt));
                    else
                        RemixDeckMedia.Position = TimeSpan.Zero;

                    // Autoplay calls BeginVariantPreviewPlaybackHold with the editor label and
                    // restarts the overlay timer; when paused, the overlay is updated once at the
                    // seek position instead of ticking.
                    if (autoPlay)
                    {
                        BeginVariantPreviewPlaybackHold("Beat Lab Editor");
                        RemixDeckMedia.Play();
                        StartBeatLabTargetOverlayTimer();
                    }
                    else
                    {
                        RemixDeckMedia.Pause();
                        UpdateBeatLabTargetOverlayTime(RemixDeckMedia.Position.TotalSeconds);
                    }
                }, DispatcherPriority.Render);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[BEAT_LAB_MIX_SOURCE_REFRESH_FAIL] Path={Path}", previewPath);
            }
        }

        /// <summary>
        /// Polls up to 20 times at 100 ms intervals, about two seconds, until the file exists and
        /// is larger than 4096 bytes by both its metadata and an opened stream. ReadWrite sharing
        /// lets the open succeed while the writer still holds the file. Returns false for a blank
        /// path or when every attempt fails.
        /// </summary>
        private static async Task<bool> WaitForPreviewFileReadyAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;

            for (int i = 0; i < 20; i++)
            {
                try
                {
                    var fi = new FileInfo(path);
                    if (fi.Exists && fi.Length > 4096)
                    {
                        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        if (stream.Length > 4096)
                            return true;
                    }
                }
                catch
                {
                    // ffmpeg can still own the last bytes for a short time.
                }

                await Task.Delay(100).ConfigureAwait(false);
            }

            return false;
        }

        /// <summary>
        /// Records the preview path for the overlay. Once the viewport can be computed from the
        /// player, it starts the timer and a background target track preparation; when the viewport
        /// is not ready it starts neither and keeps the current track.
        /// </summary>
        private void BeginBeatLabTargetOverlayForPreview(string previewPath)
        {
            if (string.IsNullOrWhiteSpace(previewPath) || !File.Exists(previewPath)) return;

            _beatLabTargetOverlayPreviewPath = previewPath;
            if (!UpdateBeatLabTargetOverlayViewport())
            {
                Log.Information("[BEAT_LAB_TARGET_OVERLAY_WAIT_MEDIA_SIZE_V1] Preview={Preview} Reason=MediaElement has not reported NaturalVideoSize yet; keep last model-backed track until MediaOpened.",
                    Path.GetFileName(previewPath));
                return;
            }

            StartBeatLabTargetOverlayTimer();
            // Started without awaiting; its own guard and error logging handle overlap and
            // failure.
            _ = PrepareBeatLabTargetTrackForPreviewAsync(previewPath);
        }

        /// <summary>
        /// Asks the model to prepare the next target track for the preview without forcing it. When
        /// the model reports success and the overlay root exists, the timer is restarted on the
        /// dispatcher. The guard is reset in finally so a failed attempt does not block later ones.
        /// </summary>
        private async Task PrepareBeatLabTargetTrackForPreviewAsync(string previewPath)
        {
            if (_beatLabTargetTrackPreparing) return;
            _beatLabTargetTrackPreparing = true;
            try
            {
                var counted = await Model.PrepareBeatLabNextTargetTrackAsync(previewPath, force: false, CancellationToken.None);
                if (counted && BeatLabTargetOverlayRoot is not null)
                {
                    await Dispatcher.InvokeAsync(StartBeatLabTargetOverlayTimer, DispatcherPriority.Background);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[BEAT_LAB_TARGET_OVERLAY_PREPARE_FAIL] Preview={Preview}", Path.GetFileName(previewPath));
            }
            finally
            {
                _beatLabTargetTrackPreparing = false;
            }
        }

        private void StartBeatLabTargetOverlayTimer()
        {
            // The timer is created once on first use and then reused; starting it again while it
            // is enabled is skipped.
            _beatLabTargetOverlayTimer ??= CreateBeatLabTargetOverlayTimer();
            if (!_beatLabTargetOverlayTimer.IsEnabled)
                _beatLabTargetOverlayTimer.Start();
        }

        /// <summary>
        /// Ticks every 125 ms, eight times a second, at Background priority on this view's
        /// dispatcher, and passes the current Beat Lab time to the model. Exceptions in a tick are
        /// logged so the timer keeps running.
        /// </summary>
        private DispatcherTimer CreateBeatLabTargetOverlayTimer()
        {
            var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(125)
            };
            timer.Tick += delegate
            {
                try
                {
                    UpdateBeatLabTargetOverlayTime(BeatLabSeconds());
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[BEAT_LAB_TARGET_OVERLAY_TIMER_FAIL]");
                }
            };
            return timer;
        }

        /// <summary>
        /// Stops the ticking and clears the overlay's preview path; the timer object is kept for
        /// reuse.
        /// </summary>
        private void StopBeatLabTargetOverlay()
        {
            _beatLabTargetOverlayTimer?.Stop();
            _beatLabTargetOverlayPreviewPath = string.Empty;
        }

        /// <summary>
        /// Wraps the model update so a failure from a tick or a paused seek only logs a warning.
        /// </summary>
        private void UpdateBeatLabTargetOverlayTime(double seconds)
        {
            try
            {
                Model.UpdateBeatLabLiveTargetTime(seconds);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[BEAT_LAB_TARGET_OVERLAY_TIME_FAIL]");
            }
        }

    }
}

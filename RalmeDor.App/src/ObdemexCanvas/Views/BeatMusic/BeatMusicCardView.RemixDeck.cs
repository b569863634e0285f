/*
 * Hosts the Beat Lab remix deck editor as an overlay inside the main window, drives its preview
 * media, and starts or cancels a render of the bound card. Opening or restoring the deck moves
 * RemixDeckRoot out of RemixDeckPopup into a generated overlay Grid added to a panel near the top
 * of the window. The same host fields are later used for sizing: the bounds helpers and the
 * resize-thumb handler read the host's actual size, and sizes are written back into Model.Data so
 * a later RestoreBeatOverlaySizes can reapply them. Render requests go out through EngineEventBus,
 * and the cancel panel hides again when a complete, failed or cancelled event arrives for this
 * card's Id.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using RalmeDor.App.Features.BeatMusic;
using RalmeDor.App.UI;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Storage;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Diagnostics;
using Serilog;

namespace RalmeDor.App.ObdemexCanvas.Views.BeatMusic;

public partial class BeatMusicCardView : UserControl
{
    /// <summary>
    /// Brings the deck back from its minimized bar: it re-hosts the root, shows the frame, restores
    /// the dark backdrop and makes the overlay host visible.
    /// </summary>
    private void OnRemixDeckRestoreClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        EnsureRemixDeckInAppWorkspaceHost();
        // Clearing the opacity animation first is required, because a running or held animation
        // value would override the local Opacity of 1 set next.
        RemixDeckRoot.BeginAnimation(UIElement.OpacityProperty, null);
        RemixDeckRoot.Opacity = 1;
        RemixDeckRoot.Visibility = Visibility.Visible;
        RemixDeckFrame.Visibility = Visibility.Visible;
        RemixDeckMinimizedBar.Visibility = Visibility.Collapsed;
        SetBeatLabWorkspaceBackdrop(false);
        SetBeatLabInAppOverlayVisible(true);
        // Bounds are applied again on a deferred dispatcher pass, so they use the host's size
        // after the re-shown deck has been laid out.
        RepositionRemixDeckPopup();
        UiFeedback.Toast("Beat Lab restored.");
        Log.Information("[BEAT_LAB_WORKSPACE_RESTORED_FROM_MINIMIZED]");
    }

    private void OnRemixDeckPlayClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The playback hold is started before Play and, in the pause and stop handlers, ended
        // after the media halts, so the hold covers the whole time the preview is audible.
        BeginVariantPreviewPlaybackHold("Beat Lab Editor");
        RemixDeckMedia.Play();
        StartBeatLabTargetOverlayTimer();
    }

    private void OnRemixDeckPauseClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        RemixDeckMedia.Pause();
        EndVariantPreviewPlaybackHold();
        // The overlay is told the position where playback stopped, so its time display stays on
        // the paused frame rather than resetting.
        UpdateBeatLabTargetOverlayTime(RemixDeckMedia.Position.TotalSeconds);
    }

    private void OnRemixDeckStopClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        RemixDeckMedia.Stop();
        // Stop alone is followed by an explicit rewind, so the next Play starts from zero and the
        // overlay time of 0 matches the media.
        RemixDeckMedia.Position = TimeSpan.Zero;
        EndVariantPreviewPlaybackHold();
        UpdateBeatLabTargetOverlayTime(0);
    }

    private void OnRemixDeckReplayClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Replay rewinds and then plays again, so it behaves like the stop handler followed by the
        // play handler.
        RemixDeckMedia.Stop();
        RemixDeckMedia.Position = TimeSpan.Zero;
        BeginVariantPreviewPlaybackHold("Beat Lab Editor");
        RemixDeckMedia.Play();
        StartBeatLabTargetOverlayTimer();
    }

    /// <summary>
    /// Playback that finishes on its own is reset the same way as the Stop button, which also ends
    /// the playback hold.
    /// </summary>
    private void OnRemixDeckMediaEnded(object sender, RoutedEventArgs e)
    {
        RemixDeckMedia.Stop();
        RemixDeckMedia.Position = TimeSpan.Zero;
        EndVariantPreviewPlaybackHold();
        UpdateBeatLabTargetOverlayTime(0);
    }

    /// <summary>
    /// Loads a preview file into the deck player, rewound and stopped; a blank path or a file that
    /// does not exist leaves the current source untouched.
    /// </summary>
    private void AssignRemixDeckSource(string previewPath)
    {
        if (string.IsNullOrWhiteSpace(previewPath) || !File.Exists(previewPath))
            return;

        // The path is turned into an absolute Uri because MediaElement.Source takes a Uri, not a
        // file path.
        var uri = new Uri(previewPath, UriKind.Absolute);
        RemixDeckMedia.Stop();
        RemixDeckMedia.Source = uri;
        RemixDeckMedia.Position = TimeSpan.Zero;
        BeginBeatLabTargetOverlayForPreview(previewPath);
    }

    /// <summary>
    /// Records the frame's current size for a later restore, with 1180 by 760 passed as the
    /// fallback values when the frame has no usable size.
    /// </summary>
    private void StoreBeatLabWorkspaceRestoreSizeFromFrame()
    {
        _beatLabWorkspaceRestoreWidth = ResolveOverlayDimension(RemixDeckFrame.Width, RemixDeckFrame.ActualWidth, RemixDeckFrame.MinWidth, 1180);
        _beatLabWorkspaceRestoreHeight = ResolveOverlayDimension(RemixDeckFrame.Height, RemixDeckFrame.ActualHeight, RemixDeckFrame.MinHeight, 760);
    }

    /// <summary>
    /// Only toggles the busy overlay's visibility; callers own the decision of when work starts and
    /// ends.
    /// </summary>
    private void SetRemixDeckBusy(bool busy)
    {
        RemixDeckBusyOverlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Keeps the visible Beat Lab workspace inside the Obvovo layout.
    /// The workspace lives inside the Obvovo window layout as an overlay.
    /// </summary>
    private void EnsureRemixDeckPopupPlacement()
    {
        // Placement is handled entirely by re-hosting into the in-app overlay; nothing here opens
        // the popup.
        EnsureRemixDeckInAppWorkspaceHost();
    }


    /// <summary>
    /// Moves RemixDeckRoot into an overlay Grid that is a child of the window's top panel. The Grid
    /// is created again whenever the resolved owner panel changes, and any exception is logged
    /// while the popup is kept closed.
    /// </summary>
    private void EnsureRemixDeckInAppWorkspaceHost()
    {
        try
        {
            Window window = Window.GetWindow(this);
            Panel?
            ownerHost = ResolveBeatLabWindowOverlayOwner(window);

            // When no owner panel can be found, the root stays wherever it is now and only its
            // size limits are refreshed.
            if (ownerHost is null)
            {
                // Do not fall back to a Popup.
                ApplyBeatLabTopLayerBounds(window);
                return;
            }

            // A new host is built when none exists or the owner panel changed; the old host is
            // removed from its previous owner first, so a host is never left behind in a panel
            // that is no longer used.
            if (_beatLabInAppOverlayHost is null || !ReferenceEquals(_beatLabInAppOverlayOwner, ownerHost))
            {
                DetachBeatLabInAppWorkspaceHost(reattachToPopup: false);

                _beatLabInAppOverlayOwner = ownerHost;
                // The host starts collapsed, so the deck does not appear until
                // SetBeatLabInAppOverlayVisible(true) is called.
                _beatLabInAppOverlayHost = new Grid
                {
                    Visibility = Visibility.Collapsed,
                    Background = null,
                    ClipToBounds = false,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    IsHitTestVisible = true,
                    Focusable = false
                };
                // A Z-index of 9999 keeps the host above the other children of the owner panel, so
                // the deck covers the app content.
                Panel.SetZIndex(_beatLabInAppOverlayHost, 9999);
                ownerHost.Children.Add(_beatLabInAppOverlayHost);

                Log.Information("[BEAT_LAB_IN_APP_WORKSPACE_HOST_READY] Owner={Owner}", ownerHost.GetType().Name);
            }

            // A WPF element can have only one logical parent, so the root must be cleared from
            // Popup.Child before it can be added to the host's Children.
            RemixDeckPopup.IsOpen = false;
            if (ReferenceEquals(RemixDeckPopup.Child, RemixDeckRoot))
                RemixDeckPopup.Child = null;

            if (!ReferenceEquals(RemixDeckRoot.Parent, _beatLabInAppOverlayHost))
            {
                // The same single-parent rule applies when the root currently sits in another
                // panel: it is removed from there first.
                if (RemixDeckRoot.Parent is Panel oldPanel)
                    oldPanel.Children.Remove(RemixDeckRoot);

                _beatLabInAppOverlayHost.Children.Add(RemixDeckRoot);
            }

            // NaN width and height switch the root to automatic sizing, so with Stretch alignment
            // it fills the whole host Grid.
            RemixDeckRoot.Width = double.NaN;
            RemixDeckRoot.Height = double.NaN;
            RemixDeckRoot.HorizontalAlignment = HorizontalAlignment.Stretch;
            RemixDeckRoot.VerticalAlignment = VerticalAlignment.Stretch;
            RemixDeckRoot.ClipToBounds = false;
            ApplyBeatLabTopLayerBounds(window);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[BEAT_LAB_IN_APP_WORKSPACE_HOST_FAIL]");
            try { RemixDeckPopup.IsOpen = false; } catch { }
        }
    }

    /// <summary>
    /// Picks the panel that will own the overlay host, in this order: the window content when it is
    /// a Panel, then the Panel inside a ContentControl content, then the card shell's parent panel;
    /// it returns null when none of these match.
    /// </summary>
    private Panel? ResolveBeatLabWindowOverlayOwner(Window? window)
    {
        if (window?.Content is Panel directPanel)
            return directPanel;

        if (window?.Content is ContentControl contentControl && contentControl.Content is Panel contentPanel)
            return contentPanel;

        if (BeatCardShell.Parent is Panel cardParent)
            return cardParent;

        return null;
    }

    /// <summary>
    /// Minimized mode drops the background. A null Background is not hit-testable in WPF, so clicks
    /// in empty areas pass through to the app underneath.
    /// </summary>
    private void SetBeatLabWorkspaceBackdrop(bool minimized)
    {
        try
        {
            // The alpha of 216 out of 255 gives a dark, mostly opaque scrim behind the workspace
            // frame.
            RemixDeckRoot.Background = minimized
                ? null
                : new SolidColorBrush(Color.FromArgb(216, 3, 7, 18));
        }
        catch { }
    }

    /// <summary>
    /// Does nothing before a host has been created, so callers may call it at any time.
    /// </summary>
    private void SetBeatLabInAppOverlayVisible(bool visible)
    {
        try
        {
            if (_beatLabInAppOverlayHost is not null)
                _beatLabInAppOverlayHost.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
    }

    /// <summary>
    /// Removes the root from the host and the host from its owner, then clears both fields. With
    /// reattachToPopup true, the root goes back into the popup, but only when the popup is empty.
    /// </summary>
    private void DetachBeatLabInAppWorkspaceHost(bool reattachToPopup)
    {
        try
        {
            // The popup is closed before its child is changed, so the root is never moved while
            // the popup is showing.
            RemixDeckPopup.IsOpen = false;

            if (_beatLabInAppOverlayHost is not null)
            {
                if (_beatLabInAppOverlayHost.Children.Contains(RemixDeckRoot))
                    _beatLabInAppOverlayHost.Children.Remove(RemixDeckRoot);

                if (_beatLabInAppOverlayOwner is not null && _beatLabInAppOverlayOwner.Children.Contains(_beatLabInAppOverlayHost))
                    _beatLabInAppOverlayOwner.Children.Remove(_beatLabInAppOverlayHost);
            }

            _beatLabInAppOverlayHost = null;
            _beatLabInAppOverlayOwner = null;

            if (reattachToPopup && RemixDeckPopup.Child is null)
                RemixDeckPopup.Child = RemixDeckRoot;
        }
        catch { }
    }

    /// <summary>
    /// Re-applies bounds at Background priority, after pending layout work has run, so the
    /// ActualWidth and ActualHeight values it reads are current; it skips this while the deck is
    /// hidden.
    /// </summary>
    private void RepositionRemixDeckPopup()
    {
        try
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (RemixDeckRoot.Visibility != Visibility.Visible)
                    return;

                ApplyBeatLabTopLayerBounds(Window.GetWindow(this));
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch { }
    }

    /// <summary>
    /// Bounds the visible Beat Lab workspace to the main Obvovo window layout.
    /// </summary>
    private void ApplyBeatLabTopLayerBounds(Window? window)
    {
        try
        {
            var content = window?.Content as FrameworkElement;

            // The host's actual size is tried first. The nested fallbacks then try the window
            // content, the window, this control, and finally the constants 1600 by 900.
            double ownerW = ResolveFinite(_beatLabInAppOverlayHost?.ActualWidth ?? 0, 0);
            double ownerH = ResolveFinite(_beatLabInAppOverlayHost?.ActualHeight ?? 0, 0);
            double availableW = ResolveFinite(ownerW, ResolveFinite(content?.ActualWidth ?? 0, ResolveFinite(window?.ActualWidth ?? 0, ResolveFinite(ActualWidth, 1600))));
            double availableH = ResolveFinite(ownerH, ResolveFinite(content?.ActualHeight ?? 0, ResolveFinite(window?.ActualHeight ?? 0, ResolveFinite(ActualHeight, 900))));

            // The available space never drops below 900 by 620. For example, an 800 px wide host
            // is treated as 900, which gives a MaxWidth of at least 852.
            availableW = Math.Max(900, availableW);
            availableH = Math.Max(620, availableH);

            RemixDeckRoot.Width = double.NaN;
            RemixDeckRoot.Height = double.NaN;
            RemixDeckRoot.HorizontalAlignment = HorizontalAlignment.Stretch;
            RemixDeckRoot.VerticalAlignment = VerticalAlignment.Stretch;
            // The 48 and 72 px reserves leave a margin around the frame, but MaxWidth and
            // MaxHeight never fall below the frame's minimum; a 1400 px host gives a MaxWidth of
            // 1352.
            RemixDeckFrame.MaxWidth = Math.Max(RemixDeckFrame.MinWidth, availableW - 48.0);
            RemixDeckFrame.MaxHeight = Math.Max(RemixDeckFrame.MinHeight, availableH - 72.0);

            ObvovoLogThrottle.Information(
                Log,
                "BEAT_LAB_IN_APP_WORKSPACE_BOUNDS",
                "[BEAT_LAB_IN_APP_WORKSPACE_BOUNDS] Width={Width:0} Height={Height:0} Placement=WindowOverlayHost",
                availableW,
                availableH);
        }
        catch { }
    }

    /// <summary>
    /// Hides the deck at once with no fade, and stops playback, the target overlay and the playback
    /// hold.
    /// </summary>
    private void HideBeatLabWorkspaceImmediately()
    {
        try
        {
            RemixDeckMedia.Pause();
            StopBeatLabTargetOverlay();
            EndVariantPreviewPlaybackHold();
            RemixDeckRoot.BeginAnimation(UIElement.OpacityProperty, null);
            RemixDeckRoot.Opacity = 0;
            RemixDeckRoot.Visibility = Visibility.Collapsed;
            // The frame is made visible and the minimized bar collapsed, so the next time the deck
            // is shown it opens in its full, non-minimized state.
            RemixDeckFrame.Visibility = Visibility.Visible;
            RemixDeckMinimizedBar.Visibility = Visibility.Collapsed;
            SetBeatLabInAppOverlayVisible(false);
            RemixDeckPopup.IsOpen = false;
        }
        catch { }
    }

    /// <summary>
    /// Each step must pass before the next one: the audio decision, then analysis, then creating
    /// variants, then the CanRender check. Only after all of these is the card projected, stored
    /// and the render requested.
    /// </summary>
    private void StartBeatRenderRequest()
    {
        if (!EnsureAudioDecisionBeforeRender()) return;

        try
        {
            EnsureAnalysis();
            // Variants are created only once; the VariantsCreated flag stops a second call from
            // rebuilding them.
            if (!Model.Data.VariantsCreated)
                Model.CreateVariants();

            if (!Model.CanRender)
            {
                // The hint depends on the mode: silent movement mode needs visual media, and the
                // other mode needs music or an effects-only confirmation.
                UiFeedback.Toast(Model.Data.IsSilentMovementMode
                    ? "Add at least one clip or image first."
                    : "Add music or confirm effects-only mode first.");
                Log.Warning(
                    "[BEAT_CARD_RENDER_NOT_READY] Segment={Segment} Length={Length} Music={Music} Clips={Clips} Images={Images} Analyzed={Analyzed} Variants={Variants} Mode={Mode}",
                    Model.SegmentText,
                    Model.ShortLengthText,
                    !string.IsNullOrWhiteSpace(Model.Data.MusicAudioPath),
                    Model.Data.ClipPaths.Count,
                    Model.Data.ImagePaths.Count,
                    Model.Data.IsAnalyzed,
                    Model.Data.VariantsCreated,
                    Model.Data.BeatAudioSourceMode);
                return;
            }

            if (DataContext is not ObdemexCardData card)
                throw new InvalidOperationException("Beat Card is not bound to a renderable card.");

            // The card is projected and registered in storage before the request is raised, so the
            // render request follows a stored card state.
            BeatMusicVideoStoryProjection.ApplyToCard(card);
            GlobalCardStorage.Register(card);
            // The cancel panel is shown and the terminal events are hooked before the request is
            // raised, so a render that ends quickly still finds the panel to hide.
            ShowBeatRenderCancelPanel();
            UiFeedback.Toast(Model.Data.IsSilentMovementMode
                ? "Rendering effects-only short. You can cancel anytime."
                : "Beat render package ready. Rendering short...");
            Log.Information(
                "[BEAT_CARD_RENDER_REQUEST] Segment={Segment} Length={Length} Summary={Summary} AudioMode={AudioMode}",
                Model.SegmentText,
                Model.ShortLengthText,
                Model.Data.LastPreparedHandoffSummary,
                Model.Data.BeatAudioSourceMode);
            EngineEventBus.RaiseRenderRequested(card.Id);
        }
        catch (Exception ex)
        {
            // On failure, the cancel panel is hidden again if it was shown; if it was never
            // created, the hide call returns without doing anything.
            HideBeatRenderCancelPanel();
            UiFeedback.Toast("Beat render could not start. Check the log.");
            Log.Error(ex, "[BEAT_CARD_RENDER_REQUEST_FAIL] Segment={Segment} Length={Length}", Model.SegmentText, Model.ShortLengthText);
        }
    }

    /// <summary>
    /// The flag stops duplicate subscriptions; subscribing twice would run OnBeatRenderTerminal
    /// twice for each event.
    /// </summary>
    private void HookBeatRenderCancelEvents()
    {
        if (_renderCancelEventsHooked) return;
        EngineEventBus.CardRenderComplete += OnBeatRenderTerminal;
        EngineEventBus.CardRenderFailed += OnBeatRenderTerminal;
        EngineEventBus.CardRenderCancelled += OnBeatRenderTerminal;
        _renderCancelEventsHooked = true;
    }

    private void UnhookBeatRenderCancelEvents()
    {
        if (!_renderCancelEventsHooked) return;
        EngineEventBus.CardRenderComplete -= OnBeatRenderTerminal;
        EngineEventBus.CardRenderFailed -= OnBeatRenderTerminal;
        EngineEventBus.CardRenderCancelled -= OnBeatRenderTerminal;
        _renderCancelEventsHooked = false;
    }

    /// <summary>
    /// The bus events may be raised off the UI thread, so the handler calls itself again through
    /// the Dispatcher before it touches any controls.
    /// </summary>
    private void OnBeatRenderTerminal(Guid cardId)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnBeatRenderTerminal(cardId), System.Windows.Threading.DispatcherPriority.Background);
            return;
        }

        // The bus is shared by all cards, so events for any other card Id are ignored.
        if (DataContext is not ObdemexCardData card || card.Id != cardId) return;
        HideBeatRenderCancelPanel();
    }

    /// <summary>
    /// Builds the cancel banner once, adds it to the shell's root Grid, and fades it in each time
    /// it is shown. If the shell child is not a Grid, nothing is shown.
    /// </summary>
    private void ShowBeatRenderCancelPanel()
    {
        if (BeatCardShell.Child is not Grid shellGrid) return;

        if (_beatRenderCancelPanel is null)
        {
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition());
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.Children.Add(new TextBlock
            {
                Text = "Rendering short…",
                Foreground = Brushes.White,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            });

            var cancelButton = new Button
            {
                Content = "Cancel render",
                Height = 32,
                Padding = new Thickness(14, 0, 14, 0),
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(140, 255, 43, 120)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(255, 118, 232)),
                BorderThickness = new Thickness(1)
            };
            cancelButton.Click += OnBeatRenderCancelClick;
            Grid.SetColumn(cancelButton, 1);
            content.Children.Add(cancelButton);

            _beatRenderCancelPanel = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 112),
                Padding = new Thickness(18, 10, 18, 10),
                CornerRadius = new CornerRadius(20),
                Background = new SolidColorBrush(Color.FromArgb(220, 6, 14, 30)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(140, 246, 255)),
                BorderThickness = new Thickness(1.2),
                Child = content,
                Opacity = 0,
                Visibility = Visibility.Collapsed,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 24,
                    ShadowDepth = 0,
                    Color = Color.FromRgb(0, 223, 255),
                    Opacity = 0.42
                }
            };
            // A Z-index of 84 places the banner above the card's ordinary content within the shell
            // grid.
            Panel.SetZIndex(_beatRenderCancelPanel, 84);
            shellGrid.Children.Add(_beatRenderCancelPanel);
        }

        HookBeatRenderCancelEvents();
        _beatRenderCancelPanel.Visibility = Visibility.Visible;
        // Each show restarts the fade from 0, even when the banner is already visible.
        _beatRenderCancelPanel.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
    }

    private void HideBeatRenderCancelPanel()
    {
        if (_beatRenderCancelPanel is null) return;
        // The fade starts from the current opacity, so hiding in the middle of a fade-in does not
        // jump. The banner is collapsed only once the fade completes.
        var fade = new DoubleAnimation(_beatRenderCancelPanel.Opacity, 0, TimeSpan.FromMilliseconds(160));
        fade.Completed += (_, _) => _beatRenderCancelPanel.Visibility = Visibility.Collapsed;
        _beatRenderCancelPanel.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    private void OnBeatRenderCancelClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (DataContext is not ObdemexCardData card) return;
        // This only asks the engine to cancel the render. The banner stays until a cancelled,
        // failed or complete event for this card arrives.
        EngineEventBus.RaiseRenderCancelRequested(card.Id);
        UiFeedback.Toast("Cancel requested. Running render will stop at the next safe point.");
    }

    /// <summary>
    /// The thumb's Tag has the form "TargetName:Edges". For example, "RemixDeckFrame:BottomRight"
    /// resizes the frame, growing its width by the horizontal change and its height by the vertical
    /// change.
    /// </summary>
    private void OnBeatOverlayResizeDragDelta(object sender, DragDeltaEventArgs e)
    {
        try
        {
            if (sender is not Thumb thumb || thumb.Tag is not string tagInfo) return;

            int idx = tagInfo.IndexOf(':');
            // A colon at the start, a trailing colon or no colon at all is rejected, so both the
            // target name and the edge part are always non-empty.
            if (idx <= 0 || idx >= tagInfo.Length - 1) return;

            string targetName = tagInfo.Substring(0, idx);
            string edgeInfo = tagInfo.Substring(idx + 1);

            var target = FindName(targetName) as FrameworkElement;
            // When FindName cannot resolve the frame, the field itself is used, so the deck can
            // still be resized.
            if (target is null && string.Equals(targetName, "RemixDeckFrame", StringComparison.OrdinalIgnoreCase))
                target = RemixDeckFrame;
            if (target is null) return;

            double width = ResolveOverlayDimension(target.Width, target.ActualWidth, target.MinWidth, 800);
            double height = ResolveOverlayDimension(target.Height, target.ActualHeight, target.MinHeight, 600);

            double dw = 0, dh = 0;
            // Left and top edges invert the delta: dragging the left edge 20 px to the left gives
            // a change of -20, so dw becomes +20 and the frame grows. Left is checked before Right
            // and Top before Bottom, so a tag naming both sides uses the first one.
            if (edgeInfo.IndexOf("Left", StringComparison.OrdinalIgnoreCase) >= 0) dw -= e.HorizontalChange;
            else if (edgeInfo.IndexOf("Right", StringComparison.OrdinalIgnoreCase) >= 0) dw += e.HorizontalChange;
            if (edgeInfo.IndexOf("Top", StringComparison.OrdinalIgnoreCase) >= 0) dh -= e.VerticalChange;
            else if (edgeInfo.IndexOf("Bottom", StringComparison.OrdinalIgnoreCase) >= 0) dh += e.VerticalChange;

            double minW = ResolveFinite(target.MinWidth, 640);
            double minH = ResolveFinite(target.MinHeight, 420);
            var available = ResolveOverlayAvailableSize(targetName);
            // The frame uses larger caps than other targets, 3200 by 2100 against 2400 by 1600.
            // These are passed together with the available size and the minimum.
            double maxW = ResolveOverlayMax(target.MaxWidth, available.Width, minW, targetName == "RemixDeckFrame" ? 3200 : 2400, 0);
            double maxH = ResolveOverlayMax(target.MaxHeight, available.Height, minH, targetName == "RemixDeckFrame" ? 2100 : 1600, 0);

            // Changes under 0.01 px leave the size alone, so a pure vertical drag never rewrites
            // the width.
            if (Math.Abs(dw) > 0.01) target.Width = ClampOverlayDimension(width + dw, minW, maxW);
            if (Math.Abs(dh) > 0.01) target.Height = ClampOverlayDimension(height + dh, minH, maxH);

            StoreBeatOverlaySize(targetName, target);
            if (string.Equals(targetName, "RemixDeckFrame", StringComparison.OrdinalIgnoreCase))
            {
                // A manual resize ends the maximized state, so the maximize button is updated and
                // the bounds are recomputed.
                _isBeatLabWorkspaceMaximized = false;
                UpdateBeatLabWorkspaceMaximizeButton();
                RepositionRemixDeckPopup();
            }
            e.Handled = true;
        }
        catch { }
    }

    private void RestoreBeatOverlaySizes()
    {
        try
        {
            // Defaults are filled in before the stored sizes are read, so ApplyOverlaySize
            // receives initialized width and height values.
            Model.Data.EnsureBeatLabHeroEffectDefaults();
            ApplyOverlaySize(RemixDeckFrame, Model.Data.BeatLabWorkspaceWidth, Model.Data.BeatLabWorkspaceHeight);
            Log.Information("[BEAT_LAB_WORKSPACE_LAYOUT_RESTORED] Width={Width:0} Height={Height:0}", Model.Data.BeatLabWorkspaceWidth, Model.Data.BeatLabWorkspaceHeight);
            ApplyOverlaySize(VariantOverlayFrame, Model.Data.VariantWorkspaceWidth, Model.Data.VariantWorkspaceHeight);
        }
        catch { }
    }

    /// <summary>
    /// Writes a target's current size into the model. Only the deck frame also re-registers the
    /// card in storage; the variant frame's size is only set on the model.
    /// </summary>
    private void StoreBeatOverlaySize(string targetName, FrameworkElement? target)
    {
        try
        {
            if (target is null) return;
            // The fallback is 0 here, unlike the drag handler, so no default size is written for
            // an element that has no size.
            double width = ResolveOverlayDimension(target.Width, target.ActualWidth, target.MinWidth, 0);
            double height = ResolveOverlayDimension(target.Height, target.ActualHeight, target.MinHeight, 0);
            if (targetName == "RemixDeckFrame")
            {
                Model.Data.BeatLabWorkspaceWidth = width;
                Model.Data.BeatLabWorkspaceHeight = height;
                if (DataContext is ObdemexCardData card) GlobalCardStorage.Register(card);
                ObvovoLogThrottle.Information(Log, "BEAT_LAB_WORKSPACE_LAYOUT_SAVED", "[BEAT_LAB_WORKSPACE_LAYOUT_SAVED] Width={Width:0} Height={Height:0} Snapshot=true", width, height);
            }
            else if (targetName == "VariantOverlayFrame")
            {
                Model.Data.VariantWorkspaceWidth = width;
                Model.Data.VariantWorkspaceHeight = height;
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns the space a resizable overlay may use. Targets other than the deck frame are limited
    /// to this control's own size.
    /// </summary>
    private (double Width, double Height) ResolveOverlayAvailableSize(string targetName)
    {
        if (!string.Equals(targetName, "RemixDeckFrame", StringComparison.OrdinalIgnoreCase))
            return (ActualWidth, ActualHeight);

        // Keep Beat Lab bounded by the real Obvovo window, not by the tiny Beat Card parent.
        double ownerWidth = ResolveFinite(_beatLabInAppOverlayHost?.ActualWidth ?? 0, 0);
        double ownerHeight = ResolveFinite(_beatLabInAppOverlayHost?.ActualHeight ?? 0, 0);

        // The host size is tried first, then the root's size, then the window. Each result
        // subtracts the same 48 and 72 px margins and has floors of 640 by 420; for example, a
        // 1920 by 1080 host gives 1872 by 1008.
        if (IsUsableDimension(ownerWidth) && IsUsableDimension(ownerHeight))
            return (Math.Max(640, ownerWidth - 48), Math.Max(420, ownerHeight - 72));

        double rootWidth = ResolveFinite(RemixDeckRoot.ActualWidth, 0);
        double rootHeight = ResolveFinite(RemixDeckRoot.ActualHeight, 0);
        if (IsUsableDimension(rootWidth) && IsUsableDimension(rootHeight))
            return (Math.Max(640, rootWidth - 48), Math.Max(420, rootHeight - 72));

        Window window = Window.GetWindow(this);
        var content = window?.Content as FrameworkElement;
        // When no window size is available, 1800 by 1100 is passed as the last fallback, which
        // would give 1752 by 1028.
        double windowWidth = ResolveFinite(content?.ActualWidth ?? 0, ResolveFinite(window?.ActualWidth ?? 0, 1800));
        double windowHeight = ResolveFinite(content?.ActualHeight ?? 0, ResolveFinite(window?.ActualHeight ?? 0, 1100));
        return (Math.Max(640, windowWidth - 48), Math.Max(420, windowHeight - 72));
    }
}

/*
 * Drives one card on the Obdemex canvas as a WPF user control. It hosts a kind-specific editor
 * inside CardStage, and it turns mouse, keyboard and file-drop input into selection changes,
 * swap-preview mode, slide moves, text edits and render requests. The bound ObdemexCardData in
 * Data is the shared model that nearly every handler reads and writes, _context supplies focus and
 * edit state, and RenderSelectionService holds the selection across cards. Data and AttachContext
 * are expected before the control loads, because OnLoaded routes the card by Kind, wires the mouse
 * and visual-event handlers, and rebuilds the glow from the current render or selection state.
 * Render status arrives through public methods such as ApplyQueuedVisual,
 * UpdateRenderProgressAnimated and ApplyCompletedVisual, which funnel into SetStatusChrome and the
 * progress dock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using RalmeDor.App.ObdemexCanvas.Context;
using RalmeDor.App.ObdemexCanvas.Controllers;
using RalmeDor.App.ObdemexCanvas.Views.BeatMusic;
using RalmeDor.App.ObdemexCanvas.Views.Components;
using RalmeDor.App.ObdemexCanvas.Views.Components.Progress;
using RalmeDor.App.ObdemexCanvas.Views.Ranking;
using RalmeDor.App.ObdemexCanvas.Views.Standard;
using RalmeDor.App.ObdemexCanvas.Visuals;
using RalmeDor.App.Services.Rendering;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.Services;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Infrastructure.Commands;
using RalmeDor.Core.Infrastructure.Visual;
using RalmeDor.Core.Licensing;
using RalmeDor.Core.Obdemex.Enums;
using Serilog;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    /// <summary>
    /// Visual representation (UI surface) of a Obdemex card.
    /// Handles user interaction, animations, and routes events
    /// to the ObdemexCardController — never performs business logic.
    /// </summary>
    public partial class ObdemexCardView : UserControl
    {
        #region --- Control Layer Context ---

        /// <summary>
        /// Set by EnsureKindRouted on its first call, so the Standard-only Loaded lambda and
        /// OnLoaded do the routing once between them.
        /// </summary>
        private bool _kindRoutedOnce = false;
        /// <summary>
        /// Hub that the view creates for itself and exposes through ContextHub. The focus, edit and
        /// key handlers do not read it; they read _context.
        /// </summary>
        private readonly ObdemexCanvasContextHub _contextHub = new();
        /// <summary>
        /// Hub supplied by AttachContext. UpdateSlideVisual and OnCardKeyDown read _context.Edit
        /// and _context.Focus directly, so AttachContext has to run before those paths are reached.
        /// </summary>
        private ObdemexCanvasContextHub _context = null;
        /// <summary>
        /// Hosts the media layer, the text overlay, the editor content and the swap preview layer.
        /// The constructor places it in CardStageHost.
        /// </summary>
        internal ObdemexCardStage CardStage { get; } = new ObdemexCardStage();
        /// <summary>
        /// Progress strip that the render-status methods drive through Bind, SetProgress, SetIdle
        /// and SetError. The constructor places it in RenderProgressDockHost.
        /// </summary>
        internal CardProgressDock RenderProgressDock { get; } = new();
        /// <summary>
        /// These buttons are created only by BuildControlPanel. Until that runs they stay null.
        /// </summary>
        private Button _previewButton;
        private Button _prevButton;
        private Button _nextButton;
        private Button _renderButton;
        /// <summary>
        /// Shows "current / total" once UpdateSlideVisual has run. For example, the second of five
        /// slides reads "2 / 5".
        /// </summary>
        private TextBlock _slideIndexText;
        /// <summary>
        /// Border named SelectIcon in the XAML. It is looked up in InitializeSelectionIcon, and
        /// OnCardPreviewMouseDownFiltered looks it up again if the first lookup failed.
        /// </summary>
        private Border _selectIcon;
        #endregion
        #region --- Computer/effect Layer Context ---
        /// <summary>
        /// Exists only between AttachStandardEffectsPanel and DetachStandardEffectsPanel. Every
        /// reader null-checks it.
        /// </summary>
        private StandardCardEffectsPanel _standardEffectsPanel;
        /// <summary>
        /// Facts editor shell for Standard cards. RefreshFactsShell pushes card changes into it; it
        /// is cleared when routing picks another kind.
        /// </summary>
        private FactsCreatorShell _factsCreatorShell;
        /// <summary>
        /// Last clamped value passed to UpdateGlowProgress, in the 0 to 1 range. ResetGlow sets it
        /// back to 0.
        /// </summary>
        private double _glowProgress = 0.0;
        /// <summary>
        /// Last clamped fraction drawn by UpdateRenderProgress.
        /// </summary>
        private double _visualProgress = 0.0;
        /// <summary>
        /// Last whole percent shown by UpdateRenderProgressAnimated. -1 means nothing has been
        /// shown since construction or ResetRenderVisual, which turns off the no-going-back rule.
        /// </summary>
        private int _visualProgressPercent = -1;
        /// <summary>
        /// Stage text paired with _visualProgressPercent. A repeated percent with the same stage is
        /// skipped.
        /// </summary>
        private string _visualProgressStage = string.Empty;
        /// <summary>
        /// UTC time of the last progress repaint, used for the 80 ms throttle. MinValue means no
        /// repaint yet, so the first update is never throttled.
        /// </summary>
        private DateTime _visualProgressLastUi = DateTime.MinValue;
        /// <summary>
        /// UTC start of the current render, set on the first call to ApplyStartedVisual or
        /// SetRenderingVisual. BuildElapsedText measures from it until ResetRenderVisual clears it.
        /// </summary>
        private DateTime? _renderStartedUtc = null;
        /// <summary>
        /// Title and stage kept from the last animated update. UpdateRenderProgress reuses them so
        /// a plain percentage update keeps the stage wording.
        /// </summary>
        private string _lastProgressTitle = "Ready to render";
        private string _lastProgressStage = "Waiting for render";
        /// <summary>
        /// Created lazily the first time swap mode is entered, then reused for every later enter
        /// and exit.
        /// </summary>
        private ObdemexSwapController _swapController = null;
        /// <summary>
        /// True while slide-swap previews are shown. It is passed to ResolveGlowState, and it
        /// decides whether clicks outside the preview layer leave swap mode.
        /// </summary>
        private bool _isSwapMode = false;

        /// <summary>
        /// Perimeter colours, one per render or selection state. They are passed to
        /// SetStatusChrome, which also derives the translucent glow and the badge fill from them.
        /// </summary>
        private static readonly Color ChromeIdle = Color.FromRgb(115, 126, 255);
        private static readonly Color ChromeLoaded = Color.FromRgb(0, 229, 255);
        private static readonly Color ChromeReady = Color.FromRgb(112, 255, 225);
        private static readonly Color ChromeWorking = Color.FromRgb(88, 184, 255);
        private static readonly Color ChromeComplete = Color.FromRgb(69, 255, 146);
        private static readonly Color ChromeWarning = Color.FromRgb(255, 196, 80);
        private static readonly Color ChromeError = Color.FromRgb(255, 91, 82);
        #endregion

        #region --- Initialization ---

        /// <summary>
        /// Stores the shared focus and edit hub. A null argument throws instead of leaving _context
        /// unset.
        /// </summary>
        public void AttachContext(ObdemexCanvasContextHub context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Returns the hub built with this view, not the one passed to AttachContext.
        /// </summary>
        public ObdemexCanvasContextHub ContextHub => _contextHub;


        /// <summary>
        /// Builds the stage and dock hosts, queues the initial chrome, and subscribes lifecycle,
        /// key and mouse handlers. It does nothing that needs Data, because Data is normally
        /// assigned after construction.
        /// </summary>
        public ObdemexCardView()
        {
            InitializeComponent();
            // The stage and dock are created as property initialisers, so they exist before
            // InitializeComponent. Here they are only placed into their XAML hosts.
            CardStageHost.Content = CardStage;
            RenderProgressDockHost.Content = RenderProgressDock;

            // Runs at Loaded priority, after the current construction work. This gives the caller
            // a chance to set Data before the first glow is resolved.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (this.Data != null)
                    {
                        this.BindRenderProgressDock(this.Data);
                        // The initial glow depends on both the card data and whether the card is
                        // in the cross-card selection.
                        bool isSelected = RenderSelectionService.IsSelected(this.Data);
                        ObdemexCardGlowState initialState =
                            ObdemexCardVisualStateMapper.ResolveGlowState(this.Data, isSelected, this._isSwapMode);
                        this.SetGlowState(initialState);
                    }
                    else
                    {
                        this.SetGlowState(ObdemexCardGlowState.Idle);
                    }

                    // The dock starts idle whether or not Data is bound.
                    this.RenderProgressDock?.SetIdle(null);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[CARD_INITIAL_CHROME_FAIL] Card={CardId}", this.Id);
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);

            // This handler is attached before OnLoaded, so it runs first for facts (Standard) cards.
            // EnsureKindRouted guards itself with _kindRoutedOnce, so the second call from
            // OnLoaded does nothing.
            Loaded += (a, __) =>
            {
                try
                {
                    if (this.Data == null) return;
                    if (this.Data.Kind != ObdemexCardKind.Standard) return;
                    this.EnsureKindRouted();
                    _ = this._standardEffectsPanel;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[UI_EFFECT_DEFAULT_FAIL] Card={CardId} Kind={Kind}", this.Data?.Id, this.Data?.Kind);
                }
            };

            // OnLoaded and OnUnloaded come in pairs. Load subscribes the mouse and static
            // visual-event handlers, and unload removes them, so a view removed from the tree and
            // added back gets exactly one set.
            this.Loaded += this.OnLoaded;
            this.Unloaded += this.OnUnloaded;

            // The card does not take keyboard focus by tab navigation. Click handlers call
            // Keyboard.Focus explicitly so that OnCardKeyDown can receive keys.
            this.Focusable = false;
            this.KeyDown += this.OnCardKeyDown;

            this.InitializeSelectionIcon();
            // handledEventsToo lets this filter see mouse-downs that child editors have already
            // marked handled. Clicks on the select icon and clicks outside the swap preview layer
            // are therefore caught anywhere on the card.
            AddHandler(Mouse.PreviewMouseDownEvent,
                new MouseButtonEventHandler(this.OnCardPreviewMouseDownFiltered),
                handledEventsToo: true);
        }

        #endregion --- Initialization ---

        #region --- Lifecycle ---

        /// <summary>
        /// Unsubscribes the handlers that OnLoaded added. The static VisualEventRouter event would
        /// otherwise keep a reference to this view after it leaves the tree.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                VisualEventRouter.VisualCardEvent -= this.OnVisualEvent;

                this.MouseEnter -= this.OnCardMouseEnter;
                this.MouseLeave -= this.OnCardMouseLeave;
                this.MouseLeftButtonDown -= this.OnCardMouseLeftDown;

                Log.Information("🧹 ObdemexCardView {CardId} unloaded (handlers unsubscribed).", this.Id);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CARD_UNLOAD_FAIL] Card={CardId} UnsubHandlers=true", this.Id);
            }
        }

        /// <summary>
        /// Finds the select icon by its XAML name and wires its click. It then paints the selected
        /// or unselected look at once. A missing icon is logged, and selection clicks on the icon
        /// are then unavailable.
        /// </summary>
        private void InitializeSelectionIcon()
        {
            try
            {
                this._selectIcon = this.FindName("SelectIcon") as Border;

                if (this._selectIcon == null)
                {
                    Log.Warning("[SELECT_ICON_NOT_FOUND] x:Name='SelectIcon' not found in visual tree. Card={CardId}", this.Id);
                    return;
                }

                // Removing before adding leaves exactly one subscription if this method runs more
                // than once.
                this._selectIcon.MouseLeftButtonUp -= this.OnSelectIconClick;
                this._selectIcon.MouseLeftButtonUp += this.OnSelectIconClick;

                this.UpdateSelectionIconVisual();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SELECT_ICON_INIT_FAIL] Card={CardId} IconFound={Found}", this.Id, this._selectIcon != null);
            }
        }

        #endregion --- Lifecycle ---

        #region --- Interaction Toggle ---

        /// <summary>
        /// Switches the card between interactive editing and a static, clickable tile. When enabled
        /// is false the stage stops taking hits, which lets OnCardMouseLeftDown treat a single
        /// click as select-and-focus.
        /// </summary>
        public void SetInteractive(bool enabled)
        {
            try
            {
                if (this.CardStage != null)
                {
                    this.CardStage.IsHitTestVisible = enabled;
                    // Text editing follows the same flag as stage hit testing, so the overlay is
                    // editable only while the stage takes input.
                    this.CardStage.SetTextEditing(enabled);

                    if (this.BtnMinimize != null)
                        this.BtnMinimize.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
                    if (this.BtnClose != null)
                        this.BtnClose.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
                    // Re-applies the kind accent. Whenever the hint elements exist, the hint
                    // border is collapsed.
                    this.RefreshStageUxHints(enabled);
                }

                // Only facts (Standard) cards carry the effects panel, so other kinds skip it.
                if (this.Data?.Kind == ObdemexCardKind.Standard)
                {
                    var panel = this._standardEffectsPanel?.EffectPanelRoot;
                    if (panel != null)
                        panel.IsHitTestVisible = enabled;
                }

                Log.Verbose("[CARD_INTERACTIVE_TOGGLE] Card={CardId} Enabled={Enabled}", this.Data?.Id, enabled);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CARD_INTERACTIVE_TOGGLE_FAIL] Card={CardId} Enabled={Enabled} HasStage={HasStage}", this.Data?.Id, enabled, (this.CardStage != null));
            }
        }

        #endregion --- Interaction Toggle ---

        #region --- Event Routing (UI → Controller bridge) ---

        /// <summary>
        /// These events are static, so one subscriber receives requests from every card view. The
        /// Guid argument tells the cards apart.
        /// </summary>
        public static event Action<Guid> FocusRequestedGlobal;
        public static event Action<Guid> MinimizeRequestedGlobal;
        public static event Action<Guid> CloseRequestedGlobal;

        /// <summary>
        /// Raises MinimizeRequestedGlobal with the card id. A view with no Data, or an empty id,
        /// raises nothing.
        /// </summary>
        private void OnMinimizeClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The click is marked handled before anything else, so the mouse handlers on the
                // card do not also react to it.
                e.Handled = true;
                Guid id = this.Data?.Id ?? Guid.Empty;
                if (id == Guid.Empty) return;
                Log.Information("[CARD_UI][MINIMIZE_REQUEST] Card={CardId}", id);
                MinimizeRequestedGlobal?.Invoke(id);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[CARD_UI][MINIMIZE_REQUEST_FAIL]");
            }
        }

        /// <summary>
        /// Same pattern as OnMinimizeClicked, but raises CloseRequestedGlobal.
        /// </summary>
        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;
                Guid id = this.Data?.Id ?? Guid.Empty;
                if (id == Guid.Empty) return;
                Log.Information("[CARD_UI][CLOSE_REQUEST] Card={CardId}", id);
                CloseRequestedGlobal?.Invoke(id);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[CARD_UI][CLOSE_REQUEST_FAIL]");
            }
        }

        /// <summary>
        /// Builds the slide navigation, preview and render buttons. Any failure, including a
        /// missing Obdemex.* resource, returns an empty panel instead of throwing.
        /// </summary>
        private UIElement BuildControlPanel()
        {
            try
            {
                if (this.CardStage == null)
                    throw new InvalidOperationException("CardStage must be initialized before building control panel.");

                // The Tag strings on these buttons label them. Only the Preview button's click
                // logic lives inline; the other buttons are wired to named handlers further down.
                this._prevButton = new Button
                {
                    Content = "◀",
                    FontSize = 13,
                    Padding = new Thickness(8, 2, 8, 2),
                    Tag = "PrevSlide"
                };

                this._nextButton = new Button
                {
                    Content = "▶",
                    FontSize = 13,
                    Padding = new Thickness(8, 2, 8, 2),
                    Tag = "NextSlide"
                };

                this._slideIndexText = new TextBlock
                {
                    Text = "1/1",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 6, 0)
                };

                this._previewButton = new Button
                {
                    Content = "Preview",
                    FontSize = 13,
                    Padding = new Thickness(10, 2, 10, 2),
                    Tag = "PreviewCard"
                };

                this._renderButton = new Button
                {
                    Content = "Render",
                    FontSize = 13,
                    Padding = new Thickness(10, 2, 10, 2),
                    Tag = "RenderCard"
                };

                // Toggles the swap preview layer. If it is visible, the click clears it. Otherwise
                // it builds one preview per slide, and picking a preview moves that slide into the
                // current position.
                this._previewButton.Click += (a, __) =>
                {
                    try
                    {
                        if (this.CardStage == null || this.Data == null) return;
                        // Reconfigures the stage for the card's kind before the preview layer is
                        // read, so the layer matches the kind being shown.
                        this.CardStage.ConfigureForCardKind(this.Data.Kind);

                        var layer = this.CardStage.GetSwapPreviewLayer();

                        if (layer != null && layer.Visibility == Visibility.Visible)
                        {
                            this.CardStage.ClearSwapPreviews();
                            return;
                        }

                        // Callback for a picked preview. It reorders Data.Slides in place instead
                        // of only changing CurrentSlideIndex.
                        this.CardStage.BuildSwapPreviews(this.Data.Slides, idx =>
                        {
                            if (this.Data.Slides == null || this.Data.Slides.Count == 0)
                                return;

                            var slides = this.Data.Slides;
                            int currentIndex = this.Data.CurrentSlideIndex;
                            // An out-of-range current index is treated as 0, so the picked slide
                            // is inserted at the front.
                            if (currentIndex < 0 || currentIndex >= slides.Count)
                                currentIndex = 0;

                            if (idx < 0 || idx >= slides.Count)
                                return;

                            var selected = slides[idx];
                            // Worked example: slides [A,B,C,D], current 1, pick 3. RemoveAt gives
                            // [A,B,C], and Insert at 1 gives [A,D,B,C], so D becomes the visible
                            // slide at the same index.
                            slides.RemoveAt(idx);
                            slides.Insert(currentIndex, selected);
                            this.Data.CurrentSlideIndex = currentIndex;

                            // Other listeners learn of the move through the event bus. Then this
                            // view repaints the current slide.
                            EngineEventBus.RaiseCardSlideChanged(this.Data.Id, currentIndex);
                            this.UpdateSlideVisual();
                        });
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "[CARD_PREVIEW_CLICK_FAIL] Card={CardId} Slides={Count}", this.Data?.Id, this.Data?.Slides?.Count);
                    }
                };

                // The slide buttons go through OnSlidePrevClicked and OnSlideNextClicked, which
                // clamp at the ends and refresh the facts shell.
                this._renderButton.Click += this.OnRenderClicked;
                this._prevButton.Click += this.OnSlidePrevClicked;
                this._nextButton.Click += this.OnSlideNextClicked;

                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Children.Add(this._prevButton);
                panel.Children.Add(this._slideIndexText);
                panel.Children.Add(this._nextButton);
                panel.Children.Add(this._previewButton);
                panel.Children.Add(this._renderButton);

                // FindResource throws when a Obdemex.* brush is not in scope. The catch below then
                // yields an empty panel.
                foreach (var btn in panel.Children.OfType<Button>())
                {
                    btn.Background = Brushes.Transparent;
                    btn.Foreground = (System.Windows.Media.Brush)this.FindResource("Obdemex.TextPrimary");
                    btn.BorderBrush = (System.Windows.Media.Brush)this.FindResource("Obdemex.EdgeColorSecondary");
                    btn.BorderThickness = new Thickness(1);
                    btn.Margin = new Thickness(4, 0, 4, 0);
                }

                return panel;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CONTROL_PANEL_BUILD_FAIL] Card={CardId}", this.Data?.Id);
                return new StackPanel();
            }
        }

        /// <summary>
        /// Rebuilds the kind-specific editor each time OnLoaded runs, whereas EnsureKindRouted is
        /// guarded to run once. Ranking, VideoStory and BeatMusic get their own views with the
        /// media and text layers hidden. Any other kind gets the facts shell with those layers
        /// visible.
        /// </summary>
        private void ApplyKindRoutingAndInitialVisuals()
        {
            try
            {
                if (this.CardStage == null || this.Data == null)
                {
                    Log.Warning("[KIND_ROUTE_ABORT] CardStage or Data missing.");
                    return;
                }

                // Clears the old editor and the facts-shell reference first. Otherwise a kind
                // change would leave RefreshFactsShell pointing at a shell that is no longer
                // shown.
                this.CardStage.SetEditorContent(null);
                this._factsCreatorShell = null;

                // Each non-facts kind takes the card data as its DataContext and returns early.
                // The slide repaint and facts refresh at the end are skipped for them.
                if (this.Data.Kind == ObdemexCardKind.Ranking)
                {
                    if (this.CardStage.MediaLayer != null)
                        this.CardStage.MediaLayer.Visibility = Visibility.Collapsed;

                    if (this.CardStage.TextOverlay != null)
                        this.CardStage.TextOverlay.Visibility = Visibility.Collapsed;

                    var rankingShell = new RankingCreatorShell
                    {
                        DataContext = this.Data
                    };

                    this.CardStage.SetEditorContent(rankingShell);

                    Log.Information("[RCE_UI][KIND_ROUTE_OK] Routed Ranking creator shell | Card={CardId}", this.Data.Id);
                    return;
                }

                if (this.Data.Kind == ObdemexCardKind.VideoStory)
                {
                    if (this.CardStage.MediaLayer != null)
                        this.CardStage.MediaLayer.Visibility = Visibility.Collapsed;

                    if (this.CardStage.TextOverlay != null)
                        this.CardStage.TextOverlay.Visibility = Visibility.Collapsed;

                    var videoStoryView = new VideoStoryCardView
                    {
                        DataContext = this.Data
                    };

                    this.CardStage.SetEditorContent(videoStoryView);

                    Log.Information("[VS_UI][KIND_ROUTE_OK] Routed VideoStory view | Card={CardId}", this.Data.Id);
                    return;
                }

                if (this.Data.Kind == ObdemexCardKind.BeatMusic)
                {
                    if (this.CardStage.MediaLayer != null)
                        this.CardStage.MediaLayer.Visibility = Visibility.Collapsed;

                    if (this.CardStage.TextOverlay != null)
                        this.CardStage.TextOverlay.Visibility = Visibility.Collapsed;

                    var beatView = new BeatMusicCardView
                    {
                        DataContext = this.Data
                    };

                    this.CardStage.SetEditorContent(beatView);

                    Log.Information("[BEAT_CARD_UI][KIND_ROUTE_OK] Routed BeatMusic view | Card={CardId}", this.Data.Id);
                    return;
                }

                // Every kind not matched above, including Standard, falls through to the facts
                // layout.
                if (this.CardStage.MediaLayer != null)
                    this.CardStage.MediaLayer.Visibility = Visibility.Visible;

                if (this.CardStage.TextOverlay != null)
                    this.CardStage.TextOverlay.Visibility = Visibility.Visible;

                // Owner lets the shell call back into this view, for example
                // NavigateStandardSlideFromShell or RequestStandardRenderFromShell.
                var factsShell = new FactsCreatorShell
                {
                    DataContext = this.Data,
                    Owner = this
                };
                this._factsCreatorShell = factsShell;
                this.CardStage.SetEditorContent(factsShell);

                // The slide is painted first so the shell reads the same current slide when it
                // refreshes.
                this.UpdateSlideVisual();

                this.RefreshFactsShell();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[KIND_ROUTE_FAIL] Card={CardId} Kind={Kind}", this.Data?.Id, this.Data?.Kind);
            }
        }

        /// <summary>
        /// Runs each time the control enters the visual tree. It routes once by kind, re-wires the
        /// handlers without duplicates, rebuilds the kind layout and accent, and then restores
        /// render or selection chrome from the data.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Kept in its own try so a routing failure still lets the handler wiring and
                // visuals below run.
                this.EnsureKindRouted();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CARD_STAGE_INIT_FAIL] Card={CardId}", this.Id);
            }

            try
            {
                if (this.Data == null)
                {
                    Log.Warning("⚠️ ObdemexCardView {CardId} loaded without Data binding. Controller.AttachView() missing?", this.Id);
                }

                // Scaling from the centre keeps AnimateScale and AnimateFocusScale from drifting
                // the card toward its top-left corner.
                this.RenderTransformOrigin = new Point(0.5, 0.5);

                // The unsubscribe-then-subscribe pairs keep one handler each across repeated
                // Loaded events.
                this.MouseEnter -= this.OnCardMouseEnter;
                this.MouseLeave -= this.OnCardMouseLeave;
                this.MouseLeftButtonDown -= this.OnCardMouseLeftDown;

                this.MouseEnter += this.OnCardMouseEnter;
                this.MouseLeave += this.OnCardMouseLeave;
                this.MouseLeftButtonDown += this.OnCardMouseLeftDown;

                // The router event is static, so this pair also stops the view from stacking
                // subscriptions after unload and reload.
                VisualEventRouter.VisualCardEvent -= this.OnVisualEvent;
                VisualEventRouter.VisualCardEvent += this.OnVisualEvent;

                // Order matters: the editor content is rebuilt first, then the slide visuals, then
                // the accent and hints, and finally the stage's idle look before the glow is
                // chosen.
                this.ApplyKindRoutingAndInitialVisuals();
                this.ApplyKindInitialVisuals();
                this.ApplyKindAccent();
                this.RefreshStageUxHints(false);
                this.CardStage?.ApplyIdleVisual();
                try
                {
                    if (this.Data != null)
                    {
                        this.BindRenderProgressDock(this.Data);

                        // A render already running when the card reloads gets the Rendering glow
                        // and its stored progress, so the card does not look idle mid-render.
                        if (this.Data.IsRendering)
                        {
                            this.SetGlowState(ObdemexCardGlowState.Rendering);
                            this.UpdateRenderProgress(this.Data.RenderProgress);
                        }
                        else
                        {
                            bool isSelected = RenderSelectionService.IsSelected(this.Data);
                            ObdemexCardGlowState initialState =
                                ObdemexCardVisualStateMapper.ResolveGlowState(this.Data, isSelected, this._isSwapMode);
                            this.SetGlowState(initialState);
                            this.RenderProgressDock?.SetIdle(null);
                        }
                    }
                    else
                    {
                        // With no data, any earlier progress state is cleared and the card shows
                        // the idle perimeter.
                        this.ResetRenderVisual();
                        this.SetGlowState(ObdemexCardGlowState.Idle);
                    }
                }
                catch (Exception rehydrateEx)
                {
                    Log.Warning(rehydrateEx, "[RENDER_REHYDRATE_FAIL] Card={CardId} IsRendering={Rendering}", this.Data?.Id, this.Data?.IsRendering);
                }

                Log.Information("🪩 ObdemexCardView {CardId} initialized (handlers bound).", this.Id);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "❌ ObdemexCardView OnLoaded failed | Card: {CardId}", this.Id);
            }
        }

        /// <summary>
        /// One-shot routing by kind. It detaches any effects panel, clears the stage controls and
        /// overlay host, and installs the kind's editor. Unlike ApplyKindRoutingAndInitialVisuals,
        /// it also makes the text overlay non-hit-testable for every kind.
        /// </summary>
        private void EnsureKindRouted()
        {
            if (this._kindRoutedOnce) return;
            // The flag is set before the work, so a throw below is not retried on the next Loaded.
            this._kindRoutedOnce = true;
            this.CardStage?.ConfigureForCardKind(this.Data.Kind);

            try
            {
                if (this.Data == null || this.CardStage == null)
                {
                    Log.Warning("[KIND_ROUTE_ABORT] Data or CardStage missing.");
                    return;
                }

                // The Standard effects panel is removed for every kind here, and this method does
                // not attach it again.
                this.DetachStandardEffectsPanel();

                if (this.Data.Kind == ObdemexCardKind.Ranking)
                {
                    // Ranking, VideoStory and BeatMusic each clear the stage controls, host their
                    // own view, hide media and text, and empty the overlay host.
                    this.CardStage.SetControls(null);

                    var rankingShell = new RankingCreatorShell
                    {
                        DataContext = this.Data
                    };
                    this.CardStage.SetEditorContent(rankingShell);

                    if (this.CardStage.MediaLayer != null)
                        this.CardStage.MediaLayer.Visibility = Visibility.Collapsed;

                    if (this.CardStage.TextOverlay != null)
                    {
                        this.CardStage.TextOverlay.Visibility = Visibility.Collapsed;
                        this.CardStage.TextOverlay.IsHitTestVisible = false;
                    }

                    if (this.CardKindOverlayHost != null)
                        this.CardKindOverlayHost.Content = null;

                    Log.Information("[KIND_ROUTE_OK] Card={CardId} Kind=RankingCreatorShell", this.Data.Id);
                    return;
                }

                if (this.Data.Kind == ObdemexCardKind.VideoStory)
                {
                    this.CardStage.SetControls(null);

                    var videoStoryView = new VideoStoryCardView
                    {
                        DataContext = this.Data
                    };
                    this.CardStage.SetEditorContent(videoStoryView);

                    if (this.CardStage.MediaLayer != null)
                        this.CardStage.MediaLayer.Visibility = Visibility.Collapsed;

                    if (this.CardStage.TextOverlay != null)
                    {
                        this.CardStage.TextOverlay.Visibility = Visibility.Collapsed;
                        this.CardStage.TextOverlay.IsHitTestVisible = false;
                    }

                    if (this.CardKindOverlayHost != null)
                        this.CardKindOverlayHost.Content = null;

                    Log.Information("[KIND_ROUTE_OK] Card={CardId} Kind=VideoStory", this.Data.Id);
                    return;
                }

                if (this.Data.Kind == ObdemexCardKind.BeatMusic)
                {
                    this.CardStage.SetControls(null);

                    var beatView = new BeatMusicCardView
                    {
                        DataContext = this.Data
                    };
                    this.CardStage.SetEditorContent(beatView);

                    if (this.CardStage.MediaLayer != null)
                        this.CardStage.MediaLayer.Visibility = Visibility.Collapsed;

                    if (this.CardStage.TextOverlay != null)
                    {
                        this.CardStage.TextOverlay.Visibility = Visibility.Collapsed;
                        this.CardStage.TextOverlay.IsHitTestVisible = false;
                    }

                    if (this.CardKindOverlayHost != null)
                        this.CardKindOverlayHost.Content = null;

                    Log.Information("[KIND_ROUTE_OK] Card={CardId} Kind=BeatMusic", this.Data.Id);
                    return;
                }

                // Facts layout: the shell is kept in _factsCreatorShell so later slide and effect
                // changes can refresh it.
                var factsShell = new FactsCreatorShell
                {
                    DataContext = this.Data,
                    Owner = this
                };
                this._factsCreatorShell = factsShell;
                this.CardStage.SetEditorContent(factsShell);

                if (this.CardStage.MediaLayer != null)
                    this.CardStage.MediaLayer.Visibility = Visibility.Visible;

                if (this.CardStage.TextOverlay != null)
                {
                    this.CardStage.TextOverlay.Visibility = Visibility.Visible;
                    // The overlay is visible but ignores the mouse. Editing is switched on
                    // separately through SetTextEditing.
                    this.CardStage.TextOverlay.IsHitTestVisible = false;
                }

                this.CardStage.SetControls(null);

                if (this.CardKindOverlayHost != null)
                    this.CardKindOverlayHost.Content = null;

                // The facts shell is filled from the card straight away instead of waiting for the
                // first change.
                this.RefreshFactsShell();

                Log.Information("[KIND_ROUTE_OK] Card={CardId} Kind=StandardFactsCreatorShell", this.Data.Id);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[KIND_ROUTE_FAIL] Card={CardId} Kind={Kind}", this.Data?.Id, this.Data?.Kind);
            }
        }

        /// <summary>
        /// Only the facts layout needs a slide repaint at load. The other three kinds draw their
        /// own content and return.
        /// </summary>
        private void ApplyKindInitialVisuals()
        {
            try
            {
                if (this.Data == null) return;

                if (this.Data.Kind == ObdemexCardKind.Ranking)
                {
                    return;
                }

                if (this.Data.Kind == ObdemexCardKind.VideoStory)
                {
                    return;
                }

                if (this.Data.Kind == ObdemexCardKind.BeatMusic)
                {
                    return;
                }

                this.UpdateSlideVisual();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[KIND_INIT_VISUALS_FAIL] Card={CardId} Kind={Kind}", this.Data?.Id, this.Data?.Kind);
            }
        }

        /// <summary>
        /// Places a new effects panel in CardKindOverlayHost and wires each of its toggle pills to
        /// OnEffectChanged. Any panel already in the host is replaced.
        /// </summary>
        private void AttachStandardEffectsPanel()
        {
            try
            {
                if (this.CardKindOverlayHost == null)
                {
                    Log.Warning("[STD_EFFECT_PANEL_HOST_NULL] Fix: ensure x:Name=\"CardKindOverlayHost\" exists in ObdemexCardView.xaml.");
                    return;
                }

                this._standardEffectsPanel = new StandardCardEffectsPanel();
                this.CardKindOverlayHost.Content = this._standardEffectsPanel;

                // Only ToggleButton children are wired; other children of the pills panel are
                // skipped.
                foreach (var child in this._standardEffectsPanel.EffectPillsPanel.Children)
                {
                    if (child is System.Windows.Controls.Primitives.ToggleButton toggle)
                    {
                        toggle.Click -= this.OnEffectChanged;
                        toggle.Click += this.OnEffectChanged;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[STD_EFFECT_PANEL_ATTACH_FAIL] Card={CardId} HasHost={HasHost}", this.Data?.Id, (this.CardKindOverlayHost != null));
            }
        }

        /// <summary>
        /// Turns the pill whose Tag equals activeTag on and every other tagged pill off. Pills with
        /// no string Tag keep their state.
        /// </summary>
        private void UpdateEffectPillSelection(string activeTag)
        {
            if (this._standardEffectsPanel == null)
                return;

            foreach (var child in this._standardEffectsPanel.EffectPillsPanel.Children)
            {
                if (child is System.Windows.Controls.Primitives.ToggleButton toggle)
                {
                    var tag = toggle.Tag as string;
                    if (tag == null) continue;

                    toggle.IsChecked = (tag == activeTag);
                }
            }
        }

        /// <summary>
        /// Reverses AttachStandardEffectsPanel. It unhooks the pill clicks, empties the overlay
        /// host, and drops the panel reference.
        /// </summary>
        private void DetachStandardEffectsPanel()
        {
            try
            {
                if (this._standardEffectsPanel != null)
                {
                    foreach (var child in this._standardEffectsPanel.EffectPillsPanel.Children)
                    {
                        if (child is System.Windows.Controls.Primitives.ToggleButton toggle)
                            toggle.Click -= this.OnEffectChanged;
                    }
                }

                if (this.CardKindOverlayHost != null)
                    this.CardKindOverlayHost.Content = null;

                this._standardEffectsPanel = null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[STD_EFFECT_PANEL_DETACH_FAIL] Card={CardId}", this.Data?.Id);
            }
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose string Tag equals tag, comparing ordinally. If none
        /// matches, the current selection is left as it was.
        /// </summary>
        private static void SelectEffectByTag(ComboBox selector, string tag)
        {
            try
            {
                if (selector == null) return;

                foreach (var item in selector.Items)
                {
                    if (!(item is ComboBoxItem cbi)) continue;

                    var itemTag = cbi.Tag as string;
                    if (itemTag == null) continue;

                    if (itemTag == tag)
                    {
                        selector.SelectedItem = cbi;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Verbose(ex, "[EFFECT_SELECT_FAIL] SelectorItems={Count} Tag={Tag}", selector?.Items?.Count, tag);
            }
        }

        /// <summary>
        /// Fades the effects panel in or out over 200 ms and sets its visibility to match. The
        /// opacity animation starts from the end opposite to the target.
        /// </summary>
        private void ShowEffectPanel(bool show)
        {
            try
            {
                var panel = this._standardEffectsPanel?.EffectPanelRoot;
                if (panel == null) return;

                var anim = new DoubleAnimation(show ? 0 : 1, show ? 1 : 0, TimeSpan.FromMilliseconds(200));
                panel.BeginAnimation(UIElement.OpacityProperty, anim);

                panel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

                Log.Verbose("[UI_EFFECT_PANEL] Card={CardId} Visibility={Visibility}", this.Data?.Id, panel.Visibility);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[UI_EFFECT_PANEL_FAIL] Could not toggle EffectPanel visibility for Card={CardId}", this.Data?.Id);
            }
        }

        /// <summary>
        /// Turns a pill click into an effect change. Pills with a blank or non-string Tag are
        /// ignored.
        /// </summary>
        private void OnEffectChanged(object sender, RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Primitives.ToggleButton toggle)) return;

            var tag = toggle.Tag as string;
            if (string.IsNullOrWhiteSpace(tag)) return;

            this.ApplyEffectFromTag(tag);
        }

        /// <summary>
        /// Parses the tag as a CardEffectType, normalises it for the current renderer, logs the
        /// result, and refreshes the facts shell.
        /// </summary>
        private void ApplyEffectFromTag(string tag)
        {
            if (this.Data == null) return;

            // Enum.TryParse is case-sensitive here and also accepts numeric text. A tag that fails
            // to parse is logged and dropped.
            if (!Enum.TryParse<CardEffectType>(tag, out var selected))
            {
                Log.Warning("[EFFECT_PARSE_FAIL] Tag='{Tag}' does not map to CardEffectType.", tag);
                return;
            }

            // When the renderer cannot use the chosen effect, the substitute is logged with the
            // reason from CardEffectTypeCompatibility.
            var normalized = CardEffectTypeCompatibility.NormalizeForCurrentRenderer(selected);
            if (normalized != selected)
            {
                Log.Warning(
                    "[EFFECT_SELECTION_MIGRATED] Card={CardId} Original={OriginalEffect} Normalized={NormalizedEffect} Reason={Reason}",
                    this.Data.Id,
                    selected,
                    normalized,
                    CardEffectTypeCompatibility.BuildMigrationReason(selected));
            }

            Log.Information("[EFFECT_SELECTED] Card={CardId} Effect={Effect}", this.Data.Id, normalized);
            this.RefreshFactsShell();
        }

        /// <summary>
        /// Re-reads the card into the facts shell. Without a shell, for example on non-facts kinds,
        /// it does nothing.
        /// </summary>
        internal void RefreshFactsShell()
        {
            this._factsCreatorShell?.RefreshFromCard(this.Data);
        }

        /// <summary>
        /// Slide step requested by the facts shell. Cards with zero or one slide are left as they
        /// are, so the shell sees no change.
        /// </summary>
        public void NavigateStandardSlideFromShell(int direction)
        {
            if (this.Data?.Slides == null || this.Data.Slides.Count <= 1)
                return;

            this.NavigateSlide(direction);
            this.RefreshFactsShell();
        }

        public void ApplyStandardEffectFromShell(string tag)
        {
            this.ApplyEffectFromTag(tag);
            this.RefreshFactsShell();
        }

        /// <summary>
        /// Writes text from the facts shell into the current slide and mirrors it into the stage
        /// overlay.
        /// </summary>
        public void SetCurrentStandardSlideTextFromShell(string text)
        {
            if (this.Data?.Slides == null || this.Data.Slides.Count == 0)
                return;

            int index = this.Data.CurrentSlideIndex;
            // An out-of-range index writes to the first slide rather than failing.
            if (index < 0 || index >= this.Data.Slides.Count)
                index = 0;

            // The slide is updated before the overlay. The overlay's TextChanged then finds equal
            // text in OnSlideTextChanged and returns without touching LastEditedAt again.
            this.Data.Slides[index].Text = text ?? string.Empty;
            if (this.CardStage?.TextOverlay != null)
                this.CardStage.TextOverlay.Text = text ?? string.Empty;

            this.RefreshFactsShell();
        }

        /// <summary>
        /// Raises RenderRequested rather than going through the controller, unlike the Render
        /// button.
        /// </summary>
        public void RequestStandardRenderFromShell()
        {
            this.TriggerRender();
        }

        /// <summary>
        /// Clears the swap flag and asks the controller for focus. The swap controller and the
        /// preview layer are not touched here.
        /// </summary>
        public void TriggerFocus()
        {
            if (this.Data == null!) return;
            this._isSwapMode = false;

            this.Controller?.RequestFocus();
        }

        /// <summary>
        /// Same as TriggerFocus, but asks the controller to enter edit mode.
        /// </summary>
        public void TriggerEdit()
        {
            if (this.Data == null!) return;
            this._isSwapMode = false;

            this.Controller?.RequestEdit();
        }

        /// <summary>
        /// Leaves swap mode by flag and re-syncs the select icon and glow from the selection
        /// service.
        /// </summary>
        public void TriggerResetState()
        {
            try
            {
                if (this.Data == null)
                    return;

                this._isSwapMode = false;
                this.UpdateSelectionIconVisual();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CARD_STATE_RESET_VISUAL_FAIL]");
            }
        }

        #endregion --- Event Routing (UI → Controller bridge) ---

        #region Visual Effects

        /// <summary>
        /// Maps a glow state to its chrome method. Calls from other threads are marshalled
        /// synchronously with Dispatcher.Invoke, so the caller waits until the chrome is painted.
        /// </summary>
        public void SetGlowState(ObdemexCardGlowState state)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => this.SetGlowState(state));
                return;
            }

            try
            {
                switch (state)
                {
                    case ObdemexCardGlowState.Idle:
                        this.ApplyIdleVisual();
                        break;
                    case ObdemexCardGlowState.Loaded:
                        this.ApplyLoadedVisual();
                        break;
                    case ObdemexCardGlowState.Ready:
                        this.ApplyReadyVisual();
                        break;
                    case ObdemexCardGlowState.Rendering:
                        this.SetRenderingVisual();
                        break;
                    case ObdemexCardGlowState.Completed:
                        this.ApplyRenderCompleteVisual();
                        break;
                    case ObdemexCardGlowState.Error:
                        this.ApplyRenderErrorVisual();
                        break;
                    // Any state value outside the listed ones shows idle chrome.
                    default:
                        this.ApplyIdleVisual();
                        break;
                }
            }
            catch
            {
                // Best-effort UI only.
            }
        }
        /// <summary>
        /// Applies the soft idle perimeter.
        /// </summary>
        private void ApplyIdleVisual()
        {
            // All these Apply*Visual methods differ only in colour, glyph, badge, breathing and
            // requested thickness, so SetStatusChrome holds the real drawing logic.
            try
            {
                this.SetStatusChrome(ChromeIdle, showPerimeter: true, showBadge: false, glyph: "○",
                    breathing: false, thickness: 1.35);
            }
            catch
            {
                // Best-effort UI only.
            }
        }

        private void ApplyLoadedVisual()
        {
            try
            {
                this.SetStatusChrome(ChromeLoaded, showPerimeter: true, showBadge: false, glyph: "○",
                    breathing: false, thickness: 1.85);
            }
            catch
            {
                // Best-effort UI only.
            }
        }
        /// <summary>
        /// Stores the clamped fraction and then draws it through UpdateRenderProgress. Off the UI
        /// thread, the raw value is re-posted and clamped again on the UI thread.
        /// </summary>
        public void UpdateGlowProgress(double percentage)
        {
            // Inputs outside 0 to 1 are pinned: 1.4 becomes 1.0 and -0.2 becomes 0.0.
            double clamped = Math.Max(0.0, Math.Min(1.0, percentage));
            this._glowProgress = clamped;
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => this.UpdateGlowProgress(percentage));
                return;
            }
            try
            {
                this.UpdateRenderProgress(clamped);
            }
            catch
            {
                // Best-effort UI only.
            }
        }

        /// <summary>
        /// Zeroes the stored glow fraction and shows idle chrome. The progress dock and render
        /// timer are left as they are; ResetRenderVisual clears those.
        /// </summary>
        public void ResetGlow()
        {
            this._glowProgress = 0.0;
            this.SetGlowState(ObdemexCardGlowState.Idle);
        }

        private void ApplyReadyVisual()
        {
            try
            {
                this.SetStatusChrome(ChromeReady, showPerimeter: true, showBadge: false, glyph: "○",
                    breathing: true, thickness: 1.95);
            }
            catch
            {
                // Best-effort UI only.
            }
        }

        /// <summary>
        /// The only states with a badge among these four are completed, with a check glyph, and
        /// error, with an exclamation mark. The error state also breathes.
        /// </summary>
        private void ApplyRenderCompleteVisual()
        {
            try
            {
                this.SetStatusChrome(ChromeComplete, showPerimeter: true, showBadge: true, glyph: "✓",
                    breathing: false, thickness: 1.9);
            }
            catch
            {
                // Best-effort UI only.
            }
        }

        private void ApplyRenderErrorVisual()
        {
            try
            {
                this.SetStatusChrome(ChromeError, showPerimeter: true, showBadge: true, glyph: "!",
                    breathing: true, thickness: 2.0);
            }
            catch
            {
                // Best-effort UI only.
            }
        }

        /// <summary>
        /// Hover handler. It runs only when the card has data and is not the focused card in
        /// _context; in that case it queries the edit state.
        /// </summary>
        private void OnCardMouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                if (this.Data == null)
                {
                    return;
                }

                if (this._context?.Focus.IsFocused(this.Data.Id) != true)
                {
                    this._context?.Edit.IsEditing(this.Data.Id);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[CARD_HOVER_LEAVE_FAIL] Card={CardId}", this.Data?.Id);
            }
        }

        /// <summary>
        /// Click handling for the tile. A single click while the stage is not hit-testable focuses
        /// and selects the card, and a double click opens edit mode. Clicks on the select icon are
        /// left to OnSelectIconClick.
        /// </summary>
        private void OnCardMouseLeftDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (this.Data == null) return;

                // Marked handled up front so the canvas or parent containers do not also treat the
                // click as their own.
                e.Handled = true;

                // IsClickInsideElement walks up from the clicked element, so a click on any child
                // of the icon counts as an icon click.
                if (this._selectIcon != null &&
                    IsClickInsideElement(this._selectIcon, e.OriginalSource as DependencyObject))
                {
                    return;
                }

                // Only a non-interactive stage turns single clicks into selection. While the stage
                // is editable, single clicks belong to the editor.
                if (this.CardStage != null &&
                    !this.CardStage.IsHitTestVisible &&
                    e.ClickCount == 1)
                {
                    // The clicked card takes focus. Ctrl+click adds the card to or removes it from
                    // the selection. A plain click makes it the only selected card.
                    this.TriggerFocus();
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        RenderSelectionService.Toggle(this.Data);
                    }
                    else
                    {
                        RenderSelectionService.SelectSingle(this.Data);
                    }

                    try
                    {
                        Keyboard.Focus(this);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[CARD_FOCUS_ON_SELECT_FAIL] Card={CardId} Fix=Verify card is focusable.", this.Data?.Id);
                    }

                    this.UpdateSelectionIconVisual();
                    return;
                }

                // The second click of a double click arrives with ClickCount 2 and starts editing,
                // whatever the stage's hit-test state.
                if (e.ClickCount == 2)
                {
                    this.TriggerEdit();
                    this.UpdateSelectionIconVisual();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[CARD_MOUSE_LEFT_DOWN_FAIL] Card={CardId} ClickCount={ClickCount}", this.Data?.Id, e.ClickCount);
            }
        }

        private void OnCardMouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                if (this.Data == null)
                {
                    return;
                }

                if (this._context?.Focus.IsFocused(this.Data.Id) != true)
                {
                    this._context?.Edit.IsEditing(this.Data.Id);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[CARD_HOVER_ENTER_FAIL] Card={CardId}", this.Data?.Id);
            }
        }

        /// <summary>
        /// Toggles this card in the selection independently of Ctrl, takes keyboard focus so the
        /// keys work next, and repaints glow and icon.
        /// </summary>
        private void OnSelectIconClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                e.Handled = true;

                if (this.Data == null)
                    return;

                // Fires on mouse-up. The matching mouse-down was already swallowed by
                // OnCardPreviewMouseDownFiltered, so the tile click logic does not run too.
                RenderSelectionService.Toggle(this.Data);

                try
                {
                    Keyboard.Focus(this);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[CARD_FOCUS_ON_SELECTICON_FAIL] Card={CardId} Fix=Verify card is focusable.", this.Data?.Id);
                }

                try
                {
                    // Each branch resolves the glow through the mapper with the fresh selection
                    // state.
                    if (RenderSelectionService.IsSelected(this.Data))
                    {
                        this.SetGlowState(ObdemexCardVisualStateMapper.ResolveGlowState(this.Data, RenderSelectionService.IsSelected(this.Data), this._isSwapMode));
                    }
                    else if (this.Data?.Slides?.Any(s => s is not null && s.IsActive &&
                                 (!string.IsNullOrWhiteSpace(s.ImagePath) ||
                                  !string.IsNullOrWhiteSpace(s.VideoPath))) == true)
                    {
                        this.SetGlowState(ObdemexCardVisualStateMapper.ResolveGlowState(this.Data, RenderSelectionService.IsSelected(this.Data), this._isSwapMode));
                    }
                    else
                    {
                        this.SetGlowState(ObdemexCardVisualStateMapper.ResolveGlowState(this.Data, RenderSelectionService.IsSelected(this.Data), this._isSwapMode));
                    }
                }
                catch (Exception ex)
                {
                    Log.Verbose(ex, "[CARD_GLOW_UPDATE_FAIL] Card={CardId} Swap={Swap}", this.Data?.Id, this._isSwapMode);
                }

                this.UpdateSelectionIconVisual();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SELECT_ICON_CLICK_FAIL] Card={CardId} Selected={Selected}", this.Id, RenderSelectionService.IsSelected(this.Data));
            }
        }

        /// <summary>
        /// Tunnelling mouse-down filter. It swallows presses on the select icon, and in swap mode
        /// it leaves swap when the press lands outside the preview layer.
        /// </summary>
        private void OnCardPreviewMouseDownFiltered(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (this._selectIcon == null)
                {
                    this._selectIcon = this.FindName("SelectIcon") as Border;
                }

                if (this._selectIcon != null &&
                    IsClickInsideElement(this._selectIcon, e.OriginalSource as DependencyObject))
                {
                    // Handling the preview event stops the bubbling MouseLeftButtonDown, so
                    // OnCardMouseLeftDown does not run for icon presses.
                    e.Handled = true;
                    return;
                }

                // A press inside the preview layer is left alone so a preview can be picked. Any
                // other press on the card ends swap mode and clears the previews.
                if (this._isSwapMode && this.CardStage != null)
                {
                    var layer = this.CardStage.GetSwapPreviewLayer();
                    if (layer != null &&
                        e.OriginalSource is DependencyObject src &&
                        !IsClickInsideElement(layer, src))
                    {
                        try
                        {
                            this._swapController?.ExitSwapMode();
                            this.CardStage.ClearSwapPreviews();
                            this._isSwapMode = false;

                            Log.Debug("[SWAP_EXIT_BY_CARD_CLICK] Card={CardId}", this.Data?.Id);
                            RenderWatchdog.LogToFile($"[SWAP_EXIT_BY_CARD_CLICK] {this.Data?.Id}");
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "[SWAP_EXIT_BY_CARD_CLICK_FAIL] Card={CardId} Swap={Swap}", this.Data?.Id, this._isSwapMode);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SELECT_ICON_FILTER_FAIL] Card={CardId} Swap={Swap}", this.Data?.Id, this._isSwapMode);
            }
        }

        /// <summary>
        /// Public entry point for code outside the view to re-sync the select icon, overlay and
        /// glow after the selection changes.
        /// </summary>
        public void RefreshSelectionVisuals()
        {
            this.UpdateSelectionIconVisual();
        }

        /// <summary>
        /// Keyboard shortcuts for the card. While editing, only Escape is handled. Otherwise Space
        /// or P toggles swap previews, Escape clears the selection and leaves swap or resets, the
        /// arrow keys move the slide, and F12 requests a render.
        /// </summary>
        private async void OnCardKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (this.Data != null)
                {
                    // In edit mode the text editor owns the keys. Escape ends editing and moves
                    // focus back to this card; every other key falls through to the editor.
                    if (this._context.Edit.IsEditing(this.Data.Id))
                    {
                        if (e.Key == Key.Escape)
                        {
                            e.Handled = true;
                            Log.Information("[CARD_KEY_ESCAPE_EDIT] Card={CardId} Leaving edit mode.", this.Data.Id);

                            this._context.Edit.EndEdit(this.Data.Id);
                            this._context.Focus.SetFocus(this.Data.Id);

                            RenderWatchdog.LogToFile($"[KEY_ESCAPE_EDIT_EXIT] {this.Data.Id}");

                            await this.Dispatcher.InvokeAsync(() =>
                            {
                                this.UpdateSelectionIconVisual();
                            });
                        }

                        // This return skips UpdateSelectionIconVisual at the bottom, so edit-mode
                        // keys do not repaint the glow.
                        return;
                    }

                    switch (e.Key)
                    {
                        // Space and P act as one toggle key. Pressing one enters swap mode, and
                        // pressing either again leaves it.
                        case Key.Space:
                        case Key.P:
                            e.Handled = true;

                            if (!this._isSwapMode)
                            {
                                // The controller is created once and reused, so its state carries
                                // across enter and exit.
                                if (this._swapController == null)
                                    this._swapController = new ObdemexSwapController(this);

                                this._swapController.EnterSwapMode();

                                // Picking a preview in keyboard swap mode goes to the swap
                                // controller, unlike the Preview button, which reorders the slides
                                // itself.
                                this.CardStage?.BuildSwapPreviews(this.Data?.Slides, idx =>
                                {
                                    this._swapController?.SelectSlide(idx);
                                });

                                this._isSwapMode = true;

                                Log.Information("[CARD_KEY_PREVIEW_ENTER] Card={CardId}", this.Data.Id);
                                RenderWatchdog.LogToFile($"[KEY_PREVIEW_ENTER] {this.Data.Id}");
                            }
                            else
                            {
                                this._swapController?.ExitSwapMode();
                                this._isSwapMode = false;

                                // Exit clears the preview children and collapses the layer
                                // directly rather than calling ClearSwapPreviews.
                                var layer = this.CardStage?.GetSwapPreviewLayer();
                                if (layer != null)
                                {
                                    layer.Children.Clear();
                                    layer.Visibility = Visibility.Collapsed;
                                }

                                Log.Information("[CARD_KEY_PREVIEW_EXIT] Card={CardId}", this.Data.Id);
                                RenderWatchdog.LogToFile($"[KEY_PREVIEW_EXIT] {this.Data.Id}");
                            }
                            break;
                        
                        // Escape outside edit mode empties the whole selection across all cards
                        // first. Then it either leaves swap mode or resets this card.
                        case Key.Escape:
                            e.Handled = true;

                            try
                            {
                                // The selection clear has its own try so a failure there still
                                // lets the swap or reset part run.
                                RenderSelectionService.Clear();
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "[SELECT_CLEAR_ESC_CARD_FAIL] Card={CardId} SelectedCount={Count}", this.Data?.Id, RenderSelectionService.GetSelectedCardIds()?.Count);
                            }

                            if (this._isSwapMode)
                            {
                                this._swapController?.ExitSwapMode();
                                this._isSwapMode = false;

                                var layer = this.CardStage?.GetSwapPreviewLayer();
                                if (layer != null)
                                {
                                    layer.Children.Clear();
                                    layer.Visibility = Visibility.Collapsed;
                                }

                                Log.Information("[CARD_KEY_ESCAPE_SWAP] Card={CardId} exited swap mode.", this.Data.Id);
                                RenderWatchdog.LogToFile($"[KEY_ESCAPE_SWAP_EXIT] {this.Data.Id}");
                            }
                            else
                            {
                                // Outside swap mode the previews are cleared as well, so a
                                // leftover preview layer does not survive a reset.
                                this.CardStage?.ClearSwapPreviews();

                                this.TriggerResetState();

                                Log.Information("[CARD_KEY_ESCAPE_RESET] Card={CardId} state reset.", this.Data.Id);
                            }
                            break;

                        case Key.Right:
                            e.Handled = true;
                            // Index moves go through Data.SetCurrentSlide, which receives indices
                            // one past either end on the first and last slides.
                            this.Data.SetCurrentSlide(this.Data.CurrentSlideIndex + 1);
                            this.UpdateSlideVisual();
                            break;

                        case Key.Left:
                            e.Handled = true;
                            this.Data.SetCurrentSlide(this.Data.CurrentSlideIndex - 1);
                            this.UpdateSlideVisual();
                            break;

                        // F12 enqueues a render straight on the event bus, without going through
                        // Controller.RequestRenderAsync.
                        case Key.F12:
                            e.Handled = true;
                            try
                            {
                                Log.Information("[CARD_KEY_RENDER] Card={CardId} Enqueue render (EngineEventBus).", this.Data.Id);
                                RenderWatchdog.LogToFile($"[KEY_RENDER_ENQUEUE] {this.Data.Id}");

                                EngineEventBus.RaiseRenderRequested(this.Data.Id);
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "[CARD_KEY_RENDER_FAIL] Card={CardId}", this.Data.Id);
                            }
                            break;

                        default:
                            Log.Verbose("[CARD_KEY_IGNORED] Card={CardId} Key={Key}", this.Data.Id, e.Key);
                            break;
                    }

                    // Every handled or ignored key outside edit mode ends with an icon and glow
                    // resync, because swap mode and the selection feed ResolveGlowState.
                    this.UpdateSelectionIconVisual();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CARD_KEY_FAIL] Card={CardId} Key={Key} Swap={Swap}", this.Data?.Id, e.Key, this._isSwapMode);
            }
        }

        #region Media Integration
        /// <summary>
        /// Adds one image or video to the card. An empty placeholder slide is filled instead of
        /// adding a new one, a path already on any slide is refused, and then the slide, the facts
        /// shell and the glow are refreshed.
        /// </summary>
        public void ApplyMedia(string mediaPath, bool isVideo)
        {
            try
            {
                // The file check runs before the Data check, so a missing file is logged even for
                // an unbound view.
                if (string.IsNullOrWhiteSpace(mediaPath) || !File.Exists(mediaPath))
                {
                    Log.Error("[CARD_MEDIA_FILE_NOT_FOUND] Card={Key} Path={Path}. Fix: ensure file exists.", this.Data?.UniqueKey ?? "unknown", mediaPath);
                    return;
                }

                if (this.Data == null)
                {
                    Log.Error("[CARD_MEDIA_NO_DATA] View has no bound Data. Cannot apply media. Path={Path}", mediaPath);
                    return;
                }

                // A null slide list becomes empty, so the placeholder branch below adds the first
                // slide.
                this.Data.Slides ??= new List<ObdemexSlide>();

                // Duplicate check ignores case and looks at both image and video paths. A repeat
                // only repaints the current slide.
                foreach (var existing in this.Data.Slides)
                {
                    if (string.Equals(existing.ImagePath, mediaPath, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(existing.VideoPath, mediaPath, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Warning("[CARD_MEDIA_DUPLICATE] Card={Key} already contains this media: {Path}", this.Data.UniqueKey, mediaPath);
                        this.UpdateSlideVisual();
                        return;
                    }
                }

                bool appliedToFirstPlaceholder = false;

                // Placeholder rule: no slides, or exactly one slide with no image, video or text.
                // For example, a new card with one blank slide gets the media on that slide and
                // stays at one slide.
                if (this.Data.Slides.Count == 0 ||
                    (this.Data.Slides.Count == 1 &&
                     string.IsNullOrWhiteSpace(this.Data.Slides[0].ImagePath) &&
                     string.IsNullOrWhiteSpace(this.Data.Slides[0].VideoPath) &&
                     string.IsNullOrWhiteSpace(this.Data.Slides[0].Text)))
                {
                    // A missing first slide is created and then added. An existing blank slide is
                    // filled in place.
                    var first = this.Data.Slides.Count == 0 ? new ObdemexSlide() : this.Data.Slides[0];
                    first.ImagePath = isVideo ? null : mediaPath;
                    first.VideoPath = isVideo ? mediaPath : null;
                    first.Text = string.Empty;
                    first.IsActive = true;

                    if (this.Data.Slides.Count == 0)
                        this.Data.AddSlide(first);

                    appliedToFirstPlaceholder = true;

                    Log.Information("[CARD_PLACEHOLDER_APPLIED] Card={Key} set first slide with {File}", this.Data.UniqueKey, Path.GetFileName(mediaPath));
                }

                if (!appliedToFirstPlaceholder)
                {
                    var slide = new ObdemexSlide
                    {
                        ImagePath = isVideo ? null : mediaPath,
                        VideoPath = isVideo ? mediaPath : null,
                        Text = string.Empty,
                        IsActive = true
                    };

                    this.Data.AddSlide(slide);
                    // A newly appended slide becomes the current one. With three slides, adding a
                    // fourth sets CurrentSlideIndex to 3.
                    this.Data.CurrentSlideIndex = this.Data.Slides.Count - 1;

                    Log.Information("[CARD_ADD_SLIDE_OK] Card={Key} SlidesNow={Count} File={File} Video={IsVideo}",
                        this.Data.UniqueKey, this.Data.Slides.Count, Path.GetFileName(mediaPath), isVideo);
                }

                // The third argument is true for images and false for videos. The command runs at
                // once rather than through a command stack shown here.
                var cmd = new ReplaceMediaCommand(this.Data.Id, mediaPath, !isVideo);
                cmd.Execute();

                this.UpdateSlideVisual();
                this.RefreshFactsShell();

                // Glow failures are swallowed so a painted media change is not reported as an
                // apply failure.
                try
                {
                    ObdemexCardGlowState mediaState =
                        ObdemexCardVisualStateMapper.ResolveGlowState(
                            this.Data,
                            RenderSelectionService.IsSelected(this.Data),
                            this._isSwapMode);
                    this.SetGlowState(mediaState);
                }
                catch { }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CARD_MEDIA_APPLY_FAIL] Card={Key} Path={Path}. Fix: verify format or access rights.",
                    this.Data?.UniqueKey ?? "unknown", mediaPath);
            }
        }

        /// <summary>
        /// Imports a text file. For VideoStory cards it replaces the story lines. For other kinds
        /// with slides it binds lines to the existing slides through TextImageBinder.
        /// </summary>
        public void ApplyTextFile(string path)
        {
            if (this.Data?.Kind == ObdemexCardKind.VideoStory && this.Data.VideoStory != null)
            {
                if (!File.Exists(path))
                {
                    Log.Error("[TXT_IMPORT_MISSING_FILE] Path not found: {Path}", path);
                    RenderWatchdog.LogToFile($"[TXT_IMPORT_MISSING_FILE] Card={this.Data?.Id} File={Path.GetFileName(path)}");
                    return;
                }

                try
                {
                    // Lines are trimmed and blanks dropped. For example, "  Intro ", "", "Step
                    // one" gives two entries.
                    var lines = File.ReadAllLines(path)
                        .Select(l => (l ?? string.Empty).Trim())
                        .Where(l => !string.IsNullOrWhiteSpace(l))
                        .ToArray();

                    this.Data.VideoStory.StoryLines.Clear();

                    for (int i = 0; i < lines.Length; i++)
                    {
                        // The first kept line becomes the Hook and the rest become Body lines,
                        // each with OrderIndex equal to its position among the kept lines.
                        this.Data.VideoStory.StoryLines.Add(new VideoStoryLineData
                        {
                            Role = i == 0 ? VideoStoryLineRole.Hook : VideoStoryLineRole.Body,
                            OrderIndex = i,
                            Text = lines[i]
                        });
                    }

                    Log.Information(
                        "[TXT_IMPORT_VIDEOSTORY_OK] Card={CardId} File={File} Lines={Count}",
                        this.Data.Id,
                        path,
                        this.Data.VideoStory.StoryLines.Count);

                    RenderWatchdog.LogToFile(
                        $"[TXT_IMPORT_VIDEOSTORY_OK] Card={this.Data.Id} Lines={this.Data.VideoStory.StoryLines.Count}");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[TXT_IMPORT_VIDEOSTORY_FAIL] Card={CardId} File={File}", this.Data?.Id, path);
                    RenderWatchdog.LogToFile(
                        $"[TXT_IMPORT_VIDEOSTORY_FAIL] Card={this.Data?.Id} File={Path.GetFileName(path)}");
                }

                return;
            }

            // Non-story cards need existing slides. The text fills slides and does not create
            // them.
            if (this.Data == null || this.Data.Slides == null || this.Data.Slides.Count == 0)
            {
                Log.Warning("[TXT_IMPORT_ABORT] Card has no slides to fill. File={File}", path);
                RenderWatchdog.LogToFile($"[TXT_IMPORT_ABORT] Card={this.Data?.Id} No slides present.");
                return;
            }

            if (!File.Exists(path))
            {
                Log.Error("[TXT_IMPORT_MISSING_FILE] Path not found: {Path}", path);
                RenderWatchdog.LogToFile($"[TXT_IMPORT_MISSING_FILE] Card={this.Data?.Id} File={Path.GetFileName(path)}");
                return;
            }

            try
            {
                // The binder returns how many slides received text. That count is only logged.
                int bound = TextImageBinder.BindTextFromFile(this.Data.Slides, path, this.Data.Id);

                try
                {
                    // The file is read again only to log its line count. A read failure here is
                    // ignored.
                    var lines = File.ReadAllLines(path);
                    RenderWatchdog.LogToFile($"[TXT_IMPORT_RESULT] Card={this.Data.Id} Lines={lines.Length} Slides={this.Data.Slides.Count} Applied={bound}");
                }
                catch { }

                this.UpdateSlideVisual();
                this.RefreshFactsShell();

                try
                {
                    ObdemexCardGlowState txtState =
                        ObdemexCardVisualStateMapper.ResolveGlowState(
                            this.Data,
                            RenderSelectionService.IsSelected(this.Data),
                            this._isSwapMode);
                    this.SetGlowState(txtState);
                }
                catch { }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[TXT_BIND_FAIL] Could not bind text file {Path}", path);
                RenderWatchdog.LogToFile($"[TXT_BIND_FAIL] Card={this.Data?.Id} File={Path.GetFileName(path)} Msg={ex.Message}");
            }
        }

        #endregion --- Media Integration ---
        /// <summary>
        /// Render button handler. It asks the controller when one is attached, and otherwise raises
        /// the request on the event bus. A card without data or with an empty id is ignored.
        /// </summary>
        private async void OnRenderClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;

                if (this.Data == null || this.Data.Id == Guid.Empty)
                {
                    Log.Warning("[UI_RENDER_CLICK_IGNORED] Reason=MissingCardData Card={CardId}", this.Id);
                    return;
                }

                Log.Information("[UI_RENDER_CLICK] Card={CardId} Source=SingleCardButton", this.Data.Id);

                // ConfigureAwait(true) resumes on the UI thread, so any code after the await may
                // touch controls.
                if (this.Controller != null)
                {
                    await this.Controller.RequestRenderAsync().ConfigureAwait(true);
                }
                else
                {
                    EngineEventBus.RaiseRenderRequested(this.Data.Id);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[UI_RENDER_CLICK_FAIL] Card={CardId}", this.Id);
            }
        }

        /// <summary>
        /// Raises the instance RenderRequested event with the card id, which is Guid.Empty when no
        /// data is bound.
        /// </summary>
        private void TriggerRender()
        {
            try
            {
                this.RenderRequested?.Invoke(this.Id);
                Log.Information("[CARD_RENDER_TRIGGERED] Card={CardId}", this.Id);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CARD_RENDER_TRIGGER_FAIL] Card={CardId}", this.Id);
            }
        }

        #region Render Progress Overlay
        /// <summary>
        /// Hands the card to the progress dock for binding. Failures are swallowed because the dock
        /// is decorative.
        /// </summary>
        public void BindRenderProgressDock(object? card)
        {
            try
            {
                this.RenderProgressDock?.Bind(card);
            }
            catch
            {
                // Best-effort UI only.
            }
        }
        /// <summary>
        /// Returns the card to a clean pre-render state. It clears the progress counters and timer,
        /// stops perimeter animations, draws idle chrome, and sets the dock idle.
        /// </summary>
        public void ResetRenderVisual()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(this.ResetRenderVisual);
                return;
            }

            try
            {
                this._visualProgress = 0.0;
                // Resetting the percent to -1 removes the no-going-back rule in
                // UpdateRenderProgressAnimated. Without it, a second render would stay at the last
                // percent until it caught up.
                this._visualProgressPercent = -1;
                this._visualProgressStage = string.Empty;
                this._visualProgressLastUi = DateTime.MinValue;
                this._renderStartedUtc = null;
                this._lastProgressTitle = "Ready to render";
                this._lastProgressStage = "Waiting for render";
                this.StopChromeAnimations();
                this.SetStatusChrome(ChromeIdle, showPerimeter: true, showBadge: false, glyph: "○",
                    breathing: false, thickness: 1.35);
                this.RenderProgressDock?.SetIdle(null);
            }
            catch { }
        }

        /// <summary>
        /// Queued state: warning-coloured breathing chrome with a badge, and the dock at 0 with the
        /// Prepare step marked as next.
        /// </summary>
        public void ApplyQueuedVisual()
        {
            try
            {
                this.SetQueuedRenderVisual();
                this.RenderProgressDock?.SetProgress(0,
                    "Waiting for the render worker",
                    "Queued for render",
                    "Queued",
                    "▶ Prepare   ○ Render   ○ Encode   ○ Publish");
            }
            catch { }
        }

        /// <summary>
        /// First visual of an actual render. The render start time is fixed here on first use and
        /// keeps counting across later calls.
        /// </summary>
        public void ApplyStartedVisual()
        {
            try
            {
                // The ??= keeps an earlier start time, so elapsed time counts from the first of
                // ApplyStartedVisual or SetRenderingVisual.
                this._renderStartedUtc ??= DateTime.UtcNow;
                this.SetStatusChrome(ChromeWarning, showPerimeter: true, showBadge: true, glyph: "…",
                    breathing: true, thickness: 1.7);
                this.RenderProgressDock?.SetProgress(0,
                    "Starting",
                    "Preparing render",
                    "Elapsed 00:00",
                    "▶ Prepare   ○ Render   ○ Encode   ○ Publish");
            }
            catch { }
        }

        /// <summary>
        /// Thin wrapper that swallows failures from UpdateRenderProgress.
        /// </summary>
        public void ApplyProgress(double pct)
        {
            try
            {
                this.UpdateRenderProgress(pct);
            }
            catch { }
        }

        /// <summary>
        /// Completed state: the check badge, with the dock at 1 showing the elapsed time since the
        /// render started.
        /// </summary>
        public void ApplyCompletedVisual()
        {
            try
            {
                this.ApplyRenderCompleteVisual();
                this.RenderProgressDock?.SetProgress(1,
                    "Final video is ready",
                    "Render complete",
                    this.BuildElapsedText(),
                    "✓ Prepare   ✓ Render   ✓ Encode   ✓ Publish");
            }
            catch { }
        }

        /// <summary>
        /// Error state: the exclamation badge, with the dock switched to its error text.
        /// </summary>
        public void ApplyErrorVisual()
        {
            try
            {
                this.ApplyRenderErrorVisual();
                this.RenderProgressDock?.SetError("Render failed");
                Log.Warning("[UI_RENDER_ERROR_VISUAL_APPLY] Card={CardId}", this.Id);
            }
            catch { }
        }

        /// <summary>
        /// Animations are stopped before the queued chrome is drawn.
        /// </summary>
        public void SetQueuedRenderVisual()
        {
            try
            {
                this.StopChromeAnimations();
                this.SetStatusChrome(ChromeWarning, showPerimeter: true, showBadge: true, glyph: "○",
                    breathing: true, thickness: 1.7);
            }
            catch { }
        }

        /// <summary>
        /// Working chrome. It also starts the render clock if nothing started it yet.
        /// </summary>
        public void SetRenderingVisual()
        {
            try
            {
                this._renderStartedUtc ??= DateTime.UtcNow;
                this.SetStatusChrome(ChromeWorking, showPerimeter: true, showBadge: true, glyph: "↻",
                    breathing: true, thickness: 1.9);
            }
            catch { }
        }

        /// <summary>
        /// Draws a fraction without stage text of its own. It reuses the title and stage from the
        /// last animated update, and at 1.0 it switches to completed chrome.
        /// </summary>
        public void UpdateRenderProgress(double percentage)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => this.UpdateRenderProgress(percentage));
                return;
            }

            try
            {
                double clamped = Math.Max(0.0, Math.Min(1.0, percentage));
                this._visualProgress = clamped;
                // Anything clamped up to 1.0 counts as done; a value of 1.3 also shows the check
                // badge.
                if (clamped >= 1.0)
                {
                    this.ApplyRenderCompleteVisual();
                }
                else
                {
                    // The badge and breathing appear only above 0.1 percent, so a 0 update shows a
                    // plain working perimeter.
                    this.SetStatusChrome(ChromeWorking, showPerimeter: true, showBadge: clamped > 0.001, glyph: "↻",
                        breathing: clamped > 0.001, thickness: 1.9);
                }
                // The dock receives the stored stage and title, with meta and step lines rebuilt
                // for this fraction.
                this.RenderProgressDock?.SetProgress(clamped, this._lastProgressStage, this._lastProgressTitle, this.BuildRenderMeta(clamped, this._lastProgressStage), this.BuildStepLine(this._lastProgressStage, clamped));
            }
            catch { }
        }

        /// <summary>
        /// Alias of SetRenderCompleteVisual.
        /// </summary>
        public void SetRenderedVisual()
        {
            this.SetRenderCompleteVisual();
        }

        public void SetRenderCompleteVisual()
        {
            try
            {
                this.ApplyRenderCompleteVisual();
            }
            catch { }
        }

        public void SetRenderErrorVisual()
        {
            try
            {
                this.ApplyRenderErrorVisual();
            }
            catch { }
        }

        /// <summary>
        /// Sets the dock idle and returns to idle chrome, without clearing the progress counters or
        /// the render clock as ResetRenderVisual does.
        /// </summary>
        public void HideRenderProgress()
        {
            try
            {
                this.RenderProgressDock?.SetIdle(null);
                this.SetStatusChrome(ChromeIdle, showPerimeter: true, showBadge: false, glyph: "○",
                    breathing: false, thickness: 1.35);
            }
            catch { }
        }

        /// <summary>
        /// Badge with a bullet glyph.
        /// </summary>
        private void ShowRenderBadge(System.Windows.Media.Color color)
        {
            this.ShowRenderBadge(color, "•");
        }
        /// <summary>
        /// Shows the render status badge with the given colour and glyph.
        /// </summary>
        private void ShowRenderBadge(System.Windows.Media.Color color, string glyph)
        {
            try
            {
                if (this.RenderBadge == null) return;

                this.RenderBadge.Visibility = Visibility.Visible;
                this.RenderBadge.Background = new SolidColorBrush(color);
                // The badge border is nearly opaque white whatever the state colour is.
                this.RenderBadge.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(235, 255, 255, 255));
                this.RenderBadge.Effect = new DropShadowEffect
                {
                    Color = color,
                    BlurRadius = 9,
                    ShadowDepth = 0,
                    Opacity = 0.52
                };
                if (this.RenderBadgeGlyph != null)
                    this.RenderBadgeGlyph.Text = glyph;

                // Each show fades in over 120 ms from fully transparent.
                this.RenderBadge.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120)));
                // The throttle key includes card, colour and glyph. Repeated shows of the same
                // state log once per 10 seconds, and a state change logs straight away.
                string showThrottleKey = $"UI:RenderBadge:Show:{this.Id}:{color}:{glyph}";
                TimeSpan showThrottleWindow = TimeSpan.FromSeconds(10);
                if (LogThrottle.ShouldLog(showThrottleKey, showThrottleWindow, out int suppressedShow))
                {
                    if (suppressedShow > 0)
                    {
                        Log.Information(
                            "[UI_RENDER_BADGE_THROTTLE] Card={CardId} Action=Show Suppressed={Suppressed} WindowSec={WindowSec}",
                            this.Id,
                            suppressedShow,
                            showThrottleWindow.TotalSeconds);
                    }

                    Log.Debug("[UI_RENDER_BADGE_SHOW] Card={CardId} Color={Color} Glyph={Glyph}", this.Id, color, glyph);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[UI_RENDER_BADGE_SHOW_FAIL] Card={CardId}", this.Id);
            }
        }

        /// <summary>
        /// Fades the badge out over 120 ms and collapses it when the fade completes. Its glow is
        /// removed at once, so the shadow does not linger during the fade.
        /// </summary>
        private void HideRenderBadge()
        {
            try
            {
                if (this.RenderBadge == null) return;

                this.RenderBadge.Effect = null;

                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120));
                // Collapsing waits for the fade so the badge does not vanish abruptly.
                fadeOut.Completed += (_, _) =>
                {
                    try
                    {
                        this.RenderBadge.Visibility = Visibility.Collapsed;
                        this.RenderBadge.Effect = null;
                    }
                    catch { }
                };

                this.RenderBadge.BeginAnimation(OpacityProperty, fadeOut);
                string hideThrottleKey = $"UI:RenderBadge:Hide:{this.Id}";
                TimeSpan hideThrottleWindow = TimeSpan.FromSeconds(10);
                if (LogThrottle.ShouldLog(hideThrottleKey, hideThrottleWindow, out int suppressedHide))
                {
                    if (suppressedHide > 0)
                    {
                        Log.Information(
                            "[UI_RENDER_BADGE_THROTTLE] Card={CardId} Action=Hide Suppressed={Suppressed} WindowSec={WindowSec}",
                            this.Id,
                            suppressedHide,
                            hideThrottleWindow.TotalSeconds);
                    }

                    Log.Debug("[UI_RENDER_BADGE_HIDE] Card={CardId}", this.Id);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[UI_RENDER_BADGE_HIDE_FAIL] Card={CardId}", this.Id);
            }
        }

        /// <summary>
        /// Main progress entry. It pins the value to 0 to 1, turns it into a whole percent that
        /// does not go backwards, skips repeats and updates within 80 ms of the last repaint, and
        /// then repaints chrome and dock. A value reaching 100 bypasses the filters and shows
        /// completion.
        /// </summary>
        public void UpdateRenderProgressAnimated(double progress, string stage)
        {
            try
            {
                if (!this.Dispatcher.CheckAccess()) { this.Dispatcher.Invoke(() => this.UpdateRenderProgressAnimated(progress, stage)); return; }
                if (stage == null) stage = string.Empty;
                if (progress < 0.0) progress = 0.0;
                if (progress > 1.0) progress = 1.0;
                // The tiny epsilon corrects binary rounding. 0.29 * 100 is 28.999999999999996 in
                // double, which would floor to 28; with the epsilon it floors to 29.
                int percent = (int)Math.Floor(progress * 100.0 + 0.000000001);
                if (percent < 0) percent = 0;
                if (percent > 100) percent = 100;
                // Progress does not go backwards on screen. If 47 was shown and 45 arrives, 47 is
                // kept until ResetRenderVisual sets the floor back to -1.
                if (this._visualProgressPercent >= 0 && percent < this._visualProgressPercent) percent = this._visualProgressPercent;
                DateTime now = DateTime.UtcNow;
                bool completedTick = percent >= 100;
                if (!completedTick)
                {
                    // An unchanged percent with the same stage, compared ordinally, needs no
                    // repaint.
                    if (percent == this._visualProgressPercent && string.Equals(stage, this._visualProgressStage, StringComparison.Ordinal))
                        return;
                    // At most one repaint every 80 ms. A 50 ms gap returns early, and the skipped
                    // value is not replayed later.
                    if (this._visualProgressLastUi != DateTime.MinValue && (now - this._visualProgressLastUi).TotalMilliseconds < 80.0)
                        return;
                }
                this._visualProgressPercent = percent;
                this._visualProgressStage = stage;
                this._visualProgressLastUi = now;
                double displayProgress = percent / 100.0;
                string title = this.BuildTitle(stage, displayProgress);
                string displayStage = string.IsNullOrWhiteSpace(stage) ? title : stage.Trim();
                string meta = this.BuildRenderMeta(displayProgress, displayStage);
                string stepLine = this.BuildStepLine(displayStage, displayProgress);
                this._lastProgressTitle = title;
                this._lastProgressStage = displayStage;
                // Title and stage are stored before the completion branch, so UpdateRenderProgress
                // later repeats the final wording.
                if (completedTick)
                {
                    this.ApplyCompletedVisual();
                    return;
                }
                this.SetStatusChrome(ChromeWorking, showPerimeter: true, showBadge: displayProgress > 0.001, glyph: "↻",
                    breathing: displayProgress > 0.001, thickness: 1.9);
                this.RenderProgressDock?.SetProgress(displayProgress, displayStage, title, meta, stepLine);
            }
            catch { }
        }
        /// <summary>
        /// Draws the whole status look from one colour. The card border gets a solid stroke, the
        /// glow overlay a translucent tint with a shadow, the energy rectangle a solid outline, and
        /// the badge is shown or hidden. Breathing adds looping opacity animations to the overlay
        /// and the rectangle.
        /// </summary>
        private void SetStatusChrome(System.Windows.Media.Color color, bool showPerimeter, bool showBadge, string glyph, bool breathing, double thickness)
        {
            try
            {
                // Thickness is floored at 2.0, so a requested 1.35 draws a 2.0 stroke.
                double safeThickness = Math.Max(2.0, thickness);
                var stroke = new SolidColorBrush(color);
                // The glow is the same colour at alpha 155 out of 255, so it tints without hiding
                // the card.
                var glow = new SolidColorBrush(System.Windows.Media.Color.FromArgb(155, color.R, color.G, color.B));

                // These feed the energy rectangle and the glow overlay. Breathing states use
                // stronger opacity and wider blur radii than steady states.
                double minOpacity = breathing ? 1.0 : 0.92;
                double maxOpacity = breathing ? 0.62 : 0.42;
                double glowRadius = breathing ? 22.0 : 15.0;
                double energyRadius = breathing ? 26.0 : 18.0;

                if (this.CardBorder != null)
                {
                    // Force uniform solid perimeter rendering without dynamic visual stutter/breathing
                    this.CardBorder.BorderBrush = stroke;
                    this.CardBorder.BorderThickness = new Thickness(safeThickness);
                    this.CardBorder.Effect = null;
                    this.CardBorder.Opacity = 1.0;
                    // A running animation overrides local values. Clearing it first lets the
                    // Opacity of 1.0 set above take effect.
                    this.CardBorder.BeginAnimation(OpacityProperty, null);
                }

                if (this.CardGlowOverlay != null)
                {
                    // The previous breathing loop is removed before the new state is applied, so
                    // states do not stack animations.
                    this.CardGlowOverlay.BeginAnimation(OpacityProperty, null);
                    this.CardGlowOverlay.BorderBrush = showPerimeter ? glow : Brushes.Transparent;
                    this.CardGlowOverlay.Background = Brushes.Transparent;
                    this.CardGlowOverlay.Visibility = showPerimeter ? Visibility.Visible : Visibility.Collapsed;
                    this.CardGlowOverlay.Opacity = showPerimeter ? maxOpacity : 0.0;
                    this.CardGlowOverlay.Effect = showPerimeter ? new DropShadowEffect
                    {
                        Color = color,
                        BlurRadius = energyRadius,
                        ShadowDepth = 0,
                        Opacity = breathing ? 0.52 : 0.36
                    } : null;

                    // Breathing loops the overlay between 0.34 and 0.68 opacity every 1150 ms each
                    // way, forever, until the next call clears it.
                    if (breathing && showPerimeter)
                    {
                        this.CardGlowOverlay.BeginAnimation(OpacityProperty, new DoubleAnimation
                        {
                            From = 0.34,
                            To = 0.68,
                            Duration = TimeSpan.FromMilliseconds(1150),
                            AutoReverse = true,
                            RepeatBehavior = RepeatBehavior.Forever
                        });
                    }
                }

                if (this.EnergyPerimeterLayer != null)
                    this.EnergyPerimeterLayer.Visibility = showPerimeter ? Visibility.Visible : Visibility.Collapsed;

                if (this.EnergyPerimeterRect != null)
                {
                    this.EnergyPerimeterRect.Stroke = stroke;
                    this.EnergyPerimeterRect.StrokeThickness = safeThickness;
                    // A dash array of {1, 0} draws an unbroken line. The offset is reset so an
                    // earlier dashed state leaves no trace.
                    this.EnergyPerimeterRect.StrokeDashArray = new DoubleCollection { 1.0, 0.0 };
                    this.EnergyPerimeterRect.StrokeDashOffset = 0.0;
                    this.EnergyPerimeterRect.BeginAnimation(OpacityProperty, null);
                    this.EnergyPerimeterRect.Opacity = showPerimeter ? minOpacity : 0.0;
                    this.EnergyPerimeterRect.Effect = showPerimeter ? new DropShadowEffect
                    {
                        Color = color,
                        BlurRadius = glowRadius,
                        ShadowDepth = 0,
                        Opacity = breathing ? 0.78 : 0.56
                    } : null;

                    if (breathing && showPerimeter)
                    {
                        this.EnergyPerimeterRect.BeginAnimation(OpacityProperty, new DoubleAnimation
                        {
                            From = 0.64,
                            To = 1.0,
                            Duration = TimeSpan.FromMilliseconds(950),
                            AutoReverse = true,
                            RepeatBehavior = RepeatBehavior.Forever
                        });
                    }
                }

                // The badge uses the same colour and glyph, so badge and perimeter always agree.
                if (showBadge)
                    this.ShowRenderBadge(color, glyph);
                else
                    this.HideRenderBadge();
            }
            catch { }
        }

        /// <summary>
        /// Clears the opacity animations from the border, the energy rectangle and the overlay.
        /// Each element's local Opacity then shows through.
        /// </summary>
        private void StopChromeAnimations()
        {
            try
            {
                this.CardBorder?.BeginAnimation(OpacityProperty, null);
                this.EnergyPerimeterRect?.BeginAnimation(OpacityProperty, null);
                this.CardGlowOverlay?.BeginAnimation(OpacityProperty, null);
            }
            catch { }
        }

        /// <summary>
        /// Picks a friendly title from stage keywords, ignoring case, in a fixed order. The first
        /// match wins, so "Encoding mp4 for upload" reads "Uploading short", and "render encode"
        /// reads "Encoding final video" because encode is tested before render.
        /// </summary>
        private string BuildTitle(string stage, double progress)
        {
            if (progress >= 1.0) return "Render complete";
            var value = stage?.Trim() ?? string.Empty;
            if (value.Length == 0) return progress <= 0.0 ? "Preparing render" : "Rendering final video";
            // Blank stage text gives "Preparing render" at 0 and "Rendering final video" above 0.
            // Text that matches no keyword gives "Working on short".
            if (value.Contains("upload", StringComparison.OrdinalIgnoreCase)) return "Uploading short";
            if (value.Contains("caption", StringComparison.OrdinalIgnoreCase) || value.Contains("srt", StringComparison.OrdinalIgnoreCase) || value.Contains("vtt", StringComparison.OrdinalIgnoreCase)) return "Creating captions";
            if (value.Contains("encode", StringComparison.OrdinalIgnoreCase) || value.Contains("ffmpeg", StringComparison.OrdinalIgnoreCase) || value.Contains("mp4", StringComparison.OrdinalIgnoreCase)) return "Encoding final video";
            if (value.Contains("publish", StringComparison.OrdinalIgnoreCase) || value.Contains("pack", StringComparison.OrdinalIgnoreCase)) return "Building publish pack";
            if (value.Contains("frame", StringComparison.OrdinalIgnoreCase) || value.Contains("render", StringComparison.OrdinalIgnoreCase)) return "Rendering final video";
            if (value.Contains("planning", StringComparison.OrdinalIgnoreCase) || value.Contains("start", StringComparison.OrdinalIgnoreCase)) return "Preparing render";
            return "Working on short";
        }

        /// <summary>
        /// Meta line for the dock. At 0 progress it is just the stage. Later it is the stage, a
        /// middle dot and the elapsed time, for example "Encoding · Elapsed 01:15".
        /// </summary>
        private string BuildRenderMeta(double progress, string stage)
        {
            var elapsed = this.BuildElapsedText();
            var phase = string.IsNullOrWhiteSpace(stage) ? "Working" : stage.Trim();
            return progress <= 0.0 ? phase : $"{phase} · {elapsed}";
        }

        /// <summary>
        /// With no recorded start it reports 00:00. Otherwise it shows time since the render
        /// started.
        /// </summary>
        private string BuildElapsedText()
        {
            if (!this._renderStartedUtc.HasValue) return "Elapsed 00:00";
            var elapsed = DateTime.UtcNow - this._renderStartedUtc.Value;
            // A negative span, as after a system clock change, is shown as zero.
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            return "Elapsed " + FormatDuration(elapsed);
        }

        /// <summary>
        /// Formats to minutes and seconds below an hour and adds hours from one hour up. 75 seconds
        /// gives "01:15", and 3725 seconds gives "1:02:05".
        /// </summary>
        private static string FormatDuration(TimeSpan value)
        {
            if (value.TotalHours >= 1) return value.ToString(@"h\:mm\:ss");
            return value.ToString(@"mm\:ss");
        }

        /// <summary>
        /// Builds the four-step line from stage keywords. Full ticks at 1.0 come first, and unlike
        /// BuildTitle, publish is tested before encode. Captions replace the third slot with a
        /// Captions step.
        /// </summary>
        private string BuildStepLine(string stage, double progress)
        {
            var value = stage?.Trim() ?? string.Empty;
            if (progress >= 1.0) return "✓ Prepare   ✓ Render   ✓ Encode   ✓ Publish";
            if (value.Contains("upload", StringComparison.OrdinalIgnoreCase)) return "✓ Prepare   ✓ Render   ✓ Encode   ▶ Upload";
            if (value.Contains("publish", StringComparison.OrdinalIgnoreCase) || value.Contains("pack", StringComparison.OrdinalIgnoreCase)) return "✓ Prepare   ✓ Render   ✓ Encode   ▶ Publish";
            if (value.Contains("encode", StringComparison.OrdinalIgnoreCase) || value.Contains("ffmpeg", StringComparison.OrdinalIgnoreCase) || value.Contains("mp4", StringComparison.OrdinalIgnoreCase)) return "✓ Prepare   ✓ Render   ▶ Encode   ○ Publish";
            if (value.Contains("caption", StringComparison.OrdinalIgnoreCase) || value.Contains("srt", StringComparison.OrdinalIgnoreCase) || value.Contains("vtt", StringComparison.OrdinalIgnoreCase)) return "✓ Prepare   ▶ Captions   ○ Render   ○ Encode";
            // Without a keyword the step follows progress. At 0.02 Prepare is active, and at 0.5
            // Render is active.
            if (progress <= 0.03) return "▶ Prepare   ○ Render   ○ Encode   ○ Publish";
            return "✓ Prepare   ▶ Render   ○ Encode   ○ Publish";
        }

        #endregion

        #region --- Slide Navigation & Reactive Updates ---

        /// <summary>
        /// Moves the current slide by direction, clamped to the slide range, repaints, and plays a
        /// short dip in media opacity. Moving past either end does nothing.
        /// </summary>
        private void NavigateSlide(int direction)
        {
            try
            {
                if (this.Data == null || this.Data.Slides == null || this.Data.Slides.Count == 0)
                {
                    Log.Warning("[NAVIGATE_ABORT] No slide data available. Fix: ensure slides are loaded before navigating.");
                    return;
                }

                int oldIndex = this.Data.CurrentSlideIndex;
                // Clamping stops movement at the ends. With 3 slides at index 2, direction +1
                // gives 2 again and returns early.
                int newIndex = Math.Clamp(oldIndex + direction, 0, this.Data.Slides.Count - 1);
                if (newIndex == oldIndex) return;

                this.Data.CurrentSlideIndex = newIndex;

                Log.Debug("[SLIDE_NAVIGATE] Card={CardId} Dir={Direction} Slide={SlideNum}/{TotalSlides}",
                    this.Data.Id, direction, newIndex + 1, this.Data.Slides.Count);
                this.UpdateSlideVisual();

                var mediaLayer = this.CardStage?.MediaLayer;
                if (mediaLayer != null)
                {
                    // The 75 ms fade to 0.85 and back makes the slide change visible without
                    // hiding the media.
                    var fadeAnim = new DoubleAnimation(1.0, 0.85, TimeSpan.FromMilliseconds(75))
                    {
                        AutoReverse = true,
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };
                    mediaLayer.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[NAVIGATE_FAIL] Card={CardId} Dir={Dir} Slide={Index}/{Total}",
                    this.Data?.Id, direction, this.Data?.CurrentSlideIndex, this.Data?.Slides?.Count);
            }
        }

        /// <summary>
        /// Repaints the current slide onto the stage: text, background tint, media source, index
        /// label, and editing state. It also highlights the slide for the swap controller. Ranking
        /// cards are skipped because their editor draws itself.
        /// </summary>
        public async void UpdateSlideVisual()
        {
            try
            {
                if (this.CardStage == null || this.Data == null)
                {
                    Log.Warning("[SLIDE_UPDATE_ABORT] Stage or data missing.");
                    return;
                }

                // Only Ranking returns here. VideoStory and BeatMusic still paint into the stage
                // layers.
                if (this.Data.Kind == ObdemexCardKind.Ranking)
                {
                    return;
                }

                // The work runs through the dispatcher, so the method can be called from anywhere.
                // Being async void, callers do not wait for it, and failures inside only reach the
                // catch below.
                await this.Dispatcher.InvokeAsync(() =>
                {
                    var slides = this.Data.Slides;
                    if (slides == null || slides.Count == 0)
                    {
                        this.CardStage.SetMediaSource((System.Windows.Media.ImageSource)null);
                        this.CardStage.SetText(string.Empty);
                        return;
                    }

                    // The index is clamped for reading only and Data.CurrentSlideIndex is left
                    // unchanged. An index of 7 with 5 slides shows slide 5.
                    int current = Math.Clamp(this.Data.CurrentSlideIndex, 0, slides.Count - 1);
                    var slide = slides[current];

                    var text = this.CardStage.TextOverlay;
                    var media = this.CardStage.MediaLayer;
                    if (text == null || media == null)
                    {
                        Log.Warning("[SLIDE_LAYER_MISSING] Stage layers missing.");
                        return;
                    }

                    // The handler is detached while the text is set. Otherwise loading a slide
                    // would look like a user edit and update LastEditedAt.
                    text.TextChanged -= this.OnSlideTextChanged;
                    text.Text = slide.Text ?? string.Empty;
                    text.TextChanged += this.OnSlideTextChanged;

                    // Slides with Confidence below 0.99 get a stronger tinted background, marking
                    // text that may need checking.
                    text.Background = (slide.Confidence < 0.99)
                        ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(64, 255, 255, 0))
                        : new SolidColorBrush(System.Windows.Media.Color.FromArgb(32, 0, 0, 0));

                    if (!string.IsNullOrWhiteSpace(slide.ImagePath))
                    {
                        this.CardStage.SetMediaSource(slide.ImagePath);
                    }
                    else if (!string.IsNullOrWhiteSpace(slide.VideoPath))
                    {
                        // Videos are not played on the stage. A packed placeholder image stands in
                        // for them.
                        this.CardStage.SetMediaSource("pack://application:,,,/Assets/Icons/video_placeholder.png");
                    }
                    else
                    {
                        this.CardStage.SetMediaSource((System.Windows.Media.ImageSource)null);
                    }

                    if (this._slideIndexText != null)
                        this._slideIndexText.Text = $"{current + 1} / {slides.Count}";

                    // Focus also counts as editing, so a focused card's overlay accepts typing and
                    // takes keyboard focus.
                    bool isEditing = this._context.Edit.IsEditing(this.Data.Id) || this._context.Focus.IsFocused(this.Data.Id);
                    this.CardStage.SetTextEditing(isEditing, focus: isEditing);

                    if (!isEditing && this.CardStage.TextOverlay != null)
                    {
                        this.CardStage.TextOverlay.IsReadOnly = true;
                        this.CardStage.TextOverlay.IsHitTestVisible = false;
                    }

                    // In swap mode the preview strip follows the current slide. A highlight
                    // failure is logged without failing the repaint.
                    if (this._isSwapMode && this._swapController != null)
                    {
                        try
                        {
                            this._swapController.HighlightSlide(current);
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "[SWAP_VISUAL_FAIL] Card={CardId} Slide={Index}", this.Data?.Id, current);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[SLIDE_UPDATE_FAIL] Card={CardId} Kind={Kind} Slide={Index}",
                    this.Data?.Id, this.Data?.Kind, this.Data?.CurrentSlideIndex);
            }
        }

        /// <summary>
        /// Shows or hides the text overlay over the media and plays a brief 5 percent zoom pulse on
        /// the media layer. Hiding the text also forces the media fully opaque.
        /// </summary>
        private void TogglePreview()
        {
            try
            {
                if (this.CardStage == null)
                {
                    Log.Warning("[PREVIEW_TOGGLE_ABORT] No active CardStage.");
                    return;
                }

                var text = this.CardStage.TextOverlay;
                var media = this.CardStage.MediaLayer;

                if (text == null || media == null)
                {
                    Log.Warning("[PREVIEW_TOGGLE_MISSING_LAYER]");
                    return;
                }

                if (text.Visibility == Visibility.Visible)
                {
                    text.Visibility = Visibility.Collapsed;
                    media.Opacity = 1.0;
                }
                else
                {
                    text.Visibility = Visibility.Visible;
                }

                var zoom = new DoubleAnimation(1.0, 1.05, TimeSpan.FromMilliseconds(120))
                {
                    AutoReverse = true,
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                // An existing ScaleTransform is reused so ongoing scale settings are kept.
                // Otherwise an identity transform is installed first.
                var transform = media.RenderTransform as System.Windows.Media.ScaleTransform
                                 ?? new System.Windows.Media.ScaleTransform(1, 1);
                media.RenderTransform = transform;
                transform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, zoom);
                transform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, zoom);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[PREVIEW_TOGGLE_FAIL] Card={CardId} Visible={Visible}",
                    this.Data?.Id, this.CardStage?.TextOverlay?.Visibility);
            }
        }

        /// <summary>
        /// Writes overlay edits back to the current slide. If the licence forbids editing, it puts
        /// the stored text back into the overlay instead.
        /// </summary>
        private void OnSlideTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                if (this.Data == null || this.CardStage?.TextOverlay == null)
                    return;

                // The licence is checked on every change, so a blocked card cannot keep even one
                // typed character.
                if (!LicenseService.Instance.CanEditCard(this.Data.Id, out var reason))
                {
                    Log.Warning(
                        "[SLIDE_TEXT_BLOCKED_BY_LICENSE] Card={CardId} Reason={Reason}",
                        this.Data.Id,
                        reason);

                    // The handler is detached while the text is restored, so the restore does not
                    // re-enter this method. The finally block reattaches it even if the restore
                    // throws.
                    this.CardStage.TextOverlay.TextChanged -= this.OnSlideTextChanged;
                    try
                    {
                        int lockedIndex = Math.Clamp(this.Data.CurrentSlideIndex, 0, Math.Max(0, this.Data.Slides.Count - 1));
                        this.CardStage.TextOverlay.Text = this.Data.Slides.Count > 0
                            ? (this.Data.Slides[lockedIndex].Text ?? string.Empty)
                            : string.Empty;
                    }
                    finally
                    {
                        this.CardStage.TextOverlay.TextChanged += this.OnSlideTextChanged;
                    }

                    return;
                }

                // An out-of-range index drops the edit instead of guessing which slide it belongs
                // to.
                int currentIndex = this.Data.CurrentSlideIndex;
                if (currentIndex < 0 || currentIndex >= this.Data.Slides.Count)
                    return;

                var slide = this.Data.Slides[currentIndex];
                var newText = this.CardStage.TextOverlay.Text ?? string.Empty;

                if (slide.Text == newText)
                    return;

                slide.Text = newText;
                // The edit time is local time from DateTime.Now, not UTC.
                slide.LastEditedAt = DateTime.Now;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[SLIDE_TEXT_CHANGE_FAIL] Card={CardId} Slide={Index}", this.Data?.Id, this.Data?.CurrentSlideIndex);
            }
        }

        /// <summary>
        /// Next-slide button. Cards with zero or one slide ignore it. Otherwise it moves, refreshes
        /// the facts shell, and fades the media in.
        /// </summary>
        private void OnSlideNextClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.Data?.Slides == null || this.Data.Slides.Count <= 1) return;

                this.NavigateSlide(+1);
                this.RefreshFactsShell();

                var mediaLayer = this.CardStage?.MediaLayer;
                if (mediaLayer != null)
                {
                    // This 0 to 1 fade replaces the shorter dip started by NavigateSlide, because
                    // the new animation replaces the running one on the same property.
                    var anim = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(180))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };
                    mediaLayer.BeginAnimation(UIElement.OpacityProperty, anim);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SLIDE_NEXT_FAIL] Card={CardId} Slide={Index}/{Total}", this.Id, this.Data?.CurrentSlideIndex, this.Data?.Slides?.Count);
            }
        }

        /// <summary>
        /// Mirror of OnSlideNextClicked for the previous slide.
        /// </summary>
        private void OnSlidePrevClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.Data?.Slides == null || this.Data.Slides.Count <= 1) return;

                this.NavigateSlide(-1);
                this.RefreshFactsShell();

                var mediaLayer = this.CardStage?.MediaLayer;
                if (mediaLayer != null)
                {
                    var anim = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(180))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };
                    mediaLayer.BeginAnimation(UIElement.OpacityProperty, anim);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SLIDE_PREV_FAIL] Card={CardId} Slide={Index}/{Total}", this.Id, this.Data?.CurrentSlideIndex, this.Data?.Slides?.Count);
            }
        }

        /// <summary>
        /// Toggles swap mode the same way as the Space and P keys. It enters through the swap
        /// controller with previews built from the slides, and it exits by clearing the previews
        /// and collapsing the layer.
        /// </summary>
        private void OnPreviewClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.Data?.Slides == null || this.Data.Slides.Count == 0)
                {
                    Log.Warning("[PREVIEW_EMPTY] No slides.");
                    return;
                }

                if (!this._isSwapMode)
                {
                    if (this._swapController == null)
                        this._swapController = new ObdemexSwapController(this);

                    this._swapController.EnterSwapMode();

                    this.CardStage?.BuildSwapPreviews(this.Data.Slides, idx =>
                    {
                        this._swapController?.SelectSlide(idx);
                    });

                    this._isSwapMode = true;

                    Log.Debug("[SWAP_MODE_ENTER] Card={CardId}", this.Data.Id);
                }
                else
                {
                    this._swapController?.ExitSwapMode();
                    this.CardStage?.ClearSwapPreviews();
                    this._isSwapMode = false;

                    if (this.CardStage != null)
                    {
                        try
                        {
                            var layer = this.CardStage.GetSwapPreviewLayer();
                            if (layer != null)
                            {
                                layer.Visibility = Visibility.Collapsed;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "[SWAP_LAYER_ACCESS_FAIL]");
                        }
                    }

                    Log.Debug("[SWAP_MODE_EXIT] Card={CardId}", this.Data.Id);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[PREVIEW_CLICK_FAIL] Card={CardId} Swap={Swap} Slides={Count}",
                    this.Data?.Id, this._isSwapMode, this.Data?.Slides?.Count);
            }
        }

        #endregion

        #region --- Drag & Drop Support ---

        /// <summary>
        /// Applies the kind accent and collapses the interaction hint when its three elements are
        /// present. The isInteractive argument does not change the outcome.
        /// </summary>
        private void RefreshStageUxHints(bool isInteractive)
        {
            try
            {
                this.ApplyKindAccent();

                if (this.InteractionHintBorder == null || this.InteractionHintTitle == null || this.InteractionHintText == null)
                    return;

                var kind = this.Data?.Kind;
                this.InteractionHintBorder.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Colours the accent rail and badge border for the card kind and writes the kind label in
        /// white.
        /// </summary>
        private void ApplyKindAccent()
        {
            try
            {
                if (this.Data == null)
                    return;

                var accent = new SolidColorBrush(ResolveKindAccentColour(this.Data.Kind));
                // The brush is frozen, which makes it immutable and cheaper for WPF to render.
                accent.Freeze();

                if (this.KindAccentRail != null)
                    this.KindAccentRail.Background = accent;

                if (this.CardKindBadge != null)
                    this.CardKindBadge.BorderBrush = accent;

                if (this.CardKindBadgeText != null)
                {
                    this.CardKindBadgeText.Text = ResolveKindLabel(this.Data.Kind);
                    this.CardKindBadgeText.Foreground = Brushes.White;
                }
            }
            catch { }
        }

        /// <summary>
        /// Accent per kind. The default arm covers Standard and any other kind, and uses the same
        /// colour as ChromeLoaded.
        /// </summary>
        private static Color ResolveKindAccentColour(ObdemexCardKind kind)
        {
            return kind switch
            {
                ObdemexCardKind.Ranking => Color.FromRgb(255, 170, 64),
                ObdemexCardKind.VideoStory => Color.FromRgb(255, 92, 163),
                ObdemexCardKind.BeatMusic => Color.FromRgb(0, 223, 255),
                _ => Color.FromRgb(0, 229, 255)
            };
        }

        /// <summary>
        /// Badge label per kind. Standard and any unlisted kind show "FACTS".
        /// </summary>
        private static string ResolveKindLabel(ObdemexCardKind kind)
        {
            return kind switch
            {
                ObdemexCardKind.Ranking => "RANKING",
                ObdemexCardKind.VideoStory => "STORY",
                ObdemexCardKind.BeatMusic => "BEAT",
                _ => "FACTS"
            };
        }

        /// <summary>
        /// Handles files dropped on the card. The first .txt file wins and nothing else is
        /// imported. Otherwise supported media files are sorted; several of them rebuild all
        /// slides, and one goes through ApplyMedia.
        /// </summary>
        protected override void OnDrop(System.Windows.DragEventArgs e)
        {
            // The base handler runs first, so any drop logic in the base class still sees the
            // event before the import.
            base.OnDrop(e);

            try
            {
                if (this.Data == null)
                {
                    Log.Warning("[CARD_DROP_NO_DATA] CardView has no bound Data. Ignoring drop.");
                    return;
                }

                if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
                    return;

                var droppedFiles = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                if (droppedFiles.Length == 0)
                    return;

                foreach (var f in droppedFiles)
                {
                    // Extensions are compared in lower case, so "NOTES.TXT" counts as a text file.
                    var ext0 = Path.GetExtension(f)?.ToLowerInvariant() ?? "";

                    if (ext0 == ".txt")
                    {
                        RenderWatchdog.LogToFile($"[TXT_IMPORT_START] Card={this.Data?.Id} File={Path.GetFileName(f)}");

                        try
                        {
                            this.ApplyTextFile(f);
                            RenderWatchdog.LogToFile($"[TXT_IMPORT_DONE] Card={this.Data?.Id} File={Path.GetFileName(f)}");
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "[TXT_IMPORT_FAIL] Card={CardId} File={File}", this.Data?.Id, f);
                            RenderWatchdog.LogToFile($"[TXT_IMPORT_FAIL] Card={this.Data?.Id} File={Path.GetFileName(f)} Msg={ex.Message}");
                        }

                        e.Handled = true;
                        // Only the first text file in the drop is imported. Media files in the
                        // same drop are ignored.
                        return;
                    }
                }

                // Supported media are jpg, jpeg, png, bmp, webp and mp4, and only mp4 is treated
                // as video. Files are ordered by their leading number, then by name ignoring case.
                var validFiles = droppedFiles
                    .Where(f =>
                    {
                        var ext = Path.GetExtension(f)?.ToLowerInvariant() ?? "";
                        return ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp" || ext == ".webp" || ext == ".mp4";
                    })
                    .OrderBy(f =>
                    {
                        // A leading number sorts numerically: "2.png", "10_b.png", "10_a.png" and
                        // "cover.jpg" come out as 2, 10_a, 10_b, cover. Names without leading
                        // digits, or with digits too long for int, sort last.
                        var name = Path.GetFileNameWithoutExtension(f) ?? string.Empty;
                        int i = 0;
                        while (i < name.Length && char.IsDigit(name[i])) i++;
                        if (i == 0) return int.MaxValue;
                        return int.TryParse(name.Substring(0, i), out var n) ? n : int.MaxValue;
                    })
                    .ThenBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (validFiles.Count == 0)
                {
                    Log.Warning("[CARD_DROP_UNSUPPORTED] No supported files dropped on card {Key}.", this.Data.UniqueKey);
                    return;
                }

                e.Handled = true;

                if (validFiles.Count > 1)
                {
                    // Several files replace every existing slide and its text. This path adds
                    // slides directly rather than through ApplyMedia, so no ReplaceMediaCommand or
                    // facts-shell refresh runs for it.
                    this.Data.Slides.Clear();

                    foreach (var file in validFiles)
                    {
                        var isVideo = (Path.GetExtension(file)?.ToLowerInvariant() ?? "") == ".mp4";
                        var slide = new ObdemexSlide
                        {
                            ImagePath = isVideo ? null : file,
                            VideoPath = isVideo ? file : null,
                            Text = string.Empty,
                            IsActive = true
                        };

                        this.Data.AddSlide(slide);
                        Log.Information("[CARD_MULTI_DROP_ADD] Added slide → {File}", file);
                    }

                    // The rebuilt deck starts on its first slide.
                    this.Data.CurrentSlideIndex = 0;
                    this.UpdateSlideVisual();
                    Log.Information("[CARD_MULTI_DROP_DONE] {Count} slides created for card {Key}.", validFiles.Count, this.Data.UniqueKey);
                    return;
                }

                // A single file keeps the existing slides. ApplyMedia fills a blank placeholder or
                // appends.
                var firstFile = validFiles[0];
                var isVideo2 = (Path.GetExtension(firstFile)?.ToLowerInvariant() ?? "") == ".mp4";
                Log.Information("[CARD_DROP] Media dropped on card {Key}. Path={Path}", this.Data.UniqueKey, firstFile);
                this.ApplyMedia(firstFile, isVideo2);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CARD_DROP_FAIL] Could not handle drop on card {Key}. Fix: verify file path and supported format.",
                    this.Data?.UniqueKey ?? "unknown");
            }
        }
        #endregion --- Drag & Drop Support ---
        /// <summary>
        /// Performs the reset synchronously and returns a completed task, so callers can await it
        /// without any animation delay.
        /// </summary>
        public Task AnimateResetForHostAsync()
        {
            this.TriggerResetState();
            return Task.CompletedTask;
        }
        /// <summary>
        /// Smooth scale animation for focus / hover effects (visual only).
        /// </summary>
        private void AnimateScale(double target)
        {
            try
            {
                // The animation acts on this control's RenderTransform, around the centre set in
                // OnLoaded.
                if (!(this.RenderTransform is ScaleTransform scale))
                {
                    scale = new ScaleTransform(1.0, 1.0);
                    this.RenderTransform = scale;
                }

                // Only a target is given, so scaling starts from the current value. A second call
                // mid-animation continues smoothly.
                var anim = new DoubleAnimation(target, TimeSpan.FromMilliseconds(250))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };

                scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[ANIM_SCALE_FAIL] Card={CardId} Target={Target} HasTransform={HasTransform}",
                    this.Id, target, this.RenderTransform != null);
            }
        }
        /// <summary>
        /// Animates the card toward the center of the Canvas and enlarges it.
        /// Executed on the UI thread safely.
        /// </summary>
        private async Task AnimateFocusAsync()
        {
            try
            {
                // Focus animation works only for a card placed directly on a Canvas. Any other
                // parent returns without changing anything.
                if (!(this.Parent is Canvas parentCanvas))
                    return;

                if (this.Data != null)
                {
                    // The card's current position and size are stored in Data before moving, so
                    // AnimateResetAsync can bring it back.
                    this.Data.OriginalPosition = new System.Windows.Point(Canvas.GetLeft(this), Canvas.GetTop(this));
                    this.Data.OriginalSize = new System.Windows.Size(this.ActualWidth, this.ActualHeight);
                }

                // Other cards are dimmed to 30 percent and put at z 10, while this card goes to z
                // 100 on top.
                foreach (var other in parentCanvas.Children.OfType<ObdemexCardView>())
                {
                    if (other != this)
                    {
                        other.Opacity = 0.30;
                        Panel.SetZIndex(other, 10);
                    }
                }

                Panel.SetZIndex(this, 100);

                // The target is 70 percent of the canvas, centred. A 1000 by 600 canvas gives 700
                // by 420 at (150, 90).
                double targetW = parentCanvas.ActualWidth * 0.70;
                double targetH = parentCanvas.ActualHeight * 0.70;
                double targetX = (parentCanvas.ActualWidth - targetW) / 2.0;
                double targetY = (parentCanvas.ActualHeight - targetH) / 2.0;

                double startLeft = Canvas.GetLeft(this);
                double startTop = Canvas.GetTop(this);
                double startW = this.ActualWidth;
                double startH = this.ActualHeight;

                // Size animates over 280 ms and position over 300 ms. The animations hold their
                // end values, so the card stays enlarged until reset.
                await this.Dispatcher.InvokeAsync(() =>
                {
                    var widthAnim = new DoubleAnimation(startW, targetW, TimeSpan.FromMilliseconds(280))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };

                    var heightAnim = new DoubleAnimation(startH, targetH, TimeSpan.FromMilliseconds(280))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };

                    this.BeginAnimation(WidthProperty, widthAnim);
                    this.BeginAnimation(HeightProperty, heightAnim);

                    var moveX = new DoubleAnimation(startLeft, targetX, TimeSpan.FromMilliseconds(300))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };

                    var moveY = new DoubleAnimation(startTop, targetY, TimeSpan.FromMilliseconds(300))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };

                    this.BeginAnimation(Canvas.LeftProperty, moveX);
                    this.BeginAnimation(Canvas.TopProperty, moveY);
                });

                Log.Information("[CARD_FOCUS_ANIM_OK] Card={CardId} → Center {X},{Y} → {W}x{H}",
                    this.Id, Canvas.GetLeft(this), Canvas.GetTop(this), targetW, targetH);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[CARD_FOCUS_ANIM_FAIL] Card={CardId} Parent={ParentType} Size={W}x{H}",
                    this.Id, this.Parent?.GetType().Name, this.ActualWidth, this.ActualHeight);
            }
        }

        /// <summary>
        /// Applies or removes focus visual state. Must run on UI thread.
        /// </summary>
        private void AnimateFocusScale(bool isFocused)
        {
            try
            {
                double targetScale = isFocused ? 1.00 : 1.00;

                // A fresh identity ScaleTransform replaces any earlier one before the 250 ms cubic
                // ease runs.
                var transform = new System.Windows.Media.ScaleTransform(1, 1);
                this.RenderTransform = transform;

                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

                var anim = new DoubleAnimation(targetScale, TimeSpan.FromMilliseconds(250))
                {
                    EasingFunction = ease
                };

                var anim2 = new DoubleAnimation(targetScale, TimeSpan.FromMilliseconds(250))
                {
                    EasingFunction = ease
                };

                transform.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
                transform.BeginAnimation(ScaleTransform.ScaleYProperty, anim2);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[FOCUS_SCALE_FAIL] Card={CardId} Focused={Focused}", this.Id, isFocused);
            }
        }

        /// <summary>
        /// Receives animation/visual events dispatched from the VisualEventRouter.
        /// May arrive off the UI thread, so UI interactions are dispatched safely.
        /// </summary>
        private void OnVisualEvent(Guid cardId, AnimationType type)
        {
            // Events for other cards are filtered out before any thread switch.
            if (cardId != this.Id)
                return;

            // The router can raise events off the UI thread, so the call is re-run synchronously
            // on the dispatcher.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => this.OnVisualEvent(cardId, type));
                return;
            }

            try
            {
                // Only Focus leads to an action, raising FocusRequestedGlobal. Every other type is
                // just logged below.
                switch (type)
                {
                    case AnimationType.Focus:
                        FocusRequestedGlobal?.Invoke(this.Id);
                        break;

                    case AnimationType.Reset:
                        break;

                    case AnimationType.RenderPending:
                        break;

                    case AnimationType.Edit:
                        break;

                    case AnimationType.Progress:
                        break;

                    case AnimationType.Completed:
                        break;

                    case AnimationType.Error:
                        break;

                    case AnimationType.Idle:
                        break;
                }

                Log.Information("🎞️ [VISUAL_EVENT] Card={CardId} → Type={Type}", this.Id, type);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[VISUAL_EVENT_FAIL] Card={CardId} Type={Type} DispatcherAccess={Access}",
                    this.Id, type, this.Dispatcher.CheckAccess());
            }
        }

        private async Task AnimateResetAsync()
        {
            try
            {
                // Only a card placed directly on a Canvas and bound to data is reset.
                if (!(this.Parent is Canvas parentCanvas))
                    return;

                if (this.Data == null)
                {
                    Log.Warning("[CARD_RESET_NO_DATA] Reset aborted.");
                    return;
                }

                var targetPos = this.Data.OriginalPosition;
                var targetSize = this.Data.OriginalSize;

                // Without a stored size, which happens when the card was never focused, it falls
                // back to 160 by 90.
                if (targetSize.Width <= 0 || targetSize.Height <= 0)
                    targetSize = new System.Windows.Size(160.0, 90.0);

                // All cards, this one included, return to full opacity and z 10 before the move
                // starts.
                foreach (var other in parentCanvas.Children.OfType<ObdemexCardView>())
                {
                    other.Opacity = 1.0;
                    Panel.SetZIndex(other, 10);
                }

                await this.Dispatcher.InvokeAsync(() =>
                {
                    double startLeft = Canvas.GetLeft(this);
                    double startTop = Canvas.GetTop(this);

                    var moveX = new DoubleAnimation(startLeft, targetPos.X, TimeSpan.FromMilliseconds(300))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };

                    var moveY = new DoubleAnimation(startTop, targetPos.Y, TimeSpan.FromMilliseconds(300))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };

                    this.BeginAnimation(Canvas.LeftProperty, moveX);
                    this.BeginAnimation(Canvas.TopProperty, moveY);

                    var wAnim = new DoubleAnimation(this.Width, targetSize.Width, TimeSpan.FromMilliseconds(250))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };

                    var hAnim = new DoubleAnimation(this.Height, targetSize.Height, TimeSpan.FromMilliseconds(250))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };

                    this.BeginAnimation(WidthProperty, wAnim);
                    this.BeginAnimation(HeightProperty, hAnim);
                });

                // This runs right after the animations start, not when they end.
                Panel.SetZIndex(this, 10);

                Log.Information("[CARD_RESET_ANIM_OK] Card={CardId} restored to {X},{Y} → {W}x{H}",
                    this.Id, targetPos.X, targetPos.Y, targetSize.Width, targetSize.Height);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[CARD_RESET_ANIM_FAIL] Card={CardId} HasData={HasData}",
                    this.Id, this.Data != null);
            }
        }

        /// <summary>
        /// Reset visual state. Must run on UI thread.
        /// </summary>
        private void ResetVisual()
        {
            try
            {
                // The border's animation is cleared before local values are set, so a running fade
                // cannot hide the reset.
                this.CardBorder.BeginAnimation(UIElement.OpacityProperty, null);
                this.CardBorder.RenderTransform = new ScaleTransform(1.0, 1.0);
                this.CardBorder.Opacity = 1.0;
                this.CardBorder.Effect = null;

                this.CardStage?.ApplyIdleVisual();

                if (this.Data != null)
                {
                    this.SetGlowState(ObdemexCardVisualStateMapper.ResolveGlowState(
                        this.Data,
                        RenderSelectionService.IsSelected(this.Data),
                        this._isSwapMode));
                }
                else
                {
                    this.SetGlowState(ObdemexCardGlowState.Idle);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[RESET_VISUAL_FAIL] Card={CardId}", this.Id);
            }
        }

        /// <summary>
        /// Focus visual state. Excludes subtle hover-like interactions for a neutral visual appearance.
        /// </summary>
        private void SetFocusVisual()
        {
            try
            {
                this.CardStage?.ApplyFocusVisual();

                this.CardBorder.RenderTransform = new ScaleTransform(1.0, 1.0);
                this.CardBorder.Opacity = 1.0;
                this.CardBorder.Effect = null;
                this.CardBorder.BeginAnimation(UIElement.OpacityProperty, null);

                this.SetGlowState(ObdemexCardGlowState.Ready);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[FOCUS_VISUAL_FAIL] Card={CardId}", this.Id);
            }
        }

        /// <summary>
        /// Edit look: the stage's edit visual, a neutral border, and the Ready glow.
        /// </summary>
        private void SetEditVisual()
        {
            try
            {
                this.CardStage?.ApplyEditVisual();

                this.CardBorder.RenderTransform = new ScaleTransform(1.0, 1.0);
                this.CardBorder.Opacity = 1.0;
                this.CardBorder.Effect = null;
                this.CardBorder.BeginAnimation(UIElement.OpacityProperty, null);

                this.SetGlowState(ObdemexCardGlowState.Ready);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[EDIT_VISUAL_FAIL] Card={CardId}", this.Id);
            }
        }

        /// <summary>
        /// Render-pending look: the stage's pending visual and the Rendering glow, which also
        /// starts the render clock through SetRenderingVisual.
        /// </summary>
        private void SetRenderVisual()
        {
            try
            {
                this.CardStage?.ApplyRenderPendingVisual();

                this.CardBorder.RenderTransform = new ScaleTransform(1.0, 1.0);
                this.CardBorder.Opacity = 1.0;
                this.CardBorder.Effect = null;
                this.CardBorder.BeginAnimation(UIElement.OpacityProperty, null);

                this.SetGlowState(ObdemexCardGlowState.Rendering);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[RENDER_VISUAL_FAIL] Card={CardId}", this.Id);
            }
        }

        /// <summary>
        /// Paints the select icon, the glow and the selection overlay from RenderSelectionService.
        /// It is called after most interactions, so it is where swap and selection changes reach
        /// the perimeter.
        /// </summary>
        private void UpdateSelectionIconVisual()
        {
            try
            {
                if (this._selectIcon == null || this.Data == null) return;

                bool isSelected = RenderSelectionService.IsSelected(this.Data);

                // A selected card gets a fully opaque cyan icon border. An unselected one gets a
                // cyan border at alpha 90 and half opacity.
                var cyan = System.Windows.Media.Color.FromRgb(0, 255, 255);
                var dimCyan = System.Windows.Media.Color.FromArgb(90, 0, 255, 255);

                this._selectIcon.Background = System.Windows.Media.Brushes.Transparent;
                this._selectIcon.BorderBrush = isSelected
                    ? new SolidColorBrush(cyan)
                    : new SolidColorBrush(dimCyan);

                this._selectIcon.Opacity = isSelected ? 1.0 : 0.5;

                this.SetGlowState(ObdemexCardVisualStateMapper.ResolveGlowState(this.Data, isSelected, this._isSwapMode));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SELECT_ICON_VISUAL_FAIL] Card={CardId}", this.Id);
            }

            // The overlay is in a separate try so it still updates when the icon part fails.
            try
            {
                if (this.SelectionOverlay != null && this.Data != null)
                {
                    this.SelectionOverlay.Background = System.Windows.Media.Brushes.Transparent;
                    this.SelectionOverlay.Visibility = RenderSelectionService.IsSelected(this.Data)
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SELECTION_OVERLAY_VISUAL_FAIL] Card={CardId}", this.Id);
            }
        }
        #endregion --- Visual Effects ---
        #region --- Properties ---

        /// <summary>
        /// Empty Guid when no data is bound. Many log lines and TriggerRender then report
        /// Guid.Empty.
        /// </summary>
        public Guid Id => this.Data?.Id ?? Guid.Empty;
        /// <summary>
        /// Card model shared with the controller. Most handlers return early or fall back to idle
        /// when it is null.
        /// </summary>
        public ObdemexCardData? Data { get; set; }
        /// <summary>
        /// Optional controller. Render clicks fall back to the event bus without one, and focus and
        /// edit requests are dropped.
        /// </summary>
        public ObdemexCardController? Controller { get; set; }

        #endregion --- Properties ---

        #region --- EVENTS ---

        /// <summary>
        /// Instance events, one set per view. Dispose clears all four.
        /// </summary>
        public event Action<Guid> FocusRequested;
        public event Action<Guid> EditRequested;
        public event Action<Guid> RenderRequested;
        public event Action<Guid> ResetRequest;

        #endregion

        #region --- CLEANUP ---

        /// <summary>
        /// Detaches the view from its controller and drops every subscriber to the instance events.
        /// Handlers on the static events are untouched.
        /// </summary>
        public void Dispose()
        {
            if (this.Controller != null)
                this.Controller.DetachView(this);
            this.FocusRequested = null;
            this.EditRequested = null;
            this.RenderRequested = null;
            this.ResetRequest = null;

            Log.Information("🧹 ObdemexCardView disposed & unsubscribed.");
        }

        /// <summary>
        /// Returns true when source is target or lies under it in the visual tree, found by walking
        /// up through VisualTreeHelper.GetParent. A null target or source returns false.
        /// </summary>
        private static bool IsClickInsideElement(FrameworkElement target, DependencyObject source)
        {
            if (target == null || source == null) return false;

            DependencyObject current = source;
            while (current != null)
            {
                if (current == target)
                    return true;

                current = VisualTreeHelper.GetParent(current);
            }

            return false;
        }
        #endregion --- CLEANUP ---
    }
}

/*
 * A WPF user control that renders one card's stage: a media preview image, a text overlay, an
 * editor host, a floating controls panel and a swap-preview thumbnail layer, all reached through
 * their XAML names. ConfigureForCardKind records the card kind and turns the text system on only
 * for Text cards. SetExpanded, the text methods and the visual-state methods read that kind and
 * the _textSystemEnabled flag to decide what is shown and clickable, so ConfigureForCardKind
 * should be called before them. The idle, focus, edit and render-pending visuals each animate the
 * CoreStage scale and toggle layer visibility, while IsEditing tracks edit mode. Most public
 * methods catch their own exceptions and log them through Serilog instead of throwing to the
 * caller.
 */
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Obdemex.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    public partial class ObdemexCardStage : UserControl
    {

        // ============= Kart tipi merkezi yönlendirme ================
        private ObdemexCardKind _currentKind;
        /// <summary>
        /// Holds the controls panel most recently passed to SetControls. The panel is parented to
        /// CoreStage, not ControlLayer, so the visibility methods show or hide it directly through
        /// this field.
        /// </summary>
        private UIElement? _controlsRoot;
        /// <summary>
        /// Length in milliseconds of the media fade-in and of every scale animation started by
        /// ApplyScale.
        /// </summary>
        private const double TransitionDuration = 160.0;
        /// <summary>
        /// One easing instance is shared by both axes of every scale animation, so the scale slows
        /// down as it nears its target.
        /// </summary>
        private readonly QuadraticEase _ease = new()
        {
            EasingMode = EasingMode.EaseOut
        };
        /// <summary>
        /// Starts true and is set by ConfigureForCardKind to true only for Text cards. While it is
        /// false, SetText and SetTextEditing do nothing and GetText returns an empty string.
        /// </summary>
        private bool _textSystemEnabled = true;



        /// <summary>
        /// Centres the controls panel horizontally and places its bottom edge 10 px above the
        /// bottom of this control. It uses this control's ActualWidth and ActualHeight, not
        /// CoreStage's. Before layout these sizes are zero and the method returns quietly, so it is
        /// called again from Loaded, SizeChanged, the panel's own Loaded event, SetControls and the
        /// focus and edit visuals.
        /// </summary>
        private void RepositionControls()
        {
            try
            {
                // There is nothing to place until SetControls has supplied a panel. Elements that
                // are not FrameworkElements have no ActualWidth, so they are skipped as well.
                if (_controlsRoot is null)
                    return;

                if (_controlsRoot is not FrameworkElement fe)
                    return;

                if (CoreStage == null)
                {
                    return;
                }
                double stageWidth = this.ActualWidth;
                double stageHeight = this.ActualHeight;
                double controlsWidth = fe.ActualWidth;
                double controlsHeight = fe.ActualHeight;
                // Each size must be a positive number. A zero here means layout has not run yet,
                // and a later Loaded or SizeChanged event will call this method again.
                if (double.IsNaN(stageWidth) || stageWidth <= 0)
                {
                    return;
                }

                if (double.IsNaN(stageHeight) || stageHeight <= 0)
                {
                    return;
                }

                if (double.IsNaN(controlsWidth) || controlsWidth <= 0)
                {
                    return;
                }

                if (double.IsNaN(controlsHeight) || controlsHeight <= 0)
                {
                    return;
                }
                // -------- X ekseni --------
                double left =
                    Math.Max(0, (stageWidth - controlsWidth) / 2.0);
                // -------- Y ekseni --------
                double top =
                    Math.Max(0, stageHeight - controlsHeight - 10);

                // Example: a 400×300 stage and 200×40 controls give left (400−200)/2 = 100 and top
                // 300−40−10 = 250. Controls wider or taller than the stage are clamped to 0
                // instead of going negative. These are Canvas attached properties, so they only
                // affect layout while the parent honours Canvas positioning.
                Canvas.SetLeft(fe, left);
                Canvas.SetTop(fe, top);
            }
            catch (Exception ex)
            {
                // On failure the error is logged and the panel keeps its previous position.
                Serilog.Log.Error(ex,
                    "[STAGE_REPOSITION_FAIL]");
            }
        }

        /// <summary>
        /// Sets which layers are visible and clickable when the card expands or collapses. There
        /// are three cases: a Text card whose EditorHost already has content, a bar card
        /// (ProgressBar, AudioVolume or VideoVolume), and everything else. A Text card with an
        /// empty EditorHost falls into the last case and uses the plain TextBox instead.
        /// </summary>
        public void SetExpanded(bool expanded)
        {
            bool isText = _currentKind == ObdemexCardKind.Text && EditorHost?.Content != null;
            bool isBar = _currentKind == ObdemexCardKind.ProgressBar ||
                         _currentKind == ObdemexCardKind.AudioVolume ||
                         _currentKind == ObdemexCardKind.VideoVolume;

            // TextBox: Görünürlük ve etkileşim
            if (TextBox != null)
            {
                if (isText)
                {
                    // 🔒 Editor varsa TextBox düzenlemeye kapalı
                    TextBox.Visibility =
                        expanded
                        ? Visibility.Hidden
                        : Visibility.Visible;

                    // Read-only and click-through are set in both states, so the text can be seen
                    // but never edited or clicked here.
                    TextBox.IsReadOnly = true;
                    TextBox.IsHitTestVisible = false;
                }
                else if (isBar)
                {
                    // Bar kartlarda hiçbir zaman görünmez
                    TextBox.Visibility = Visibility.Hidden;
                    TextBox.IsReadOnly = true;
                    TextBox.IsHitTestVisible = false;
                }
                else
                {
                    // For other kinds the TextBox is visible only when the card is expanded and
                    // the text system is on. For non-Text kinds _textSystemEnabled is false, so it
                    // stays hidden.
                    TextBox.Visibility =
                        expanded && _textSystemEnabled
                        ? Visibility.Visible
                        : Visibility.Hidden;

                    // Here the TextBox is editable only while expanded with the text system
                    // enabled, and is click-through otherwise.
                    TextBox.IsReadOnly = !(expanded && _textSystemEnabled);
                    TextBox.IsHitTestVisible = expanded && _textSystemEnabled;
                }
            }

            // MediaPreview: Genişlemede gizlenir
            if (MediaPreview != null && (isText || isBar))
            {
                // For text and bar cards the preview makes way for the editor when expanded. Other
                // kinds leave MediaPreview unchanged here.
                MediaPreview.Visibility =
                    expanded
                    ? Visibility.Hidden
                    : Visibility.Visible;
            }

            // ControlLayer (Yazı ve Bar kartlarında kapalı)
            if (ControlLayer != null)
            {
                // Text and bar cards are edited through EditorHost, so ControlLayer stays hidden
                // and click-through whether the card is expanded or not.
                if (isText || isBar)
                {
                    ControlLayer.Visibility = Visibility.Hidden;
                    ControlLayer.IsHitTestVisible = false;
                }
                else
                {
                    ControlLayer.Visibility =
                        expanded
                        ? Visibility.Visible
                        : Visibility.Hidden;

                    ControlLayer.IsHitTestVisible = expanded;
                }
            }

            // EditorHost: Yazı ve Bar kartlarında genişlemeyle görünür
            if (EditorHost != null)
            {
                // EditorHost follows the expanded flag only for text and bar cards. For other
                // kinds it keeps whatever state SetEditorContent or the visual methods gave it.
                if (isBar)
                {
                    EditorHost.Visibility = expanded ? Visibility.Visible : Visibility.Hidden;
                    EditorHost.IsHitTestVisible = expanded;
                }
                else if (isText)
                {
                    EditorHost.Visibility = expanded ? Visibility.Visible : Visibility.Hidden;
                    EditorHost.IsHitTestVisible = expanded;
                }
            }
        }

        /// <summary>
        /// Both Loaded and SizeChanged re-run placement, so the controls are centred once real
        /// sizes exist and again after every resize.
        /// </summary>
        private void OnStageLoaded(
    object sender,
    RoutedEventArgs e)
        {
            RepositionControls();
        }

        private void OnStageSizeChanged(
            object sender,
            SizeChangedEventArgs e)
        {
            RepositionControls();
        }

        /// <summary>
        /// Shows an already-decoded image and fades it in; passing null clears the preview. When
        /// called from a background thread, the call is forwarded synchronously to the UI thread
        /// with Dispatcher.Invoke and re-enters this same method there.
        /// </summary>
        public void SetMediaSource(ImageSource? source)
        {
            try
            {
                // 🔒 UI iş parçacığı güvenliği
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(() => SetMediaSource(source));
                    return;
                }

                if (MediaPreview == null)
                {
                    Serilog.Log.Warning("[STAGE_MEDIA_NULL] MediaPreview not found. Fix: ensure x:Name=\"MediaPreview\" exists in XAML.");
                    return;
                }

                // 🎨 Görselin yüklenmesi ve opaklaşması
                MediaPreview.Source = source;
                // The base opacity is 0 for no image and 1 for an image. The fade that follows
                // then animates opacity from 0 to 1 over TransitionDuration, overriding the base
                // value and holding 1 at the end.
                MediaPreview.Opacity = source == null ? 0.0 : 1.0;

                var fade = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(TransitionDuration)
                };

                MediaPreview.BeginAnimation(UIElement.OpacityProperty, fade);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex,
                    "[STAGE_SET_MEDIA_FAIL] Fix: verify dispatcher access or null references.");
            }
        }

        /// <summary>
        /// Loads an image file and passes it to the ImageSource overload. An empty path, a missing
        /// file or a decode failure clears the preview instead of throwing. The (ImageSource?)null
        /// casts are needed because a bare null would match both overloads.
        /// </summary>
        public void SetMediaSource(string? mediaPath)
        {
            try
            {
                // 🔍 Temel path denetimleri
                if (string.IsNullOrWhiteSpace(mediaPath))
                {
                    SetMediaSource((ImageSource?)null);
                    Serilog.Log.Warning("[STAGE_MEDIA_NULL] No valid media path provided.");
                    return;
                }

                // File.Exists also returns false for paths the process cannot access, and those
                // paths clear the preview the same way.
                if (!File.Exists(mediaPath))
                {
                    SetMediaSource((ImageSource?)null);
                    Serilog.Log.Warning($"[STAGE_MEDIA_MISSING] File not found at {{Path}}. Fix: verify that the image exists.", mediaPath);
                    return;
                }

                // 🎯 Görsel kaynağını oluştur
                BitmapImage? bitmap = null;

                try
                {
                    bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards. IgnoreColorProfile skips any embedded colour profile.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // UriKind.Absolute makes a relative path throw here, and the catch below
                    // treats that as a load failure.
                    bitmap.UriSource = new Uri(mediaPath, UriKind.Absolute);
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    bitmap.EndInit();
                    // Freezing makes the bitmap read-only and usable from any thread, so it can be
                    // handed from a background thread to the UI thread.
                    bitmap.Freeze(); // UI thread dışında erişilebilir hale getir
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "[STAGE_MEDIA_LOAD_FAIL] Path={Path}. Fix: verify image format or file lock.", mediaPath);
                    SetMediaSource((ImageSource?)null);
                    return;
                }

                // 🧠 Görseli UI threadte işleme gönder
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(() => SetMediaSource(bitmap));
                    return;
                }

                SetMediaSource(bitmap);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[STAGE_MEDIA_ERROR] Could not set preview. Fix: check dispatcher or UI binding.");
                SetMediaSource((ImageSource?)null);
            }
        }

        /// <summary>
        /// Writes text into the TextBox, turning null into an empty string. The call is ignored
        /// unless the card was configured as Text.
        /// </summary>
        public void SetText(string? text)
        {
            if (!_textSystemEnabled)
                return;

            try
            {
                if (TextBox == null)
                {
                    Serilog.Log.Warning("[STAGE_TEXTBOX_NULL] TextBox not found in XAML. Fix: ensure x:Name=\"TextBox\" exists.");
                    return;
                }

                TextBox.Text = text ?? string.Empty;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[STAGE_SET_TEXT_FAIL]");
            }
        }

        /// <summary>
        /// Returns the TextBox contents. It returns an empty string when the text system is off,
        /// the TextBox is missing or reading it throws.
        /// </summary>
        public string GetText()
        {
            if (!_textSystemEnabled)
                return string.Empty;

            try
            {
                return TextBox?.Text ?? string.Empty;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[STAGE_GET_TEXT_FAIL]");
                return string.Empty;
            }
        }
        /// <summary>
        /// Switches the TextBox between editable and read-only/click-through. Entering edit mode
        /// with focus gives it keyboard focus, a visible caret from the Obdemex.TextPrimary
        /// resource and a full selection, so typing replaces all the text. Leaving edit mode clears
        /// focus, hides the caret and collapses the selection to the start.
        /// </summary>
        public void SetTextEditing(bool isEditing, bool focus = true)
        {
            if (!_textSystemEnabled)
                return;

            try
            {
                if (TextBox == null)
                    return;

                TextBox.IsReadOnly = !isEditing;
                TextBox.IsHitTestVisible = isEditing;

                if (isEditing)
                {
                    if (focus)
                    {
                        TextBox.Focus();
                        // FindResource throws if the key cannot be found. That exception reaches
                        // the catch below after focus has moved but before SelectAll runs.
                        TextBox.CaretBrush = (Brush)FindResource("Obdemex.TextPrimary"); // beyaz caret görünür
                        TextBox.SelectAll();
                    }
                }
                else
                {
                    // ✅ En güçlü izolasyon: artık sistemde aktif odak yok
                    Keyboard.ClearFocus();
                    // Setting SelectionLength to 0 before SelectionStart first empties the
                    // selection and then moves the caret to position 0.
                    TextBox.CaretBrush = Brushes.Transparent;          // caret görünmez
                    TextBox.SelectionLength = 0;  // seçim temizlensin
                    TextBox.SelectionStart = 0;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[STAGE_EDIT_MODE_FAIL]");
            }
        }

        // 🔹 Araç kartlarının eriştiği yollar:
        public TextBox? TextOverlay => TextBox;
        /// <summary>
        /// These accessors return the stage's own layer instances, so callers that build tool cards
        /// change the stage directly through them.
        /// </summary>
        public Image? MediaLayer => MediaPreview;
        public Canvas? ControlsLayer => ControlLayer;
        public ContentControl? EditorHostLayer => EditorHost;
        /// <summary>
        /// A plain flag with no side effects of its own. ApplyEditVisual sets it to true;
        /// OnCoreStageClicked, ApplyIdleVisual and ApplyRenderPendingVisual set it to false.
        /// </summary>
        public bool IsEditing { get; set; }

        /// <summary>
        /// Records the card kind for SetExpanded and SetEditorContent and turns the text system on
        /// only for Text cards. For any other kind the TextBox is hidden, made click-through and
        /// read-only straight away, even if it was being edited. Each call logs the result at
        /// Warning level.
        /// </summary>
        public void ConfigureForCardKind(ObdemexCardKind kind)
        {
            _currentKind = kind;

            // Yalnızca Text kartında metin sistemi tamamen aktif
            _textSystemEnabled = kind is ObdemexCardKind.Text;

            if (!_textSystemEnabled && TextBox != null)
            {
                TextBox.Visibility = Visibility.Hidden;
                TextBox.IsHitTestVisible = false;
                TextBox.IsReadOnly = true;
            }

            Serilog.Log.Warning($"[STAGE_TEXT_ROUTING] CardKind={kind} Enabled={_textSystemEnabled}");
        }

        /// <summary>
        /// Returns the swap-preview canvas, or null if reading it throws.
        /// </summary>
        public Canvas? GetSwapPreviewLayer()
        {
            try
            {
                return SwapPreviewLayer;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[STAGE_SWAP_LAYER_ACCESS_FAIL] LayerName=SwapPreviewLayer");
                return null;
            }
        }

        /// <summary>
        /// Wires the layout events so the controls panel is repositioned after the first layout
        /// pass and after every resize.
        /// </summary>
        public ObdemexCardStage()
        {
            InitializeComponent();
            Loaded += OnStageLoaded;
            SizeChanged += OnStageSizeChanged;
        }


        /// <summary>
        /// Fills SwapPreviewLayer with a dimmed backdrop and a grid of 56 px thumbnails, one for
        /// each slide whose ImagePath points to an existing file that decodes. Clicking a thumbnail
        /// calls onClick with that slide's index in the list; clicking the backdrop dismisses the
        /// whole layer. A null or empty list just hides the layer.
        /// </summary>
        public void BuildSwapPreviews(List<ObdemexSlide> slides, Action<int>? onClick)
        {
            try
            {
                var layer = SwapPreviewLayer;
                if (layer == null)
                {
                    Serilog.Log.Warning("[SWAP_PREVIEW_LAYER_NULL] Fix XAML: x:Name=\"SwapPreviewLayer\"");
                    return;
                }

                // Clearing first means a repeated call replaces the old previews instead of
                // stacking new ones on top.
                layer.Children.Clear();
                if (slides == null || slides.Count == 0)
                {
                    layer.Visibility = Visibility.Hidden;
                    return;
                }

                // Backdrop (şeffaf/semi)
                var dim = new Rectangle
                {
                    Width = this.ActualWidth,
                    Height = this.ActualHeight,
                    Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(140, 0, 0, 0)),
                    IsHitTestVisible = true,
                    Opacity = 0.0
                };
                // The backdrop is sized to the stage at build time and sits under the thumbnails
                // (ZIndex 0 versus 1). It catches clicks outside the thumbnails and closes the
                // layer through ClearSwapPreviews.
                dim.MouseLeftButtonDown += (_, e) =>
                {
                    try { ClearSwapPreviews(); e.Handled = true; }
                    catch (Exception ex) { Serilog.Log.Warning(ex, "[SWAP_PREVIEW_DIM_CLICK_FAIL] Slides={Count}", slides?.Count); }
                };
                Panel.SetZIndex(dim, 0);
                layer.Children.Add(dim);

                // Grid yerleşimi (56px thumb)
                double thumb = 56, gap = 8;
                // Each cell is 64 px (a 56 px thumbnail plus an 8 px gap), and 40 px of width is
                // kept for margins. Example: a width of 400 gives floor(360/64) = 5 columns. With
                // 7 slides, totalW = 5·64 − 8 = 312 and left = (400−312)/2 = 44. At least one
                // column is always used.
                int maxCols = Math.Max(1, (int)Math.Floor((ActualWidth - 40) / (thumb + gap)));
                double totalW = Math.Min(maxCols, slides.Count) * (thumb + gap) - gap;
                double left = (ActualWidth - totalW) / 2.0;
                // The grid's top leaves room for three rows above a 24 px bottom margin, capped at
                // 60% of the height. Example: a height of 300 gives min(192, 180) = 180, so top =
                // 300 − 180 − 24 = 96.
                double top = ActualHeight - Math.Min(3 * (thumb + gap), ActualHeight * 0.6) - 24;

                int row = 0, col = 0;
                for (int index = 0; index < slides.Count; index++)
                {
                    var path = slides[index].ImagePath;
                    // Slides without a usable file are skipped without advancing col, so the grid
                    // has no holes. Tag still carries the original list index.
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;

                    // Thumb yükle
                    BitmapImage bmp;
                    try
                    {
                        bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        bmp.UriSource = new Uri(path, UriKind.Absolute);
                        bmp.EndInit();
                        bmp.Freeze();
                    }
                    catch (Exception ex)
                    {
                        // A thumbnail that fails to decode is skipped and logged only at Verbose
                        // level.
                        Serilog.Log.Verbose(ex, "[SWAP_PREVIEW_THUMB_LOAD_FAIL] Path={Path}", path);
                        continue;
                    }

                    // The green glow starts invisible and the hover handlers raise it to 0.9. Each
                    // border gets its own effect, so only the hovered thumbnail glows.
                    var glow = new DropShadowEffect
                    {
                        BlurRadius = 12,
                        ShadowDepth = 0,
                        Opacity = 0.0,
                        Color = System.Windows.Media.Color.FromRgb(0x00, 0xFF, 0x80)
                    };

                    var img = new Image
                    {
                        Width = thumb,
                        Height = thumb,
                        Source = bmp,
                        Stretch = Stretch.UniformToFill,
                        SnapsToDevicePixels = true
                    };

                    var b = new Border
                    {
                        Width = thumb,
                        Height = thumb,
                        CornerRadius = new CornerRadius(6),
                        BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(180, 0, 255, 128)),
                        BorderThickness = new Thickness(1),
                        Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(24, 255, 255, 255)),
                        Child = img,
                        Effect = glow,
                        Tag = index
                    };

                    b.MouseEnter += (_, __) => glow.Opacity = 0.9;
                    b.MouseLeave += (_, __) => glow.Opacity = 0.0;
                    // The slide index is read back from Tag, which holds the loop index set when
                    // this border was built. onClick runs before the pop animation. The click is
                    // marked handled even if either step throws, so ordinary handlers further up
                    // the tree do not react to it.
                    b.MouseLeftButtonDown += (s2, e2) =>
                    {
                        try
                        {
                            var i = (int)((FrameworkElement)s2).Tag;
                            onClick?.Invoke(i);

                            // micro click-pop anim
                            var pop = new DoubleAnimation(0.85, 1.0, TimeSpan.FromMilliseconds(140)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                            b.BeginAnimation(OpacityProperty, pop);
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Warning(ex, "[SWAP_PREVIEW_CLICK_FAIL] Index={Index}", ((FrameworkElement)s2)?.Tag);
                        }
                        e2.Handled = true;
                    };

                    // Thumbnails fill left to right and wrap to a new row after maxCols of them.
                    // With 5 columns, the sixth placed thumbnail goes to row 1, column 0.
                    double x = left + col * (thumb + gap);
                    double y = top + row * (thumb + gap);
                    Canvas.SetLeft(b, x);
                    Canvas.SetTop(b, y);

                    // Fade-in
                    b.Opacity = 0.0;
                    // Thumbnails fade in over 220 ms. The backdrop's 150 ms fade starts only after
                    // the loop, once every thumbnail has been added.
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
                    { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                    b.BeginAnimation(OpacityProperty, fadeIn);

                    Panel.SetZIndex(b, 1);
                    layer.Children.Add(b);

                    col++;
                    if (col >= maxCols) { col = 0; row++; }
                }

                // Dim fade-in
                var dimIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))
                { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                dim.BeginAnimation(OpacityProperty, dimIn);

                // The layer is shown even if every slide was skipped. Then only the backdrop
                // appears, and clicking it closes the layer.
                layer.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex,
                    "[SWAP_PREVIEW_BUILD_FAIL] Slides={Count} Size={W}x{H}",
                    slides?.Count, ActualWidth, ActualHeight);
            }
        }

        /// <summary>
        /// Removes every preview, including the backdrop, and hides the layer; a missing layer is
        /// ignored. Because the layer is then empty, the focus and edit visuals keep it hidden.
        /// </summary>
        public void ClearSwapPreviews()
        {
            try
            {
                var layer = SwapPreviewLayer;
                if (layer == null) return;

                layer.Children.Clear();
                layer.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[SWAP_PREVIEW_CLEAR_FAIL] HasLayer={HasLayer}", SwapPreviewLayer != null);
            }
        }


        /// <summary>
        /// Replaces the floating controls panel. The old panel loses its Loaded handler and is
        /// removed from its Panel parent. The new one is added to CoreStage with ZIndex 30 so it
        /// sits above the other stage content. Passing null only removes the old panel.
        /// </summary>
        public void SetControls(UIElement? controlsRoot)
        {
            try
            {
                // ✅ Eski kontrol panelini ve olayları temizle
                if (_controlsRoot != null)
                {
                    if (_controlsRoot is FrameworkElement oldFe)
                    {
                        oldFe.Loaded -= OnControlsRootLoaded;
                    }

                    // An element can have only one visual parent. Removing the old panel here lets
                    // the same element be passed in again and added to CoreStage a second time
                    // without failing.
                    if (_controlsRoot is DependencyObject oldDep &&
                        System.Windows.Media.VisualTreeHelper.GetParent(oldDep) is Panel pOld)
                    {
                        pOld.Children.Remove(_controlsRoot);
                    }
                }

                _controlsRoot = controlsRoot;

                // ControlLayer is emptied too, even though the panel itself is added to CoreStage
                // and not here.
                if (ControlLayer != null)
                {
                    ControlLayer.Children.Clear();
                }

                if (_controlsRoot == null)
                    return;

                if (CoreStage == null)
                {
                    Serilog.Log.Warning("[STAGE_CORESTAGE_NULL] CoreStage missing. Fix: ensure x:Name=\"CoreStage\" exists.");
                    return;
                }

                // ✅ Control root'u CoreStage üzerine ekle (gerçek visual tree host)
                CoreStage.Children.Add(_controlsRoot);

                // ✅ Her zaman ZIndex OVERRIDE -> Kontroller üstte görünecek
                Panel.SetZIndex(_controlsRoot, 30);

                // 🧠 Yüklenince yeniden konumlandır
                if (_controlsRoot is FrameworkElement fe)
                {
                    // Until the panel has been laid out its ActualWidth and ActualHeight are 0 and
                    // RepositionControls returns early, so the panel's Loaded event triggers
                    // placement again.
                    fe.Loaded += OnControlsRootLoaded;
                }

                // Tries placement at once for the case where both the stage and the panel already
                // have sizes.
                RepositionControls();

            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex,
                    "[STAGE_SET_CONTROLS_FAIL] HasCore={HasCore} HasControls={HasControls}",
                    CoreStage != null, controlsRoot != null);
            }
        }

        /// <summary>
        /// This handler is attached to each controls panel in SetControls and detached there when
        /// the panel is replaced.
        /// </summary>
        private void OnControlsRootLoaded(
    object sender,
    RoutedEventArgs e)
        {
            try
            {
                RepositionControls();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex,
                    "[STAGE_CONTROLS_ROOT_LOADED_FAIL] Controls={Type}",
                    sender?.GetType().Name);
            }
        }
        /// <summary>
        /// Puts content into EditorHost and sets its visibility from the visible flag. For
        /// ProgressBar cards, non-null content is wrapped in a ScrollViewer with both scrollbars
        /// hidden, so oversized content is clipped to the host without visible scrollbars. Other
        /// kinds, and null content, are assigned as they are. SetExpanded treats a Text card as
        /// editor-backed only when EditorHost.Content is non-null, so this call changes how later
        /// SetExpanded calls behave.
        /// </summary>
        public void SetEditorContent(UIElement? content, bool visible = true)
        {
            try
            {
                if (EditorHost == null)
                {
                    Serilog.Log.Warning(
                        "[STAGE_EDITOR_HOST_NULL] EditorHost missing. Fix: ensure x:Name=\"EditorHost\" exists in ObdemexCardStage.xaml.");
                    return;
                }

                if (_currentKind == ObdemexCardKind.ProgressBar
                    && content != null)
                {
                    EditorHost.Content =
                        new ScrollViewer
                        {
                            Content = content,
                            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden
                        };
                }
                else
                {
                    // Diğer kartlar içeriği olduğu gibi alır
                    EditorHost.Content = content;
                }

                EditorHost.Visibility =
                    visible
                    ? Visibility.Visible
                    : Visibility.Hidden;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex,
                    "[STAGE_EDITOR_HOST_SET_FAIL] Kind={Kind} Visible={Visible}",
                    _currentKind, visible);
            }
        }
        /// <summary>
        /// A click on the core stage while editing leaves edit mode, returns the card to the focus
        /// visual and marks the click handled. When the card is not editing, the click is left
        /// untouched.
        /// </summary>
        private void OnCoreStageClicked(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (IsEditing)
                {
                    IsEditing = false;
                    SetTextEditing(false, false);
                    Keyboard.ClearFocus();
                    ApplyFocusVisual(); // Kartı görsel olarak focus hâline döndür
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[CORE_STAGE_CLICK_FAIL] IsEditing={Editing}", IsEditing);
            }
        }
        /// <summary>
        /// Idle state: the whole control stops receiving mouse input, editing ends, the scale
        /// animates back to 1.0, and every overlay except the media preview is hidden. The first
        /// four steps run before the try block; SetTextEditing and ApplyScale catch their own
        /// failures.
        /// </summary>
        public void ApplyIdleVisual()
        {
            IsHitTestVisible = false;
            IsEditing = false;
            SetTextEditing(false, false);
            ApplyScale(1.0);

            try
            {
                if (TextBox != null)
                    TextBox.Visibility = Visibility.Hidden;

                if (ControlLayer != null)
                    ControlLayer.Visibility = Visibility.Hidden;

                // 🔹 ControlsRoot SetControls ile bu layer’a eklenmiyor.
                // Onu ayrı olarak, _controlsRoot üzerinden gizliyoruz.
                if (_controlsRoot is FrameworkElement controlsFe)
                {
                    controlsFe.Visibility = Visibility.Hidden;
                }

                if (EditorHost != null)
                {
                    EditorHost.Visibility = Visibility.Hidden;
                    EditorHost.IsHitTestVisible = false;
                }

                if (SwapPreviewLayer != null)
                    SwapPreviewLayer.Visibility = Visibility.Hidden;

                if (FxLayer != null)
                    FxLayer.Visibility = Visibility.Hidden;

                // MediaPreview stays visible, so an idle card still shows its image.
                if (MediaPreview != null)
                    MediaPreview.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[STAGE_IDLE_VISUAL_FAIL] CardEditing={Editing}", IsEditing);
            }
        }

        /// <summary>
        /// Focus state: the control becomes clickable and scales to 1.03. The TextBox is shown and
        /// clickable only for Text cards; the controls, effects and media layers are shown; the
        /// swap layer is shown only if it still holds previews. IsEditing is not changed here.
        /// </summary>
        public void ApplyFocusVisual()
        {
            IsHitTestVisible = true;
            ApplyScale(1.03);
            try
            {
                // ✅ TextBox yalnızca Text kartında açık olur, diğerlerinde REDDEDİLİR
                if (TextBox != null)
                {
                    TextBox.Visibility =
                        _textSystemEnabled
                        ? Visibility.Visible
                        : Visibility.Hidden;
                }

                TextBox.IsHitTestVisible = _textSystemEnabled;

                if (ControlLayer != null)
                    ControlLayer.Visibility = Visibility.Visible;

                // 🔹 Doğrudan ControlLayer yerine _controlsRoot üzerinden göster
                if (_controlsRoot is FrameworkElement controlsFe)
                {
                    controlsFe.Visibility = Visibility.Visible;

                    // 🧠 Focus moduna düştüğünde de fizikî koordinatı tekrar hesapla.
                    RepositionControls();

                }

                if (FxLayer != null)
                    FxLayer.Visibility = Visibility.Visible;

                if (MediaPreview != null)
                    MediaPreview.Visibility = Visibility.Visible;

                if (SwapPreviewLayer != null)
                {
                    // An empty swap layer stays hidden, while one still holding thumbnails from
                    // BuildSwapPreviews is shown again.
                    if (SwapPreviewLayer.Children.Count == 0)
                        SwapPreviewLayer.Visibility = Visibility.Hidden;
                    else
                        SwapPreviewLayer.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[STAGE_FOCUS_VISUAL_FAIL] TextEnabled={Text}", _textSystemEnabled);
            }
        }
        /// <summary>
        /// Edit state: IsEditing becomes true and the stage scales to 1.05. Text cards get a
        /// focused, fully selected, editable TextBox; other kinds refuse editing and keep the
        /// TextBox hidden and read-only. The other layers follow the same rules as the focus
        /// visual, but this method does not change the control's own IsHitTestVisible.
        /// </summary>
        public void ApplyEditVisual()
        {
            IsEditing = true;
            ApplyScale(1.05);
            try
            {
                // ✅ TextBox yalnızca Text kartı sahneye çıktığında edit moda alınır
                if (_textSystemEnabled)
                {
                    // SetTextEditing handles focus, caret and selection but does not touch
                    // Visibility, so the lines after it force the TextBox to be visible.
                    SetTextEditing(true, true);

                    if (TextBox != null)
                    {
                        TextBox.Visibility = Visibility.Visible;
                        TextBox.IsHitTestVisible = true;
                        TextBox.IsReadOnly = false;
                    }
                }
                else
                {
                    // Text kartı değilse reddedilir
                    SetTextEditing(false, false);

                    if (TextBox != null)
                    {
                        TextBox.Visibility = Visibility.Hidden;
                        TextBox.IsHitTestVisible = false;
                        TextBox.IsReadOnly = true;
                    }
                }

                if (ControlLayer != null)
                    ControlLayer.Visibility = Visibility.Visible;

                // 🔹 controlsRoot’u ControlLayer child’ı olmadan göster
                if (_controlsRoot is FrameworkElement controlsFe)
                {
                    controlsFe.Visibility = Visibility.Visible;

                    // 🧠 Edit moda girince tekrar reposition.
                    RepositionControls();

                }

                if (FxLayer != null)
                    FxLayer.Visibility = Visibility.Visible;

                if (MediaPreview != null)
                    MediaPreview.Visibility = Visibility.Visible;

                if (SwapPreviewLayer != null)
                {
                    if (SwapPreviewLayer.Children.Count == 0)
                        SwapPreviewLayer.Visibility = Visibility.Hidden;
                    else
                        SwapPreviewLayer.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[STAGE_EDIT_VISUAL_FAIL] TextEnabled={Text}", _textSystemEnabled);
            }
        }

        /// <summary>
        /// Render-pending state: leaves edit mode and shrinks the stage to 0.97, with layer
        /// visibility left as it was. The focus argument has no effect, because SetTextEditing
        /// reads it only when isEditing is true.
        /// </summary>
        public void ApplyRenderPendingVisual()
        {
            IsEditing = false;
            SetTextEditing(false, true);
            ApplyScale(0.97);
        }


        /// <summary>
        /// Animates CoreStage's ScaleX and ScaleY to the given value over TransitionDuration. The
        /// animations set only a target, so each one starts from the current animated value. A
        /// transition cut off midway, such as 1.03 on the way to 1.05, carries on smoothly from
        /// wherever it is.
        /// </summary>
        private void ApplyScale(double scale)
        {
            try
            {
                if (CoreStage == null)
                {
                    Serilog.Log.Warning("[STAGE_CORE_NULL] CoreStage missing. Fix: ensure x:Name=\"CoreStage\" exists.");
                    return;
                }

                // An existing ScaleTransform is reused, so repeated calls keep animating the same
                // object. Any other kind of RenderTransform on CoreStage is replaced.
                var scaleTransform = CoreStage.RenderTransform as ScaleTransform;
                if (scaleTransform == null)
                {
                    scaleTransform = new ScaleTransform(1, 1);
                    CoreStage.RenderTransform = scaleTransform;
                }

                var animX = new DoubleAnimation(scale, TimeSpan.FromMilliseconds(TransitionDuration))
                {
                    EasingFunction = _ease
                };

                var animY = new DoubleAnimation(scale, TimeSpan.FromMilliseconds(TransitionDuration))
                {
                    EasingFunction = _ease
                };

                scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, animX);
                scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, animY);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[STAGE_APPLY_SCALE_FAIL] Scale={Scale} HasCore={HasCore}", scale, CoreStage != null);
            }
        }


        // 🩶 ObdemexCardStage → TriggerStageFeedback
        public void TriggerStageFeedback(int intensity, string source)
        {
            // Flashes a translucent cyan overlay over CoreStage as visual feedback and logs the
            // event with its source. Intensity is clamped to 1..5 and sets both the peak opacity
            // and the fill alpha. Example: intensity 3 gives peak opacity 0.25 + 0.3 = 0.55 and
            // alpha 30 + 60 = 90; an out-of-range 9 is treated as 5, giving 0.75 and 130.
            try
            {
                if (CoreStage == null)
                {
                    Serilog.Log.Warning("[STAGE_FEEDBACK_ABORT] CoreStage missing. Fix: ensure visual tree ready.");
                    return;
                }

                intensity = Math.Max(1, Math.Min(5, intensity));
                double opacity = 0.25 + (intensity * 0.1);
                byte alpha = (byte)(30 + intensity * 20);
                var overlay = new Rectangle
                {
                    Width = this.ActualWidth,
                    Height = this.ActualHeight,
                    Fill = new SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(alpha, 0, 255, 255)),
                    IsHitTestVisible = false,
                    Opacity = 0.0
                };
                // ZIndex 99 keeps the flash above the controls panel at 30 within CoreStage. The
                // overlay is not hit-testable, so clicks pass through it.
                Panel.SetZIndex(overlay, 99);
                CoreStage.Children.Add(overlay);
                // The overlay fades in over 100 ms. After a 150 ms BeginTime, the out animation
                // fades it back to 0 over 400 ms, so the flash ends about 550 ms after it starts.
                var inAnim = new DoubleAnimation(
                    0.0,
                    opacity,
                    TimeSpan.FromMilliseconds(100))
                {
                    EasingFunction = new QuadraticEase
                    {
                        EasingMode = EasingMode.EaseOut
                    }
                };
                var outAnim = new DoubleAnimation(
                    opacity,
                    0.0,
                    TimeSpan.FromMilliseconds(400))
                {
                    BeginTime = TimeSpan.FromMilliseconds(150),
                    EasingFunction = new QuadraticEase
                    {
                        EasingMode = EasingMode.EaseIn
                    }
                };
                overlay.BeginAnimation(
                    UIElement.OpacityProperty,
                    inAnim);
                // HandoffBehavior.Compose adds the out animation alongside the running in
                // animation instead of replacing it.
                overlay.BeginAnimation(
                    UIElement.OpacityProperty,
                    outAnim,
                    HandoffBehavior.Compose);
                // The overlay is removed after 700 ms, once the fade has finished. The delay's
                // continuation runs outside the UI thread, so the removal goes through
                // Dispatcher.Invoke, and failures are logged only at Verbose level.
                _ = System.Threading.Tasks.Task.Delay(700).ContinueWith(_ =>
                {
                    try
                    {
                        Dispatcher.Invoke(() =>
                        {
                            CoreStage.Children.Remove(overlay);
                        });
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Verbose(ex,
                            "[STAGE_FEEDBACK_CLEANUP_FAIL] DispatcherAccess={Access}",
                            Dispatcher.CheckAccess());
                    }
                });

                // Also writes a one-line entry with the clamped level and the caller-supplied
                // source through RenderWatchdog.LogToFile.
                RenderWatchdog.LogToFile(
                    $"[VISUAL_FEEDBACK] Level={intensity} Source={source}");


            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex,
                    "[STAGE_FEEDBACK_FAIL] Level={Level} Source={Source} Size={W}x{H}",
                    intensity, source, ActualWidth, ActualHeight);
            }
        }
    }
}

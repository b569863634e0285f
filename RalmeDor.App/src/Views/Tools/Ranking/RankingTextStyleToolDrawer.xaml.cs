/*
 * Edits a ranking card's title in a RichTextBox and pushes the result to the card held by the
 * shared dock context. Font size from a slider, and colour from swatches, a popup or the Windows
 * Forms colour dialog, are applied to the selected text, or to the whole document when nothing is
 * selected. After each such change the full document is rendered to a PNG in the temp folder, and
 * that path is stored on the active card's header. UI handlers are attached on the first Loaded
 * event, and while _suppressUiWrites is set the font-size and text-change handlers return at once.
 */
using RalmeDor.App.Services.Ranking.Docking;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using WinColor = System.Windows.Media.Color;
using SysColor = System.Drawing.Color;
using WinForms = System.Windows.Forms;
using Serilog;

namespace RalmeDor.App.Views.Tools.Ranking;

/// <summary>
/// Drawer Title Text Style — FlowDocument interno.
/// </summary>
public partial class RankingTextStyleToolDrawer : UserControl
{
    private static readonly ILogger Log = Serilog.Log.ForContext<RankingTextStyleToolDrawer>();

    /// <summary>
    /// Shared dock context; it supplies the active card and receives the title font size and
    /// colour.
    /// </summary>
    private readonly IRankingDockContext _ctx = RankingDockContext.Instance;
    private bool _suppressUiWrites;
    private bool _isLoaded;
    private int _savedSelectionStart;
    private int _savedSelectionLength;

    // Título: debounce
    private DispatcherTimer? _titleSyncDebounce;
    private int _titleSyncSeq;
    /// <summary>
    /// Set when typed text is waiting for the debounce timer; the reason string records what
    /// triggered it.
    /// </summary>
    private volatile bool _titleSyncPending;
    private string _titleSyncLastReason = "init";

    public RankingTextStyleToolDrawer()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // Replaces whatever the XAML produced with a single empty paragraph, so range and
        // formatting calls start from a known block structure.
        TitleBox.Document.Blocks.Clear();
        TitleBox.Document.Blocks.Add(new Paragraph());
    }

    /// <summary>
    /// Title styling shaped as lines, each a list of runs carrying text, an optional colour string
    /// and a size scale that defaults to 1.0.
    /// </summary>
    private sealed class InlineStyleDocument
    {
        public List<List<InlineStyleToken>> Lines { get; set; } = new();
    }

    private sealed class InlineStyleToken
    {
        public string? Text { get; set; }
        public string? Color { get; set; }
        public double Scale { get; set; } = 1.0;
    }


    /// <summary>
    /// Returns the selection when it is non-empty; a caret alone yields the whole document, so
    /// styling then affects all title text. It returns null only if the box or its document is
    /// missing.
    /// </summary>
    private TextRange? GetActiveTitleRange()
    {
        if (TitleBox == null || TitleBox.Document == null)
        {
            return null;
        }

        var sel = TitleBox.Selection;

        if (sel != null && !sel.IsEmpty)
        {
            return new TextRange(sel.Start, sel.End);
        }

        return new TextRange(
            TitleBox.Document.ContentStart,
            TitleBox.Document.ContentEnd);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // WPF can raise Loaded more than once, for example after the control is re-parented; the
        // flag keeps the handlers from being attached twice.
        if (_isLoaded)
        {
            return;
        }

        _isLoaded = true;

        HookUiEvents();

        Log.Debug("[RANKING_TEXT_STYLE_LOADED] UI initialized");
    }

    private void HookUiEvents()
    {
        TitleBox.TextChanged += OnTitleRichTextChanged;

        FontSizeSlider.ValueChanged += OnFontSizeChanged;

        TitleColorPickerButton.Click += Dock_TitleColorPicker_Click;
    }

    private void OnTitleRichTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressUiWrites) return;

        // Without a timer the change is logged and dropped, and nothing is synced to the card.
        if (_titleSyncDebounce == null)
        {
            Log.Warning("[RANKING_TITLE_SYNC_DEBOUNCE_MISSING] Title change ignored (drawer not fully loaded).");
            return;
        }

        _titleSyncLastReason = "title.changed";
        _titleSyncPending = true;
        // Stop then Start restarts the interval, so a burst of keystrokes becomes one pending
        // sync.
        _titleSyncDebounce.Stop();
        _titleSyncDebounce.Start();
    }

    /// <summary>
    /// Resets the box, the slider and the colour display without touching the context or the card,
    /// because uiOnly is true.
    /// </summary>
    private void ClearUi()
    {
        new TextRange(
            TitleBox.Document.ContentStart,
            TitleBox.Document.ContentEnd).Text =
            string.Empty;
        FontSizeSlider.Value = 24.0;
        ApplyColorToUi("#FFFFFF", uiOnly: true);
    }

    private void OnFontSizeChanged(
    object sender,
    RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressUiWrites) return;

        if (TitleBox == null || TitleBox.Document == null)
        {
            return;
        }

        // Uses the same selection-or-whole-document rule as GetActiveTitleRange.
        TextRange target;

        var sel = TitleBox.Selection;

        if (sel != null && !sel.IsEmpty)
        {
            target = new TextRange(sel.Start, sel.End);
        }
        else
        {
            target = new TextRange(
                TitleBox.Document.ContentStart,
                TitleBox.Document.ContentEnd);
        }

        target.ApplyPropertyValue(
            TextElement.FontSizeProperty,
            e.NewValue);

        // The size goes to the context even when only a selection was resized.
        _ctx.SetTitleFontSize(e.NewValue);
        SyncDocumentToCard();
    }

    private void SyncDocumentToCard()
    {
        var card = _ctx.ActiveCard;
        if (card == null) return;

        var doc = TitleBox.Document;
        // A new GUID in N format names each file, so every render writes a fresh file instead of
        // replacing the previous one.
        var path = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            "RalmeDor",
            $"title_overlay_{Guid.NewGuid():N}.png");

        var renderedPath = RalmeDor.App.Services.Rendering.Overlays.RichTextOverlayRenderer.RenderToPng(
            doc,
            TitleBox.ActualWidth > 0 ? TitleBox.ActualWidth : 800.0,
            path);

        card.RankingHeader.TitleOverlayImagePath = renderedPath;

        Log.Information(
            "[RANKING_TITLE_BITMAP_RENDERED] Card={CardId} Path={Path}",
            card.Id,
            renderedPath);
    }

    // --- Color Picker e Swatch Events --- //
    private void Dock_TitleColorPicker_Click(object sender, RoutedEventArgs e)
    {
        if (TitleColorPopup == null) return;

        TitleColorPopup.IsOpen = !TitleColorPopup.IsOpen;
    }

    private void Dock_TitleColorSwatch_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string are handled; the Tag is passed on as the colour text.
        if (sender is not Button button) return;
        if (button.Tag is not string hex) return;

        ApplyColor(hex);
    }

    private void Dock_OpenAdvancedColorDialog(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new WinForms.ColorDialog
            {
                AllowFullOpen = true,
                FullOpen = true
            };

            if (dlg.ShowDialog() != WinForms.DialogResult.OK) return;

            System.Drawing.Color c = dlg.Color;
            // Builds #RRGGBB without alpha; for example R=255, G=128, B=0 gives "#FF8000".
            var hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            ApplyColor(hex);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[RANKING_DOCK_ADVANCED_COLOR_FAIL]");
        }
    }

    private void ApplyColor(string hex)
    {
        ApplyColorToUi(hex, uiOnly: false);
    }

    private void ApplyColorToUi(string hex, bool uiOnly)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            // An empty or blank value falls back to white before anything is shown or applied.
            hex = "#FFFFFF";
        }

        TitleColorBox.Text = hex;
        ColorHint.Text = hex;

        Brush brush;
        try
        {
            brush = (Brush)new BrushConverter().ConvertFromString(hex)!;
            CurrentColorPreview.Background = brush;
        }
        catch
        {
            brush = Brushes.White;
            CurrentColorPreview.Background = Brushes.White;
        }

        // Stops here when only the controls should change, or when there is no active card, so
        // neither the context nor the document is modified.
        if (uiOnly) return;
        if (_ctx.ActiveCard == null) return;

        _ctx.SetTitleColor(hex);

        if (TitleBox == null) return;

        var target = GetActiveTitleRange();
        if (target == null) return;

        target.ApplyPropertyValue(
            TextElement.ForegroundProperty,
            brush);

        // The new foreground is rendered straight away, so the card's overlay image reflects the
        // colour change.
        SyncDocumentToCard();
    }
}

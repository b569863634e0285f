/*
 * Shows the progress of one render card in a dock that switches between a full and a compact
 * layout. The card object is read by reflection, from `Card` or, failing that, from `DataContext`.
 * A background timer re-reads the card unless `SetProgress` or `SetError` has pushed state and the
 * card has not changed since. Every display path ends in `ApplyVisualState`, which picks colour,
 * glyph, title, elapsed time, ETA and step line from the stage text and a 0–1 progress value. When
 * the card is not rendering and not complete, `LicenseService` may supply a trial grace countdown
 * that takes over the bar.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RalmeDor.Core.Licensing;

namespace RalmeDor.App.ObdemexCanvas.Views.Components.Progress;

public partial class CardProgressDock : UserControl
{
    /// <summary>
    /// Declared as `object` because the card is only read by reflection. Any change of value runs
    /// `OnCardChanged`, which re-reads the card straight away.
    /// </summary>
    public static readonly DependencyProperty CardProperty = DependencyProperty.Register(
        nameof(Card),
        typeof(object),
        typeof(CardProgressDock),
        new PropertyMetadata(null, OnCardChanged));

    /// <summary>
    /// Stopped on `Unloaded` and started again on `Loaded`, so it never polls a detached control.
    /// </summary>
    private readonly DispatcherTimer _pollTimer;
    /// <summary>
    /// Start of the current active job. Elapsed text and ETA need it; both are blank or reduced
    /// while it is null.
    /// </summary>
    private DateTime? _activeSinceUtc;
    private double _lastProgress;
    private string _lastTitle = "Ready to render";
    private string _lastStage = "Waiting for render";
    /// <summary>
    /// Snapshot of `ReadCardState` taken when state was pushed. Null means nothing is pushed, and
    /// because `ReadCardState` never returns null, every tick then refreshes from the card.
    /// </summary>
    private string? _pushedCardState;

    public CardProgressDock()
    {
        InitializeComponent();

        // The timer runs at Background priority, below rendering and input. It re-reads the card
        // every 450 ms, except while state pushed by SetProgress or SetError is shown and the card
        // has not changed since.
        _pollTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(450)
        };

        // A pushed display survives only while the card's `IsRendering`, `RenderProgress` and
        // `RenderStage` are unchanged. Any change drops it and lets the card win again.
        _pollTimer.Tick += (_, _) =>
        {
            if (_pushedCardState != ReadCardState())
            {
                _pushedCardState = null;
                RefreshFromCard();
            }
        };

        // Density runs first so the first paint already has the right compact or full visibility.
        Loaded += (_, _) =>
        {
            RefreshDensity();
            RefreshFromCard();
            _pollTimer.Start();
        };

        Unloaded += (_, _) => _pollTimer.Stop();

        SizeChanged += (_, _) => RefreshDensity();
    }

    public object? Card
    {
        get => GetValue(CardProperty);
        set => SetValue(CardProperty, value);
    }

    /// <summary>
    /// Setting `Card` to the value it already holds raises no change callback. The explicit refresh
    /// makes rebinding the same card still redraw.
    /// </summary>
    public void Bind(object? card)
    {
        Card = card;
        RefreshFromCard();
    }

    /// <summary>
    /// Calls from other threads are run synchronously on the UI thread, so the caller waits until
    /// the dock has updated.
    /// </summary>
    public void SetProgress(double progress, string stage, string? title = null, string? meta = null, string? stepLine = null)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => SetProgress(progress, stage, title, meta, stepLine));
            return;
        }

        double value = Clamp01(progress);
        // For example, a stage of "  encode  " with no title becomes "encode" and gets the title
        // "Encoding final video" from `BuildTitle`.
        string normalizedStage = string.IsNullOrWhiteSpace(stage) ? "Working" : stage.Trim();
        string normalizedTitle = string.IsNullOrWhiteSpace(title)
            ? BuildTitle(normalizedStage, value)
            : title.Trim();

        // The job clock starts at the first value strictly between 0.001 and 1 and is not reset by
        // later ones. At or below 0.001 it clears; at exactly 1 it is left running so the meta
        // text still shows elapsed time.
        if (value > 0.001 && value < 1.0)
        {
            _activeSinceUtc ??= DateTime.UtcNow;
        }
        else if (value <= 0.001)
        {
            _activeSinceUtc = null;
        }

        _lastProgress = value;
        _lastStage = normalizedStage;
        _lastTitle = normalizedTitle;
        // Pins this pushed state until the card's own values differ from this snapshot.
        _pushedCardState = ReadCardState();

        ApplyVisualState(value, normalizedStage, normalizedTitle, meta, stepLine);
    }

    /// <summary>
    /// Clears the pushed snapshot so the next tick reads the card again. `_lastProgress` is left as
    /// it was.
    /// </summary>
    public void SetIdle(string? stage = null)
    {
        _activeSinceUtc = null;
        _pushedCardState = null;
        ApplyVisualState(0, string.IsNullOrWhiteSpace(stage) ? "Waiting for render" : stage.Trim(), "Ready to render", "No active job", "○ Prepare   ○ Render   ○ Encode   ○ Publish");
    }

    /// <summary>
    /// Keeps the bar at the last pushed progress. The default stage "Render failed" contains
    /// "fail", so `IsError` turns the dock red with a "!" glyph.
    /// </summary>
    public void SetError(string? stage = null)
    {
        string normalizedStage = string.IsNullOrWhiteSpace(stage) ? "Render failed" : stage.Trim();
        _pushedCardState = ReadCardState();
        ApplyVisualState(_lastProgress, normalizedStage, "Render blocked", BuildElapsedMeta(normalizedStage), "✓ Prepare   ! Render   ○ Encode   ○ Publish");
    }

    private static void OnCardChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CardProgressDock dock)
        {
            dock.RefreshFromCard();
        }
    }

    /// <summary>
    /// Checks in a fixed priority: rendering, then completed at 0.999 or more, then the licence
    /// grace countdown, then idle. Any exception from reflection or the licence service ends in an
    /// idle "Progress unavailable" display.
    /// </summary>
    private void RefreshFromCard()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(RefreshFromCard);
            return;
        }

        try
        {
            // `Card` takes precedence; `DataContext` is the fallback source.
            object? source = Card ?? DataContext;
            if (source is null)
            {
                SetIdle("Waiting for card data");
                return;
            }

            bool isRendering = ReadBool(source, "IsRendering");
            double renderProgress = Clamp01(ReadDouble(source, "RenderProgress"));
            string renderStage = ReadString(source, "RenderStage");

            if (isRendering)
            {
                // The clock starts when rendering is first seen and keeps running across polls, so
                // elapsed time counts from the first sighting.
                _activeSinceUtc ??= DateTime.UtcNow;
                string stage = string.IsNullOrWhiteSpace(renderStage) ? "Rendering" : renderStage.Trim();
                ApplyVisualState(renderProgress, stage, BuildTitle(stage, renderProgress), BuildElapsedMeta(stage), BuildStepLine(stage, renderProgress));
                return;
            }

            if (renderProgress >= 0.999)
            {
                _activeSinceUtc = null;
                ApplyVisualState(1, string.IsNullOrWhiteSpace(renderStage) ? "Completed" : renderStage.Trim(), "Render complete", "Last job finished", "✓ Prepare   ✓ Render   ✓ Encode   ✓ Publish");
                return;
            }

            Guid? cardId = ReadGuid(source, "Id");

            if (LicenseService.Instance.TryGetGraceCountdown(cardId, out TimeSpan remaining, out bool canRenderExistingCard, out string graceMessage))
            {
                _activeSinceUtc = null;
                TimeSpan fullWindow = TimeSpan.FromMinutes(5);
                // The bar fills as the five-minute window runs out. With 120 s remaining, 120/300
                // = 0.4, so the bar shows 0.6. Anything over 300 s clamps to 0.
                double value = 1.0 - Math.Min(1.0, Math.Max(0.0, remaining.TotalSeconds / Math.Max(1.0, fullWindow.TotalSeconds)));
                string title = canRenderExistingCard ? "Trial expired: finish this card" : "Trial expired: current card only";
                ApplyVisualState(value, graceMessage, title, "Save now: Ctrl+S", "Grace period active   •   Finish, save, render or publish now");
                return;
            }

            SetIdle();
        }
        catch
        {
            SetIdle("Progress unavailable");
        }
    }

    /// <summary>
    /// Builds a pipe-joined fingerprint of the three polled properties. It is used only to detect
    /// change, and is empty when there is no source.
    /// </summary>
    private string ReadCardState()
    {
        object? source = Card ?? DataContext;
        return source is null
            ? string.Empty
            : $"{ReadBool(source, "IsRendering")}|{ReadDouble(source, "RenderProgress")}|{ReadString(source, "RenderStage")}";
    }

    /// <summary>
    /// Every display path ends here. Colour, glyph, ETA and the fallback meta and step line are all
    /// derived from `stage` and `progress`.
    /// </summary>
    private void ApplyVisualState(double progress, string stage, string title, string? meta, string? stepLine)
    {
        double value = Clamp01(progress);
        // Rounds half away from zero, so 0.125 shows as "13%".
        string percent = $"{(int)Math.Round(value * 100, MidpointRounding.AwayFromZero)}%";
        Color palette = ResolvePalette(stage, value);

        // The four brushes share one hue and differ only in alpha, from a faint pip fill to a
        // near-opaque bar.
        DockBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(120, palette.R, palette.G, palette.B));
        StatePip.Background = new SolidColorBrush(Color.FromArgb(35, palette.R, palette.G, palette.B));
        StatePip.BorderBrush = new SolidColorBrush(Color.FromArgb(170, palette.R, palette.G, palette.B));
        ProgressFill.Background = new SolidColorBrush(Color.FromArgb(210, palette.R, palette.G, palette.B));
        StateGlyphText.Text = ResolveGlyph(stage, value);

        TitleText.Text = title;
        StageText.Text = stage;
        PercentText.Text = percent;
        MetaText.Text = string.IsNullOrWhiteSpace(meta) ? BuildElapsedMeta(stage) : meta.Trim();
        EtaText.Text = BuildEtaText(value);
        StepLineText.Text = string.IsNullOrWhiteSpace(stepLine) ? BuildStepLine(stage, value) : stepLine.Trim();
        CompactText.Text = title + " · " + percent;

        UpdateFillWidth(value);
        RefreshDensity();
    }

    /// <summary>
    /// Before layout the track width is 0, so the call is skipped. `OnProgressTrackSizeChanged`
    /// applies `_lastProgress` once the track is measured.
    /// </summary>
    private void UpdateFillWidth(double progress)
    {
        if (ProgressTrack.ActualWidth <= 0)
        {
            return;
        }

        ProgressFill.Width = Math.Max(0, ProgressTrack.ActualWidth * Clamp01(progress));
    }

    private void OnProgressTrackSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateFillWidth(_lastProgress);
    }

    private void RefreshDensity()
    {
        // Below 360 px the dock collapses to the single `CompactText` line. A width of 0, not yet
        // measured, counts as full.
        bool compact = ActualWidth > 0 && ActualWidth < 360;
        Visibility full = compact ? Visibility.Collapsed : Visibility.Visible;
        Visibility small = compact ? Visibility.Visible : Visibility.Collapsed;

        FullHeaderGrid.Visibility = full;
        StageText.Visibility = full;
        MetaGrid.Visibility = full;
        StepLineText.Visibility = full;
        CompactText.Visibility = small;

        DockBorder.Padding = compact ? new Thickness(9, 6, 9, 6) : new Thickness(10, 7, 10, 7);
        DockBorder.MinHeight = compact ? 38 : 48;
    }

    /// <summary>
    /// With no active job the stage alone is returned. For example, 75 s into "Rendering" gives
    /// "Rendering · Elapsed 01:15".
    /// </summary>
    private string BuildElapsedMeta(string stage)
    {
        if (_activeSinceUtc is null)
        {
            return string.IsNullOrWhiteSpace(stage) ? "No active job" : stage;
        }

        TimeSpan elapsed = DateTime.UtcNow - _activeSinceUtc.Value;
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        return $"{stage} · Elapsed {FormatDuration(elapsed)}";
    }

    /// <summary>
    /// Extrapolates linearly from elapsed time. At 0.25 after 20 s the total is 80 s, so the text
    /// is "~01:00 left". It stays blank below 4% progress or in the first 4 s, where the estimate
    /// swings too much.
    /// </summary>
    private string BuildEtaText(double progress)
    {
        if (_activeSinceUtc is null || progress < 0.04 || progress >= 1.0)
        {
            return string.Empty;
        }

        TimeSpan elapsed = DateTime.UtcNow - _activeSinceUtc.Value;
        if (elapsed.TotalSeconds < 4)
        {
            return string.Empty;
        }

        double estimatedTotal = elapsed.TotalSeconds / Math.Max(0.01, progress);
        TimeSpan remaining = TimeSpan.FromSeconds(Math.Max(0, estimatedTotal - elapsed.TotalSeconds));
        return "~" + FormatDuration(remaining) + " left";
    }

    /// <summary>
    /// Substring checks run in a fixed order and the first match wins. "start encode" therefore
    /// gives "Encoding final video", because encode is tested before start.
    /// </summary>
    private static string BuildTitle(string stage, double progress)
    {
        if (progress >= 1)
        {
            return "Render complete";
        }

        string lower = stage ?? string.Empty;
        if (lower.Contains("upload", StringComparison.OrdinalIgnoreCase))
        {
            return "Uploading short";
        }

        if (lower.Contains("caption", StringComparison.OrdinalIgnoreCase) || lower.Contains("srt", StringComparison.OrdinalIgnoreCase) || lower.Contains("vtt", StringComparison.OrdinalIgnoreCase))
        {
            return "Creating captions";
        }

        if (lower.Contains("encode", StringComparison.OrdinalIgnoreCase) || lower.Contains("ffmpeg", StringComparison.OrdinalIgnoreCase) || lower.Contains("mp4", StringComparison.OrdinalIgnoreCase))
        {
            return "Encoding final video";
        }

        if (lower.Contains("planning", StringComparison.OrdinalIgnoreCase) || lower.Contains("start", StringComparison.OrdinalIgnoreCase))
        {
            return "Preparing render";
        }

        if (lower.Contains("publish", StringComparison.OrdinalIgnoreCase) || lower.Contains("pack", StringComparison.OrdinalIgnoreCase))
        {
            return "Building publish pack";
        }

        if (lower.Contains("render", StringComparison.OrdinalIgnoreCase) || lower.Contains("frame", StringComparison.OrdinalIgnoreCase))
        {
            return "Rendering final video";
        }

        return progress <= 0 ? "Ready to render" : "Working on short";
    }

    /// <summary>
    /// The keyword order differs from `BuildTitle`: publish/pack is tested before encode. "encode
    /// pack" therefore shows the Publish step while its title says "Encoding final video".
    /// </summary>
    private static string BuildStepLine(string stage, double progress)
    {
        string lower = stage ?? string.Empty;

        if (progress >= 1)
        {
            return "✓ Prepare   ✓ Render   ✓ Encode   ✓ Publish";
        }

        if (lower.Contains("upload", StringComparison.OrdinalIgnoreCase))
        {
            return "✓ Prepare   ✓ Render   ✓ Encode   ▶ Upload";
        }

        if (lower.Contains("publish", StringComparison.OrdinalIgnoreCase) || lower.Contains("pack", StringComparison.OrdinalIgnoreCase))
        {
            return "✓ Prepare   ✓ Render   ✓ Encode   ▶ Publish";
        }

        if (lower.Contains("encode", StringComparison.OrdinalIgnoreCase) || lower.Contains("ffmpeg", StringComparison.OrdinalIgnoreCase) || lower.Contains("mp4", StringComparison.OrdinalIgnoreCase))
        {
            return "✓ Prepare   ✓ Render   ▶ Encode   ○ Publish";
        }

        if (lower.Contains("caption", StringComparison.OrdinalIgnoreCase) || lower.Contains("srt", StringComparison.OrdinalIgnoreCase) || lower.Contains("vtt", StringComparison.OrdinalIgnoreCase))
        {
            return "✓ Prepare   ▶ Captions   ○ Render   ○ Encode";
        }

        // A stage matching no keyword is treated as still preparing until progress passes 0.03.
        if (progress <= 0.03)
        {
            return "▶ Prepare   ○ Render   ○ Encode   ○ Publish";
        }

        return "✓ Prepare   ▶ Render   ○ Encode   ○ Publish";
    }

    /// <summary>
    /// The error test comes before the progress test, so a failed stage shows "!" even at 100%.
    /// </summary>
    private static string ResolveGlyph(string stage, double progress)
    {
        if (IsError(stage))
        {
            return "!";
        }

        if (progress >= 1)
        {
            return "✓";
        }

        if (progress > 0.001)
        {
            return "↻";
        }

        return "○";
    }

    /// <summary>
    /// Same decision order as `ResolveGlyph`: red for error text, green at 1, violet while in
    /// progress, cyan when idle.
    /// </summary>
    private static Color ResolvePalette(string stage, double progress)
    {
        if (IsError(stage))
        {
            return Color.FromRgb(255, 91, 82);
        }

        if (progress >= 1)
        {
            return Color.FromRgb(69, 255, 146);
        }

        if (progress > 0.001)
        {
            return Color.FromRgb(126, 139, 255);
        }

        return Color.FromRgb(0, 229, 255);
    }

    /// <summary>
    /// Case-insensitive substring match, so any stage containing "fail", "error", "blocked" or
    /// "cannot" counts as an error.
    /// </summary>
    private static bool IsError(string stage)
    {
        string lower = stage ?? string.Empty;
        return lower.Contains("fail", StringComparison.OrdinalIgnoreCase)
            || lower.Contains("error", StringComparison.OrdinalIgnoreCase)
            || lower.Contains("blocked", StringComparison.OrdinalIgnoreCase)
            || lower.Contains("cannot", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hours appear only from one hour upward; for example, 3725 s gives "1:02:05" and 75 s gives
    /// "01:15".
    /// </summary>
    private static string FormatDuration(TimeSpan value)
    {
        return value.TotalHours >= 1
            ? value.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : value.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
    }

    private static double Clamp01(double value)
    {
        return Math.Max(0, Math.Min(1, value));
    }

    /// <summary>
    /// A missing property or a non-bool value reads as false.
    /// </summary>
    private static bool ReadBool(object source, string name)
    {
        object? value = ReadProperty(source, name);
        return value is bool typed && typed;
    }

    /// <summary>
    /// Common numeric types are converted directly. Anything else, such as a long or the string
    /// "0.5", goes through invariant-culture parsing. A missing property or an unparsable value
    /// gives 0.
    /// </summary>
    private static double ReadDouble(object source, string name)
    {
        object? value = ReadProperty(source, name);
        if (value is null)
        {
            return 0;
        }

        if (value is double typedDouble)
        {
            return typedDouble;
        }

        if (value is float typedFloat)
        {
            return typedFloat;
        }

        if (value is decimal typedDecimal)
        {
            return (double)typedDecimal;
        }

        if (value is int typedInt)
        {
            return typedInt;
        }

        return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            ? parsed
            : 0;
    }

    private static string ReadString(object source, string name)
    {
        return Convert.ToString(ReadProperty(source, name), CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Accepts a `Guid` or a parsable string; anything else, including a missing property, gives
    /// null.
    /// </summary>
    private static Guid? ReadGuid(object source, string name)
    {
        object? value = ReadProperty(source, name);
        if (value is Guid typedGuid)
        {
            return typedGuid;
        }

        return Guid.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out Guid parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Only public instance properties are found by name; a missing one yields null instead of
    /// throwing.
    /// </summary>
    private static object? ReadProperty(object source, string name)
    {
        PropertyInfo? property = source.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        return property?.GetValue(source);
    }
}

/*
 * Draws recipe smart-target overlays on the stage canvas, clips rendered local-effect preview
 * frames to their target region, and, when WPF cannot play an original video, builds a playable
 * proxy in the background and swaps it in. RefreshStageOverlay clears OverlayCanvas and rebuilds
 * every visual on each call, in a fixed order. Smart shapes are found by
 * TryResolveRecipeSmartShape, which reads the shape kind from a target's chosen local effect, and
 * are then drawn through DrawRecipeSmartTarget, which dispatches on target kind. The proxy path
 * shares _playableVideoProxyRequestVersion between BeginPlayableProxySwapIfNeeded and
 * BuildAndSwapPlayableProxyAsync, so only the newest request for the still-current media may apply
 * its result.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using CreatorRecipes = RalmeDor.App.Features.CreatorRecipes;
using MediaBrush = System.Windows.Media.Brush;
using MediaDashStyle = System.Windows.Media.DashStyle;
using MediaPointCollection = System.Windows.Media.PointCollection;
using RalmeDor.App.ObdemexCanvas.Views.SceneDirector.Shared;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorStage : UserControl
{
    /// <summary>
    /// Returns the fallback when the key is absent or the stored value is NaN or infinite, so
    /// callers never get a non-finite number to do math with.
    /// </summary>
    private static double ReadStageParam(SceneDirectorLocalEffectEvent local, string key, double fallback)
    {
        if (!local.NumericParams.TryGetValue(key, out var value) ||
            double.IsNaN(value) ||
            double.IsInfinity(value))
        {
            return fallback;
        }

        return value;
    }

    /// <summary>
    /// Only the exact ordinal format "0%" is treated specially: 0.456 becomes "46%". Any other
    /// format string is ignored and the value gets up to two decimals, so 1.5 gives "1.5" and 2.0
    /// gives "2".
    /// </summary>
    private static string FormatStageQuickValue(double value, string format)
    {
        return string.Equals(format, "0%", StringComparison.Ordinal)
            ? $"{value * 100.0:0}%"
            : $"{value:0.##}";
    }

    /// <summary>
    /// Acts only on an original video whose file exists. A source already flagged as a preview
    /// proxy returns early, so a proxy that also fails to play does not start another proxy build.
    /// </summary>
    private void BeginPlayableProxySwapIfNeeded(Exception originalError)
    {
        var mediaSource = _mediaSource;
        if (mediaSource == null || !mediaSource.IsVideo || mediaSource.IsPreviewProxy)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(mediaSource.Path) || !File.Exists(mediaSource.Path))
        {
            return;
        }

        var cardId = _sessionController?.SessionState.ActiveCardId ?? "unknown";
        var sourcePath = mediaSource.Path;
        var displayLabel = mediaSource.DisplayLabel;
        // Each request gets a new, increasing version. The async completion compares it against
        // the latest value, so an older build that finishes late is discarded.
        var version = Interlocked.Increment(ref _playableVideoProxyRequestVersion);

        // Placeholder text shown while the proxy is built. It is replaced either by ConfigureMedia
        // on success or by the failure text in the completion.
        MediaEmptyTitleText.Text = "Preparing playable video preview";
        MediaEmptyHintText.Text = "This video is readable by Obvovo, but Windows could not play it directly. Obvovo is making a safe editing preview.";
        MediaTagText.Text = "Preparing video";
        MediaSummaryText.Text = "You can keep the Scene Director open. The preview will swap in when the safe video proxy is ready.";

        Log.Warning(
            originalError,
            "[SD_RAW_VIDEO_WPF_ORIGINAL_FAILED_PROXY_PENDING] CardId={CardId} Source={Source} Version={Version} Action=BuildPlayableProxy",
            cardId,
            sourcePath,
            version);

        // The task is discarded rather than awaited. BuildAndSwapPlayableProxyAsync catches and
        // logs every exception itself, so the stage stays usable while the build runs.
        _ = BuildAndSwapPlayableProxyAsync(sourcePath, displayLabel, cardId, version);
    }

    private async Task BuildAndSwapPlayableProxyAsync(string sourcePath, string displayLabel, string cardId, long version)
    {
        try
        {
            // ConfigureAwait(false) lets the continuation resume off the UI thread, which is why
            // all control access below goes through Dispatcher.InvokeAsync. CancellationToken.None
            // means a change of stage media does not stop the build; staleness is checked only
            // when it finishes.
            var proxyPath = await SceneDirectorPlayableVideoProxyService
                .GetOrCreateProxyAsync(sourcePath, cardId, CancellationToken.None)
                .ConfigureAwait(false);

            await Dispatcher.InvokeAsync(() =>
            {
                // The version check comes first, so a newer request wins even when this proxy was
                // built successfully.
                if (version != Interlocked.Read(ref _playableVideoProxyRequestVersion))
                {
                    Log.Information(
                        "[SD_RAW_VIDEO_PROXY_SWAP_IGNORED] CardId={CardId} Source={Source} Reason=NewerProxyRequestWon",
                        cardId,
                        sourcePath);
                    return;
                }

                // An empty path or a missing file counts as a failed build. The failure text is
                // shown and _mediaSource is left unchanged.
                if (string.IsNullOrWhiteSpace(proxyPath) || !File.Exists(proxyPath))
                {
                    MediaEmptyTitleText.Text = "The video preview could not be prepared";
                    MediaEmptyHintText.Text = "Obvovo could read the file, but could not create a Windows-playable preview. Try another MP4 export profile.";
                    MediaTagText.Text = "Preview failed";
                    RefreshStageChrome();
                    return;
                }

                var current = _mediaSource;
                // Paths are compared case-insensitively. If the stage now shows different media,
                // the proxy is not applied, even though it is still the latest request.
                if (current == null || !string.Equals(current.Path, sourcePath, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Information(
                        "[SD_RAW_VIDEO_PROXY_SWAP_IGNORED] CardId={CardId} Source={Source} Proxy={Proxy} Reason=StageMediaChanged",
                        cardId,
                        sourcePath,
                        proxyPath);
                    return;
                }

                Log.Information(
                    "[SD_RAW_VIDEO_PROXY_SWAP_REQUESTED] CardId={CardId} Source={Source} Proxy={Proxy}",
                    cardId,
                    sourcePath,
                    proxyPath);

                // The isPreviewProxy flag makes BeginPlayableProxySwapIfNeeded ignore later
                // playback failures of this source. Label example: "clip.mov" becomes "clip.mov ·
                // playable preview"; a blank label falls back to "playable video preview".
                var proxySource = new SceneDirectorMediaSource(
                    proxyPath,
                    string.IsNullOrWhiteSpace(displayLabel) ? "playable video preview" : displayLabel + " · playable preview",
                    isVideo: true,
                    isPreviewProxy: true);

                // ConfigureMedia installs the proxy first, then the stage is redrawn, and only
                // then are listeners told that the stage state changed.
                ConfigureMedia(proxySource);
                RefreshStage();
                NotifyStageStateChanged();
            });
        }
        catch (Exception error)
        {
            // Any exception from the proxy service or the dispatcher call is logged here and not
            // rethrown, so the discarded task never faults.
            Log.Warning(
                error,
                "[SD_RAW_VIDEO_PROXY_SWAP_FAIL] CardId={CardId} Source={Source} Version={Version} NonBlocking=True",
                cardId,
                sourcePath,
                version);
        }
    }


    /// <summary>
    /// Reads the recipe smart-shape kind and intent from one stage-visible event of the target. It
    /// returns true only when a parsed shape other than None is found. On false, shape is None;
    /// intent may stay empty or null when neither intent key is present.
    /// </summary>
    private bool TryResolveRecipeSmartShape(
        Guid targetId,
        out CreatorRecipes.SceneDirectorLook.SceneDirectorRecipeSmartTargetShape shape,
        out string intent)
    {
        shape = CreatorRecipes.SceneDirectorLook.SceneDirectorRecipeSmartTargetShape.None;
        intent = string.Empty;

        if (_sessionController == null || targetId == Guid.Empty)
        {
            return false;
        }

        // Ordering by a bool descending puts local-effect events first, then the latest start. For
        // example, from [transition at 5s, local effect at 2s, local effect at 4s] the local
        // effect at 4s is chosen. If no local effect exists, the cast yields null.
        var localEffect = _sessionController
            .GetStageVisibleEventsForTarget(targetId)
            .OrderByDescending(x => x is SceneDirectorLocalEffectEvent)
            .ThenByDescending(x => x.StartTimeSeconds)
            .FirstOrDefault() as SceneDirectorLocalEffectEvent;

        if (localEffect == null || localEffect.StringParams == null)
        {
            return false;
        }

        string? shapeText = null;
        // The "Sd"-prefixed key is read only when the unprefixed key is absent.
        if (!localEffect.StringParams.TryGetValue("RecipeSmartShapeKind", out shapeText))
        {
            localEffect.StringParams.TryGetValue("SdRecipeSmartShapeKind", out shapeText);
        }

        // The parse is case-insensitive. On failure the shape is reset to None explicitly, so the
        // out value is well defined.
        if (string.IsNullOrWhiteSpace(shapeText) ||
            !Enum.TryParse(shapeText, true, out shape))
        {
            shape = CreatorRecipes.SceneDirectorLook.SceneDirectorRecipeSmartTargetShape.None;
            return false;
        }

        if (!localEffect.StringParams.TryGetValue("RecipeSmartShapeIntent", out intent))
        {
            localEffect.StringParams.TryGetValue("SdRecipeSmartShapeIntent", out intent);
        }

        // A kind that parses to None still counts as no smart shape.
        return shape != CreatorRecipes.SceneDirectorLook.SceneDirectorRecipeSmartTargetShape.None;
    }

    /// <summary>
    /// Rect targets draw an energy path when the shape is EnergyPath and a soft ellipse for any
    /// other shape. Circle targets always draw a soft blob. Every other kind falls back to a plain
    /// point target and ignores the shape.
    /// </summary>
    private void DrawRecipeSmartTarget(
        SceneDirectorTargetBinding target,
        bool selected,
        CreatorRecipes.SceneDirectorLook.SceneDirectorRecipeSmartTargetShape shape,
        string? intent)
    {
        if (target.Kind == SceneDirectorTargetKind.Rect)
        {
            var bounds = MediaNormRectToCanvas(target.XNorm, target.YNorm, target.WidthNorm, target.HeightNorm);

            if (shape == CreatorRecipes.SceneDirectorLook.SceneDirectorRecipeSmartTargetShape.EnergyPath)
            {
                DrawEnergyPathTarget(target, selected, bounds, intent);
                return;
            }

            DrawSoftEllipseTarget(target, selected, bounds, shape, intent);
            return;
        }

        if (target.Kind == SceneDirectorTargetKind.Circle)
        {
            var center = MediaNormCircleToCanvas(target.XNorm, target.YNorm, target.RadiusNorm);
            // Item1 is the canvas centre and Item2 the radius in canvas pixels.
            DrawSoftBlobTarget(target, selected, center.Item1.X, center.Item1.Y, center.Item2, shape, intent);
            return;
        }

        DrawPointTarget(target, selected);
    }

    /// <summary>
    /// Draws a dashed horizontal line across the vertical middle of the bounds plus a dashed
    /// rounded rectangle over the whole bounds. Both carry the target id as Tag and use the same
    /// mouse handler, so clicking either one acts on the same target.
    /// </summary>
    private void DrawEnergyPathTarget(
        SceneDirectorTargetBinding target,
        bool selected,
        Rect bounds,
        string? intent)
    {
        var pathBrush = selected
            ? CreateBrush("#FFD25D")
            : CreateBrush("#47DEFF");

        var line = new Line
        {
            X1 = bounds.Left,
            Y1 = bounds.Top + bounds.Height * 0.5,
            X2 = bounds.Right,
            Y2 = bounds.Top + bounds.Height * 0.5,
            Stroke = pathBrush,
            StrokeThickness = selected ? 3.0 : 2.0,
            StrokeDashArray = new DoubleCollection { 8, 4 },
            Tag = target.TargetId,
            Cursor = selected ? Cursors.SizeAll : Cursors.Hand,
            ToolTip = string.IsNullOrWhiteSpace(intent) ? "Recipe energy path" : intent,
            ContextMenu = BuildTargetContextMenu(target.TargetId)
        };

        line.MouseLeftButtonDown += OnTargetVisualMouseLeftButtonDown;
        // Z-indexes keep the line above its zone (76 over 74 when selected, 42 over 40 otherwise)
        // and keep selected visuals above unselected ones.
        Panel.SetZIndex(line, selected ? 76 : 42);
        OverlayCanvas.Children.Add(line);

        // The transparent fill makes the whole rectangle hit-testable, not just its stroke, so the
        // area around the thin line can be grabbed.
        var zone = new Rectangle
        {
            Width = bounds.Width,
            Height = bounds.Height,
            RadiusX = Math.Min(CtrlEdgeResizeHitPixels, bounds.Height * 0.45),
            RadiusY = Math.Min(CtrlEdgeResizeHitPixels, bounds.Height * 0.45),
            Stroke = pathBrush,
            StrokeThickness = selected ? 1.4 : 1.0,
            StrokeDashArray = new DoubleCollection { 5, 5 },
            Fill = Brushes.Transparent,
            Tag = target.TargetId,
            Cursor = selected ? Cursors.SizeAll : Cursors.Hand,
            ToolTip = line.ToolTip,
            ContextMenu = BuildTargetContextMenu(target.TargetId)
        };

        zone.MouseLeftButtonDown += OnTargetVisualMouseLeftButtonDown;
        Canvas.SetLeft(zone, bounds.Left);
        Canvas.SetTop(zone, bounds.Top);
        Panel.SetZIndex(zone, selected ? 74 : 40);
        OverlayCanvas.Children.Add(zone);

        DrawSmartTargetEditChrome(target, selected, bounds, "Energy path");
    }

    /// <summary>
    /// The ellipse is inscribed in the rect bounds. HighlightZone gets its own outline brush and
    /// chrome label, and every other shape uses the default. The selected brush replaces the
    /// outline brush whichever shape is drawn.
    /// </summary>
    private void DrawSoftEllipseTarget(
        SceneDirectorTargetBinding target,
        bool selected,
        Rect bounds,
        CreatorRecipes.SceneDirectorLook.SceneDirectorRecipeSmartTargetShape shape,
        string? intent)
    {
        var outlineBrush = shape == CreatorRecipes.SceneDirectorLook.SceneDirectorRecipeSmartTargetShape.HighlightZone
            ? CreateBrush("#F4D56F")
            : CreateBrush("#47DEFF");

        var ellipse = new Ellipse
        {
            Width = bounds.Width,
            Height = bounds.Height,
            Stroke = selected ? CreateBrush("#FFD25D") : outlineBrush,
            StrokeThickness = selected ? 2.2 : 1.4,
            StrokeDashArray = new DoubleCollection { 6, 4 },
            Fill = CreateBrush(selected ? "#1000C8FF" : "#0800C8FF"),
            Tag = target.TargetId,
            Cursor = selected ? Cursors.SizeAll : Cursors.Hand,
            ToolTip = string.IsNullOrWhiteSpace(intent) ? "Recipe soft ellipse" : intent,
            ContextMenu = BuildTargetContextMenu(target.TargetId)
        };

        ellipse.MouseLeftButtonDown += OnTargetVisualMouseLeftButtonDown;
        Canvas.SetLeft(ellipse, bounds.Left);
        Canvas.SetTop(ellipse, bounds.Top);
        Panel.SetZIndex(ellipse, selected ? 74 : 40);
        OverlayCanvas.Children.Add(ellipse);

        DrawSmartTargetEditChrome(
            target,
            selected,
            bounds,
            shape == CreatorRecipes.SceneDirectorLook.SceneDirectorRecipeSmartTargetShape.HighlightZone
                ? "Highlight zone"
                : "Soft ellipse");
    }

    /// <summary>
    /// The blob is 2r wide and 2.25r tall for AuraZone, or 1.75r tall otherwise, centred by
    /// subtracting half of each size. With r = 40, an aura is 80×90 at left cx−40 and top cy−45.
    /// </summary>
    private void DrawSoftBlobTarget(
        SceneDirectorTargetBinding target,
        bool selected,
        double centerX,
        double centerY,
        double radius,
        CreatorRecipes.SceneDirectorLook.SceneDirectorRecipeSmartTargetShape shape,
        string? intent)
    {
        var ellipse = new Ellipse
        {
            Width = radius * 2.0,
            Height = radius * (shape == CreatorRecipes.SceneDirectorLook.SceneDirectorRecipeSmartTargetShape.AuraZone ? 2.25 : 1.75),
            Stroke = selected ? CreateBrush("#FFD25D") : (shape == CreatorRecipes.SceneDirectorLook.SceneDirectorRecipeSmartTargetShape.AuraZone ? CreateBrush("#C18BFF") : CreateBrush("#47DEFF")),
            StrokeThickness = selected ? 2.2 : 1.4,
            StrokeDashArray = new DoubleCollection { 7, 4 },
            Fill = CreateBrush(shape == CreatorRecipes.SceneDirectorLook.SceneDirectorRecipeSmartTargetShape.AuraZone ? "#121B0A38" : "#1010A8FF"),
            Tag = target.TargetId,
            Cursor = selected ? Cursors.SizeAll : Cursors.Hand,
            ToolTip = string.IsNullOrWhiteSpace(intent) ? "Recipe soft blob" : intent,
            ContextMenu = BuildTargetContextMenu(target.TargetId)
        };

        ellipse.MouseLeftButtonDown += OnTargetVisualMouseLeftButtonDown;
        Canvas.SetLeft(ellipse, centerX - ellipse.Width * 0.5);
        Canvas.SetTop(ellipse, centerY - ellipse.Height * 0.5);
        Panel.SetZIndex(ellipse, selected ? 74 : 40);
        OverlayCanvas.Children.Add(ellipse);

        // Only one radius handle is drawn, at (cx + r, cy), which lies on the blob's right edge
        // because the width is always 2r.
        if (ShouldShowTargetEditChrome(target, selected))
        {
            DrawCtrlResizeHintZones(target, centerX, centerY, radius);
            DrawHandle(centerX + radius, centerY, target.TargetId,
                SceneDirectorStageTargetHandleKind.CircleRadius, selected);
        }
    }

    /// <summary>
    /// Corner handles go at the corners of the bounds, even for an energy path whose visible line
    /// runs through the middle. They reuse the rect handle kinds, so resizing follows the normal
    /// rect path.
    /// </summary>
    private void DrawSmartTargetEditChrome(
        SceneDirectorTargetBinding target,
        bool selected,
        Rect bounds,
        string label)
    {
        if (ShouldShowTargetEditChrome(target, selected))
        {
            DrawCtrlResizeHintZones(target, bounds);
            DrawHandle(bounds.Left, bounds.Top, target.TargetId,
                SceneDirectorStageTargetHandleKind.RectTopLeft, selected);
            DrawHandle(bounds.Right, bounds.Top, target.TargetId,
                SceneDirectorStageTargetHandleKind.RectTopRight, selected);
            DrawHandle(bounds.Left, bounds.Bottom, target.TargetId,
                SceneDirectorStageTargetHandleKind.RectBottomLeft, selected);
            DrawHandle(bounds.Right, bounds.Bottom, target.TargetId,
                SceneDirectorStageTargetHandleKind.RectBottomRight, selected);
        }
    }

    private void DrawSmartTargetInfoLabel(
        SceneDirectorTargetBinding target,
        double left,
        double top,
        string label)
    {
        return;
    }

    /// <summary>
    /// IsHitTestVisible is false so the badge never blocks clicks on targets beneath it. It sits
    /// inset by CtrlEdgeResizeHitPixels from the canvas's top-left corner.
    /// </summary>
    private void DrawRenderedTransitionPreviewBadge(MediaBrush accent, SceneDirectorPreviewState preview)
    {
        var label = new TextBlock
        {
            Text = "Transition preview",
            Foreground = CreateBrush("#FFF2C46A"),
            FontWeight = FontWeights.Bold,
            FontSize = 13
        };

        var meta = new TextBlock
        {
            Text = BuildRenderedTransitionPreviewMetaLine(preview),
            Foreground = CreateBrush("#EAF4FF"),
            FontSize = 11
        };

        var stack = new StackPanel
        {
            Children = { label, meta }
        };

        var border = new Border
        {
            Background = CreateBrush("#E10E1828"),
            BorderBrush = accent,
            BorderThickness = new Thickness(1.4),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 7, 12, 7),
            Child = stack,
            IsHitTestVisible = false
        };

        Canvas.SetLeft(border, CtrlEdgeResizeHitPixels);
        Canvas.SetTop(border, CtrlEdgeResizeHitPixels);
        OverlayCanvas.Children.Add(border);
    }

    /// <summary>
    /// Same layout as the transition badge; only the title and the meta-line builder differ.
    /// </summary>
    private void DrawRenderedLocalEffectPreviewBadge(MediaBrush accent, SceneDirectorPreviewState preview)
    {
        var label = new TextBlock
        {
            Text = "Effect preview",
            Foreground = CreateBrush("#FFF2C46A"),
            FontWeight = FontWeights.Bold,
            FontSize = 13
        };

        var meta = new TextBlock
        {
            Text = BuildRenderedLocalEffectPreviewMetaLine(preview),
            Foreground = CreateBrush("#EAF4FF"),
            FontSize = 11
        };

        var stack = new StackPanel
        {
            Children = { label, meta }
        };

        var border = new Border
        {
            Background = CreateBrush("#E10E1828"),
            BorderBrush = accent,
            BorderThickness = new Thickness(1.4),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 7, 12, 7),
            Child = stack,
            IsHitTestVisible = false
        };

        Canvas.SetLeft(border, CtrlEdgeResizeHitPixels);
        Canvas.SetTop(border, CtrlEdgeResizeHitPixels);
        OverlayCanvas.Children.Add(border);
    }

    private static string BuildRenderedTransitionPreviewMetaLine(SceneDirectorPreviewState preview)
    {
        return BuildFriendlyPreviewMetaLine(preview, "transition");
    }

    private static string BuildRenderedLocalEffectPreviewMetaLine(SceneDirectorPreviewState preview)
    {
        return BuildFriendlyPreviewMetaLine(preview, "effect");
    }

    /// <summary>
    /// A blank preview label falls back to the given word. Example: label "Glow", start 1.5, end
    /// 3.25 gives "Glow · 1.50s → 3.25s". When the end is not after the start, only the label is
    /// returned.
    /// </summary>
    private static string BuildFriendlyPreviewMetaLine(SceneDirectorPreviewState preview, string fallbackLabel)
    {
        var label = string.IsNullOrWhiteSpace(preview.PreviewLabel)
            ? fallbackLabel
            : preview.PreviewLabel;

        return preview.PreviewEndTimeSeconds > preview.PreviewStartTimeSeconds
            ? $"{label} · {preview.PreviewStartTimeSeconds:0.00}s → {preview.PreviewEndTimeSeconds:0.00}s"
            : label;
    }

    /// <summary>
    /// Clears the clip for atmosphere previews, for preview kinds other than "LocalEffect", when
    /// there is no target binding, and before layout has a size. Otherwise the frame image is
    /// clipped to the target region so the effect shows only there.
    /// </summary>
    private void ApplyRenderedPreviewFrameMask(
        string previewKind,
        SceneDirectorPreviewState preview)
    {
        if (TransitionPreviewFrameImage == null)
        {
            return;
        }

        if (IsAtmosphereRenderedPreview(preview))
        {
            TransitionPreviewFrameImage.Clip = null;
            return;
        }

        if (!string.Equals(previewKind, "LocalEffect", StringComparison.OrdinalIgnoreCase) ||
            !TryResolveRenderedLocalEffectTarget(preview, out var target))
        {
            TransitionPreviewFrameImage.Clip = null;
            return;
        }

        // Before the image has been measured (size 1 or less), the overlay canvas size is used
        // instead, since both cover the stage.
        var width = TransitionPreviewFrameImage.ActualWidth > 1
            ? TransitionPreviewFrameImage.ActualWidth
            : OverlayCanvas.ActualWidth;
        var height = TransitionPreviewFrameImage.ActualHeight > 1
            ? TransitionPreviewFrameImage.ActualHeight
            : OverlayCanvas.ActualHeight;

        if (width <= 1.0 || height <= 1.0)
        {
            TransitionPreviewFrameImage.Clip = null;
            return;
        }

        TransitionPreviewFrameImage.Clip = BuildRenderedLocalEffectClip(target, width, height);
    }

    /// <summary>
    /// A preview counts as atmosphere when either effect id is ambient, or when its support hint
    /// contains "atmosphere" in any case.
    /// </summary>
    private static bool IsAtmosphereRenderedPreview(SceneDirectorPreviewState? preview)
    {
        if (SceneDirectorAmbientLayerRules.IsAmbientEffectId(preview?.PreviewEffectId) ||
            SceneDirectorAmbientLayerRules.IsAmbientEffectId(preview?.RenderedPreviewEffectId))
        {
            return true;
        }

        var hint = preview?.PreviewSupportHint;
        return !string.IsNullOrWhiteSpace(hint) &&
               hint.IndexOf("atmosphere", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool TryResolveRenderedLocalEffectTarget(
        SceneDirectorPreviewState? preview,
        out SceneDirectorTargetBinding target)
    {
        // On false the out value is a null placeholder and must not be used.
        target = null!;

        if (preview?.PreviewTargetBinding is not { } previewTarget)
        {
            return false;
        }

        target = previewTarget;
        return true;
    }

    /// <summary>
    /// Scales normalized target coordinates to pixels and pads the region. On a 1920×1080 frame,
    /// pad = max(8, 19.44) = 19.44, so rect x 0.25, y 0.5, w 0.2, h 0.2 becomes (460.56, 520.56,
    /// 422.88, 254.88), clamped to stay inside the image.
    /// </summary>
    private static Geometry BuildRenderedLocalEffectClip(
        SceneDirectorTargetBinding target,
        double width,
        double height)
    {
        // The floor of 1 keeps padding and radius math positive on a degenerate size.
        var shortSide = Math.Max(1.0, Math.Min(width, height));

        if (target.Kind == SceneDirectorTargetKind.Rect)
        {
            var pad = Math.Max(8.0, shortSide * 0.018);
            var x = Math.Clamp(target.XNorm * width - pad, 0.0, width);
            var y = Math.Clamp(target.YNorm * height - pad, 0.0, height);
            var w = Math.Clamp(target.WidthNorm * width + pad * 2.0, 1.0, width - x);
            var h = Math.Clamp(target.HeightNorm * height + pad * 2.0, 1.0, height - y);

            return new RectangleGeometry(new Rect(x, y, w, h), 10, 10);
        }

        var cx = Math.Clamp(target.XNorm * width, 0.0, width);
        var cy = Math.Clamp(target.YNorm * height, 0.0, height);
        // Circle example at a short side of 1080: RadiusNorm 0.1 gives 108 + max(8, 15.12) =
        // 123.12, but never less than CtrlEdgeResizeHitPixels. Other kinds get a fixed radius of
        // max(42, 56.16) = 56.16.
        var radius = target.Kind == SceneDirectorTargetKind.Circle
            ? Math.Max(CtrlEdgeResizeHitPixels, target.RadiusNorm * shortSide + Math.Max(8.0, shortSide * 0.014))
            : Math.Max(42.0, shortSide * 0.052);

        return new EllipseGeometry(new Point(cx, cy), radius, radius);
    }

    /// <summary>
    /// The overlay is cleared before any early return, so an unmeasured stage or one that cannot
    /// show editor chrome ends up empty rather than showing stale visuals.
    /// </summary>
    private void RefreshStageOverlay()
    {
        OverlayCanvas.Children.Clear();

        if (OverlayCanvas.ActualWidth <= 1 || OverlayCanvas.ActualHeight <= 1)
        {
            return;
        }

        if (!CanRenderStageEditorChrome())
        {
            return;
        }

        var timeline = GetTimeline();
        if (timeline != null)
        {
            foreach (var target in timeline.Targets)
            {
                // The target being edited is drawn from _targetEditPreview, so a drag shows live
                // geometry before it is committed to the timeline.
                var targetToDraw = _targetEditPreview != null &&
                                   _targetEditTargetId.HasValue &&
                                   target.TargetId == _targetEditTargetId.Value
                    ? _targetEditPreview
                    : target;

                if (!ShouldRenderTarget(targetToDraw))
                {
                    continue;
                }

                DrawTarget(targetToDraw);
            }
        }

        // Later layers are added after the targets, so they paint on top of any target with the
        // same Z-index.
        DrawTargetSuggestions();
        DrawMoodFieldOverlay();
        DrawAttentionFieldOverlay();
        DrawTransitionBadges();
        DrawPreviewOverlay();

        // The draft shape is drawn last and only while the pointer is held during a shape drag.
        if (_isPointerDown && _isDraggingShape)
        {
            DrawDraftShape();
        }
    }

    /// <summary>
    /// Each mood field is filtered by its own target binding and drawn with its selection state
    /// looked up by field id.
    /// </summary>
    private void DrawMoodFieldOverlay()
    {
        var timeline = GetTimeline();
        if (timeline == null)
        {
            return;
        }

        foreach (var field in timeline.MoodFields)
        {
            if (!ShouldRenderTarget(field.TargetBinding))
            {
                continue;
            }

            DrawMoodField(field, IsSelectedMoodField(field.MoodFieldId));
        }
    }

    /// <summary>
    /// Same filtering as mood fields, applied to attention fields and their ids.
    /// </summary>
    private void DrawAttentionFieldOverlay()
    {
        var timeline = GetTimeline();
        if (timeline == null)
        {
            return;
        }

        foreach (var field in timeline.AttentionFields)
        {
            if (!ShouldRenderTarget(field.TargetBinding))
            {
                continue;
            }

            DrawAttentionField(field, IsSelectedAttentionField(field.AttentionFieldId));
        }
    }
}

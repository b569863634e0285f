/*
 * Helpers for the scene director stage that handle media state, selection clearing, throttling,
 * and brush lookup. Media reloads are skipped when the incoming source matches the current one and
 * nothing is left to load. Editing the stage surface is allowed only when media exists and, for
 * video, is ready. A shared tick-based throttle limits how often drag overlays are redrawn, and
 * parsed brushes are cached across all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using SharpGen.Runtime;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using WpfCursors = System.Windows.Input.Cursors;
using WpfPanel = System.Windows.Controls.Panel;
using WpfPen = System.Windows.Media.Pen;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorStage
{
    private static readonly TimeSpan StageInputLogWindow = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan StageInputBlockLogWindow = TimeSpan.FromSeconds(5);
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<SceneDirectorStage>();
    /// <summary>
    /// Keys are compared ignoring case, so "#ff0000" and "#FF0000" share one frozen brush.
    /// </summary>
    private static readonly Dictionary<string, Brush> BrushCache = new(StringComparer.OrdinalIgnoreCase);

    private sealed record SceneDirectorStageToyReplaceTag(Guid EventId, string ToyId);
    private sealed record SceneDirectorStageLookTag(Guid EventId, string Value);
    private sealed record SceneDirectorStageTransitionReplaceTag(Guid EventId, string EffectId);
    private sealed record SceneDirectorStageCreatorControlTag(
        Guid EventId,
        SceneDirectorCreatorControlKind Kind,
        double Delta);

    private readonly record struct TransitionBoundarySlot(
        string StartToken,
        string EndToken,
        double StartSeconds,
        double EndSeconds,
        double DistanceSeconds,
        bool WasSnapped,
        string SnapReason);

    public string GetMediaSurfaceSummary()
    {
        if (_mediaSource == null || !_mediaSource.Exists())
        {
            return "no stage media";
        }

        return _mediaSource.IsVideo
            ? $"video · {_mediaSource.DisplayLabel}"
            : $"image · {_mediaSource.DisplayLabel}";
    }

    public void ReloadMediaSource(SceneDirectorMediaSource mediaSource, bool forceReload = false)
    {
        // A reload is skipped for an equivalent source when it is already ready, is null, or is an
        // image, because only video needs the media to finish loading; only the chrome is
        // refreshed then.
        if (!forceReload &&
            AreEquivalentMediaSources(_mediaSource, mediaSource) &&
            (_isMediaReady || mediaSource == null || !mediaSource.IsVideo))
        {
            RefreshStageChrome();
            return;
        }

        ConfigureMedia(mediaSource);
        RefreshStage();
    }

    public bool ClearSelection()
    {
        // Returns false when nothing was cleared, either because no session is attached or because
        // nothing is selected, so callers can tell whether the stage changed.
        if (_sessionController == null || _selectionService == null)
        {
            return false;
        }

        var state = _sessionController.SessionState.Selection;
        if (!state.HasSelection)
        {
            return false;
        }

        _selectionService.Clear(state);
        _sessionController.TouchSession(false);
        RefreshStage();
        return true;
    }

    private static string ShortId(Guid value)
    {
        // The "D" format starts with eight hex digits before the first hyphen, so those eight
        // characters are the short form.
        return value.ToString("D").Substring(0, 8);
    }

    private static bool ShouldRaiseStateChanged(ref long lastTicks, int minIntervalMs)
    {
        // With minIntervalMs of 16, the interval is 160,000 ticks. The timestamp moves forward
        // only when the call returns true, so rejected calls do not push the next allowed time
        // further away.
        var nowTicks = DateTime.UtcNow.Ticks;
        var minIntervalTicks = TimeSpan.FromMilliseconds(minIntervalMs).Ticks;
        if (nowTicks - lastTicks < minIntervalTicks)
        {
            return false;
        }

        lastTicks = nowTicks;
        return true;
    }

    private bool CanEditStageSurface()
    {
        if (_mediaSource == null || !_mediaSource.Exists())
        {
            return false;
        }

        return !_mediaSource.IsVideo || _isMediaReady;
    }

    private bool ShouldRefreshDragOverlay(double nextXNorm, double nextYNorm)
    {
        var deltaX = Math.Abs(nextXNorm - _dragCurrentXNorm);
        var deltaY = Math.Abs(nextYNorm - _dragCurrentYNorm);
        // A move of at least 0.003 on either axis always refreshes. Smaller moves are checked
        // against the 16 ms timestamp, and each check that finds the interval passed also advances
        // it.
        if (deltaX < 0.0015 && deltaY < 0.0015 &&
            !ShouldRaiseStateChanged(ref _lastDragOverlayRefreshTicks, 16))
        {
            return false;
        }

        if (!ShouldRaiseStateChanged(ref _lastDragOverlayRefreshTicks, 16) &&
            deltaX < 0.003 && deltaY < 0.003)
        {
            return false;
        }

        return true;
    }

    private static bool AreEquivalentMediaSources(SceneDirectorMediaSource left, SceneDirectorMediaSource right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left == null || right == null)
        {
            return false;
        }

        // The path is compared ignoring case, but the display label must match exactly, so a
        // relabelled source counts as different and is reloaded.
        return left.IsVideo == right.IsVideo &&
               string.Equals(left.Path, right.Path, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(left.DisplayLabel, right.DisplayLabel, StringComparison.Ordinal);
    }

    private SceneDirectorTimeline GetTimeline()
    {
        return _sessionController?.ActiveTimeline;
    }

    private SceneDirectorSelectionState GetSelectionState()
    {
        return _sessionController?.SessionState.Selection;
    }

    private void RaiseStageStateChanged()
    {
        StageStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private Style GetChipButtonStyle()
    {
        // Resolved on first use and kept, so later chips do not repeat the resource lookup.
        _chipButtonStyle ??= (Style)FindResource("SceneDirectorChipButton");
        return _chipButtonStyle;
    }

    private static Brush CreateBrush(string hex)
    {
        // A blank value falls back to opaque white. Other values are trimmed so padded input
        // reuses the same cache entry.
        var key = string.IsNullOrWhiteSpace(hex) ? "#FFFFFFFF" : hex.Trim();
        if (BrushCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var brush = (Brush)new BrushConverter().ConvertFrom(key);
        // Freezing makes the cached brush read-only so one instance can be shared by every element
        // that uses it.
        if (brush.CanFreeze)
        {
            brush.Freeze();
        }

        BrushCache[key] = brush;
        return brush;
    }
}

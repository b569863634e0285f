/*
 * Repairs workspace layout ratios and zoom levels so they fall within the workspace constants, and
 * builds layouts from named presets. Sanitize clones its input, or takes a default when the input
 * is null, and stamps the current layout version. It then normalises the columns, rows and zoom of
 * that copy in place. FromPreset adjusts a default state and passes it through Sanitize, so preset
 * ratios are subject to the same clamps.
 */
using System;

namespace RalmeDor.App.Features.SceneDirector.Workspace;

public static class SceneDirectorWorkspaceLayoutClamp
{
    public static SceneDirectorWorkspaceLayoutState Sanitize(SceneDirectorWorkspaceLayoutState? state)
    {
        // Working on a clone leaves the caller's object untouched; a null input yields a default
        // layout.
        var sanitized = state?.Clone() ?? SceneDirectorWorkspaceLayoutState.CreateDefault();
        sanitized.Version = SceneDirectorWorkspaceConstants.LayoutVersion;
        sanitized.Zoom ??= new SceneDirectorWorkspaceZoomState();

        NormalizeColumns(sanitized);
        NormalizeRows(sanitized);
        ClampZoom(sanitized.Zoom);

        if (string.IsNullOrWhiteSpace(sanitized.ActivePreset))
            sanitized.ActivePreset = SceneDirectorWorkspacePreset.Balanced.ToString();

        return sanitized;
    }

    public static SceneDirectorWorkspaceLayoutState FromPreset(SceneDirectorWorkspacePreset preset)
    {
        var state = SceneDirectorWorkspaceLayoutState.CreateDefault();
        state.ActivePreset = preset.ToString();

        // Presets not listed here, such as Balanced, keep the default ratios.
        switch (preset)
        {
            case SceneDirectorWorkspacePreset.LookShelfFocus:
                state.LeftRatio = 0.34;
                state.CenterRatio = 0.66;
                state.RightRatio = 0.0;
                break;

            case SceneDirectorWorkspacePreset.PreviewFocus:
            case SceneDirectorWorkspacePreset.InspectorFocus:
                state.LeftRatio = 0.18;
                state.CenterRatio = 0.82;
                state.RightRatio = 0.0;
                break;

            case SceneDirectorWorkspacePreset.TimelineFocus:
                state.LeftRatio = 0.22;
                state.CenterRatio = 0.78;
                state.RightRatio = 0.0;
                state.MainRatio = 0.62;
                state.TimelineRatio = 0.38;
                break;
        }

        return Sanitize(state);
    }

    private static void NormalizeColumns(SceneDirectorWorkspaceLayoutState state)
    {
        // Only the left ratio is taken from the input and clamped. The right column is forced to
        // 0, center is derived as the remainder with a 0.30 floor, and both are rescaled to sum to
        // 1. For example, left 0.34 gives center 0.66 and a total of 1.0, so nothing changes.
        state.LeftRatio = ClampRatio(state.LeftRatio, SceneDirectorWorkspaceConstants.MinPanelRatio, 0.55);
        state.RightRatio = 0.0;
        state.CenterRatio = Math.Max(0.30, 1.0 - state.LeftRatio);

        var total = state.LeftRatio + state.CenterRatio;
        if (total <= 0.001)
        {
            state.LeftRatio = 0.28;
            state.CenterRatio = 0.72;
            state.RightRatio = 0.0;
            return;
        }

        state.LeftRatio /= total;
        state.CenterRatio /= total;
        state.RightRatio = 0.0;
    }

    private static void NormalizeRows(SceneDirectorWorkspaceLayoutState state)
    {
        // The timeline ratio is clamped first, and main takes the remainder with a 0.40 floor;
        // both are then rescaled to sum to 1. For example, if the clamp left the timeline at 0.70,
        // main would become 0.40 and the pair would rescale to about 0.364 and 0.636.
        state.TimelineRatio = ClampRatio(state.TimelineRatio, SceneDirectorWorkspaceConstants.MinTimelineRatio, SceneDirectorWorkspaceConstants.MaxTimelineRatio);
        state.MainRatio = Math.Max(0.40, 1.0 - state.TimelineRatio);

        var total = state.MainRatio + state.TimelineRatio;
        state.MainRatio /= total;
        state.TimelineRatio /= total;
    }

    private static void ClampZoom(SceneDirectorWorkspaceZoomState zoom)
    {
        zoom.LookAudition = ClampZoomValue(zoom.LookAudition);
        zoom.Stage = ClampZoomValue(zoom.Stage);
        zoom.Inspector = ClampZoomValue(zoom.Inspector);
        zoom.Timeline = ClampZoomValue(zoom.Timeline);
    }

    /// <summary>
    /// A NaN or infinite zoom resets to 1.0 rather than to a bound; finite values are clamped to
    /// MinZoom..MaxZoom.
    /// </summary>
    public static double ClampZoomValue(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 1.0;

        return Math.Clamp(value, SceneDirectorWorkspaceConstants.MinZoom, SceneDirectorWorkspaceConstants.MaxZoom);
    }

    /// <summary>
    /// A non-finite ratio falls back to the minimum of its range.
    /// </summary>
    private static double ClampRatio(double value, double min, double max)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return min;

        return Math.Clamp(value, min, max);
    }
}

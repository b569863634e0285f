/*
 * Fixed layout numbers for the scene director workspace (layout version, panel and timeline
 * ratios, zoom bounds and the save debounce delay) plus the named layout presets.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeDor.App.Features.SceneDirector.Workspace;

public static class SceneDirectorWorkspaceConstants
{
    public const int LayoutVersion = 2;
    public const double MinPanelRatio = 0.12;
    public const double HiddenInspectorRatio = 0.0;
    public const double MinTimelineRatio = 0.18;
    public const double MaxTimelineRatio = 0.48;
    public const double DefaultLookZoom = 1.0;
    public const double DefaultStageZoom = 1.0;
    public const double DefaultInspectorZoom = 1.0;
    public const double DefaultTimelineZoom = 1.0;
    /// <summary>
    /// From the 1.0 defaults, steps of 0.05 reach 0.75 in 5 steps and 1.45 in 9.
    /// </summary>
    public const double MinZoom = 0.75;
    public const double MaxZoom = 1.45;
    public const double ZoomStep = 0.05;
    public const int SaveDebounceMilliseconds = 750;
}

public enum SceneDirectorWorkspacePreset
{
    Balanced,
    LookShelfFocus,
    PreviewFocus,
    InspectorFocus,
    TimelineFocus,
    Custom
}

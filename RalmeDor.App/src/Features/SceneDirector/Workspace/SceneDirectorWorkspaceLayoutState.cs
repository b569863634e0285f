/*
 * Defines the persisted workspace layout: column and row ratios, per-panel zoom, active preset
 * name, version and save time. A store reads and writes it as indented JSON in a per-user local
 * application data folder. Load and Save both pass the state through
 * SceneDirectorWorkspaceLayoutClamp.Sanitize, so values read from disk and values written to disk
 * are clamped. Reset deletes the file, so the next Load returns defaults.
 */
using System;
using System.IO;
using System.Text.Json;

namespace RalmeDor.App.Features.SceneDirector.Workspace;

public sealed class SceneDirectorWorkspaceLayoutState
{
    public int Version { get; set; } = SceneDirectorWorkspaceConstants.LayoutVersion;

    public string ActivePreset { get; set; } = SceneDirectorWorkspacePreset.Balanced.ToString();

    public double LeftRatio { get; set; } = 0.28;

    public double CenterRatio { get; set; } = 0.72;

    public double RightRatio { get; set; }

    public double MainRatio { get; set; } = 0.76;

    public double TimelineRatio { get; set; } = 0.24;

    public SceneDirectorWorkspaceZoomState Zoom { get; set; } = new();

    public DateTime SavedUtc { get; set; } = DateTime.UtcNow;

    public static SceneDirectorWorkspaceLayoutState CreateDefault() => new();

    /// <summary>
    /// Copies every field and builds a new zoom object, substituting a default zoom when Zoom is
    /// null, so changing the clone's zoom leaves the original unchanged.
    /// </summary>
    public SceneDirectorWorkspaceLayoutState Clone()
    {
        return new SceneDirectorWorkspaceLayoutState
        {
            Version = Version,
            ActivePreset = ActivePreset,
            LeftRatio = LeftRatio,
            CenterRatio = CenterRatio,
            RightRatio = RightRatio,
            MainRatio = MainRatio,
            TimelineRatio = TimelineRatio,
            Zoom = Zoom?.Clone() ?? new SceneDirectorWorkspaceZoomState(),
            SavedUtc = SavedUtc
        };
    }
}

public sealed class SceneDirectorWorkspaceZoomState
{
    public double LookAudition { get; set; } = SceneDirectorWorkspaceConstants.DefaultLookZoom;

    public double Stage { get; set; } = SceneDirectorWorkspaceConstants.DefaultStageZoom;

    public double Inspector { get; set; } = SceneDirectorWorkspaceConstants.DefaultInspectorZoom;

    public double Timeline { get; set; } = SceneDirectorWorkspaceConstants.DefaultTimelineZoom;

    public SceneDirectorWorkspaceZoomState Clone()
    {
        return new SceneDirectorWorkspaceZoomState
        {
            LookAudition = LookAudition,
            Stage = Stage,
            Inspector = Inspector,
            Timeline = Timeline
        };
    }
}

public sealed class SceneDirectorWorkspaceLayoutStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// A missing file yields defaults. A JSON literal null deserialises to null, and Sanitize then
    /// substitutes defaults. Malformed JSON and read errors are not caught here.
    /// </summary>
    public SceneDirectorWorkspaceLayoutState Load()
    {
        var path = GetLayoutPath();
        if (!File.Exists(path))
            return SceneDirectorWorkspaceLayoutState.CreateDefault();

        var json = File.ReadAllText(path);
        var state = JsonSerializer.Deserialize<SceneDirectorWorkspaceLayoutState>(json, JsonOptions);
        return SceneDirectorWorkspaceLayoutClamp.Sanitize(state);
    }

    public void Save(SceneDirectorWorkspaceLayoutState state)
    {
        // Stores a sanitized copy stamped with the current UTC time; the caller's object is not
        // modified.
        var sanitized = SceneDirectorWorkspaceLayoutClamp.Sanitize(state);
        sanitized.SavedUtc = DateTime.UtcNow;

        var path = GetLayoutPath();
        // Creates the folder chain if needed before writing; WriteAllText replaces any existing
        // file.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.Serialize(sanitized, JsonOptions);
        File.WriteAllText(path, json);
    }

    public void Reset()
    {
        var path = GetLayoutPath();
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// One fixed per-user location, shared by Load, Save and Reset.
    /// </summary>
    private static string GetLayoutPath()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(
            root,
            "RalmeDor",
            "SceneDirector",
            "workspace-layout.json");
    }
}

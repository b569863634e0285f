/*
 * Holds the atmosphere track model: a track summary with its hash, duration and flags, plus an
 * ordered list of timed ranges, each tied to a source event, a target and its parameters.
 */
namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorAtmosphereTrack
{
    public string SchemaVersion { get; init; } = "sd-ambient-truth-v1";
    public string TrackId { get; init; } = "SceneDirector.Atmosphere";
    public string TrackHash { get; init; } = string.Empty;
    public double TotalDurationSeconds { get; init; }
    public string TimingSource { get; init; } = "SceneDirector";
    public int SourceEventCount { get; init; }
    public bool HasUserOwnedRanges { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a track built without setting Ranges has an empty list
    /// instead of null.
    /// </summary>
    public IReadOnlyList<SceneDirectorAtmosphereTrackRange> Ranges { get; init; } = Array.Empty<SceneDirectorAtmosphereTrackRange>();
}

/// <summary>
/// Only SourceEventId, EffectId, StartSeconds, EndSeconds, StackOrder, TargetHash, ParamHash and
/// UserOwned feed the planner's track hash; changing other fields, such as Label or the target
/// geometry values, leaves that hash unchanged.
/// </summary>
public sealed class SceneDirectorAtmosphereTrackRange
{
    public string SchemaVersion { get; init; } = "sd-ambient-truth-v1";
    public Guid SourceEventId { get; init; }
    public string EffectId { get; init; } = string.Empty;
    public string ToyId { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public double StartSeconds { get; init; }
    public double EndSeconds { get; init; }
    public string TimingSource { get; init; } = "SceneDirector";
    public bool UserOwned { get; init; }
    public int StackOrder { get; init; }
    public string MaterialProfileId { get; init; } = string.Empty;
    public string StylePresetId { get; init; } = string.Empty;
    public string VariantId { get; init; } = string.Empty;
    public string MediaUnitId { get; init; } = string.Empty;
    public Guid TargetId { get; init; }
    public double TargetXNorm { get; init; }
    public double TargetYNorm { get; init; }
    public double TargetWidthNorm { get; init; }
    public double TargetHeightNorm { get; init; }
    public double TargetRadiusNorm { get; init; }
    public string TargetHash { get; init; } = string.Empty;
    public string TargetLabel { get; init; } = string.Empty;
    public string TargetKind { get; init; } = string.Empty;
    public string ParamHash { get; init; } = string.Empty;
    public string AmbientLayerPayloadHash { get; init; } = string.Empty;
    public SceneDirectorAmbientLayerPayload AmbientLayerPayload { get; init; } = SceneDirectorAmbientLayerPayload.Empty;
    /// <summary>
    /// The default dictionaries match keys ignoring case, but an initializer can supply a
    /// dictionary with other comparison rules.
    /// </summary>
    public IReadOnlyDictionary<string, double> NumericParams { get; init; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, string> StringParams { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

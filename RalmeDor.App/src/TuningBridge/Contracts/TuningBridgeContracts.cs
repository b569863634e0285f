/*
 * Plain data shapes exchanged as JSON over the tuning bridge pipe. A client sends an incoming
 * envelope whose Name selects a command and whose raw Payload is later decoded into one of the
 * request types here. The server answers with an outgoing envelope that echoes the RequestId and
 * carries a result such as capabilities, an active card snapshot, a preview result or tuning
 * state. It can also push unsolicited event envelopes. These types hold no logic beyond property
 * defaults.
 */
namespace RalmeDor.App.TuningBridge.Contracts;

/// <summary>
/// Kind defaults to "command", but the router never reads it; routing depends only on Name.
/// </summary>
public sealed class TuningBridgeIncomingEnvelope
{
    public string Kind { get; set; } = "command";
    public string Name { get; set; } = string.Empty;
    public string? RequestId { get; set; }
    /// <summary>
    /// Kept as an unparsed JsonElement so each command can decode its own payload type. When the
    /// field is absent, it stays a default element whose ValueKind is Undefined, and the router
    /// treats that like null.
    /// </summary>
    public System.Text.Json.JsonElement Payload { get; set; }
}

/// <summary>
/// Used for both successful and failed replies. On failure, the router sets Name to "Error" and
/// fills ErrorCode and ErrorMessage instead of Payload.
/// </summary>
public sealed class TuningBridgeOutgoingEnvelope
{
    public string Kind { get; set; } = "response";
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Copied from the request so the client can pair replies with requests. It is null when the
    /// request line could not be parsed.
    /// </summary>
    public string? RequestId { get; set; }
    public bool Success { get; set; } = true;
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Stamped when the envelope object is created, not when it is written to the pipe.
    /// </summary>
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public object? Payload { get; set; }
}

/// <summary>
/// Has no RequestId or Success flag because the server pushes events on its own rather than in
/// answer to a request.
/// </summary>
public sealed class TuningBridgeEventEnvelope
{
    public string Kind { get; set; } = "event";
    public string Name { get; set; } = string.Empty;
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public object? Payload { get; set; }
}

/// <summary>
/// The router builds one instance at construction and returns that same object for every
/// GetCapabilities call, so these flags stay fixed for the router's lifetime.
/// </summary>
public sealed class BridgeCapabilitiesDto
{
    public string ApiVersion { get; set; } = "1.0";
    public string PipeName { get; set; } = string.Empty;
    public string Runtime { get; set; } = "RalmeDor.App";
    public bool SupportsDiagnosticsStream { get; set; }
    public bool SupportsActiveCardSnapshot { get; set; }
    public bool SupportsPreview { get; set; }
    public bool SupportsRuntimeOverrides { get; set; }
    public bool SupportsProfiles { get; set; }
    public bool SupportsFullRenderTrigger { get; set; }
}

/// <summary>
/// Fields missing from the JSON keep these defaults: timeline and diagnostics are included, and
/// layer parameters are left out. The router builds a fresh instance when no payload is sent at
/// all.
/// </summary>
public sealed class RequestActiveCardSnapshotDto
{
    public bool IncludeTimeline { get; set; } = true;
    public bool IncludeLayerParams { get; set; } = false;
    public bool IncludeDiagnostics { get; set; } = true;
}

public sealed class ActiveCardSnapshotDto
{
    public Guid CardId { get; set; }
    public string CardKind { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public bool IsFocused { get; set; }
    public string SelectionReason { get; set; } = string.Empty;
    public TimelineSnapshotDto? Timeline { get; set; }
    public VideoStoryRuntimeInfoDto? VideoStory { get; set; }
    public RuntimeTuningStateDto? RuntimeTuning { get; set; }
    /// <summary>
    /// Starts as an empty list, so a snapshot without diagnostics serializes as an empty array
    /// rather than null.
    /// </summary>
    public List<DiagnosticEventDto> Diagnostics { get; set; } = new();
}

public sealed class VideoStoryRuntimeInfoDto
{
    public bool BeatModeEnabled { get; set; }
    public bool MetamorphosisEnabled { get; set; }
    public double TotalDurationSeconds { get; set; }
    public double NarrationDurationSeconds { get; set; }
    public double StoryEndSeconds { get; set; }
    /// <summary>
    /// Nullable so an absent beat can be told apart from a beat at 0 seconds.
    /// </summary>
    public double? Beat1Seconds { get; set; }
    public double? Beat2Seconds { get; set; }
    public double? Beat3Seconds { get; set; }
    public string PlanSource { get; set; } = string.Empty;
    public string PlanFingerprint { get; set; } = string.Empty;
    public bool HasAppliedHookPlan { get; set; }
    public bool HasHookSuggestions { get; set; }
    public bool HasPayoffProtection { get; set; }
    public string DefaultMotionEffectId { get; set; } = string.Empty;
    public string PlanSummary { get; set; } = string.Empty;
    public string ActivationReason { get; set; } = string.Empty;
    public string HookStrategy { get; set; } = string.Empty;
    public string GmadState { get; set; } = string.Empty;
}

public sealed class TimelineSnapshotDto
{
    public double TotalDurationSeconds { get; set; }
    public List<SegmentSnapshotDto> Segments { get; set; } = new();
    public List<BeatMarkerSnapshotDto> Beats { get; set; } = new();
}

public sealed class SegmentSnapshotDto
{
    public string SegmentId { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string Phase { get; set; } = string.Empty;
    public string Ownership { get; set; } = string.Empty;
    public string EffectId { get; set; } = string.Empty;
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public string? SecondaryPhaseKey { get; set; }
    public string PrimaryPhaseKey { get; set; } = string.Empty;
    public bool IsFallback { get; set; }
    public bool HasLayers { get; set; }
    public bool ProtectTransitionWindow { get; set; }
    public List<LayerSnapshotDto> Layers { get; set; } = new();
    /// <summary>
    /// Unlike Layers, this has no empty default and stays null unless filled.
    /// </summary>
    public Dictionary<string, double>? DebugValues { get; set; }
}

public sealed class LayerSnapshotDto
{
    public string Role { get; set; } = string.Empty;
    public string EffectId { get; set; } = string.Empty;
    public int ExecutionOrder { get; set; }
    public double StartOffsetNormalized { get; set; }
    public double EndOffsetNormalized { get; set; }
    public double IntensityWeight { get; set; }
    public bool AllowSuppression { get; set; }
    public bool IsSafetyLayer { get; set; }
    public string Notes { get; set; } = string.Empty;
    public Dictionary<string, double>? EffectParams { get; set; }
}

public sealed class DiagnosticEventDto
{
    public string Code { get; set; } = string.Empty;
    public string Stage { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string SuggestedFix { get; set; } = string.Empty;
    public string SourceFile { get; set; } = string.Empty;
    public string SourceMethod { get; set; } = string.Empty;
    public string CardId { get; set; } = string.Empty;
    public string SegmentId { get; set; } = string.Empty;
    public string EffectId { get; set; } = string.Empty;
    public string Owner { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public int RepeatCount { get; set; }
}

/// <summary>
/// When TriggerPreview arrives without a payload, the router substitutes a new instance with these
/// defaults (Mode "Head", 3.0 seconds).
/// </summary>
public sealed class PreviewRequestDto
{
    public Guid? CardId { get; set; }
    public string Mode { get; set; } = "Head";
    public double DurationSeconds { get; set; } = 3.0;
    public bool FullPreview { get; set; }
}

public sealed class PreviewResultDto
{
    public bool Success { get; set; }
    public string Summary { get; set; } = string.Empty;
    public Guid CardId { get; set; }
    public string Mode { get; set; } = string.Empty;
    public string? VideoPath { get; set; }
}

/// <summary>
/// The router rejects an update only when Path is missing or blank. ValueType and the three
/// nullable value fields are passed on unchanged to the runtime state.
/// </summary>
public sealed class UpdateTuningValueDto
{
    public string Path { get; set; } = string.Empty;
    public string ValueType { get; set; } = "number";
    public double? NumberValue { get; set; }
    public bool? BoolValue { get; set; }
    public string? TextValue { get; set; }
    public bool ApplyLive { get; set; } = true;
}

public sealed class ApplyProfileDto
{
    public string ProfileId { get; set; } = string.Empty;
    public bool ApplyLive { get; set; } = true;
}

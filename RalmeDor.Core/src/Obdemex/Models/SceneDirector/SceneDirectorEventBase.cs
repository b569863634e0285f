/*
 * Abstract base for timeline events, holding their shared id, kind, timing, lock, ownership,
 * labels and projection metadata. JSON stores the concrete type under "$sceneEventType", so a list
 * typed as the base round-trips to the six derived types. The computed IsLocked and
 * DurationSeconds properties are marked JsonIgnore and are not stored.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

/// <summary>
/// A new event subclass has to be registered here to serialize and deserialize through the base
/// type.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$sceneEventType")]
[JsonDerivedType(typeof(SceneDirectorLocalEffectEvent), typeDiscriminator: "local-effect")]
[JsonDerivedType(typeof(SceneDirectorTransitionEvent), typeDiscriminator: "transition")]
[JsonDerivedType(typeof(SceneDirectorBehaviorEvent), typeDiscriminator: "behavior")]
[JsonDerivedType(typeof(SceneDirectorAudioEvent), typeDiscriminator: "audio")]
[JsonDerivedType(typeof(SceneDirectorVideoEvent), typeDiscriminator: "video")]
[JsonDerivedType(typeof(SceneDirectorModifierAttachmentEvent), typeDiscriminator: "modifier-attachment")]
public abstract class SceneDirectorEventBase
{
    public Guid EventId { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Each derived constructor sets its own Kind.
    /// </summary>
    public SceneDirectorEventKind Kind { get; set; }
    public SceneDirectorEventSource Source { get; set; }
    public SceneDirectorEventLockState LockState { get; set; }
    public SceneDirectorOwnershipState OwnershipState { get; set; }
    
    public bool IsEnabled { get; set; } = true;
    
    public double StartTimeSeconds { get; set; }
    public double EndTimeSeconds { get; set; }
    public int StackOrder { get; set; }
    
    public string? Label { get; set; }
    public string? Notes { get; set; }
    
    public string? MediaUnitId { get; set; }
    public string? GroupId { get; set; }
    
    public Dictionary<string, double> ProjectionNumericMetadata { get; set; } = new();
    public Dictionary<string, string> ProjectionStringMetadata { get; set; } = new();

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    [JsonIgnore]
    public bool IsLocked => LockState != SceneDirectorEventLockState.None;

    [JsonIgnore]
    public double DurationSeconds => EndTimeSeconds > StartTimeSeconds ? EndTimeSeconds - StartTimeSeconds : 0;

    /// <summary>
    /// The steps run in order: clamp negatives to 0, raise the end to the start, then widen a zero
    /// length to the minimum. For example, start 3 and end 1 become 3 to 3.01. Touch runs even when
    /// nothing changed.
    /// </summary>
    public void NormalizeTimeRange(double minimumDurationSeconds = 0.01)
    {
        if (StartTimeSeconds < 0) StartTimeSeconds = 0;
        if (EndTimeSeconds < 0) EndTimeSeconds = 0;
        if (EndTimeSeconds < StartTimeSeconds) EndTimeSeconds = StartTimeSeconds;
        if (EndTimeSeconds.Equals(StartTimeSeconds)) EndTimeSeconds = StartTimeSeconds + minimumDurationSeconds;
        Touch();
    }

    /// <summary>
    /// Both ends are inclusive.
    /// </summary>
    public bool ContainsTime(double timeSeconds)
    {
        return timeSeconds >= StartTimeSeconds && timeSeconds <= EndTimeSeconds;
    }

    public void Touch()
    {
        UpdatedAtUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// A deep copy with the same id, through the clone utility.
    /// </summary>
    public SceneDirectorEventBase Clone()
    {
        return RalmeDor.Core.Obdemex.SceneDirector.SceneDirectorEventCloneUtility.Clone(this);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.Media.Evidence;

/// <summary>
/// One place in the frame that effects can aim at, with normalised position and size (0..1) and
/// how sure and how steady the source was about it. Temporal targets hold only between
/// StartSeconds and EndSeconds.
/// </summary>
public sealed class MediaTargetEvidence
{
    public string TargetId { get; set; } = string.Empty;
    public MediaTargetEvidenceKind Kind { get; set; }
    public MediaTargetEvidenceSourceKind SourceKind { get; set; }
    public string SourceSystem { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public double XNorm { get; set; } = 0.5;
    public double YNorm { get; set; } = 0.5;
    public double WidthNorm { get; set; }
    public double HeightNorm { get; set; }
    public double RadiusNorm { get; set; }
    public double StartSeconds { get; set; } = -1;
    public double EndSeconds { get; set; } = -1;
    public double Strength { get; set; }
    public double Confidence { get; set; }
    public double TemporalStability { get; set; }
    public bool IsTemporal { get; set; }
    public bool IsFallback { get; set; }
    public string Reason { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = new();
    public Dictionary<string, double> NumericHints { get; set; } = new();


    /// <summary>
    /// Clamps positions, sizes and scores into 0..1, gives the target an id and a label, fills
    /// missing collections and orders a reversed time range. Returns this instance.
    /// </summary>
    public MediaTargetEvidence Normalize()
    {
        XNorm = MediaEvidenceScores.Clamp01(XNorm, 0.5);
        YNorm = MediaEvidenceScores.Clamp01(YNorm, 0.5);
        WidthNorm = MediaEvidenceScores.Clamp01(WidthNorm, 0);
        HeightNorm = MediaEvidenceScores.Clamp01(HeightNorm, 0);
        RadiusNorm = MediaEvidenceScores.Clamp01(RadiusNorm, 0);
        Strength = MediaEvidenceScores.Clamp01(Strength, 0);
        Confidence = MediaEvidenceScores.Clamp01(Confidence, 0);
        TemporalStability = MediaEvidenceScores.Clamp01(TemporalStability, 0);
        if (IsTemporal && StartSeconds >= 0 && EndSeconds >= 0 && EndSeconds < StartSeconds)
        {
            (StartSeconds, EndSeconds) = (EndSeconds, StartSeconds);
        }
        if (string.IsNullOrWhiteSpace(TargetId)) TargetId = Guid.NewGuid().ToString("N");
        if (string.IsNullOrWhiteSpace(Label)) Label = Kind.ToString();
        SourceSystem ??= string.Empty;
        Reason ??= string.Empty;
        Tags ??= new List<string>();
        NumericHints ??= new Dictionary<string, double>();
        return this;
    }
}

/// <summary>
/// A moment in time (beat, drop, action impact) with the kind of target it should hit.
/// </summary>
public sealed class MediaTargetEvidenceEvent
{
    public string EventId { get; set; } = string.Empty;
    public MediaTargetEvidenceKind Kind { get; set; }
    public MediaTargetEvidenceSourceKind SourceKind { get; set; }
    public string SourceSystem { get; set; } = string.Empty;
    public double TimeSeconds { get; set; }
    public double Strength { get; set; }
    public double Confidence { get; set; }
    public MediaTargetEvidenceKind PreferredTargetKind { get; set; }
    public double XNorm { get; set; } = 0.5;
    public double YNorm { get; set; } = 0.5;
    public string Reason { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = new();

    public MediaTargetEvidenceEvent Normalize()
    {
        TimeSeconds = double.IsNaN(TimeSeconds) || double.IsInfinity(TimeSeconds) ? 0 : Math.Max(0, TimeSeconds);
        Strength = MediaEvidenceScores.Clamp01(Strength, 0);
        Confidence = MediaEvidenceScores.Clamp01(Confidence, 0);
        XNorm = MediaEvidenceScores.Clamp01(XNorm, 0.5);
        YNorm = MediaEvidenceScores.Clamp01(YNorm, 0.5);
        if (string.IsNullOrWhiteSpace(EventId)) EventId = Guid.NewGuid().ToString("N");
        SourceSystem ??= string.Empty;
        Reason ??= string.Empty;
        Tags ??= new List<string>();
        return this;
    }
}

/// <summary>
/// The shared targets and events of one media file, as built by the evidence builders and
/// adapters and read by Story, Beat Music and Scene Director.
/// </summary>
public sealed class MediaTargetEvidenceProfile
{
    public List<MediaTargetEvidence> Targets { get; set; } = new();
    public List<MediaTargetEvidenceEvent> Events { get; set; } = new();
    public List<string> Diagnostics { get; set; } = new();

    /// <summary>
    /// True when any target is not a fallback and carries some confidence.
    /// </summary>
    public bool HasUsableTargets => Targets.Any(t => t is not null && !t.IsFallback && t.Confidence > 0);

    /// <summary>
    /// The most confident target, real targets before fallbacks; ties go to the stronger one.
    /// </summary>
    public MediaTargetEvidence? BestTarget()
        => Targets.Where(t => t is not null)
            .OrderBy(t => t.IsFallback)
            .ThenByDescending(t => t.Confidence)
            .ThenByDescending(t => t.Strength)
            .FirstOrDefault();

    public MediaTargetEvidenceEvent? BestEvent()
        => Events.Where(e => e is not null)
            .OrderByDescending(e => e.Strength * e.Confidence)
            .ThenBy(e => e.TimeSeconds)
            .FirstOrDefault();

    /// <summary>
    /// Drops null entries, normalises every target and event and orders events by time. Returns
    /// this instance.
    /// </summary>
    public MediaTargetEvidenceProfile Normalize()
    {
        Targets = (Targets ?? new List<MediaTargetEvidence>()).Where(t => t is not null).Select(t => t.Normalize()).ToList();
        Events = (Events ?? new List<MediaTargetEvidenceEvent>()).Where(e => e is not null).Select(e => e.Normalize()).OrderBy(e => e.TimeSeconds).ToList();
        Diagnostics ??= new List<string>();
        return this;
    }
}

/*
 * Defines the input and output shapes for shared target resolution. A request names the source,
 * time, context and the caller's preferences. A resolution reports the chosen target, its score
 * and confidence, and whether fallback, the bad-light guard or stabilization took part.
 */
using System;
using System.Collections.Generic;
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence;

internal sealed class SharedTargetResolveRequest
{
    /// <summary>
    /// It has no initializer, so it stays null unless the caller sets it.
    /// </summary>
    public string SourcePath { get; init; }
    public int NodeIndex { get; init; }
    /// <summary>
    /// Defaults to -1 unless the caller sets it.
    /// </summary>
    public double TimeSeconds { get; init; } = -1;
    public string Context { get; init; } = string.Empty;
    public string? StoryText { get; init; }
    public string? EffectId { get; init; }
    public bool AllowFallback { get; init; } = true;
    public bool ForceRefresh { get; init; }
    public bool AllowAudioTiming { get; init; }
    public MediaTargetEvidence? UserTarget { get; init; }
    /// <summary>
    /// Defaults to an empty list.
    /// </summary>
    public IReadOnlyList<MediaTargetEvidenceKind> DesiredKinds { get; init; } = Array.Empty<MediaTargetEvidenceKind>();
}

internal sealed class SharedTargetResolution
{
    public bool Resolved { get; init; }
    public MediaTargetEvidence Target { get; init; } = new();
    public string SourcePath { get; init; } = string.Empty;
    public string Context { get; init; } = string.Empty;
    public string WinnerSource { get; init; } = string.Empty;
    public double WinnerScore { get; init; }
    public double Confidence { get; init; }
    public bool UsedFallback { get; init; }
    public bool BadLightGuardApplied { get; init; }
    public bool Stabilized { get; init; }
    public IReadOnlyList<string> Diagnostics { get; init; } = new List<string>();

    /// <summary>
    /// An unresolved result keeps a default-constructed Target and an empty SourcePath, and its
    /// only diagnostic is the reason.
    /// </summary>
    public static SharedTargetResolution Unresolved(string context, string reason)
        => new()
        {
            Resolved = false,
            Context = context,
            WinnerSource = "Unresolved",
            Diagnostics = new[] { reason }
        };
}

/*
 * Smooths the positions of temporal, non-user targets across calls. It remembers the last target
 * for each full source path, context and kind in a process-wide dictionary. A first sighting, or a
 * jump farther than 0.24, just stores the new target. Otherwise the new position is blended toward
 * the previous one, stability is raised and the target is tagged. A clone of the result is stored
 * as the next baseline.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence;

internal static class SharedTargetTemporalStabilizer
{
    /// <summary>
    /// Keys compare case-insensitively, the dictionary is shared across threads, and nothing here
    /// ever removes an entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MediaTargetEvidence> LastTargets = new(StringComparer.OrdinalIgnoreCase);

    public static (MediaTargetEvidence Target, bool Applied) Stabilize(
        string sourcePath,
        string context,
        MediaTargetEvidence target)
    {
        // Returns the input without touching or recording it.
        if (target.SourceKind == MediaTargetEvidenceSourceKind.UserTag || !target.IsTemporal)
        {
            return (target, false);
        }

        var key = BuildKey(sourcePath, context, target.Kind);
        if (!LastTargets.TryGetValue(key, out var previous))
        {
            LastTargets[key] = Clone(target);
            return (target, false);
        }

        var dx = target.XNorm - previous.XNorm;
        var dy = target.YNorm - previous.YNorm;
        var jump = Math.Sqrt(dx * dx + dy * dy);
        // The distance is Euclidean in normalized units. For example, dx 0.20 and dy 0.20 give
        // about 0.283, which resets the baseline instead of smoothing.
        if (jump > 0.24)
        {
            LastTargets[key] = Clone(target);
            return (target, false);
        }

        // The new position's weight grows with confidence: 0 gives 0.38, 0.5 gives 0.55, and 1
        // gives 0.72. At 0.55, a previous X of 0.40 and a current X of 0.50 give 0.455.
        var blend = Math.Clamp(0.38 + target.Confidence * 0.34, 0.38, 0.72);
        target.XNorm = Clamp01(previous.XNorm * (1 - blend) + target.XNorm * blend);
        target.YNorm = Clamp01(previous.YNorm * (1 - blend) + target.YNorm * blend);
        // Stability is the higher of the two values plus 0.10, capped at 1, so it climbs with each
        // smoothed call.
        target.TemporalStability = Math.Clamp(Math.Max(target.TemporalStability, previous.TemporalStability) + 0.10, 0, 1);
        target.Reason = string.IsNullOrWhiteSpace(target.Reason)
            ? "Shared target stabilized."
            : target.Reason + " | Shared target stabilized.";
        if (!target.Tags.Contains("stabilized"))
        {
            target.Tags.Add("stabilized");
        }

        // The smoothed target is cloned before it is stored, so the next call blends from the
        // smoothed position and later changes by the caller do not reach the stored copy.
        LastTargets[key] = Clone(target);
        return (target, true);
    }

    private static string BuildKey(string sourcePath, string context, MediaTargetEvidenceKind kind)
    {
        // Full-path normalization lets relative and absolute spellings of one file share a key.
        var normalized = string.IsNullOrWhiteSpace(sourcePath) ? "unknown" : Path.GetFullPath(sourcePath);
        return normalized + "|" + context + "|" + kind;
    }

    /// <summary>
    /// Copies the tags and hints into new collections, treating null as empty, so the stored copy
    /// shares no lists with the caller's target.
    /// </summary>
    private static MediaTargetEvidence Clone(MediaTargetEvidence source)
        => new()
        {
            TargetId = source.TargetId,
            Kind = source.Kind,
            SourceKind = source.SourceKind,
            SourceSystem = source.SourceSystem,
            Label = source.Label,
            XNorm = source.XNorm,
            YNorm = source.YNorm,
            WidthNorm = source.WidthNorm,
            HeightNorm = source.HeightNorm,
            RadiusNorm = source.RadiusNorm,
            StartSeconds = source.StartSeconds,
            EndSeconds = source.EndSeconds,
            Strength = source.Strength,
            Confidence = source.Confidence,
            TemporalStability = source.TemporalStability,
            IsTemporal = source.IsTemporal,
            IsFallback = source.IsFallback,
            Reason = source.Reason,
            Tags = new List<string>(source.Tags ?? new List<string>()),
            NumericHints = new Dictionary<string, double>(source.NumericHints ?? new Dictionary<string, double>())
        };

    /// <summary>
    /// Blending a non-finite value yields NaN or infinity; such results fall back to the frame
    /// center, 0.5.
    /// </summary>
    private static double Clamp01(double value)
        => double.IsNaN(value) || double.IsInfinity(value) ? 0.5 : Math.Clamp(value, 0, 1);
}

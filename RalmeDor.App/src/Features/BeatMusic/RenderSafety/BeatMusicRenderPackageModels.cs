/*
 * Describes one timeline slot of media prepared for a beat-synced render, plus a code-and-text
 * message record. Slot paths are resolved against the file system: a prepared copy is used only
 * when it exists, and an existing structure carrier file takes priority over both.
 */
using System;
using System.IO;
using System.Linq;

namespace RalmeDor.App.Features.BeatMusic.RenderSafety;

internal sealed record BeatMusicPreparedMediaSlot(
    string Label,
    string Kind,
    string OriginalPath,
    string PreparedPath,
    double TimelineStartSeconds,
    double TimelineEndSeconds,
    double SourceInSeconds,
    double SourceOutSeconds,
    string Role,
    string State,
    string Reason)
{
    public string OriginalKind { get; init; } = string.Empty;

    public string RenderKind { get; init; } = string.Empty;

    public bool PreparedAsVideo { get; init; }

    public bool SourceOffsetApplied { get; init; }

    public string RawVideoSegmentId { get; init; } = string.Empty;

    public string MediaUnitId { get; init; } = string.Empty;

    public string GroupId { get; init; } = string.Empty;

    public string VideoBindingState { get; init; } = string.Empty;

    /// <summary>
    /// True only for slots prepared as video whose three ids are all non-blank.
    /// </summary>
    public bool HasVideoBindingIds =>
        PreparedAsVideo &&
        !string.IsNullOrWhiteSpace(RawVideoSegmentId) &&
        !string.IsNullOrWhiteSpace(MediaUnitId) &&
        !string.IsNullOrWhiteSpace(GroupId);

    public string VideoBindingKind
    {
        get
        {
            if (!PreparedAsVideo)
            {
                return "NotVideo";
            }

            // Video slots whose OriginalKind is Clip, in any letter case, report ClipSegment;
            // other video slots report PreparedVideoSegment.
            if (string.Equals(OriginalKind, "Clip", StringComparison.OrdinalIgnoreCase))
            {
                return "ClipSegment";
            }

            return "PreparedVideoSegment";
        }
    }

    public double ClipMotionIntensity { get; init; }

    public double ClipActionPeakSeconds { get; init; }

    public double ClipDropAlignmentConfidence { get; init; }

    public double ClipTrimSafetyScore { get; init; }

    public double ClipLoopSafetyScore { get; init; }

    /// <summary>
    /// Clamped at zero, so a slot running from 4.0 to 3.5 gives 0 rather than -0.5.
    /// </summary>
    public double DurationSeconds => Math.Max(0d, TimelineEndSeconds - TimelineStartSeconds);

    /// <summary>
    /// Checks the disk on every read, so the result changes if the prepared file appears or is
    /// deleted.
    /// </summary>
    public string RenderPath =>
        string.IsNullOrWhiteSpace(PreparedPath) || !File.Exists(PreparedPath)
            ? OriginalPath
            : PreparedPath;

    public string StructureCarrierPath { get; init; } = string.Empty;

    /// <summary>
    /// A blank or missing carrier path falls through to RenderPath, and so to the prepared or
    /// original path.
    /// </summary>
    public string ResolveStructureCarrierPath()
    {
        if (!string.IsNullOrWhiteSpace(StructureCarrierPath) && File.Exists(StructureCarrierPath))
        {
            return StructureCarrierPath;
        }

        return RenderPath;
    }
}

internal sealed record BeatMusicRenderPackageMessage(
    string Code,
    string Message);

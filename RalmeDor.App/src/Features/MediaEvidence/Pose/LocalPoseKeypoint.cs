/*
 * Holds pose keypoints as normalized X/Y positions with a confidence, and a detection result that
 * carries them along with source metadata. TryGet scans the list in order and returns a centered,
 * zero-confidence placeholder when the kind is absent. Fallback builds a result flagged as
 * fallback that has no keypoints.
 */
using System.Collections.Generic;

namespace RalmeDor.App.Features.MediaEvidence.Pose;

internal sealed class LocalPoseKeypoint
{
    public LocalPoseKeypointKind Kind { get; init; }
    public double XNorm { get; init; }
    public double YNorm { get; init; }
    public double Confidence { get; init; }
    /// <summary>
    /// Inclusive threshold: a confidence of 0.18 counts as usable and 0.17 does not.
    /// </summary>
    public bool Usable => Confidence >= 0.18;
}

internal sealed class LocalPoseDetectionResult
{
    public string Reason { get; init; } = string.Empty;
    public string SourcePath { get; init; } = string.Empty;
    public bool ModelBacked { get; init; }
    public bool FallbackUsed { get; init; }
    public int SourceWidth { get; init; }
    public int SourceHeight { get; init; }
    /// <summary>
    /// Defaults to -1 unless the creator sets it.
    /// </summary>
    public double SampleTimeSeconds { get; init; } = -1;
    public List<LocalPoseKeypoint> Keypoints { get; } = new();

    /// <summary>
    /// The first keypoint of the requested kind wins, so any later duplicates of that kind are
    /// never returned.
    /// </summary>
    public bool TryGet(LocalPoseKeypointKind kind, out LocalPoseKeypoint keypoint)
    {
        foreach (var candidate in Keypoints)
        {
            if (candidate.Kind != kind)
            {
                continue;
            }

            keypoint = candidate;
            return true;
        }

        // The placeholder sits at the frame center (0.5, 0.5) with confidence 0, so its Usable is
        // false.
        keypoint = new LocalPoseKeypoint { Kind = kind, Confidence = 0, XNorm = 0.5, YNorm = 0.5 };
        return false;
    }

    public static LocalPoseDetectionResult Fallback(string? sourcePath, string reason)
        => new()
        {
            SourcePath = sourcePath ?? string.Empty,
            FallbackUsed = true,
            Reason = reason
        };
}

/*
 * Holds per-media evidence scores for BeatMusic role planning, with optional clip timing and
 * safety fields set through init. ScoreForRole rates the media for a role by taking the larger of
 * a role-specific suitability and a scaled visual or motion score.
 */
namespace RalmeDor.Core.Obdemex.Models.BeatMusic;

/// <summary>
/// Lightweight deterministic media attraction evidence for BeatMusic role planning.
/// </summary>
public sealed record BeatMusicMediaEvidenceSummary(
    string SourcePath,
    string Kind,
    double VisualStrength,
    double DropSuitability,
    double HookSuitability,
    double EndHitSuitability,
    double MotionPotential,
    double FlashRisk,
    double TextSafe,
    double SubjectFocus,
    string SuggestedRole,
    double AnchorX,
    double AnchorY,
    string DisplayName,
    bool HasUsableEvidence,
    string Reason)
{
    public double ClipDurationSeconds { get; init; }

    public double ClipMotionIntensity { get; init; }

    public double ClipActionPeakSeconds { get; init; }

    public double ClipActionPeakStrength { get; init; }

    public double BestSourceWindowStartSeconds { get; init; }

    public double BestSourceWindowEndSeconds { get; init; }

    public double DropAlignmentConfidence { get; init; }

    public double TrimSafetyScore { get; init; }

    public double LoopSafetyScore { get; init; }

    public bool IsClipLike => Kind.Equals("Video", StringComparison.OrdinalIgnoreCase) || Kind.Equals("Clip", StringComparison.OrdinalIgnoreCase);

    public double ScoreForRole(string role)
    {
        // Null or blank roles become empty and fall to the default arm; trimming and lowercasing
        // lets " Hook " match "hook".
        var normalized = string.IsNullOrWhiteSpace(role) ? string.Empty : role.Trim().ToLowerInvariant();
        // Confidence is floored at 0.55, so intensity 0.8, peak 0.6 and confidence 0.3 give 0.8 ×
        // 0.55 = 0.44.
        var motionActionScore = Math.Max(ClipMotionIntensity, ClipActionPeakStrength) * Math.Max(0.55, DropAlignmentConfidence);
        // Unmatched roles use VisualStrength, or for clip-like media 75% of ClipMotionIntensity
        // when that is larger.
        return normalized switch
        {
            "hook" => Math.Max(HookSuitability, VisualStrength * 0.85),
            "drop" => Math.Max(Math.Max(DropSuitability, motionActionScore), Math.Max(MotionPotential, VisualStrength * 0.9)),
            "endhit" or "end hit" => Math.Max(EndHitSuitability, VisualStrength * 0.8),
            "recovery" => Math.Max(TextSafe, VisualStrength * 0.7),
            "build" => Math.Max(Math.Max(TextSafe, HookSuitability * 0.75), VisualStrength * 0.65),
            _ => Math.Max(VisualStrength, IsClipLike ? ClipMotionIntensity * 0.75 : 0),
        };
    }
}

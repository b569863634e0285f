using System;

namespace RalmeDor.Core.Obdemex.Models.BeatMusic;

/// <summary>
/// A source moment the beat brain may place on a slot: its window in the source, role scores,
/// risks, anchor and semantic scores.
/// </summary>
public sealed class BeatMusicMomentCandidate
{
    public string CandidateId { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public double SourceStartSeconds { get; set; }
    public double SourceEndSeconds { get; set; }
    public double BaseScore { get; set; }
    public double ActionScore { get; set; }
    public double DropScore { get; set; }
    public double HookScore { get; set; }
    public double EndHitScore { get; set; }
    public double LoopRisk { get; set; }
    public double FlashRisk { get; set; }
    public double AnchorX { get; set; } = 0.5;
    public double AnchorY { get; set; } = 0.5;
    public double MotionIntensity { get; set; }
    public double ActionPeakSeconds { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string SemanticKey { get; set; } = string.Empty;
    public string SemanticBundle { get; set; } = string.Empty;
    public string SemanticReason { get; set; } = string.Empty;
    public double SemanticImpactScore { get; set; }
    public double SemanticActionScore { get; set; }
    public double SemanticSubjectScore { get; set; }
    public double SemanticBoringScore { get; set; }
    public double SemanticConfidence { get; set; }
    public bool SemanticModelBacked { get; set; }

    /// <summary>
    /// The score that fits the slot's role (hook, drop, end hit); other roles use the base score
    /// or, for motion, the action score. Role names ignore case and surrounding spaces.
    /// </summary>
    public double ScoreForRole(string role)
    {
        var normalized = string.IsNullOrWhiteSpace(role) ? string.Empty : role.Trim().ToLowerInvariant();
        return normalized switch
        {
            "hook" => Math.Max(HookScore, BaseScore * 0.85),
            "drop" => Math.Max(DropScore, ActionScore),
            "endhit" or "end hit" => Math.Max(EndHitScore, BaseScore * 0.8),
            _ => Math.Max(BaseScore, ActionScore * 0.75),
        };
    }
}

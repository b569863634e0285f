using System.IO;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic.Brain;

/// <summary>
/// Gives every candidate its semantic scores (impact, action, subject, boring) from the card's
/// media evidence and the candidate's own scores. No model runs here, so nothing is marked
/// model-backed.
/// </summary>
internal static class BeatMusicSemanticMomentJudge
{
    public static BeatMusicSemanticJudgeSummary Score(BeatMusicCardData data, IReadOnlyList<BeatMusicMomentCandidate> candidates)
    {
        // CandidateCount is 0 for a null list, and the summary is returned with nothing else set.
        var summary = new BeatMusicSemanticJudgeSummary { CandidateCount = candidates?.Count ?? 0 };
        if (candidates is null || candidates.Count == 0)
        {
            return summary;
        }

        BeatMusicMomentCandidate? best = null;
        foreach (var candidate in candidates)
        {
            var evidence = data?.MediaEvidence?.FirstOrDefault(x => string.Equals(x.SourcePath, candidate.SourcePath, StringComparison.OrdinalIgnoreCase));
            var subject = evidence?.SubjectFocus ?? 0.5;
            // Without evidence the candidate's own base score stands in for visual strength.
            var visual = evidence?.VisualStrength ?? candidate.BaseScore;
            // The weights add up to 1, so inputs in 0–1 stay in 0–1 without the clamp.
            candidate.SemanticImpactScore = Math.Clamp(candidate.DropScore * 0.45 + candidate.ActionScore * 0.35 + visual * 0.20, 0, 1);
            candidate.SemanticActionScore = Math.Clamp(candidate.ActionScore * 0.70 + candidate.MotionIntensity * 0.30, 0, 1);
            candidate.SemanticSubjectScore = Math.Clamp(subject * 0.70 + candidate.HookScore * 0.30, 0, 1);
            // Example: impact 0.5, action 0.3, visual 0.7 gives boring 0.3.
            candidate.SemanticBoringScore = Math.Clamp(1 - Math.Max(candidate.SemanticImpactScore, Math.Max(candidate.SemanticActionScore, visual)), 0, 1);
            candidate.SemanticConfidence = evidence is { HasUsableEvidence: true } ? 0.6 : 0.3;
            candidate.SemanticModelBacked = false;
            candidate.SemanticBundle = candidate.Kind;
            candidate.SemanticKey = Path.GetFileNameWithoutExtension(candidate.SourcePath) + "@" + candidate.SourceStartSeconds.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            candidate.SemanticReason = $"impact={candidate.SemanticImpactScore:0.00}; action={candidate.SemanticActionScore:0.00}; subject={candidate.SemanticSubjectScore:0.00}; boring={candidate.SemanticBoringScore:0.00}";

            if (evidence is { HasUsableEvidence: true }) summary.SemanticCandidateCount++;
            // A candidate can count as both high-impact and boring only when its inputs lie
            // outside 0–1.
            if (candidate.SemanticImpactScore >= 0.68) summary.HighImpactCount++;
            if (candidate.SemanticBoringScore >= 0.62) summary.BoringCount++;
            // Strictly greater, so among tied candidates the first keeps the best key.
            if (best is null || candidate.SemanticImpactScore > best.SemanticImpactScore) best = candidate;
        }

        summary.BestSemanticKey = best?.SemanticKey ?? string.Empty;
        return summary;
    }
}

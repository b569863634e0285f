/*
 * Settable counters and a best key from one semantic judging pass over candidates, which ToString
 * joins into a single summary line.
 */
namespace RalmeDor.App.Features.BeatMusic.Brain;

internal sealed class BeatMusicSemanticJudgeSummary
{
    public int CandidateCount { get; set; }
    public int ModelAttemptCount { get; set; }
    public int ModelSuccessCount { get; set; }
    public int ModelBackedCount { get; set; }
    public int SemanticCandidateCount { get; set; }
    public int HighImpactCount { get; set; }
    public int BoringCount { get; set; }
    public string BestSemanticKey { get; set; } = string.Empty;

    /// <summary>
    /// Shows each subset over its total, so SemanticCandidateCount 3 and CandidateCount 10 print
    /// candidates=3/10; ModelSuccessCount is not printed.
    /// </summary>
    public override string ToString() =>
        $"semantic candidates={SemanticCandidateCount}/{CandidateCount}, model={ModelBackedCount}/{ModelAttemptCount}, highImpact={HighImpactCount}, boring={BoringCount}, best={BestSemanticKey}";
}

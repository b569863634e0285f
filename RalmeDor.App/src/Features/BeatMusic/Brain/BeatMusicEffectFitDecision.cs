/*
 * Records pairing an effect's fit score with scene support and quota penalty, plus the decision
 * built from them.
 */
namespace RalmeDor.App.Features.BeatMusic.Brain;

internal sealed record BeatMusicEffectFitDecision(
    string Name,
    string Family,
    double FitScore,
    double SceneSupportScore,
    double QuotaPenalty,
    double Intensity,
    string Reason,
    bool Suppressed)
{
    /// <summary>
    /// Suppressed decision keeping only the fit score and reason; name and family are empty, other
    /// scores zero.
    /// </summary>
    public static BeatMusicEffectFitDecision Skip(double fitScore, string reason)
    {
        return new BeatMusicEffectFitDecision(
            string.Empty,
            string.Empty,
            fitScore,
            0d,
            0d,
            0d,
            reason,
            Suppressed: true);
    }
}

internal sealed record BeatMusicEffectFitScore(
    string Name,
    string EffectId,
    string Family,
    double Score,
    double SceneSupportScore,
    double QuotaPenalty);

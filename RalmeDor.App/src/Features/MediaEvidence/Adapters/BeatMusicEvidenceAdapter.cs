/*
 * Chooses a role label (Drop, Hook or End hit) for a media item from its evidence scores and
 * optional video action peaks, and builds the matching one-line reason text.
 */
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence.Adapters;

internal sealed class BeatMusicEvidenceAdapter
{
    private static string ResolveRole(MediaEvidenceSourceKind kind, MediaEvidenceScores scores, VideoEvidenceProfile? video)
    {
        // Strength of the strongest action peak, or 0 when there is no video profile or its peak
        // list is empty.
        double bestAction = video?.ActionPeaks.OrderByDescending(x => x.Strength).FirstOrDefault()?.Strength ?? 0.0;
        if (kind == MediaEvidenceSourceKind.ImageAnimated && Math.Max(scores.MotionPotentialScore, bestAction) >= 0.48)
            return "Drop";
        // Ties go to Drop first, then Hook: drop 0.5, hook 0.5, end hit 0.3 gives Drop.
        if (scores.DropSuitabilityScore >= Math.Max(scores.HookSuitabilityScore, scores.EndHitSuitabilityScore))
            return "Drop";
        if (scores.HookSuitabilityScore >= scores.EndHitSuitabilityScore)
            return "Hook";
        return "End hit";
    }

    private static string BuildReason(string role, bool usable, MediaEvidenceScores scores, VideoEvidenceProfile? video, VideoActionPeak? peak)
    {
        // Unusable evidence always gets the fallback text, whatever the role or scores.
        if (!usable)
            return "Fallback evidence; file will keep import-order priority.";
        if (video is not null && peak is not null)
        {
            return $"{role}: motion {video.MotionIntensity:0.00}, action peak {peak.TimeSeconds:0.00}s / {peak.Strength:0.00}, drop {scores.DropSuitabilityScore:0.00}, shared targets ready.";
        }

        return $"{role}: visual {scores.VisualStrengthScore:0.00}, drop {scores.DropSuitabilityScore:0.00}, hook {scores.HookSuitabilityScore:0.00}.";
    }
}

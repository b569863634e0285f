/*
 * Bridges the shared media evidence layer and the Story analysis in both directions. Outward, one
 * adapter returns the shared visual map, or a placeholder, and flattens shared scores plus the
 * best target and best event into a prefixed hint dictionary. Inward, a static adapter converts a
 * Story visual-detection snapshot into a shared target evidence profile. It keeps the most
 * confident candidates and maps their kinds onto the shared kind set.
 */
using RalmeDor.Core.Obdemex.MicroAnimation.Detection;
using RalmeDor.Core.Obdemex.Vision;
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence.Adapters;

/// <summary>
/// Small adapter that exposes the shared media evidence layer to the Story analysis as visual evidence and hints.
/// </summary>
internal sealed class StoryEvidenceAdapter
{
    public VisualEvidenceMap ToVisualEvidence(MediaEvidenceMap? evidence)
    {
        // Uses the same placeholder as Scene Director's adapter but sets no node index or key.
        return evidence?.Visual ?? new VisualEvidenceMap
        {
            FullFrame = VisualEvidenceSnapshot.Empty("MissingSharedEvidence"),
            Summary = "Shared evidence unavailable."
        };
    }

    public void AddStoryHints(MediaEvidenceMap? evidence, IDictionary<string, double> hints, string prefix)
    {
        // A null map or null dictionary leaves the hints unchanged.
        if (evidence is null || hints is null) return;
        evidence.Visual?.AddGlobalHints(hints, prefix);
        // Blank prefixes become "media"; otherwise outer spaces and trailing dots are removed, so
        // " story.. " gives keys like "story.shared.visualStrength".
        var safePrefix = string.IsNullOrWhiteSpace(prefix) ? "media" : prefix.Trim().TrimEnd('.');
        // The indexer overwrites any existing value under the same key instead of throwing.
        hints[$"{safePrefix}.shared.visualStrength"] = evidence.Scores.VisualStrengthScore;
        hints[$"{safePrefix}.shared.hookSuitability"] = evidence.Scores.HookSuitabilityScore;
        hints[$"{safePrefix}.shared.textSafe"] = evidence.Scores.TextSafeScore;
        var target = evidence.TargetEvidence?.BestTarget();
        // Target and event keys are written only when a best item exists; otherwise they are left
        // untouched.
        if (target is not null)
        {
            hints[$"{safePrefix}.shared.target.confidence"] = target.Confidence;
            hints[$"{safePrefix}.shared.target.strength"] = target.Strength;
            hints[$"{safePrefix}.shared.target.x"] = target.XNorm;
            hints[$"{safePrefix}.shared.target.y"] = target.YNorm;
            hints[$"{safePrefix}.shared.target.radius"] = target.RadiusNorm;
        }
        var evt = evidence.TargetEvidence?.BestEvent();
        if (evt is not null)
        {
            hints[$"{safePrefix}.shared.event.confidence"] = evt.Confidence;
            hints[$"{safePrefix}.shared.event.strength"] = evt.Strength;
            hints[$"{safePrefix}.shared.event.time"] = evt.TimeSeconds;
        }
    }
}

internal static class StoryVisualTargetEvidenceAdapter
{
    public static MediaTargetEvidenceProfile FromSnapshot(VisualTargetDetectionSnapshot? snapshot)
    {
        var profile = new MediaTargetEvidenceProfile();
        // A null or empty snapshot still returns a profile, carrying a diagnostic and no targets.
        if (snapshot is null || snapshot.Candidates.Count == 0)
        {
            profile.Diagnostics.Add("Story visual shared target bridge: no candidates.");
            return profile;
        }
        // At most 24 candidates, highest confidence first. The diagnostic below reports the full
        // candidate count, so 30 candidates yield 24 targets and a message saying 30.
        foreach (var candidate in snapshot.Candidates.OrderByDescending(x => x.Confidence).Take(24))
        {
            profile.Targets.Add(new MediaTargetEvidence
            {
                Kind = MapKind(candidate.Kind),
                SourceKind = MediaTargetEvidenceSourceKind.Fallback,
                SourceSystem = string.IsNullOrWhiteSpace(candidate.SourceProvider) ? "VisualTargetProviderChain" : candidate.SourceProvider,
                Label = candidate.Kind.ToString(),
                XNorm = candidate.CenterX,
                YNorm = candidate.CenterY,
                WidthNorm = candidate.Width,
                HeightNorm = candidate.Height,
                RadiusNorm = candidate.Radius,
                Strength = candidate.Confidence,
                Confidence = candidate.Confidence,
                TemporalStability = 0.86,
                IsFallback = candidate.IsHeuristic,
                Reason = candidate.BuildSummary(),
                Tags = new List<string> { "story", candidate.Kind.ToString() }
            });
        }
        profile.Diagnostics.Add($"Story visual shared target bridge: {snapshot.Candidates.Count} candidate(s) from {snapshot.SourceLabel}.");
        return profile.Normalize();
    }

    /// <summary>
    /// Hand and Wrist both become Hands; any kind not listed becomes the generic Region.
    /// </summary>
    private static MediaTargetEvidenceKind MapKind(VisualTargetKind kind) => kind switch
    {
        VisualTargetKind.Face => MediaTargetEvidenceKind.Face,
        VisualTargetKind.Mouth => MediaTargetEvidenceKind.FaceMouth,
        VisualTargetKind.Eyes => MediaTargetEvidenceKind.FaceEyes,
        VisualTargetKind.Reflection => MediaTargetEvidenceKind.Reflection,
        VisualTargetKind.Light => MediaTargetEvidenceKind.Light,
        VisualTargetKind.Window => MediaTargetEvidenceKind.Window,
        VisualTargetKind.Hand or VisualTargetKind.Wrist => MediaTargetEvidenceKind.Hands,
        VisualTargetKind.Fingers => MediaTargetEvidenceKind.Fingertips,
        _ => MediaTargetEvidenceKind.Region
    };
}

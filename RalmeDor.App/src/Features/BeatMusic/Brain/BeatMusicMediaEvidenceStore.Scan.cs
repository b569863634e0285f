using System.IO;
using RalmeDor.App.Features.MediaEvidence;
using RalmeDor.Core.Media.Evidence;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic.Brain;

internal static partial class BeatMusicMediaEvidenceStore
{
    public static void Refresh(BeatMusicCardData data, bool forceScan)
    {
        data.EnsureDefaults();
        // Clips and images are merged, blank entries removed and case-insensitive duplicates
        // dropped. A path in both lists appears once and is classed as a clip.
        var paths = data.ClipPaths.Concat(data.ImagePaths)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Evidence for paths no longer on the card is dropped. Duplicate entries keep the first.
        var existing = (data.MediaEvidence ?? new List<BeatMusicMediaEvidenceSummary>())
            .Where(x => paths.Contains(x.SourcePath, StringComparer.OrdinalIgnoreCase))
            .GroupBy(x => x.SourcePath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var updated = new List<BeatMusicMediaEvidenceSummary>(paths.Count);
        foreach (var path in paths)
        {
            // Without forceScan only paths without evidence are analysed, so a normal refresh
            // rescans nothing already known.
            if (!forceScan && existing.TryGetValue(path, out var known))
            {
                updated.Add(known);
                continue;
            }

            var kind = data.ClipPaths.Contains(path, StringComparer.OrdinalIgnoreCase) ? "Clip" : "Image";
            updated.Add(ToSummary(SharedMediaEvidenceResolver.Shared.AnalyzeMedia(path, 0, null, forceScan), kind));
        }

        // The list is replaced whole and follows the order of the clip and image paths.
        data.MediaEvidence = updated;
        var usable = updated.Count(x => x.HasUsableEvidence);
        // Example: "Media evidence: 2/3 file(s) scanned." counts files that did not fall back.
        data.LastEvidenceSummary = updated.Count == 0
            ? "No media evidence yet."
            : $"Media evidence: {usable}/{updated.Count} file(s) scanned.";
    }

    private static BeatMusicMediaEvidenceSummary ToSummary(MediaEvidenceMap map, string kind)
    {
        var scores = map.Scores;
        var video = map.Video;
        var peak = video?.ActionPeaks.OrderByDescending(x => x.Strength).FirstOrDefault();
        var usable = !map.Diagnostics.FallbackUsed;
        // Drop wins ties with both others, and Hook wins a tie with End hit. Example: drop 0.6,
        // hook 0.6, end 0.3 gives Drop.
        var role = scores.DropSuitabilityScore >= Math.Max(scores.HookSuitabilityScore, scores.EndHitSuitabilityScore)
            ? "Drop"
            : scores.HookSuitabilityScore >= scores.EndHitSuitabilityScore ? "Hook" : "End hit";
        return new BeatMusicMediaEvidenceSummary(
            map.SourcePath,
            kind,
            scores.VisualStrengthScore,
            scores.DropSuitabilityScore,
            scores.HookSuitabilityScore,
            scores.EndHitSuitabilityScore,
            scores.MotionPotentialScore,
            scores.FlashRiskScore,
            scores.TextSafeScore,
            scores.SubjectFocusScore,
            role,
            scores.RecommendedAnchorX,
            scores.RecommendedAnchorY,
            Path.GetFileName(map.SourcePath),
            usable,
            usable ? $"{role}: visual {scores.VisualStrengthScore:0.00}, drop {scores.DropSuitabilityScore:0.00}" : "Fallback evidence: " + map.Diagnostics.FallbackReason)
        {
            ClipDurationSeconds = map.Probe.DurationSeconds,
            ClipMotionIntensity = video?.MotionIntensity ?? 0,
            ClipActionPeakSeconds = peak?.TimeSeconds ?? 0,
            ClipActionPeakStrength = peak?.Strength ?? 0
        };
    }
}

using System.Globalization;
using System.IO;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic.Brain;

/// <summary>
/// Cuts the card's clips into overlapping source windows and adds one candidate per image, each
/// scored from the card's media evidence (neutral scores where a file has none).
/// </summary>
internal static class BeatMusicMomentCandidatePool
{
    private const int MaxWindowsPerClip = 24;

    public static List<BeatMusicMomentCandidate> Build(BeatMusicCardData data, double duration)
    {
        var result = new List<BeatMusicMomentCandidate>();
        if (data is null)
        {
            return result;
        }

        // A window is about a fifth of the short, held to 1.2–4 s; windows overlap by half.
        var windowLength = Math.Clamp(Math.Max(1, duration) / 5.0, 1.2, 4.0);
        foreach (var path in (data.ClipPaths ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var evidence = FindEvidence(data, path);
            var clipDuration = BeatMusicMediaInfoCache.GetVideoDurationSeconds(path);
            // An unknown duration falls back to the evidence duration, then to the larger of the
            // window length and the short's duration.
            if (clipDuration <= 0.1)
            {
                clipDuration = evidence?.ClipDurationSeconds > 0.1 ? evidence.ClipDurationSeconds : Math.Max(windowLength, duration);
            }

            // A clip shorter than a window gets one window covering the whole clip.
            var length = Math.Min(windowLength, clipDuration);
            var step = Math.Max(0.25, length * 0.5);
            var count = 0;
            // The 1 ms slack lets the last window end exactly at the clip end despite rounding.
            // Example: a 10 s clip with 2.4 s windows and a 1.2 s step starts at 0–7.2, giving 7
            // windows. Long clips stop after 24 windows.
            for (var start = 0.0; start + length <= clipDuration + 0.001 && count < MaxWindowsPerClip; start += step, count++)
            {
                result.Add(CreateClipCandidate(path, evidence, start, start + length, clipDuration, windowLength));
            }
        }

        // Each image gets a single candidate one window long. Its action score is motion potential
        // scaled by 0.6, and it has no loop risk.
        foreach (var path in (data.ImagePaths ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var evidence = FindEvidence(data, path);
            result.Add(new BeatMusicMomentCandidate
            {
                CandidateId = "image_" + StableId(path, 0),
                SourcePath = path,
                Kind = "Image",
                SourceStartSeconds = 0,
                SourceEndSeconds = Math.Round(windowLength, 3),
                BaseScore = evidence?.VisualStrength ?? 0.5,
                ActionScore = (evidence?.MotionPotential ?? 0.25) * 0.6,
                DropScore = evidence?.DropSuitability ?? 0.4,
                HookScore = evidence?.HookSuitability ?? 0.5,
                EndHitScore = evidence?.EndHitSuitability ?? 0.5,
                LoopRisk = 0,
                FlashRisk = evidence?.FlashRisk ?? 0.2,
                AnchorX = evidence?.AnchorX ?? 0.5,
                AnchorY = evidence?.AnchorY ?? 0.5,
                MotionIntensity = 0,
                Reason = evidence is { HasUsableEvidence: true } ? "Image evidence: " + evidence.Reason : "Image without evidence; neutral scores."
            });
        }

        return result;
    }

    private static BeatMusicMomentCandidate CreateClipCandidate(
        string path,
        BeatMusicMediaEvidenceSummary? evidence,
        double start,
        double end,
        double clipDuration,
        double wantedLength)
    {
        // A clip without evidence gets a middle motion value of 0.5.
        var motion = evidence is null ? 0.5 : Math.Max(evidence.ClipMotionIntensity, evidence.MotionPotential);
        var peak = evidence?.ClipActionPeakSeconds ?? 0;
        // A window holding the clip's action peak gets the peak's strength as extra action and drop
        // weight; the best source window from evidence gets a smaller lift.
        var holdsPeak = peak > 0.05 && peak >= start && peak <= end;
        var inBestWindow = evidence is not null && evidence.BestSourceWindowEndSeconds > evidence.BestSourceWindowStartSeconds &&
                           start < evidence.BestSourceWindowEndSeconds && end > evidence.BestSourceWindowStartSeconds;
        // At least 0.15. Example: peak strength 0.8 gives 0.28.
        var peakBoost = holdsPeak ? Math.Max(0.15, (evidence?.ClipActionPeakStrength ?? 0) * 0.35) : 0;
        var windowBoost = inBestWindow ? 0.08 : 0;
        // Clips shorter than the wanted window must loop, and windows touching the clip end risk
        // a frozen last frame.
        var shortfall = wantedLength > 0 ? Math.Clamp(1 - clipDuration / wantedLength, 0, 1) : 0;
        var tailRisk = end >= clipDuration - 0.05 ? 0.12 : 0;
        // Missing or zero loop safety is taken as 0.75, which adds 0.25 loop risk.
        var loopSafety = evidence?.LoopSafetyScore > 0 ? evidence.LoopSafetyScore : 0.75;
        return new BeatMusicMomentCandidate
        {
            CandidateId = "clip_" + StableId(path, start),
            SourcePath = path,
            Kind = "Clip",
            SourceStartSeconds = Math.Round(start, 3),
            SourceEndSeconds = Math.Round(end, 3),
            BaseScore = Math.Clamp((evidence?.VisualStrength ?? 0.5) + windowBoost, 0, 1),
            ActionScore = Math.Clamp(motion + peakBoost, 0, 1),
            DropScore = Math.Clamp((evidence?.DropSuitability ?? 0.5) * 0.7 + peakBoost + windowBoost, 0, 1),
            HookScore = Math.Clamp((evidence?.HookSuitability ?? 0.5) + (start < 0.5 ? 0.05 : 0), 0, 1),
            EndHitScore = Math.Clamp((evidence?.EndHitSuitability ?? 0.5) + peakBoost * 0.5, 0, 1),
            LoopRisk = Math.Clamp(Math.Max(shortfall, 1 - loopSafety) + tailRisk, 0, 1),
            FlashRisk = evidence?.FlashRisk ?? 0.2,
            AnchorX = evidence?.AnchorX ?? 0.5,
            AnchorY = evidence?.AnchorY ?? 0.5,
            MotionIntensity = motion,
            ActionPeakSeconds = holdsPeak ? peak : 0,
            Reason = string.Create(CultureInfo.InvariantCulture, $"window={start:0.00}-{end:0.00}; clip={clipDuration:0.00}; peak={(holdsPeak ? "yes" : "no")}; evidence={(evidence is { HasUsableEvidence: true } ? "yes" : "no")}")
        };
    }

    private static BeatMusicMediaEvidenceSummary? FindEvidence(BeatMusicCardData data, string path)
        => data.MediaEvidence?.FirstOrDefault(x => string.Equals(x.SourcePath, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Built only from the lowercased file name and the start in whole milliseconds. The id stays
    /// the same across runs, unlike string.GetHashCode, and across folder moves. Example: start 1.2
    /// adds 1200.
    /// </summary>
    private static string StableId(string path, double start)
    {
        unchecked
        {
            var hash = 17;
            foreach (var ch in Path.GetFileName(path).ToLowerInvariant())
            {
                hash = hash * 31 + ch;
            }
            return ((uint)(hash * 31 + (int)Math.Round(start * 1000))).ToString("x", CultureInfo.InvariantCulture);
        }
    }
}

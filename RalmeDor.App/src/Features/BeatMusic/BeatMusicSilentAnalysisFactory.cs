/*
 * Synthesizes a beat analysis without reading audio. It lays out a fixed 120 BPM grid and snaps
 * drop and high-energy markers to the beat nearest fixed fractions of the duration.
 */
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicSilentAnalysisFactory
{
    public static BeatMusicAnalysisResult Create(BeatMusicCardData data, double durationSeconds)
    {
        // Durations of 0.1 s or less fall back to the card's target short duration, and the result
        // is held to 1–60 s.
        var duration = Math.Clamp(durationSeconds <= .1 ? data.TargetShortDurationSeconds : durationSeconds, 1, 60);
        const int bpm = 120;
        var step = 60.0 / bpm;
        var beats = new List<double>();
        // Beats start at 0.35 s and repeat every 0.5 s: a 10 s clip gives 20 beats, from 0.35 to
        // 9.85.
        for (var t = .35; t < duration; t += step) beats.Add(Math.Round(t, 3));

        // Markers within 0.05 s of either end are dropped and duplicates merged. For a 1 s clip
        // the three drop fractions snap to 0.35, 0.85 and 0.85, leaving two drops.
        var drops = new[] { .42, .68, .86 }
            .Select(r => Nearest(beats, duration * r))
            .Where(t => t > .05 && t < duration - .05)
            .Distinct()
            .ToList();

        var highEnergy = new[] { .22, .42, .55, .74, .9 }
            .Select(r => Nearest(beats, duration * r))
            .Where(t => t > .05 && t < duration - .05)
            .Distinct()
            .ToList();

        return new BeatMusicAnalysisResult
        {
            Bpm = bpm,
            StrongBeatCount = beats.Count,
            DropCount = drops.Count,
            DurationSeconds = duration,
            BeatMarkersSeconds = beats,
            DropMarkersSeconds = drops,
            HighEnergyMarkersSeconds = highEnergy
        };
    }

    private static double Nearest(IReadOnlyList<double> values, double target) => values.Count == 0 ? Math.Round(target, 3) : values.OrderBy(x => Math.Abs(x - target)).First();
}

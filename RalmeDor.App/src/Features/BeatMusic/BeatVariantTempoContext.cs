/*
 * Sorts a track's tempo into a slow, medium or fast band, using beat timestamps and an optional
 * detected BPM. Resolve cleans the beats, takes their median spacing, picks a BPM and builds the
 * record with rounded values.
 */
namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Tempo context for beat-music variants: band, effective BPM, and measured beat spacing.
/// </summary>
internal sealed record BeatVariantTempoContext(
    BeatVariantTempoBand Band,
    double EffectiveBpm,
    double MedianBeatGapSeconds,
    int BeatCount,
    string Label)
{
    public bool IsSlow => Band == BeatVariantTempoBand.Slow;

    public bool IsFast => Band == BeatVariantTempoBand.Fast;

    public static BeatVariantTempoContext Resolve(
        RalmeDor.Core.Obdemex.Models.BeatMusic.BeatMusicCardData? data,
        double durationSeconds,
        IReadOnlyList<double> beats)
    {
        // Beats within 0.05 s of either end are dropped, and Math.Max keeps the upper bound
        // positive for very short or zero durations.
        var sorted = (beats ?? Array.Empty<double>())
            .Where(x => x > 0.05 && x < Math.Max(0.06, durationSeconds - 0.05))
            .OrderBy(x => x)
            .ToList();

        double medianGap = 0;
        if (sorted.Count >= 2)
        {
            var gaps = sorted.Zip(sorted.Skip(1), (a, b) => Math.Max(0.01, b - a))
                .OrderBy(x => x)
                .ToList();
            // For an even count this takes the upper middle gap: gaps 0.4, 0.5, 0.6 and 0.7 give
            // 0.6.
            medianGap = gaps[gaps.Count / 2];
        }

        var effectiveBpm = medianGap > 0 ? 60.0 / medianGap : 0.0;
        // A positive detected BPM wins over the measured one.
        var rawBpm = data?.DetectedBpm is { } d && d > 0 ? d : effectiveBpm;
        if (rawBpm <= 0)
            rawBpm = 128;

        // Slow is tested first, so a 0.62 s gap gives Slow even at 140 BPM.
        var band = rawBpm < 96 || medianGap >= 0.62
            ? BeatVariantTempoBand.Slow
            : rawBpm >= 136 || (medianGap is > 0 and <= 0.43)
                ? BeatVariantTempoBand.Fast
                : BeatVariantTempoBand.Medium;

        var label = band switch
        {
            BeatVariantTempoBand.Slow => "Slow",
            BeatVariantTempoBand.Fast => "Fast",
            _ => "Medium"
        };

        return new BeatVariantTempoContext(
            band,
            Math.Round(rawBpm, 2),
            Math.Round(medianGap, 3),
            sorted.Count,
            label);
    }
}

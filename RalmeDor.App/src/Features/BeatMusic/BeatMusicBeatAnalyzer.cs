/*
 * Estimates tempo plus beat, drop and high-energy markers for an audio file. It reduces decoded
 * samples to one RMS energy value per buffer read, keeps spaced local maxima above a threshold as
 * beats, and takes the median gap between beats as BPM. Analyze reads energy once and hands it to
 * DetectPeaks and PickHighEnergyWindows. Missing files, decode exceptions and fewer than 8 energy
 * values fall back to a synthetic 128 BPM grid from BuildEvenPeaks.
 */
using System.IO;
using NAudio.Wave;
using Serilog;

namespace RalmeDor.App.Features.BeatMusic;

public static class BeatMusicBeatAnalyzer
{
    public static BeatMusicAnalysisResult Analyze(string audioPath, double fallbackDurationSeconds)
    {
        if (string.IsNullOrWhiteSpace(audioPath) || !File.Exists(audioPath))
        {
            // A missing path gets a grid at least 12 seconds long, whatever fallback duration is
            // passed.
            return CreateFallback(Math.Max(12d, fallbackDurationSeconds));
        }

        try
        {
            using var reader = new AudioFileReader(audioPath);
            var duration = Math.Max(1d, reader.TotalTime.TotalSeconds);
            // Only the first 240 seconds are analysed, but DurationSeconds still reports the full
            // length.
            var energy = ReadEnergy(reader, Math.Min(duration, 240d));
            if (energy.Count < 8)
            {
                return CreateFallback(duration);
            }

            // One bucket is one 2048-value read of interleaved samples, e.g. 44100 Hz stereo gives
            // 2048 / 88200 ≈ 0.0232 s.
            var secondsPerBucket = 2048d / Math.Max(1, reader.WaveFormat.SampleRate * reader.WaveFormat.Channels);
            var peaks = DetectPeaks(energy, secondsPerBucket);
            var bpm = EstimateBpm(peaks);
            var drops = peaks.Where(p => p.IsDrop).OrderByDescending(p => p.Value).ToList();
            return new BeatMusicAnalysisResult
            {
                Bpm = bpm,
                StrongBeatCount = Math.Max(1, peaks.Count),
                DropCount = Math.Max(1, Math.Min(8, drops.Count)),
                DurationSeconds = duration,
                BeatMarkersSeconds = peaks.Select(p => p.TimeSeconds).ToList(),
                DropMarkersSeconds = drops.Select(p => p.TimeSeconds).Take(16).ToList(),
                HighEnergyMarkersSeconds = PickHighEnergyWindows(energy, secondsPerBucket).Take(16).ToList()
            };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[BEAT_CARD_ANALYZE_FALLBACK] Path={Path}", audioPath);
            return CreateFallback(Math.Max(12d, fallbackDurationSeconds));
        }
    }

    private static List<double> ReadEnergy(AudioFileReader reader, double maxSeconds)
    {
        var buffer = new float[2048];
        var values = new List<double>();
        // Counts interleaved values across all channels, matching what Read returns.
        var maxSamples = (long)(reader.WaveFormat.SampleRate * reader.WaveFormat.Channels * maxSeconds);
        long read = 0;
        while (read < maxSamples)
        {
            var count = reader.Read(buffer.AsSpan(0, buffer.Length));
            if (count <= 0)
            {
                break;
            }
            double sum = 0;
            for (var i = 0; i < count; i++)
            {
                sum += buffer[i] * buffer[i];
            }
            // The break above ensures count is positive, so the division is defined.
            values.Add(Math.Sqrt(sum / count));
            read += count;
        }

        return values;
    }

    private static List<Peak> DetectPeaks(IReadOnlyList<double> energy, double secondsPerBucket)
    {
        var average = energy.Average();
        var max = energy.Max();
        // E.g. average 0.1 and max 0.5 give max(0.138, 0.16) = 0.16.
        var threshold = Math.Max(average * 1.38, max * 0.32);
        // Spacing of about 0.22 s: at 0.0232 s per bucket, 0.22 / 0.0232 ≈ 9.5 rounds to 9
        // buckets.
        var minDistance = Math.Max(2, (int)Math.Round(0.22 / secondsPerBucket));
        var peaks = new List<Peak>();
        // Starting one spacing back lets bucket 1 pass the distance check.
        var last = -minDistance;
        for (var i = 1; i < energy.Count - 1; i++)
        {
            if (i - last < minDistance)
            {
                continue;
            }

            var value = energy[i];
            // Equal neighbours still qualify, and the spacing rule then drops the following equal
            // bucket.
            if (value < threshold || value < energy[i - 1] || value < energy[i + 1])
            {
                continue;
            }

            // A peak counts as a drop above 1.9× the average or 0.72× the maximum.
            peaks.Add(new Peak(i * secondsPerBucket, value, value > average * 1.9 || value > max * 0.72));
            last = i;
        }

        // With no qualifying peak, an even 128 BPM grid covers the analysed span.
        return peaks.Count > 0 ? peaks : BuildEvenPeaks(energy.Count * secondsPerBucket);
    }

    private static List<double> PickHighEnergyWindows(IReadOnlyList<double> energy, double secondsPerBucket)
    {
        // Windows span about 8 seconds, at least 8 buckets, and start every third of a window.
        var window = Math.Max(8, (int)Math.Round(8d / secondsPerBucket));
        var candidates = new List<EnergyWindow>();
        for (var index = 0; index < energy.Count; index += Math.Max(1, window / 3))
        {
            // Windows near the end are shorter and average fewer buckets.
            var count = Math.Min(window, energy.Count - index);
            if (count <= 0)
            {
                break;
            }

            double sum = 0;
            for (var j = index; j < index + count; j++)
            {
                sum += energy[j];
            }
            candidates.Add(new EnergyWindow((index + count * 0.5) * secondsPerBucket, sum / count));
        }

        // Rounding t/6 groups centres into slots; e.g. 10 s and 14 s both round to 2, so only the
        // louder one survives.
        return candidates.OrderByDescending(c => c.Score).Select(c => c.CenterSeconds).DistinctBy(t => Math.Round(t / 6d)).ToList();
    }

    private static int EstimateBpm(IReadOnlyList<Peak> peaks)
    {
        if (peaks.Count < 4)
        {
            return 128;
        }

        // Gaps outside 0.18–1.2 s are ignored.
        var intervals = peaks.Zip(peaks.Skip(1), (a, b) => b.TimeSeconds - a.TimeSeconds)
            .Where(g => g is >= 0.18 and <= 1.2)
            .OrderBy(g => g)
            .ToList();
        if (intervals.Count == 0)
        {
            return 128;
        }

        // An even count takes the upper of the two middle gaps.
        var median = intervals[intervals.Count / 2];
        // E.g. a 0.35 s median gives 171.4, rounded to 171; a 1.0 s median gives 60, doubled to
        // 120.
        var bpm = 60d / median;
        while (bpm < 80) bpm *= 2d;
        while (bpm > 180) bpm /= 2d;
        return (int)Math.Round(bpm);
    }

    private static List<Peak> BuildEvenPeaks(double duration)
    {
        var peaks = new List<Peak>();
        // Beats start at 0.5 s and come every 60/128 ≈ 0.469 s.
        for (var t = 0.5; t < duration; t += 60d / 128d)
        {
            // Beats in the first half second of each 8-second cycle are flagged as drops.
            peaks.Add(new Peak(t, 1d, Math.Abs(t % 8d) < 0.5));
        }
        return peaks;
    }

    private static BeatMusicAnalysisResult CreateFallback(double duration)
    {
        var peaks = BuildEvenPeaks(duration);
        var drops = peaks.Where(x => x.IsDrop).Select(x => x.TimeSeconds).ToList();
        return new BeatMusicAnalysisResult
        {
            Bpm = 128,
            StrongBeatCount = Math.Max(1, peaks.Count),
            DropCount = Math.Max(1, drops.Count),
            DurationSeconds = duration,
            BeatMarkersSeconds = peaks.Select(x => x.TimeSeconds).Take(256).ToList(),
            DropMarkersSeconds = drops.Take(16).ToList(),
            HighEnergyMarkersSeconds = drops.DefaultIfEmpty(duration * 0.5).Take(16).ToList()
        };
    }

    private sealed record Peak(double TimeSeconds, double Value, bool IsDrop);
    private sealed record EnergyWindow(double CenterSeconds, double Score);
}

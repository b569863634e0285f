using System.Collections.Concurrent;
using System.IO;
using NAudio.Wave;

namespace RalmeDor.App.Features.SceneDirector.Audio;

/// <summary>
/// Waveform peaks for timeline audio spans, cached per file, file time and peak count. Each
/// peak is the loudest absolute sample of its slice, scaled so the loudest slice is 1. A file
/// that cannot be read gives no peaks.
/// </summary>
public static class SceneDirectorAudioWaveformCache
{
    private static readonly ConcurrentDictionary<string, IReadOnlyList<double>> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<double> GetPeaks(string? path, int peakCount)
    {
        if (string.IsNullOrWhiteSpace(path) || peakCount <= 0 || !File.Exists(path))
        {
            return Array.Empty<double>();
        }

        var key = $"{path}|{File.GetLastWriteTimeUtc(path).Ticks}|{peakCount}";
        return Cache.GetOrAdd(key, _ => ReadPeaks(path, peakCount));
    }

    private static IReadOnlyList<double> ReadPeaks(string path, int peakCount)
    {
        try
        {
            using var reader = new AudioFileReader(path);
            var channels = Math.Max(1, reader.WaveFormat.Channels);
            var totalSamples = reader.Length / Math.Max(1, reader.WaveFormat.BitsPerSample / 8);
            if (totalSamples <= 0)
            {
                return Array.Empty<double>();
            }

            var samplesPerPeak = Math.Max(channels, (long)Math.Ceiling(totalSamples / (double)peakCount));
            var peaks = new double[peakCount];
            var buffer = new float[Math.Max(channels, 4096 - 4096 % channels)];
            long sampleIndex = 0;
            int read;
            while ((read = reader.Read(buffer.AsSpan())) > 0)
            {
                for (var i = 0; i < read; i++, sampleIndex++)
                {
                    var slot = (int)Math.Min(peakCount - 1, sampleIndex / samplesPerPeak);
                    var value = Math.Abs(buffer[i]);
                    if (value > peaks[slot])
                    {
                        peaks[slot] = value;
                    }
                }
            }

            var max = peaks.Max();
            if (max <= 0)
            {
                return peaks;
            }

            for (var i = 0; i < peaks.Length; i++)
            {
                peaks[i] /= max;
            }

            return peaks;
        }
        catch (Exception)
        {
            return Array.Empty<double>();
        }
    }
}

using System.Reflection;
using RalmeDor.App.Features.BeatMusic;

namespace RalmeDor.Tests.BeatMusic;

/// <summary>Calls the beat card's internal static services by name.</summary>
internal static class BeatApp
{
    private static readonly Assembly App = typeof(BeatMusicBeatAnalyzer).Assembly;

    public static object? Call(string typeName, string method, params object?[] args)
    {
        var type = App.GetType("RalmeDor.App.Features.BeatMusic." + typeName, throwOnError: true)!;
        // Matched only by name and argument count; Single throws if no method or more than one
        // matches.
        var candidates = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .Where(m => m.Name == method && m.GetParameters().Length == args.Length)
            .ToList();
        try
        {
            return candidates.Single().Invoke(null, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // Rethrown so callers see the service's own exception, not TargetInvocationException.
            throw ex.InnerException;
        }
    }

    /// <summary>A mono 16-bit WAV with a short full-scale click on every beat.</summary>
    public static string WriteClickTrack(string path, int bpm, double seconds, int sampleRate = 44100)
    {
        // Truncated to a whole sample count; 20 s at 44100 Hz is 882000 samples.
        var samples = (int)(seconds * sampleRate);
        var pcm = new short[samples];
        var step = 60.0 / bpm;
        // Clicks start at 0.25 s and repeat every 60 / bpm seconds: 0.25, 0.75, 1.25 and so on at
        // 120 bpm.
        for (var t = 0.25; t < seconds; t += step)
        {
            var start = (int)(t * sampleRate);
            // Each click is sampleRate / 100 samples, 10 ms, alternating between +30000 and
            // -30000, and is cut off at the end of the track.
            for (var i = 0; i < sampleRate / 100 && start + i < samples; i++)
            {
                pcm[start + i] = (short)(i % 2 == 0 ? 30000 : -30000);
            }
        }

        using var stream = File.Create(path);
        using var w = new BinaryWriter(stream);
        w.Write("RIFF"u8.ToArray());
        // RIFF size is the 36 header bytes after this field plus the data, at 2 bytes per mono
        // 16-bit sample.
        w.Write(36 + samples * 2);
        w.Write("WAVEfmt "u8.ToArray());
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(sampleRate);
        // Byte rate and block align both follow from one channel at 2 bytes per sample.
        w.Write(sampleRate * 2);
        w.Write((short)2);
        w.Write((short)16);
        w.Write("data"u8.ToArray());
        w.Write(samples * 2);
        foreach (var s in pcm) w.Write(s);
        return path;
    }
}

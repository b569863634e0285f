/*
 * Plays one audio clip from a byte array through NAudio. PlayAsync first stops any earlier clip,
 * then picks a WAV or MP3 reader from the header, wraps it in a fade provider and starts a
 * WaveOutEvent. It waits until the fade-out point, starts the fade, and returns once the
 * completion source is set. The output's stopped event and StopNow both set that source, so
 * PlayAsync also completes when StopAsync runs or the token fires. The fields hold state for one
 * clip at a time.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace RalmeDor.App.Audio;

/// <summary>
/// Plays one in-memory audio clip (MP3 or WAV) with a short fade in and fade out.
/// PlaybackStateChanged reports true when sound starts and false when it ends or is stopped; it
/// may be raised off the UI thread.
/// </summary>
public sealed class AudioPlaybackHelper : IDisposable
{
    private WaveOutEvent? _output;
    private WaveStream? _reader;
    private FadeInOutSampleProvider? _fader;
    private TaskCompletionSource<bool>? _finished;

    public event Action<bool>? PlaybackStateChanged;

    /// <summary>
    /// Completes when the clip has played to its end, was stopped, or ct was cancelled.
    /// </summary>
    public async Task PlayAsync(byte[] audioBytes, int fadeInMs, int fadeOutMs, CancellationToken ct)
    {
        if (audioBytes == null || audioBytes.Length == 0)
            throw new ArgumentException("Audio buffer is empty.", nameof(audioBytes));

        // Tears down the previous clip first and completes its pending PlayAsync, because the
        // fields can hold only one clip.
        StopNow();

        var stream = new MemoryStream(audioBytes, writable: false);
        _reader = IsWave(audioBytes) ? new WaveFileReader(stream) : new Mp3FileReader(stream);
        // The fader starts silent only when a fade-in follows, so the first samples are not heard
        // at full volume.
        _fader = new FadeInOutSampleProvider(_reader.ToSampleProvider(), initiallySilent: fadeInMs > 0);
        _finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        _output = new WaveOutEvent();
        _output.PlaybackStopped += OnPlaybackStopped;
        _output.Init(_fader);
        if (fadeInMs > 0) _fader.BeginFadeIn(fadeInMs);
        _output.Play();
        PlaybackStateChanged?.Invoke(true);

        var total = _reader.TotalTime;
        // Example: with a 10 s clip and fadeOutMs 500, the fade starts at 9.5 s.
        var fadeOutAt = total - TimeSpan.FromMilliseconds(Math.Max(0, fadeOutMs));
        using var registration = ct.Register(() => StopNow());
        var finished = _finished.Task;

        if (fadeOutMs > 0 && fadeOutAt > TimeSpan.Zero)
        {
            // The wait counts from the current position. A clip no longer than fadeOutMs has a
            // fadeOutAt that is not positive, so it gets no fade.
            var wait = fadeOutAt - _reader.CurrentTime;
            if (wait > TimeSpan.Zero &&
                await Task.WhenAny(finished, Task.Delay(wait, CancellationToken.None)).ConfigureAwait(false) != finished)
            {
                // _fader may already be null here if StopNow ran during the delay.
                _fader?.BeginFadeOut(fadeOutMs);
            }
        }

        await finished.ConfigureAwait(false);
    }

    /// <summary>
    /// Fades out over fadeOutMs, then stops.
    /// </summary>
    public async Task StopAsync(int fadeOutMs)
    {
        if (_output == null) return;
        if (fadeOutMs > 0 && _fader != null && _output.PlaybackState == PlaybackState.Playing)
        {
            _fader.BeginFadeOut(fadeOutMs);
            await Task.Delay(fadeOutMs).ConfigureAwait(false);
        }
        StopNow();
    }

    public void Dispose() => StopNow();

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        PlaybackStateChanged?.Invoke(false);
        _finished?.TrySetResult(true);
    }

    private void StopNow()
    {
        var output = _output;
        _output = null;
        if (output != null)
        {
            try { output.Stop(); } catch { }
            // The handler is detached before Dispose, and the false notification is raised
            // directly on the next lines.
            output.PlaybackStopped -= OnPlaybackStopped;
            output.Dispose();
            PlaybackStateChanged?.Invoke(false);
        }
        _finished?.TrySetResult(true);
        _reader?.Dispose();
        _reader = null;
        _fader = null;
    }

    /// <summary>
    /// Needs "RIFF" at offset 0 and "WAVE" at offset 8. Any other buffer goes to the MP3 reader.
    /// </summary>
    private static bool IsWave(byte[] bytes) =>
        bytes.Length >= 12 && bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F' &&
        bytes[8] == 'W' && bytes[9] == 'A' && bytes[10] == 'V' && bytes[11] == 'E';
}

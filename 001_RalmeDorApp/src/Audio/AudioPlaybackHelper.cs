using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace RalmeDor.App.Audio
{
    /// <summary>
    /// Plays an in-memory audio clip (MP3 or WAV) with a short fade in and fade out, and reports
    /// when playback starts and stops.
    /// </summary>
    public sealed class AudioPlaybackHelper : IDisposable
    {
        private readonly object _sync = new object();
        private WaveOut? _output;
        private WaveStream? _reader;
        private FadeInOutSampleProvider? _fader;
        private TaskCompletionSource<bool>? _finished;
        private bool _disposed;

        /// <summary>
        /// True when playback starts, false when it stops (at the end, on Stop or on cancel).
        /// </summary>
        public event Action<bool>? PlaybackStateChanged;

        /// <summary>
        /// Starts playback and completes when the clip has played to its end, was stopped or the
        /// token was cancelled. The fade out begins fadeOutMs before the end of the clip.
        /// </summary>
        public async Task PlayAsync(byte[] audioBytes, int fadeInMs, int fadeOutMs, CancellationToken ct = default)
        {
            if (audioBytes == null || audioBytes.Length == 0)
                throw new ArgumentException("Audio buffer is empty.", nameof(audioBytes));
            ObjectDisposedException.ThrowIf(_disposed, this);

            StopImmediate();

            var reader = OpenReader(audioBytes);
            var fader = new FadeInOutSampleProvider(reader.ToSampleProvider(), initiallySilent: fadeInMs > 0);
            if (fadeInMs > 0)
                fader.BeginFadeIn(fadeInMs);

            var output = new WaveOut();
            var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            output.Init(fader);
            output.PlaybackStopped += (_, __) =>
            {
                finished.TrySetResult(true);
                RaiseState(false);
            };

            lock (_sync)
            {
                _reader = reader;
                _fader = fader;
                _output = output;
                _finished = finished;
            }

            output.Play();
            RaiseState(true);

            using var registration = ct.Register(() => StopImmediate());

            var total = reader.TotalTime;
            if (fadeOutMs > 0 && total > TimeSpan.FromMilliseconds(fadeOutMs))
            {
                var untilFade = total - TimeSpan.FromMilliseconds(fadeOutMs);
                var fadeTask = Task.Delay(untilFade, ct);
                var done = await Task.WhenAny(fadeTask, finished.Task).ConfigureAwait(false);
                if (done == fadeTask && !fadeTask.IsCanceled)
                    fader.BeginFadeOut(fadeOutMs);
            }

            await finished.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Fades out over fadeOutMs, then stops.
        /// </summary>
        public async Task StopAsync(int fadeOutMs)
        {
            FadeInOutSampleProvider? fader;
            WaveOut? output;
            lock (_sync)
            {
                fader = _fader;
                output = _output;
            }

            if (output == null)
                return;

            if (fader != null && fadeOutMs > 0 && output.PlaybackState == PlaybackState.Playing)
            {
                fader.BeginFadeOut(fadeOutMs);
                await Task.Delay(fadeOutMs).ConfigureAwait(false);
            }

            StopImmediate();
        }

        private static WaveStream OpenReader(byte[] audioBytes)
        {
            var stream = new MemoryStream(audioBytes, writable: false);
            // RIFF header means WAV; anything else is read as MP3.
            if (audioBytes.Length > 12 && audioBytes[0] == (byte)'R' && audioBytes[1] == (byte)'I' && audioBytes[2] == (byte)'F' && audioBytes[3] == (byte)'F')
                return new WaveFileReader(stream);
            return new StreamMediaFoundationReader(stream);
        }

        private void StopImmediate()
        {
            WaveOut? output;
            WaveStream? reader;
            TaskCompletionSource<bool>? finished;
            lock (_sync)
            {
                output = _output;
                reader = _reader;
                finished = _finished;
                _output = null;
                _reader = null;
                _fader = null;
                _finished = null;
            }

            try { output?.Stop(); } catch { }
            try { output?.Dispose(); } catch { }
            try { reader?.Dispose(); } catch { }
            finished?.TrySetResult(true);
        }

        private void RaiseState(bool isPlaying)
        {
            try { PlaybackStateChanged?.Invoke(isPlaying); } catch { }
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            StopImmediate();
        }
    }
}

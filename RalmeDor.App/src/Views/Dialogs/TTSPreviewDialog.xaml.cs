/*
 * Shows a preview dialog that turns the given text into speech through a provider, plays it, and
 * lets the user confirm or cancel. The play handler fetches the audio once, caches the bytes, and
 * passes them to PlayPreviewAsync. PlayPreviewAsync replaces any earlier player and drives the
 * glow indicator from playback state events. One cancellation source is shared by generation and
 * playback and is cancelled on close, after which StopPlayback tears the player down.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RalmeDor.Core.Services;
using RalmeDor.Core.Services.TTS.Providers;
using RalmeDor.App.Audio;

namespace RalmeDor.App.Views.Dialogs
{
    public partial class TTSPreviewDialog : Window
    {
        private readonly string _originalText;
        private readonly string _voiceId;
        private readonly string _apiKey;
        /// <summary>
        /// Shared by every generation and playback call in this dialog; it is cancelled and
        /// disposed only in OnClosed.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        private AudioPlaybackHelper _player;
        private bool _isPreviewLoaded;
        private byte[] _previewAudio;
        /// <summary>
        /// Kept so the same delegate instance can be unsubscribed from _player, either after
        /// playback or in StopPlayback.
        /// </summary>
        private Action<bool> _playbackHandler;

        /// <summary>
        /// Event invoked when the user confirms activation.
        /// </summary>
        public event Action OnActivateConfirmed;

        public TTSPreviewDialog(string text, string voiceIdOverride = "")
        {
            InitializeComponent();

            _originalText = text ?? string.Empty;
            // An empty or whitespace override falls back to the configured default voice, and a
            // null default becomes an empty string.
            _voiceId = string.IsNullOrWhiteSpace(voiceIdOverride)
                ? SettingsService.Current.DefaultVoiceId ?? string.Empty
                : voiceIdOverride;

            _apiKey = SettingsService.Current.ElevenLabsApiKey ?? string.Empty;

            // Initialize glow indicator as invisible
            GlowPulse.Opacity = 0;

            PlayButton.Click += PlayButton_Click;
            ActivateButton.Click += ActivateButton_Click;
            CancelButton.Click += CancelButton_Click;
        }

        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabled while loading so repeated clicks cannot start overlapping requests; the
                // finally block re-enables it whether the preview succeeds or fails.
                PlayButton.IsEnabled = false;
                StatusText.Text = "Lade Vorschau...";
                StatusText.Opacity = 0.8;

                if (!_isPreviewLoaded)
                {
                    var provider = new ElevenLabsProvider(_apiKey, _voiceId);
                    // ConfigureAwait(true) resumes on the UI thread, so the StatusText updates
                    // after the await are allowed.
                    _previewAudio = await provider.GenerateSpeechAsync(_originalText ?? string.Empty, null, _cts.Token).ConfigureAwait(true);
                    // Later clicks reuse the cached bytes without sending another request.
                    _isPreviewLoaded = true;
                }

                if (_previewAudio == null || _previewAudio.Length == 0)
                {
                    throw new InvalidOperationException("Preview audio buffer is empty.");
                }

                await PlayPreviewAsync(_previewAudio, _cts.Token).ConfigureAwait(true);
                StatusText.Text = "Vorschau wird abgespielt...";
            }
            catch (Exception ex)
            {
                // A cancellation exception raised when the dialog closes during loading or
                // playback also ends up here and is logged like any other failure.
                StatusText.Text = "Fehler bei Vorschau.";
                LoggerService.LogError("TTSPreviewDialog", "Preview playback failed.", ex);
            }
            finally
            {
                PlayButton.IsEnabled = true;
            }
        }

        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OnActivateConfirmed?.Invoke();
            }
            catch (Exception ex)
            {
                LoggerService.LogError("TTSPreviewDialog", "Error invoking activation callback.", ex);
            }
            finally
            {
                // Placed in finally so the dialog closes even when a subscriber throws; that
                // exception is only logged.
                this.Close();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private async Task PlayPreviewAsync(byte[] audioBytes, CancellationToken ct)
        {
            // Stops and disposes any earlier player so that only one preview plays at a time.
            StopPlayback();

            _player = new AudioPlaybackHelper();
            _playbackHandler = (bool isPlaying) =>
            {
                // Marshals onto the dispatcher so GlowPulse can be set whatever thread raises the
                // event.
                this.Dispatcher.Invoke(() =>
                {
                    GlowPulse.Opacity = isPlaying ? 1.0 : 0.0;
                });
            };
            _player.PlaybackStateChanged += _playbackHandler;

            try
            {
                await _player.PlayAsync(audioBytes, 200, 120, ct).ConfigureAwait(true);
            }
            finally
            {
                // _player is null if StopPlayback ran during the await, and in that case the
                // handler was already removed there.
                if (_player != null && _playbackHandler != null)
                {
                    _player.PlaybackStateChanged -= _playbackHandler;
                }
                _playbackHandler = null;
            }
        }

        private void StopPlayback()
        {
            if (_player != null)
            {
                try
                {
                    // Unsubscribing before stopping keeps a late state event from touching the
                    // glow after teardown.
                    if (_playbackHandler != null)
                    {
                        _player.PlaybackStateChanged -= _playbackHandler;
                    }
                    _playbackHandler = null;
                    // Blocks the calling thread until the stop completes, because StopPlayback is
                    // synchronous.
                    _player.StopAsync(100).GetAwaiter().GetResult();
                    _player.Dispose();
                }
                catch
                {
                    // Ignore cleanup exceptions
                }
                finally
                {
                    // Cleared in finally so that a failed stop or dispose still leaves no stale
                    // player behind.
                    _player = null;
                }
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            try
            {
                // Cancelling before StopPlayback lets a pending generation or playback end; Cancel
                // is wrapped because registered callbacks can throw from it.
                _cts.Cancel();
            }
            catch { }
            StopPlayback();
            // Disposed last, once nothing else in the dialog uses the token.
            _cts.Dispose();
        }
    }
}

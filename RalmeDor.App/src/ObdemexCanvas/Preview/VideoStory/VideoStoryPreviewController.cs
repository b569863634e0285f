/*
 * Plays a preview of a video story card's clips through a clip player: SetPlayer and LoadCard must
 * both run before Play, which starts a session token and loads the current clip asynchronously,
 * then tells the player to play. When the player raises MediaEnded, an AutoPlay-loop clip is
 * rewound and replayed muted; any other clip advances the index until the clip list runs out.
 * MediaFailed and load exceptions stop the whole preview and reset it to the first clip. One lock
 * object guards every field and the shared Playhead, and while playing a dispatcher timer copies
 * the player's position into the Playhead every 100 ms.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Infrastructure;

namespace RalmeDor.App.ObdemexCanvas.Preview.VideoStory
{
    public sealed class VideoStoryPreviewController
    {
        /// <summary>
        /// Guards every field below and the Playhead; each _NoLock helper expects the caller to
        /// already hold it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Token of the current play session, replaced on each fresh Play and cleared by Stop;
        /// EnsurePlayingFromCurrentClipAsync returns early when it is null.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Linked to _cts, so cancelling the session also cancels a source load in progress; each
        /// LoadClipAsync cancels the previous one before replacing it.
        /// </summary>
        private CancellationTokenSource _loadCts;
        /// <summary>
        /// Created on demand by EnsurePositionTimer_NoLock and set back to null on pause, stop or
        /// end, so a later Play builds a new one.
        /// </summary>
        private DispatcherTimer _posTimer;

        private IVideoStoryClipPlayer _player;
        private VideoStoryCardData _card;
        private Guid _cardId = Guid.Empty;
        private int _clipIndex;
        /// <summary>
        /// Starts muted; the player gets this value at once through SetMuted, or when a non-looping
        /// clip starts.
        /// </summary>
        private bool _mute = true;
        private bool _isPlaying;
        /// <summary>
        /// True when the clip loaded last has AutoPlay loop mode; it forces mute and makes
        /// MediaEnded replay that clip instead of advancing.
        /// </summary>
        private bool _loopPreviewAllowed;
        /// <summary>
        /// Set only by Pause; it tells Play to continue the clip already in the player instead of
        /// loading the current index again. Every other state change clears it.
        /// </summary>
        private bool _resumeOnPlay;

        /// <summary>
        /// Builds a logger with this class as context from the global Serilog logger on every
        /// access.
        /// </summary>
        private static Serilog.ILogger Log
        {
            get { return Serilog.Log.Logger.ForContext<VideoStoryPreviewController>(); }
        }

        public VideoStoryPlayhead Playhead { get; } = new VideoStoryPlayhead();
        public event Action<string> StatusChanged;

        public int CurrentClipIndex
        {
            get { lock (_gate) { return _clipIndex; } }
        }

        /// <summary>
        /// Clamps the index into the card's clip range, so 7 on a 3-clip card becomes 2. It does
        /// nothing when no card or no clips are loaded. The player is not touched here; the
        /// selected clip is loaded by the next Play that is not a resume.
        /// </summary>
        public void SelectClipIndex(int index)
        {
            lock (_gate)
            {
                if (_card?.Clips == null || _card.Clips.Count == 0) return;
                if (index < 0) index = 0;
                if (index >= _card.Clips.Count) index = _card.Clips.Count - 1;
                _clipIndex = index;
                _resumeOnPlay = false;
                Playhead.CurrentTimeSeconds = 0;
            }

            // Reports the clamped index, numbered from 1 for the user.
            StatusChanged?.Invoke($"Selected clip {index + 1}.");
            Log.Information("[VS_PREVIEW_CLIP_SELECTED] Card={CardId} Index={Index}", _cardId, index);
        }

        public bool IsPlaying
        {
            get { lock (_gate) { return _isPlaying; } }
        }

        /// <summary>
        /// Unsubscribing before subscribing keeps the handlers from being attached twice when the
        /// same player is set again. Clearing the resume flag makes the next Play load the current
        /// clip into this player.
        /// </summary>
        public void SetPlayer(IVideoStoryClipPlayer player)
        {
            if (player == null) throw new ArgumentNullException(nameof(player));
            lock (_gate)
            {
                _player = player;
                _resumeOnPlay = false;
                _player.MediaEnded -= OnMediaEnded;
                _player.MediaFailed -= OnMediaFailed;
                _player.MediaEnded += OnMediaEnded;
                _player.MediaFailed += OnMediaFailed;
            }

            Log.Information("[VS_PREVIEW_PLAYER_SET] Ok=True");
        }

        /// <summary>
        /// Uses an empty card id, which then appears in logs and in the media-failure throttle key.
        /// </summary>
        public void LoadCard(VideoStoryCardData card)
        {
            LoadCard(Guid.Empty, card);
        }

        /// <summary>
        /// Resets the index, the resume flag and the whole Playhead, but does not stop a running
        /// session or touch the player.
        /// </summary>
        public void LoadCard(Guid cardId, VideoStoryCardData card)
        {
            if (card == null) throw new ArgumentNullException(nameof(card));
            lock (_gate)
            {
                _cardId = cardId;
                _card = card;
                _clipIndex = 0;
                _resumeOnPlay = false;
                Playhead.CurrentTimeSeconds = 0;
                Playhead.DurationSeconds = 0;
                Playhead.IsPlaying = false;
            }

            StatusChanged?.Invoke("Ready.");
            Log.Information("[VS_PREVIEW_CARD_SET] Card={CardId} Clips={Clips}", _cardId, card.Clips?.Count ?? 0);
        }

        /// <summary>
        /// Stores the preference and applies it at once if a player is set; a looping clip is muted
        /// again when it starts or loops.
        /// </summary>
        public void SetMuted(bool muted)
        {
            lock (_gate)
            {
                _mute = muted;
                _player?.SetMuted(muted);
            }
            Log.Information("[VS_PREVIEW_MUTE] Muted={Muted}", muted);
        }

        /// <summary>
        /// Does nothing while already playing, and throws when no player or card is set. After
        /// Pause it resumes the loaded clip directly; otherwise it starts a new session and loads
        /// the current clip asynchronously outside the lock.
        /// </summary>
        public void Play()
        {
            lock (_gate)
            {
                if (_isPlaying) return;
                if (_player == null) throw new InvalidOperationException("Preview player not set. Fix: call SetPlayer(...) first.");
                if (_card == null) throw new InvalidOperationException("No VideoStory card loaded. Fix: call LoadCard(card) first.");

                // Resume path: no new token and no reload, so the clip already in the player
                // continues.
                if (_resumeOnPlay)
                {
                    _resumeOnPlay = false;
                    _isPlaying = true;
                    Playhead.IsPlaying = true;
                    EnsurePositionTimer_NoLock();
                    _player.Play();
                    return;
                }

                // An index past the end is left behind after the last clip ends; wrapping it to 0
                // makes Play after the end restart the card.
                if (_card.Clips != null && _clipIndex >= _card.Clips.Count)
                {
                    _clipIndex = 0;
                    Playhead.CurrentTimeSeconds = 0;
                }

                // Cancels any earlier session so its pending load or play step stops before the
                // new one begins.
                CancelCts_NoLock();
                _cts = new CancellationTokenSource();
                _isPlaying = true;
                Playhead.IsPlaying = true;

                EnsurePositionTimer_NoLock();
            }

            Log.Information("[VS_PREVIEW_PLAY] Start=True");
            // The task catches its own errors and calls Stop on failure, so its result is
            // discarded.
            _ = EnsurePlayingFromCurrentClipAsync();
        }

        /// <summary>
        /// Leaves the clip loaded and the session token in place; the resume flag and the stopped
        /// timer are all that mark the pause.
        /// </summary>
        public void Pause()
        {
            lock (_gate)
            {
                if (!_isPlaying) return;
                _isPlaying = false;
                Playhead.IsPlaying = false;
                _resumeOnPlay = true;

                _player?.Pause();
                StopPositionTimer_NoLock();
            }

            Log.Information("[VS_PREVIEW_PAUSE] Ok=True");
        }

        /// <summary>
        /// Full reset to clip 0 that cancels both tokens, stops the player and the position timer;
        /// it also runs when nothing is playing.
        /// </summary>
        public void Stop()
        {
            lock (_gate)
            {
                _isPlaying = false;
                Playhead.IsPlaying = false;
                _clipIndex = 0;
                _resumeOnPlay = false;
                Playhead.CurrentTimeSeconds = 0;

                CancelCts_NoLock();
                _player?.Stop();
                StopPositionTimer_NoLock();
            }

            StatusChanged?.Invoke("Stopped.");
            Log.Information("[VS_PREVIEW_STOP] Ok=True");
        }

        /// <summary>
        /// Stop resets to clip 0 and clears the resume flag, so Play loads the first clip again.
        /// </summary>
        public void Restart()
        {
            Log.Information("[VS_PREVIEW_RESTART] Requested=True");
            Stop();
            Play();
        }

        /// <summary>
        /// Copies the token, index and clip under the lock, loads the clip with no lock held, then
        /// checks the state again before telling the player to play. Play and OnMediaEnded call it
        /// without awaiting it.
        /// </summary>
        private async Task EnsurePlayingFromCurrentClipAsync()
        {
            CancellationToken ct;
            VideoStoryClipData clip;
            int idx;

            lock (_gate)
            {
                // A null _cts means Stop ran before this task started, so nothing is loaded.
                if (_player == null || _card == null || _cts == null) return;
                ct = _cts.Token;
                idx = _clipIndex;
                // ElementAtOrDefault gives null for an index out of range, which the check below
                // treats like an empty card.
                clip = (_card.Clips != null && _card.Clips.Count > 0) ? _card.Clips.ElementAtOrDefault(idx) : null;
            }

            // A missing clip or a blank path ends the whole preview rather than skipping to the
            // next clip.
            if (clip == null || string.IsNullOrWhiteSpace(clip.VideoPath))
            {
                StatusChanged?.Invoke("No clips to preview.");
                Log.Warning("[VS_PREVIEW_NO_CLIPS] ClipIndex={Clip}", idx);
                Stop();
                return;
            }

            try
            {
                StatusChanged?.Invoke($"Preparing clip {idx + 1}...");
                Log.Information("[VS_PREVIEW_CLIP_PREP] Clip={Clip} Path={Path}", idx, clip.VideoPath);

                await LoadClipAsync(clip.VideoPath, clip, ct).ConfigureAwait(false);

                lock (_gate)
                {
                    // If Pause or Stop ran during the load, the clip stays loaded but is not
                    // started.
                    if (!_isPlaying || _player == null) return;
                    if (_loopPreviewAllowed)
                    {
                        // Loop preview always plays muted.
                        _player.SetMuted(true);
                    }
                    else
                    {
                        _player.SetMuted(_mute);
                    }
                    _player.Play();
                    StatusChanged?.Invoke($"Playing clip {idx + 1}...");
                }

                // The logged mute value matches the branch above, since looping clips are always
                // muted.
                Log.Information("[VS_PREVIEW_CLIP_PLAY] Clip={Clip} LoopPreview={LoopPreview} Muted={Muted}", idx, _loopPreviewAllowed, _loopPreviewAllowed || _mute);
            }
            catch (OperationCanceledException)
            {
                // Cancellation by Stop or by a newer Play is expected and is only logged.
                Log.Information("[VS_PREVIEW_CANCELLED] Clip={Clip}", idx);
            }
            catch (Exception ex)
            {
                const string key = "VS:Preview:ClipFail";
                // The throttle key includes the clip index, as in VS:Preview:ClipFail:Clip=2.
                var keyScoped = $"{key}:Clip={idx}";
                int suppressed;
                if (LogThrottle.ShouldLog(keyScoped, TimeSpan.FromSeconds(5), out suppressed))
                {
                    // When earlier errors were held back, their count is logged before the new
                    // error.
                    if (suppressed > 0)
                        Log.Information("[VS_THROTTLE_SUMMARY] Key={Key} Suppressed={Count} WindowSec={Window}", keyScoped, suppressed, 5);
                    Log.Error(ex, "[VS_PREVIEW_CLIP_FAIL] Clip={Clip} Path={Path} Fix=Check file path/codec", idx, clip.VideoPath);
                }
                StatusChanged?.Invoke("Preview failed\nWhat happened: We couldn't play one of your clips.\nWhat we did: Preview stopped to avoid freezing.\nHow to fix: Check the file path and re-encode to a common codec (H.264/AAC).");
                // Any load or play error ends the whole preview and resets it to clip 0.
                Stop();
            }
        }

        /// <summary>
        /// Replaces the load token with one linked to the session token, records the clip's loop
        /// mode, awaits the player's source load and then copies the duration into the Playhead.
        /// </summary>
        private async Task LoadClipAsync(string path, VideoStoryClipData clip, CancellationToken ct)
        {
            IVideoStoryClipPlayer player;
            lock (_gate)
            {
                player = _player;

                // Only one load at a time.
                _loadCts?.Cancel();
                _loadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            }

            if (player == null) throw new InvalidOperationException("Preview player not set.");

            // Recorded before the load starts, so the play step and MediaEnded both see the new
            // clip's loop mode.
            var loopPreview = clip.LoopMode == VideoStoryLoopMode.AutoPlay;
            lock (_gate)
            {
                _loopPreviewAllowed = loopPreview;
            }

            await player.SetSourceAsync(path, _loadCts.Token).ConfigureAwait(false);

            lock (_gate)
            {
                // The duration is read only after the source load has completed.
                Playhead.DurationSeconds = player.DurationSeconds;
            }
        }

        /// <summary>
        /// Handles the end of a clip: a looping clip rewinds and replays muted; otherwise the index
        /// advances and the next clip loads outside the lock. Ignored when not playing.
        /// </summary>
        private void OnMediaEnded()
        {
            lock (_gate)
            {
                if (!_isPlaying || _player == null || _card == null) return;
                if (_loopPreviewAllowed)
                {
                    Log.Information("[VS_PREVIEW_LOOP] Clip={Clip}", _clipIndex);
                    _player.SetMuted(true);
                    _player.SeekSeconds(0);
                    _player.Play();
                    return;
                }

                _clipIndex++;
                // After the last clip, playback ends but the index stays past the end until Play,
                // Stop or a new card resets it.
                if (_card.Clips == null || _clipIndex >= _card.Clips.Count)
                {
                    Log.Information("[VS_PREVIEW_END_REACHED] Stop=True");
                    _isPlaying = false;
                    Playhead.IsPlaying = false;
                    StopPositionTimer_NoLock();
                    StatusChanged?.Invoke("Reached end.");
                    return;
                }
            }

            // If Stop ran between releasing the lock and this call, the null-token check inside
            // makes the load return early.
            _ = EnsurePlayingFromCurrentClipAsync();
        }

        /// <summary>
        /// Logs a player-reported failure under a throttle key scoped to card and clip, shows a
        /// message to the user and stops the preview, which resets it to clip 0.
        /// </summary>
        private void OnMediaFailed(string msg)
        {
            var key = $"VS:Preview:MediaFail";
            int clip;
            Guid cardId;
            lock (_gate)
            {
                clip = _clipIndex;
                cardId = _cardId;
            }
            var keyScoped = $"{key}:Card={cardId}:Clip={clip}";
            int suppressed;
            if (LogThrottle.ShouldLog(keyScoped, TimeSpan.FromSeconds(5), out suppressed))
            {
                if (suppressed > 0)
                    Log.Information("[VS_THROTTLE_SUMMARY] Key={Key} Suppressed={Count} WindowSec={Window}", keyScoped, suppressed, 5);
                Log.Error("[VS_PREVIEW_MEDIA_FAIL] Card={CardId} Clip={Clip} Msg={Msg} Fix=Check clip path/codec", cardId, clip, msg);
            }
            StatusChanged?.Invoke("Preview error\nWhat happened: The media player failed to load the clip.\nWhat we did: Preview playback was stopped to keep the app responsive.\nHow to fix: Verify the file exists and re-encode it to a supported format.");
            Stop();
        }

        /// <summary>
        /// Creates the 100 ms background-priority timer once, on the dispatcher of the calling
        /// thread, and reuses it until StopPositionTimer_NoLock clears it.
        /// </summary>
        private void EnsurePositionTimer_NoLock()
        {
            if (_posTimer != null) return;

            _posTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _posTimer.Tick += (_, __) =>
            {
                // A failure while reading the position is only logged at debug level; the timer
                // keeps ticking.
                try
                {
                    lock (_gate)
                    {
                        if (_player == null) return;
                        Playhead.CurrentTimeSeconds = _player.PositionSeconds;
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "[VS_PREVIEW_POS_TICK_FAIL]");
                }
            };
            _posTimer.Start();
        }

        private void StopPositionTimer_NoLock()
        {
            if (_posTimer == null) return;
            // Errors from Stop are swallowed; the field is cleared either way so the next
            // EnsurePositionTimer_NoLock builds a new timer.
            try { _posTimer.Stop(); } catch { }
            _posTimer = null;
        }

        /// <summary>
        /// Clearing _cts makes a pending EnsurePlayingFromCurrentClipAsync that has not yet copied
        /// its token return early.
        /// </summary>
        private void CancelCts_NoLock()
        {
            try { _cts?.Cancel(); } catch { }
            _cts = null;

            try { _loadCts?.Cancel(); } catch { }
            _loadCts = null;
        }
    }
}

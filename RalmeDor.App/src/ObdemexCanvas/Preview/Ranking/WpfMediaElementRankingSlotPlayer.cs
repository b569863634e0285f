/*
 * Drives one WPF MediaElement to preview a ranking slot's trimmed media segment.
 * PrepareFirstFrameAsync resolves the slot's source to an existing local file through
 * ISourceProvider, opens it on the UI thread, seeks to the trim start and pauses there.
 * PlaySegmentAsync opens a file, seeks, plays, and returns a task that completes on MediaEnded or
 * when a 50 ms timer sees the position reach the trim end; it faults on media failure and is
 * canceled by the token or by Stop. The pending play task and its cancellation registration are
 * shared state guarded by a lock, and both public entry points call Stop first, so a new request
 * cancels the previous one. A background timer caches the playback position as a fallback for
 * GetPositionSeconds.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Serilog;
using RalmeDor.Core.Obdemex.Models.Ranking;
using RalmeDor.Core.Media.Sources;

namespace RalmeDor.App.ObdemexCanvas.Preview.Ranking;

public sealed class WpfMediaElementRankingSlotPlayer : IRankingSlotPlayer
{
    private readonly MediaElement _media;
    private readonly ISourceProvider _sources;
    /// <summary>
    /// Guards _activePlayTcs and _activeCtr, which Stop may touch from a cancellation callback on
    /// another thread.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Last path assigned as Source; PrepareFrameAtAsync compares against it to avoid reopening the
    /// same file.
    /// </summary>
    private string? _currentPath;
    private DispatcherTimer? _trimTimer;
    /// <summary>
    /// Task of the segment currently playing; Stop cancels it and clears the field.
    /// </summary>
    private TaskCompletionSource<object?>? _activePlayTcs;
    private CancellationTokenRegistration _activeCtr;
    private RoutedEventHandler? _onMediaOpened;
    private RoutedEventHandler? _onMediaEnded;
    private EventHandler<ExceptionRoutedEventArgs>? _onMediaFailed;

    private readonly DispatcherTimer _positionTimer;
    /// <summary>
    /// Last successfully sampled Position, or zero after a failed sample; returned when a live read
    /// fails.
    /// </summary>
    private TimeSpan _cachedPosition = TimeSpan.Zero;

    private static ILogger Log => Serilog.Log.Logger.ForContext<WpfMediaElementRankingSlotPlayer>();

    public WpfMediaElementRankingSlotPlayer(MediaElement media, ISourceProvider sources)
    {
        _media = media ?? throw new ArgumentNullException(nameof(media));
        _sources = sources ?? throw new ArgumentNullException(nameof(sources));

        // Manual behaviors mean playback changes only through explicit Play, Pause and Stop calls.
        // ScrubbingEnabled lets a paused element render the frame at a newly set Position.
        _media.LoadedBehavior = MediaState.Manual;
        _media.UnloadedBehavior = MediaState.Manual;
        _media.ScrubbingEnabled = true;
        if (_media.Visibility != Visibility.Visible)
            _media.Visibility = Visibility.Visible;

        // Samples Position every 50 ms at Background priority, so the cached value lags the live
        // one by at most about one interval.
        _positionTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(50) };
        _positionTimer.Tick += (_, __) =>
        {
            try { _cachedPosition = _media.Position; }
            catch (Exception ex) { _cachedPosition = TimeSpan.Zero; Log.Debug(ex, "[RANKING_PLAYER_POS_TIMER_FAIL]"); }
        };
        _positionTimer.Start();
    }

    public async Task PrepareFirstFrameAsync(RankingSlot slot, CancellationToken token)
    {
        if (slot == null) throw new ArgumentNullException(nameof(slot));

        // Cancels any pending segment and halts the media before the new source is resolved.
        Stop();

        // Resolution runs off the UI thread. It throws when the provider fails or returns null,
        // and EnsureLocalPathOrThrow then requires a nonblank path to an existing file.
        var resolved = await ResolveOrThrowAsync(slot, token).ConfigureAwait(false);
        var localPath = EnsureLocalPathOrThrow(slot, resolved);

        await _media.Dispatcher.InvokeAsync(async () =>
        {
            // ConfigureAwait(true) keeps the continuation on the dispatcher, so the seek and Pause
            // run on the UI thread.
            await LoadAndOpenAsync(localPath, token).ConfigureAwait(true);
            
            // Negative trim starts clamp to zero; for example -1.5 seeks to 0 s.
            var seek = TimeSpan.FromSeconds(Math.Max(0, slot.TrimStartSeconds));
            TrySetPosition(seek);
            _media.Pause();
        }, DispatcherPriority.Send);

        Log.Information(
            "[RANKING_PREVIEW] First frame prepared. Rank={Rank} LocalPath={Path} TrimStart={Start:0.###} TrimEnd={End:0.###}",
            slot.RankNumber, localPath, slot.TrimStartSeconds, slot.TrimEndSeconds
        );
    }

    public async Task PlaySegmentAsync(string localPath, double trimStartSeconds, double trimEndSeconds, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(localPath))
            throw new ArgumentNullException(nameof(localPath));

        // Checked before Stop, so a missing file throws without interrupting what is currently
        // playing.
        if (!File.Exists(localPath))
            throw new FileNotFoundException("[RANKING_PREVIEW] Media file does not exist.", localPath);

        Stop();

        // RunContinuationsAsynchronously keeps the caller's continuation from running inline
        // inside a MediaElement event or timer tick on the UI thread.
        var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Published under the lock so that Stop, including the one run by the cancellation
        // callback, can cancel this task.
        lock (_gate) { _activePlayTcs = tcs; }

        await _media.Dispatcher.InvokeAsync(async () =>
        {
            token.ThrowIfCancellationRequested();

            // A failed open faults the play task and returns without subscribing handlers or
            // playing. The caller sees the exception when it awaits tcs.Task.
            try { await LoadAndOpenAsync(localPath, token).ConfigureAwait(true); }
            catch (Exception ex) { tcs.TrySetException(ex); return; }

            var start = TimeSpan.FromSeconds(Math.Max(0, trimStartSeconds));
            TrySetPosition(start);

            // Removes the handlers left by an earlier call, so events from this playback cannot
            // complete an older task.
            DetachHandlers();

            _onMediaEnded = (_, __) =>
            {
                try { StopTrimWatcher(); } catch (Exception ex) { Log.Warning(ex, "[RANKING_PLAYER_STOP_TRIMWATCHER_FAIL] Phase=MediaEnded"); }
                tcs.TrySetResult(null);
            };

            _onMediaFailed = (_, e) =>
            {
                try { StopTrimWatcher(); } catch { Log.Warning("[RANKING_PLAYER_STOP_TRIMWATCHER_FAIL]"); }

                var ex = e.ErrorException
                         ?? new InvalidOperationException("MediaElement.MediaFailed without exception.");
                tcs.TrySetException(ex);
            };

            _media.MediaEnded += _onMediaEnded;
            _media.MediaFailed += _onMediaFailed;

            // Trim end is enforced only when it is positive and after the start. For example,
            // start 3 with end 0, or start 5 with end 4, plays to the natural end and completes
            // through MediaEnded.
            if (trimEndSeconds > 0 && trimEndSeconds > trimStartSeconds)
            {
                var trimEnd = TimeSpan.FromSeconds(Math.Max(0, trimEndSeconds));
                _trimTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(50) };
                _trimTimer.Tick += (_, __) =>
                {
                    try
                    {
                        // Position is compared only once the media reports a duration. With an end
                        // of 12.5 s, the first tick at or after 12.5 s completes the segment,
                        // which can overshoot by up to one 50 ms interval.
                        if (_media.NaturalDuration.HasTimeSpan && _media.Position >= trimEnd)
                        {
                            // The result is set before Stop. Stop then calls TrySetCanceled on
                            // this same task, which is a no-op once it has completed, so the
                            // caller sees success rather than cancellation.
                            tcs.TrySetResult(null);
                            Stop();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "[RANKING_PLAYER_TRIMWATCHER_FAIL] EndSeconds={End}", trimEndSeconds);
                        tcs.TrySetException(ex);
                        Stop();
                    }
                };
                _trimTimer.Start();
            }

            _media.Play();
        }, DispatcherPriority.Send);

        if (token.CanBeCanceled)
        {
            // The registration is kept in _activeCtr so that Stop can dispose it. If the token is
            // already canceled, Register runs the callback immediately.
            _activeCtr = token.Register(() =>
            {
                try
                {
                    // The task is canceled with this token before Stop, so the caller's
                    // OperationCanceledException carries the caller's token.
                    tcs.TrySetCanceled(token);
                    Stop();
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "[RANKING_PLAYER_CANCEL_FAIL]");
                }
            });
        }

        Log.Information("[RANKING_PREVIEW] PlaySegmentAsync path={Path} start={Start:0.###} end={End:0.###}",
            localPath, trimStartSeconds, trimEndSeconds);

        // Returns when the segment ends, reaches the trim end, fails, is canceled, or is stopped.
        await tcs.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Disposes the cancellation registration and cancels the pending play task under the lock,
    /// then stops the trim timer and the media on the UI thread. Called again with nothing pending,
    /// only the media stop runs.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            // Disposing a default registration does nothing, so repeated calls pass through
            // quietly.
            try { _activeCtr.Dispose(); }
            catch (Exception ex) { Log.Debug(ex, "[RANKING_PLAYER_ACTIVECTR_DISPOSE_FAIL]"); }

            _activeCtr = default;

            // TrySetCanceled does nothing on a task that has already completed, so a finished
            // segment keeps its result or fault.
            try { _activePlayTcs?.TrySetCanceled(); }
            catch (Exception ex) { Log.Debug(ex, "[RANKING_PLAYER_PLAYTCS_CANCEL_FAIL]"); }

            _activePlayTcs = null;
        }

        try
        {
            // On the UI thread the work runs directly. Any other thread blocks in Invoke until the
            // dispatcher has run it.
            if (_media.Dispatcher.CheckAccess())
            {
                StopTrimWatcher();
                _media.Stop();
            }
            else
            {
                _media.Dispatcher.Invoke(() =>
                {
                    StopTrimWatcher();
                    _media.Stop();
                });
            }
        }
        catch (Exception ex)
        {
            // Stopは「止められない」ことがある（ファイル未ロード等）ので警告止まり
            Log.Warning(ex, "[RANKING_PLAYER_STOP_MEDIA_FAIL]");
        }
    }

    // ----------------- Internals -----------------

    private async Task<ResolvedSource> ResolveOrThrowAsync(RankingSlot slot, CancellationToken token)
    {
        ResolvedSource resolved;
        try
        {
            // OperationCanceledException propagates without an error log. Every other failure is
            // logged with the rank and rethrown unchanged.
            resolved = await _sources.ResolveAsync(slot.Source, token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error(ex, "[RANKING_PREVIEW] Source resolve failed. Rank={Rank}", slot.RankNumber);
            throw;
        }

        if (resolved == null)
            throw new InvalidOperationException($"[RANKING_PREVIEW] ResolveAsync returned null. Rank={slot.RankNumber}");

        return resolved;
    }

    private static string EnsureLocalPathOrThrow(RankingSlot slot, ResolvedSource resolved)
    {
        var p = resolved.LocalPath;
        if (string.IsNullOrWhiteSpace(p))
            throw new InvalidOperationException($"[RANKING_PREVIEW] Resolved source returned empty LocalPath. Rank={slot.RankNumber}");

        if (!File.Exists(p))
            throw new FileNotFoundException($"[RANKING_PREVIEW] Resolved local file does not exist. Rank={slot.RankNumber}", p);

        return p;
    }

    /// <summary>
    /// Same completion wiring as the inline handlers in PlaySegmentAsync, except that a media
    /// failure is also logged with the slot's rank.
    /// </summary>
    private void AttachHandlers(RankingSlot slot, TaskCompletionSource<object?> tcs)
    {
        DetachHandlers();

        _onMediaEnded = (_, __) =>
        {
            try { StopTrimWatcher(); } catch (Exception ex) { Log.Warning(ex, "[RANKING_PLAYER_STOP_TRIMWATCHER_FAIL] Phase=MediaEnded"); }
            tcs.TrySetResult(null);
        };

        _onMediaFailed = (_, e) =>
        {
            try { StopTrimWatcher(); } catch { Log.Warning("[RANKING_PLAYER_STOP_TRIMWATCHER_FAIL] Phase=MediaFailed"); }

            var ex = e.ErrorException
                     ?? new InvalidOperationException("MediaElement.MediaFailed without exception.");
            Log.Error(ex, "[RANKING_PREVIEW] MediaFailed. Rank={Rank}", slot.RankNumber);
            tcs.TrySetException(ex);
        };

        _media.MediaEnded += _onMediaEnded;
        _media.MediaFailed += _onMediaFailed;
    }

    /// <summary>
    /// Unsubscribes only the handlers stored in the fields, then clears all three fields so a
    /// second call does nothing.
    /// </summary>
    private void DetachHandlers()
    {
        if (_onMediaEnded != null) _media.MediaEnded -= _onMediaEnded;
        if (_onMediaFailed != null) _media.MediaFailed -= _onMediaFailed;

        _onMediaOpened = null;
        _onMediaEnded = null;
        _onMediaFailed = null;
    }

    /// <summary>
    /// Must run on the UI thread because it assigns Source. The returned task completes on
    /// MediaOpened, faults on MediaFailed, or is canceled by the token. Both handlers unsubscribe
    /// themselves after the first event.
    /// </summary>
    private Task LoadAndOpenAsync(string localPath, CancellationToken token)
    {
        var openedTcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Declared as null first so each lambda can reference both handlers and remove them.
        RoutedEventHandler? opened = null;
        EventHandler<ExceptionRoutedEventArgs>? failed = null;
        opened = (_, __) =>
        {
            _media.MediaOpened -= opened;
            _media.MediaFailed -= failed;
            openedTcs.TrySetResult(null);
        };
        failed = (_, e) =>
        {
            _media.MediaOpened -= opened;
            _media.MediaFailed -= failed;
            openedTcs.TrySetException(e.ErrorException
                ?? new InvalidOperationException("MediaElement.MediaFailed without exception."));
        };

        _media.MediaOpened += opened;
        _media.MediaFailed += failed;

        // Clearing Source before assigning the new Uri forces a fresh open even when the path
        // equals the current Source.
        _media.Stop();
        _media.Source = null;
        // UriKind.Absolute requires a rooted path; a relative path throws UriFormatException here.
        _media.Source = new Uri(localPath, UriKind.Absolute);
        _currentPath = localPath;

        // UI thread
        if (token.CanBeCanceled)
        {
            // The callback removes the handlers and stops the media on the UI thread, then cancels
            // openedTcs. If the media has already opened, that cancel does nothing.
            token.Register(() =>
            {
                try
                {
                    _media.Dispatcher.Invoke(() =>
                    {
                        try { _media.MediaOpened -= opened; _media.MediaFailed -= failed; _media.Stop(); } catch { }
                    });
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[RANKING_PLAYER_DISPATCHER_INVOKE_FAIL]");
                }
                openedTcs.TrySetCanceled(token);
            });
        }

        return openedTcs.Task;
    }

    /// <summary>
    /// Errors are only logged, so the element keeps its previous position when it rejects the seek.
    /// </summary>
    private void TrySetPosition(TimeSpan position)
    {
        try
        {
            _media.Position = position;
        }
        catch (Exception ex)
        {
            // Positionは直後Playで最終決着するので警告止まり
            Log.Warning(ex, "[RANKING_PREVIEW] Failed to set position.");
        }
    }

    /// <summary>
    /// The end is the slot's TrimEndSeconds if positive, else the resolved duration. For example,
    /// TrimEnd 0 with a duration of 42 watches until 42 s; a TrimStart of 50 is at or after 42, so
    /// no watcher starts.
    /// </summary>
    private void StartTrimWatcher(RankingSlot slot, ResolvedSource resolved, TaskCompletionSource<object?> tcs)
    {
        StopTrimWatcher();

        double dur = resolved.MediaInfo?.DurationSeconds ?? 0;
        double trimEnd = slot.TrimEndSeconds > 0 ? slot.TrimEndSeconds : (dur > 0 ? dur : 0);
        if (trimEnd <= 0) return;
        if (slot.TrimStartSeconds >= trimEnd) return;

        var end = TimeSpan.FromSeconds(Math.Max(0, trimEnd));

        _trimTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };

        _trimTimer.Tick += (s, e) =>
        {
            try
            {
                if (_media.NaturalDuration.HasTimeSpan && _media.Position >= end)
                {
                    Stop();
                    tcs.TrySetResult(null);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[RANKING_PREVIEW] Trim watcher failed. Rank={Rank}", slot.RankNumber);
                Stop();
                tcs.TrySetException(ex);
            }
        };

        _trimTimer.Start();
    }

    /// <summary>
    /// Stops the timer and drops its reference. Ticks already queued still reference the closure,
    /// but _trimTimer no longer points to it.
    /// </summary>
    private void StopTrimWatcher()
    {
        if (_trimTimer == null) return;

        try { _trimTimer.Stop(); } catch (Exception ex) { Log.Debug(ex, "[RANKING_TRIM_STOP_FAIL]"); }
        try { _trimTimer.Tick -= null; } catch (Exception ex) { Log.Debug(ex, "[RANKING_TRIM_UNSUB_FAIL]"); }
        _trimTimer = null;
    }

    /// <summary>
    /// Reads the live position on the UI thread, marshalling synchronously from other threads. On
    /// any exception it returns the cached sample instead, which is at most about 50 ms stale, or 0
    /// after a failed sample.
    /// </summary>
    public double GetPositionSeconds()
    {
        try
        {
            if (_media.Dispatcher.CheckAccess())
                return _media.Position.TotalSeconds;

            return _media.Dispatcher.Invoke(() => _media.Position.TotalSeconds);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[RANKING_PLAYER_GETPOS_FAIL]");
            return _cachedPosition.TotalSeconds;
        }
    }

    // ここは token を渡してキャンセル時にも TCS を必ず完了させる
    private void CleanupActive(CancellationToken token)
    {
        lock (_gate)
        {
            try { _activeCtr.Dispose(); }
            catch (Exception ex) { Log.Debug(ex, "[RANKING_PLAYER_ACTIVECTR_DISPOSE_FAIL]"); }

            _activeCtr = default;

            // ここでキャンセルが要求されているなら、確実に TCS も止める
            if (_activePlayTcs != null && token.IsCancellationRequested)
            {
                try { _activePlayTcs.TrySetCanceled(token); }
                catch (Exception ex) { Log.Debug(ex, "[RANKING_PLAYER_ACTIVEPLAYTCS_CANCEL_FAIL]"); }
            }
        }
    }

    /// <summary>
    /// Negative seconds clamp to zero. A file is reopened only when its path differs from
    /// _currentPath.
    /// </summary>
    public async Task PrepareFrameAtAsync(string localPath, double mediaSeconds, CancellationToken ct = default)
    {
        if (mediaSeconds < 0) mediaSeconds = 0d;
        if (string.IsNullOrWhiteSpace(localPath))
            throw new ArgumentNullException(nameof(localPath));

        ct.ThrowIfCancellationRequested();
        mediaSeconds = Math.Max(0, mediaSeconds);
        var pos = TimeSpan.FromSeconds(Math.Max(0, mediaSeconds));

        // UIスレッドで実行
        await _media.Dispatcher.InvokeAsync(async () =>
        {
            ct.ThrowIfCancellationRequested();

            // The comparison ignores case, so C:\A.mp4 and c:\a.mp4 reuse the media that is
            // already open.
            if (!string.Equals(_currentPath, localPath, StringComparison.OrdinalIgnoreCase))
            {
                await LoadAndOpenAsync(localPath, ct).ConfigureAwait(true);
                _currentPath = localPath;
            }

            // そのフレームへ
            TrySetPosition(pos);

            ct.ThrowIfCancellationRequested();
            // Play followed at once by Pause makes the element present the frame at the new
            // position while staying paused.
            _media.Play();

            ct.ThrowIfCancellationRequested();
            _media.Pause();
        }, DispatcherPriority.Send);

        Log.Information("[RANKING_PREVIEW] PrepareFrameAtAsync path={Path} pos={Pos:0.###}", localPath, mediaSeconds);
    }
}

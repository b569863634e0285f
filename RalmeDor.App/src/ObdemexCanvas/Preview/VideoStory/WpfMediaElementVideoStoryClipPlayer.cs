using Serilog;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Media.Sources;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RalmeDor.App.ObdemexCanvas.Preview.VideoStory;

/// <summary>
/// WPF MediaElement backed implementation of <see cref="IVideoStoryClipPlayer"/>.
/// Provides deterministic open/play/pause/seek with UI-thread safety.
/// </summary>
public sealed class WpfMediaElementVideoStoryClipPlayer : IVideoStoryClipPlayer
{
    private static ILogger Log => Serilog.Log.ForContext<WpfMediaElementVideoStoryClipPlayer>();

    private readonly MediaElement _media;
    private readonly ISourceProvider _sources;
    private readonly object _gate = new();

    private string? _currentResolvedPath;
    private TimeSpan _cachedPosition = TimeSpan.Zero;
    private double _cachedDurationSeconds;

    private RoutedEventHandler? _onOpened;
    private RoutedEventHandler? _onEnded;
    private EventHandler<ExceptionRoutedEventArgs>? _onFailed;
    private readonly DispatcherTimer _posTimer;

    /// <summary>Raised when playback reaches end of media.</summary>
    public event Action? MediaEnded;

    /// <summary>Raised when playback fails with a deterministic diagnostic message.</summary>
    public event Action<string>? MediaFailed;

    /// <summary>
    /// Creates a new player bound to a <see cref="MediaElement"/>.
    /// Must be constructed on UI thread (so Dispatching is safe).
    /// </summary>
    public WpfMediaElementVideoStoryClipPlayer(MediaElement media, ISourceProvider sources)
    {
        _media = media ?? throw new ArgumentNullException(nameof(media));
        _sources = sources ?? throw new ArgumentNullException(nameof(sources));

        // Audio-enabled playback: use Play/Pause/Stop to avoid handshake buffer issues.
        _media.LoadedBehavior = MediaState.Manual;
        // Manual behaviours are required for Play, Pause and Stop to control playback directly.
        _media.UnloadedBehavior = MediaState.Manual;
        // Scrubbing lets seeks while paused update the displayed frame.
        _media.ScrubbingEnabled = true;

        // MediaElement must be visible to maintain a valid HWND.
        if (_media.Visibility != Visibility.Visible)
        {
            _media.Visibility = Visibility.Visible;
        }

        // Keep a non-blocking position cache: avoids UI thread blocking in UI thread automation.
        _posTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        // Ticks run on the UI thread, so this is the only place position is read from the element;
        // other threads read the cached copy.
        _posTimer.Tick += (_, _) =>
        {
            try
            {
                // The position getter can throw while no media is loaded; the last good value is
                // kept then.
                _cachedPosition = _media.Position;
            }
            catch
            {
                // ignore
            }
        };
        _posTimer.Start();
        // The timer runs only while the element is in the tree, so a discarded element is not
        // kept alive by the dispatcher.
        _media.Loaded += (_, _) => _posTimer.Start();
        _media.Unloaded += (_, _) => _posTimer.Stop();

        // Handlers attached here live for the player's lifetime, separately from the per-call
        // handlers in SetSourceAsync.
        AttachHandlers();
    }

    /// <summary>True when the underlying element is muted.</summary>
    public bool IsMuted => _media.IsMuted;

    /// <summary>
    /// Gets the current position in seconds in a non-blocking, deterministic manner.
    /// Uses a timer-based snapshot to avoid cross-thread violations
    /// and UI thread deadlocks during Assert operations.
    /// </summary>
    public double PositionSeconds
    {
        get
        {
            try
            {
                // Non-blocking: return the thread-safe background cache
                return _cachedPosition.TotalSeconds;
            }
            catch
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// Gets the current duration in seconds in a non-blocking, concurrent-safe manner.
    /// Returns 0 if duration is unknown or still loading.
    /// </summary>
    public double DurationSeconds
    {
        get
        {
            // Duration is written from open handlers on the UI thread and read from any thread, so
            // both sides take the gate.
            lock (_gate)
            {
                return _cachedDurationSeconds;
            }
        }
    }

    /// <summary>
    /// Resolves the path/url via ISourceProvider, then loads into MediaElement starting at position 0.
    /// This resolve step is REQUIRED: LIVE/REMOTE pipeline must resolve before preview/export.
    /// </summary>
    public async Task SetSourceAsync(string videoPath, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(videoPath))
        {
            throw new ArgumentException("Video path must not be empty.", nameof(videoPath));
        }

        ct.ThrowIfCancellationRequested();

        // Resolve remote URLs to local cache path via ISourceProvider
        string resolved = await ResolvePathAsync(videoPath, ct).ConfigureAwait(false);

        // Continuations run asynchronously so awaiting code never resumes inline inside the
        // MediaElement event handler on the UI thread.
        var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);

        RoutedEventHandler opened = (_, _) =>
        {
            try
            {
                lock (_gate)
                {
                    // NaturalDuration has no TimeSpan for some media; the cache then stays 0,
                    // which callers read as unknown.
                    if (_media.NaturalDuration.HasTimeSpan)
                    {
                        _cachedDurationSeconds = _media.NaturalDuration.TimeSpan.TotalSeconds;
                    }
                }
                tcs.TrySetResult(null);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        };

        EventHandler<ExceptionRoutedEventArgs> failed = (_, e) =>
        {
            // MediaFailed can carry no exception, so a generic one is substituted to still fault
            // the wait.
            tcs.TrySetException(e.ErrorException ?? new Exception("MediaElement failed to open source."));
        };

        await _media.Dispatcher.InvokeAsync(() =>
        {
            // A cancel seen here skips attaching handlers and setting the source, so the wait
            // below can only end through the cancellation registration.
            if (ct.IsCancellationRequested)
            {
                Log.Information("[VS_PREVIEW_PLAYER_CANCELED_BEFORE_SET] Path={Path}", resolved);
                return;
            }

            _media.MediaOpened += opened;
            _media.MediaFailed += failed;

            lock (_gate)
            {
                _currentResolvedPath = resolved;
                // Duration is reset under the gate so readers see 0 rather than the previous
                // clip's length until the new one opens.
                _cachedDurationSeconds = 0;
            }

            // Reset to stable state before loading a new source.
            try { _media.Stop(); } catch { /* ignore */ }
            // Clearing the source first makes assigning the same path again reload it rather than
            // leaving the element on the old media.
            try { _media.Source = null; } catch { /* ignore */ }
            _media.Source = new Uri(resolved, UriKind.Absolute);
            // Every newly set source starts at zero regardless of where the previous clip was.
            _media.Position = TimeSpan.Zero;

            Log.Information("[VS_PREVIEW_PLAYER_SOURCE_SET] Path={Path}", resolved);
        });

        try
        {
            // Cancellation completes the wait as canceled, which is caught below and logged, so
            // SetSourceAsync returns normally instead of throwing on cancel while waiting for
            // open.
            using var reg = ct.Register(() =>
                tcs.TrySetCanceled(ct));

            try
            {
                await tcs.Task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Log.Information("[VS_PREVIEW_PLAYER_CANCELED_WAITING_OPEN] Path={Path}", resolved);
            }
        }
        finally
        {
            // Handlers are removed on the UI thread in every outcome, so a later MediaOpened or
            // MediaFailed cannot complete this stale completion source or keep its closures alive.
            await _media.Dispatcher.InvokeAsync(() =>
            {
                _media.MediaOpened -= opened;
                _media.MediaFailed -= failed;
            });
        }
    }

    /// <summary>Starts playback on the UI thread.</summary>
    public void Play()
    {
        // Invoke blocks the caller until the UI thread runs this, so calling from a thread the UI
        // thread waits on would deadlock.
        _media.Dispatcher.Invoke(() =>
        {
            try
            {
                _media.Play();
            }
            catch (Exception ex)
            {
                // At most one error is logged per 5-second window; the count of suppressed ones is
                // reported with the next logged one.
                if (LogThrottle.ShouldLog("VS:Preview:Player:PlayFail", TimeSpan.FromSeconds(5), out var sup))
                {
                    if (sup > 0)
                    {
                        Log.Information("[VS_THROTTLE_SUMMARY] Key={Key} Suppressed={Count} WindowSec={Window}", "VS:Preview:Player:PlayFail", sup, 5);
                    }
                    Log.Error(ex, "[VS_PREVIEW_PLAYER_PLAY_FAIL] Fix=Check codec/path");
                }
                // Callers are notified on every failure even when the log line is throttled.
                MediaFailed?.Invoke("Play failed. Fix: Check codec/path.");
            }
        });
    }

    /// <summary>Pauses playback on the UI thread.</summary>
    public void Pause()
    {
        _media.Dispatcher.Invoke(() =>
        {
            try
            {
                _media.Pause();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[VS_PREVIEW_PLAYER_PAUSE_FAIL]");
            }
        });
    }

    /// <summary>Stops/resets playback to beginning on the UI thread.</summary>
    public void Stop()
    {
        _media.Dispatcher.Invoke(() =>
        {
            try
            {
                _media.Stop();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[VS_PREVIEW_PLAYER_STOP_FAIL]");
            }
        });
    }

    /// <summary>Mutes or unmutes the MediaElement on the UI thread.</summary>
    public void SetMuted(bool muted)
    {
        _media.Dispatcher.Invoke(() =>
        {
            _media.IsMuted = muted;
        });
    }

    /// <summary>Seeks the player to the specified position in seconds on the UI thread.</summary>
    public void SeekSeconds(double seconds)
    {
        _media.Dispatcher.Invoke(() =>
        {
            try
            {
                // Negative targets clamp to 0; values beyond the clip length are passed through
                // unchanged.
                double sec = Math.Max(0, seconds);
                _media.Position = TimeSpan.FromSeconds(sec);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[VS_PREVIEW_PLAYER_SEEK_FAIL]");
            }
        });
    }

    /// <summary>
    /// Attaches lifecycle event handlers to the MediaElement.
    /// Must be called on the UI thread.
    /// </summary>
    private void AttachHandlers()
    {
        _onOpened = (_, _) =>
        {
            try
            {
                lock (_gate)
                {
                    if (_media.NaturalDuration.HasTimeSpan)
                    {
                        _cachedDurationSeconds = _media.NaturalDuration.TimeSpan.TotalSeconds;
                    }
                }

                // Scale guard — detect if NaturalVideoWidth/Height exceed the MediaElement render area.
                // If WPF rendering scaling silently caps, log a diagnostic fingerprint.
                try
                {
                    int nw = _media.NaturalVideoWidth;
                    int nh = _media.NaturalVideoHeight;
                    double aw = _media.ActualWidth;
                    double ah = _media.ActualHeight;
                    // The nw and aw checks skip the comparison when the video size or layout size
                    // is not yet known (0).
                    if (nw > 0 && aw > 0 && (nw > aw || nh > ah))
                    {
                        Log.Debug("[VS_PREVIEW_SCALE_GUARD] Natural={NW}x{NH} Actual={AW}x{AH}", nw, nh, aw, ah);
                    }
                }
                catch { /* non-critical */ }

                // Reads through the property, taking the gate again; the lock is re-entrant on the
                // same thread.
                Log.Information("[VS_PREVIEW_PLAYER_OPENED] Duration={Duration:0.###}",
                    DurationSeconds);
            }
            catch
            {
                // ignore
            }
        };

        _onEnded = (_, _) =>
        {
            Log.Information("[VS_PREVIEW_PLAYER_ENDED]");
            MediaEnded?.Invoke();
        };

        _onFailed = (_, e) =>
        {
            // The same message goes to both the log and MediaFailed subscribers.
            string msg = e.ErrorException?.Message ?? "Media failed.";
            if (LogThrottle.ShouldLog("VS:Preview:Player:MediaFailed", TimeSpan.FromSeconds(5), out var sup))
            {
                if (sup > 0)
                {
                    Log.Information("[VS_THROTTLE_SUMMARY] Key={Key} Suppressed={Count} WindowSec={Window}", "VS:Preview:Player:MediaFailed", sup, 5);
                }
                Log.Error(e.ErrorException, "[VS_PREVIEW_PLAYER_FAILED] Msg={Msg} Fix=Re-encode clip to a supported codec", msg);
            }
            MediaFailed?.Invoke(msg);
        };

        _media.MediaOpened += _onOpened;
        _media.MediaEnded += _onEnded;
        _media.MediaFailed += _onFailed;
    }

    private async Task<string> ResolvePathAsync(string pathOrUrl, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl))
        {
            throw new ArgumentException("Path must not be empty.", nameof(pathOrUrl));
        }

        // If URL => SourceRef.FromUrl
        if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var abs) &&
            (abs.Scheme == Uri.UriSchemeHttp || abs.Scheme == Uri.UriSchemeHttps))
        {
            var srcRef = SourceRef.FromUrl(pathOrUrl);
            ResolvedSource resolved = await _sources.ResolveAsync(srcRef, ct).ConfigureAwait(false);
            // An empty local path from the provider is an error because the element needs a file
            // to open.
            if (string.IsNullOrWhiteSpace(resolved.LocalPath))
            {
                throw new InvalidOperationException("[VS_PREVIEW_RESOLVE_FAIL] ResolvedSource.LocalPath is empty. Fix=Check source provider.");
            }
            return resolved.LocalPath;
        }

        // If the local file exists, use it directly without going through ISourceProvider.ResolveAsync.
        string fullPath = Path.GetFullPath(pathOrUrl);
        // Existing files skip the provider entirely, so no provider processing applies to them.
        if (File.Exists(fullPath))
        {
            Log.Information("[VS_PREVIEW_LOCAL_BYPASS] Path={Path} Fix=Use local clip directly without audio-enforcing normalization", fullPath);
            return fullPath;
        }

        // Otherwise treat as local file and resolve for continuity
        var localRef = SourceRef.FromLocalFile(pathOrUrl);
        ResolvedSource resolvedLocal = await _sources.ResolveAsync(localRef, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(resolvedLocal.LocalPath))
        {
            throw new InvalidOperationException("[VS_PREVIEW_RESOLVE_FAIL] ResolvedSource.LocalPath is empty. Fix=Check source provider.");
        }
        return resolvedLocal.LocalPath;
    }
}

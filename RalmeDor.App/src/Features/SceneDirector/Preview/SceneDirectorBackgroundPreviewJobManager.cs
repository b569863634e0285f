/*
 * Tracks the status of a background preview as a series of snapshots. Each transition method
 * builds a snapshot with a new state and a reason, where a null reason becomes empty. Publish
 * copies it under a lock, stamps an increasing version, stores it as current and then raises
 * StateChanged. BeginPreparing sets the mode, and later transitions carry over the current
 * snapshot's mode.
 */
using System;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.Preview;

public sealed class SceneDirectorBackgroundPreviewJobManager
{
    private readonly object _gate = new();
    /// <summary>
    /// Publish replaces this reference wholesale and never changes it in place.
    /// </summary>
    private SceneDirectorBackgroundPreviewSnapshot _snapshot = new();
    /// <summary>
    /// Only incremented inside the lock, so the first Publish stamps version 1 and the next stamps
    /// 2, letting consumers order snapshots.
    /// </summary>
    private long _version;

    public event EventHandler<SceneDirectorBackgroundPreviewSnapshot>? StateChanged;

    public SceneDirectorBackgroundPreviewSnapshot Snapshot
    {
        get { lock (_gate) return _snapshot; }
    }

    public bool IsReady => Snapshot.State == SceneDirectorBackgroundPreviewState.Ready;

    /// <summary>
    /// Outdated also counts as preparing, so a stale preview is treated as still in progress.
    /// </summary>
    public bool IsPreparing => Snapshot.State is SceneDirectorBackgroundPreviewState.Preparing or SceneDirectorBackgroundPreviewState.Outdated;

    public SceneDirectorBackgroundPreviewSnapshot BeginPreparing(SceneDirectorBaseMotionMode mode, string reason)
    {
        return Publish(new SceneDirectorBackgroundPreviewSnapshot
        {
            State = SceneDirectorBackgroundPreviewState.Preparing,
            Mode = SceneDirectorBaseMotionModeHelper.Normalize(mode),
            Reason = reason ?? string.Empty,
            ChangedUtc = DateTime.UtcNow
        });
    }

    public SceneDirectorBackgroundPreviewSnapshot MarkReady(string reason)
    {
        // Reuses the mode from the last BeginPreparing rather than taking a new one.
        return Publish(new SceneDirectorBackgroundPreviewSnapshot
        {
            State = SceneDirectorBackgroundPreviewState.Ready,
            Mode = Snapshot.Mode,
            Reason = reason ?? string.Empty,
            ChangedUtc = DateTime.UtcNow
        });
    }

    public SceneDirectorBackgroundPreviewSnapshot MarkOutdated(string reason)
    {
        return Publish(new SceneDirectorBackgroundPreviewSnapshot
        {
            State = SceneDirectorBackgroundPreviewState.Outdated,
            Mode = Snapshot.Mode,
            Reason = reason ?? string.Empty,
            ChangedUtc = DateTime.UtcNow
        });
    }

    public SceneDirectorBackgroundPreviewSnapshot MarkFailed(string reason)
    {
        return Publish(new SceneDirectorBackgroundPreviewSnapshot
        {
            State = SceneDirectorBackgroundPreviewState.Failed,
            Mode = Snapshot.Mode,
            Reason = reason ?? string.Empty,
            ChangedUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Unlike the other transitions, this one returns nothing and moves the state to Unknown.
    /// </summary>
    public void Cancel(string reason)
    {
        Publish(new SceneDirectorBackgroundPreviewSnapshot
        {
            State = SceneDirectorBackgroundPreviewState.Unknown,
            Mode = Snapshot.Mode,
            Reason = reason ?? string.Empty,
            ChangedUtc = DateTime.UtcNow
        });
    }

    private SceneDirectorBackgroundPreviewSnapshot Publish(SceneDirectorBackgroundPreviewSnapshot next)
    {
        SceneDirectorBackgroundPreviewSnapshot snapshot;
        lock (_gate)
        {
            // Stores a copy, not the caller's object, and replaces a default ChangedUtc with the
            // current time.
            snapshot = new SceneDirectorBackgroundPreviewSnapshot
            {
                State = next.State,
                Mode = next.Mode,
                Reason = next.Reason ?? string.Empty,
                ChangedUtc = next.ChangedUtc == default ? DateTime.UtcNow : next.ChangedUtc,
                Version = ++_version
            };
            _snapshot = snapshot;
        }

        // Raised after the lock is released, passing the same instance that is returned.
        StateChanged?.Invoke(this, snapshot);
        return snapshot;
    }
}

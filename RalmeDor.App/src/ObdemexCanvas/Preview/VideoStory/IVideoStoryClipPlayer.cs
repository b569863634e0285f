/*
 * Contract for a playable clip: load a source asynchronously, control playback, seek and mute,
 * with events when playback ends or fails, the failure carrying a string.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeDor.App.ObdemexCanvas.Preview.VideoStory;

public interface IVideoStoryClipPlayer
{
    event Action MediaEnded;
    event Action<string> MediaFailed;

    bool IsMuted { get; }
    double PositionSeconds { get; }
    double DurationSeconds { get; }

    Task SetSourceAsync(string videoPath, CancellationToken ct);
    void Play();
    void Pause();
    void Stop();
    void SetMuted(bool muted);
    void SeekSeconds(double seconds);
}

/*
 * Holds the current time, duration and playing flag of a preview playhead, raising PropertyChanged
 * only when a value actually changes. Time and duration are clamped to zero or above and compared
 * with a 1e-9 tolerance, so tiny jitter fires no event. Each change also writes a debug log,
 * throttled per property through LogThrottle on a five-second window, and first writes a summary
 * when entries were suppressed.
 */
using System;
using System.ComponentModel;
using RalmeDor.Core.Infrastructure;
using Serilog;

namespace RalmeDor.App.ObdemexCanvas.Preview.VideoStory
{
    /// <summary>
    /// Minimal preview-local playhead state for the VideoStory preview transport loop.
    /// This model is intentionally preview-scoped and must not be treated as canonical timeline authority.
    /// </summary>
    public sealed class VideoStoryPlayhead : INotifyPropertyChanged
    {
        private double _currentTimeSeconds;
        private double _durationSeconds;
        private bool _isPlaying;

        /// <summary>
        /// Expression-bodied, so the contextual logger is built from the global Serilog logger on
        /// every access and follows any later reassignment of it.
        /// </summary>
        private static ILogger Log => Serilog.Log.Logger.ForContext<VideoStoryPlayhead>();

        public event PropertyChangedEventHandler? PropertyChanged;

        public double CurrentTimeSeconds
        {
            get => _currentTimeSeconds;
            set
            {
                // Clamping happens before the comparison, so setting -1 while already at 0
                // normalizes to 0.0 and returns without raising an event.
                var normalized = Math.Max(0.0, value);
                if (Math.Abs(_currentTimeSeconds - normalized) < 1e-09)
                    return;

                _currentTimeSeconds = normalized;
                // The event is raised before the throttle check, so subscribers see every change
                // even when its log line is suppressed.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentTimeSeconds)));
                // Each property passes its own key, so frequent time updates do not share a
                // throttle window with the duration or playing-state logs.
                if (LogThrottle.ShouldLog("VS:Preview:Playhead:Time", TimeSpan.FromSeconds(5), out var suppressed))
                {
                    if (suppressed > 0)
                        Log.Information("[VS_THROTTLE_SUMMARY] Key={Key} Suppressed={Count} WindowSec={Window}", "VS:Preview:Playhead:Time", suppressed, 5);

                    Log.Debug("[VS_PREVIEW_PLAYHEAD] Time={Time:0.###}", _currentTimeSeconds);
                }
            }
        }

        public double DurationSeconds
        {
            get => _durationSeconds;
            set
            {
                // Duration gets the same clamp and tolerance as time, and nothing here keeps the
                // current time within it.
                var normalized = Math.Max(0.0, value);
                if (Math.Abs(_durationSeconds - normalized) < 1e-09)
                    return;

                _durationSeconds = normalized;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DurationSeconds)));
                if (LogThrottle.ShouldLog("VS:Preview:Playhead:Duration", TimeSpan.FromSeconds(5), out var suppressed))
                {
                    if (suppressed > 0)
                        Log.Information("[VS_THROTTLE_SUMMARY] Key={Key} Suppressed={Count} WindowSec={Window}", "VS:Preview:Playhead:Duration", suppressed, 5);

                    Log.Debug("[VS_PREVIEW_DURATION] Duration={Duration:0.###}", _durationSeconds);
                }
            }
        }

        public bool IsPlaying
        {
            get => _isPlaying;
            set
            {
                // Exact comparison, so setting the same flag again neither raises an event nor
                // logs.
                if (_isPlaying == value)
                    return;

                _isPlaying = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPlaying)));
                if (LogThrottle.ShouldLog("VS:Preview:Playhead:IsPlaying", TimeSpan.FromSeconds(5), out var suppressed))
                {
                    if (suppressed > 0)
                        Log.Information("[VS_THROTTLE_SUMMARY] Key={Key} Suppressed={Count} WindowSec={Window}", "VS:Preview:Playhead:IsPlaying", suppressed, 5);

                    Log.Debug("[VS_PREVIEW_STATE] IsPlaying={IsPlaying}", _isPlaying);
                }
            }
        }
    }
}

/*
 * Holds a preview's playback position, length and playing state, and announces each change through
 * PropertyChanged so bound views can refresh. The setters floor the two times at zero and ignore
 * changes too small to matter. Each accepted change is logged at debug level. Reset sets all three
 * values back at once.
 */
using System;
using System.ComponentModel;
using Serilog;

namespace RalmeDor.App.ObdemexCanvas.Preview.Ranking;

public sealed class RankingPlayhead : INotifyPropertyChanged
{
    private double _currentTimeSeconds;
    private double _durationSeconds;
    private bool _isPlaying;

    /// <summary>
    /// This is evaluated on every access, so each log call builds a contextual logger from whatever
    /// the global logger is at that moment.
    /// </summary>
    private static ILogger Log => Serilog.Log.Logger.ForContext<RankingPlayhead>();

    public event PropertyChangedEventHandler? PropertyChanged;

    public double CurrentTimeSeconds
    {
        get => _currentTimeSeconds;
        set
        {
            // A negative input is stored as zero, so -2.5 becomes 0.0. The tolerance check uses
            // the clamped value, so setting -1 while already at 0 raises nothing.
            var clamped = Math.Max(0.0, value);
            if (Math.Abs(_currentTimeSeconds - clamped) < 0.000000001)
            {
                return;
            }

            _currentTimeSeconds = clamped;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentTimeSeconds)));
            Log.Debug("[RC_PLAYHEAD] CurrentTimeSeconds={Time:0.###}", _currentTimeSeconds);
        }
    }

    public double DurationSeconds
    {
        get => _durationSeconds;
        set
        {
            var clamped = Math.Max(0.0, value);
            if (Math.Abs(_durationSeconds - clamped) < 0.000000001)
            {
                return;
            }

            _durationSeconds = clamped;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DurationSeconds)));
            Log.Debug("[RC_PLAYHEAD] DurationSeconds={Duration:0.###}", _durationSeconds);
        }
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            if (_isPlaying == value)
            {
                return;
            }

            _isPlaying = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPlaying)));
            Log.Debug("[RC_PLAYHEAD] IsPlaying={IsPlaying}", _isPlaying);
        }
    }

    public void Reset()
    {
        // These lines write the fields directly and bypass the setters' change checks, so all
        // three notifications fire even when the values were already zero and not playing.
        _currentTimeSeconds = 0.0;
        _durationSeconds = 0.0;
        _isPlaying = false;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentTimeSeconds)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DurationSeconds)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPlaying)));
        Log.Debug("[RC_PLAYHEAD] Reset");
    }
}

/*
 * Throttles preview renders. TryBegin refuses while a render is marked in progress, or when under
 * 120 ms have passed since the last accepted start, and returns a status message for the user in
 * either case. Because _lastRenderMs starts at zero, this also refuses calls made within 120 ms of
 * construction. Callers must call End after every successful TryBegin, or all later attempts are
 * refused.
 */
using System;
using System.Diagnostics;

namespace RalmeDor.App.Features.SceneDirector.LookAudition;

public sealed class SceneDirectorLookAuditionPerformanceGuard
{
    private static readonly TimeSpan MinRenderSpacing = TimeSpan.FromMilliseconds(120);
    private readonly Stopwatch _watch = Stopwatch.StartNew();
    private long _lastRenderMs;
    private bool _isRendering;

    public bool TryBegin(out string creatorStatus)
    {
        creatorStatus = string.Empty;
        if (_isRendering)
        {
            creatorStatus = "Preparing another preview. Keeping the poster visible.";
            return false;
        }

        var now = _watch.ElapsedMilliseconds;
        if (now - _lastRenderMs < MinRenderSpacing.TotalMilliseconds)
        {
            creatorStatus = "Preview is cooling down for a smooth Scene Director.";
            return false;
        }

        _isRendering = true;
        _lastRenderMs = now;
        return true;
    }

    public void End()
    {
        _isRendering = false;
    }
}

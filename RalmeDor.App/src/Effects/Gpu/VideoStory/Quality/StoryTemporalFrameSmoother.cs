/*
 * Damps small frame-to-frame flicker in a sequence of RGBA frames for one effect, whose look
 * profile decides whether smoothing runs and how strong it is. The instance keeps the last
 * returned frame and its index, so Apply must be called in frame order. Each call smooths only
 * against the directly preceding index and a buffer of the same length; otherwise it passes the
 * frame through and starts over from it.
 */
using System;
using Serilog;
using RalmeDor.Core.RenderEngineV2.Gpu;

namespace RalmeDor.App.Effects.Gpu.VideoStory.Quality;

public sealed class StoryTemporalFrameSmoother
{
    private readonly StoryEffectLookProfile _profile;
    /// <summary>
    /// Last returned frame, smoothed or not. The array reference itself is kept, so any later
    /// change to that array affects the next blend.
    /// </summary>
    private byte[]? _previous;
    private int _previousFrameIndex = -1;

    public StoryTemporalFrameSmoother(string effectId)
    {
        _profile = StoryEffectLookProfileResolver.Resolve(effectId);
    }

    /// <summary>
    /// Returns the input array when nothing is smoothed and a new array otherwise. Example: indexes
    /// 4 then 6 break the run, so frame 6 passes through and frame 7 is smoothed against it.
    /// </summary>
    public byte[] Apply(byte[] currentRgba, int frameIndex)
    {
        if (!_profile.UseTemporalSmoothing || _profile.TemporalStrength <= 0.0001f)
        {
            Remember(currentRgba, frameIndex);
            return currentRgba;
        }

        if (_previous is null ||
            _previous.Length != currentRgba.Length ||
            frameIndex != _previousFrameIndex + 1)
        {
            Remember(currentRgba, frameIndex);
            return currentRgba;
        }

        var output = new byte[currentRgba.Length];
        var strength = _profile.TemporalStrength;

        // Steps 4 bytes per pixel. RGB are smoothed and alpha is written as 255.
        for (var i = 0; i < currentRgba.Length; i += 4)
        {
            output[i] = SmoothChannel(_previous[i], currentRgba[i], strength);
            output[i + 1] = SmoothChannel(_previous[i + 1], currentRgba[i + 1], strength);
            output[i + 2] = SmoothChannel(_previous[i + 2], currentRgba[i + 2], strength);
            output[i + 3] = 255;
        }

        // The smoothed output becomes the next reference, so damping compounds across a run of
        // still frames.
        Remember(output, frameIndex);
        // Counts smoothed frames only.
        GpuResourceRuntimeCounters.EffectLookTemporalSmoothingFrame();
        return output;
    }

    private void Remember(byte[] frame, int frameIndex)
    {
        _previous = frame;
        _previousFrameIndex = frameIndex;
    }

    private static byte SmoothChannel(byte previous, byte current, float strength)
    {
        var delta = current - previous;

        // Changes of 10 levels or more pass through unchanged, so motion and cuts stay sharp and
        // only small flicker is damped.
        if (Math.Abs(delta) >= 10)
            return current;

        // Moves the channel back toward the previous value by the strength fraction. With previous
        // 100, current 108 and strength 0.25, the result is 108 - 2 = 106.
        var smoothed = current - (delta * strength);
        return (byte)Math.Clamp((int)Math.Round((double)smoothed), 0, 255);
    }
}

/*
 * Holds one frame's RGBA bytes with its index and timestamp. The array is kept by reference, not
 * copied, and must not be null.
 */
using System;

namespace RalmeDor.App.RenderEngineV2.NativeGpu.MediaFoundation;

internal sealed class MediaFoundationRgbaFrame
{
    public MediaFoundationRgbaFrame(byte[] rgba, int frameIndex, TimeSpan timestamp)
    {
        Rgba = rgba ?? throw new ArgumentNullException(nameof(rgba));
        FrameIndex = frameIndex;
        Timestamp = timestamp;
    }

    public byte[] Rgba { get; }
    public int FrameIndex { get; }
    public TimeSpan Timestamp { get; }
}

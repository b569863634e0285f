/*
 * Holds the duration, channel count and sample rate that MediaLoader's audio probe fills in.
 */
using System;

namespace RalmeDor.Core.RenderEngineV2.Media;

public class AudioTrackInfo
{
    public TimeSpan Duration { get; set; }
    public int Channels { get; set; }
    public int SampleRate { get; set; }
}

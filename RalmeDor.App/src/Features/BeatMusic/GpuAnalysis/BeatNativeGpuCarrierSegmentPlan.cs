/*
 * Bundles one segment's candidate source window, duration, frame count, and source and timeline
 * start seconds.
 */
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic.GpuAnalysis;

internal sealed record BeatNativeGpuCarrierSegmentPlan(
    BeatMusicCandidateSourceWindow Window,
    double DurationSeconds,
    int FrameCount,
    double SourceStartSeconds,
    double TimelineStartSeconds);

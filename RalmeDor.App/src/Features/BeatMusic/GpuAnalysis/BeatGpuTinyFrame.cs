/*
 * Carries one small RGBA image with its pixel size and its timestamp in seconds.
 */
using System.Diagnostics.CodeAnalysis;

namespace RalmeDor.App.Features.BeatMusic.GpuAnalysis;

internal sealed record BeatGpuTinyFrame(
    double TimeSeconds,
    byte[] Rgba,
    int Width,
    int Height);

/*
 * Carries the motion values measured at one timestamp: a total, a set of named regions (some split
 * into left and right halves), and the current and previous mean luma.
 */
using System.Diagnostics.CodeAnalysis;

namespace RalmeDor.App.Features.BeatMusic.GpuAnalysis;

internal sealed record BeatGpuZoneMotionSample(
    double TimeSeconds,
    double Total,
    double Upper,
    double Center,
    double Core,
    double Hips,
    double Lower,
    double Feet,
    double Left,
    double Right,
    double HipLeft,
    double HipRight,
    double UpperLeft,
    double UpperRight,
    double FeetLeft,
    double FeetRight,
    double CurrentLumaMean,
    double PreviousLumaMean);

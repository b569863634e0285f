/*
 * Holds a route's story timeline as ten boundary times in seconds and repairs them so they run in
 * order within a clip. ValidateAndNormalize first clamps each boundary between its predecessor
 * plus 0.05 s and the total duration. A second pass then reopens Transition1End and pushes later
 * boundaries forward where they have collapsed together, and ToString prints the result.
 */
using System;

namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// Нормализованные временные окна сценария.
/// </summary>
public sealed class HookNarrativeWindows
{
    public string RouteId { get; set; } = string.Empty;

    public double HookImpactStart { get; set; }
    public double HookImpactEnd { get; set; }

    public double Beat2Start { get; set; }

    public double Transition1End { get; set; }

    public double MidEscalation1Start { get; set; }

    public double MidEscalation2Start { get; set; }

    public double PrePayoffStart { get; set; }

    public double Transition2Start { get; set; }

    public double PayoffStart { get; set; }
    public double PayoffHoldEnd { get; set; }

    public bool RequireMonotonicReveal { get; set; } = true;

    public bool ProtectedTimingRoute { get; set; } = true;

    public bool OceanThreatTheme { get; set; }

    public void ValidateAndNormalize(double totalDurationSeconds)
    {
        // A zero or negative duration becomes 0.01 s, so the upper bound is always positive.
        totalDurationSeconds = Math.Max(0.01, totalDurationSeconds);
        HookImpactStart = Clamp(HookImpactStart, 0, totalDurationSeconds);
        // Each clamp uses the already-clamped previous boundary, so with a total of 10 and every
        // input 0 the chain becomes 0, 0.05, 0.10 and so on up to 0.45 for PayoffHoldEnd.
        HookImpactEnd = Clamp(HookImpactEnd, HookImpactStart + 0.05, totalDurationSeconds);
        Beat2Start = Clamp(Beat2Start, HookImpactEnd + 0.05, totalDurationSeconds);
        Transition1End = Clamp(Transition1End, Beat2Start + 0.05, totalDurationSeconds);
        MidEscalation1Start = Clamp(MidEscalation1Start, Transition1End + 0.05, totalDurationSeconds);
        MidEscalation2Start = Clamp(MidEscalation2Start, MidEscalation1Start + 0.05, totalDurationSeconds);
        PrePayoffStart = Clamp(PrePayoffStart, MidEscalation2Start + 0.05, totalDurationSeconds);
        Transition2Start = Clamp(Transition2Start, PrePayoffStart + 0.05, totalDurationSeconds);
        PayoffStart = Clamp(PayoffStart, Transition2Start + 0.05, totalDurationSeconds);
        PayoffHoldEnd = Clamp(PayoffHoldEnd, PayoffStart + 0.05, totalDurationSeconds);

        // This is reached when late boundaries pile up at the total. Transition1End moves back to
        // 0.1 s before Transition2Start, but not before Beat2Start + 0.05, and each following line
        // restores a 0.05 s step, which can push later boundaries past the total. Only
        // PayoffHoldEnd is capped at the total.
        if (Transition1End >= Transition2Start) Transition1End = Math.Max(Beat2Start + 0.05, Transition2Start - 0.1);
        if (MidEscalation1Start <= Transition1End) MidEscalation1Start = Transition1End + 0.05;
        if (MidEscalation2Start <= MidEscalation1Start) MidEscalation2Start = MidEscalation1Start + 0.05;
        if (PrePayoffStart <= MidEscalation2Start) PrePayoffStart = MidEscalation2Start + 0.05;
        if (Transition2Start <= PrePayoffStart) Transition2Start = PrePayoffStart + 0.05;
        if (PayoffStart <= Transition2Start) PayoffStart = Transition2Start + 0.05;
        if (PayoffHoldEnd <= PayoffStart) PayoffHoldEnd = Math.Min(totalDurationSeconds, PayoffStart + 0.25);
    }

    private static double Clamp(double value, double min, double max)
    {
        // An inverted range resolves to min, so the lower bound wins: with a total of 1 and
        // HookImpactStart 0.98, HookImpactEnd becomes 1.03.
        if (max < min) max = min;
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    public override string ToString()
        => $"{RouteId}: HI {HookImpactStart:0.00}-{HookImpactEnd:0.00}, B2 {Beat2Start:0.00}, T1 {Transition1End:0.00}, M1 {MidEscalation1Start:0.00}, M2 {MidEscalation2Start:0.00}, PP {PrePayoffStart:0.00}, T2 {Transition2Start:0.00}, P {PayoffStart:0.00}-{PayoffHoldEnd:0.00}";
}

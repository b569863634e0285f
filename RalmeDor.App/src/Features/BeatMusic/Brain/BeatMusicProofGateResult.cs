/*
 * Immutable result that pairs a pass flag with quality scores, slot and effect counts, and warning
 * messages.
 */
using System.Collections.Generic;

namespace RalmeDor.App.Features.BeatMusic.Brain;

/// <summary>
/// Record equality compares Warnings by list reference, so results holding equal but separate lists
/// are unequal.
/// </summary>
internal sealed record BeatMusicProofGateResult(
    bool Pass,
    double QualityScore,
    int UniqueWindows,
    int EffectFamilies,
    double AverageEffectFit,
    double PunchShare,
    double RiskyFlashShare,
    int WeakSlots,
    int HighImpactSlots,
    int ModelBackedSlots,
    double AverageLoopRisk,
    IReadOnlyList<string> Warnings);

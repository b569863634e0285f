/*
 * Holds one variant's automatic effects plan as init-only values: its names, summary text, chosen
 * effect chips and a fallback count.
 */
using System;
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

internal sealed class BeatMusicVariantAutoFxPlan
{
    public string VariantName { get; init; } = string.Empty;
    public string StrategyLabel { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<BeatMusicEffectChip> Effects { get; init; } = Array.Empty<BeatMusicEffectChip>();
    public int FallbackCount { get; init; }
}

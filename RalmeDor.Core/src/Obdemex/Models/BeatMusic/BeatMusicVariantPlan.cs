namespace RalmeDor.Core.Obdemex.Models.BeatMusic;

/// <summary>
/// Editor-ready BeatMusic variant plan row.
/// </summary>
public sealed record BeatMusicVariantPlan(
    string Name,
    string Recipe,
    double Impact,
    double Flash,
    double CutDensity);

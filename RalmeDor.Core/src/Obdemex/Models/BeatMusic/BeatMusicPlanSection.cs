namespace RalmeDor.Core.Obdemex.Models.BeatMusic;

/// <summary>One section of the beat plan (intro, build, drop...) with its display colour.</summary>
public sealed record BeatMusicPlanSection(
    string Name,
    double StartSeconds,
    double EndSeconds,
    string AccentHex);

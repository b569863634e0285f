namespace RalmeDor.Core.Obdemex.Models.BeatMusic;

/// <summary>A beat on the music timeline; drops are flagged.</summary>
public sealed record BeatMusicBeatMarker(
    double TimeSeconds,
    string Label,
    bool IsDrop);

using System;
using System.Collections.Generic;

namespace RalmeDor.Core.Obdemex.Models.BeatMusic;

/// <summary>
/// The remix candidate the card currently plays: the variant and seeds it came from and its
/// source windows.
/// </summary>
public sealed class BeatMusicActiveRemixCandidate
{
    public string CandidateId { get; set; } = string.Empty;
    public string VariantName { get; set; } = string.Empty;
    public string Intent { get; set; } = string.Empty;
    public int Generation { get; set; }
    public int SceneSeed { get; set; }
    public int EffectSeed { get; set; }
    public int RhythmSeed { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string PreviewPath { get; set; } = string.Empty;
    public List<BeatMusicCandidateSourceWindow> SourceWindows { get; set; } = new();
    public List<string> EffectIds { get; set; } = new();
}

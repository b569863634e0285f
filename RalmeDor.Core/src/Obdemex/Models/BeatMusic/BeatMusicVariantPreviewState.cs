using System;
using System.Collections.Generic;

namespace RalmeDor.Core.Obdemex.Models.BeatMusic;

/// <summary>Build state of one variant's cached preview.</summary>
public sealed class BeatMusicVariantPreviewState
{
    public string Name { get; set; } = string.Empty;
    public string Recipe { get; set; } = string.Empty;
    public bool IsReady { get; set; }
    public bool IsBuilding { get; set; }
    public string Status { get; set; } = string.Empty;
    public string PreviewPath { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public string CacheFolder { get; set; } = string.Empty;
    public DateTime? BuiltAtUtc { get; set; }
    public List<BeatMusicCandidateSourceWindow> SourceWindows { get; set; } = new();
}

using System;
using System.Collections.Generic;

namespace RalmeDor.Core.Obdemex.Models.BeatMusic;

/// <summary>
/// One creator signal (favourite, render pick, fix request) with the windows and effects of the
/// remix it was given on.
/// </summary>
public sealed class BeatMusicFeedbackMemoryEntry
{
    public string SignalKind { get; set; } = string.Empty;
    public double SignalScore { get; set; }
    public string Action { get; set; } = string.Empty;
    public string PreviewPath { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public string VariantName { get; set; } = string.Empty;
    public string Intent { get; set; } = string.Empty;
    public int Generation { get; set; }
    public string CandidateId { get; set; } = string.Empty;
    public List<BeatMusicRankerMemoryWindow> Windows { get; set; } = new();
    public List<BeatMusicRankerMemoryEffect> Effects { get; set; } = new();
}

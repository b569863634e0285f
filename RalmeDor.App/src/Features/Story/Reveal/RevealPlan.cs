using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.Story.Diagnostics;

namespace RalmeDor.App.Features.Story.Reveal;

/// <summary>
/// Track index 0 is image A (hook), 1 is image B (build) and 2 is image C (payoff).
/// </summary>
public enum RevealTrackKind
{
    ImageA = 0,
    ImageB = 1,
    ImageC = 2
}

/// <summary>
/// One time span of an image track. MaxVisibilityPercent is 0–1; NarrativeLocked marks a window
/// that narration owns and that later passes must not open up.
/// </summary>
public sealed class RevealWindow
{
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public RevealState State { get; set; }
    public double MaxVisibilityPercent { get; set; }
    public bool NarrativeLocked { get; set; }
    public string Note { get; set; } = string.Empty;
}

public sealed class ImageRevealTrack
{
    public int Index { get; set; }
    public string ImagePath { get; set; } = string.Empty;
    public StoryImageRole Role { get; set; }
    public bool IsPayoffCarrier { get; set; }
    public string VisualEvidenceSummary { get; set; } = string.Empty;
    public List<RevealWindow> Windows { get; set; } = new();

    /// <summary>
    /// The window that holds the time, start inclusive and end exclusive; null in a gap.
    /// </summary>
    public RevealWindow? GetWindowAt(double seconds)
    {
        return Windows
            .OrderBy(w => w.StartSeconds)
            .FirstOrDefault(w => seconds >= w.StartSeconds && seconds < w.EndSeconds);
    }
}

public sealed class RevealPlan
{
    public List<ImageRevealTrack> Tracks { get; set; } = new();
    public List<StoryTimingWarning> Warnings { get; set; } = new();
    public bool HasPayoffProtection { get; set; }
    public double? PayoffProtectedUntilSeconds { get; set; }

    public ImageRevealTrack? GetTrack(int index)
    {
        return Tracks.FirstOrDefault(t => t.Index == index);
    }

    public ImageRevealTrack? GetTrack(RevealTrackKind kind)
    {
        return GetTrack((int)kind);
    }
}

/// <summary>
/// Timing floors and visibility caps for the ordered A→B→C reveal.
/// </summary>
public sealed class RevealRuleSet
{
    public static RevealRuleSet V1 { get; } = new();

    public double MinimumImageAReadableSeconds { get; init; } = 1.6d;
    public double MinimumImageBDominantSeconds { get; init; } = 1.2d;
    public double PayoffHintMaxVisibilityPercent { get; init; } = 0.14d;
    public double PrePayoffPartialMaxVisibilityPercent { get; init; } = 0.34d;
    public double PayoffLeakToleranceSeconds { get; init; } = 0.05d;
}

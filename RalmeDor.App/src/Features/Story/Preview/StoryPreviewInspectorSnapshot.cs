/*
 * Plain data objects that carry the narration preview inspector's state to the view: one top-level
 * snapshot plus item types for the scrub readout, zone strip, image states and warnings. Text
 * fields arrive preformatted, and the defaults supply placeholder wording so an empty snapshot
 * still renders.
 */
using System.Collections.Generic;
using RalmeDor.App.Features.Story.Diagnostics;

namespace RalmeDor.App.Features.Story.Preview;

public sealed class StoryPreviewInspectorSnapshot
{
    public bool IsEligible { get; set; }
    public string StatusTitle { get; set; } = string.Empty;
    public string StatusDetail { get; set; } = string.Empty;
    public string ScoreText { get; set; } = string.Empty;
    public string PayoffUnlockText { get; set; } = string.Empty;
    public string SummaryText { get; set; } = string.Empty;
    public double TotalDurationSeconds { get; set; }
    public double CurrentSeconds { get; set; }
    public double ProgressPercent { get; set; }
    /// <summary>
    /// Nested objects and lists all start non-null, so a view can bind to them before any data is
    /// assigned.
    /// </summary>
    public StoryPreviewScrubInfo ScrubInfo { get; set; } = new();
    public StoryDiagnosticPanelSnapshot DiagnosticPanel { get; set; } = new();
    public List<StoryPreviewZoneStripItem> Zones { get; set; } = new();
    public List<StoryPreviewImageStateItem> Images { get; set; } = new();
    public List<StoryPreviewWarningItem> Warnings { get; set; } = new();
}

public sealed class StoryPreviewScrubInfo
{
    public string TimeText { get; set; } = "0.0s";
    public string ZoneText { get; set; } = "Zone unavailable";
    public string ImageStateText { get; set; } = "No reveal plan loaded";
    public string CapText { get; set; } = "No visibility caps available";
    /// <summary>
    /// The default guidance names the toggles that enable the inspector.
    /// </summary>
    public string GuidanceText { get; set; } = "Enable Beat Markers + Metamorphosis to unlock the narration inspector.";
}

public sealed class StoryPreviewWarningItem
{
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string SuggestedFix { get; set; } = string.Empty;
    public string TimeText { get; set; } = string.Empty;
    public string SeverityText { get; set; } = string.Empty;
    public bool IsCritical { get; set; }
    public string AccentBrush { get; set; } = "#FFFFD27A";
}

public sealed class StoryPreviewZoneStripItem
{
    public string Title { get; set; } = string.Empty;
    public string TimeRangeText { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    /// <summary>
    /// FillBrush repeats the AccentBrush digits behind an alpha prefix, giving a translucent fill
    /// of the same hue by default.
    /// </summary>
    public string FillBrush { get; set; } = "#224B7896";
    public string AccentBrush { get; set; } = "#4B7896";
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// 64 is only the starting width; nothing here derives it from the zone's time range.
    /// </summary>
    public double BarWidth { get; set; } = 64;
}

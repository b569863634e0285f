namespace RalmeDor.App.Features.Story.Preview;

/// <summary>
/// The story action window the preview can jump to: its time span, the suggested playhead, and
/// the creator-facing texts and trust badge. HasWindow is false until an approved window exists.
/// </summary>
public sealed class GmadActionWindowPreviewSnapshot
{
    public bool HasWindow { get; set; }
    public double WindowStartSeconds { get; set; }
    public double WindowEndSeconds { get; set; }
    public double SuggestedHeadSeconds { get; set; }
    public string FamilyText { get; set; } = string.Empty;
    public string TargetText { get; set; } = string.Empty;
    public string ExecutorModeText { get; set; } = string.Empty;
    public string TimeText { get; set; } = string.Empty;
    public string SummaryText { get; set; } = string.Empty;
    public string TrustBadgeText { get; set; } = string.Empty;
    public string TrustAccentBrush { get; set; } = "#FF4B7896";
}

namespace RalmeDor.App.Features.Captions;

/// <summary>
/// Caption readability check of one story card; the counts are 0 when there is no usable text.
/// </summary>
public sealed class CaptionQualityCheckResult
{
    public string Summary { get; set; } = string.Empty;
    public string SafeZoneSummary { get; set; } = string.Empty;
    public string PreviewStrip { get; set; } = string.Empty;
    public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();
    public int EstimatedCueCount { get; set; }
    public int LongCueCount { get; set; }
    public int ShortDurationRiskCount { get; set; }
    public bool HasUsableText { get; set; }
}

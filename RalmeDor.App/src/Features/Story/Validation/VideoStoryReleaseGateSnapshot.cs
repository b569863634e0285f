/*
 * Mutable result of one release-gate evaluation: the tier, a pass flag, a summary, a failure
 * reason and label=value checklist entries.
 */
using System.Collections.Generic;

namespace RalmeDor.App.Features.Story.Validation;

public sealed class VideoStoryReleaseGateSnapshot
{
    public VideoStoryReleaseGateCategory Category { get; set; }

    public bool IsPassing { get; set; }

    public string Summary { get; set; } = string.Empty;

    public string FailureReason { get; set; } = string.Empty;

    public List<string> Checklist { get; } = new();
}

/*
 * Turns the result of SceneDirectorTimelineValidationService into a short summary holding a
 * headline, a detail line, the error and warning counts and the validity flag.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;
using System;
using System.Linq;
using System.Text.Json;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorEventValidationService
{
    private readonly SceneDirectorTimelineValidationService _timelineValidationService = new();

    public SceneDirectorEventValidationSummary Build(SceneDirectorTimeline? timeline)
    {
        var result = _timelineValidationService.Validate(timeline);
        var blockingCount = result.Issues.Count(x => x.Severity == SceneDirectorValidationSeverity.Error);
        var warningCount = result.Issues.Count(x => x.Severity == SceneDirectorValidationSeverity.Warning);
        // Errors take priority in the headline, so warnings are shown only when no errors exist.
        var headline = blockingCount > 0
            ? $"Validation found {blockingCount} blocking issue(s)."
            : warningCount > 0
                ? $"Validation found {warningCount} warning(s)."
                : "Validation is clean.";
        // Lists at most six distinct, non-blank issue codes joined by " | ". When no code remains,
        // the text is "No issues.", even if issues without codes were counted.
        var detail = string.Join(" | ", result.Issues.Select(x => x.Code).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().Take(6));
        if (string.IsNullOrWhiteSpace(detail))
        {
            detail = "No issues.";
        }

        return new SceneDirectorEventValidationSummary(headline, detail, blockingCount, warningCount, result.IsValid);
    }
}

/*
 * Immutable value holding one scene event's validation result: headline, codes, error and warning
 * counts, validity.
 */
using RalmeDor.App.ViewModels;
using RalmeDor.Core;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Positional record, so two summaries are equal when all five values match.
/// </summary>
public sealed record SceneDirectorEventValidationSummary(
    string Headline,
    string Codes,
    int ErrorCount,
    int WarningCount,
    bool IsValid);

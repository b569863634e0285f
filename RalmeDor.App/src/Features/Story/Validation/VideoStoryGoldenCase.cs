/*
 * Describes one golden validation case: an id, title, category, keywords, the action families it
 * expects, a minimum truth score and route, evidence and executor flags, all set once through init
 * accessors.
 */
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.MicroAnimation;

namespace RalmeDor.App.Features.Story.Validation;

public sealed class VideoStoryGoldenCase
{
    public string Id { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public VideoStoryGoldenCaseCategory Category { get; init; }

    public IReadOnlyList<string> Keywords { get; init; } = new List<string>();

    public IReadOnlyList<GmadActionFamily> ExpectedFamilies { get; init; } = new List<GmadActionFamily>();

    /// <summary>
    /// Cases that set no threshold of their own require 70.
    /// </summary>
    public double MinimumTruthScore { get; init; } = 70.0;

    public bool SupportsScriptOnlyRoute { get; init; } = true;

    public bool RequiresDetectionEvidence { get; init; }

    public bool RequiresDedicatedVisibleExecutor { get; init; }

    public string Notes { get; init; } = string.Empty;
}

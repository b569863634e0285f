/*
 * Carries one ambient smoke check's outcome: a pass flag, failure and warning messages, plan item
 * counts, and three plan hashes.
 */
using System.Collections.Generic;

namespace RalmeDor.App.Features.SceneDirector;

internal sealed record SceneDirectorAmbientTruthSmokeReport(
    bool Passed,
    IReadOnlyList<string> Failures,
    IReadOnlyList<string> Warnings,
    int TrackRangeCount,
    int SegmentCount,
    int RenderPlanItemCount,
    string RenderPlanHash,
    string TrackHash,
    string SegmentPlanHash);

/*
 * Checks a story plan against a registry of golden validation cases. Run builds a lowercased text
 * corpus from narration, script lines, still image paths and snapshot fields, then lets MatchCases
 * pick registry cases whose weighted evidence reaches 0.6. When none qualify it falls back to a
 * non-face-object case. Each chosen case passes or fails on the truth score and the availability
 * states. The pass rate, truth score and render trust together decide whether the story is an
 * external alpha candidate, and counts plus one diagnostic line per case go into the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.Story.Diagnostics;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.MicroAnimation.Truth;

namespace RalmeDor.App.Features.Story.Validation;

public sealed class VideoStoryTruthValidationReport
{
    /// <summary>
    /// Category names of the matched cases, joined with a bullet and de-duplicated ignoring case;
    /// stays Unknown when Run returns early.
    /// </summary>
    public string SuggestedCategoryText { get; set; } = "Unknown";
    public int RelevantCases { get; set; }
    public int PassedCases { get; set; }
    /// <summary>
    /// Passed over relevant cases, rounded to three decimals, so between 0 and 1.
    /// </summary>
    public double PassRate { get; set; }
    public bool UsedScriptOnlyRoute { get; set; }
    public bool HasDetectionEvidence { get; set; }
    public bool HasDedicatedVisibleExecutor { get; set; }
    public bool HasPreviewRenderParity { get; set; }
    public bool IsExternalAlphaCandidate { get; set; }
    public string Summary { get; set; } = string.Empty;
    public List<string> MatchedCaseIds { get; } = new();
    public List<string> DiagnosticLines { get; } = new();
}

public sealed class VideoStoryTruthValidationRunner
{
    public VideoStoryTruthValidationReport Run(
        VideoStoryCardData story,
        RalmeDor.App.Features.Story.Integration.StoryRevealSessionState state,
        RalmeDor.App.RenderEngineV2.VideoStory.VideoStoryEffectPlan plan,
        GmadPlanSnapshot snapshot,
        GmadTruthScoreSnapshot truth,
        GmadFamilyAvailabilitySnapshot availability,
        bool isRenderPlan)
    {
        _ = state;
        _ = plan;
        _ = isRenderPlan;

        var report = new VideoStoryTruthValidationReport();
        // Without a story, snapshot or truth score the report returns with the Unknown category,
        // zero counts and false flags.
        if (story is null || snapshot is null || truth is null)
        {
            report.Summary = "Golden-set validation unavailable because story, snapshot, or truth score is missing.";
            report.DiagnosticLines.Add("GoldenSet=unavailable");
            return report;
        }

        var corpus = BuildCorpus(story, snapshot);
        var cases = MatchCases(corpus, story, snapshot, truth, availability).ToList();
        if (cases.Count == 0)
        {
            // When no case scores enough, the first registry case in the NonFaceObject category is
            // used, so the counts below are at least one.
            cases.Add(VideoStoryGoldenCaseRegistry.All.First(x => x.Category == VideoStoryGoldenCaseCategory.NonFaceObject));
        }

        report.SuggestedCategoryText = string.Join(" • ", cases.Select(x => x.Category.ToString()).Distinct(StringComparer.OrdinalIgnoreCase));
        // Script-only means the snapshot extraction has no narration text while the story has at
        // least one non-blank script line.
        report.UsedScriptOnlyRoute = !HasNarration(snapshot) && HasScript(story);
        // Detection evidence needs High target certainty or better and a target binding that did
        // not fall back.
        report.HasDetectionEvidence = availability.TargetCertainty >= GmadVisualTargetCertaintyState.High && !snapshot.TargetBinding.UsedFallback;
        report.HasDedicatedVisibleExecutor = availability.ExecutorAvailability == GmadExecutorAvailabilityState.DedicatedVisibleExecutorActive;
        report.HasPreviewRenderParity = availability.RenderTrust == GmadRenderTrustState.FullParity;
        report.RelevantCases = cases.Count;

        foreach (var testCase in cases)
        {
            report.MatchedCaseIds.Add(testCase.Id);
            // Base pass needs a truth score at or above the case minimum and rules out the
            // metadata-only executor, fallback-visible preview and fallback-blocked render states.
            var pass = truth.FinalScore >= testCase.MinimumTruthScore
                       && availability.ExecutorAvailability != GmadExecutorAvailabilityState.MetadataOnlyExecutorMissing
                       && availability.PreviewVisibility != GmadPreviewVisibilityState.FallbackVisible
                       && availability.RenderTrust != GmadRenderTrustState.FallbackBlocked;

            if (testCase.RequiresDetectionEvidence)
            {
                pass &= report.HasDetectionEvidence;
            }

            if (testCase.RequiresDedicatedVisibleExecutor)
            {
                pass &= report.HasDedicatedVisibleExecutor;
            }

            // A case that does not support the script-only route fails whenever that route was
            // taken.
            if (!testCase.SupportsScriptOnlyRoute && report.UsedScriptOnlyRoute)
            {
                pass = false;
            }

            // For WeakSourceGuarded the result is replaced outright, ignoring every check above.
            // It passes when the truth score is 62 or less or target certainty is Medium or lower.
            if (testCase.Category == VideoStoryGoldenCaseCategory.WeakSourceGuarded)
            {
                pass = truth.FinalScore <= 62d || availability.TargetCertainty <= GmadVisualTargetCertaintyState.Medium;
            }

            if (pass)
            {
                report.PassedCases++;
            }

            report.DiagnosticLines.Add($"GoldenCase={testCase.Id}; Pass={pass}; MinTruth={testCase.MinimumTruthScore:0}; NeedsDetection={testCase.RequiresDetectionEvidence}; NeedsDedicated={testCase.RequiresDedicatedVisibleExecutor}");
        }

        // Example: 2 of 3 passing gives 0.667, shown as 67% in the summary.
        report.PassRate = report.RelevantCases <= 0
            ? 0d
            : Math.Round(report.PassedCases / (double)report.RelevantCases, 3);
        // An alpha candidate needs at least 60% passing, a truth score of 72 or more, and full
        // preview-render parity.
        report.IsExternalAlphaCandidate = report.PassRate >= 0.6d
                                           && truth.FinalScore >= 72d
                                           && availability.RenderTrust == GmadRenderTrustState.FullParity;
        report.Summary =
            $"Golden set {report.PassedCases}/{report.RelevantCases} ({report.PassRate:0%}) • Category={report.SuggestedCategoryText} • ScriptOnly={report.UsedScriptOnlyRoute} • Detection={report.HasDetectionEvidence} • Dedicated={report.HasDedicatedVisibleExecutor}";
        return report;
    }

    private static bool HasNarration(GmadPlanSnapshot snapshot)
    {
        // A null extraction or blank text counts as no narration.
        return !string.IsNullOrWhiteSpace(snapshot.Extraction?.FullNarrationText);
    }

    private static bool HasScript(VideoStoryCardData story)
    {
        // A null line list, null lines and blank text are skipped, so only a non-blank line
        // counts.
        return story.StoryLines?.Any(x => x != null && !string.IsNullOrWhiteSpace(x.Text)) == true;
    }

    private static string BuildCorpus(VideoStoryCardData story, GmadPlanSnapshot snapshot)
    {
        // Null strings become empty. The whole corpus is lowercased so the lowercase Contains
        // checks in MatchCases match whatever the source casing.
        var values = new List<string>
        {
            snapshot.Extraction?.FullNarrationText ?? string.Empty,
            string.Join(' ', story.GetNarrationLines().Select(x => x.Text ?? string.Empty)),
            string.Join(' ', story.GetOrderedStillImagePaths(false)),
            snapshot.Resolution.PrimaryFamily.ToString(),
            snapshot.TargetBinding.PrimaryTarget.ToString(),
            snapshot.HookStrategyFamily ?? string.Empty,
            snapshot.HookActionSummary ?? string.Empty,
            snapshot.HookTargetSummary ?? string.Empty,
            snapshot.HookRiskSummary ?? string.Empty,
            snapshot.TargetBinding.Reason ?? string.Empty
        };

        return string.Join(' ', values).ToLowerInvariant();
    }

    private static IEnumerable<VideoStoryGoldenCase> MatchCases(
        string corpus,
        VideoStoryCardData story,
        GmadPlanSnapshot snapshot,
        GmadTruthScoreSnapshot truth,
        GmadFamilyAvailabilitySnapshot availability)
    {
        // Story-level signals are computed once and reused for every registry case. Aura and smoke
        // also fire on corpus words, so "mist" anywhere in the narration or image paths counts.
        var oceanThreat = HookOceanThreatAnalyzer.IsOceanThreatStory(story, out _);
        var faceTarget = snapshot.TargetBinding.PrimaryTarget is GmadTargetKind.Subject or GmadTargetKind.FaceRegion or GmadTargetKind.FaceCenter;
        var reflectionTarget = snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.ReflectionSurface;
        var apertureTarget = snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.Aperture;
        var lightTarget = snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.LightSource;
        var auraTarget = snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.AuraZone
                         || corpus.Contains("aura")
                         || corpus.Contains("glow")
                         || corpus.Contains("rune")
                         || corpus.Contains("sigil");
        var smokeTarget = snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.SmokeZone
                          || corpus.Contains("smoke")
                          || corpus.Contains("fog")
                          || corpus.Contains("mist")
                          || corpus.Contains("dust")
                          || corpus.Contains("embers");
        // Weak source here means a truth score below 62, while the WeakSourceGuarded pass check in
        // Run also accepts exactly 62.
        var weakSource = truth.FinalScore < 62d || availability.TargetCertainty <= GmadVisualTargetCertaintyState.Medium;

        foreach (var testCase in VideoStoryGoldenCaseRegistry.All)
        {
            // Each case sums weights: a keyword hit is 0.6, an expected action family 0.5,
            // script-only evidence 0.75, plus a category-specific bonus. Only a total of 0.6 or
            // more returns the case.
            var matchScore = 0d;
            // The keyword test ignores case, so mixed-case registry keywords still match the
            // lowercased corpus.
            var keywordMatch = testCase.Keywords.Any(k => corpus.Contains(k, StringComparison.OrdinalIgnoreCase));
            var familyMatch = testCase.ExpectedFamilies.Contains(snapshot.Resolution.PrimaryFamily);
            // The script-only bonus applies only to the ScriptOnly category. It needs non-blank
            // narration lines on the story but no extraction narration text.
            var scriptOnlyMatch = testCase.Category == VideoStoryGoldenCaseCategory.ScriptOnly
                                  && story.GetNarrationLines().Any(x => !string.IsNullOrWhiteSpace(x.Text))
                                  && string.IsNullOrWhiteSpace(snapshot.Extraction?.FullNarrationText);

            if (keywordMatch)
            {
                matchScore += 0.6d;
            }

            if (familyMatch)
            {
                matchScore += 0.5d;
            }

            if (scriptOnlyMatch)
            {
                matchScore += 0.75d;
            }

            switch (testCase.Category)
            {
                case VideoStoryGoldenCaseCategory.HorrorMirror:
                    if (reflectionTarget) matchScore += 0.55d;
                    break;
                case VideoStoryGoldenCaseCategory.HauntedHallway:
                    if (apertureTarget || corpus.Contains("hallway") || corpus.Contains("corridor")) matchScore += 0.55d;
                    break;
                case VideoStoryGoldenCaseCategory.LampOrNeonFlicker:
                    if (lightTarget || snapshot.Resolution.PrimaryFamily == GmadActionFamily.SurfaceLightFlow) matchScore += 0.55d;
                    break;
                case VideoStoryGoldenCaseCategory.OceanOrReflection:
                    if (oceanThreat || snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.ThreatDirection || snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.ReflectionSurface) matchScore += 0.65d;
                    break;
                case VideoStoryGoldenCaseCategory.TempleOrAura:
                    if (auraTarget || snapshot.Resolution.PrimaryFamily == GmadActionFamily.GlyphCurseSigil || snapshot.Resolution.PrimaryFamily == GmadActionFamily.AuraGlowSurge) matchScore += 0.55d;
                    break;
                case VideoStoryGoldenCaseCategory.ApocalypseDustSmoke:
                    if (smokeTarget || snapshot.Resolution.PrimaryFamily == GmadActionFamily.SmokeFogDrift || snapshot.Resolution.PrimaryFamily == GmadActionFamily.AtmosphereDriftLayer || snapshot.Resolution.PrimaryFamily == GmadActionFamily.EnvironmentCollapseShake) matchScore += 0.55d;
                    break;
                case VideoStoryGoldenCaseCategory.CreatureFace:
                    if (faceTarget) matchScore += 0.55d;
                    break;
                case VideoStoryGoldenCaseCategory.NonFaceObject:
                    // The 0.30 NonFaceObject bonus cannot qualify a case alone; with a family
                    // match it reaches 0.80.
                    if (!faceTarget && !reflectionTarget) matchScore += 0.30d;
                    break;
                case VideoStoryGoldenCaseCategory.WeakSourceGuarded:
                    if (weakSource) matchScore += 0.85d;
                    break;
            }

            // Ocean-threat stories penalise categories whose defining target is absent. A
            // HorrorMirror case with only a keyword hit (0.6) and no reflection target drops to
            // 0.15 and is excluded.
            if (oceanThreat)
            {
                if (testCase.Category == VideoStoryGoldenCaseCategory.HauntedHallway && !apertureTarget) matchScore -= 0.45d;
                if (testCase.Category == VideoStoryGoldenCaseCategory.HorrorMirror && !reflectionTarget) matchScore -= 0.45d;
                if (testCase.Category == VideoStoryGoldenCaseCategory.CreatureFace && !faceTarget) matchScore -= 0.35d;
            }

            // Cases are yielded lazily in registry order, and Run materialises them with ToList.
            if (matchScore >= 0.6d)
            {
                yield return testCase;
            }
        }
    }
}

/*
 * Builds a read-only snapshot of how a video story card will render, taken from its effect plan,
 * its Scene Director projection, its ordered still images and its raw video sources, and flattens
 * it into plain property classes. VideoStoryRenderContractBuilder.Build reads the story and plan
 * once and copies each non-null plan segment into a contract segment with derived flags and layer
 * counts. It then groups the transition segments by boundary key so that each key yields one
 * boundary. The aggregate counts on the contract are recomputed from Segments on every read. The
 * gate report classes hold severity-tagged issues and before/after counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

public sealed class VideoStoryRenderContract
{
    public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;

    public string Mode { get; set; } = string.Empty;

    public string Stage { get; set; } = string.Empty;

    public string CardId { get; set; } = string.Empty;

    public bool RenderPlan { get; set; }

    public bool SceneDirectorOverrideActive { get; set; }

    public bool ProjectedPlanAvailable { get; set; }

    public int ProjectedTimelineRevision { get; set; }

    public int ProjectedRenderEventCount { get; set; }

    public int ProjectedHookEventCount { get; set; }

    public int ProjectedHybridEventCount { get; set; }

    public int ProjectedUserEventCount { get; set; }

    public string ProjectionSummary { get; set; } = string.Empty;

    public string PlanSource { get; set; } = string.Empty;

    public string PlanSummary { get; set; } = string.Empty;

    public string OwnerChainSummary { get; set; } = string.Empty;

    public double TotalDurationSeconds { get; set; }

    public int OrderedImageCount { get; set; }

    public List<string> OrderedImages { get; set; } = new();

    public bool VideoSourceMode { get; set; }

    public int VideoSourceCount { get; set; }

    public List<string> VideoSources { get; set; } = new();

    /// <summary>
    /// These totals are recomputed from Segments on every access, so adding, removing or replacing
    /// segments changes them without any extra bookkeeping.
    /// </summary>
    public int SceneDirectorVisualSegmentCount => Segments.Count(x => x.IsSceneDirectorVisual);

    public int SceneDirectorVisualLayerCount => Segments.Sum(x => x.SceneDirectorVisualLayerCount);

    /// <summary>
    /// Adds flagged segments to the visual layers across all segments; for example, 2 flagged
    /// segments plus 3 owner layers gives 5.
    /// </summary>
    public int SceneDirectorVisualCount => SceneDirectorVisualSegmentCount + SceneDirectorVisualLayerCount;

    public int BeatLabOverlayLayerCount => Segments.Sum(x => x.BeatLabOverlayLayerCount);

    public int StructureCarrierCount => Segments.Count(x => x.IsStructureCarrier);

    public int TransitionCount => Segments.Count(x => x.IsTransition);

    /// <summary>
    /// Build adds one entry per distinct boundary key among transition segments, in the order each
    /// key first appears in Segments.
    /// </summary>
    public List<VideoStoryRenderContractBoundary> Boundaries { get; set; } = new();

    public List<VideoStoryRenderContractSegment> Segments { get; set; } = new();
}

public sealed class VideoStoryRenderContractBoundary
{
    public string BoundaryKey { get; set; } = string.Empty;

    public string PrimaryPhaseKey { get; set; } = string.Empty;

    public string SecondaryPhaseKey { get; set; } = string.Empty;

    public string EffectId { get; set; } = string.Empty;

    public double StartSeconds { get; set; }

    public double EndSeconds { get; set; }
}

public sealed class VideoStoryRenderContractSegment
{
    public string Id { get; set; } = string.Empty;

    public string Role { get; set; } = string.Empty;

    public string EffectId { get; set; } = string.Empty;

    public double StartSeconds { get; set; }

    public double EndSeconds { get; set; }

    public string PrimaryPhaseKey { get; set; } = string.Empty;

    public string SecondaryPhaseKey { get; set; } = string.Empty;

    public string BoundaryKey { get; set; } = string.Empty;

    public bool IsTransition { get; set; }

    public bool IsSceneDirectorVisual { get; set; }

    public bool IsStructureCarrier { get; set; }

    public int SceneDirectorVisualLayerCount { get; set; }

    public int BeatLabOverlayLayerCount { get; set; }

    public string Notes { get; set; } = string.Empty;
}

public sealed class VideoStoryRenderGateReport
{
    public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;

    public string Mode { get; set; } = string.Empty;

    public string CardId { get; set; } = string.Empty;

    public bool RenderPlan { get; set; }

    public bool WasNormalized { get; set; }

    public bool WasBlocked { get; set; }

    /// <summary>
    /// Severity is compared to "Warning" or "Error" without regard to case, so issues with any
    /// other severity, including the default "Info", count toward neither total.
    /// </summary>
    public int WarningCount => Issues.Count(x => string.Equals(x.Severity, "Warning", StringComparison.OrdinalIgnoreCase));

    public int ErrorCount => Issues.Count(x => string.Equals(x.Severity, "Error", StringComparison.OrdinalIgnoreCase));

    public int NormalizedCount { get; set; }

    public int BeforeSegmentCount { get; set; }

    public int AfterSegmentCount { get; set; }

    public int BeforeBoundaryCount { get; set; }

    public int AfterBoundaryCount { get; set; }

    public string ContractParityState { get; set; } = string.Empty;

    public string ContractSummary { get; set; } = string.Empty;

    public List<string> Actions { get; set; } = new();

    public List<VideoStoryRenderGateIssue> Issues { get; set; } = new();
}

public sealed class VideoStoryRenderGateIssue
{
    public string Severity { get; set; } = "Info";

    public string Code { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;
}

internal static class VideoStoryRenderContractBuilder
{
    public static VideoStoryRenderContract Build(
        VideoStoryCardData story,
        VideoStoryEffectPlan plan,
        bool renderPlan,
        string mode,
        string stage)
    {
        SceneDirectorProjectedPlan projectedPlan = story.SceneDirectorProjectedPlan;
        // Keeps only units that are non-null, are video clips and have a non-blank source path, so
        // VideoSourceCount and VideoSources reflect only usable clips.
        List<StoryMediaUnit> videoUnits = story.GetRawVideoSourceMediaUnits(false)
            .Where(x => x != null && x.IsVideoClip && !string.IsNullOrWhiteSpace(x.SourcePath))
            .ToList();

        // When there is no projected plan, every projected count falls back to 0, and
        // ProjectedPlanAvailable is the only thing that tells a missing plan apart from one with
        // zero events. An empty plan CardId becomes "<unknown>"; any other id is written in
        // hyphenated "D" form. Image and video lists keep file names only and drop blank names, so
        // OrderedImageCount can differ from OrderedImages.Count. VideoSourceMode needs both the
        // story's raw-video flag and at least one usable clip.
        VideoStoryRenderContract contract = new()
        {
            GeneratedAtUtc = DateTime.UtcNow,
            Mode = mode,
            Stage = stage,
            CardId = plan.CardId != Guid.Empty ? plan.CardId.ToString("D") : "<unknown>",
            RenderPlan = renderPlan,
            SceneDirectorOverrideActive = story.SceneDirectorRenderOverrideEnabled,
            ProjectedPlanAvailable = projectedPlan != null,
            ProjectedTimelineRevision = projectedPlan?.TimelineRevision ?? 0,
            ProjectedRenderEventCount = projectedPlan?.RenderEventCount ?? 0,
            ProjectedHookEventCount = projectedPlan?.HookEventCount ?? 0,
            ProjectedHybridEventCount = projectedPlan?.HybridEventCount ?? 0,
            ProjectedUserEventCount = projectedPlan?.UserEventCount ?? 0,
            ProjectionSummary = story.SceneDirectorProjectionSummary ?? string.Empty,
            PlanSource = plan.PlanSource ?? string.Empty,
            PlanSummary = plan.PlanSummary ?? string.Empty,
            OwnerChainSummary = plan.OwnerChainSummary ?? string.Empty,
            TotalDurationSeconds = plan.TotalDurationSeconds,
            OrderedImageCount = story.GetOrderedStillImageCount(false),
            OrderedImages = story.GetOrderedStillImagePaths(false)
                .Select(Path.GetFileName)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Cast<string>()
                .ToList(),
            VideoSourceMode = story.HasRawVideoSource(false) && videoUnits.Count > 0,
            VideoSourceCount = videoUnits.Count,
            VideoSources = videoUnits.Select(x => Path.GetFileName(x.SourcePath))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Cast<string>()
                .ToList()
        };

        // Null segments are skipped, and the remaining ones keep the plan's order, which also sets
        // the order in which boundaries appear.
        foreach (VideoStoryEffectSegment segment in plan.OrderedSegments.Where(x => x != null))
        {
            // The key is resolved per segment before grouping, so transitions that share a Scene
            // Director order pair, a phase pair or an exact time window collapse into one
            // boundary.
            string boundaryKey = ResolveBoundaryKey(segment);
            contract.Segments.Add(new VideoStoryRenderContractSegment
            {
                Id = segment.Id ?? string.Empty,
                Role = segment.Role.ToString(),
                EffectId = segment.EffectId ?? string.Empty,
                StartSeconds = segment.StartSeconds,
                EndSeconds = segment.EndSeconds,
                PrimaryPhaseKey = segment.PrimaryPhaseKey ?? string.Empty,
                SecondaryPhaseKey = segment.SecondaryPhaseKey ?? string.Empty,
                BoundaryKey = boundaryKey,
                IsTransition = IsTransition(segment),
                IsSceneDirectorVisual = VideoStoryEffectPlanResolver.IsSceneDirectorVisualSegment(segment),
                IsStructureCarrier = VideoStoryEffectPlanResolver.IsStructureOnlyCarrier(segment),
                SceneDirectorVisualLayerCount = CountSceneDirectorVisualLayers(segment),
                BeatLabOverlayLayerCount = CountBeatLabOverlayLayers(segment),
                Notes = segment.TransitionPurposeSummary ?? string.Empty
            });
        }

        // Only transition segments form boundaries; non-transition segments keep their key but
        // never add a boundary.
        foreach (IGrouping<string, VideoStoryRenderContractSegment> boundaryGroup in contract.Segments
                     .Where(x => x.IsTransition)
                     .GroupBy(x => x.BoundaryKey))
        {
            // The anchor is the earliest-starting transition, with ties going to the longest one;
            // for spans 4.0–4.5 and 4.0–5.0 it picks 4.0–5.0, and the boundary copies that span
            // and its effect.
            VideoStoryRenderContractSegment anchor = boundaryGroup
                .OrderBy(x => x.StartSeconds)
                .ThenByDescending(x => x.EndSeconds - x.StartSeconds)
                .First();

            contract.Boundaries.Add(new VideoStoryRenderContractBoundary
            {
                BoundaryKey = boundaryGroup.Key,
                StartSeconds = anchor.StartSeconds,
                EndSeconds = anchor.EndSeconds,
                PrimaryPhaseKey = anchor.PrimaryPhaseKey,
                SecondaryPhaseKey = anchor.SecondaryPhaseKey,
                EffectId = anchor.EffectId
            });
        }

        return contract;
    }

    /// <summary>
    /// Counts only layers whose params hold "sceneDirectorVisualOwner" at 1.0 or more; a missing
    /// key or a value such as 0.5 does not count, and null layers are ignored.
    /// </summary>
    private static int CountSceneDirectorVisualLayers(VideoStoryEffectSegment segment)
    {
        if (segment?.EffectLayers == null || segment.EffectLayers.Count == 0)
        {
            return 0;
        }

        return segment.EffectLayers.Count(layer =>
            layer?.EffectParams != null &&
            layer.EffectParams.TryGetValue("sceneDirectorVisualOwner", out double ownerFlag) &&
            ownerFlag >= 1.0);
    }

    /// <summary>
    /// Works like CountSceneDirectorVisualLayers but tests the "BeatLabFxOverlayOnly" param, again
    /// counting a layer only when the value is at least 1.0.
    /// </summary>
    private static int CountBeatLabOverlayLayers(VideoStoryEffectSegment segment)
    {
        if (segment?.EffectLayers == null || segment.EffectLayers.Count == 0)
        {
            return 0;
        }

        return segment.EffectLayers.Count(layer =>
            layer?.EffectParams != null &&
            layer.EffectParams.TryGetValue("BeatLabFxOverlayOnly", out double overlayFlag) &&
            overlayFlag >= 1.0);
    }

    /// <summary>
    /// A segment counts as a transition when either its role says so or the catalog classifies its
    /// effect id as one, so a transition effect placed under another role still forms a boundary.
    /// </summary>
    internal static bool IsTransition(VideoStoryEffectSegment segment)
    {
        if (segment == null)
        {
            return false;
        }

        return segment.Role == VideoStoryEffectRole.Transition ||
               VideoStoryEffectCatalog.IsTransition(segment.EffectId);
    }

    /// <summary>
    /// Picks the first key source that applies: Scene Director boundary order values, then phase
    /// keys, then the segment's time window. Segments that produce the same string are treated as
    /// one boundary.
    /// </summary>
    internal static string ResolveBoundaryKey(VideoStoryEffectSegment segment)
    {
        if (segment == null)
        {
            return string.Empty;
        }

        // Both order params must be present. Each is rounded to the nearest integer with
        // Math.Round's default midpoint-to-even rule, so 2.6 and 4.4 give "Order:3->4", and 2.5
        // rounds to 2.
        if (segment.EffectParams != null &&
            segment.EffectParams.TryGetValue("sceneDirectorBoundaryStartOrder", out double startOrder) &&
            segment.EffectParams.TryGetValue("sceneDirectorBoundaryEndOrder", out double endOrder))
        {
            return $"Order:{(int)Math.Round(startOrder)}->{(int)Math.Round(endOrder)}";
        }

        // Applies when either phase key is non-blank. Only a null key becomes "-", while an empty
        // or whitespace key is kept as it is, so "Intro" with null gives "Intro->-".
        if (!string.IsNullOrWhiteSpace(segment.PrimaryPhaseKey) || !string.IsNullOrWhiteSpace(segment.SecondaryPhaseKey))
        {
            return $"{segment.PrimaryPhaseKey ?? "-"}->{segment.SecondaryPhaseKey ?? "-"}";
        }

        // Falls back to the time span at three decimals, formatted with the current culture, so
        // 1.5 to 2 gives "Window:1.500->2.000" where '.' is the separator. Transitions with
        // identical windows merge into one boundary.
        return $"Window:{segment.StartSeconds:0.000}->{segment.EndSeconds:0.000}";
    }
}

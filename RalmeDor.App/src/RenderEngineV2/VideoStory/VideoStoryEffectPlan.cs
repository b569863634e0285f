using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

/// <summary>
/// Time-ordered effect plan of one video-story render: segments carrying an effect id, its
/// parameters and the layers stacked on it, plus the beat times the plan was built from.
/// </summary>
public sealed partial class VideoStoryEffectPlan
{
    /// <summary>
    /// The list can be filled directly, bypassing Add, so readers filter out null entries.
    /// </summary>
    public List<VideoStoryEffectSegment> Segments { get; set; } = new();

    /// <summary>
    /// Builds a new sorted list on each read and never reorders Segments. Equal starts fall back to
    /// ExecutionOrder.
    /// </summary>
    public IReadOnlyList<VideoStoryEffectSegment> OrderedSegments =>
        Segments.Where(x => x != null)
            .OrderBy(x => x.StartSeconds)
            .ThenBy(x => x.ExecutionOrder)
            .ToList();

    public Guid CardId { get; set; }
    public double TotalDurationSeconds { get; set; }
    public double Beat1Seconds { get; set; }
    public double? Beat2Seconds { get; set; }
    public double? Beat3Seconds { get; set; }
    public double? StoredBeat2Seconds { get; set; }
    public double? StoredBeat3Seconds { get; set; }
    public double? CompiledTransition1StartSeconds { get; set; }
    public double? CompiledTransition1EndSeconds { get; set; }
    public double? CompiledTransition2StartSeconds { get; set; }
    public double? CompiledTransition2EndSeconds { get; set; }
    public bool BeatModeEnabled { get; set; }
    public bool MetamorphosisEnabled { get; set; }
    public string? DefaultMotionEffectId { get; set; }
    public string? ActivationReason { get; set; }
    public string? DeliveryPackId { get; set; }
    public string? DeliveryPlanSummary { get; set; }
    public bool DirectorTruthLocked { get; set; }
    public string? OwnerChainSummary { get; set; }
    public string? PlanSource { get; set; }
    public string? PlanSummary { get; set; }
    public string? PrimaryDeliveryClass { get; set; }
    public int SceneBStageCount { get; set; }
    public bool SequenceScaleReady { get; set; }
    public string? TruthState { get; set; }
    public string? PlanFingerprint { get; set; }
    public string? StoryContractFingerprint { get; set; }
    public string? CompiledTimelineFingerprint { get; set; }
    public string? DiagnosticLogSummary { get; set; }
    public string? DirectorExplainabilitySummary { get; set; }
    public string? SequenceRoutingSummary { get; set; }
    public string? HookPhasePlanSummary { get; set; }
    public string? HookPrimaryFamily { get; set; }
    public string? HookPrimaryType { get; set; }
    public bool IsNlrs { get; set; }
    public bool LegacySemanticFallbackUsed { get; set; }
    public bool HasPayoffProtection { get; set; }
    public string? GmadUiState { get; set; }
    public string? GmadReadinessSummary { get; set; }
    public string? GmadFallbackSummary { get; set; }
    public string? GmadParityFingerprint { get; set; }
    public string? GmadRenderProofSummary { get; set; }
    public bool FilmicContractAvailable { get; set; }
    public double FilmicConfidenceScore { get; set; }
    public string? FilmicHookStrategy { get; set; }
    public string? FilmicNodeSummary { get; set; }
    public string? FilmicRelationSummary { get; set; }
    public string? FilmicVisibilitySummary { get; set; }
    public string? FilmicFocusGuidanceSummary { get; set; }
    public string? FilmicRevealPolicySummary { get; set; }
    public string? FilmicRevealOwnershipSummary { get; set; }
    public string? FilmicProtectedZoneSummary { get; set; }
    public int FilmicProtectedZoneCount { get; set; }
    public int FilmicLateRevealZoneCount { get; set; }
    public bool FilmicProtectLateRevealFromHook { get; set; }
    public bool FilmicPreferReflectionCrosscheck { get; set; }
    public bool FilmicPreferThresholdGuidance { get; set; }
    public bool FilmicRequireReadableFinalLock { get; set; }

    /// <summary>
    /// A null segment is ignored.
    /// </summary>
    public void Add(VideoStoryEffectSegment segment)
    {
        if (segment == null)
            return;

        Segments.Add(segment);
    }
}

/// <summary>
/// One timed effect window of a video-story plan.
/// </summary>
public sealed class VideoStoryEffectSegment
{
    public string? Id { get; set; }
    public VideoStoryEffectRole Role { get; set; }
    public VideoStoryScenePhase Phase { get; set; }
    public VideoStoryEffectOwnership Ownership { get; set; }
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    /// <summary>
    /// Never negative; an inverted segment reads as zero length.
    /// </summary>
    public double DurationSeconds => Math.Max(0, EndSeconds - StartSeconds);
    public string EffectId { get; set; } = string.Empty;
    public double FadeOutSeconds { get; set; }
    public string? PrimaryPhaseKey { get; set; }
    public string? SecondaryPhaseKey { get; set; }
    public bool AllowClipOverride { get; set; }
    public bool ProtectTransitionWindow { get; set; }
    public bool AllowSuppression { get; set; }
    /// <summary>
    /// Keys ignore case. The property can be set to null, so readers must check.
    /// </summary>
    public Dictionary<string, double>? EffectParams { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<VideoStoryEffectLayer> EffectLayers { get; set; } = new();
    public string? TransitionPurposeSummary { get; set; }
    public string? ExecutorSummary { get; set; }
    public string? PhaseExplainabilitySummary { get; set; }
    public double StartOffsetNormalized { get; set; }
    /// <summary>
    /// The default offsets cover the whole segment.
    /// </summary>
    public double EndOffsetNormalized { get; set; } = 1.0;
    public double IntensityWeight { get; set; } = 1.0;
    public int ExecutionOrder { get; set; }

    public Dictionary<string, string>? StringMetadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public bool HasEffectLayers => EffectLayers != null && EffectLayers.Count > 0;

    /// <summary>
    /// A new list on each read, with nulls dropped and entries sorted by ExecutionOrder.
    /// </summary>
    public IReadOnlyList<VideoStoryEffectLayer> OrderedLayers =>
        (EffectLayers ?? new List<VideoStoryEffectLayer>()).Where(x => x != null).OrderBy(x => x.ExecutionOrder).ToList();

    /// <summary>
    /// Half-open windows: 1 to 2 s and 2 to 3 s do not overlap.
    /// </summary>
    public bool Overlaps(double startSeconds, double endSeconds) => StartSeconds < endSeconds && startSeconds < EndSeconds;

    /// <summary>
    /// The start is inclusive and the end exclusive, the same rule as Overlaps.
    /// </summary>
    public bool Contains(double timeSeconds) => timeSeconds >= StartSeconds && timeSeconds < EndSeconds;

    /// <summary>
    /// A segment without layers gets one base layer that carries its own effect and params, so
    /// every segment renders through the layer model.
    /// </summary>
    public void EnsureLayerModel()
    {
        EffectLayers ??= new List<VideoStoryEffectLayer>();
        // Nothing is added when layers exist or the effect id is blank. The base layer gets copies
        // of the dictionaries, so later edits to the layer leave the segment unchanged.
        if (EffectLayers.Count > 0 || string.IsNullOrWhiteSpace(EffectId))
            return;

        EffectLayers.Add(new VideoStoryEffectLayer
        {
            Role = StoryEffectFamilyRole.Base,
            EffectId = EffectId,
            EffectParams = EffectParams == null ? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, double>(EffectParams, StringComparer.OrdinalIgnoreCase),
            StringMetadata = StringMetadata == null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string>(StringMetadata, StringComparer.OrdinalIgnoreCase),
            StartOffsetNormalized = 0.0,
            EndOffsetNormalized = 1.0,
            IntensityWeight = 1.0,
            ExecutionOrder = 0
        });
    }

    /// <summary>
    /// Deep copy limited to [start, end] of this segment; an empty overlap gives a copy whose end
    /// equals its start.
    /// </summary>
    public VideoStoryEffectSegment CloneClipped(double start, double end)
    {
        // MemberwiseClone is shallow, so the dictionaries and the layer list are replaced with
        // copies below.
        var copy = (VideoStoryEffectSegment)MemberwiseClone();
        // A 2 to 6 s segment clipped to 4 to 10 gives 4 to 6; clipped to 7 to 9 gives 7 to 7.
        copy.StartSeconds = Math.Max(StartSeconds, start);
        copy.EndSeconds = Math.Max(copy.StartSeconds, Math.Min(EndSeconds, end));
        // A null dictionary stays null in the copy.
        copy.EffectParams = EffectParams == null ? null : new Dictionary<string, double>(EffectParams, StringComparer.OrdinalIgnoreCase);
        copy.StringMetadata = StringMetadata == null ? null : new Dictionary<string, string>(StringMetadata, StringComparer.OrdinalIgnoreCase);
        // Null layers are dropped and a null list becomes empty. Each layer is copied through
        // Clone.
        copy.EffectLayers = (EffectLayers ?? new List<VideoStoryEffectLayer>()).Where(x => x != null).Select(x => x.Clone()).ToList();
        return copy;
    }
}

/// <summary>
/// An effect stacked on a segment, active over a normalized sub-range of it.
/// </summary>
public sealed class VideoStoryEffectLayer
{
    public string EffectId { get; set; } = string.Empty;
    public StoryEffectFamilyRole Role { get; set; }
    public Dictionary<string, double>? EffectParams { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string>? StringMetadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public double StartOffsetNormalized { get; set; }
    public double EndOffsetNormalized { get; set; } = 1.0;
    public double IntensityWeight { get; set; } = 1.0;
    public int ExecutionOrder { get; set; }
    public bool AllowSuppression { get; set; }
    public bool IsSafetyLayer { get; set; }
    public string? Notes { get; set; }

    /// <summary>
    /// The copied dictionaries always ignore key case, whatever comparer the source used.
    /// </summary>
    public VideoStoryEffectLayer Clone()
    {
        var copy = (VideoStoryEffectLayer)MemberwiseClone();
        copy.EffectParams = EffectParams == null ? null : new Dictionary<string, double>(EffectParams, StringComparer.OrdinalIgnoreCase);
        copy.StringMetadata = StringMetadata == null ? null : new Dictionary<string, string>(StringMetadata, StringComparer.OrdinalIgnoreCase);
        return copy;
    }
}

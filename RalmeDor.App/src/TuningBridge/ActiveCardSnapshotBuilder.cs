/*
 * Builds a data snapshot of the card the tuning bridge should look at. It picks the focused card,
 * else the first VideoStory card, else the first card, and copies its identity together with the
 * runtime tuning state. For a VideoStory card it compiles a full render plan and maps it into
 * runtime info and, on request, a per-segment timeline. Along the way it publishes warnings
 * through the diagnostic publisher, both when no card is found and from heuristic checks on the
 * compiled plan. Recent diagnostic events are read last, after that analysis has run, and are
 * attached only when the request asks for them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.App.TuningBridge.Contracts;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.Storage;
using Serilog;

namespace RalmeDor.App.TuningBridge;

/// <summary>
/// Holds no card state of its own: every Build call resolves the card again from GlobalCardStorage
/// and compiles the plan again.
/// </summary>
public sealed class ActiveCardSnapshotBuilder
{
    private static readonly ILogger Log = Serilog.Log.ForContext<ActiveCardSnapshotBuilder>();
    /// <summary>
    /// Shared tuning state; only its Snapshot() is read here, once per Build, whichever path
    /// returns.
    /// </summary>
    private readonly RuntimeTuningState _runtimeState;
    /// <summary>
    /// Sink for every warning and error raised here, and the source of the recent-event list
    /// returned when diagnostics are requested.
    /// </summary>
    private readonly DiagnosticEventPublisher _diagnostics;

    public ActiveCardSnapshotBuilder(
        RuntimeTuningState runtimeState,
        DiagnosticEventPublisher diagnostics)
    {
        // Both dependencies are required; a null argument fails construction rather than the first
        // Build.
        _runtimeState = runtimeState ?? throw new ArgumentNullException(nameof(runtimeState));
        _diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
    }

    public ActiveCardSnapshotDto Build(RequestActiveCardSnapshotDto? request = null)
    {
        // A null request is treated as a default request, so the Include* flags take that DTO's
        // default values.
        request ??= new RequestActiveCardSnapshotDto();

        var (card, reason) = ResolveActiveCard();
        // Card is null when storage yields no usable card; the reason from ResolveActiveCard still
        // says which fallback ended the search.
        if (card is null)
        {
            _diagnostics.PublishWarning(
                "TB_NO_ACTIVE_CARD",
                "Snapshot",
                "No active card available.",
                "GlobalCardStorage returned no focused or fallback card.",
                "Open or focus a card before requesting a live tuning snapshot.",
                "ActiveCardSnapshotBuilder.cs",
                "Build",
                "",
                "",
                "",
                "");

            // The no-card result still carries the runtime tuning snapshot and, when requested,
            // the diagnostics list, which is read after the TB_NO_ACTIVE_CARD warning was
            // published.
            return new ActiveCardSnapshotDto
            {
                SelectionReason = reason,
                RuntimeTuning = _runtimeState.Snapshot(),
                Diagnostics = request.IncludeDiagnostics ? _diagnostics.GetRecent(200).ToList() : new List<DiagnosticEventDto>()
            };
        }

        var dto = new ActiveCardSnapshotDto
        {
            CardId = card.Id,
            CardKind = card.Kind.ToString(),
            Title = card.Title ?? string.Empty,
            IsFocused = GlobalCardStorage.GetCurrentlyFocusedCardId() is Guid focused && focused == card.Id,
            SelectionReason = reason,
            RuntimeTuning = _runtimeState.Snapshot()
        };

        // Only VideoStory cards with story data get plan info; any other card leaves VideoStory
        // and Timeline unset.
        if (card.Kind == ObdemexCardKind.VideoStory && card.VideoStory is not null)
        {
            BuildVideoStorySnapshot(card, card.VideoStory, dto, request);
        }

        // Read after BuildVideoStorySnapshot, so the list is taken after the heuristic warnings
        // and any build error from this call were published.
        if (request.IncludeDiagnostics)
        {
            dto.Diagnostics = _diagnostics.GetRecent(200).ToList();
        }

        return dto;
    }

    private void BuildVideoStorySnapshot(
        ObdemexCardData card,
        VideoStoryCardData story,
        ActiveCardSnapshotDto dto,
        RequestActiveCardSnapshotDto request)
    {
        // A failure in the duration probe, plan compile, timeline mapping or heuristics is logged
        // and published instead of thrown. If it happens after dto.VideoStory is assigned, the
        // snapshot keeps that info without a timeline.
        try
        {
            var durationHintSeconds = ResolveAuthoritativeDuration(story);
            // The duration hint feeds the compiler; the plan's own TotalDurationSeconds is what
            // gets reported.
            var plan = VideoStoryPreviewPlanCompiler.BuildFullRenderPlan(story, durationHintSeconds);

            dto.VideoStory = new VideoStoryRuntimeInfoDto
            {
                BeatModeEnabled = plan.BeatModeEnabled,
                MetamorphosisEnabled = plan.MetamorphosisEnabled,
                TotalDurationSeconds = plan.TotalDurationSeconds,
                NarrationDurationSeconds = story.NarrationDurationSeconds,
                StoryEndSeconds = story.StoryEndSeconds,
                PlanSource = plan.PlanSource,
                PlanFingerprint = plan.PlanFingerprint,
                DefaultMotionEffectId = plan.DefaultMotionEffectId,
                PlanSummary = plan.PlanSummary,
                ActivationReason = plan.ActivationReason,
                HookStrategy = plan.FilmicHookStrategy,
                GmadState = plan.GmadUiState,
                HasAppliedHookPlan = story.HookEngine?.AppliedPlan is not null,
                HasHookSuggestions = story.HookEngine?.Suggestions?.Count > 0,
                HasPayoffProtection = plan.HasPayoffProtection,
                Beat1Seconds = plan.Beat1Seconds,
                Beat2Seconds = plan.Beat2Seconds,
                Beat3Seconds = plan.Beat3Seconds
            };

            if (request.IncludeTimeline)
            {
                dto.Timeline = BuildTimeline(plan, request.IncludeLayerParams);
            }

            // Runs on every snapshot with a compiled plan, so repeated snapshot requests publish
            // the same warnings again.
            PublishHeuristicDiagnostics(card, plan);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[TUNING_BRIDGE_SNAPSHOT_FAIL] Card={CardId}", card.Id);
            _diagnostics.PublishError(
                "TB_SNAPSHOT_BUILD_FAIL",
                "Snapshot",
                "Failed to build active card snapshot.",
                ex.Message,
                "Check the current effect-plan compiler and card data consistency.",
                "ActiveCardSnapshotBuilder.cs",
                "BuildVideoStorySnapshot",
                card.Id.ToString(),
                "",
                "",
                "");
        }
    }

    /// <summary>
    /// Maps the compiled plan into a timeline DTO: beat markers first, then one entry per segment
    /// in OrderedSegments order, each with its layers in OrderedLayers order.
    /// </summary>
    private TimelineSnapshotDto BuildTimeline(VideoStoryEffectPlan plan, bool includeLayerParams)
    {
        var dto = new TimelineSnapshotDto
        {
            TotalDurationSeconds = plan.TotalDurationSeconds
        };

        // Beat1 is always listed; Beat2 and Beat3 appear only when the plan has values for them.
        dto.Beats.Add(new BeatMarkerSnapshotDto { Label = "Beat1", Seconds = plan.Beat1Seconds });
        if (plan.Beat2Seconds is double beat2)
        {
            dto.Beats.Add(new BeatMarkerSnapshotDto { Label = "Beat2", Seconds = beat2 });
        }
        if (plan.Beat3Seconds is double beat3)
        {
            dto.Beats.Add(new BeatMarkerSnapshotDto { Label = "Beat3", Seconds = beat3 });
        }

        foreach (var segment in plan.OrderedSegments)
        {
            var segmentDto = new SegmentSnapshotDto
            {
                SegmentId = segment.Id,
                Role = segment.Role.ToString(),
                Phase = segment.Phase.ToString(),
                Ownership = segment.Ownership.ToString(),
                EffectId = segment.EffectId ?? string.Empty,
                PrimaryPhaseKey = segment.PrimaryPhaseKey ?? string.Empty,
                SecondaryPhaseKey = segment.SecondaryPhaseKey,
                StartSeconds = segment.StartSeconds,
                EndSeconds = segment.EndSeconds,
                ProtectTransitionWindow = segment.ProtectTransitionWindow,
                IsFallback = ReadFlag(segment.EffectParams, "baseMotionSelectorFallback")
                    || ((segment.EffectId?.IndexOf("CineAnchorFlow", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
                        && ReadNumber(segment.EffectParams, "baseMotionSelectorConfidence") < 0.55),
                HasLayers = segment.HasEffectLayers
            };

            // Case-insensitive keys; only these six debug keys are copied, and each appears only
            // if the segment has it.
            var debugValues = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            CopyIfPresent(segment.EffectParams, debugValues, "baseMotionSelectorConfidence");
            CopyIfPresent(segment.EffectParams, debugValues, "baseMotionWinnerScore");
            CopyIfPresent(segment.EffectParams, debugValues, "baseMotionRunnerUpScore");
            CopyIfPresent(segment.EffectParams, debugValues, "baseMotionWinnerDelta");
            CopyIfPresent(segment.EffectParams, debugValues, "baseMotionPrimaryBasisFamily");
            CopyIfPresent(segment.EffectParams, debugValues, "baseMotionSelectorFallback");
            // DebugValues is set only when at least one key was found, so segments without them
            // keep the DTO's default.
            if (debugValues.Count > 0)
            {
                segmentDto.DebugValues = debugValues;
            }

            foreach (var layer in segment.OrderedLayers)
            {
                segmentDto.Layers.Add(new LayerSnapshotDto
                {
                    Role = layer.Role.ToString(),
                    EffectId = layer.EffectId ?? string.Empty,
                    ExecutionOrder = layer.ExecutionOrder,
                    StartOffsetNormalized = layer.StartOffsetNormalized,
                    EndOffsetNormalized = layer.EndOffsetNormalized,
                    IntensityWeight = layer.IntensityWeight,
                    AllowSuppression = layer.AllowSuppression,
                    IsSafetyLayer = layer.IsSafetyLayer,
                    Notes = layer.Notes ?? string.Empty,
                    EffectParams = includeLayerParams && layer.EffectParams is not null
                        ? new Dictionary<string, double>(layer.EffectParams, StringComparer.OrdinalIgnoreCase)
                        : null
                });
            }

            dto.Segments.Add(segmentDto);
        }

        return dto;
    }

    /// <summary>
    /// Runs shape checks on the compiled plan and publishes a warning for each that fails; it
    /// changes nothing in the snapshot.
    /// </summary>
    private void PublishHeuristicDiagnostics(ObdemexCardData card, VideoStoryEffectPlan plan)
    {
        // Materialized once because the checks below enumerate the segments several times.
        var segments = plan.OrderedSegments.ToList();

        var hasPreHook = segments.Any(x => x.Role == VideoStoryEffectRole.PreHook);
        if (!hasPreHook)
        {
            _diagnostics.PublishWarning(
                "TB_PREHOOK_MISSING",
                "SnapshotAnalysis",
                "No pre-hook segment is present in the active render plan.",
                "Hook analysis may exist, but no concrete pre-hook segment survived into the compiled plan.",
                "Inspect Hook->Render mapping and ensure the pre-hook decision is preserved.",
                "ActiveCardSnapshotBuilder.cs",
                "PublishHeuristicDiagnostics",
                card.Id.ToString(),
                "",
                "",
                "");
        }

        // Counts only the explicit fallback flag; the CineAnchorFlow low-confidence rule used for
        // the timeline's IsFallback is not applied here.
        var fallbackCount = segments.Count(x => ReadFlag(x.EffectParams, "baseMotionSelectorFallback"));
        if (fallbackCount > 0)
        {
            _diagnostics.PublishWarning(
                "TB_LEGACY_FALLBACK_ACTIVE",
                "SnapshotAnalysis",
                "Legacy fallback is active in the current plan.",
                $"Fallback segments={fallbackCount}.",
                "Inspect BaseMotionSelector and FamilyStackFactory thresholds because Family decisions are collapsing back to legacy owners.",
                "ActiveCardSnapshotBuilder.cs",
                "PublishHeuristicDiagnostics",
                card.Id.ToString(),
                "",
                "",
                "");
        }

        // The first Motion-role segment in the SceneA phase; empty when there is none, and the
        // same rule picks the SceneB owner on the next line.
        var sceneA = segments.FirstOrDefault(x => x.Phase == VideoStoryScenePhase.SceneA && x.Role == VideoStoryEffectRole.Motion)?.EffectId ?? string.Empty;
        var sceneB = segments.FirstOrDefault(x => x.Phase == VideoStoryScenePhase.SceneB && x.Role == VideoStoryEffectRole.Motion)?.EffectId ?? string.Empty;
        // Warns only when SceneA has a non-blank owner equal, ignoring case, to SceneB's; an empty
        // SceneA never triggers it.
        if (!string.IsNullOrWhiteSpace(sceneA) && string.Equals(sceneA, sceneB, StringComparison.OrdinalIgnoreCase))
        {
            _diagnostics.PublishWarning(
                "TB_ESCALATION_WEAK",
                "SnapshotAnalysis",
                "Scene B escalation looks weak because Scene A and Scene B share the same motion owner.",
                $"SceneA={sceneA}; SceneB={sceneB}",
                "Inspect family selection thresholds and SceneB-specific escalation profiles.",
                "ActiveCardSnapshotBuilder.cs",
                "PublishHeuristicDiagnostics",
                card.Id.ToString(),
                "",
                sceneB,
                sceneB);
        }

        // The last segment that is either in the Payoff phase or has the PayoffAccent role;
        // compared below against SceneB's owner.
        var payoff = segments.LastOrDefault(x => x.Phase == VideoStoryScenePhase.Payoff || x.Role == VideoStoryEffectRole.PayoffAccent)?.EffectId ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(payoff) && string.Equals(payoff, sceneB, StringComparison.OrdinalIgnoreCase))
        {
            _diagnostics.PublishWarning(
                "TB_PAYOFF_WEAK",
                "SnapshotAnalysis",
                "Payoff ownership looks weak because the payoff reuses the same visible owner as the mid scene.",
                $"SceneB={sceneB}; Payoff={payoff}",
                "Inspect payoff family selection and payoff lock routing so the end image gets a distinct visual owner.",
                "ActiveCardSnapshotBuilder.cs",
                "PublishHeuristicDiagnostics",
                card.Id.ToString(),
                "",
                payoff,
                payoff);
        }

        // Counts layered segments whose non-blank EffectId equals any of the three owners found
        // above. For example, with SceneA=X, SceneB=X and Payoff=Y, layered segments X, X and Y
        // give 3 and trigger the warning; empty owners cannot match.
        var layeredOwnerRepeats = segments.Count(x =>
            x.HasEffectLayers &&
            !string.IsNullOrWhiteSpace(x.EffectId) &&
            (string.Equals(x.EffectId, sceneA, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(x.EffectId, sceneB, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(x.EffectId, payoff, StringComparison.OrdinalIgnoreCase)));

        if (layeredOwnerRepeats >= 3)
        {
            _diagnostics.PublishWarning(
                "TB_LAYERED_OWNER_COLLAPSE",
                "SnapshotAnalysis",
                "Layered segments exist, but the visible owner keeps repeating across the story arc.",
                $"RepeatedLayeredOwners={layeredOwnerRepeats}; SceneA={sceneA}; SceneB={sceneB}; Payoff={payoff}",
                "Inspect BaseMotionSelector diversity, stack handoff in JobBuild, and GMAD transition rollout so layered plans do not collapse into one repeating owner.",
                "ActiveCardSnapshotBuilder.cs",
                "PublishHeuristicDiagnostics",
                card.Id.ToString(),
                "",
                payoff,
                payoff);
        }
    }

    /// <summary>
    /// Tries three steps in order: the focused id, but only if storage still has that card; then
    /// the first non-null VideoStory card; then the first card of any kind. The reason string names
    /// the step that produced the card.
    /// </summary>
    private (ObdemexCardData? Card, string Reason) ResolveActiveCard()
    {
        if (GlobalCardStorage.GetCurrentlyFocusedCardId() is Guid focusedId)
        {
            var focused = GlobalCardStorage.Get(focusedId);
            if (focused is not null)
            {
                return (focused, "FocusedCard");
            }
        }

        var all = GlobalCardStorage.GetAll().ToList();
        var firstVideo = all.FirstOrDefault(x => x is not null && x.Kind == ObdemexCardKind.VideoStory);
        if (firstVideo is not null)
        {
            return (firstVideo, "FirstVideoStoryFallback");
        }

        var first = all.FirstOrDefault();
        // The reason depends on the list count, not on whether the first entry is null.
        return (first, all.Count > 0 ? "FirstCardFallback" : "NoCards");
    }

    /// <summary>
    /// Picks the first value above 0.05 from this chain: the probed length of an existing custom
    /// narration file, the stored narration duration, StoryEnd, Beat3 start, Beat2 start plus one
    /// second, then the total timeline duration. If all of these fail, it returns 3.0. For example,
    /// with no audio file, zero narration and story end, no Beat3 and Beat2 at 12, it returns 13.
    /// </summary>
    private static double ResolveAuthoritativeDuration(VideoStoryCardData story)
    {
        if (!string.IsNullOrWhiteSpace(story.Audio?.CustomNarrationAudioPath) && File.Exists(story.Audio.CustomNarrationAudioPath))
        {
            // A failed or throwing probe falls through to the stored durations instead of failing
            // the snapshot.
            try
            {
                var audio = FfmpegHelper.ProbeAudioDurationSeconds(story.Audio.CustomNarrationAudioPath);
                if (audio > 0.05)
                {
                    return audio;
                }
            }
            catch
            {
                // ignore and continue.
            }
        }

        if (story.NarrationDurationSeconds > 0.05)
        {
            return story.NarrationDurationSeconds;
        }

        if (story.StoryEndSeconds > 0.05)
        {
            return story.StoryEndSeconds;
        }

        if (story.Beat3StartSeconds is double beat3 && beat3 > 0.05)
        {
            return beat3;
        }

        if (story.Beat2StartSeconds is double beat2 && beat2 > 0.05)
        {
            return beat2 + 1.0;
        }

        var total = story.GetTotalTimelineDurationSeconds();
        return total > 0.05 ? total : 3.0;
    }

    /// <summary>
    /// Treats the stored double as a boolean: 1.0 is true, while 0, 0.5 and a missing key are
    /// false.
    /// </summary>
    private static bool ReadFlag(Dictionary<string, double>? values, string key)
        => values is not null && values.TryGetValue(key, out var value) && value > 0.5d;

    /// <summary>
    /// A missing key reads as 0, which matters to the confidence comparison in BuildTimeline.
    /// </summary>
    private static double ReadNumber(Dictionary<string, double>? values, string key)
        => values is not null && values.TryGetValue(key, out var value) ? value : 0d;

    /// <summary>
    /// Copies one key when the source has it, overwriting any existing target value; a null source
    /// is a no-op.
    /// </summary>
    private static void CopyIfPresent(
        Dictionary<string, double>? source,
        Dictionary<string, double> target,
        string key)
    {
        if (source is null)
        {
            return;
        }

        if (source.TryGetValue(key, out var value))
        {
            target[key] = value;
        }
    }
}

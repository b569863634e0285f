/*
 * Turns a beat-music card's media into timeline slots and records the result on the card as an
 * active remix candidate snapshot. BuildMediaSlots runs the pipeline: it fills defaults, builds a
 * candidate pool, scores it semantically and hands it to the distribution planner, or falls back
 * to five placeholder slots when the pool is empty. The snapshot copies each slot into a source
 * window that carries the slot's label, which lets ApplyActiveCandidateToSlots later push window
 * values back onto slots with the same label. CommitCurrentSlotsAsActiveCandidate snapshots
 * whatever slots the card already holds, and UpdateActiveEffects refreshes only the snapshot's
 * effect ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Services;

using Log = Serilog.Log;

namespace RalmeDor.App.Features.BeatMusic.Brain;

/// <summary>
/// Holds no state of its own; every method reads and writes the BeatMusicCardData passed in.
/// </summary>
internal static class BeatMusicBeatBrainCoordinator
{
    /// <summary>
    /// Returns the planned slots and also stores that same list on data.MediaSlots; beats are used
    /// only by the planner.
    /// </summary>
    public static IReadOnlyList<BeatMusicMediaSlot> BuildMediaSlots(
        BeatMusicCardData data,
        double duration,
        IReadOnlyList<double> beats)
    {
        // Defaults are filled before any later step reads the card.
        data.EnsureDefaults();
        data.EnsureBeatBrainDefaults();
        data.EnsureBeatRankerDefaults();

        var candidates = BeatMusicMomentCandidatePool.Build(data, duration);
        // Scoring runs even for an empty pool, but its summary is only used on the non-empty path.
        var semanticSummary = BeatMusicSemanticMomentJudge.Score(data, candidates);
        // This path leaves BeatBrainStatus and BeatRankerStatus unchanged, and it assigns
        // ActiveRemixCandidate directly instead of calling SetActiveRemixCandidate.
        if (candidates.Count == 0)
        {
            data.MediaSlots = BuildEmptySlots(duration);
            data.LastEvidenceSummary = "Beat brain ready: add media to build real moments.";
            data.ActiveRemixCandidate = BuildCandidateState(data, data.MediaSlots, "No media candidates.");
            return data.MediaSlots;
        }

        // Materialized once, so the stored list, the evidence summary and the logged count all
        // refer to the same slots.
        var slots = BeatMusicDistributionPlanner.Plan(data, candidates, duration, beats).ToList();
        data.BeatBrainStatus = "Beat brain ready: " + semanticSummary;
        data.MediaSlots = slots;
        data.LastEvidenceSummary = BeatMusicMediaEvidenceStore.BuildSlotSummary(slots);
        data.SetActiveRemixCandidate(BuildCandidateState(data, slots, BuildSummary(slots, candidates.Count, semanticSummary)));
        data.BeatRankerStatus = BeatMusicLocalRanker.BuildStatus(data);
        // Both log lines go through ObvovoLogThrottle under fixed keys.
        ObvovoLogThrottle.Information(Log.Logger, "BEAT_LOCAL_RANKER_OK",
            "[BEAT_LOCAL_RANKER_OK] Variant={Variant} Intent={Intent} Memory={Memory} Status={Status}",
            data.SelectedVariant,
            data.VariationIntent,
            data.FeedbackMemory.Count,
            data.BeatRankerStatus);
        ObvovoLogThrottle.Information(Log.Logger, "BEAT_BRAIN_PLAN_OK",
            "[BEAT_BRAIN_PLAN_OK] Variant={Variant} Intent={Intent} Slots={Slots} Candidates={Candidates} Summary={Summary}",
            data.SelectedVariant,
            data.VariationIntent,
            slots.Count,
            candidates.Count,
            data.ActiveRemixCandidate?.Summary);
        return slots;
    }

    /// <summary>
    /// Does nothing when there is no active candidate. Otherwise EffectIds is replaced with the
    /// non-blank chip ids, deduplicated case-insensitively with the first spelling kept. For
    /// example, chips "VS|SD.Beat.BeatZoom", "vs|sd.beat.beatzoom" and "" produce one id.
    /// </summary>
    public static void UpdateActiveEffects(BeatMusicCardData data)
    {
        data.EnsureBeatBrainDefaults();
        if (data.ActiveRemixCandidate is null)
        {
            return;
        }

        data.ActiveRemixCandidate.EffectIds = data.EffectChips
            .Where(x => !string.IsNullOrWhiteSpace(x.EffectId))
            .Select(x => x.EffectId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A null MediaSlots gives a candidate with no windows. A blank reason gives a generated
    /// summary that uses the slot count as the candidate count; any other reason is trimmed. Effect
    /// ids are refreshed afterwards because BuildCandidateState does not set them.
    /// </summary>
    public static void CommitCurrentSlotsAsActiveCandidate(BeatMusicCardData data, string reason)
    {
        data.EnsureBeatBrainDefaults();
        var slots = data.MediaSlots ?? new List<BeatMusicMediaSlot>();
        var summary = string.IsNullOrWhiteSpace(reason) ? BuildSummary(slots, slots.Count, new BeatMusicSemanticJudgeSummary { CandidateCount = slots.Count }) : reason.Trim();
        data.SetActiveRemixCandidate(BuildCandidateState(data, slots, summary));
        UpdateActiveEffects(data);
    }

    public static void ApplyActiveCandidateToSlots(BeatMusicCardData data)
    {
        data.EnsureBeatBrainDefaults();
        var candidate = data.ActiveRemixCandidate;
        // The card is left unchanged when there is no candidate, no windows or no slots.
        if (candidate?.SourceWindows is null || candidate.SourceWindows.Count == 0 || data.MediaSlots is null || data.MediaSlots.Count == 0)
        {
            return;
        }

        // Windows with blank labels are skipped. When two windows share a label, ignoring case,
        // the first one wins.
        var byLabel = candidate.SourceWindows
            .Where(x => !string.IsNullOrWhiteSpace(x.SlotLabel))
            .GroupBy(x => x.SlotLabel, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var updated = new List<BeatMusicMediaSlot>(data.MediaSlots.Count);
        foreach (var slot in data.MediaSlots)
        {
            // Matched slots take the window's offset, rounded to 3 decimals, and keep the higher
            // of each score. For example, evidence 0.4 against window score 0.7 gives 0.7, and
            // loop safety 0.5 against loop risk 0.2 gives max(0.5, 0.8) = 0.8. Unmatched slots
            // pass through as they are.
            if (byLabel.TryGetValue(slot.Label, out var window))
            {
                updated.Add(slot with
                {
                    SourceOffsetSeconds = Math.Round(window.SourceStartSeconds, 3),
                    EvidenceScore = Math.Max(slot.EvidenceScore, window.Score),
                    EvidenceReason = AppendReason(slot.EvidenceReason, "Active Remix Candidate: " + window.Reason),
                    FlashRisk = Math.Max(slot.FlashRisk, window.FlashRisk),
                    ClipLoopSafetyScore = Math.Max(slot.ClipLoopSafetyScore, 1.0 - window.LoopRisk)
                });
            }
            else
            {
                updated.Add(slot);
            }
        }

        data.MediaSlots = updated;
    }

    /// <summary>
    /// Captures variant, intent, generation, the three reroll seeds and the UTC time. Each window's
    /// source end is the offset plus the slot's timeline length, with a negative length treated as
    /// 0: a slot at 2.0–3.5 with offset 10.0 maps to source 10.0–11.5.
    /// </summary>
    private static BeatMusicActiveRemixCandidate BuildCandidateState(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicMediaSlot> slots,
        string summary) =>
        new()
        {
            CandidateId = BuildCandidateId(data),
            VariantName = data.SelectedVariant,
            Intent = data.VariationIntent,
            Generation = data.VariationGeneration,
            SceneSeed = data.SceneRerollSeed,
            EffectSeed = data.EffectRerollSeed,
            RhythmSeed = data.RhythmRerollSeed,
            CreatedAtUtc = DateTime.UtcNow,
            Summary = summary,
            SourceWindows = slots.Select(x => new BeatMusicCandidateSourceWindow
            {
                CandidateId = BuildWindowId(data, x),
                SlotLabel = x.Label,
                Role = x.Role,
                Kind = x.Kind,
                SourcePath = x.SourcePath,
                TimelineStartSeconds = x.StartSeconds,
                TimelineEndSeconds = x.EndSeconds,
                SourceStartSeconds = x.SourceOffsetSeconds,
                SourceEndSeconds = x.SourceOffsetSeconds + Math.Max(0, x.EndSeconds - x.StartSeconds),
                Score = x.EvidenceScore,
                LoopRisk = Math.Clamp(1.0 - x.ClipLoopSafetyScore, 0, 1),
                AnchorX = x.AnchorX,
                AnchorY = x.AnchorY,
                FlashRisk = x.FlashRisk,
                Reason = x.EvidenceReason,
                SemanticKey = x.SemanticKey,
                SemanticBundle = x.SemanticBundle,
                SemanticImpactScore = x.SemanticImpactScore,
                SemanticActionScore = x.SemanticActionScore,
                SemanticSubjectScore = x.SemanticSubjectScore,
                SemanticBoringScore = x.SemanticBoringScore,
                SemanticConfidence = x.SemanticConfidence,
                SemanticModelBacked = x.SemanticModelBacked
            }).ToList()
        };

    /// <summary>
    /// The same settings always give the same id, so separate snapshots of unchanged settings share
    /// it. Example: "Club Mix", generation 3, seeds 1/2/3, intent "more energy" gives
    /// "Club_Mix_3_1_2_3_more_energy".
    /// </summary>
    private static string BuildCandidateId(BeatMusicCardData data) =>
        $"{Sanitize(data.SelectedVariant)}_{data.VariationGeneration}_{data.SceneRerollSeed}_{data.EffectRerollSeed}_{data.RhythmRerollSeed}_{Sanitize(data.VariationIntent)}";

    /// <summary>
    /// Appends the sanitized label, then start and offset in rounded milliseconds; label "Drop 3",
    /// start 1.25, offset 0.5 adds "_Drop_3_1250_500".
    /// </summary>
    private static string BuildWindowId(BeatMusicCardData data, BeatMusicMediaSlot slot) =>
        $"{BuildCandidateId(data)}_{Sanitize(slot.Label)}_{Math.Round(slot.StartSeconds * 1000)}_{Math.Round(slot.SourceOffsetSeconds * 1000)}";

    private static string BuildSummary(
        IReadOnlyList<BeatMusicMediaSlot> slots,
        int candidateCount,
        BeatMusicSemanticJudgeSummary semanticSummary)
    {
        // Counts slots whose kind is "Clip", ignoring case.
        var clipSlots = slots.Count(x => string.Equals(x.Kind, "Clip", StringComparison.OrdinalIgnoreCase));
        // A window is a file name plus the offset to one decimal, so the same file name in
        // different folders at the same offset counts once. Slots without a path are excluded.
        var uniqueWindows = slots
            .Where(x => !string.IsNullOrWhiteSpace(x.SourcePath))
            .Select(x => $"{Path.GetFileName(x.SourcePath)}@{x.SourceOffsetSeconds:0.0}")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        // maxSourceShare is the largest per-path group divided by the slot count, with null paths
        // grouped as empty: 3 of 5 slots from one file gives 0.60. The zero check avoids dividing
        // by zero.
        var maxSourceShare = slots.Count == 0
            ? 0
            : (double)slots.GroupBy(x => x.SourcePath ?? string.Empty).Select(g => g.Count()).DefaultIfEmpty(0).Max() / slots.Count;
        return $"Brain candidates={candidateCount}, slots={slots.Count}, clipSlots={clipSlots}, uniqueWindows={uniqueWindows}, maxSourceShare={maxSourceShare:0.00}; {semanticSummary}";
    }

    /// <summary>
    /// Five labelled placeholders of equal length, each at least 0.25 s long, with ends capped at
    /// the duration: 10 s gives 0–2, 2–4 … 8–10, labelled "Hook 1" through "End hit 5".
    /// </summary>
    private static List<BeatMusicMediaSlot> BuildEmptySlots(double duration)
    {
        var labels = new[] { "Hook", "Build", "Drop", "Recovery", "End hit" };
        var result = new List<BeatMusicMediaSlot>();
        var segment = Math.Max(0.25, duration / labels.Length);
        for (var i = 0; i < labels.Length; i++)
        {
            result.Add(new BeatMusicMediaSlot(
                $"{labels[i]} {i + 1}",
                "Media",
                null,
                i * segment,
                Math.Min(duration, (i + 1) * segment),
                true,
                0,
                labels[i],
                0,
                "No media added yet.",
                0.5,
                0.5,
                0));
        }

        return result;
    }

    private static string AppendReason(string? current, string addition)
        => string.IsNullOrWhiteSpace(current) ? addition : current.Trim() + " " + addition;

    /// <summary>
    /// Blank input gives "x". Otherwise every non-letter, non-digit becomes '_', then outer
    /// underscores are trimmed: " Drop #1 " gives "Drop__1", and "!!" gives an empty string.
    /// </summary>
    private static string Sanitize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "x";
        }

        return new string(value.Trim().Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray()).Trim('_');
    }
}

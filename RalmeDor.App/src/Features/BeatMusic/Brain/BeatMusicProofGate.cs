/*
 * Scores a beat-music card's planned media slots and effect chips against fixed thresholds and
 * optionally persists the verdict as a JSON proof file. Evaluate derives counts and shares from
 * the card, adds a named warning for each rule that trips, turns the warning count plus
 * feedback-memory size into a quality score, and writes a status line back onto the card. Write
 * runs Evaluate, then stores the result with a memory summary, and records the file path on the
 * card. The private helpers decide whether performance mode should be held to one continuous slot
 * or relaxed for move-phrase sequences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using Serilog;

namespace RalmeDor.App.Features.BeatMusic.Brain;

internal static class BeatMusicProofGate
{
    /// <summary>
    /// Indented output keeps the proof file readable; the options instance is shared across every
    /// Write call.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static BeatMusicProofGateResult Evaluate(BeatMusicCardData data)
    {
        data.EnsureBeatRankerDefaults();
        // Missing slot or chip lists are treated as empty, so every share below falls back to zero
        // rather than dividing by zero.
        var slots = data.MediaSlots ?? new List<BeatMusicMediaSlot>();
        var chips = data.EffectChips ?? new List<BeatMusicEffectChip>();
        var warnings = new List<string>();
        // A window is keyed by file name plus offset formatted to one decimal, case-insensitively,
        // so slots at 12.31s and 12.34s of the same file (both "12.3") count once, as do
        // same-named files in different folders.
        var uniqueWindows = slots.Select(x => $"{ShortPath(x.SourcePath)}@{x.SourceOffsetSeconds:0.0}").Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // A chip with a blank family is grouped by its Name instead.
        var effectFamilies = chips.Select(x => string.IsNullOrWhiteSpace(x.EffectFitFamily) ? x.Name : x.EffectFitFamily).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        var averageEffectFit = chips.Count == 0 ? 0 : chips.Average(x => x.EffectFitScore);
        var punchShare = chips.Count == 0 ? 0 : chips.Count(x => x.Name.Contains("Punch", StringComparison.OrdinalIgnoreCase)) / (double)chips.Count;
        var flashShare = chips.Count == 0 ? 0 : chips.Count(x => IsFlashy(x) && x.Intensity > 1.05) / (double)chips.Count;
        // Despite its name this is a count of weak slots in both branches; it becomes a share only
        // at the weak-slot check further down.
        var weakShare = chips.Count == 0 ? slots.Count(x => x.IsWeakSpot) : slots.Count(x => x.IsWeakSpot);
        var semanticBacked = slots.Count(x => x.SemanticModelBacked);
        // A slot counts as high impact if either its impact or its action score reaches 0.58.
        var highImpact = slots.Count(x => Math.Max(x.SemanticImpactScore, x.SemanticActionScore) >= 0.58);
        // Loop risk is the mean of 1 minus each slot's loop-safety score, and 0 with no slots.
        var loopRisk = slots.Count == 0 ? 0 : slots.Average(x => 1.0 - x.ClipLoopSafetyScore);
        var performanceMode = BeatMusicFlowModeService.IsPerformance(data);
        // Move-phrase protection and single-take mode are only considered in performance mode;
        // outside it both stay false.
        var hasProtectedMovePhrase = performanceMode && HasProtectedMovePhraseSequence(slots);
        var singleTakeMode = performanceMode && BeatMusicVariantLookDeckV1.IsLookDeckSource(data);
        if (singleTakeMode && slots.Count != 1)
        {
            warnings.Add("single_take_requires_one_full_flow_slot");
        }
        // With a 30s target the single slot must span at least 25.5s (85%); targets of 0.1s or
        // less skip the check.
        if (singleTakeMode && slots.Count == 1 && data.TargetShortDurationSeconds > 0.1 && slots[0].EndSeconds - slots[0].StartSeconds < data.TargetShortDurationSeconds * 0.85)
        {
            warnings.Add("single_take_preview_too_short");
        }
        if (singleTakeMode && slots.Any(x => x.SourceOffsetSeconds > 0.05))
        {
            warnings.Add("single_take_source_offset_not_zero");
        }
        // A protected move-phrase sequence exempts performance mode from the one-slot rule.
        if (performanceMode && ShouldExpectSinglePerformanceSlot(data) && slots.Count != 1 && !hasProtectedMovePhrase)
        {
            warnings.Add("performance_requires_one_continuous_slot");
        }
        // The required unique-window count is capped by the slot count: 2 slots need 2 distinct
        // windows, 10 slots need 3 here and 4 in the non-performance rule below.
        if (performanceMode && !singleTakeMode && !ShouldExpectSinglePerformanceSlot(data) && !hasProtectedMovePhrase && slots.Count > 0 && uniqueWindows < Math.Min(3, slots.Count))
        {
            warnings.Add("performance_too_few_unique_windows");
        }
        if (!performanceMode && slots.Count > 0 && uniqueWindows < Math.Min(4, slots.Count))
        {
            warnings.Add("too_few_unique_windows");
        }
        if (chips.Count >= 8 && effectFamilies < 4)
        {
            warnings.Add("too_few_effect_families");
        }
        if (chips.Count > 0 && averageEffectFit < 0.26)
        {
            warnings.Add("low_average_effect_fit");
        }
        if (punchShare > 0.46)
        {
            warnings.Add("punch_share_high");
        }
        if (flashShare > 0.28)
        {
            warnings.Add("flash_risk_high");
        }
        if (slots.Count > 0 && weakShare / (double)slots.Count > 0.38)
        {
            warnings.Add("weak_slot_share_high");
        }
        if (semanticBacked > 0 && highImpact == 0)
        {
            warnings.Add("semantic_high_impact_missing");
        }
        // Loop risk is not judged when performance mode expects a single continuous slot, nor when
        // a protected move phrase is present.
        if (!performanceMode || !ShouldExpectSinglePerformanceSlot(data))
        {
            if (!hasProtectedMovePhrase && loopRisk > 0.54)
            {
                warnings.Add("loop_risk_high");
            }
        }
        if (performanceMode)
        {
            // Any chip whose name contains Freeze or Hold trips this warning in performance mode.
            var blockedFreezeHold = chips.Count(x => x.Name.Contains("Freeze", StringComparison.OrdinalIgnoreCase) || x.Name.Contains("Hold", StringComparison.OrdinalIgnoreCase));
            if (blockedFreezeHold > 0)
            {
                warnings.Add("performance_freeze_hold_blocked");
            }
        }

        // Each warning costs 0.09 and each memory entry adds 0.01 up to 0.12: 3 warnings with 5
        // memories give 1 - 0.27 + 0.05 = 0.78, then clamped to 0..1.
        var quality = 1.0;
        quality -= warnings.Count * 0.09;
        quality += Math.Min(0.12, data.FeedbackMemory.Count * 0.01);
        quality = Math.Clamp(quality, 0, 1);
        // These warnings force REVIEW on their own; the rest only fail once there are more than
        // two.
        var hardFail = warnings.Contains("loop_risk_high", StringComparer.OrdinalIgnoreCase)
                       || warnings.Contains("too_few_unique_windows", StringComparer.OrdinalIgnoreCase)
                       || warnings.Contains("performance_too_few_unique_windows", StringComparer.OrdinalIgnoreCase)
                       || warnings.Contains("too_few_effect_families", StringComparer.OrdinalIgnoreCase)
                       || warnings.Contains("performance_requires_one_continuous_slot", StringComparer.OrdinalIgnoreCase)
                       || warnings.Contains("performance_freeze_hold_blocked", StringComparer.OrdinalIgnoreCase);
        var result = new BeatMusicProofGateResult(
            !hardFail && warnings.Count <= 2,
            Math.Round(quality, 3),
            uniqueWindows,
            effectFamilies,
            Math.Round(averageEffectFit, 3),
            Math.Round(punchShare, 3),
            Math.Round(flashShare, 3),
            weakShare,
            highImpact,
            semanticBacked,
            Math.Round(loopRisk, 3),
            warnings);
        // Evaluate mutates the card here, so calling it has a side effect beyond returning the
        // result.
        data.BeatRankerStatus = $"Local ranker proof {(result.Pass ? "PASS" : "REVIEW")}: quality={result.QualityScore:0.00}, memory={data.FeedbackMemory.Count}, uniqueWindows={result.UniqueWindows}, families={result.EffectFamilies}.";
        return result;
    }

    /// <summary>
    /// Returns the proof file's path, or an empty string after logging a warning if any step
    /// throws; the card's proof path is only updated on success.
    /// </summary>
    public static string Write(Guid cardId, BeatMusicCardData data, string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var result = Evaluate(data);
            // The file name is fixed, so each write replaces the previous proof in the same
            // folder.
            var path = Path.Combine(folder, "beat_local_ranker_proof.json");
            // Only the eight most recent feedback entries are embedded, while the counts cover all
            // memory.
            var payload = new
            {
                Contract = "RalmeDor.BeatMusic.LocalRankerProof",
                Version = 1,
                CardId = cardId,
                CreatedAtUtc = DateTime.UtcNow,
                data.SelectedVariant,
                data.VariationIntent,
                data.CreatorFlowMode,
                data.ResolvedFlowMode,
                data.FlowModeReason,
                Memory = new
                {
                    MemoryCount = data.FeedbackMemory.Count,
                    FavoriteCount = data.FeedbackMemory.Count(x => x.SignalKind.Equals("Favorite", StringComparison.OrdinalIgnoreCase)),
                    UseCount = data.FeedbackMemory.Count(x => x.SignalKind.Equals("UseForRender", StringComparison.OrdinalIgnoreCase)),
                    FixCount = data.FeedbackMemory.Count(x => x.SignalKind.Equals("FixRequested", StringComparison.OrdinalIgnoreCase)),
                    RecentMemory = data.FeedbackMemory.OrderByDescending(x => x.CreatedAtUtc).Take(8)
                },
                Result = result
            };
            // The JSON is written to a temporary file first, and the existing proof is deleted
            // before the move because File.Move without an overwrite flag throws when the target
            // exists.
            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(payload, JsonOptions));
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(tempPath, path);
            data.BeatRankerProofPath = path;
            Log.Information(
                "[BEAT_LOCAL_RANKER_PROOF] Pass={Pass} Quality={Quality} Memory={Memory} Windows={Windows} Families={Families} Warnings={Warnings}",
                result.Pass,
                result.QualityScore,
                data.FeedbackMemory.Count,
                result.UniqueWindows,
                result.EffectFamilies,
                string.Join(",", result.Warnings));
            return path;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[BEAT_LOCAL_RANKER_PROOF_FAIL] Card={CardId}", cardId);
            return string.Empty;
        }
    }

    /// <summary>
    /// Requires at least half the slots (integer division, so 2 of 5) to cite MovePhrase evidence,
    /// no more than half weak, mean slot length of 3.4s or more, and mean loop risk of 0.62 or
    /// less.
    /// </summary>
    private static bool HasProtectedMovePhraseSequence(IReadOnlyList<BeatMusicMediaSlot> slots)
    {
        if (slots.Count == 0)
        {
            return false;
        }

        var phraseCount = slots.Count(x => x.EvidenceReason.Contains("MovePhrase", StringComparison.OrdinalIgnoreCase));
        if (phraseCount == 0)
        {
            return false;
        }

        var weakShare = slots.Count(x => x.IsWeakSpot) / (double)Math.Max(1, slots.Count);
        var averageDuration = slots.Average(x => Math.Max(0, x.EndSeconds - x.StartSeconds));
        var loopRisk = slots.Average(x => 1.0 - x.ClipLoopSafetyScore);
        return phraseCount >= Math.Max(1, slots.Count / 2)
               && weakShare <= 0.5
               && averageDuration >= 3.4
               && loopRisk <= 0.62;
    }

    /// <summary>
    /// Any of the four listed variation intents cancels the single-slot expectation; otherwise it
    /// holds only when the selected variant resolves to the strategy named "Variant A".
    /// </summary>
    private static bool ShouldExpectSinglePerformanceSlot(BeatMusicCardData data)
    {
        var strategy = BeatMusicVariantStrategy.Resolve(data.SelectedVariant).VariantName;
        if (string.Equals(data.VariationIntent, "LessLoop", StringComparison.OrdinalIgnoreCase)
            || string.Equals(data.VariationIntent, "MoreAction", StringComparison.OrdinalIgnoreCase)
            || string.Equals(data.VariationIntent, "NewScene", StringComparison.OrdinalIgnoreCase)
            || string.Equals(data.VariationIntent, "BetterDrop", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return string.Equals(strategy, "Variant A", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only Flash, Color and Neon families count as flashy, matched case-insensitively.
    /// </summary>
    private static bool IsFlashy(BeatMusicEffectChip chip)
    {
        return chip.EffectFitFamily.Equals("Flash", StringComparison.OrdinalIgnoreCase)
               || chip.EffectFitFamily.Equals("Color", StringComparison.OrdinalIgnoreCase)
               || chip.EffectFitFamily.Equals("Neon", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reduces a path to its file name for window keys; blank paths give an empty key, and a path
    /// GetFileName rejects is used unchanged.
    /// </summary>
    private static string ShortPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetFileName(path);
        }
        catch
        {
            return path;
        }
    }
}

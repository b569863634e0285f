/*
 * Scores video moment candidates and effects by combining the card's current variation intent with
 * the 18 most recent feedback memories. Each memory's signal score is weighted by its age and by
 * how closely its stored windows or effects match the item being scored. "FixRequested" memories
 * also add a nudge chosen by their action. Both scorers call EnsureBeatRankerDefaults before
 * reading FeedbackMemory and clamp their result, so callers receive a bounded adjustment rather
 * than a full score.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic.Brain
{
    internal static class BeatMusicLocalRanker
    {
        /// <summary>
        /// Worked example: a memory with SignalScore 0.8 created 7 days ago gets age 1 - 7/21 ≈
        /// 0.667 and signed ≈ 0.533; with best window similarity 0.5 it adds 0.533 * 0.5 * 0.34 ≈
        /// 0.091 to the intent score.
        /// </summary>
        public static double ScoreCandidate(BeatMusicCardData data, BeatMusicMomentCandidate candidate, string role, int slotIndex)
        {
            if (data == null || candidate == null)
                return 0;

            data.EnsureBeatRankerDefaults();
            var memories = data.FeedbackMemory ?? new List<BeatMusicFeedbackMemoryEntry>();
            // With an empty memory the intent-only score is returned directly, without passing
            // through the ±0.55 clamp at the end.
            if (memories.Count == 0)
                return IntentOnlyCandidateScore(data, candidate, role);

            double score = IntentOnlyCandidateScore(data, candidate, role);
            // Only the newest 18 memories by CreatedAtUtc are weighed.
            foreach (var memory in memories.OrderByDescending(x => x.CreatedAtUtc).Take(18))
            {
                double age = AgeWeight(memory.CreatedAtUtc);
                double signed = Math.Clamp(memory.SignalScore, -1, 1) * age;
                // Takes the best match among the memory's windows; DefaultIfEmpty makes a memory
                // with no windows count as similarity 0 instead of making Max throw.
                double similarity = memory.Windows
                    .Select(window => WindowSimilarity(candidate, window, role))
                    .DefaultIfEmpty(0)
                    .Max();
                // A memory that matches on nothing but distant impact and action scores is skipped
                // entirely, including its fix delta.
                if (similarity <= 0.01)
                    continue;

                score += signed * similarity * 0.34;
                // The fix delta is scaled by age but not by the signal score; similarity reaches
                // it only through the actions that use it.
                if (memory.SignalKind.Equals("FixRequested", StringComparison.OrdinalIgnoreCase))
                    score += FixActionCandidateDelta(memory.Action, candidate, role, similarity) * age;
            }

            return Math.Clamp(score, -0.55, 0.55);
        }

        public static string DescribeCandidate(BeatMusicCardData data, BeatMusicMomentCandidate candidate, string role)
        {
            // Describes using slot index 0.
            double delta = ScoreCandidate(data, candidate, role, 0);
            // Deltas smaller than 0.035 in either direction are reported as neutral.
            if (Math.Abs(delta) < 0.035)
                return "LocalRanker neutral.";
            return delta > 0
                ? $"LocalRanker boost +{delta:0.00}."
                : $"LocalRanker penalty {delta:0.00}.";
        }

        /// <summary>
        /// Unlike ScoreCandidate, this has no early return for an empty memory and no similarity
        /// cutoff. The signal term uses weight 0.22 and the result is clamped to ±0.42.
        /// </summary>
        public static double ScoreEffect(BeatMusicCardData data, string effectName, string family, string role, double flashRisk, double loopRisk)
        {
            if (data == null)
                return 0;

            data.EnsureBeatRankerDefaults();
            var memories = data.FeedbackMemory ?? new List<BeatMusicFeedbackMemoryEntry>();
            double score = IntentOnlyEffectScore(data, effectName, family, flashRisk, loopRisk);
            foreach (var memory in memories.OrderByDescending(x => x.CreatedAtUtc).Take(18))
            {
                double age = AgeWeight(memory.CreatedAtUtc);
                double signed = Math.Clamp(memory.SignalScore, -1, 1) * age;
                double similarity = memory.Effects
                    .Select(effect => EffectSimilarity(effectName, family, role, effect))
                    .DefaultIfEmpty(0)
                    .Max();
                score += signed * similarity * 0.22;
                // Every FixRequested memory applies its action delta here, even when
                // EffectSimilarity is 0 for this effect.
                if (memory.SignalKind.Equals("FixRequested", StringComparison.OrdinalIgnoreCase))
                    score += FixActionEffectDelta(memory.Action, effectName, family, flashRisk, loopRisk) * age;
            }
            return Math.Clamp(score, -0.42, 0.42);
        }

        public static string BuildStatus(BeatMusicCardData data)
        {
            data.EnsureBeatRankerDefaults();
            // Kinds are counted case-insensitively; memories of other kinds count only toward the
            // total.
            int favorites = data.FeedbackMemory.Count(x => x.SignalKind.Equals("Favorite", StringComparison.OrdinalIgnoreCase));
            int renders = data.FeedbackMemory.Count(x => x.SignalKind.Equals("UseForRender", StringComparison.OrdinalIgnoreCase));
            int fixes = data.FeedbackMemory.Count(x => x.SignalKind.Equals("FixRequested", StringComparison.OrdinalIgnoreCase));
            return $"Local ranker ready: memory={data.FeedbackMemory.Count}, favorites={favorites}, renderPicks={renders}, fixes={fixes}.";
        }

        /// <summary>
        /// Each intent check is independent, and "Cleaner" and "LessFlash" share the same penalty.
        /// Example: MoreAction with SemanticActionScore 0.5 and ActionScore 1.0 gives 0.09 + 0.14 =
        /// 0.23.
        /// </summary>
        private static double IntentOnlyCandidateScore(BeatMusicCardData data, BeatMusicMomentCandidate candidate, string role)
        {
            string intent = data.VariationIntent ?? string.Empty;
            double score = 0;
            if (intent.Equals("MoreAction", StringComparison.OrdinalIgnoreCase))
                score += candidate.SemanticActionScore * 0.18 + candidate.ActionScore * 0.14;
            // BetterDrop changes the score only for candidates in the Drop role.
            if (intent.Equals("BetterDrop", StringComparison.OrdinalIgnoreCase) && role.Equals("Drop", StringComparison.OrdinalIgnoreCase))
                score += candidate.SemanticImpactScore * 0.22 + candidate.DropScore * 0.16;
            if (intent.Equals("LessLoop", StringComparison.OrdinalIgnoreCase))
                score -= candidate.LoopRisk * 0.28;
            if (intent.Equals("Cleaner", StringComparison.OrdinalIgnoreCase) || intent.Equals("LessFlash", StringComparison.OrdinalIgnoreCase))
                score -= candidate.FlashRisk * 0.12 + candidate.SemanticBoringScore * 0.06;
            return score;
        }

        /// <summary>
        /// Example: intent LessFlash on a "Neon" effect with flashRisk 0.5 gives -(0.32 + 0.09) =
        /// -0.41. "Cleaner" penalizes flash families too, because IsNoisyFamily includes them.
        /// </summary>
        private static double IntentOnlyEffectScore(BeatMusicCardData data, string effectName, string family, double flashRisk, double loopRisk)
        {
            string intent = data.VariationIntent ?? string.Empty;
            double score = 0;
            if (intent.Equals("MorePunch", StringComparison.OrdinalIgnoreCase) && IsImpactFamily(effectName, family))
                score += 0.16;
            if (intent.Equals("Cleaner", StringComparison.OrdinalIgnoreCase) && IsNoisyFamily(family))
                score -= 0.20;
            if (intent.Equals("LessFlash", StringComparison.OrdinalIgnoreCase) && IsFlashFamily(family))
                score -= 0.32 + flashRisk * 0.18;
            if (intent.Equals("LessLoop", StringComparison.OrdinalIgnoreCase) && (effectName.Contains("Freeze", StringComparison.OrdinalIgnoreCase) || effectName.Contains("Chop", StringComparison.OrdinalIgnoreCase)))
                score -= 0.22 + loopRisk * 0.12;
            if (intent.Equals("MoreAction", StringComparison.OrdinalIgnoreCase) && (family.Equals("Motion", StringComparison.OrdinalIgnoreCase) || family.Equals("Camera", StringComparison.OrdinalIgnoreCase)))
                score += 0.10;
            return score;
        }

        private static double FixActionCandidateDelta(string action, BeatMusicMomentCandidate candidate, string role, double similarity)
        {
            // Action labels are matched exactly and case-sensitively, in spaced sentence case,
            // unlike the case-insensitive CamelCase intents; any other label contributes 0.
            return action switch
            {
                "Less loop" => -candidate.LoopRisk * (0.34 + similarity * 0.18),
                "New scene" => -0.20 * similarity,
                "More action" => candidate.SemanticActionScore * 0.18 + candidate.ActionScore * 0.12,
                "Better drop" => role.Equals("Drop", StringComparison.OrdinalIgnoreCase) ? candidate.SemanticImpactScore * 0.20 : 0.02,
                "Cleaner" => -candidate.FlashRisk * 0.14,
                "Less flash" => -candidate.FlashRisk * 0.22,
                _ => 0
            };
        }

        private static double FixActionEffectDelta(string action, string effectName, string family, double flashRisk, double loopRisk)
        {
            // Effects that do not match an action's target get a small bonus instead, while "New
            // effects" lowers every effect by 0.04.
            return action switch
            {
                "Less flash" => IsFlashFamily(family) ? -0.30 - flashRisk * 0.18 : 0.04,
                "Cleaner" => IsNoisyFamily(family) ? -0.22 : 0.05,
                "Less loop" => effectName.Contains("Freeze", StringComparison.OrdinalIgnoreCase) || effectName.Contains("Chop", StringComparison.OrdinalIgnoreCase) ? -0.24 - loopRisk * 0.12 : 0.02,
                "More punch" => IsImpactFamily(effectName, family) ? 0.14 : -0.02,
                "New effects" => -0.04,
                _ => 0
            };
        }

        /// <summary>
        /// The component weights sum to 1.15, so the clamp can cap a full match at 1. Example: same
        /// path with starts 0.5 s apart (0.46), same SemanticKey (0.28), same role (0.12), impact
        /// scores 0.2 apart (0.048) and equal action scores (0.05) give 0.958.
        /// </summary>
        private static double WindowSimilarity(BeatMusicMomentCandidate candidate, BeatMusicRankerMemoryWindow memory, string role)
        {
            double score = 0;
            if (SamePath(candidate.SourcePath, memory.SourcePath))
            {
                double delta = Math.Abs(candidate.SourceStartSeconds - memory.SourceStartSeconds);
                // The start-time gap is tiered: within 0.75 s, within 2.2 s, then any other
                // position in the same file.
                score += delta <= 0.75 ? 0.46 : delta <= 2.2 ? 0.20 : 0.04;
            }
            // A blank candidate key never counts as a match, even when the memory's key is also
            // blank.
            if (!string.IsNullOrWhiteSpace(candidate.SemanticKey) && candidate.SemanticKey.Equals(memory.SemanticKey, StringComparison.OrdinalIgnoreCase))
                score += 0.28;
            if (!string.IsNullOrWhiteSpace(candidate.SemanticBundle) && candidate.SemanticBundle.Equals(memory.SemanticBundle, StringComparison.OrdinalIgnoreCase))
                score += 0.18;
            if (role.Equals(memory.Role, StringComparison.OrdinalIgnoreCase))
                score += 0.12;
            // These closeness terms reward similar impact and action scores even when nothing else
            // matches; a gap above 1 makes a term negative.
            score += (1 - Math.Abs(candidate.SemanticImpactScore - memory.SemanticImpactScore)) * 0.06;
            score += (1 - Math.Abs(candidate.SemanticActionScore - memory.SemanticActionScore)) * 0.05;
            return Math.Clamp(score, 0, 1);
        }

        /// <summary>
        /// The highest possible value is 0.44 + 0.28 + 0.10 = 0.82.
        /// </summary>
        private static double EffectSimilarity(string effectName, string family, string role, BeatMusicRankerMemoryEffect memory)
        {
            double score = 0;
            if (effectName.Equals(memory.Name, StringComparison.OrdinalIgnoreCase))
                score += 0.44;
            if (family.Equals(memory.Family, StringComparison.OrdinalIgnoreCase))
                score += 0.28;
            if (!string.IsNullOrWhiteSpace(role) && role.Equals(memory.Role, StringComparison.OrdinalIgnoreCase))
                score += 0.10;
            return Math.Clamp(score, 0, 1);
        }

        private static double AgeWeight(DateTime createdAtUtc)
        {
            // Timestamps in the future count as 0 days old, giving full weight.
            double days = Math.Max(0, (DateTime.UtcNow - createdAtUtc).TotalDays);
            // Weight falls linearly: 0 days gives 1.0 and 10.5 days gives 0.5. From 15.75 days on
            // it stays at the 0.25 floor, so old feedback never vanishes completely.
            return Math.Clamp(1.0 - (days / 21.0), 0.25, 1.0);
        }

        private static bool SamePath(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
                return false;
            try
            {
                // GetFullPath resolves relative segments, so differently written paths to the same
                // file compare equal, ignoring case.
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // If either path cannot be resolved, this falls back to a trimmed,
                // case-insensitive text comparison.
                return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        private static bool IsImpactFamily(string effectName, string family)
        {
            // Effects outside the Impact family still count as impact when their name contains
            // "Slam" or "Punch".
            return family.Equals("Impact", StringComparison.OrdinalIgnoreCase) ||
                   effectName.Contains("Slam", StringComparison.OrdinalIgnoreCase) ||
                   effectName.Contains("Punch", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsFlashFamily(string family)
        {
            return family.Equals("Flash", StringComparison.OrdinalIgnoreCase) ||
                   family.Equals("Color", StringComparison.OrdinalIgnoreCase) ||
                   family.Equals("Neon", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNoisyFamily(string family)
        {
            // The noisy families include every flash family plus Glitch and Warp.
            return IsFlashFamily(family) || family.Equals("Glitch", StringComparison.OrdinalIgnoreCase) || family.Equals("Warp", StringComparison.OrdinalIgnoreCase);
        }
    }
}

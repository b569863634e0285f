/*
 * Turns a narration timing map into story units. Each non-null sentence with positive length
 * becomes one unit, ordered by start time. Each unit gets a role, a retention priority, minimum
 * and maximum hold times, a weight and a critical flag. Build then groups neighbouring units into
 * scenes and writes summary text. The node allocator works on a map that Build has already filled.
 * It spreads a fixed count of node indices over the units and then rebuilds the same summaries, so
 * they show the new assignments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Serilog;
using RalmeDor.Core.Obdemex.Models;
namespace RalmeDor.Core.Obdemex.HookEngine
{
    /// <summary>
    /// Builds compact story units from existing timing truth
    /// without changing narration text, audio, or caption truth.
    /// </summary>
    public sealed class StoryTimingUnitBuilder
    {
        /// <summary>
        /// Cues are matched by ContainsAny as case-insensitive substrings, so "one" also matches
        /// inside "someone". In ResolveRole these words only push a sentence toward Setup; Hook
        /// comes from position or an explicit role.
        /// </summary>
        private static readonly string[] HookCueWords =
        {
            "look", "watch", "imagine", "they", "this", "one", "nobody", "never", "found", "saw", "heard", "caught"
        };

        /// <summary>
        /// Escalation cues count alongside Escalation and Disturbance events, and a TensionScore of
        /// 0.58 or more has the same effect.
        /// </summary>
        private static readonly string[] EscalationCueWords =
        {
            "closer", "again", "suddenly", "more", "bigger", "worse", "deeper", "louder", "started", "began", "kept", "wouldn't"
        };

        /// <summary>
        /// Multi-word phrases such as "there was" must appear as one substring. "realized" is also
        /// a payoff cue, and payoff is checked first in ResolveRole, so a sentence containing it
        /// usually becomes Payoff.
        /// </summary>
        private static readonly string[] RevealCueWords =
        {
            "revealed", "there was", "it was", "inside", "behind", "under", "face", "eyes", "teeth", "shadow", "monster", "creature", "truth", "realized"
        };

        private static readonly string[] PayoffCueWords =
        {
            "finally", "turned out", "that's when", "the truth", "it wasn't", "was never", "looked back", "understood", "realized"
        };

        /// <summary>
        /// CTA cues are checked before any position rule. A first sentence containing "follow"
        /// becomes Cta rather than Hook unless the sentence already carries a mapped role.
        /// </summary>
        private static readonly string[] CtaCueWords =
        {
            "comment", "subscribe", "follow", "part two", "part 2", "would you", "tell me"
        };

        /// <summary>
        /// The order of calls matters. The role feeds every later value, the minimum hold feeds the
        /// maximum hold, and the weight uses the priority and both holds. A null timing map gives
        /// an empty map with duration 0.
        /// </summary>
        public StoryTimingUnitMap Build(NarrationTimingMap? timing)
        {
            var map = new StoryTimingUnitMap
            {
                TotalDurationSeconds = timing?.DurationSeconds ?? 0.0
            };

            // The early return leaves Units empty and skips grouping and diagnostics, so
            // SummaryLines stays empty and CompactSummary stays empty.
            if (timing?.Sentences == null || timing.Sentences.Count == 0)
            {
                return map;
            }

            // Positions in this filtered, sorted list become the unit indexes. A dropped sentence
            // therefore shifts later indexes, and the first and last rules apply to the filtered
            // list. OrderBy is stable, so sentences with equal starts keep their input order.
            var ordered = timing.Sentences
                .Where(x => x != null && x.EndSeconds > x.StartSeconds)
                .OrderBy(x => x.StartSeconds)
                .ToList();

            for (var index = 0; index < ordered.Count; index++)
            {
                var sentence = ordered[index];
                var overlappingEvents = GetOverlappingEvents(sentence, timing.Events);
                var role = ResolveRole(index, ordered.Count, sentence, overlappingEvents, timing.DurationSeconds);
                var retentionPriority = ResolveRetentionPriority(role, sentence, overlappingEvents);
                var minHoldSeconds = ResolveMinHoldSeconds(role, sentence.DurationSeconds, timing.DurationSeconds);
                var maxHoldSeconds = ResolveMaxHoldSeconds(role, sentence.DurationSeconds, timing.DurationSeconds, minHoldSeconds);
                var weight = ResolveWeight(index, ordered.Count, sentence, overlappingEvents, role, retentionPriority, minHoldSeconds, maxHoldSeconds);
                var isCritical = ResolveCritical(role, index, ordered.Count, sentence, overlappingEvents);

                map.Units.Add(new StoryTimingUnit
                {
                    Index = index,
                    Text = sentence.Text ?? string.Empty,
                    StartSeconds = sentence.StartSeconds,
                    EndSeconds = sentence.EndSeconds,
                    Role = role,
                    Weight = weight,
                    IsCritical = isCritical,
                    RetentionPriority = retentionPriority,
                    MinHoldSeconds = minHoldSeconds,
                    MaxHoldSeconds = maxHoldSeconds,
                    ExplainabilitySummary = BuildExplainabilitySummary(role, weight, isCritical, retentionPriority, overlappingEvents)
                });
            }

            // Grouping runs only after every unit exists because it compares each unit with the
            // one before it. No nodes are assigned yet, so every summary line shows "Nodes=-".
            AssignSceneGroups(map);
            RefreshDiagnostics(map);
            return map;
        }

        /// <summary>
        /// Rules are tried in a fixed order of precedence: explicit sentence role, then CTA, first
        /// position, last position, second-to-last position, payoff, reveal, escalation, and
        /// finally Setup or Build.
        /// </summary>
        private static StoryTimingUnitRole ResolveRole(
            int index,
            int total,
            NarrationSentenceTiming sentence,
            IReadOnlyList<NarrationEvent> overlappingEvents,
            double totalDurationSeconds)
        {
            var text = (sentence.Text ?? string.Empty).Trim().ToLowerInvariant();
            // midpointNorm is the sentence start divided by the total duration. For example, a
            // start at 15 s in a 20 s narration gives 0.75. A total of 0.05 s or less gives 0,
            // which makes the later 0.24 test true.
            var midpointNorm = totalDurationSeconds <= 0.05 ? 0.0 : sentence.StartSeconds / totalDurationSeconds;

            // An explicit role overrides even the CTA and first and last position rules. Roles
            // that do not map fall through to the heuristics.
            if (sentence.Role != NarrationSentenceRole.Unknown)
            {
                var mappedRole = MapSentenceRole(sentence.Role);
                if (mappedRole != StoryTimingUnitRole.Unknown)
                {
                    return mappedRole;
                }
            }

            if (ContainsAny(text, CtaCueWords) || HasEvent(overlappingEvents, NarrationEventType.CallToAction))
            {
                return StoryTimingUnitRole.Cta;
            }

            if (index == 0)
            {
                return StoryTimingUnitRole.Hook;
            }

            var hasPayoffEvent = HasEvent(overlappingEvents, NarrationEventType.Payoff) || ContainsAny(text, PayoffCueWords);
            var hasRevealEvent = HasEvent(overlappingEvents, NarrationEventType.Reveal) || ContainsAny(text, RevealCueWords);
            var hasEscalationEvent = HasEvent(overlappingEvents, NarrationEventType.Escalation)
                || HasEvent(overlappingEvents, NarrationEventType.Disturbance)
                || ContainsAny(text, EscalationCueWords);

            // The last unit becomes Reveal only when it has a reveal cue or event and no payoff
            // cue or event; otherwise it is always Payoff.
            if (index == total - 1)
            {
                return hasRevealEvent && !hasPayoffEvent ? StoryTimingUnitRole.Reveal : StoryTimingUnitRole.Payoff;
            }

            // Using the 20 s example, a second-to-last sentence starting at 15 s (0.75 ≥ 0.7)
            // becomes Payoff even with no payoff cues.
            if (index == total - 2 && (hasPayoffEvent || sentence.PayoffScore >= 0.6 || midpointNorm >= 0.7))
            {
                return StoryTimingUnitRole.Payoff;
            }

            if (hasPayoffEvent)
            {
                return StoryTimingUnitRole.Payoff;
            }

            if (hasRevealEvent || sentence.RevealScore >= 0.55)
            {
                return StoryTimingUnitRole.Reveal;
            }

            if (hasEscalationEvent || sentence.TensionScore >= 0.58)
            {
                return StoryTimingUnitRole.Escalation;
            }

            // A map with two units never reaches here, because index 1 is the last unit there. In
            // practice this affects only the middle unit of a three-unit map.
            if (index == 1 && total <= 3)
            {
                return StoryTimingUnitRole.Build;
            }

            if (index == 1 || midpointNorm <= 0.24 || ContainsAny(text, HookCueWords))
            {
                return StoryTimingUnitRole.Setup;
            }

            return StoryTimingUnitRole.Build;
        }

        /// <summary>
        /// Unknown, or any value not listed, maps to Unknown, which tells ResolveRole to keep
        /// trying its heuristics.
        /// </summary>
        private static StoryTimingUnitRole MapSentenceRole(NarrationSentenceRole role)
        {
            return role switch
            {
                NarrationSentenceRole.Hook => StoryTimingUnitRole.Hook,
                NarrationSentenceRole.Setup => StoryTimingUnitRole.Setup,
                NarrationSentenceRole.Build => StoryTimingUnitRole.Build,
                NarrationSentenceRole.Escalation => StoryTimingUnitRole.Escalation,
                NarrationSentenceRole.Reveal => StoryTimingUnitRole.Reveal,
                NarrationSentenceRole.Payoff => StoryTimingUnitRole.Payoff,
                NarrationSentenceRole.CTA => StoryTimingUnitRole.Cta,
                _ => StoryTimingUnitRole.Unknown
            };
        }

        /// <summary>
        /// The weight is an additive score. Example for a middle Build unit of 2 s with tension 0.5
        /// and no events, priority 72, holds 1.1/1.65: 0.85 + 1.6 + 0.24 + 0.19 + 0.396 + 0.1625 ≈
        /// 3.44.
        /// </summary>
        private static double ResolveWeight(
            int index,
            int total,
            NarrationSentenceTiming sentence,
            IReadOnlyList<NarrationEvent> overlappingEvents,
            StoryTimingUnitRole role,
            int retentionPriority,
            double minHoldSeconds,
            double maxHoldSeconds)
        {
            var score = 0.85;
            // Duration adds 0.8 per second, with a floor of 0.2, so very short sentences still
            // gain a little.
            score += Math.Max(0.2, sentence.DurationSeconds * 0.8);
            score += GetRoleWeightBias(role);
            score += sentence.TensionScore * 0.38;
            score += sentence.RevealScore * 0.5;
            score += sentence.PayoffScore * 0.62;
            score += overlappingEvents.Sum(static x => Math.Max(0.0, x.ImportanceScore) * 0.18);
            score += retentionPriority / 100.0 * 0.55;
            score += Math.Max(0.0, minHoldSeconds - 0.45) * 0.25;
            // Only a Payoff unit can have a maximum hold above 2.1 s, and by at most 0.1 s, so
            // this term takes away at most 0.01.
            score -= Math.Max(0.0, maxHoldSeconds - 2.1) * 0.1;

            if (index == 0)
            {
                score += 0.35;
            }

            if (index == total - 1)
            {
                score += 0.4;
            }

            return Math.Max(0.5, score);
        }

        /// <summary>
        /// The first and last units are always critical. Because of that, AssignSceneGroups always
        /// starts a new scene at them.
        /// </summary>
        private static bool ResolveCritical(
            StoryTimingUnitRole role,
            int index,
            int total,
            NarrationSentenceTiming sentence,
            IReadOnlyList<NarrationEvent> overlappingEvents)
        {
            if (index == 0 || index == total - 1)
            {
                return true;
            }

            if (role is StoryTimingUnitRole.Hook or StoryTimingUnitRole.Reveal or StoryTimingUnitRole.Payoff)
            {
                return true;
            }

            // These thresholds (0.65) sit above the role thresholds in ResolveRole. A unit scored
            // 0.55–0.64 can be Reveal by role yet critical only because of that role.
            if (sentence.RevealScore >= 0.65 || sentence.PayoffScore >= 0.65)
            {
                return true;
            }

            return HasEvent(overlappingEvents, NarrationEventType.Reveal) || HasEvent(overlappingEvents, NarrationEventType.Payoff);
        }

        /// <summary>
        /// Priority is a role base plus event and score bonuses, clamped to 15–100. For example, a
        /// Payoff unit with a Payoff event gives 98 + 10 = 108, which clamps to 100. A Setup unit
        /// with tension 0.5 gives 52 + 4 = 56.
        /// </summary>
        private static int ResolveRetentionPriority(StoryTimingUnitRole role, NarrationSentenceTiming sentence, IReadOnlyList<NarrationEvent> overlappingEvents)
        {
            var priority = role switch
            {
                StoryTimingUnitRole.Hook => 100,
                StoryTimingUnitRole.Payoff => 98,
                StoryTimingUnitRole.Reveal => 94,
                StoryTimingUnitRole.Escalation => 82,
                StoryTimingUnitRole.Build => 68,
                StoryTimingUnitRole.Setup => 52,
                StoryTimingUnitRole.Aftermath => 44,
                StoryTimingUnitRole.Cta => 32,
                _ => 45
            };

            if (HasEvent(overlappingEvents, NarrationEventType.Payoff))
            {
                priority += 10;
            }

            if (HasEvent(overlappingEvents, NarrationEventType.Reveal))
            {
                priority += 6;
            }

            // AwayFromZero rounds halves up, so tension 0.3125 gives 8 × 0.3125 = 2.5, which
            // rounds to 3 rather than to 2.
            priority += (int)Math.Round(sentence.TensionScore * 8.0, MidpointRounding.AwayFromZero);
            priority += (int)Math.Round(sentence.RevealScore * 10.0, MidpointRounding.AwayFromZero);
            priority += (int)Math.Round(sentence.PayoffScore * 12.0, MidpointRounding.AwayFromZero);
            return Math.Max(15, Math.Min(100, priority));
        }

        /// <summary>
        /// The minimum hold is 55% of the sentence length, clamped between the role floor and the
        /// floor plus 0.85 s, then limited to 30% of the total. Example: a 3 s Reveal gives 1.65,
        /// capped to 1.63. In a 4 s narration, 30% is 1.2, so the result is 1.2.
        /// </summary>
        private static double ResolveMinHoldSeconds(StoryTimingUnitRole role, double sentenceDurationSeconds, double totalDurationSeconds)
        {
            var baseFloor = role switch
            {
                StoryTimingUnitRole.Hook => 0.6,
                StoryTimingUnitRole.Setup => 0.4,
                StoryTimingUnitRole.Build => 0.55,
                StoryTimingUnitRole.Escalation => 0.62,
                StoryTimingUnitRole.Reveal => 0.78,
                StoryTimingUnitRole.Payoff => 0.95,
                StoryTimingUnitRole.Aftermath => 0.55,
                StoryTimingUnitRole.Cta => 0.4,
                _ => 0.45
            };

            var result = Math.Max(baseFloor, Math.Min(baseFloor + 0.85, sentenceDurationSeconds * 0.55));
            // Skipping the total-duration limit when the total is 0.05 s or less means a zero
            // duration cannot push the hold down to the role floor.
            if (totalDurationSeconds > 0.05)
            {
                result = Math.Min(result, Math.Max(baseFloor, totalDurationSeconds * 0.3));
            }

            return result;
        }

        /// <summary>
        /// Both clamps keep the result at least 0.2 s above the minimum hold. Example: a 0.8 s Hook
        /// gives 0.8 × 1.15 + 0.35 = 1.27, which is under the 1.35 cap. Its minimum hold is 0.6, so
        /// the result stays 1.27.
        /// </summary>
        private static double ResolveMaxHoldSeconds(
            StoryTimingUnitRole role,
            double sentenceDurationSeconds,
            double totalDurationSeconds,
            double minHoldSeconds)
        {
            var absoluteCap = role switch
            {
                StoryTimingUnitRole.Hook => 1.35,
                StoryTimingUnitRole.Setup => 1.15,
                StoryTimingUnitRole.Build => 1.65,
                StoryTimingUnitRole.Escalation => 1.8,
                StoryTimingUnitRole.Reveal => 2.0,
                StoryTimingUnitRole.Payoff => 2.2,
                StoryTimingUnitRole.Aftermath => 1.35,
                StoryTimingUnitRole.Cta => 1.0,
                _ => 1.2
            };

            var result = Math.Max(minHoldSeconds + 0.2, Math.Min(absoluteCap, sentenceDurationSeconds * 1.15 + 0.35));
            if (totalDurationSeconds > 0.05)
            {
                result = Math.Min(result, Math.Max(minHoldSeconds + 0.2, totalDurationSeconds * 0.42));
            }

            return result;
        }

        /// <summary>
        /// The Cta bias is the only negative one, so a call-to-action unit scores lower than an
        /// otherwise equal unit of any other role.
        /// </summary>
        private static double GetRoleWeightBias(StoryTimingUnitRole role)
        {
            return role switch
            {
                StoryTimingUnitRole.Hook => 0.52,
                StoryTimingUnitRole.Setup => 0.1,
                StoryTimingUnitRole.Build => 0.24,
                StoryTimingUnitRole.Escalation => 0.46,
                StoryTimingUnitRole.Reveal => 0.64,
                StoryTimingUnitRole.Payoff => 0.78,
                StoryTimingUnitRole.Aftermath => 0.18,
                StoryTimingUnitRole.Cta => -0.05,
                _ => 0.0
            };
        }

        /// <summary>
        /// Group ids start at 0 and increase when the role bucket changes or the unit is critical.
        /// Example: Hook(critical), Setup, Build, Escalation, Payoff(critical) gives groups 0, 1,
        /// 1, 2, 3. A non-critical unit after a critical one with the same bucket joins its group.
        /// </summary>
        private static void AssignSceneGroups(StoryTimingUnitMap map)
        {
            var groupId = -1;
            StoryTimingUnitRole? prevBucket = null;

            foreach (var unit in map.Units.OrderBy(static x => x.Index))
            {
                var bucket = ToGroupBucket(unit.Role);
                if (prevBucket == null || bucket != prevBucket || unit.IsCritical)
                {
                    groupId++;
                }

                unit.SceneGroupId = groupId;
                prevBucket = bucket;
            }
        }

        /// <summary>
        /// Setup joins Build, and Aftermath joins Payoff. Hook and Unknown share the Hook bucket.
        /// </summary>
        private static StoryTimingUnitRole ToGroupBucket(StoryTimingUnitRole role)
        {
            return role switch
            {
                StoryTimingUnitRole.Build => StoryTimingUnitRole.Build,
                StoryTimingUnitRole.Setup => StoryTimingUnitRole.Build,
                StoryTimingUnitRole.Escalation => StoryTimingUnitRole.Escalation,
                StoryTimingUnitRole.Reveal => StoryTimingUnitRole.Reveal,
                StoryTimingUnitRole.Payoff => StoryTimingUnitRole.Payoff,
                StoryTimingUnitRole.Aftermath => StoryTimingUnitRole.Payoff,
                StoryTimingUnitRole.Cta => StoryTimingUnitRole.Cta,
                _ => StoryTimingUnitRole.Hook
            };
        }

        /// <summary>
        /// The method is internal so the allocator can refresh the summaries after changing node
        /// assignments. It clears the lines before writing, so repeated calls replace the text
        /// instead of adding to it.
        /// </summary>
        internal static void RefreshDiagnostics(StoryTimingUnitMap map)
        {
            if (map == null)
            {
                return;
            }

            map.SummaryLines.Clear();
            foreach (var unit in map.Units.OrderBy(static x => x.Index))
            {
                var nodeSummary = unit.HasAssignedNodes
                    ? string.Join(",", unit.AssignedNodeIndices)
                    : "-";
                // The invariant culture keeps the numbers in the form 0.00 with a dot whatever the
                // machine's locale.
                map.SummaryLines.Add(
                    $"#{unit.Index} {unit.Role} {unit.StartSeconds.ToString("0.00", CultureInfo.InvariantCulture)}-{unit.EndSeconds.ToString("0.00", CultureInfo.InvariantCulture)}s " +
                    $"W={unit.Weight.ToString("0.00", CultureInfo.InvariantCulture)} Pri={unit.RetentionPriority} Group={unit.SceneGroupId} Critical={unit.IsCritical} Nodes={nodeSummary}");
            }

            // The compact form covers only the first six units by index. A unit with no nodes
            // shows empty brackets.
            map.CompactSummary = map.Units.Count == 0
                ? string.Empty
                : string.Join(" | ", map.Units.OrderBy(static x => x.Index).Take(6).Select(x => $"#{x.Index}:{x.Role}[{string.Join(",", x.AssignedNodeIndices)}]"));
        }

        private static string BuildExplainabilitySummary(
            StoryTimingUnitRole role,
            double weight,
            bool isCritical,
            int retentionPriority,
            IReadOnlyList<NarrationEvent> overlappingEvents)
        {
            // Event types are listed once each, in the importance order that GetOverlappingEvents
            // returned, and duplicates are removed without regard to case.
            var eventSummary = overlappingEvents.Count == 0
                ? "none"
                : string.Join(",", overlappingEvents.Select(static x => x.Type.ToString()).Distinct(StringComparer.OrdinalIgnoreCase));

            return $"Role={role} Weight={weight:0.00} Critical={isCritical} Priority={retentionPriority} Events={eventSummary}";
        }

        /// <summary>
        /// Events are sorted by importance, highest first, then by start time. The result is always
        /// a new list and never null, so callers can count it safely.
        /// </summary>
        private static List<NarrationEvent> GetOverlappingEvents(NarrationSentenceTiming sentence, IReadOnlyList<NarrationEvent>? events)
        {
            if (events == null || events.Count == 0)
            {
                return new List<NarrationEvent>();
            }

            return events
                .Where(e => e != null && Overlaps(sentence.StartSeconds, sentence.EndSeconds, e.StartSeconds, e.EndSeconds))
                .OrderByDescending(x => x.ImportanceScore)
                .ThenBy(x => x.StartSeconds)
                .ToList();
        }

        /// <summary>
        /// Any event of the given type counts, whatever its importance score.
        /// </summary>
        private static bool HasEvent(IReadOnlyList<NarrationEvent> events, NarrationEventType type)
        {
            return events != null && events.Any(e => e.Type == type);
        }

        /// <summary>
        /// Callers pass text that is already lowercased. OrdinalIgnoreCase still makes the match
        /// independent of case. Blank text never matches.
        /// </summary>
        private static bool ContainsAny(string text, IReadOnlyList<string> phrases)
        {
            if (string.IsNullOrWhiteSpace(text) || phrases == null || phrases.Count == 0)
            {
                return false;
            }

            for (var i = 0; i < phrases.Count; i++)
            {
                if (text.Contains(phrases[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The comparison is strict, so spans that only touch do not overlap. An event ending at
        /// 2.0 s does not overlap a sentence starting at 2.0 s.
        /// </summary>
        private static bool Overlaps(double aStart, double aEnd, double bStart, double bEnd)
        {
            return aStart < bEnd && bStart < aEnd;
        }
    }

    public static class StoryTimingUnitFeatureGate
    {
        /// <summary>
        /// The optional placement substrate is build-enabled by default.
        /// </summary>
        public const bool UseStoryTimingUnitV1 = true;

        /// <summary>
        /// The property just reads the constant, so it is always true in this build.
        /// </summary>
        public static bool IsStoryTimingUnitV1Enabled => UseStoryTimingUnitV1;
    }

    /// <summary>
    /// Aggregated diagnostics and optional compact story units layered beside the existing
    /// sentence and narration event truths.
    /// </summary>
    public sealed class StoryTimingUnitMap
    {
        /// <summary>
        /// Build copies this from the timing map, or sets it to 0 when the timing map is null.
        /// </summary>
        public double TotalDurationSeconds { get; set; }
        public List<StoryTimingUnit> Units { get; set; } = new();
        public bool HasUnits => Units != null && Units.Count > 0;

        /// <summary>
        /// Human-readable diagnostics only.
        /// </summary>
        public List<string> SummaryLines { get; set; } = new();

        /// <summary>
        /// Single-line diagnostic for logs/history when verbose summary data is not needed.
        /// </summary>
        public string CompactSummary { get; set; } = string.Empty;
    }

    /// <summary>
    /// Node indices 0 to nodeCount−1 are shared out over units in index order. Each unit gets a
    /// contiguous block, and earlier units get lower indices.
    /// </summary>
    public sealed class StoryTimingUnitNodeAllocator
    {
        public void AssignNodes(StoryTimingUnitMap map, int nodeCount)
        {
            // An empty map or a node count of zero or less returns before clearing, so any earlier
            // assignments and summaries stay as they were.
            if (map == null || map.Units == null || map.Units.Count == 0 || nodeCount <= 0)
            {
                return;
            }

            // Clearing first makes a repeated call replace the earlier assignment instead of
            // adding to it.
            foreach (var unit in map.Units)
            {
                unit.AssignedNodeIndices.Clear();
            }

            var ordered = map.Units.OrderBy(static x => x.Index).ToList();
            // With three or fewer nodes, placement is by role (hook, middle, payoff) rather than
            // by score.
            if (nodeCount <= 3)
            {
                AssignSmallSequence(map, ordered, nodeCount);
                StoryTimingUnitBuilder.RefreshDiagnostics(map);
                return;
            }

            var allocations = new int[ordered.Count];
            var remainingNodes = nodeCount;

            // When there are at least as many nodes as units, every unit gets one. Otherwise only
            // the top nodeCount units by initial priority get one, ties go to the earlier unit,
            // and no nodes remain.
            if (nodeCount >= ordered.Count)
            {
                for (var i = 0; i < ordered.Count; i++)
                {
                    allocations[i] = 1;
                    remainingNodes--;
                }
            }
            else
            {
                var prioritizedIndices = ordered
                    .Select((unit, index) => new { unit, index })
                    .OrderByDescending(x => ResolveInitialPriority(x.unit))
                    .ThenBy(x => x.index)
                    .Take(nodeCount)
                    .ToList();

                foreach (var item in prioritizedIndices)
                {
                    allocations[item.index] = 1;
                    remainingNodes--;
                }
            }

            // Each leftover node goes to whichever unit scores best at that moment. The score
            // drops as a unit gains nodes, so extra nodes tend to spread out.
            while (remainingNodes > 0)
            {
                var bestIndex = FindBestExtraIndex(ordered, allocations, nodeCount);
                allocations[bestIndex]++;
                remainingNodes--;
            }

            // The allocations always add up to nodeCount, so this loop hands out every index. For
            // example, allocations of 2, 1, 1 give nodes 0–1, 2 and 3.
            var nodeIndex = 0;
            for (var i = 0; i < ordered.Count; i++)
            {
                for (var j = 0; j < allocations[i] && nodeIndex < nodeCount; j++)
                {
                    ordered[i].AssignedNodeIndices.Add(nodeIndex++);
                }
            }

            while (nodeIndex < nodeCount)
            {
                ordered[ordered.Count - 1].AssignedNodeIndices.Add(nodeIndex++);
            }

            StoryTimingUnitBuilder.RefreshDiagnostics(map);
        }

        /// <summary>
        /// The hook is the first Hook-role unit, or else the first unit. The payoff is the last
        /// Payoff or Aftermath unit, then the last Reveal unit, then the last unit. With a single
        /// unit, one unit is all three and receives every index.
        /// </summary>
        private static void AssignSmallSequence(StoryTimingUnitMap map, IReadOnlyList<StoryTimingUnit> ordered, int nodeCount)
        {
            if (ordered.Count == 0 || nodeCount <= 0)
            {
                return;
            }

            var hook = ordered.FirstOrDefault(x => x.Role == StoryTimingUnitRole.Hook) ?? ordered.First();
            var payoff = ordered.LastOrDefault(x => x.Role == StoryTimingUnitRole.Payoff || x.Role == StoryTimingUnitRole.Aftermath)
                ?? ordered.LastOrDefault(x => x.Role == StoryTimingUnitRole.Reveal)
                ?? ordered.Last();
            // The middle unit must differ from both the hook and the payoff when possible. It
            // falls back to the payoff, which then holds both node 1 and node 2.
            var middle = ordered.FirstOrDefault(x => !ReferenceEquals(x, hook) && !ReferenceEquals(x, payoff) && (x.Role == StoryTimingUnitRole.Build || x.Role == StoryTimingUnitRole.Escalation || x.Role == StoryTimingUnitRole.Reveal))
                ?? ordered.FirstOrDefault(x => !ReferenceEquals(x, hook) && !ReferenceEquals(x, payoff))
                ?? payoff;

            hook.AssignedNodeIndices.Add(0);
            if (nodeCount == 1)
            {
                return;
            }

            if (nodeCount == 2)
            {
                payoff.AssignedNodeIndices.Add(1);
                return;
            }

            middle.AssignedNodeIndices.Add(1);
            payoff.AssignedNodeIndices.Add(2);
        }

        /// <summary>
        /// Example: a critical Reveal with priority 94 scores 94 + 25 + 10 = 129. A non-critical
        /// Build with priority 72 scores 72.
        /// </summary>
        private static int ResolveInitialPriority(StoryTimingUnit unit)
        {
            var score = unit.RetentionPriority;
            if (unit.IsCritical)
            {
                score += 25;
            }

            if (unit.Role == StoryTimingUnitRole.Reveal || unit.Role == StoryTimingUnitRole.Payoff)
            {
                score += 10;
            }

            return score;
        }

        /// <summary>
        /// The comparison is strict, so ties go to the earliest unit. Example: a Build unit with
        /// weight 3.44, priority 72 and one node already, out of 7 nodes over 5 units, scores 3.44
        /// + 0.655 + 0.14 + 0.104 − 0.42 − 0.65 (soft maximum of 1) ≈ 3.27.
        /// </summary>
        private static int FindBestExtraIndex(IReadOnlyList<StoryTimingUnit> units, int[] allocations, int totalNodes)
        {
            var bestIndex = 0;
            var bestScore = double.MinValue;

            for (var i = 0; i < units.Count; i++)
            {
                var unit = units[i];
                var softMaxNodes = ResolveSoftMaxNodes(unit, totalNodes, units.Count);
                var score = unit.Weight;
                score += unit.RetentionPriority / 110.0;
                score += GetRoleAllocationBias(unit.Role);
                score += unit.IsCritical ? 0.28 : 0.0;
                score += Math.Max(0.0, unit.MinHoldSeconds - 0.45) * 0.16;
                score -= allocations[i] * 0.42;

                // An uncovered Reveal or Payoff gets the larger bonus. An uncovered critical unit
                // of any other role gets 0.9.
                if (allocations[i] == 0 && (unit.Role == StoryTimingUnitRole.Reveal || unit.Role == StoryTimingUnitRole.Payoff))
                {
                    score += 1.5;
                }
                else if (allocations[i] == 0 && unit.IsCritical)
                {
                    score += 0.9;
                }

                if (allocations[i] >= softMaxNodes)
                {
                    score -= 0.65 + ((allocations[i] - softMaxNodes) * 0.4);
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// The divisions are integer divisions. For example, Build with 7 nodes and 5 units gives 7
        /// / 4 = 1. Escalation never goes below 2, and every role gets at least 1.
        /// </summary>
        private static int ResolveSoftMaxNodes(StoryTimingUnit unit, int totalNodes, int unitCount)
        {
            var preferred = unit.Role switch
            {
                StoryTimingUnitRole.Hook => totalNodes >= 6 ? 2 : 1,
                StoryTimingUnitRole.Setup => totalNodes >= 8 ? 2 : 1,
                StoryTimingUnitRole.Build => Math.Max(1, totalNodes / Math.Max(3, unitCount - 1)),
                StoryTimingUnitRole.Escalation => Math.Max(2, totalNodes / Math.Max(3, unitCount - 2)),
                StoryTimingUnitRole.Reveal => totalNodes >= 7 ? 2 : 1,
                StoryTimingUnitRole.Payoff => totalNodes >= 7 ? 2 : 1,
                StoryTimingUnitRole.Aftermath => 1,
                StoryTimingUnitRole.Cta => 1,
                _ => 1
            };

            return Math.Max(1, preferred);
        }

        /// <summary>
        /// These biases differ from the weight biases: Escalation gets the most extra nodes here,
        /// while Payoff leads the weight.
        /// </summary>
        private static double GetRoleAllocationBias(StoryTimingUnitRole role)
        {
            return role switch
            {
                StoryTimingUnitRole.Hook => 0.16,
                StoryTimingUnitRole.Setup => -0.08,
                StoryTimingUnitRole.Build => 0.14,
                StoryTimingUnitRole.Escalation => 0.36,
                StoryTimingUnitRole.Reveal => 0.32,
                StoryTimingUnitRole.Payoff => 0.24,
                StoryTimingUnitRole.Aftermath => -0.05,
                StoryTimingUnitRole.Cta => -0.18,
                _ => 0.0
            };
        }
    }
}

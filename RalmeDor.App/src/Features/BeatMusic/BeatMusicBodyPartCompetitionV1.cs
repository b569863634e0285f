/*
 * Thins a list of detected dance moments so that, within a short time window, weaker moves give
 * way to stronger ones. Apply visits moments from the highest CompetitionScore down and compares
 * each with the strongest accepted moment nearby. ShouldSuppress then decides whether that moment
 * is dropped, and the survivors are returned in time order. The body-part checks (IsHand, IsCore,
 * IsFoot, IsBodyOrFeet) and the proof checks feed both the score and the suppression rules. Each
 * suppression, and a summary with counts per kind, is logged through ObvovoLogThrottle under a
 * fixed key.
 */
using System.IO;
using RalmeDor.Core.Diagnostics;
using Serilog;

namespace RalmeDor.App.Features.BeatMusic
{
    internal static class BeatMusicBodyPartCompetitionV1
    {
        private static ILogger Log => Serilog.Log.ForContext(typeof(BeatMusicBodyPartCompetitionV1));

        public static IReadOnlyList<BeatMusicDanceMoment> Apply(
            string videoPath,
            IReadOnlyList<BeatMusicDanceMoment> moments,
            double durationSeconds,
            string phase)
        {
            // Zero or one moment returns the same list unchanged and logs nothing.
            if (moments.Count <= 1)
            {
                return moments;
            }

            // The window is the duration divided by 36, clamped to 0.36 to 0.72 s: 18 s gives 0.5,
            // 10 s gives 0.36 and 30 s gives 0.72.
            var window = Math.Clamp(durationSeconds / 36.0, 0.36, 0.72);
            // Because higher scores come first, every accepted moment that a candidate is compared
            // against scores at least as high as the candidate.
            var sorted = moments
                .OrderByDescending(CompetitionScore)
                .ThenByDescending(static x => x.Confidence)
                .ToList();
            var winners = new List<BeatMusicDanceMoment>();
            var suppressedHands = 0;
            var suppressedOther = 0;

            foreach (var candidate in sorted)
            {
                // Only the strongest accepted moment inside the window is checked; other nearby
                // winners are not consulted.
                var competing = winners
                    .Where(x => Math.Abs(x.TimeSeconds - candidate.TimeSeconds) <= window)
                    .OrderByDescending(CompetitionScore)
                    .FirstOrDefault();
                if (competing == null)
                {
                    winners.Add(candidate);
                    continue;
                }

                if (ShouldSuppress(candidate, competing, out var reason))
                {
                    if (IsHand(candidate))
                    {
                        suppressedHands++;
                    }
                    else
                    {
                        suppressedOther++;
                    }
                    ObvovoLogThrottle.Information(Log,
                        "BEAT_BODY_PART_COMPETITION_V1",
                        "[BEAT_BODY_PART_COMPETITION_V1] Phase={Phase} Time={Time:0.000} Suppressed={Move} Winner={Winner} Reason={Reason} CandidateScore={CandidateScore:0.00} WinnerScore={WinnerScore:0.00}",
                        phase,
                        candidate.TimeSeconds,
                        candidate.Kind,
                        competing.Kind,
                        reason,
                        CompetitionScore(candidate),
                        CompetitionScore(competing));
                    continue;
                }

                // A candidate that is not suppressed is kept even though it overlaps a winner, so
                // accepted moments can sit closer together than the window.
                winners.Add(candidate);
            }

            var output = winners.OrderBy(x => x.TimeSeconds).ToList();
            ObvovoLogThrottle.Information(Log,
                "BEAT_BODY_PART_COMPETITION_SUMMARY_V1",
                "[BEAT_BODY_PART_COMPETITION_SUMMARY_V1] Source={Source} Phase={Phase} Input={Input} Output={Output} SuppressedHands={SuppressedHands} SuppressedOther={SuppressedOther} Mix={Mix}",
                Path.GetFileName(videoPath),
                phase,
                moments.Count,
                output.Count,
                suppressedHands,
                suppressedOther,
                Mix(output));
            return output;
        }

        private static bool ShouldSuppress(
            BeatMusicDanceMoment candidate,
            BeatMusicDanceMoment winner,
            out string reason)
        {
            // Rules are tried in order and the first match decides. Apply reads reason only when
            // true is returned.
            reason = "none";
            var candidateScore = CompetitionScore(candidate);
            var winnerScore = CompetitionScore(winner);

            // An unproven hand move loses to a body or foot move that scores no more than 0.03
            // below it.
            if (IsHand(candidate) && !HasHandProof(candidate) && IsBodyOrFeet(winner) && winnerScore >= candidateScore - 0.03)
            {
                reason = "weak-hand-proof-vs-body-feet";
                return true;
            }

            if (IsHand(candidate) && IsCore(winner) && winner.BodyIsolationScore >= 0.2 && winnerScore >= candidateScore - 0.08)
            {
                reason = "hip-core-isolation-dominates-hand";
                return true;
            }

            if (IsFoot(candidate) && !HasReliableFootProof(candidate) && IsCore(winner) && candidateScore < winnerScore + 0.16)
            {
                reason = "core-over-false-footwork";
                return true;
            }

            if (IsFoot(candidate) && IsCore(winner) && winner.BodyIsolationScore >= 0.24 && candidateScore < winnerScore + 0.08)
            {
                reason = "core-isolation-over-soft-foot";
                return true;
            }

            // A body or foot candidate next to an unproven hand is kept and the same-family rule
            // below is not reached; the hand winner also stays in the list.
            if (IsBodyOrFeet(candidate) && IsHand(winner) && !HasHandProof(winner) && candidateScore >= winnerScore - 0.12)
            {
                reason = "candidate-body-replaces-weak-hand";
                return false;
            }

            // Same-family moves are dropped only when more than 0.18 weaker. A candidate at 0.70
            // beside a winner at 0.90 gives 0.88 < 0.90 and is suppressed, while a candidate at
            // 0.75 is kept.
            if (candidateScore + 0.18 < winnerScore && SameFamily(candidate, winner))
            {
                reason = "same-family-weaker";
                return true;
            }

            return false;
        }

        public static double CompetitionScore(BeatMusicDanceMoment moment)
        {
            // Bonuses stack when a moment falls into several groups. A core move with coolness
            // 0.6, readability 0.5, pose 0.5, priority 0.1 and isolation 0.5 scores
            // 0.6+0.06+0.03+0.1+0.16+0.13 = 1.08.
            var score = moment.EffectiveCoolness
                + moment.MotionReadability * 0.12
                + moment.PoseConfidence * 0.06
                + moment.BodyPartPriorityScore;
            if (IsCore(moment))
            {
                score += 0.16 + moment.BodyIsolationScore * 0.26;
            }
            if (IsFoot(moment))
            {
                score += HasReliableFootProof(moment) ? 0.06 : -0.18;
            }
            if (moment.Kind == BeatMusicDanceMoveKind.StagePlant)
            {
                score += 0.08;
            }
            if (IsHand(moment))
            {
                score += HasHandProof(moment) ? moment.HandProofScore * 0.16 : -0.28;
            }
            // Fallback-backed moments lose 0.42, and the total is then clamped to the range -1 to
            // 2.
            if (moment.IsFallbackBacked)
            {
                score -= 0.42;
            }
            return Math.Clamp(score, -1.0, 2.0);
        }

        public static bool HasHandProof(BeatMusicDanceMoment moment)
        {
            // Moments that are not hand moves pass, and StagePlant always passes. Other hand moves
            // need a hand proof of 0.36, or a peak quality of 0.54 together with a readability of
            // 0.50.
            return !IsHand(moment)
                || moment.Kind == BeatMusicDanceMoveKind.StagePlant
                || moment.HandProofScore >= 0.36
                || (moment.PeakQuality >= 0.54 && moment.MotionReadability >= 0.50);
        }

        public static bool HasReliableFootProof(BeatMusicDanceMoment moment)
        {
            // Non-foot moments pass. A foot move needs a feet reliability of 0.44, or a pose
            // confidence of 0.34 together with a motion centroid Y of 0.68 or more.
            return !IsFoot(moment)
                || moment.FeetReliability >= 0.44
                || (moment.PoseConfidence >= 0.34 && moment.MotionCentroidY >= 0.68);
        }

        /// <summary>
        /// A moment counts as a hand move by its kind, or by an anchor target that contains "Hand"
        /// or equals "Swipe" or "Clap", ignoring case.
        /// </summary>
        public static bool IsHand(BeatMusicDanceMoment m) =>
            m.Kind == BeatMusicDanceMoveKind.StagePlant || m.Kind == BeatMusicDanceMoveKind.ArmWave || IsHandAnchor(m.EffectiveAnchorTarget);

        /// <summary>
        /// Core covers jump landings, isolations, hip and pelvis moves and impact drops, plus any
        /// moment aimed at the Body or Pelvis region.
        /// </summary>
        public static bool IsCore(BeatMusicDanceMoment m) =>
            m.Kind == BeatMusicDanceMoveKind.JumpLanding
            || m.Kind is BeatMusicDanceMoveKind.BodyPopIsolation or BeatMusicDanceMoveKind.HipBounce or BeatMusicDanceMoveKind.HipRollWave or BeatMusicDanceMoveKind.PelvisCircle or BeatMusicDanceMoveKind.ImpactDrop
            || m.TargetRegion is BeatMusicDanceTargetRegion.Body or BeatMusicDanceTargetRegion.Pelvis;

        public static bool IsFoot(BeatMusicDanceMoment m) =>
            m.Kind is BeatMusicDanceMoveKind.FootworkShuffle or BeatMusicDanceMoveKind.ShuffleSlide or BeatMusicDanceMoveKind.KickStep
            || m.TargetRegion is BeatMusicDanceTargetRegion.Feet or BeatMusicDanceTargetRegion.Legs;

        /// <summary>
        /// SpinTurn and DirectionChange count here without being core or foot, so SameFamily groups
        /// them only when their target region makes them core or foot.
        /// </summary>
        public static bool IsBodyOrFeet(BeatMusicDanceMoment m) =>
            IsCore(m) || IsFoot(m) || m.Kind is BeatMusicDanceMoveKind.SpinTurn or BeatMusicDanceMoveKind.DirectionChange;

        private static bool IsHandAnchor(string anchor) =>
            anchor.Contains("Hand", StringComparison.OrdinalIgnoreCase)
            || anchor.Equals("Swipe", StringComparison.OrdinalIgnoreCase)
            || anchor.Equals("Clap", StringComparison.OrdinalIgnoreCase);

        private static bool SameFamily(BeatMusicDanceMoment a, BeatMusicDanceMoment b)
        {
            return (IsCore(a) && IsCore(b))
                || (IsFoot(a) && IsFoot(b))
                || (IsHand(a) && IsHand(b));
        }

        private static string Mix(IReadOnlyList<BeatMusicDanceMoment> moments)
        {
            // Lists each kind with its count as Kind:count pairs joined by commas, most frequent
            // first.
            return string.Join(",", moments.GroupBy(x => x.Kind).OrderByDescending(x => x.Count()).Select(x => $"{x.Key}:{x.Count()}"));
        }
    }
}

/*
 * Pairs each media slot that has a source path with one moment in the track, then adds extra
 * matches for drops that no slot landed near, and stores the list and a summary back on the card
 * data. BuildMatches drives the flow. SelectBeatForSlot picks a time inside each slot's window,
 * BuildConfidence scores it and BuildReason explains it. ResolveSlotAt chooses a slot for each
 * uncovered drop. The combined list is sorted by time and cut to 32 entries before BuildSummary
 * describes it, and the role strings "Drop", "End hit" and "EndHit" affect both the time chosen
 * and the score.
 */
using System.IO;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic
{
    internal static class BeatMusicBeatMediaMatcher
    {
        public static IReadOnlyList<BeatMusicBeatMediaMatch> BuildMatches(
            BeatMusicCardData data,
            double duration,
            IReadOnlyList<double> beats,
            IReadOnlyList<double> drops)
        {
            // A null card returns a shared empty array and writes nothing. The no-slot case below
            // clears BeatMediaMatches but leaves LastEvidenceSummary as it was.
            if (data == null)
            {
                return Array.Empty<BeatMusicBeatMediaMatch>();
            }

            var slots = data.MediaSlots
                .Where(x => !string.IsNullOrWhiteSpace(x.SourcePath))
                .ToList();
            if (slots.Count == 0)
            {
                data.BeatMediaMatches = new List<BeatMusicBeatMediaMatch>();
                return data.BeatMediaMatches;
            }

            // Drop times are compared after rounding to two decimals, so a chosen time of 12.004
            // counts as the drop at 12.0.
            var dropSet = drops.Select(x => Math.Round(x, 2)).ToHashSet();
            var matches = new List<BeatMusicBeatMediaMatch>();
            foreach (var slot in slots)
            {
                var target = SelectBeatForSlot(slot, beats, drops, duration);
                // A slot with a drop role is flagged as a drop even when its chosen time is an
                // ordinary beat or the window centre.
                var isDrop = dropSet.Contains(Math.Round(target, 2)) || IsDropRole(slot.Role);
                var confidence = BuildConfidence(slot, target, isDrop);
                matches.Add(new BeatMusicBeatMediaMatch(
                    Math.Round(target, 3),
                    isDrop ? "Drop" : "Strong beat",
                    slot.Label,
                    slot.Role,
                    slot.Kind,
                    slot.SourcePath,
                    slot.SourceOffsetSeconds,
                    isDrop,
                    confidence,
                    BuildReason(slot, target, isDrop, confidence),
                    slot.ClipMotionIntensity,
                    slot.FlashRisk));
            }

            // Drops within 0.05 s of either end are ignored. A drop is skipped when any match lies
            // within 0.08 s of it, including one added earlier in this loop.
            foreach (var drop in drops.Where(x => x > 0.05 && x < duration - 0.05))
            {
                if (matches.Any(x => Math.Abs(x.TimeSeconds - drop) < 0.08))
                {
                    continue;
                }

                // Prefers a slot whose window contains the drop, otherwise takes the slot with the
                // highest EvidenceScore. One always exists because slots is non-empty here.
                var slot = ResolveSlotAt(slots, drop)
                    ?? slots.OrderByDescending(x => x.EvidenceScore).First();
                var confidence = BuildConfidence(slot, drop, true);
                matches.Add(new BeatMusicBeatMediaMatch(
                    Math.Round(drop, 3),
                    "Drop",
                    slot.Label,
                    slot.Role,
                    slot.Kind,
                    slot.SourcePath,
                    slot.SourceOffsetSeconds,
                    true,
                    confidence,
                    BuildReason(slot, drop, true, confidence),
                    slot.ClipMotionIntensity,
                    slot.FlashRisk));
            }

            // Sorting by time before Take(32) keeps the earliest 32 matches, not the most
            // confident; confidence only orders matches that share a time.
            data.BeatMediaMatches = matches
                .OrderBy(x => x.TimeSeconds)
                .ThenByDescending(x => x.Confidence)
                .Take(32)
                .ToList();
            data.LastEvidenceSummary = BuildSummary(data.BeatMediaMatches);
            return data.BeatMediaMatches;
        }

        private static double SelectBeatForSlot(
            BeatMusicMediaSlot slot,
            IReadOnlyList<double> beats,
            IReadOnlyList<double> drops,
            double duration)
        {
            // The window starts at zero or later, is at least 0.05 s long and is capped at the
            // duration; a slot from 2.0 to 3.0 has centre 2.5.
            var start = Math.Max(0.0, slot.StartSeconds);
            var end = Math.Min(duration, Math.Max(start + 0.05, slot.EndSeconds));
            var center = (start + end) * 0.5;
            if (IsDropRole(slot.Role))
            {
                var drop = drops
                    .Where(x => x >= start - 0.10 && x <= end + 0.10)
                    .OrderBy(x => Math.Abs(x - center))
                    .FirstOrDefault();
                // FirstOrDefault yields 0 when no drop falls in the window widened by 0.10 s on
                // each side, so values at or below 0.01 are treated as none and fall through to
                // the beats.
                if (drop > 0.01)
                {
                    return drop;
                }
            }

            var beat = beats
                .Where(x => x >= start && x <= end)
                .OrderBy(x => Math.Abs(x - center))
                .FirstOrDefault();
            // With beats 2.1, 2.4 and 2.9 in a 2.0 to 3.0 window, the one nearest 2.5 is 2.4. With
            // no beat inside, the centre itself is used.
            return beat > 0.01 ? beat : center;
        }

        private static BeatMusicMediaSlot? ResolveSlotAt(
            IReadOnlyList<BeatMusicMediaSlot> slots,
            double time)
        {
            // Containment is inclusive at both ends, drop-role slots come before others, and null
            // means no slot covers the time.
            return slots
                .Where(x => time >= x.StartSeconds && time <= x.EndSeconds)
                .OrderByDescending(x => IsDropRole(x.Role))
                .ThenByDescending(x => x.EvidenceScore)
                .FirstOrDefault();
        }

        private static double BuildConfidence(BeatMusicMediaSlot slot, double beatTime, bool isDrop)
        {
            var evidence = Clamp01(slot.EvidenceScore);
            var motion = Clamp01(Math.Max(slot.ClipMotionIntensity, slot.ClipDropAlignmentConfidence));
            var weakRisk = slot.IsWeakSpot ? -0.22 : 0.0;
            var dropBonus = isDrop ? 0.16 : 0.04;
            var roleBonus = IsDropRole(slot.Role) ? 0.12 : slot.Role.Equals("Hook", StringComparison.OrdinalIgnoreCase) ? 0.08 : 0.03;
            // Evidence 0.5, motion 0.4, a drop and a Drop role give 0.26+0.21+0.088+0.16+0.12 =
            // 0.838, and a weak spot takes off 0.22. The maximum before clamping is 1.18.
            return Clamp01(0.26 + evidence * 0.42 + motion * 0.22 + dropBonus + roleBonus + weakRisk);
        }

        private static string BuildReason(BeatMusicMediaSlot slot, double beatTime, bool isDrop, double confidence)
        {
            var source = string.IsNullOrWhiteSpace(slot.SourcePath) ? "media" : Path.GetFileName(slot.SourcePath);
            var action = slot.ClipActionPeakSeconds > 0.01
                ? $" Clip peak {slot.ClipActionPeakSeconds:0.00}s, source {slot.SourceOffsetSeconds:0.00}s."
                : string.Empty;
            var label = isDrop ? "Drop" : "Beat";
            return $"{label} {beatTime:0.00}s matched {slot.Role} {source}, confidence {confidence:0.00}.{action}";
        }

        private static string BuildSummary(IReadOnlyList<BeatMusicBeatMediaMatch> matches)
        {
            if (matches.Count == 0)
            {
                return "Beat matches ready: no media matches yet.";
            }

            // Among equal confidences the earliest match wins, because the list is already in time
            // order and OrderByDescending keeps input order for ties.
            var best = matches.OrderByDescending(x => x.Confidence).First();
            var dropCount = matches.Count(x => x.IsDrop);
            return $"Beat matches: {matches.Count} matched, drops={dropCount}, best={Path.GetFileName(best.SourcePath ?? string.Empty)} at {best.TimeSeconds:0.00}s.";
        }

        /// <summary>
        /// Comparison ignores case, and a null role is not a drop role.
        /// </summary>
        private static bool IsDropRole(string? role) =>
            string.Equals(role, "Drop", StringComparison.OrdinalIgnoreCase)
            || string.Equals(role, "End hit", StringComparison.OrdinalIgnoreCase)
            || string.Equals(role, "EndHit", StringComparison.OrdinalIgnoreCase);

        private static double Clamp01(double value)
        {
            // NaN and both infinities become 0, so positive infinity scores 0 rather than 1.
            return double.IsNaN(value) || double.IsInfinity(value) ? 0.0 : Math.Clamp(value, 0.0, 1.0);
        }
    }
}

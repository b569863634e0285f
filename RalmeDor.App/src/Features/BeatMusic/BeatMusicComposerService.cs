/*
 * Turns audio analysis results into a beat-synced edit plan stored on a BeatMusicCardData, and
 * rebuilds that plan after each user action. ApplyAnalysis, CreateVariants, ApplyQuickFix and
 * ReplaceWeakMedia change card settings or media lists and then call RebuildPlan; ReplaceWeakMedia
 * returns early on a blank path. RebuildPlan converts the stored absolute marker times into times
 * relative to the chosen music segment. When no markers fall inside the segment, it substitutes
 * evenly spaced beats and two fallback drops. It then rewrites sections, beat markers, media
 * slots, effect chips and variant plans, in that order. All state lives on the card passed in, and
 * the class itself keeps no mutable state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.App.Features.BeatMusic.Brain;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic
{
    internal static class BeatMusicComposerService
    {
        private static readonly string[] EffectCycle = { "Punch", "Flash", "Shake", "Blur", "Hold", "Pull" };

        public static void ApplyAnalysis(BeatMusicCardData data, BeatMusicAnalysisResult result)
        {
            data.EnsureDefaults();
            // The tempo is clamped to 80–180 BPM, so a reported 60 is stored as 80. The duration
            // is at least 1 second, so later divisions and ranges never see zero.
            data.DetectedBpm = ClampInt(result.Bpm, 80, 180);
            data.StrongBeatCount = Math.Max(0, result.StrongBeatCount);
            data.DropCount = Math.Max(0, result.DropCount);
            data.AudioDurationSeconds = Math.Max(1, result.DurationSeconds);
            // Beat markers are kept in full and drop and energy markers are capped at 32; times
            // more than 0.1 s past the audio end are discarded.
            data.BeatMarkersSeconds = CleanTimes(result.BeatMarkersSeconds, data.AudioDurationSeconds, int.MaxValue);
            data.DropMarkersSeconds = CleanTimes(result.DropMarkersSeconds, data.AudioDurationSeconds, 32);
            data.HighEnergyMarkersSeconds = CleanTimes(result.HighEnergyMarkersSeconds, data.AudioDurationSeconds, 32);
            data.IsAnalyzed = true;
            // New analysis resets the variants flag, so variants must be created again against the
            // new beat map.
            data.VariantsCreated = false;
            data.LastQuickFix = "Beat map ready. Pick a moment or create variants.";
            RebuildPlan(data);
        }

        public static void RebuildPlan(BeatMusicCardData data)
        {
            data.EnsureDefaults();
            // Normalization runs before the duration is read, because the effective short duration
            // and the segment start may depend on the flow mode.
            BeatMusicFlowModeService.NormalizeForCurrentInputs(data);

            var duration = Math.Max(1, data.EffectiveShortDurationSeconds());
            var beats = ResolveSegmentTimes(data.BeatMarkersSeconds, data, duration);
            var drops = ResolveSegmentTimes(data.DropMarkersSeconds, data, duration);
            if (beats.Count == 0)
            {
                // Fallback beats are built before the fallback drops, because those drops are
                // snapped onto the beat list.
                beats = BuildEvenBeats(duration, data.DetectedBpm);
            }
            if (drops.Count == 0)
            {
                // Two drops are placed at 42% and 84% of the duration, each snapped to the nearest
                // beat. For 30 s, the targets 12.6 s and 25.2 s become the closest beat times.
                drops = new List<double> { NearestBeat(beats, duration * 0.42), NearestBeat(beats, duration * 0.84) };
            }

            BuildSections(data, duration, drops);
            BuildMarkers(data, beats, drops);
            BeatMusicBeatBrainCoordinator.BuildMediaSlots(data, duration, beats);
            BuildEffects(data, duration, beats, drops);
            EnsureVariants(data);
        }

        public static void CreateVariants(BeatMusicCardData data)
        {
            data.EnsureDefaults();
            EnsureVariants(data);
            // The selection defaults to "Variant C" only when none is set; an existing choice is
            // kept.
            data.VariantsCreated = true;
            if (string.IsNullOrWhiteSpace(data.SelectedVariant))
            {
                data.SelectedVariant = "Variant C";
            }
            // The recipe is applied before RebuildPlan, so the rebuilt plan uses the selected
            // variant's style.
            ApplyVariantRecipe(data);
            data.LastQuickFix = "4 beat-synced variants created. Pick one or render directly.";
            RebuildPlan(data);
        }

        public static void ApplyQuickFix(BeatMusicCardData data, string fix)
        {
            data.EnsureDefaults();
            // Each knob has its own clamp range: impact 0.38–2.35, flash 0.05–1.60 and cut density
            // 0.45–2.25. Hold is 0.55–2.10 normally but 0.40–1.00 in performance mode. Unknown fix
            // names only set a generic message, and every case still rebuilds the plan.
            switch (fix)
            {
                case "More impact":
                    data.ImpactBoost = Clamp(data.ImpactBoost + 0.28, 0.38, 2.35);
                    data.FlashAmount = Clamp(data.FlashAmount + 0.10, 0.05, 1.60);
                    data.LastQuickFix = "Impact boosted: stronger slam, blur and camera punch on drops.";
                    break;
                case "Calmer":
                    data.ImpactBoost = Clamp(data.ImpactBoost - 0.22, 0.38, 2.35);
                    data.FlashAmount = Clamp(data.FlashAmount - 0.26, 0.05, 1.60);
                    data.CutDensityBoost = Clamp(data.CutDensityBoost - 0.14, 0.45, 2.25);
                    data.LastQuickFix = "Edit calmed down: less flash/shake, cleaner beat motion.";
                    break;
                case "Faster cuts":
                    data.CutDensityBoost = Clamp(data.CutDensityBoost + 0.26, 0.45, 2.25);
                    data.ImpactBoost = Clamp(data.ImpactBoost + 0.06, 0.38, 2.35);
                    data.LastQuickFix = "Cut density increased and beat hits tightened around the drop.";
                    break;
                case "Hold longer":
                    if (BeatMusicFlowModeService.IsPerformance(data))
                    {
                        // In performance mode, hold is reduced rather than raised. For example, a
                        // stored 1.5 drops to 1.32 and is then clamped to 1.00.
                        data.HoldBoost = Clamp(data.HoldBoost - 0.18, 0.40, 1.00);
                        data.ImpactBoost = Clamp(data.ImpactBoost + 0.10, 0.38, 2.35);
                        data.LastQuickFix = "Performance mode avoids freeze spam. Strong moves get quick accent hits instead.";
                        break;
                    }
                    data.HoldBoost = Clamp(data.HoldBoost + 0.26, 0.55, 2.10);
                    data.CutDensityBoost = Clamp(data.CutDensityBoost - 0.10, 0.45, 2.25);
                    data.LastQuickFix = "Best shots get longer hold-locks while timing stays beat-aligned.";
                    break;
                case "Fewer flashes":
                    data.FlashAmount = Clamp(data.FlashAmount - 0.34, 0.05, 1.60);
                    data.LastQuickFix = "Flash hits reduced; punch/blur still carry the beat.";
                    break;
                case "Replace weak spot":
                    // This case only sets the prompt; the file swap itself happens in
                    // ReplaceWeakMedia.
                    data.LastQuickFix = "Pick a replacement file. Beat timing will stay locked.";
                    break;
                default:
                    data.LastQuickFix = "Beat edit adjusted.";
                    break;
            }
            RebuildPlan(data);
        }

        public static void ReplaceWeakMedia(BeatMusicCardData data, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            data.EnsureDefaults();
            var isVideo = IsVideoPath(path);
            // The extension decides whether the clip list or the image list is changed.
            var list = isVideo ? data.ClipPaths : data.ImagePaths;
            if (list.Count == 0)
            {
                // When the list is empty, the new file is simply added.
                list.Add(path);
            }
            else
            {
                var weakIndex = data.MediaSlots.FindIndex(x => x.IsWeakSpot && string.Equals(x.Kind, isVideo ? "Clip" : "Image", StringComparison.OrdinalIgnoreCase));
                // The target is the index of the first weak slot of the matching kind, taken
                // modulo the list length. With three clips and a weak slot at index 4, the target
                // is index 1. Without a weak slot, the target is index 1, or index 0 when the list
                // holds one item.
                var target = weakIndex >= 0 ? weakIndex % list.Count : Math.Min(list.Count - 1, 1);
                list[target] = path;
            }
            data.LastQuickFix = "Weak spot replaced. The beat plan stayed intact.";
            RebuildPlan(data);
        }

        public static bool IsVideoPath(string path)
        {
            // The check ignores case. A path with no extension, or a null path, gives null here
            // and returns false.
            var ext = Path.GetExtension(path)?.ToLowerInvariant();
            return ext is ".mp4" or ".mov" or ".mkv" or ".webm" or ".avi";
        }

        private static void BuildSections(BeatMusicCardData data, double duration, IReadOnlyList<double> drops)
        {
            // The first drop is the drop inside 20%–82% of the duration that lies closest to 42%.
            // FirstOrDefault yields 0 when no drop qualifies, which triggers the 42% fallback on
            // the next line.
            var firstDrop = drops.Where(x => x > duration * 0.20 && x < duration * 0.82).OrderBy(x => Math.Abs(x - duration * 0.42)).FirstOrDefault();
            if (firstDrop <= 0.01) firstDrop = duration * 0.42;

            // For 30 s with a drop at 12.5 s: the build ends at 6, the release ends at 17.3 and
            // the end hit starts at 25.2. The sections are then Intro 0–6, Build 6–12.5, Drop
            // 12.5–17.3, Recovery 17.3–25.2 and End hit 25.2–30.
            var buildEnd = Math.Min(firstDrop - 0.25, Math.Max(1.2, duration * 0.20));
            var releaseEnd = Math.Min(duration * 0.78, firstDrop + Math.Max(1.2, duration * 0.16));
            var endHitStart = Math.Max(releaseEnd + 0.4, duration * 0.84);

            data.PlanSections = new List<BeatMusicPlanSection>
            {
                new("Intro", 0, Math.Max(0.8, buildEnd), "#0F6FD6"),
                new("Build", Math.Max(0.8, buildEnd), firstDrop, "#008EA0"),
                new("Drop", firstDrop, releaseEnd, "#C56A00"),
                new("Recovery", releaseEnd, Math.Min(endHitStart, duration), "#7550C8"),
                new("End hit", Math.Min(endHitStart, duration), duration, "#A9417D")
            }.Where(x => x.EndSeconds > x.StartSeconds + 0.05).ToList();
        }

        private static void BuildMarkers(BeatMusicCardData data, IReadOnlyList<double> beats, IReadOnlyList<double> drops)
        {
            // Times are keyed at tenth-of-a-second resolution. A beat at 12.46 s matches a drop at
            // 12.5 s, because both round to key 125.
            var dropKeys = new HashSet<int>(drops.Select(x => (int)Math.Round(x * 10)));
            // Only the first 120 beats become markers.
            data.BeatMarkers = beats.Take(120).Select(x => new BeatMusicBeatMarker(x, dropKeys.Contains((int)Math.Round(x * 10)) ? "Drop" : "Strong beat", dropKeys.Contains((int)Math.Round(x * 10)))).ToList();
        }

        private static void BuildEffects(BeatMusicCardData data, double duration, IReadOnlyList<double> beats, IReadOnlyList<double> drops)
        {
            // User hero effects are captured before the chips are replaced, and are merged back
            // under the "ComposerRebuild" tag.
            var protectedHeroes = BeatMusicUserHeroEffectGuard.Capture(data);
            BeatMusicBeatMediaMatcher.BuildMatches(data, duration, beats, drops);
            var effects = BeatMusicEffectDirector.BuildEffects(data, duration, beats, drops);
            data.EffectChips = BeatMusicUserHeroEffectGuard.Merge(effects, protectedHeroes, "ComposerRebuild").ToList();
            BeatMusicBeatBrainCoordinator.UpdateActiveEffects(data);
        }

        private static BeatMusicMediaSlot ResolveSlotAt(BeatMusicCardData data, double timeSeconds)
        {
            return data.MediaSlots.Where(x => timeSeconds >= x.StartSeconds && timeSeconds <= x.EndSeconds).OrderByDescending(x => x.EvidenceScore).FirstOrDefault();
        }

        private static void EnsureVariants(BeatMusicCardData data)
        {
            // The defaults are created only when the list is empty, so existing variant plans
            // survive rebuilds.
            if (data.VariantPlans.Count == 0) data.VariantPlans = BeatMusicCardData.CreateDefaultVariants();
        }

        private static void ApplyVariantRecipe(BeatMusicCardData data)
        {
            // The name match is exact and case-sensitive. With no match, the current style stays.
            var selected = data.VariantPlans.FirstOrDefault(x => x.Name == data.SelectedVariant);
            if (selected != null) data.SelectedStyle = selected.Recipe;
        }

        private static BeatMusicEffectChip MakeEffect(string name, double time, double intensity, double holdBoost)
        {
            var boost = name == "Hold" ? holdBoost : 1;
            return name switch
            {
                "Flash" => new BeatMusicEffectChip(name, "VS|SD.Beat.Flash", time, 0.22, Clamp(intensity, 0.1, 1.25), "#FFE17A"),
                "Shake" => new BeatMusicEffectChip(name, "VS|SD.Beat.Shake", time, 0.34, Clamp(intensity, 0.1, 1.35), "#79B8FF"),
                "Blur" => new BeatMusicEffectChip(name, "VS|SD.Beat.Blur", time, 0.42, Clamp(intensity * 0.78, 0.1, 1.1), "#A76BFF"),
                "Hold" => new BeatMusicEffectChip(name, "VS|SD.Beat.Hold", time, Clamp(0.46 * boost, 0.24, 0.90), Clamp(intensity * 0.62, 0.1, 1.0), "#77F0B7"),
                "Pull" => new BeatMusicEffectChip(name, "VS|SD.Beat.Pull", time, 0.36, Clamp(intensity * 0.82, 0.1, 1.15), "#FF76C8"),
                _ => new BeatMusicEffectChip("Punch", "VS|SD.Beat.Punch", time, 0.28, Clamp(intensity, 0.1, 1.35), "#FFB45E")
            };
        }

        private static List<double> ResolveSegmentTimes(IReadOnlyList<double> absoluteTimes, BeatMusicCardData data, double duration)
        {
            // Absolute times inside [start, start + duration] become segment-relative and rounded
            // to milliseconds. With a start of 20 and a duration of 15, 22.4567 becomes 2.457, and
            // 36 is excluded.
            var start = Math.Max(0, data.MusicSegmentStartSeconds);
            var end = start + duration;
            return absoluteTimes
                .Where(x => IsValidTime(x) && x >= start && x <= end)
                .Select(x => Math.Round(x - start, 3))
                .Distinct()
                .OrderBy(x => x)
                .ToList();
        }

        private static List<double> ResolveSlotBoundaries(IReadOnlyList<double> beats, double duration, int targetSlots)
        {
            var result = new List<double> { 0 };
            var ideal = duration / targetSlots;
            for (var i = 1; i < targetSlots; i++)
            {
                var target = i * ideal;
                var candidate = beats
                    .Where(x => x > result[result.Count - 1] + 0.45 && x < duration - 0.35)
                    .OrderBy(x => Math.Abs(x - target))
                    .FirstOrDefault();
                result.Add(candidate > 0 ? candidate : target);
            }
            result.Add(duration);
            return result.Distinct().OrderBy(x => x).ToList();
        }

        private static List<double> BuildEvenBeats(double duration, int bpm)
        {
            var values = new List<double>();
            // At 120 BPM the interval is 0.5 s, giving beats at 0.35, 0.85, 1.35 and so on, up to
            // but not including the duration.
            var interval = 60.0 / ClampInt(bpm, 80, 180);
            for (var t = 0.35; t < duration; t += interval)
            {
                values.Add(Math.Round(t, 3));
            }
            return values;
        }

        private static List<double> CleanTimes(IReadOnlyList<double> values, double duration, int take)
        {
            // A null input yields an empty list. Results are distinct and ascending, and "take"
            // limits the count after sorting, so the earliest times are kept.
            return values?
                .Where(IsValidTime)
                .Where(x => x <= duration + 0.1)
                .Distinct()
                .OrderBy(x => x)
                .Take(take)
                .ToList() ?? new List<double>();
        }

        private static double NearestBeat(IReadOnlyList<double> beats, double target)
        {
            // On a tie the earlier beat wins, because OrderBy keeps the input order and the beat
            // lists are ascending. An empty list returns the target itself.
            return beats.Count == 0 ? target : beats.OrderBy(x => Math.Abs(x - target)).First();
        }

        private static double StrengthImpact(string strength)
        {
            return strength switch
            {
                "Calm" => 0.72,
                "Strong" => 1.24,
                _ => 1.0
            };
        }

        private static bool IsValidTime(double value)
        {
            // Zero counts as a valid time; NaN, infinities and negative values do not.
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
        }

        private static int ClampInt(int value, int min, int max)
        {
            // Min is applied before max, so when min exceeds max the result is min.
            return Math.Max(min, Math.Min(max, value));
        }

        private static double Clamp(double value, double min, double max)
        {
            return Math.Max(min, Math.Min(max, value));
        }
    }
}

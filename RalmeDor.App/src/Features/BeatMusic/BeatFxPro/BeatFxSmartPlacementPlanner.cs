/*
 * Turns one effect chip into a set of timed copies, placed where music markers and the tracked
 * motion of a body target line up. ExpandUserEffect drives one pass: it picks a target name from
 * the chip's text and loads a motion track from the first usable media path. It builds music
 * candidates from drop, high-energy and beat markers (or a BPM grid), then scores move accents
 * found from neighbouring track samples together with music-led legacy candidates.
 * SelectMoveAccentCandidates keeps one best candidate per time segment and fills up to a cap with
 * a cooldown gap; an empty result falls back to one moment, and each pick is cloned into a chip
 * with a new time, duration, anchor and reason. Cooldowns, caps, score floors, windows and roles
 * come from substring tests on the chip's text, so the order of each rule chain decides which rule
 * wins.
 */
using System.IO;
using System.Globalization;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic.BeatFxPro;

/// <summary>
/// Holds no fields; each call rebuilds its candidate lists from the arguments and the track it
/// obtains, so calls do not affect one another.
/// </summary>
internal static class BeatFxSmartPlacementPlanner
{
    /// <summary>
    /// Returns the input chip alone when BeatMusicUserHeroEffectGuard.IsUserOwned is false or the
    /// chip is a color trail. Returns an empty array when neither selection nor fallback yields a
    /// moment. Otherwise returns clones of the chip, one per selected candidate, sorted by time.
    /// </summary>
    public static IReadOnlyList<BeatMusicEffectChip> ExpandUserEffect(BeatMusicCardData data, BeatMusicEffectChip chip, double renderDurationSeconds)
    {
        if (!BeatMusicUserHeroEffectGuard.IsUserOwned(chip) || IsColorTrail(chip))
        {
            return new[] { chip };
        }

        // Bounds the planning window, so a 200 s render is planned as 120 s and a 0.1 s render as
        // 0.35 s; every later time range uses this value.
        var duration = Math.Clamp(renderDurationSeconds, 0.35, 120);
        var targetId = ResolveMotionTarget(chip);
        var track = TryBuildTargetTrack(data);
        var music = BuildMusicCandidates(data, duration);
        // When the effect needs true move accents and the track gives none, this list is empty,
        // which sends the flow straight to the single-moment fallback below.
        var scored = ScoreCandidates(data, chip, targetId, track, music, duration);
        var cooldown = ResolveCooldownSeconds(chip);
        var maxCount = ResolveMaxCount(chip, duration);
        var minScore = ResolveMinScore(chip);
        var hardImpact = IsHardImpactEffect(chip);
        var requiresTrueMoveAccent = RequiresTrueMoveAccent(chip, targetId);
        // A combined motion+impact floor of 0.034 applies only to hard-impact or move-accent
        // effects; for the others the floor is 0, so the selection check and the fallback check
        // below always pass for them.
        var minMotionForHardImpact = hardImpact || requiresTrueMoveAccent ? 0.034 : 0d;
        var selected = SelectMoveAccentCandidates(
            scored,
            chip,
            targetId,
            duration,
            cooldown,
            maxCount,
            minScore,
            hardImpact,
            minMotionForHardImpact,
            requiresTrueMoveAccent,
            data.BeatLabFxDensityMode);
        // Reached when no candidate survived range, score, move-accent and cooldown filtering; at
        // most one placement is then made.
        if (selected.Count == 0)
        {
            // A chip time at or below 0.05 means no usable time, so 42% of the window is used: a
            // 10 s window gives 4.2 s. A chip at 12 s in a 10 s window is pulled back to 9.9 s,
            // and the lower bound keeps it at or above 0.05 s.
            var fallbackTime = Math.Clamp(chip.TimeSeconds <= 0.05 ? duration * 0.42 : chip.TimeSeconds, 0.05, Math.Max(0.06, duration - 0.1));
            var point = ResolvePoint(track, targetId, fallbackTime);
            var manualUserTarget = BeatMusicUserHeroEffectGuard.IsUserOwned(chip);
            // Without a track point both values are 0, which fails the hard-impact floor unless
            // the placement is manual or the effect is not hard impact.
            var motion = point?.MotionEnergy ?? 0d;
            var impact = point?.Impact ?? 0d;
            if (requiresTrueMoveAccent)
            {
                Serilog.Log.Information(
                    "[BEAT_LAB_MOVE_ACCENT_FALLBACK] EffectId={EffectId} Name=\"{Name}\" Target={Target} Time={Time:0.000} PoseTrack={PoseTrack} Motion={Motion:0.000} Impact={Impact:0.000} Reason=NoTrueMoveAccents_BlockBeatOnlyRepeats_KeepOneManualIntentEmitter",
                    chip.EffectId,
                    chip.Name,
                    targetId,
                    fallbackTime,
                    track?.ModelBacked ?? false,
                    motion,
                    impact);
            }

            // A fallback is kept for manual placements or effects that are not hard impact; a
            // hard-impact automatic effect needs real motion at that moment, or it is dropped
            // entirely.
            if (manualUserTarget || !hardImpact || motion + impact >= minMotionForHardImpact)
            {
                // The anchor comes from the tracked point; without one, a positive chip direction
                // is reused, else the defaults 0.5 and 0.56 apply.
                var anchorX = point?.X ?? (chip.DanceDirectionX > 0 ? chip.DanceDirectionX : 0.5);
                var anchorY = point?.Y ?? (chip.DanceDirectionY > 0 ? chip.DanceDirectionY : 0.56);
                // With no track, a manual fallback scores 0.42*0.42 + 0.72*0.08 = 0.234 through
                // PlacementCandidate.Score, which is what the clone reports as MatchConfidence.
                selected.Add(new PlacementCandidate(
                    fallbackTime,
                    manualUserTarget ? 0.42 : 0.18,
                    motion,
                    impact,
                    Math.Max(point?.Confidence ?? 0, manualUserTarget ? 0.72 : 0.16),
                    point?.VelocityX ?? 0,
                    point?.VelocityY ?? 0,
                    anchorX,
                    anchorY,
                    manualUserTarget ? "ManualUserPlacementFallback" : "FallbackSingleMoment"));
            }
        }

        // An empty list here removes the effect from the plan; the caller receives no chips, not
        // the original chip.
        if (selected.Count == 0)
        {
            Serilog.Log.Information(
                "[BEAT_FX_REPEAT_TRIGGER_PLAN] EffectId={EffectId} Name=\"{Name}\" Target={Target} CandidateCount={CandidateCount} SelectedCount=0 Cooldown={Cooldown:0.000} Duration={Duration:0.000} Reason=NoMotionValidatedPlacement",
                chip.EffectId,
                chip.Name,
                targetId,
                scored.Count,
                cooldown,
                duration);
            return Array.Empty<BeatMusicEffectChip>();
        }

        // Ordering by time before Select makes PlacementIndex follow playback order, not score
        // order.
        var chips = selected
            .OrderBy(x => x.TimeSeconds)
            .Select((candidate, index) => CloneForPlacement(data, chip, candidate, index, selected.Count, targetId))
            .ToList();
        Serilog.Log.Information(
            "[BEAT_FX_REPEAT_TRIGGER_PLAN] EffectId={EffectId} Name=\"{Name}\" Target={Target} CandidateCount={CandidateCount} SelectedCount={SelectedCount} Cooldown={Cooldown:0.000} Duration={Duration:0.000} Times={Times}",
            chip.EffectId,
            chip.Name,
            targetId,
            scored.Count,
            chips.Count,
            cooldown,
            duration,
            string.Join(",", chips.Select(x => x.TimeSeconds.ToString("0.000"))));
        return chips;
    }

    /// <summary>
    /// Copies the chip with a record `with` expression, so every field not listed below keeps the
    /// source chip's value.
    /// </summary>
    private static BeatMusicEffectChip CloneForPlacement(
        BeatMusicCardData data,
        BeatMusicEffectChip chip,
        PlacementCandidate candidate,
        int index,
        int total,
        string targetId)
    {
        // Blank source reasons are filtered out so the result does not start with a separator
        // space; the placement tags are appended after any existing reason text.
        var reason = string.Join(
            " ",
            new[]
            {
                chip.Reason,
                $"BeatFxSmartPlacement=true; PlacementIndex={index + 1}/{total}; Target={targetId}; MotionScore={candidate.Motion:0.000}; ImpactScore={candidate.Impact:0.000}; MusicScore={candidate.Music:0.000}; PlacementReason={candidate.Reason};"
            }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
        // Body-slam chips get their own 0.38..0.72 window; all others use the 0.18..0.82 rule
        // chain.
        var effectWindow = ResolveEffectWindowDuration(chip, candidate);
        if (IsBodySlamEffect(chip))
        {
            Serilog.Log.Debug(
                "[BEATLAB_BODYSLAM_DURATION_WINDOW] EffectId={EffectId} Strength={Strength} PlannedDuration={Duration:0.000} Score={Score:0.000} Motion={Motion:0.000} Impact={Impact:0.000} GroundedSlam=1",
                chip.EffectId,
                ResolveUserStrengthLabel(chip),
                effectWindow,
                candidate.Score,
                candidate.Motion,
                candidate.Impact);
        }

        // Candidate scores are already clamped in Score; clamping again keeps MatchConfidence in
        // 0..1 even if that property changes.
        var score = Math.Clamp(candidate.Score, 0, 1);
        var manualUserPlacement = BeatMusicUserHeroEffectGuard.IsUserOwned(chip);
        // Manual placements keep the tracked position; otherwise the anchor is offset from centre
        // by velocity, so VelocityX 0.4 gives 0.5 + 0.18 = 0.68, and larger velocities saturate at
        // 0 or 1.
        var anchorX = manualUserPlacement
            ? Math.Clamp(candidate.AnchorX, 0, 1)
            : Math.Clamp(0.5 + candidate.VelocityX * 0.45, 0, 1);
        var anchorY = manualUserPlacement
            ? Math.Clamp(candidate.AnchorY, 0, 1)
            : Math.Clamp(0.5 + candidate.VelocityY * 0.45, 0, 1);
        Serilog.Log.Debug(
            "[BEAT_FX_TARGET_MOTION_PLAN] EffectId={EffectId} Target={Target} Time={Time:0.000} Score={Score:0.000} Motion={Motion:0.000} Impact={Impact:0.000} Music={Music:0.000} Anchor=({X:0.000},{Y:0.000}) Reason={Reason}",
            chip.EffectId,
            targetId,
            candidate.TimeSeconds,
            candidate.Score,
            candidate.Motion,
            candidate.Impact,
            candidate.Music,
            candidate.AnchorX,
            candidate.AnchorY,
            candidate.Reason);
        // A reason containing "Drop" anywhere, including a "BeatSnap=Drop" suffix from move
        // accents, selects the drop label. Fit and scene-support scores only ever rise, because
        // each is the maximum of the old value and the new one. Scene support blends motion 56%
        // and impact 44%.
        return chip with
        {
            TimeSeconds = Math.Round(candidate.TimeSeconds, 3),
            DurationSeconds = Math.Round(effectWindow, 3),
            MatchedBeatKind = candidate.Reason.Contains("Drop", StringComparison.OrdinalIgnoreCase) ? "BeatLab Smart Drop+Motion" : "BeatLab Smart Beat+Motion",
            MatchedRole = targetId,
            MatchConfidence = score,
            Reason = reason,
            DanceTargetRegion = targetId,
            DanceDirectionX = anchorX,
            DanceDirectionY = anchorY,
            EffectFitScore = Math.Max(chip.EffectFitScore, score),
            EffectSceneSupportScore = Math.Max(chip.EffectSceneSupportScore, Math.Clamp(candidate.Motion * 0.56 + candidate.Impact * 0.44, 0, 1)),
            EffectFitReason = string.IsNullOrWhiteSpace(chip.EffectFitReason) ? "Beat Lab smart music+motion placement." : chip.EffectFitReason + " Beat Lab smart music+motion placement.",
        };
    }

    /// <summary>
    /// Builds candidates from two sources: every music marker paired with the track point at that
    /// time (or media-slot defaults without a track), plus thinned track samples that show motion
    /// or lie near a beat.
    /// </summary>
    private static IReadOnlyList<PlacementCandidate> ScoreLegacyCandidates(
        BeatMusicCardData data,
        BeatMusicEffectChip chip,
        string targetId,
        BeatLabTargetTrack? track,
        IReadOnlyList<MusicCandidate> music,
        double duration)
    {
        var result = new List<PlacementCandidate>();
        foreach (var candidate in music)
        {
            var point = ResolvePoint(track, targetId, candidate.TimeSeconds);
            // Without a track point, motion comes from the media slot covering this time,
            // defaulting to 0.22 when no slot covers it.
            var motion = point?.MotionEnergy ?? ResolveSlotMotion(data, candidate.TimeSeconds);
            var impact = point?.Impact ?? ResolveSlotImpact(data, candidate.TimeSeconds);
            // A flat 0.18 confidence marks slot-derived values as weaker than tracked ones.
            var confidence = point?.Confidence ?? 0.18;
            var targetEvent = ResolveTargetEventBoost(chip, point?.EventTag ?? string.Empty, targetId);
            var score = Math.Clamp(
                candidate.Weight * 0.42 +
                motion * 0.34 +
                impact * 0.2 +
                confidence * 0.1 +
                targetEvent,
                0,
                1);
            // The reason starts with the music kind ("Drop", "Beat", "InferredBeat"...) and gains
            // "+tag" when the tracked point has an event tag.
            result.Add(new PlacementCandidate(
                candidate.TimeSeconds,
                candidate.Weight,
                motion,
                impact,
                confidence,
                point?.VelocityX ?? 0,
                point?.VelocityY ?? 0,
                point?.X ?? 0.5,
                point?.Y ?? 0.56,
                candidate.Kind + (string.IsNullOrWhiteSpace(point?.EventTag) ? string.Empty : "+" + point!.EventTag)));
        }

        if (track != null)
        {
            // Thins the track to about 96 samples: 400 samples give stride 4, while any track
            // under 192 samples gives stride 1 or 2.
            var stride = Math.Max(1, track.Samples.Count / 96);
            foreach (var sample in track.Samples.Where((_, index) => index % stride == 0))
            {
                // Looks up only the normalised target, with no Auto or Core fallback as in
                // ResolvePoint, so samples without that key are skipped.
                if (!sample.Points.TryGetValue(NormalizeTrackTarget(targetId), out var point))
                {
                    continue;
                }

                var nearestMusic = music
                    .OrderBy(x => Math.Abs(x.TimeSeconds - sample.TimeSeconds))
                    .FirstOrDefault();
                // Rhythm is the nearest marker's weight minus 1.85 per second of distance: a 0.54
                // beat 0.1 s away gives 0.355, and one 0.3 s away gives 0.
                var rhythm = nearestMusic == null
                    ? 0
                    : Math.Max(0, nearestMusic.Weight - Math.Abs(nearestMusic.TimeSeconds - sample.TimeSeconds) * 1.85);
                var motion = Math.Clamp(point.MotionEnergy * 0.54 + point.Impact * 0.28 + point.Confidence * 0.18, 0, 1);
                // A sample is dropped only when it is both weak in motion (blend under 0.20) and
                // far from a strong marker (rhythm under 0.28).
                if (motion < 0.20 && rhythm < 0.28)
                {
                    continue;
                }

                var inferredScore = Math.Clamp(motion * 0.6 + rhythm * 0.4 + ResolveTargetEventBoost(chip, point.EventTag, targetId), 0, 1);
                // The rhythm value becomes the Music field, so Score for these peaks leans on beat
                // proximity as much as on movement.
                result.Add(new PlacementCandidate(
                    sample.TimeSeconds,
                    rhythm,
                    point.MotionEnergy,
                    point.Impact,
                    point.Confidence,
                    point.VelocityX,
                    point.VelocityY,
                    point.X,
                    point.Y,
                    "MotionPeak" + (string.IsNullOrWhiteSpace(point.EventTag) ? string.Empty : "+" + point.EventTag)));
            }
        }

        // Buckets times to 0.06 s and keeps the best-scoring entry per bucket: 1.01 s and 1.03 s
        // both fall into the 1.02 bucket. Out-of-window times are removed last.
        return result
            .GroupBy(x => Math.Round(x.TimeSeconds / 0.06) * 0.06)
            .Select(g => g.OrderByDescending(x => x.Score).First())
            .Where(x => x.TimeSeconds >= 0 && x.TimeSeconds <= duration)
            .ToList();
    }

    /// <summary>
    /// Marker lists are merged with fixed weights; the BPM grid is used only when no marker
    /// survives the range filter.
    /// </summary>
    private static IReadOnlyList<MusicCandidate> BuildMusicCandidates(BeatMusicCardData data, double duration)
    {
        var list = new List<MusicCandidate>();
        // Drops weigh 0.96, high-energy markers 0.72 and beats 0.54; these weights flow into Music
        // and rhythm scores downstream.
        AddMarkers(list, data.DropMarkersSeconds, duration, "Drop", 0.96);
        AddMarkers(list, data.HighEnergyMarkersSeconds, duration, "HighEnergy", 0.72);
        AddMarkers(list, data.BeatMarkersSeconds, duration, "Beat", 0.54);
        if (list.Count == 0)
        {
            // A missing or non-positive BPM becomes 128, and any BPM is held within 72..184. At
            // 128 the interval is 0.469 s, so the first inferred beat is at 0.469 s and the last
            // one falls before duration - 0.08.
            var bpm = Math.Clamp(data.DetectedBpm <= 0 ? 128 : data.DetectedBpm, 72, 184);
            var interval = 60.0 / bpm;
            for (var t = Math.Max(0.16, interval); t < duration - 0.08; t += interval)
            {
                list.Add(new MusicCandidate(t, "InferredBeat", 0.42));
            }
        }

        // Buckets of 0.05 s keep the heaviest marker, so a drop and a beat at the same moment
        // collapse to the drop. At most 220 earliest markers are kept.
        return list
            .GroupBy(x => Math.Round(x.TimeSeconds / 0.05) * 0.05)
            .Select(g => g.OrderByDescending(x => x.Weight).First())
            .OrderBy(x => x.TimeSeconds)
            .Take(220)
            .ToList();
    }

    /// <summary>
    /// A null list adds nothing; markers before 0.02 s or after duration - 0.04 are ignored.
    /// </summary>
    private static void AddMarkers(List<MusicCandidate> list, IReadOnlyList<double>? markers, double duration, string kind, double weight)
    {
        if (markers == null)
        {
            return;
        }

        foreach (var marker in markers.Where(x => x >= 0.02 && x <= duration - 0.04))
        {
            list.Add(new MusicCandidate(marker, kind, weight));
        }
    }

    /// <summary>
    /// Two passes over the same path list: first any cached track with samples is reused, then the
    /// first existing path is built. Failures are logged and lead to the next path or to null.
    /// </summary>
    private static BeatLabTargetTrack? TryBuildTargetTrack(BeatMusicCardData data)
    {
        var candidates = ResolveBeatLabTargetTrackCandidatePaths(data).ToList();
        foreach (var candidate in candidates)
        {
            try
            {
                // An exception from one cache probe only skips that path; later paths are still
                // tried.
                if (BeatLabTargetTrackBuilder.TryGetCachedTrackForRender(candidate, out var cached) &&
                    cached.Samples.Count > 0)
                {
                    Serilog.Log.Information(
                        "[BEAT_LAB_TARGET_TRACK_SELECTED_FOR_PLANNER] Source={Source} Samples={Samples} Pose={Pose} PosePoints={PosePoints} Reason=ReuseCachedModelBackedTrackBeforeBeatOnlyFallback",
                        Path.GetFileName(cached.PreviewPath),
                        cached.Samples.Count,
                        cached.ModelBacked,
                        cached.ModelBackedPointCount);
                    return cached;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "[BEAT_FX_TARGET_TRACK_CACHE_PROBE_SKIP] Path={Path}", Path.GetFileName(candidate));
            }
        }

        // Paths were existence-checked when listed; this takes the first one that still exists for
        // a full build.
        var firstExisting = candidates.FirstOrDefault(File.Exists);
        if (string.IsNullOrWhiteSpace(firstExisting))
        {
            return null;
        }

        try
        {
            var built = BeatLabTargetTrackBuilder.Build(firstExisting);
            Serilog.Log.Information(
                "[BEAT_LAB_TARGET_TRACK_SELECTED_FOR_PLANNER] Source={Source} Samples={Samples} Pose={Pose} PosePoints={PosePoints} Reason=BuiltFromBestBeatLabCarrier",
                Path.GetFileName(built.PreviewPath),
                built.Samples.Count,
                built.ModelBacked,
                built.ModelBackedPointCount);
            return built;
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "[BEAT_FX_TARGET_TRACK_FALLBACK] Path={Path}", Path.GetFileName(firstExisting));
            // A null track makes every later stage use media-slot defaults and produce no move
            // accents.
            return null;
        }
    }

    /// <summary>
    /// Lazily yields existing files in priority order: selected preview, locked carrier, final
    /// carrier, last preview, variant previews, clip slots, then clip paths. The shared set drops
    /// repeats regardless of case.
    /// </summary>
    private static IEnumerable<string> ResolveBeatLabTargetTrackCandidatePaths(BeatMusicCardData data)
    {
        var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in new[]
        {
            data.BeatLabSelectedVariantPreviewPath,
            data.BeatLabLockedCarrierPath,
            data.BeatLabFinalCarrierPath,
            data.LastPreviewPath,
        })
        {
            if (TryYield(raw, yielded, out var path))
            {
                yield return path;
            }
        }

        // When SelectedVariant is blank, every variant preview state is offered; otherwise only
        // states whose name matches it, ignoring case.
        foreach (var state in data.VariantPreviewStates ?? new List<BeatMusicVariantPreviewState>())
        {
            if (!string.IsNullOrWhiteSpace(data.SelectedVariant) &&
                !string.Equals(state.Name, data.SelectedVariant, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (TryYield(state.PreviewPath, yielded, out var path))
            {
                yield return path;
            }
        }

        // Only media slots whose Kind is "Clip" (any case) contribute; a null slot list
        // contributes nothing.
        foreach (var raw in data.MediaSlots?.Where(x => x.Kind.Equals("Clip", StringComparison.OrdinalIgnoreCase)).Select(x => x.SourcePath) ?? Enumerable.Empty<string>())
        {
            if (TryYield(raw, yielded, out var path))
            {
                yield return path;
            }
        }

        foreach (var raw in data.ClipPaths ?? new List<string>())
        {
            if (TryYield(raw, yielded, out var path))
            {
                yield return path;
            }
        }
    }

    /// <summary>
    /// Returns false for blank, missing or already-yielded paths; on success the out value is the
    /// trimmed, and if possible full, path.
    /// </summary>
    private static bool TryYield(string raw, HashSet<string> yielded, out string path)
    {
        path = string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var candidate = raw.Trim();
        if (!File.Exists(candidate))
        {
            return false;
        }

        // If GetFullPath throws, the trimmed path is kept as is, so the same file spelled two ways
        // may then pass the duplicate check twice.
        try
        {
            candidate = Path.GetFullPath(candidate);
        }
        catch
        {
        }

        // HashSet.Add returns false for a path already yielded, which blocks duplicates across all
        // the sources.
        if (!yielded.Add(candidate))
        {
            return false;
        }

        path = candidate;
        return true;
    }

    /// <summary>
    /// Falls back from the specific target to "Auto" and then "Core"; the result is null only with
    /// no track or when all three lookups return null.
    /// </summary>
    private static BeatLabTargetPoint? ResolvePoint(BeatLabTargetTrack? track, string targetId, double timeSeconds)
    {
        if (track == null)
        {
            return null;
        }

        return track.Resolve(NormalizeTrackTarget(targetId), timeSeconds)
               ?? track.Resolve("Auto", timeSeconds)
               ?? track.Resolve("Core", timeSeconds);
    }

    /// <summary>
    /// Maps target aliases onto the key names used in track samples; matching is exact and
    /// case-sensitive. Unknown names such as "Head" or "Clap" pass through unchanged, and blank
    /// names become "Auto".
    /// </summary>
    private static string NormalizeTrackTarget(string targetId)
    {
        return targetId switch
        {
            "Belly" or "Hips" or "CoreHips" => "Belly",
            "LeftHand" => "LeftHand",
            "RightHand" => "RightHand",
            "Hands" or "Swipe" or "Hand" or "Arm" => "Swipe",
            "LeftFoot" => "LeftFoot",
            "RightFoot" => "RightFoot",
            "Step" or "Feet" or "Foot" => "Step",
            "WholeBody" or "Subject" => "WholeBody",
            _ => string.IsNullOrWhiteSpace(targetId) ? "Auto" : targetId,
        };
    }

    /// <summary>
    /// An explicit target wins unless the effect's compatibility rules reject it; then the
    /// name-derived semantic target is used instead, and the override is logged.
    /// </summary>
    private static string ResolveMotionTarget(BeatMusicEffectChip chip)
    {
        var explicitUserTarget = ResolveExplicitUserTarget(chip);
        var semanticTarget = ResolveSemanticMotionTarget(chip);
        if (string.IsNullOrWhiteSpace(explicitUserTarget) ||
            IsCompatibleUserTargetForEffect(chip, explicitUserTarget))
        {
            return string.IsNullOrWhiteSpace(explicitUserTarget)
                ? semanticTarget
                : explicitUserTarget;
        }

        Serilog.Log.Information(
            "[BEAT_LAB_TARGET_COMPATIBILITY_GUARD] EffectId={EffectId} Name={Name} RequestedTarget={RequestedTarget} PlannerTarget={PlannerTarget} Reason=UserTargetWouldBreakEffectSemantics",
            chip.EffectId,
            chip.Name,
            explicitUserTarget,
            semanticTarget);
        return semanticTarget;
    }

    /// <summary>
    /// Reads anchor, region and the Target= and BoundPart= values from the reason; the first rule
    /// that matches wins. The order matters: "LeftHand" is tested before generic words, and
    /// "WholeBody" is tested before "Body", so "WholeBody" does not become "Belly".
    /// </summary>
    private static string ResolveExplicitUserTarget(BeatMusicEffectChip chip)
    {
        if (!BeatMusicUserHeroEffectGuard.IsUserOwned(chip))
        {
            return string.Empty;
        }

        var explicitText =
            $"{chip.BeatLabAnchorTarget} {chip.DanceTargetRegion} " +
            $"{ExtractToken(chip.Reason, "Target=")} {ExtractToken(chip.Reason, "BoundPart=")}";
        if (Has(explicitText, "LeftHand", "LeftArm")) return "LeftHand";
        if (Has(explicitText, "RightHand", "RightArm")) return "RightHand";
        if (Has(explicitText, "Clap")) return "Clap";
        if (Has(explicitText, "LeftFoot")) return "LeftFoot";
        if (Has(explicitText, "RightFoot")) return "RightFoot";
        if (Has(explicitText, "Feet", "Foot", "Step", "Stomp")) return "Step";
        if (Has(explicitText, "Head", "Face")) return "Head";
        if (Has(explicitText, "WholeBody", "Subject", "Performer")) return "WholeBody";
        if (Has(explicitText, "Core", "Belly", "Hips", "Torso", "Body")) return "Belly";
        // Tap and draw-area input keeps the chip's own region, or "Auto" when that is blank.
        if (Has(explicitText, "Tap", "DrawArea"))
        {
            return string.IsNullOrWhiteSpace(chip.DanceTargetRegion) ? "Auto" : chip.DanceTargetRegion;
        }

        return string.Empty;
    }

    /// <summary>
    /// Finds the first case-insensitive occurrence of the token and returns the text up to the next
    /// separator: "Target=Head; Mode=X" gives "Head". A token at the end gives the rest of the
    /// string.
    /// </summary>
    private static string ExtractToken(string? text, string token)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(token))
        {
            return string.Empty;
        }

        var start = text.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return string.Empty;
        }

        var valueStart = start + token.Length;
        var end = text.IndexOfAny(new[] { ';', ',', ' ', '\r', '\n', '\t' }, valueStart);
        if (end < 0)
        {
            end = text.Length;
        }

        return text[valueStart..end].Trim();
    }

    /// <summary>
    /// The first rule whose two word groups both appear wins. Since name and target are part of the
    /// text, a name like "Step Spark" satisfies both groups of the first rule alone and gets 0.12.
    /// </summary>
    private static double ResolveTargetEventBoost(BeatMusicEffectChip chip, string eventTag, string targetId)
    {
        var text = $"{chip.Name} {chip.EffectId} {eventTag} {targetId}";
        if (Has(text, "Step", "Foot") && Has(text, "FootStep", "Step")) return 0.12;
        if (Has(text, "Orbit", "Core") && Has(text, "CoreFlow", "Belly")) return 0.11;
        if (Has(text, "Bounce", "Slam") && Has(text, "CoreFlow", "Belly", "Impact")) return 0.14;
        if (Has(text, "Pose", "Glow") && Has(text, "WholeBody", "CoreMicroFlow")) return 0.08;
        if (Has(text, "Drop", "Ripple") && Has(text, "Drop", "Impact")) return 0.12;
        return 0;
    }

    /// <summary>
    /// Uses the first media slot whose inclusive start..end range contains the time; no slot, or no
    /// slot list, gives 0.22.
    /// </summary>
    private static double ResolveSlotMotion(BeatMusicCardData data, double timeSeconds)
    {
        return Math.Clamp(data.MediaSlots?.FirstOrDefault(x => timeSeconds >= x.StartSeconds && timeSeconds <= x.EndSeconds)?.ClipMotionIntensity ?? 0.22, 0, 1);
    }

    /// <summary>
    /// Same slot lookup as ResolveSlotMotion, with a default of 0.18 when no slot covers the time.
    /// </summary>
    private static double ResolveSlotImpact(BeatMusicCardData data, double timeSeconds)
    {
        return Math.Clamp(data.MediaSlots?.FirstOrDefault(x => timeSeconds >= x.StartSeconds && timeSeconds <= x.EndSeconds)?.ClipDropAlignmentConfidence ?? 0.18, 0, 1);
    }

    /// <summary>
    /// Body-slam effects take a strength-based gap (0.92 high, 0.68 low, else 0.82). An explicit
    /// cooldown above 0.05 is held within 0.22..1.4. Otherwise the first matching name word sets
    /// it.
    /// </summary>
    private static double ResolveCooldownSeconds(BeatMusicEffectChip chip)
    {
        if (IsBodySlamEffect(chip))
        {
            return ResolveUserStrengthLabel(chip) switch
            {
                "High" => 0.92,
                "Low" => 0.68,
                _ => 0.82,
            };
        }

        if (chip.BeatLabCooldownSeconds > 0.05)
        {
            return Math.Clamp(chip.BeatLabCooldownSeconds, 0.22, 1.4);
        }

        var words = chip.Name + " " + chip.EffectId;
        if (Has(words, "Step", "Spark")) return 0.26;
        if (Has(words, "Flash")) return 0.32;
        if (Has(words, "Orbit", "Glow")) return 0.48;
        if (Has(words, "Drop", "Slam", "Ripple")) return 0.56;
        return 0.42;
    }

    /// <summary>
    /// The count is the window divided by 1.35, rounded, floored at 2 and capped per effect family.
    /// A 10 s Step effect gets 7 (cap 9), a 10 s Drop effect gets 4, and a 2 s window still allows
    /// 2.
    /// </summary>
    private static int ResolveMaxCount(BeatMusicEffectChip chip, double duration)
    {
        var words = chip.Name + " " + chip.EffectId;
        var perMinute = Has(words, "Step", "Spark")
            ? 9
            : Has(words, "BassWarp", "Bass Warp")
                ? 6
            : Has(words, "Flash")
                ? 7
                : Has(words, "Orbit", "Glow")
                    ? 5
                    : Has(words, "Drop", "Ripple")
                        ? 4
                        : 6;
        return Math.Clamp((int)Math.Round(duration / 1.35), 2, perMinute);
    }

    /// <summary>
    /// Drop, slam and ripple effects need the highest score to be placed; the floor is checked
    /// against PlacementCandidate.Score in selection.
    /// </summary>
    private static double ResolveMinScore(BeatMusicEffectChip chip)
    {
        var words = chip.Name + " " + chip.EffectId;
        if (Has(words, "Drop", "Slam", "Ripple")) return 0.32;
        if (Has(words, "Step", "Spark")) return 0.27;
        if (Has(words, "Glow", "Flash")) return 0.24;
        return 0.28;
    }

    /// <summary>
    /// A chip duration strictly between 0.08 and 2.5 s is the start value, otherwise 0.42. Family
    /// rules then shorten or lengthen it before a final clamp: a Drop Ripple with no duration
    /// becomes 0.48, and a Step at 1.0 s becomes 0.38.
    /// </summary>
    private static double ResolveEffectWindowDuration(BeatMusicEffectChip chip, PlacementCandidate candidate)
    {
        if (IsBodySlamEffect(chip))
        {
            return ResolveBodySlamWindowDuration(chip, candidate);
        }

        var words = chip.Name + " " + chip.EffectId;
        var requested = chip.DurationSeconds > 0.08 && chip.DurationSeconds < 2.5 ? chip.DurationSeconds : 0.42;
        if (Has(words, "Step", "Spark"))
        {
            requested = Math.Min(requested, 0.38);
        }

        if (BeatLabTargetIntentGuard.IsImpactFlashEffect(chip.Name, chip.EffectId))
        {
            requested = Math.Max(requested, 0.40);
        }
        else if (Has(words, "Flash"))
        {
            requested = Math.Max(requested, 0.36);
        }

        if (Has(words, "BassWarp", "Bass Warp"))
        {
            requested = Math.Max(requested, 0.46);
        }

        if (Has(words, "Orbit"))
        {
            requested = Math.Max(requested, 0.52);
        }

        if (Has(words, "Drop", "Ripple"))
        {
            requested = Math.Max(requested, 0.48);
        }

        return Math.Clamp(requested, 0.18, 0.82);
    }

    private static double ResolveBodySlamWindowDuration(BeatMusicEffectChip chip, PlacementCandidate candidate)
    {
        // BeatFx Pro owns explicit Body Bounce / Slam render windows. Normal BeatLab Auto
        // effects keep the calmer 0.18..0.82 window; BodyBounceSlam is the one high-impact
        // exception because its landing authority is intentionally 0.38..0.72 seconds.
        var requested = chip.DurationSeconds > 0.08 && chip.DurationSeconds < 2.5 ? chip.DurationSeconds : 0.52;
        // A 1.0 s request becomes 0.72; the 0.52 default already sits inside the window.
        return Math.Clamp(requested, 0.38, 0.72);
    }

    /// <summary>
    /// Gives the strength label ("High", "Low" or another value) that picks the body-slam cooldown
    /// and is written to the duration log.
    /// </summary>
    private static string ResolveUserStrengthLabel(BeatMusicEffectChip chip)
    {
        return BeatLabEffectIntentContractResolver.NormalizeStrengthLabel(
            BeatLabEffectIntentContractResolver.Resolve(chip).UserStrengthLabel);
    }

    /// <summary>
    /// EffectFitFamily is included, so a chip can be treated as body slam by its family even when
    /// its name and id say nothing.
    /// </summary>
    private static bool IsBodySlamEffect(BeatMusicEffectChip chip)
    {
        return Has($"{chip.Name} {chip.EffectId} {chip.EffectFitFamily}", "BodyBounce", "Body Bounce", "BodyBounceSlam", "Shockwave");
    }

    /// <summary>
    /// Null-safe: a missing id or name is treated as empty text.
    /// </summary>
    private static bool IsColorTrail(BeatMusicEffectChip chip)
    {
        return (chip.EffectId ?? string.Empty).Contains("ColorTrail", StringComparison.OrdinalIgnoreCase) ||
               (chip.Name ?? string.Empty).Contains("Color Trail", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Music-pulse effects are never hard impact. Since Reason is part of the text, any reason
    /// containing "Impact", such as the "ImpactScore=" tag CloneForPlacement appends, marks the
    /// chip as hard impact.
    /// </summary>
    private static bool IsHardImpactEffect(BeatMusicEffectChip? chip)
    {
        if (chip == null)
        {
            return false;
        }

        if (BeatLabTargetIntentGuard.IsMusicPulseEffect(chip.Name, chip.EffectId))
        {
            return false;
        }

        return Has(
            $"{chip.EffectId} {chip.Name} {chip.BeatLabAnchorTarget} {chip.DanceTargetRegion} {chip.Reason}",
            "BodyBounce",
            "Body Bounce",
            "DropSlam",
            "Drop Slam",
            "Slam",
            "Ripple",
            "Shockwave",
            "Impact");
    }

    /// <summary>
    /// Case-insensitive substring test: "Hand" matches "LeftHand", and blank parts are skipped.
    /// Null or blank text, or no parts, gives false.
    /// </summary>
    private static bool Has(string? text, params string[] parts)
    {
        if (string.IsNullOrWhiteSpace(text) || parts == null || parts.Length == 0)
        {
            return false;
        }

        foreach (var part in parts)
        {
            if (!string.IsNullOrWhiteSpace(part) && text.Contains(part, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Merges move accents with legacy candidates. Without move accents, the result depends on
    /// whether the effect requires them. With them, legacy entries join only as demoted support.
    /// </summary>
    private static IReadOnlyList<PlacementCandidate> ScoreCandidates(
        BeatMusicCardData data,
        BeatMusicEffectChip chip,
        string targetId,
        BeatLabTargetTrack? track,
        IReadOnlyList<MusicCandidate> music,
        double duration)
    {
        var legacyCandidates = ScoreLegacyCandidates(data, chip, targetId, track, music, duration);
        var moveAccentCandidates = BuildMoveAccentCandidates(data, chip, targetId, track, music, duration);
        var requiresTrueMoveAccent = RequiresTrueMoveAccent(chip, targetId);
        if (moveAccentCandidates.Count == 0)
        {
            Serilog.Log.Information(
                "[BEAT_LAB_MOVE_ACCENT_SOURCE_TRUTH] EffectId={EffectId} Name=\"{Name}\" Target={Target} PoseTrack={PoseTrack} PosePoints={PosePoints} MoveAccents=0 LegacyCandidates={LegacyCandidates} RequiresTrueMoveAccent={RequiresTrueMoveAccent} Action={Action}",
                chip.EffectId,
                chip.Name,
                targetId,
                track?.ModelBacked ?? false,
                track?.ModelBackedPointCount ?? 0,
                legacyCandidates.Count,
                requiresTrueMoveAccent,
                requiresTrueMoveAccent ? "BlockBeatOnlyRepeats_AllowSingleManualFallback" : "AllowLegacyBeatSupport");
            // Returning nothing for effects that require move accents makes beat-only repeats
            // impossible; ExpandUserEffect then tries its single fallback.
            return requiresTrueMoveAccent
                ? Array.Empty<PlacementCandidate>()
                : legacyCandidates;
        }

        // The score check for non-required effects uses the legacy score before demotion, so a
        // legacy entry needs at least the min score plus 0.05 to be kept.
        var supportCandidates = requiresTrueMoveAccent
            ? legacyCandidates.Where(IsMotionSupportedLegacyCandidate).Select(DemoteLegacyCandidate)
            : legacyCandidates.Where(x => x.Score >= ResolveMinScore(chip) + 0.05).Select(DemoteLegacyCandidate);
        // A move accent wins its 0.06 s bucket even over a higher-scoring support entry. The 160
        // strongest candidates are returned, ordered by score.
        return moveAccentCandidates
            .Concat(supportCandidates)
            .GroupBy(x => Math.Round(x.TimeSeconds / 0.06) * 0.06)
            .Select(g => g.OrderByDescending(IsMoveAccent).ThenByDescending(x => x.Score).First())
            .Where(x => x.TimeSeconds >= 0 && x.TimeSeconds <= duration)
            .OrderByDescending(x => x.Score)
            .Take(160)
            .ToList();
    }

    /// <summary>
    /// Scores each interior track sample for the effect's accent role, using its neighbours to find
    /// stops, starts and turns, and optionally snaps the time toward the nearest music marker.
    /// Fewer than three samples give an empty list.
    /// </summary>
    private static List<PlacementCandidate> BuildMoveAccentCandidates(
        BeatMusicCardData data,
        BeatMusicEffectChip chip,
        string targetId,
        BeatLabTargetTrack? track,
        IReadOnlyList<MusicCandidate> music,
        double duration)
    {
        var result = new List<PlacementCandidate>();
        if (track?.Samples == null || track.Samples.Count < 3)
        {
            return result;
        }

        var normalizedTarget = NormalizeTrackTarget(targetId);
        var role = ResolveAccentRole(chip, targetId);
        var accentProfile = ResolveAccentStyleProfile(data.BeatLabFxDensityMode);
        // Keeps roughly 140 probes across the track: 700 samples give stride 5.
        var stride = Math.Max(1, track.Samples.Count / 140);
        // Starting at 1 and stopping before the last sample keeps index - 1 and index + 1 valid.
        // Those neighbours are always adjacent samples, even when probes are strided.
        for (var index = 1; index < track.Samples.Count - 1; index += stride)
        {
            var sample = track.Samples[index];
            // Points below 0.15 confidence are not trusted to show real movement.
            if (!sample.Points.TryGetValue(normalizedTarget, out var point) || point.Confidence < 0.15)
            {
                continue;
            }

            // A neighbour without the target leaves null, which ScoreMoveRole treats as having the
            // same speed and no direction change.
            track.Samples[index - 1].Points.TryGetValue(normalizedTarget, out var previous);
            track.Samples[index + 1].Points.TryGetValue(normalizedTarget, out var next);
            var moveScore = ScoreMoveRole(role, point, previous, next, out var moveRole);
            if (moveScore < 0.18)
            {
                continue;
            }

            var rhythm = FindNearestMusic(music, sample.TimeSeconds);
            var beatDistance = rhythm == null ? 999 : Math.Abs(rhythm.TimeSeconds - sample.TimeSeconds);
            // The beat score falls from the marker weight by distance divided by the snap window.
            // In the Music profile (window 0.115), a 0.54 beat 0.05 s away gives 0.105, and a drop
            // right on the sample gives 0.96.
            var beatScore = rhythm == null ? 0 : Math.Max(0, rhythm.Weight - beatDistance / Math.Max(0.001, accentProfile.BeatSnapWindow));
            // Inside the snap window the time moves toward the marker by the MusicWeight fraction:
            // in the Music profile, a sample at 2.00 s with a beat at 2.10 s lands at 2.044 s.
            // Outside the window the sample time stays.
            var timeSeconds = rhythm != null && beatDistance <= accentProfile.BeatSnapWindow
                ? sample.TimeSeconds + (rhythm.TimeSeconds - sample.TimeSeconds) * accentProfile.MusicWeight
                : sample.TimeSeconds;
            var confidence = Math.Clamp(point.Confidence * 0.78 + beatScore * 0.22, 0, 1);
            var motionEnergy = Math.Clamp(point.MotionEnergy * 0.62 + moveScore * accentProfile.MoveWeight, 0, 1);
            var impactEnergy = Math.Clamp(point.Impact * 0.54 + moveScore * 0.42 + beatScore * 0.12, 0, 1);
            // This anchor confidence fills the Music field, so a move accent's Score favours
            // moments close to strong markers.
            var anchorConfidence = Math.Clamp(beatScore * 0.68 + (rhythm?.Weight ?? 0) * 0.18, 0, 1);

            // Keeps the snapped time between 0.02 s and 0.05 s before the end, rounded to
            // milliseconds; the 0.03 floor keeps the upper bound positive for tiny windows.
            result.Add(new PlacementCandidate(
                Math.Round(Math.Clamp(timeSeconds, 0.02, Math.Max(0.03, duration - 0.05)), 3),
                anchorConfidence,
                motionEnergy,
                impactEnergy,
                confidence,
                point.VelocityX,
                point.VelocityY,
                point.X,
                point.Y,
                "MoveAccent:" + role + "+" + moveRole + (rhythm == null ? string.Empty : "+BeatSnap=" + rhythm.Kind)));
        }

        // Buckets of 0.08 s keep the best accent per bucket, and at most 120 accents are returned,
        // strongest first.
        return result
            .GroupBy(x => Math.Round(x.TimeSeconds / 0.08) * 0.08)
            .Select(g => g.OrderByDescending(x => x.Score).First())
            .OrderByDescending(x => x.Score)
            .Take(120)
            .ToList();
    }

    /// <summary>
    /// Scales every score input down and prefixes the reason with "SupportCandidate:", so
    /// IsMoveAccent is false for it. Motion 0.5 with Music 0.5 falls from a Score of 0.38 to about
    /// 0.26 before impact and confidence.
    /// </summary>
    private static PlacementCandidate DemoteLegacyCandidate(PlacementCandidate x)
    {
        return new PlacementCandidate(
            x.TimeSeconds,
            x.Music * 0.62,
            x.Motion * 0.78,
            x.Impact * 0.72,
            x.Confidence * 0.84,
            x.VelocityX,
            x.VelocityY,
            x.AnchorX,
            x.AnchorY,
            "SupportCandidate:" + x.Reason);
    }

    /// <summary>
    /// Needs a combined motion+impact of at least 0.075 and one clear signal: motion 0.05 with
    /// impact 0.02 fails on the sum, while motion 0.06 with impact 0.02 passes.
    /// </summary>
    private static bool IsMotionSupportedLegacyCandidate(PlacementCandidate x)
    {
        return x.Motion + x.Impact >= 0.075 && (x.Motion >= 0.026 || x.Impact >= 0.034);
    }

    /// <summary>
    /// Filters candidates into a pool, then picks segment pillars and fills the remaining slots by
    /// cooldown. Returns the picks sorted by time, possibly empty, and logs the counts of each
    /// rejection kind.
    /// </summary>
    private static List<PlacementCandidate> SelectMoveAccentCandidates(
        IReadOnlyList<PlacementCandidate> candidates,
        BeatMusicEffectChip chip,
        string targetId,
        double duration,
        double cooldown,
        int maxCount,
        double minScore,
        bool hardImpact,
        double minMotionForHardImpact,
        bool requiresTrueMoveAccent,
        string? accentStyleMode)
    {
        var result = new List<PlacementCandidate>();
        var rejectedLow = 0;
        var rejectedWeak = 0;
        var rejectedRange = 0;
        var pool = new List<PlacementCandidate>();
        foreach (var candidate in candidates.OrderByDescending(IsMoveAccent).ThenByDescending(x => x.Score))
        {
            // Times under 0.04 s or within 0.08 s of the end are rejected.
            if (candidate.TimeSeconds < 0.04 || candidate.TimeSeconds >= duration - 0.08)
            {
                rejectedRange++;
                continue;
            }

            if (candidate.Score < minScore)
            {
                rejectedLow++;
                continue;
            }

            // When move accents are required, demoted support and legacy entries are counted as
            // weak and never reach the pool.
            if (requiresTrueMoveAccent && !IsMoveAccent(candidate))
            {
                rejectedWeak++;
                continue;
            }

            // The motion floor is applied after the score floor, so a candidate rejected here
            // already has a high enough Score.
            if ((hardImpact || requiresTrueMoveAccent) && candidate.Motion + candidate.Impact < minMotionForHardImpact)
            {
                rejectedWeak++;
                continue;
            }

            pool.Add(candidate);
        }

        var profile = ResolveAccentStyleProfile(accentStyleMode);

        // Beat Lab Pro Auto should feel accented by music, not by blindly
        // choosing one move peak from the middle of a long performing section.
        // Pick a small number of musical pillars first, then let true
        // move-accent candidates claim more precise body motion timestamps.
        var segmentStart = 0.0;
        // Walks the window in segment steps and takes each segment's best entry unless it lies
        // within the cooldown of an earlier pick. In the Music profile (2.85 s), a 10 s window has
        // four segments, so up to four pillars come first.
        while (segmentStart < duration && result.Count < maxCount)
        {
            var segmentEnd = Math.Min(duration, segmentStart + profile.SegmentSeconds);
            var best = pool
                .Where(x => x.TimeSeconds >= segmentStart && x.TimeSeconds < segmentEnd)
                .OrderByDescending(IsMoveAccent)
                .ThenByDescending(x => x.Score)
                .FirstOrDefault();
            if (best != null && !result.Any(x => Math.Abs(x.TimeSeconds - best.TimeSeconds) < cooldown))
            {
                result.Add(best);
            }

            segmentStart += profile.SegmentSeconds;
        }

        // Fills the remaining slots in accent-then-score order. The cooldown test is strict, so
        // two picks exactly one cooldown apart are both allowed.
        foreach (var candidate in pool.OrderByDescending(IsMoveAccent).ThenByDescending(x => x.Score))
        {
            if (result.Count >= maxCount)
            {
                break;
            }

            if (!result.Any(x => Math.Abs(x.TimeSeconds - candidate.TimeSeconds) < cooldown))
            {
                result.Add(candidate);
            }
        }

        result = result.OrderBy(x => x.TimeSeconds).ToList();
        var moveAccentCount = candidates.Count(IsMoveAccent);
        // Counts pool entries not accepted, which mixes cooldown conflicts with cap overflow.
        var rejectedCapacity = Math.Max(0, pool.Count - result.Count);
        Serilog.Log.Information(
            "[BEAT_LAB_MOVE_ACCENT_PLAN] EffectId={EffectId} Name=\"{Name}\" Target={Target} AccentStyle={AccentStyle} Candidates={Candidates} MoveAccents={MoveAccents} Accepted={Accepted} RequiresTrueMoveAccent={RequiresTrueMoveAccent} RejectedLowScore={RejectedLowScore} RejectedWeakOrBeatOnly={RejectedWeakOrBeatOnly} RejectedOutOfRange={RejectedOutOfRange} RejectedCooldownOrCap={RejectedCooldownOrCap} Cooldown={Cooldown:0.000} MaxCount={MaxCount} Times={Times}",
            chip.EffectId,
            chip.Name,
            targetId,
            profile.Mode,
            candidates.Count,
            moveAccentCount,
            result.Count,
            requiresTrueMoveAccent,
            rejectedLow,
            rejectedWeak,
            rejectedRange,
            rejectedCapacity,
            cooldown,
            maxCount,
            string.Join(",", result.Select(x => x.TimeSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture))));
        return result;
    }

    /// <summary>
    /// Music-pulse effects never require accents; BeatLabMotionRequired forces the requirement. The
    /// target name is in the tested text, so a "Step" target alone requires accents.
    /// </summary>
    private static bool RequiresTrueMoveAccent(BeatMusicEffectChip chip, string targetId)
    {
        if (BeatLabTargetIntentGuard.IsMusicPulseEffect(chip?.Name, chip?.EffectId))
        {
            return false;
        }

        if (chip?.BeatLabMotionRequired == true)
        {
            return true;
        }

        var text = $"{chip?.EffectId} {chip?.Name} {chip?.BeatLabTriggerMode} {chip?.BeatLabAnchorTarget} {chip?.DanceTargetRegion} {targetId}";
        if (Has(text, "Step", "Foot", "Feet", "Spark"))
        {
            return true;
        }

        if (Has(text, "Pullback", "Recoil", "Swipe", "Trail", "BodyBounce", "Body Bounce", "Slam", "Shockwave"))
        {
            return true;
        }

        return Has(text, "MotionEndPunch", "BeatAndMotion");
    }

    /// <summary>
    /// OrderBy is stable and the music list is sorted by time, so of two equally distant markers
    /// the earlier one is returned.
    /// </summary>
    private static MusicCandidate? FindNearestMusic(IReadOnlyList<MusicCandidate> music, double timeSeconds)
    {
        return music.Count == 0
            ? null
            : music.OrderBy(x => Math.Abs(x.TimeSeconds - timeSeconds)).First();
    }

    /// <summary>
    /// Relies on the reason prefix written by BuildMoveAccentCandidates; DemoteLegacyCandidate's
    /// prefix keeps support entries from matching.
    /// </summary>
    private static bool IsMoveAccent(PlacementCandidate candidate)
    {
        return candidate.Reason.StartsWith("MoveAccent:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Mode names match exactly and case-sensitively; null or any other value gets the "Music"
    /// profile. Lower SegmentSeconds gives more pillars, and a wider snap window pulls more samples
    /// toward beats.
    /// </summary>
    private static AccentStyleProfile ResolveAccentStyleProfile(string? mode)
    {
        return mode switch
        {
            "Calm" or "Clean" => new AccentStyleProfile("Clean", MoveWeight: 0.82, MusicWeight: 0.30, BeatSnapWindow: 0.090, SegmentSeconds: 3.20),
            "Hyper" or "Hype" or "Dance" => new AccentStyleProfile("Dance", MoveWeight: 0.94, MusicWeight: 0.36, BeatSnapWindow: 0.130, SegmentSeconds: 2.55),
            _ => new AccentStyleProfile("Music", MoveWeight: 0.88, MusicWeight: 0.44, BeatSnapWindow: 0.115, SegmentSeconds: 2.85),
        };
    }

    /// <summary>
    /// The first match wins, and music-pulse effects are tested before any word rule. Since the
    /// target is included, a "Step" target makes even a hand effect a StepContact role.
    /// </summary>
    private static string ResolveAccentRole(BeatMusicEffectChip chip, string targetId)
    {
        var text = $"{chip.EffectId} {chip.Name} {targetId} {chip.BeatLabAnchorTarget} {chip.DanceTargetRegion}";
        if (BeatLabTargetIntentGuard.IsMusicPulseEffect(chip.Name, chip.EffectId)) return "MusicPulse";
        if (Has(text, "Step", "Foot", "Feet", "Spark")) return "StepContact";
        if (Has(text, "Head", "Pullback", "Recoil")) return "HeadRecoil";
        if (Has(text, "Hand", "Swipe", "Trail", "Arm")) return "SwipeFlick";
        if (Has(text, "Core", "Belly", "Hip", "Slam", "BodyBounce", "Shockwave")) return "CoreImpact";
        if (Has(text, "Orbit", "Glow")) return "FollowPulse";
        return "MovePeak";
    }

    /// <summary>
    /// Speeds are clamped to 1. endStop is positive when the previous sample was faster, and
    /// suddenStart when the next sample is slower. Example StepContact: impact 0.5, endStop 0.3,
    /// acceleration 0.4, motion 0.5 and a Step tag give 0.17 + 0.078 + 0.072 + 0.06 + 0.22 = 0.6.
    /// </summary>
    private static double ScoreMoveRole(string role, BeatLabTargetPoint point, BeatLabTargetPoint? prev, BeatLabTargetPoint? next, out string reason)
    {
        var speed = VectorMagnitude(point.VelocityX, point.VelocityY);
        var acceleration = VectorMagnitude(point.AccelerationX, point.AccelerationY);
        var prevSpeed = prev == null ? speed : VectorMagnitude(prev.VelocityX, prev.VelocityY);
        var nextSpeed = next == null ? speed : VectorMagnitude(next.VelocityX, next.VelocityY);
        var endStop = Math.Clamp(prevSpeed - speed, 0, 1);
        var suddenStart = Math.Clamp(speed - nextSpeed, 0, 1);
        var directionChange = DirectionChange(point, prev, next);
        var tag = point.EventTag ?? string.Empty;
        var stepBonus = Has(tag, "Step", "Foot") ? 0.22 : 0;
        var impactBonus = Has(tag, "Core", "Impact", "Belly") ? 0.18 : 0;
        switch (role)
        {
            case "StepContact":
                reason = "StepContact";
                return Math.Clamp(point.Impact * 0.34 + endStop * 0.26 + acceleration * 0.18 + point.MotionEnergy * 0.12 + stepBonus, 0, 1);
            case "SwipeFlick":
                reason = "SwipeFlick";
                return Math.Clamp(speed * 0.38 + acceleration * 0.26 + directionChange * 0.18 + suddenStart * 0.10, 0, 1);
            case "HeadRecoil":
                reason = "HeadRecoil";
                return Math.Clamp(directionChange * 0.36 + acceleration * 0.28 + point.Impact * 0.20 + suddenStart * 0.10, 0, 1);
            case "CoreImpact":
                reason = "CoreImpact";
                return Math.Clamp(point.Impact * 0.38 + acceleration * 0.22 + point.MotionEnergy * 0.22 + impactBonus, 0, 1);
            case "FollowPulse":
                reason = "FollowPulse";
                return Math.Clamp(point.MotionEnergy * 0.40 + speed * 0.22 + point.Impact * 0.16 + point.Confidence * 0.10, 0, 1);
            default:
                reason = "MovePeak";
                return Math.Clamp(point.MotionEnergy * 0.34 + point.Impact * 0.28 + acceleration * 0.18 + directionChange * 0.10, 0, 1);
        }
    }

    /// <summary>
    /// Compares the velocity change into this sample with the change out of it: (1 - cos) / 2 gives
    /// 0 for the same direction, 0.5 for a right angle and 1 for a reversal. A zero change gives
    /// 0.5 through the 0.0001 denominator floor.
    /// </summary>
    private static double DirectionChange(BeatLabTargetPoint point, BeatLabTargetPoint? prev, BeatLabTargetPoint? next)
    {
        if (prev == null || next == null)
        {
            return 0;
        }

        var ax = point.VelocityX - prev.VelocityX;
        var ay = point.VelocityY - prev.VelocityY;
        var bx = next.VelocityX - point.VelocityX;
        var by = next.VelocityY - point.VelocityY;
        var denom = Math.Max(0.0001, VectorMagnitude(ax, ay) * VectorMagnitude(bx, by));
        var cos = (ax * bx + ay * by) / denom;
        return Math.Clamp((1.0 - cos) * 0.5, 0, 1);
    }

    /// <summary>
    /// Clamping to 1 keeps large velocities from dominating the weighted role scores, which assume
    /// inputs in 0..1.
    /// </summary>
    private static double VectorMagnitude(double x, double y)
    {
        return Math.Clamp(Math.Sqrt(x * x + y * y), 0, 1);
    }

    /// <summary>
    /// Rule order decides ties: "Bass Warp Step" resolves to WholeBody, because the whole-body rule
    /// is tested before the step rule. Text matching no rule gives "Auto".
    /// </summary>
    private static string ResolveSemanticMotionTarget(BeatMusicEffectChip chip)
    {
        var text = $"{chip.Name} {chip.EffectId} {chip.BeatLabAnchorTarget} {chip.DanceTargetRegion} {chip.Reason}";
        if (Has(text, "BassWarp", "Bass Warp", "BeatZoom", "ColorPulse", "Vignette")) return "WholeBody";
        if (Has(text, "ImpactFlash", "Impact Flash", "Beat Flash")) return "WholeBody";
        if (Has(text, "Step", "Foot", "Feet", "Spark")) return "Step";
        if (Has(text, "Hand", "Swipe", "Trail", "Arm")) return "Swipe";
        if (Has(text, "Head", "Pullback", "Recoil")) return "Head";
        if (Has(text, "Orbit", "Core", "Belly", "Hip", "BodyBounce", "Slam", "Shockwave")) return "Belly";
        if (Has(text, "Pose", "Glow", "Drop", "Ripple")) return "WholeBody";
        return "Auto";
    }

    /// <summary>
    /// The first effect family that matches the effect's name or id decides, and each family allows
    /// a fixed set of target words. Since Has tests substrings, "RightHand" passes the "Hand"
    /// check. Effects of no listed family accept any target.
    /// </summary>
    private static bool IsCompatibleUserTargetForEffect(BeatMusicEffectChip chip, string target)
    {
        var effectText = chip.Name + " " + chip.EffectId;
        if (Has(effectText, "BassWarp", "Bass Warp"))
        {
            return Has(target, "WholeBody", "Core", "Belly", "Background", "Auto");
        }

        if (Has(effectText, "ImpactFlash", "Impact Flash", "Beat Flash"))
        {
            return Has(target, "Head", "Face", "Core", "Belly", "WholeBody", "Feet", "Foot", "Hand", "Arm", "LeftHand", "RightHand", "Swipe", "Auto");
        }

        if (Has(effectText, "Step", "Foot", "Feet", "Spark"))
        {
            return Has(target, "Step", "Foot", "Feet", "LeftFoot", "RightFoot");
        }

        if (Has(effectText, "Hand", "Swipe", "Trail", "Arm"))
        {
            return Has(target, "Hand", "Arm", "Swipe", "Clap", "LeftHand", "RightHand");
        }

        if (Has(effectText, "Head", "Pullback", "Recoil"))
        {
            return Has(target, "Head", "Face", "Core", "Belly", "WholeBody", "Auto");
        }

        if (Has(effectText, "BodyBounce", "Body Bounce", "Slam", "Shockwave", "Orbit", "Core"))
        {
            return Has(target, "Core", "Belly", "Hips", "Torso", "WholeBody", "Auto");
        }

        return true;
    }

    /// <summary>
    /// One music moment with its kind label and weight, in 0..1 before bucketing.
    /// </summary>
    private sealed record MusicCandidate(double TimeSeconds, string Kind, double Weight);

    /// <summary>
    /// One placement option with score inputs in 0..1, the tracked velocity and position, and a
    /// reason string whose prefix marks move accents and support entries.
    /// </summary>
    private sealed record PlacementCandidate(
        double TimeSeconds,
        double Music,
        double Motion,
        double Impact,
        double Confidence,
        double VelocityX,
        double VelocityY,
        double AnchorX,
        double AnchorY,
        string Reason)
    {
        /// <summary>
        /// The weights add to 1.04, so the clamp matters. Music 0.6, motion 0.5, impact 0.4 and
        /// confidence 0.5 give 0.252 + 0.17 + 0.08 + 0.04 = 0.542.
        /// </summary>
        public double Score => Math.Clamp(Music * 0.42 + Motion * 0.34 + Impact * 0.20 + Confidence * 0.08, 0, 1);
    }

    /// <summary>
    /// MoveWeight scales the role score in motion energy, MusicWeight is the fraction of the snap
    /// distance applied, BeatSnapWindow is in seconds, and SegmentSeconds is the pillar segment
    /// length.
    /// </summary>
    private sealed record AccentStyleProfile(string Mode, double MoveWeight, double MusicWeight, double BeatSnapWindow, double SegmentSeconds);
}

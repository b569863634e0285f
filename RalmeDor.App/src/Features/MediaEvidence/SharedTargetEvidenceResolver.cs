/*
 * Picks one normalized on-screen target point for a visual effect from media evidence. A user
 * target in the request wins outright; otherwise the analyzed evidence map for the source file is
 * loaded and its target profile is merged with registry profiles for BeatDance and BeatMotionPeak.
 * Audio-derived entries are removed when the effect's capability gate refuses audio timing, and
 * the remaining targets and events become scored candidates after time, kind and background-safety
 * filters. An optional fallback candidate may join, the highest score wins, and the winner passes
 * through the temporal stabilizer before being logged and returned with the diagnostics list that
 * every step appends to.
 */
using System.IO;
using RalmeDor.App.Features.VisualEffects;
using RalmeDor.Core.Media.Evidence;
using RalmeDor.Core.RenderEngineV2.Effects;
using Serilog;

namespace RalmeDor.App.Features.MediaEvidence;

/// <summary>
/// Holds no instance state; apart from Resolve, every member is static and receives the request and
/// the shared diagnostics list as arguments.
/// </summary>
internal sealed class SharedTargetEvidenceResolver
{
    private static readonly ILogger Log = Serilog.Log.ForContext<SharedTargetEvidenceResolver>();

    /// <summary>
    /// The request itself is dereferenced without a null check. A blank or whitespace Context
    /// becomes "SharedTarget", and that value is used in the result and the resolve log line.
    /// </summary>
    public SharedTargetResolution Resolve(SharedTargetResolveRequest request)
    {
        var diagnostics = new List<string>();
        var context = string.IsNullOrWhiteSpace(request.Context) ? "SharedTarget" : request.Context;
        // A user target skips map loading, the reliability guard, scoring and the stabilizer
        // entirely.
        if (request.UserTarget is not null)
        {
            return ResolveUserTarget(request, diagnostics, context);
        }

        MediaEvidenceMap? map = null;
        // When the path is blank or the file is absent, map stays null, and every later step
        // accepts a null map.
        if (!string.IsNullOrWhiteSpace(request.SourcePath) && File.Exists(request.SourcePath))
        {
            try
            {
                // Any exception is reduced to its type name in diagnostics and resolution
                // continues with a null map, so registry profiles and the fallback can still
                // produce a result.
                map = SharedMediaEvidenceResolver.Shared.AnalyzeMedia(request.SourcePath, request.NodeIndex, request.StoryText, request.ForceRefresh);
                diagnostics.Add($"Map loaded: kind={map.SourceKind}, targets={map.TargetEvidence?.Targets.Count ?? 0}, events={map.TargetEvidence?.Events.Count ?? 0}.");
            }
            catch (Exception ex)
            {
                diagnostics.Add("Map load failed: " + ex.GetType().Name);
            }
        }
        else
        {
            diagnostics.Add("No readable source path. Fallback candidates only.");
        }

        // The guard snapshot is taken even for a null map; it is applied to every candidate in
        // BuildCandidates, and its Risky flag feeds the log line and BadLightGuardApplied.
        var guard = SharedTargetReliabilityGuard.Inspect(map);
        var profile = MergeProfiles(map, request, diagnostics);
        // The gate runs after the merge so that audio entries read from the registry are stripped
        // as well as those from the map.
        profile = ApplyAudioTimingGate(profile, request, diagnostics);
        var candidates = BuildCandidates(profile, request, map, guard, diagnostics);
        if (request.AllowFallback)
        {
            // The fallback is added after the real candidates because it decides whether to add
            // itself from their confidence.
            AddFallbackCandidates(candidates, request, map, profile, diagnostics);
        }

        // LINQ ordering is stable, so on equal score and confidence the earlier candidate wins:
        // profile targets first, then events, then the fallback.
        var winner = candidates
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Target.Confidence)
            .FirstOrDefault();
        // This can only happen when AllowFallback is false, because AddFallbackCandidates adds a
        // candidate whenever it finds no qualifying existing one.
        if (winner is null)
        {
            return SharedTargetResolution.Unresolved(context, "No shared target candidates.");
        }

        // The winner is normalized before stabilization and again afterwards, because the
        // stabilizer returns its own target instance in the tuple's first item.
        var normalized = winner.Target.Normalize();
        var stabilized = SharedTargetTemporalStabilizer.Stabilize(request.SourcePath, context, normalized);
        normalized = stabilized.Item1.Normalize();
        diagnostics.Add($"Winner={normalized.Kind}/{normalized.SourceKind}, score={winner.Score:0.000}, conf={normalized.Confidence:0.000}, reason={normalized.Reason}");
        Log.Information("[SHARED_TARGET_RESOLVE] Context={Context} Source={Source} Kind={Kind} SourceKind={SourceKind} X={X:0.000} Y={Y:0.000} Conf={Conf:0.000} Score={Score:0.000} Fallback={Fallback} Guard={Guard} Reason={Reason}",
            context,
            Path.GetFileName(request.SourcePath ?? string.Empty),
            normalized.Kind,
            normalized.SourceKind,
            normalized.XNorm,
            normalized.YNorm,
            normalized.Confidence,
            winner.Score,
            normalized.IsFallback,
            guard.Risky,
            normalized.Reason);
        // BadLightGuardApplied needs both a risky guard snapshot and a "bad-light-guard" tag on
        // the winning target. SourcePath is reported as an empty string when the request had none.
        return new SharedTargetResolution
        {
            Resolved = true,
            SourcePath = request.SourcePath ?? string.Empty,
            Context = context,
            Target = normalized,
            WinnerSource = normalized.SourceKind.ToString(),
            WinnerScore = winner.Score,
            Confidence = normalized.Confidence,
            UsedFallback = normalized.IsFallback,
            BadLightGuardApplied = guard.Risky && normalized.Tags.Contains("bad-light-guard"),
            Stabilized = stabilized.Item2,
            Diagnostics = diagnostics
        };
    }

    /// <summary>
    /// Builds a resolved result straight from the user target. The overrides are made after
    /// Normalize, so they are not normalized again. Confidence is raised to at least 0.95, for
    /// example 0.40 becomes 0.95 while 0.98 stays. WinnerScore is fixed at 999, and Stabilized and
    /// BadLightGuardApplied keep their defaults.
    /// </summary>
    private static SharedTargetResolution ResolveUserTarget(
        SharedTargetResolveRequest request,
        List<string> diagnostics,
        string context)
    {
        // The null-forgiving operator relies on Resolve having checked UserTarget before calling.
        var target = request.UserTarget!.Normalize();
        target.SourceKind = MediaTargetEvidenceSourceKind.UserTarget;
        target.SourceSystem = "UserTarget";
        target.Confidence = Math.Max(target.Confidence, 0.95);
        target.TemporalStability = 1.0;
        target.Reason = string.IsNullOrWhiteSpace(target.Reason)
            ? "User target wins shared target ladder."
            : target.Reason;
        diagnostics.Add("Priority winner: user target.");
        return new SharedTargetResolution
        {
            Resolved = true,
            SourcePath = request.SourcePath ?? string.Empty,
            Context = context,
            Target = target,
            WinnerSource = "User",
            WinnerScore = 999.0,
            Confidence = target.Confidence,
            UsedFallback = false,
            Diagnostics = diagnostics
        };
    }

    /// <summary>
    /// Mutates the merged profile in place, which does not affect the evidence map because
    /// MergeProfiles filled a fresh profile with clones. When audio timing is allowed, the profile
    /// is returned without another Normalize. Otherwise it logs when entries were removed or when
    /// the request asked for audio timing and the effect refused it.
    /// </summary>
    private static MediaTargetEvidenceProfile ApplyAudioTimingGate(
        MediaTargetEvidenceProfile profile,
        SharedTargetResolveRequest request,
        List<string> diagnostics)
    {
        // The capability profile is used only for the diagnostic line; the allow decision comes
        // from AllowsAudioTiming.
        EffectCapabilityProfile capabilities = SharedVisualEffectCapabilityGate.ResolveProfile(request.EffectId);
        diagnostics.Add($"Capability gate: effect={request.EffectId ?? "Unknown"}, flags={capabilities.Flags}.");
        if (SharedVisualEffectCapabilityGate.AllowsAudioTiming(request.EffectId, request.AllowAudioTiming))
        {
            diagnostics.Add($"Audio timing gate: allowed for effect={request.EffectId ?? "Unknown"}.");
            return profile;
        }

        var targetsBefore = profile.Targets.Count;
        var eventsBefore = profile.Events.Count;
        profile.Targets.RemoveAll(IsAudioTarget);
        profile.Events.RemoveAll(IsAudioEvent);
        var removedTargets = targetsBefore - profile.Targets.Count;
        var removedEvents = eventsBefore - profile.Events.Count;
        if (removedTargets > 0 || removedEvents > 0 || request.AllowAudioTiming)
        {
            diagnostics.Add($"Audio timing gate: blocked for effect={request.EffectId ?? "Unknown"}; removedTargets={removedTargets}, removedEvents={removedEvents}.");
            Log.Information("[SHARED_TARGET_AUDIO_GATE] Context={Context} Effect={EffectId} Requested={Requested} Allowed=False RemovedTargets={RemovedTargets} RemovedEvents={RemovedEvents}",
                request.Context,
                request.EffectId ?? "Unknown",
                request.AllowAudioTiming,
                removedTargets,
                removedEvents);
        }

        return profile.Normalize();
    }

    /// <summary>
    /// Either test is enough, so a Person target whose source is BeatMotionPeak is treated as audio
    /// and removed as well.
    /// </summary>
    private static bool IsAudioTarget(MediaTargetEvidence target)
    {
        return target.Kind is MediaTargetEvidenceKind.AudioBeat or MediaTargetEvidenceKind.BeatDance
            || target.SourceKind is MediaTargetEvidenceSourceKind.AudioEvidence or MediaTargetEvidenceSourceKind.BeatMotionPeak;
    }

    private static bool IsAudioEvent(MediaTargetEvidenceEvent ev)
    {
        return ev.Kind is MediaTargetEvidenceKind.AudioBeat or MediaTargetEvidenceKind.BeatDance
            || ev.SourceKind is MediaTargetEvidenceSourceKind.AudioEvidence or MediaTargetEvidenceSourceKind.BeatMotionPeak;
    }

    /// <summary>
    /// Merges, in order, the map's target evidence, then every BeatDance registry profile, then
    /// every BeatMotionPeak registry profile for the same path. Registry reads depend only on a
    /// non-blank path, even when the file was not found. Because everything is cloned into a new
    /// profile, later removals and guard changes leave the sources untouched.
    /// </summary>
    private static MediaTargetEvidenceProfile MergeProfiles(
        MediaEvidenceMap? map,
        SharedTargetResolveRequest request,
        List<string> diagnostics)
    {
        var result = new MediaTargetEvidenceProfile();
        AddProfile(result, map?.TargetEvidence);
        if (!string.IsNullOrWhiteSpace(request.SourcePath))
        {
            foreach (var beat in SharedTargetEvidenceRegistry.ReadProfiles("BeatDance", request.SourcePath))
            {
                AddProfile(result, beat);
            }

            foreach (var motion in SharedTargetEvidenceRegistry.ReadProfiles("BeatMotionPeak", request.SourcePath))
            {
                AddProfile(result, motion);
            }
        }

        result.Normalize();
        diagnostics.Add($"Merged target profiles: targets={result.Targets.Count}, events={result.Events.Count}.");
        return result;
    }

    /// <summary>
    /// A null profile contributes nothing. Targets and events are cloned, while diagnostic strings
    /// are appended as they are.
    /// </summary>
    private static void AddProfile(MediaTargetEvidenceProfile result, MediaTargetEvidenceProfile? profile)
    {
        if (profile is null)
        {
            return;
        }

        result.Targets.AddRange(profile.Targets.Select(Clone));
        result.Events.AddRange(profile.Events.Select(Clone));
        result.Diagnostics.AddRange(profile.Diagnostics);
    }

    /// <summary>
    /// Targets are filtered by time and kind before the guard is applied. Events are converted to
    /// targets first, because the kind of the derived target depends on the requested kinds. Event
    /// candidates add a time-proximity boost of up to 0.42 on top of ScoreTarget.
    /// </summary>
    private static List<Candidate> BuildCandidates(
        MediaTargetEvidenceProfile profile,
        SharedTargetResolveRequest request,
        MediaEvidenceMap? map,
        SharedTargetReliabilitySnapshot guard,
        List<string> diagnostics)
    {
        var candidates = new List<Candidate>();
        foreach (var target in profile.Targets)
        {
            if (!IsTimeCompatible(target, request.TimeSeconds) || !IsKindCompatible(target.Kind, request.DesiredKinds))
            {
                continue;
            }

            // The guard works on a clone so that the profile's own targets, which the background
            // check and fusion boost read later, keep their unguarded values.
            var guarded = SharedTargetReliabilityGuard.Apply(Clone(target), guard).Normalize();
            if (IsUnsafeBackgroundCandidate(guarded, request, profile))
            {
                diagnostics.Add($"Skipped unsafe background candidate at {guarded.XNorm:0.000}/{guarded.YNorm:0.000} from {guarded.SourceSystem}.");
                continue;
            }

            var score = ScoreTarget(guarded, request, profile, map);
            candidates.Add(new Candidate(guarded, score));
        }

        foreach (var ev in profile.Events)
        {
            if (!IsEventTimeCompatible(ev, request.TimeSeconds))
            {
                continue;
            }

            var target = TargetFromEvent(ev, request, map);
            if (!IsKindCompatible(target.Kind, request.DesiredKinds))
            {
                continue;
            }

            target = SharedTargetReliabilityGuard.Apply(target, guard).Normalize();
            if (IsUnsafeBackgroundCandidate(target, request, profile))
            {
                diagnostics.Add($"Skipped unsafe background event candidate at {target.XNorm:0.000}/{target.YNorm:0.000} from {target.SourceSystem}.");
                continue;
            }

            var score = ScoreTarget(target, request, profile, map) + ScoreEventTimeBoost(ev, request.TimeSeconds);
            candidates.Add(new Candidate(target, score));
        }

        diagnostics.Add($"Candidate count after compatibility: {candidates.Count}.");
        return candidates;
    }

    /// <summary>
    /// Derives a short-lived target from a point-in-time event. AudioBeat and BeatDance events take
    /// the first requested kind, or Orb when none is given, and an Orb kind yields to any requested
    /// kind. For example, an AudioBeat event with requested kinds [Unknown, Face] becomes a Face
    /// target.
    /// </summary>
    private static MediaTargetEvidence TargetFromEvent(
        MediaTargetEvidenceEvent ev,
        SharedTargetResolveRequest request,
        MediaEvidenceMap? map)
    {
        // The ?? operand applies only when DesiredKinds is null; an empty list, or one holding
        // only Unknown, makes FirstOrDefault return the enum's default value instead.
        var desiredKind = request.DesiredKinds?.FirstOrDefault(x => x != MediaTargetEvidenceKind.Unknown) ?? MediaTargetEvidenceKind.Unknown;
        var targetKind = ev.PreferredTargetKind != MediaTargetEvidenceKind.Unknown
            ? ev.PreferredTargetKind
            : ev.Kind;

        if (ev.Kind is MediaTargetEvidenceKind.AudioBeat or MediaTargetEvidenceKind.BeatDance)
        {
            targetKind = desiredKind == MediaTargetEvidenceKind.Unknown ? MediaTargetEvidenceKind.Orb : desiredKind;
        }

        if (targetKind == MediaTargetEvidenceKind.Orb && desiredKind != MediaTargetEvidenceKind.Unknown)
        {
            targetKind = desiredKind;
        }

        // A coordinate of zero or less counts as missing and falls back to the map's recommended
        // anchor, or 0.5 without a map. The window runs from 0.12 s before to 0.22 s after the
        // event: an event at 1.00 s covers 0.88 to 1.22 s, and one at 0.05 s starts at 0.
        return new MediaTargetEvidence
        {
            Kind = targetKind,
            SourceKind = ev.SourceKind,
            SourceSystem = ev.SourceSystem,
            Label = ev.Kind.ToString(),
            XNorm = ev.XNorm <= 0.0 ? map?.Scores.RecommendedAnchorX ?? 0.5 : ev.XNorm,
            YNorm = ev.YNorm <= 0.0 ? map?.Scores.RecommendedAnchorY ?? 0.5 : ev.YNorm,
            WidthNorm = WidthFor(targetKind),
            HeightNorm = HeightFor(targetKind),
            RadiusNorm = RadiusFor(targetKind),
            StartSeconds = Math.Max(0.0, ev.TimeSeconds - 0.12),
            EndSeconds = ev.TimeSeconds + 0.22,
            Strength = ev.Strength,
            Confidence = ev.Confidence,
            TemporalStability = ev.SourceKind is MediaTargetEvidenceSourceKind.AudioEvidence or MediaTargetEvidenceSourceKind.BeatMotionPeak ? 0.46 : 0.58,
            IsTemporal = true,
            Reason = ev.Reason,
            Tags = new List<string>(ev.Tags) { "event-candidate" }
        };
    }

    /// <summary>
    /// Weighted sum of the candidate's factors. Example: PersonBodyDetection (0.86×2 = 1.72), exact
    /// kind (1.5), confidence 0.8 (0.96), strength 0.5 (0.35), stability 0.6 (0.21) and no request
    /// time (0.45×0.5 = 0.225) give 4.965 before boost and penalties.
    /// </summary>
    private static double ScoreTarget(
        MediaTargetEvidence target,
        SharedTargetResolveRequest request,
        MediaTargetEvidenceProfile profile,
        MediaEvidenceMap? map)
    {
        var sourcePriority = SourcePriority(target.SourceKind);
        var kindScore = KindPriority(target.Kind, request.DesiredKinds);
        var confidence = target.Confidence;
        var strength = target.Strength;
        var stability = target.TemporalStability;
        var time = TimeScore(target, request.TimeSeconds);
        var fusionBoost = AudioVisualFusionBoost(target, request, profile);
        var fallbackPenalty = target.IsFallback ? -0.34 : 0.0;
        // The flash-risk penalty needs a loaded map whose FlashRiskScore exceeds 0.7, and
        // user-target sources are exempt.
        var riskyPenalty = map is not null && map.Scores.FlashRiskScore > 0.7 && target.SourceKind != MediaTargetEvidenceSourceKind.UserTarget ? -0.12 : 0.0;
        return sourcePriority * 2.0 + kindScore * 1.5 + confidence * 1.2 + strength * 0.7 + stability * 0.35 + time * 0.5 + fusionBoost + fallbackPenalty + riskyPenalty;
    }

    /// <summary>
    /// Adds a bonus when an audio beat event lies within 0.18 s of the request time with confidence
    /// of at least 0.20. It reads the profile after the audio gate, so an effect that is blocked
    /// from audio timing never gets this bonus. The bonus is 0.22 for clothing and character kinds,
    /// 0.18 for hands, product and saliency, 0.12 for person, body and orb, and 0.06 for any other
    /// kind.
    /// </summary>
    private static double AudioVisualFusionBoost(
        MediaTargetEvidence target,
        SharedTargetResolveRequest request,
        MediaTargetEvidenceProfile profile)
    {
        if (request.TimeSeconds < 0 || target.SourceKind == MediaTargetEvidenceSourceKind.UserTarget)
        {
            return 0.0;
        }

        var audioEvent = profile.Events.Any(x =>
            x.Kind is MediaTargetEvidenceKind.AudioBeat or MediaTargetEvidenceKind.BeatDance &&
            Math.Abs(x.TimeSeconds - request.TimeSeconds) <= 0.18 &&
            x.Confidence >= 0.20);
        if (!audioEvent)
        {
            return 0.0;
        }

        return target.Kind is MediaTargetEvidenceKind.ClothingRegion or MediaTargetEvidenceKind.Character or MediaTargetEvidenceKind.CharacterRegion
            ? 0.22
            : target.Kind is MediaTargetEvidenceKind.Hands or MediaTargetEvidenceKind.Product or MediaTargetEvidenceKind.Saliency or MediaTargetEvidenceKind.ProductRegion
            ? 0.18
            : target.Kind is MediaTargetEvidenceKind.Person or MediaTargetEvidenceKind.SubjectBody or MediaTargetEvidenceKind.Orb
            ? 0.12
            : 0.06;
    }

    /// <summary>
    /// Returns early when some non-fallback candidate already has confidence of at least 0.30,
    /// except for a Background request, which always gets the safe fallback. With no requested
    /// kinds, SubjectCore is used.
    /// </summary>
    private static void AddFallbackCandidates(
        List<Candidate> candidates,
        SharedTargetResolveRequest request,
        MediaEvidenceMap? map,
        MediaTargetEvidenceProfile profile,
        List<string> diagnostics)
    {
        var desired = request.DesiredKinds?.FirstOrDefault(x => x != MediaTargetEvidenceKind.Unknown) ?? MediaTargetEvidenceKind.SubjectCore;
        if (candidates.Any(x => x.Target.Confidence >= 0.30 && !x.Target.IsFallback) && desired != MediaTargetEvidenceKind.Background)
        {
            return;
        }

        var x = map?.Scores.RecommendedAnchorX ?? 0.5;
        // Vertical placement is fixed per kind; unlisted kinds use the map's recommended Y, or
        // 0.52 without a map. For Background, both coordinates are then replaced by
        // SafeBackgroundFallback.
        var y = desired switch
        {
            MediaTargetEvidenceKind.Face or MediaTargetEvidenceKind.Head => 0.30,
            MediaTargetEvidenceKind.Product or MediaTargetEvidenceKind.Saliency or MediaTargetEvidenceKind.ProductRegion => 0.40,
            MediaTargetEvidenceKind.Person or MediaTargetEvidenceKind.SubjectBody => 0.57,
            MediaTargetEvidenceKind.ClothingRegion or MediaTargetEvidenceKind.Character or MediaTargetEvidenceKind.CharacterRegion => 0.84,
            MediaTargetEvidenceKind.Background => 0.42,
            _ => map?.Scores.RecommendedAnchorY ?? 0.52
        };

        var tags = new List<string> { "priority-fallback" };
        if (desired == MediaTargetEvidenceKind.Background)
        {
            (x, y) = SafeBackgroundFallback(profile, map);
            tags.Add("safe-background-fallback");
        }

        var target = new MediaTargetEvidence
        {
            Kind = desired,
            SourceKind = MediaTargetEvidenceSourceKind.SceneNarrativeFallback,
            SourceSystem = "SharedTargetResolver.PriorityFallback",
            Label = desired.ToString(),
            XNorm = x,
            YNorm = y,
            WidthNorm = WidthFor(desired),
            HeightNorm = HeightFor(desired),
            RadiusNorm = RadiusFor(desired),
            Strength = 0.36,
            Confidence = 0.30,
            TemporalStability = 0.72,
            IsFallback = true,
            Reason = desired == MediaTargetEvidenceKind.Background
                ? "Safe background fallback; never uses subject/core/person center."
                : "Priority fallback after weak/missing shared candidates.",
            Tags = tags
        }.Normalize();
        // The fixed score of 0.62 is not computed by ScoreTarget, so any candidate scoring above
        // 0.62 outranks the fallback.
        candidates.Add(new Candidate(target, 0.62));
        diagnostics.Add("Added safe priority fallback candidate.");
    }

    /// <summary>
    /// Non-temporal targets, a negative request time and negative bounds all count as compatible.
    /// Otherwise the window is widened by 0.28 s before and 0.34 s after, so a target spanning 2.0
    /// to 3.0 s accepts times from 1.72 to 3.34 s.
    /// </summary>
    private static bool IsTimeCompatible(MediaTargetEvidence target, double time)
    {
        if (!target.IsTemporal || time < 0 || target.StartSeconds < 0 || target.EndSeconds < 0)
        {
            return true;
        }

        return time >= target.StartSeconds - 0.28 && time <= target.EndSeconds + 0.34;
    }

    /// <summary>
    /// Events within ±0.62 s of the request time pass, and a negative request time accepts every
    /// event.
    /// </summary>
    private static bool IsEventTimeCompatible(MediaTargetEvidenceEvent ev, double time)
    {
        if (time < 0)
        {
            return true;
        }

        return Math.Abs(ev.TimeSeconds - time) <= 0.62;
    }

    /// <summary>
    /// Gives 0.42 at an exact time match, falling by 0.48 per second of distance; 0.25 s away
    /// yields 0.30. Since events beyond 0.62 s are already filtered out, the lowest boost actually
    /// reached is about 0.12.
    /// </summary>
    private static double ScoreEventTimeBoost(MediaTargetEvidenceEvent ev, double time)
    {
        if (time < 0)
        {
            return 0.0;
        }

        return Math.Clamp(0.42 - Math.Abs(ev.TimeSeconds - time) * 0.48, 0.0, 0.42);
    }

    /// <summary>
    /// A null or empty list, or one containing Unknown, acts as a wildcard and admits every kind.
    /// </summary>
    private static bool IsKindCompatible(MediaTargetEvidenceKind kind, IReadOnlyList<MediaTargetEvidenceKind>? desired)
    {
        if (desired is null || desired.Count == 0 || desired.Contains(MediaTargetEvidenceKind.Unknown))
        {
            return true;
        }

        return desired.Any(x => KindGroupMatch(kind, x));
    }

    /// <summary>
    /// The groups are one-directional: a request for Person accepts Hands, but a request for Hands
    /// matches only Hands, because unlisted requested kinds fall to false after the equality check.
    /// </summary>
    private static bool KindGroupMatch(MediaTargetEvidenceKind candidate, MediaTargetEvidenceKind desired)
    {
        if (candidate == desired)
        {
            return true;
        }

        return desired switch
        {
            MediaTargetEvidenceKind.SubjectCore =>
                candidate is MediaTargetEvidenceKind.SubjectCore or MediaTargetEvidenceKind.Person or MediaTargetEvidenceKind.MotionPeak,
            MediaTargetEvidenceKind.Face or MediaTargetEvidenceKind.Head =>
                candidate is MediaTargetEvidenceKind.SubjectCore or MediaTargetEvidenceKind.Face or MediaTargetEvidenceKind.Head,
            MediaTargetEvidenceKind.Person =>
                candidate is MediaTargetEvidenceKind.SubjectCore or MediaTargetEvidenceKind.Person or MediaTargetEvidenceKind.SubjectBody or MediaTargetEvidenceKind.Hands,
            MediaTargetEvidenceKind.SubjectBody =>
                candidate is MediaTargetEvidenceKind.Person or MediaTargetEvidenceKind.SubjectBody or MediaTargetEvidenceKind.ClothingRegion,
            MediaTargetEvidenceKind.Product or MediaTargetEvidenceKind.ProductRegion =>
                candidate is MediaTargetEvidenceKind.Hands or MediaTargetEvidenceKind.Product or MediaTargetEvidenceKind.Saliency or MediaTargetEvidenceKind.Orb or MediaTargetEvidenceKind.ProductRegion,
            MediaTargetEvidenceKind.Background =>
                candidate is MediaTargetEvidenceKind.Background or MediaTargetEvidenceKind.BackgroundRegion,
            MediaTargetEvidenceKind.Character or MediaTargetEvidenceKind.CharacterRegion =>
                candidate is MediaTargetEvidenceKind.ClothingRegion or MediaTargetEvidenceKind.Character or MediaTargetEvidenceKind.Orb or MediaTargetEvidenceKind.CharacterRegion,
            _ => false
        };
    }

    /// <summary>
    /// Scores 1.0 for an exact match, 0.72 for a group match, 0.55 with no preference, and 0.0
    /// otherwise. A list containing Unknown passes every kind through IsKindCompatible, yet
    /// unrelated kinds still score 0.0 here.
    /// </summary>
    private static double KindPriority(MediaTargetEvidenceKind candidate, IReadOnlyList<MediaTargetEvidenceKind>? desired)
    {
        if (desired is null || desired.Count == 0)
        {
            return 0.55;
        }

        if (desired.Contains(candidate))
        {
            return 1.0;
        }

        return desired.Any(x => KindGroupMatch(candidate, x)) ? 0.72 : 0.0;
    }

    /// <summary>
    /// Applies only when Background is requested and the target is not itself a background kind.
    /// Any point strictly inside x 0.34 to 0.66 and y 0.30 to 0.76 is rejected outright.
    /// </summary>
    private static bool IsUnsafeBackgroundCandidate(
        MediaTargetEvidence target,
        SharedTargetResolveRequest request,
        MediaTargetEvidenceProfile profile)
    {
        if (!IsBackgroundRequest(request.DesiredKinds)
            || target.Kind is MediaTargetEvidenceKind.Background or MediaTargetEvidenceKind.BackgroundRegion)
        {
            return false;
        }

        if (target.SourceKind == MediaTargetEvidenceSourceKind.SceneNarrativeFallback
            && target.Tags.Contains("safe-background-fallback"))
        {
            return false;
        }

        var inBodyCenterBand = target.XNorm is > 0.34 and < 0.66
            && target.YNorm is > 0.30 and < 0.76;
        if (inBodyCenterBand)
        {
            return true;
        }

        // Clearance grows with both sizes. For a body 0.42 wide and 0.34 high against a target
        // 0.52 wide and 0.46 high, clearanceX is max(0.12, 0.94×0.28) = 0.263 and clearanceY is
        // max(0.14, 0.80×0.28) = 0.224.
        foreach (var body in profile.Targets.Where(IsBodyCenterKind).Where(x => x.Confidence >= 0.24))
        {
            var clearanceX = Math.Max(0.12, (body.WidthNorm + target.WidthNorm) * 0.28);
            var clearanceY = Math.Max(0.14, (body.HeightNorm + target.HeightNorm) * 0.28);
            if (Math.Abs(target.XNorm - body.XNorm) <= clearanceX
                && Math.Abs(target.YNorm - body.YNorm) <= clearanceY)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Places the background point on the side of the highest-confidence body target with more free
    /// space, at a fixed Y of 0.42. Example: a body at x 0.40, 0.42 wide, leaves 0.19 on the left
    /// and 0.39 on the right, giving x 0.82, and ties also go right. Unlike the unsafe check, it
    /// does not filter body targets by confidence.
    /// </summary>
    private static (double X, double Y) SafeBackgroundFallback(
        MediaTargetEvidenceProfile profile,
        MediaEvidenceMap? map)
    {
        var body = profile.Targets
            .Where(IsBodyCenterKind)
            .OrderByDescending(x => x.Confidence)
            .FirstOrDefault();
        if (body is not null)
        {
            var leftClearance = Math.Max(0.0, body.XNorm - body.WidthNorm * 0.5);
            var rightClearance = Math.Max(0.0, 1.0 - (body.XNorm + body.WidthNorm * 0.5));
            var x = rightClearance >= leftClearance ? 0.82 : 0.18;
            return (x, 0.42);
        }

        // With no body target, the point goes opposite the recommended anchor: an anchor left of
        // 0.5 gives 0.82, and anything else, including the 0.5 default, gives 0.18.
        var fallbackX = map?.Scores.RecommendedAnchorX ?? 0.5;
        return (fallbackX < 0.5 ? 0.82 : 0.18, 0.42);
    }

    private static bool IsBackgroundRequest(IReadOnlyList<MediaTargetEvidenceKind>? desired)
    {
        return desired is not null && desired.Any(x => x is MediaTargetEvidenceKind.Background or MediaTargetEvidenceKind.BackgroundRegion);
    }

    private static bool IsBodyCenterKind(MediaTargetEvidence target)
    {
        return target.Kind is MediaTargetEvidenceKind.SubjectCore
            or MediaTargetEvidenceKind.Face
            or MediaTargetEvidenceKind.Head
            or MediaTargetEvidenceKind.Person
            or MediaTargetEvidenceKind.SubjectBody
            or MediaTargetEvidenceKind.Hands;
    }

    /// <summary>
    /// Weighted by 2.0 in ScoreTarget, so it is the strongest single factor. Unlisted sources get
    /// 0.30, which ranks above SceneNarrativeFallback.
    /// </summary>
    private static double SourcePriority(MediaTargetEvidenceSourceKind source)
    {
        return source switch
        {
            MediaTargetEvidenceSourceKind.UserTarget => 1.0,
            MediaTargetEvidenceSourceKind.BeatDance => 0.94,
            MediaTargetEvidenceSourceKind.PersonBodyDetection => 0.86,
            MediaTargetEvidenceSourceKind.FaceCandidate => 0.78,
            MediaTargetEvidenceSourceKind.ProductDetection => 0.70,
            MediaTargetEvidenceSourceKind.MotionPeaks => 0.68,
            MediaTargetEvidenceSourceKind.Saliency => 0.60,
            MediaTargetEvidenceSourceKind.AudioEvidence => 0.50,
            MediaTargetEvidenceSourceKind.BeatMotionPeak => 0.45,
            MediaTargetEvidenceSourceKind.SceneNarrativeFallback => 0.24,
            _ => 0.30
        };
    }

    /// <summary>
    /// Returns a neutral 0.45 without a request time or for non-temporal targets. If either bound
    /// is negative, mid equals the request time and the score is 1.0. Example: a target spanning
    /// 2.0 to 3.0 s at time 2.9 gives 1 − 0.4×1.3 = 0.48, and the score reaches 0 once mid is about
    /// 0.77 s away.
    /// </summary>
    private static double TimeScore(MediaTargetEvidence target, double time)
    {
        if (time < 0 || !target.IsTemporal)
        {
            return 0.45;
        }

        var mid = target.StartSeconds >= 0 && target.EndSeconds >= 0
            ? (target.StartSeconds + target.EndSeconds) * 0.5
            : time;
        return Math.Clamp(1.0 - Math.Abs(mid - time) * 1.3, 0.0, 1.0);
    }

    /// <summary>
    /// The sizes from WidthFor, HeightFor and RadiusFor are used only for event-derived and
    /// fallback targets, and width and height feed the background clearance test.
    /// </summary>
    private static double WidthFor(MediaTargetEvidenceKind kind)
    {
        return kind switch
        {
            MediaTargetEvidenceKind.Face or MediaTargetEvidenceKind.Head => 0.32,
            MediaTargetEvidenceKind.Product or MediaTargetEvidenceKind.Saliency or MediaTargetEvidenceKind.ProductRegion => 0.48,
            MediaTargetEvidenceKind.Person or MediaTargetEvidenceKind.SubjectBody => 0.42,
            MediaTargetEvidenceKind.Character or MediaTargetEvidenceKind.CharacterRegion => 0.58,
            MediaTargetEvidenceKind.Background => 0.92,
            _ => 0.52
        };
    }

    private static double HeightFor(MediaTargetEvidenceKind kind)
    {
        return kind switch
        {
            MediaTargetEvidenceKind.Face or MediaTargetEvidenceKind.Head => 0.28,
            MediaTargetEvidenceKind.Product or MediaTargetEvidenceKind.Saliency or MediaTargetEvidenceKind.ProductRegion => 0.34,
            MediaTargetEvidenceKind.Person or MediaTargetEvidenceKind.SubjectBody => 0.34,
            MediaTargetEvidenceKind.Character or MediaTargetEvidenceKind.CharacterRegion => 0.22,
            MediaTargetEvidenceKind.Background => 0.78,
            _ => 0.46
        };
    }

    private static double RadiusFor(MediaTargetEvidenceKind kind)
    {
        return kind switch
        {
            MediaTargetEvidenceKind.Face or MediaTargetEvidenceKind.Head => 0.18,
            MediaTargetEvidenceKind.Product or MediaTargetEvidenceKind.Saliency or MediaTargetEvidenceKind.ProductRegion => 0.22,
            MediaTargetEvidenceKind.Person or MediaTargetEvidenceKind.SubjectBody => 0.20,
            MediaTargetEvidenceKind.Character or MediaTargetEvidenceKind.CharacterRegion => 0.18,
            MediaTargetEvidenceKind.Background => 0.42,
            _ => 0.24
        };
    }

    /// <summary>
    /// Tags and NumericHints are copied into new collections, with null becoming empty, so changes
    /// to a clone's collections do not reach the source.
    /// </summary>
    private static MediaTargetEvidence Clone(MediaTargetEvidence source)
    {
        return new MediaTargetEvidence
        {
            TargetId = source.TargetId,
            Kind = source.Kind,
            SourceKind = source.SourceKind,
            SourceSystem = source.SourceSystem,
            Label = source.Label,
            XNorm = source.XNorm,
            YNorm = source.YNorm,
            WidthNorm = source.WidthNorm,
            HeightNorm = source.HeightNorm,
            RadiusNorm = source.RadiusNorm,
            StartSeconds = source.StartSeconds,
            EndSeconds = source.EndSeconds,
            Strength = source.Strength,
            Confidence = source.Confidence,
            TemporalStability = source.TemporalStability,
            IsTemporal = source.IsTemporal,
            IsFallback = source.IsFallback,
            Reason = source.Reason,
            Tags = new List<string>(source.Tags ?? new List<string>()),
            NumericHints = new Dictionary<string, double>(source.NumericHints ?? new Dictionary<string, double>())
        };
    }

    private static MediaTargetEvidenceEvent Clone(MediaTargetEvidenceEvent source)
    {
        return new MediaTargetEvidenceEvent
        {
            EventId = source.EventId,
            Kind = source.Kind,
            SourceKind = source.SourceKind,
            SourceSystem = source.SourceSystem,
            TimeSeconds = source.TimeSeconds,
            Strength = source.Strength,
            Confidence = source.Confidence,
            PreferredTargetKind = source.PreferredTargetKind,
            XNorm = source.XNorm,
            YNorm = source.YNorm,
            Reason = source.Reason,
            Tags = new List<string>(source.Tags ?? new List<string>())
        };
    }

    /// <summary>
    /// Pairs a candidate target with its computed score, and the winner is chosen by that score.
    /// </summary>
    private sealed record Candidate(MediaTargetEvidence Target, double Score);
}

/*
 * Tracks how steadily a target and its support graphs hold from one frame to the next, keyed by
 * event, target hash, revision and effect family, and turns each call into an immutable snapshot
 * with jitter scores, a smoothed tracking confidence, a quality grade, a failure reason and a
 * fallback mode. BuildSnapshot reads the stored State for its key, compares media time, target
 * centre and graph hashes with the previous call, classifies the result, then overwrites that
 * State with the current values. Each call is therefore judged against the one before it for the
 * same key. The snapshot clamps what it is given and builds salted hashes from a text fingerprint
 * of its fields, and the param writer copies those values into a dictionary of named doubles. A
 * separate mutable class holds similar per-target continuity fields and can reset them to their
 * defaults.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector
{
    internal static class HeroFxGraphV2TemporalContinuityEngine
    {
        /// <summary>
        /// One State per key from MakeKey, shared by every call in the process. Comparison ignores
        /// letter case, so keys that differ only in case share one State. Nothing in this class
        /// removes entries, so each distinct key keeps its State for as long as the process runs.
        /// </summary>
        private static readonly ConcurrentDictionary<string, State> States =
            new ConcurrentDictionary<string, State>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Throws only when bundle is null. The graphs and point lists may be null and then count
        /// as zero confidence and zero hash. Each call both reads and advances the State for its
        /// key, so calling twice with the same input gives two different snapshots.
        /// </summary>
        public static HeroFxGraphV2TemporalContinuitySnapshot BuildSnapshot(
            HeroFxGraphV2SupportMapBundle bundle,
            HeroFxGraphV2TargetScope scope,
            HeroFxGraphV2EffectFamily family,
            IReadOnlyList<HeroFxGraphV2SupportPoint> structure,
            HeroFxGraphV2EnergyPathGraph energy,
            HeroFxGraphV2MaterialReactionGraph material,
            HeroFxGraphV2DepthReliefGraph depth,
            IReadOnlyList<HeroFxGraphV2SupportPoint> contactEmitters,
            IReadOnlyList<HeroFxGraphV2SupportPoint> gazePath)
        {
            if (bundle == null) throw new ArgumentNullException(nameof(bundle));

            // The family is part of the key, so different effect families on the same target keep
            // separate histories.
            string key = MakeKey(bundle.EventId, bundle.TargetHash, bundle.TargetRevision, family);
            // The first call for a key gets a fresh State whose LastTime is NaN, which gives dt =
            // 0 on the next line.
            var state = States.GetOrAdd(key, _ => new State());
            // Non-finite times become 0 and negative times are clamped to 0.
            double t = double.IsFinite(bundle.MediaTimeSeconds) ? Math.Max(0, bundle.MediaTimeSeconds) : 0;
            // On the first sample dt is 0. A time that goes backwards, as after a seek to an
            // earlier point, is also clamped to 0.
            double dt = double.IsNaN(state.LastTime) ? 0 : Math.Max(0, t - state.LastTime);
            bool hasPrevious = state.Samples > 0;
            // The call counts as video only when there was a previous sample and the gap lies
            // strictly between 0.0001 s and 1.25 s. A gap of 1/30 s passes. A repeated time, a 2 s
            // jump or a first call fails and is treated as a still image.
            bool videoLike = hasPrevious && dt > 0.0001 && dt < 1.25;
            float dx = scope.CenterX - state.LastX;
            float dy = scope.CenterY - state.LastY;
            // The Euclidean move of the centre is scaled by 4.6 and clamped. A move from (0.5,
            // 0.5) to (0.55, 0.5) gives 0.05 × 4.6 = 0.23, and any move of about 0.22 or more
            // saturates at 1.
            float targetJitter = hasPrevious ? Clamp01((float)Math.Sqrt(dx * dx + dy * dy) * 4.6f) : 0f;
            // Velocity is the centre delta per second scaled by 0.08 and clamped to [-1, 1]. A
            // move of 0.05 in 1/30 s gives 1.5 × 0.08 = 0.12. Unlike the jitters, velocity is not
            // zeroed by the non-video branch below, so a 2 s gap still yields dx / 2 × 0.08.
            float velocityX = dt > 0.0001 ? ClampSigned((float)(dx / dt) * 0.08f) : 0f;
            float velocityY = dt > 0.0001 ? ClampSigned((float)(dy / dt) * 0.08f) : 0f;

            // A missing graph hashes as 0, which HashJitter treats as nothing to compare against.
            double routeHash = energy?.GraphHash ?? 0;
            double materialHash = material?.GraphHash ?? 0;
            double depthHash = depth?.GraphHash ?? 0;
            double emitterHash = BuildPointHash("emit", contactEmitters);
            double gazeHash = BuildPointHash("gaze", gazePath);
            // The combined hash goes into the snapshot only and is not stored in State, so it
            // plays no part in jitter on later calls.
            double bundleHash = BuildSupportHash(bundle, structure, energy, material, depth, emitterHash, gazeHash);

            // Each graph's jitter compares its hash with the one stored on the previous call and
            // raises the result when target movement is high or that graph's confidence is low.
            float routeJitter = HashJitter(hasPrevious, state.LastRouteHash, routeHash, targetJitter, energy?.Confidence ?? 0f);
            float materialJitter = HashJitter(hasPrevious, state.LastMaterialHash, materialHash, targetJitter, material?.Confidence ?? 0f);
            float depthJitter = HashJitter(hasPrevious, state.LastDepthHash, depthHash, targetJitter, depth?.Confidence ?? 0f);
            float emitterJitter = HashJitter(hasPrevious, state.LastEmitterHash, emitterHash, targetJitter, Average(contactEmitters));
            float gazeJitter = HashJitter(hasPrevious, state.LastGazeHash, gazeHash, targetJitter, Average(gazePath));

            // Non-video calls report zero jitter everywhere, so still images, first frames and
            // large time jumps never count as unstable.
            if (!videoLike)
            {
                routeJitter = materialJitter = depthJitter = emitterJitter = gazeJitter = 0f;
                targetJitter = 0f;
            }

            float structureScore = Average(structure);
            // The weights sum to 1.0, so with every input in [0, 1] this is a weighted mean.
            // Missing graphs and empty point lists pull it towards 0.
            float confidence = Clamp01(
                (energy?.Confidence ?? 0f) * 0.25f +
                (material?.Confidence ?? 0f) * 0.2f +
                (depth?.Confidence ?? 0f) * 0.22f +
                structureScore * 0.18f +
                Average(gazePath) * 0.15f);

            // Starts from 0.94, subtracts weighted jitters (target movement weighs most) and adds
            // up to 0.25 for content confidence. With no jitter and confidence 0.6 this gives 0.94
            // + 0.15 = 1.09, which is clamped to 1.
            float trackingConfidence = Clamp01(
                0.94f -
                targetJitter * 0.48f -
                routeJitter * 0.13f -
                materialJitter * 0.12f -
                depthJitter * 0.12f -
                emitterJitter * 0.08f -
                gazeJitter * 0.08f +
                confidence * 0.25f);

            // On video frames the value is smoothed as 32% of the previous confidence plus 68% of
            // the current one. A previous value of 0.82 and a current value of 0.5 give 0.2624 +
            // 0.34 ≈ 0.60. Non-video calls take the current value alone, dropping the history.
            trackingConfidence = Clamp01(
                state.LastConfidence * (videoLike ? 0.32f : 0f) +
                trackingConfidence * (videoLike ? 0.68f : 1f));

            // The failure reason must be resolved first, because both the quality and the fallback
            // depend on it.
            var reason = ResolveFailure(videoLike, family, trackingConfidence, targetJitter, routeJitter, materialJitter, depthJitter, emitterJitter, gazeJitter, energy, material, depth, contactEmitters, gazePath);
            var quality = ResolveQuality(videoLike, trackingConfidence, reason);
            var fallback = ResolveFallback(videoLike, family, reason, trackingConfidence);

            // These counters only grow for the lifetime of the key and include this call before
            // the snapshot copies them.
            if (fallback == HeroFxGraphV2TemporalFallbackMode.Reacquire) state.ReacquireCount++;
            if (fallback == HeroFxGraphV2TemporalFallbackMode.HoldLastStable) state.HoldFrameCount++;

            // The sample count passed is Samples + 1, so it counts this call, since State.Samples
            // is incremented only afterwards.
            var snapshot = new HeroFxGraphV2TemporalContinuitySnapshot(
                bundle.EventId,
                bundle.TargetHash,
                bundle.TargetRevision,
                family,
                videoLike,
                t,
                scope.CenterX,
                scope.CenterY,
                velocityX,
                velocityY,
                targetJitter,
                trackingConfidence,
                routeJitter,
                materialJitter,
                depthJitter,
                emitterJitter,
                gazeJitter,
                quality,
                reason,
                fallback,
                routeHash,
                materialHash,
                depthHash,
                emitterHash,
                gazeHash,
                bundleHash,
                state.Samples + 1,
                state.ReacquireCount,
                state.HoldFrameCount);

            // State is updated only after the snapshot is built, so every jitter above compares
            // this call with the previous one and not with itself.
            state.LastTime = t;
            state.LastX = scope.CenterX;
            state.LastY = scope.CenterY;
            state.LastRouteHash = routeHash;
            state.LastMaterialHash = materialHash;
            state.LastDepthHash = depthHash;
            state.LastEmitterHash = emitterHash;
            state.LastGazeHash = gazeHash;
            state.LastConfidence = trackingConfidence;
            state.Samples++;

            return snapshot;
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins. General checks come before family
        /// checks, and each family check applies only to its own family. A PowerSurge frame with
        /// confidence 0.3, target jitter 0.2 and a null energy graph returns RouteJitter.
        /// </summary>
        private static HeroFxGraphV2TemporalFailureReason ResolveFailure(
            bool videoLike,
            HeroFxGraphV2EffectFamily family,
            float confidence,
            float targetJitter,
            float routeJitter,
            float materialJitter,
            float depthJitter,
            float emitterJitter,
            float gazeJitter,
            HeroFxGraphV2EnergyPathGraph energy,
            HeroFxGraphV2MaterialReactionGraph material,
            HeroFxGraphV2DepthReliefGraph depth,
            IReadOnlyList<HeroFxGraphV2SupportPoint> contact,
            IReadOnlyList<HeroFxGraphV2SupportPoint> gaze)
        {
            // Every non-video call, including the first sample of any key, reports StaticImage.
            if (!videoLike) return HeroFxGraphV2TemporalFailureReason.StaticImage;
            // The 0.22 floor matches the one used in ResolveQuality and ResolveFallback.
            if (confidence < 0.22f) return HeroFxGraphV2TemporalFailureReason.ReacquireRequired;
            if (targetJitter > 0.55f) return HeroFxGraphV2TemporalFailureReason.TargetJitter;

            // A null energy graph counts as having no usable crawl.
            if (family == HeroFxGraphV2EffectFamily.PowerSurge &&
                (!(energy?.HasUsableCrawl == true) || routeJitter > 0.48f))
                return HeroFxGraphV2TemporalFailureReason.RouteJitter;

            if (family == HeroFxGraphV2EffectFamily.UnstableLight &&
                (!(material?.HasUsableMaterialReaction == true) || materialJitter > 0.48f))
                return HeroFxGraphV2TemporalFailureReason.MaterialJitter;

            if ((family == HeroFxGraphV2EffectFamily.OminousPulse || family == HeroFxGraphV2EffectFamily.RevealPulse) &&
                (!(depth?.HasUsableDepth == true) || depthJitter > 0.52f))
                return HeroFxGraphV2TemporalFailureReason.DepthJitter;

            // DustBurst needs at least one contact emitter.
            if (family == HeroFxGraphV2EffectFamily.DustBurst && (contact == null || contact.Count == 0 || emitterJitter > 0.5f))
                return HeroFxGraphV2TemporalFailureReason.EmitterJitter;

            // AttentionSweep needs at least two gaze points, and a null list counts as zero
            // points.
            if (family == HeroFxGraphV2EffectFamily.AttentionSweep && ((gaze?.Count ?? 0) < 2 || gazeJitter > 0.5f))
                return HeroFxGraphV2TemporalFailureReason.GazeJitter;

            return HeroFxGraphV2TemporalFailureReason.None;
        }

        /// <summary>
        /// Non-video calls are SingleFrameStable. With a failure, confidence of 0.5 or more gives
        /// Weak and anything less gives None. Without a failure, confidence of 0.78 or more gives
        /// Strong, 0.52 or more gives Stable, and anything lower gives Weak. For example, 0.6 with
        /// DepthJitter gives Weak, while 0.6 with no failure gives Stable.
        /// </summary>
        private static HeroFxGraphV2TemporalQuality ResolveQuality(bool videoLike, float confidence, HeroFxGraphV2TemporalFailureReason reason)
        {
            if (!videoLike) return HeroFxGraphV2TemporalQuality.SingleFrameStable;
            if (reason == HeroFxGraphV2TemporalFailureReason.ReacquireRequired || confidence < 0.22f) return HeroFxGraphV2TemporalQuality.None;
            if (reason != HeroFxGraphV2TemporalFailureReason.None) return confidence >= 0.5f ? HeroFxGraphV2TemporalQuality.Weak : HeroFxGraphV2TemporalQuality.None;
            if (confidence >= 0.78f) return HeroFxGraphV2TemporalQuality.Strong;
            if (confidence >= 0.52f) return HeroFxGraphV2TemporalQuality.Stable;
            return HeroFxGraphV2TemporalQuality.Weak;
        }

        /// <summary>
        /// No fallback applies for non-video calls or when there is no failure. A low confidence
        /// asks for reacquisition. PowerSurge and UnstableLight shrink to tiny safe output on any
        /// other failure, including TargetJitter. Other families hold the last stable result at
        /// confidence 0.42 or more and fade out below that. A DustBurst emitter failure at 0.5
        /// holds, and at 0.3 it fades.
        /// </summary>
        private static HeroFxGraphV2TemporalFallbackMode ResolveFallback(
            bool videoLike,
            HeroFxGraphV2EffectFamily family,
            HeroFxGraphV2TemporalFailureReason reason,
            float confidence)
        {
            if (!videoLike || reason == HeroFxGraphV2TemporalFailureReason.None || reason == HeroFxGraphV2TemporalFailureReason.StaticImage)
                return HeroFxGraphV2TemporalFallbackMode.None;
            if (reason == HeroFxGraphV2TemporalFailureReason.ReacquireRequired || confidence < 0.22f)
                return HeroFxGraphV2TemporalFallbackMode.Reacquire;
            if (family == HeroFxGraphV2EffectFamily.PowerSurge || family == HeroFxGraphV2EffectFamily.UnstableLight)
                return HeroFxGraphV2TemporalFallbackMode.TinySafeOutput;
            return confidence >= 0.42f ? HeroFxGraphV2TemporalFallbackMode.HoldLastStable : HeroFxGraphV2TemporalFallbackMode.FadeOut;
        }

        /// <summary>
        /// A hash of zero or below on either side means there is nothing to compare, which gives 0.
        /// Hashes that differ by less than 0.5 count as unchanged. With target jitter 0.2 and
        /// confidence 0.7, an unchanged hash gives 0.07 + 0.03 = 0.10 and a changed hash gives 0.26
        /// + 0.112 + 0.054 ≈ 0.43.
        /// </summary>
        private static float HashJitter(bool hasPrevious, double previous, double current, float targetJitter, float confidence)
        {
            if (!hasPrevious || previous <= 0 || current <= 0) return 0f;
            if (Math.Abs(previous - current) < 0.5) return Clamp01(targetJitter * 0.35f + (1f - confidence) * 0.1f);
            return Clamp01(0.26f + targetJitter * 0.56f + (1f - confidence) * 0.18f);
        }

        /// <summary>
        /// Null identifiers become empty strings, and the family is written as its integer value
        /// with invariant formatting, so the key does not depend on locale or on enum names.
        /// </summary>
        private static string MakeKey(string eventId, string targetHash, int targetRevision, HeroFxGraphV2EffectFamily family)
        {
            return string.Join(
                "|",
                eventId ?? string.Empty,
                targetHash ?? string.Empty,
                targetRevision.ToString(CultureInfo.InvariantCulture),
                ((int)family).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The prefix keeps lists with equal points apart, and point order changes the hash. A null
        /// list hashes the same as an empty one.
        /// </summary>
        private static double BuildPointHash(string prefix, IReadOnlyList<HeroFxGraphV2SupportPoint> points)
        {
            return HeroFxGraphV2SupportBundleSnapshot.StableHash(
                prefix + "|" + string.Join("|", (points ?? Array.Empty<HeroFxGraphV2SupportPoint>()).Select(p => p.Fingerprint())));
        }

        /// <summary>
        /// Hashes are written with the "0" format and map confidence with four decimals, all in
        /// invariant culture. Differences finer than that rounding do not change the result, and
        /// the locale never does.
        /// </summary>
        private static double BuildSupportHash(
            HeroFxGraphV2SupportMapBundle bundle,
            IReadOnlyList<HeroFxGraphV2SupportPoint> structure,
            HeroFxGraphV2EnergyPathGraph energy,
            HeroFxGraphV2MaterialReactionGraph material,
            HeroFxGraphV2DepthReliefGraph depth,
            double emitterHash,
            double gazeHash)
        {
            var summary = bundle.ToSummary();
            var culture = CultureInfo.InvariantCulture;
            string text = string.Join(
                "|",
                "temporal-support",
                bundle.EventId,
                bundle.TargetHash,
                bundle.TargetRevision.ToString(culture),
                summary.MapConfidence.ToString("0.0000", culture),
                BuildPointHash("structure", structure).ToString("0", culture),
                (energy?.GraphHash ?? 0).ToString("0", culture),
                (material?.GraphHash ?? 0).ToString("0", culture),
                (depth?.GraphHash ?? 0).ToString("0", culture),
                emitterHash.ToString("0", culture),
                gazeHash.ToString("0", culture));

            return HeroFxGraphV2SupportBundleSnapshot.StableHash(text);
        }

        /// <summary>
        /// A null or empty list gives 0. Otherwise the mean score is clamped to [0, 1].
        /// </summary>
        private static float Average(IReadOnlyList<HeroFxGraphV2SupportPoint> points)
        {
            return points != null && points.Count > 0 ? Clamp01(points.Average(p => p.Score)) : 0f;
        }

        /// <summary>
        /// NaN and infinities become 0, not the nearest bound.
        /// </summary>
        private static float Clamp01(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, Math.Min(1f, value));
        }

        private static float ClampSigned(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(-1f, Math.Min(1f, value));
        }

        /// <summary>
        /// Mutable history for one key, read at the start of BuildSnapshot and overwritten at its
        /// end. Its defaults put the centre at 0.5, 0.5 and mark the time as NaN to mean no sample
        /// yet.
        /// </summary>
        private sealed class State
        {
            public double LastTime = double.NaN;
            public float LastX = 0.5f;
            public float LastY = 0.5f;
            public double LastRouteHash;
            public double LastMaterialHash;
            public double LastDepthHash;
            public double LastEmitterHash;
            public double LastGazeHash;
            public float LastConfidence = 0.82f;
            public int Samples;
            public int ReacquireCount;
            public int HoldFrameCount;
        }
    }

    /// <summary>
    /// Immutable result of one continuity step. The constructor normalises every numeric input, so
    /// values from any caller land in the documented ranges.
    /// </summary>
    internal sealed class HeroFxGraphV2TemporalContinuitySnapshot
    {
        public HeroFxGraphV2TemporalContinuitySnapshot(
            string eventId,
            string targetHash,
            int targetRevision,
            HeroFxGraphV2EffectFamily family,
            bool isVideoLike,
            double mediaTimeSeconds,
            float targetCenterX,
            float targetCenterY,
            float velocityX,
            float velocityY,
            float targetJitter,
            float trackingConfidence,
            float routeJitter,
            float materialJitter,
            float depthJitter,
            float emitterJitter,
            float gazeJitter,
            HeroFxGraphV2TemporalQuality quality,
            HeroFxGraphV2TemporalFailureReason failureReason,
            HeroFxGraphV2TemporalFallbackMode fallbackMode,
            double routeHash,
            double materialHash,
            double depthHash,
            double emitterHash,
            double gazeHash,
            double supportBundleHash,
            int sampleCount,
            int reacquireCount,
            int holdFrameCount)
        {
            // Null identifiers become empty strings, which the fingerprint and debug output rely
            // on.
            EventId = eventId ?? string.Empty;
            TargetHash = targetHash ?? string.Empty;
            TargetRevision = targetRevision;
            Family = family;
            IsVideoLike = isVideoLike;
            MediaTimeSeconds = double.IsFinite(mediaTimeSeconds) ? Math.Max(0, mediaTimeSeconds) : 0;
            TargetCenterX = Clamp01(targetCenterX);
            TargetCenterY = Clamp01(targetCenterY);
            VelocityX = ClampSigned(velocityX);
            VelocityY = ClampSigned(velocityY);
            TargetJitter = Clamp01(targetJitter);
            TrackingConfidence = Clamp01(trackingConfidence);
            RouteJitter = Clamp01(routeJitter);
            MaterialJitter = Clamp01(materialJitter);
            DepthJitter = Clamp01(depthJitter);
            EmitterJitter = Clamp01(emitterJitter);
            GazeJitter = Clamp01(gazeJitter);
            Quality = quality;
            FailureReason = failureReason;
            FallbackMode = fallbackMode;
            RouteHash = routeHash;
            MaterialHash = materialHash;
            DepthHash = depthHash;
            EmitterHash = emitterHash;
            GazeHash = gazeHash;
            SupportBundleHash = supportBundleHash;
            SampleCount = Math.Max(0, sampleCount);
            ReacquireCount = Math.Max(0, reacquireCount);
            HoldFrameCount = Math.Max(0, holdFrameCount);

            // These lines must run after every property is set, because Fingerprint reads them.
            // Each derived hash uses its own salt, and the per-graph variants also append that
            // graph's raw hash, which the fingerprint otherwise leaves out. SnapshotHash folds in
            // the temporal route, material and depth hashes but not the emitter or gaze ones.
            TemporalSupportBundleHash = StableHash(Fingerprint("support"));
            TemporalRouteHash = StableHash(Fingerprint("route") + "|" + RouteHash.ToString("0", CultureInfo.InvariantCulture));
            TemporalMaterialHash = StableHash(Fingerprint("material") + "|" + MaterialHash.ToString("0", CultureInfo.InvariantCulture));
            TemporalDepthHash = StableHash(Fingerprint("depth") + "|" + DepthHash.ToString("0", CultureInfo.InvariantCulture));
            TemporalEmitterHash = StableHash(Fingerprint("emitter") + "|" + EmitterHash.ToString("0", CultureInfo.InvariantCulture));
            TemporalGazeHash = StableHash(Fingerprint("gaze") + "|" + GazeHash.ToString("0", CultureInfo.InvariantCulture));
            SnapshotHash = StableHash(Fingerprint("snapshot") + "|" + TemporalRouteHash.ToString("0", CultureInfo.InvariantCulture) + "|" + TemporalMaterialHash.ToString("0", CultureInfo.InvariantCulture) + "|" + TemporalDepthHash.ToString("0", CultureInfo.InvariantCulture));
        }

        public string EventId { get; }
        public string TargetHash { get; }
        public int TargetRevision { get; }
        public HeroFxGraphV2EffectFamily Family { get; }
        public bool IsVideoLike { get; }
        public double MediaTimeSeconds { get; }
        public float TargetCenterX { get; }
        public float TargetCenterY { get; }
        public float VelocityX { get; }
        public float VelocityY { get; }
        public float TargetJitter { get; }
        public float TrackingConfidence { get; }
        public float RouteJitter { get; }
        public float MaterialJitter { get; }
        public float DepthJitter { get; }
        public float EmitterJitter { get; }
        public float GazeJitter { get; }
        public HeroFxGraphV2TemporalQuality Quality { get; }
        public HeroFxGraphV2TemporalFailureReason FailureReason { get; }
        public HeroFxGraphV2TemporalFallbackMode FallbackMode { get; }
        public double RouteHash { get; }
        public double MaterialHash { get; }
        public double DepthHash { get; }
        public double EmitterHash { get; }
        public double GazeHash { get; }
        public double SupportBundleHash { get; }
        public double TemporalSupportBundleHash { get; }
        public double TemporalRouteHash { get; }
        public double TemporalMaterialHash { get; }
        public double TemporalDepthHash { get; }
        public double TemporalEmitterHash { get; }
        public double TemporalGazeHash { get; }
        public double SnapshotHash { get; }
        public int SampleCount { get; }
        public int ReacquireCount { get; }
        public int HoldFrameCount { get; }
        /// <summary>
        /// Weak and None are untrusted. SingleFrameStable counts as trusted, so every non-video
        /// snapshot is trusted.
        /// </summary>
        public bool IsTrusted =>
            Quality == HeroFxGraphV2TemporalQuality.SingleFrameStable ||
            Quality == HeroFxGraphV2TemporalQuality.Stable ||
            Quality == HeroFxGraphV2TemporalQuality.Strong;
        public bool NeedsFallback => FallbackMode != HeroFxGraphV2TemporalFallbackMode.None;
        public bool RouteJitterRisk => RouteJitter > 0.46f;
        public bool MaterialJitterRisk => MaterialJitter > 0.46f;
        public bool DepthJitterRisk => DepthJitter > 0.46f;
        public bool EmitterJitterRisk => EmitterJitter > 0.46f;
        public bool GazeJitterRisk => GazeJitter > 0.46f;
        /// <summary>
        /// Target jitter triggers risk from 0.38, which is lower than the 0.46 threshold used for
        /// each graph jitter.
        /// </summary>
        public bool AnyJitterRisk => TargetJitter > 0.38f || RouteJitterRisk || MaterialJitterRisk || DepthJitterRisk || EmitterJitterRisk || GazeJitterRisk;

        /// <summary>
        /// Builds the JSON by hand. The string fields pass through Escape, enums are written by
        /// name, and numbers use invariant culture with four decimals for scores and whole numbers
        /// for hashes.
        /// </summary>
        public string ToDebugJson()
        {
            var culture = CultureInfo.InvariantCulture;
            return
                "{\n" +
                "  \"eventId\": \"" + Escape(EventId) + "\",\n" +
                "  \"targetHash\": \"" + Escape(TargetHash) + "\",\n" +
                "  \"targetRevision\": " + TargetRevision + ",\n" +
                "  \"family\": \"" + Family + "\",\n" +
                "  \"isVideoLike\": " + (IsVideoLike ? "true" : "false") + ",\n" +
                "  \"quality\": \"" + Quality + "\",\n" +
                "  \"failureReason\": \"" + FailureReason + "\",\n" +
                "  \"fallbackMode\": \"" + FallbackMode + "\",\n" +
                "  \"trackingConfidence\": " + TrackingConfidence.ToString("0.0000", culture) + ",\n" +
                "  \"targetJitter\": " + TargetJitter.ToString("0.0000", culture) + ",\n" +
                "  \"routeJitter\": " + RouteJitter.ToString("0.0000", culture) + ",\n" +
                "  \"materialJitter\": " + MaterialJitter.ToString("0.0000", culture) + ",\n" +
                "  \"depthJitter\": " + DepthJitter.ToString("0.0000", culture) + ",\n" +
                "  \"emitterJitter\": " + EmitterJitter.ToString("0.0000", culture) + ",\n" +
                "  \"gazeJitter\": " + GazeJitter.ToString("0.0000", culture) + ",\n" +
                "  \"velocityX\": " + VelocityX.ToString("0.0000", culture) + ",\n" +
                "  \"velocityY\": " + VelocityY.ToString("0.0000", culture) + ",\n" +
                "  \"snapshotHash\": " + SnapshotHash.ToString("0", culture) + ",\n" +
                "  \"temporalRouteHash\": " + TemporalRouteHash.ToString("0", culture) + ",\n" +
                "  \"temporalMaterialHash\": " + TemporalMaterialHash.ToString("0", culture) + ",\n" +
                "  \"temporalDepthHash\": " + TemporalDepthHash.ToString("0", culture) + ",\n" +
                "  \"temporalEmitterHash\": " + TemporalEmitterHash.ToString("0", culture) + ",\n" +
                "  \"temporalGazeHash\": " + TemporalGazeHash.ToString("0", culture) + "\n" +
                "}\n";
        }

        /// <summary>
        /// Media time is written to three decimals and the other scores to four, so hashes stay the
        /// same under smaller float differences. Only target jitter is included, not the per-graph
        /// jitters.
        /// </summary>
        private string Fingerprint(string salt)
        {
            var culture = CultureInfo.InvariantCulture;
            return string.Join(
                "|",
                salt,
                EventId,
                TargetHash,
                TargetRevision.ToString(culture),
                ((int)Family).ToString(culture),
                IsVideoLike ? "video" : "image",
                MediaTimeSeconds.ToString("0.000", culture),
                TargetCenterX.ToString("0.0000", culture),
                TargetCenterY.ToString("0.0000", culture),
                VelocityX.ToString("0.0000", culture),
                VelocityY.ToString("0.0000", culture),
                TargetJitter.ToString("0.0000", culture),
                TrackingConfidence.ToString("0.0000", culture),
                ((int)Quality).ToString(culture),
                ((int)FailureReason).ToString(culture),
                ((int)FallbackMode).ToString(culture),
                SampleCount.ToString(culture),
                ReacquireCount.ToString(culture),
                HoldFrameCount.ToString(culture),
                SupportBundleHash.ToString("0", culture));
        }

        /// <summary>
        /// Escapes only backslashes and double quotes, doubling backslashes first so the added
        /// escape characters are not escaped again.
        /// </summary>
        private static string Escape(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static double StableHash(string text)
        {
            return HeroFxGraphV2SupportBundleSnapshot.StableHash(text);
        }

        private static float Clamp01(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, Math.Min(1f, value));
        }

        private static float ClampSigned(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(-1f, Math.Min(1f, value));
        }
    }

    /// <summary>
    /// Publishes a snapshot as named doubles in a shared parameter dictionary, overwriting any
    /// values already stored under these keys.
    /// </summary>
    internal static class HeroFxGraphV2TemporalContinuityParamWriter
    {
        public static void Write(Dictionary<string, double> values, HeroFxGraphV2TemporalContinuitySnapshot temporal)
        {
            // If either argument is null, nothing is written and the dictionary is left as it was.
            if (values == null || temporal == null) return;

            // These marker entries are always 1 whenever a snapshot is written.
            values["sdHeroFxTemporalContinuityV2"] = 1;
            values["sdHeroFxTemporalSnapshotHash"] = temporal.SnapshotHash;
            values["sdHeroFxTemporalSupportBundleHash"] = temporal.TemporalSupportBundleHash;
            values["sdHeroFxTemporalRouteHash"] = temporal.TemporalRouteHash;
            values["sdHeroFxTemporalMaterialHash"] = temporal.TemporalMaterialHash;
            values["sdHeroFxTemporalDepthHash"] = temporal.TemporalDepthHash;
            values["sdHeroFxTemporalEmitterHash"] = temporal.TemporalEmitterHash;
            values["sdHeroFxTemporalGazeHash"] = temporal.TemporalGazeHash;
            values["sdHeroFxTemporalIsVideoLike"] = temporal.IsVideoLike ? 1 : 0;
            // Enums are stored as their numeric values, so reordering the enum members changes
            // what readers of these keys see.
            values["sdHeroFxTemporalQuality"] = (double)temporal.Quality;
            values["sdHeroFxTemporalFailureReason"] = (double)temporal.FailureReason;
            values["sdHeroFxTemporalFallbackMode"] = (double)temporal.FallbackMode;
            values["sdHeroFxTemporalTrackingConfidence"] = temporal.TrackingConfidence;
            values["sdHeroFxTemporalTargetJitter"] = temporal.TargetJitter;
            values["sdHeroFxTemporalRouteJitter"] = temporal.RouteJitter;
            values["sdHeroFxTemporalMaterialJitter"] = temporal.MaterialJitter;
            values["sdHeroFxTemporalDepthJitter"] = temporal.DepthJitter;
            values["sdHeroFxTemporalEmitterJitter"] = temporal.EmitterJitter;
            values["sdHeroFxTemporalGazeJitter"] = temporal.GazeJitter;
            values["sdHeroFxTemporalVelocityX"] = temporal.VelocityX;
            values["sdHeroFxTemporalVelocityY"] = temporal.VelocityY;
            values["sdHeroFxTemporalSampleCount"] = temporal.SampleCount;
            values["sdHeroFxTemporalReacquireCount"] = temporal.ReacquireCount;
            values["sdHeroFxTemporalHoldFrameCount"] = temporal.HoldFrameCount;
            values["sdHeroFxTemporalContinuityTrusted"] = temporal.IsTrusted ? 1 : 0;
            // Risk is flagged when any jitter crosses its threshold or the quality is not trusted.
            values["sdHeroFxTemporalContinuityRisk"] = temporal.AnyJitterRisk || !temporal.IsTrusted ? 1 : 0;
            values["sdHeroFxTemporalNeedsFallback"] = temporal.NeedsFallback ? 1 : 0;
            values["sdHeroFxTemporalHoldLastStable"] = temporal.FallbackMode == HeroFxGraphV2TemporalFallbackMode.HoldLastStable ? 1 : 0;
            values["sdHeroFxTemporalFadeOut"] = temporal.FallbackMode == HeroFxGraphV2TemporalFallbackMode.FadeOut ? 1 : 0;
            values["sdHeroFxTemporalTinySafeOutput"] = temporal.FallbackMode == HeroFxGraphV2TemporalFallbackMode.TinySafeOutput ? 1 : 0;
            values["sdHeroFxTemporalReacquire"] = temporal.FallbackMode == HeroFxGraphV2TemporalFallbackMode.Reacquire ? 1 : 0;
            values["sdHeroFxPreviewFinalTemporalMatched"] = 1;
            values["sdVideoStabilityGate"] = 1;
            values["sdVideoTemporalContinuityCoreV2"] = 1;
            // Keeps the larger of the existing value and the tracking confidence, with a missing
            // or non-finite existing value read as 0. An existing 0.7 and a confidence of 0.55
            // leave 0.7.
            values["sdSupportTemporalField"] = Math.Max(Read(values, "sdSupportTemporalField", 0), temporal.TrackingConfidence);
        }

        /// <summary>
        /// Returns the fallback when the key is absent or holds NaN or an infinity.
        /// </summary>
        private static double Read(Dictionary<string, double> values, string key, double fallback)
        {
            double value;
            return values.TryGetValue(key, out value) && double.IsFinite(value) ? value : fallback;
        }
    }

    /// <summary>
    /// Mutable per-target continuity record whose property initialisers and Reset must agree on the
    /// starting values.
    /// </summary>
    internal sealed class HeroFxGraphV2VideoContinuityState
    {
        public string EventId { get; set; } = string.Empty;
        public string TargetHash { get; set; } = string.Empty;
        public int TargetRevision { get; set; }
        /// <summary>
        /// NaN marks that no map time has been recorded yet.
        /// </summary>
        public double LastMapTimeSeconds { get; set; } = double.NaN;
        public float LastCenterX { get; set; } = 0.5f;
        public float LastCenterY { get; set; } = 0.5f;
        public float VelocityX { get; set; }
        public float VelocityY { get; set; }
        public float LastJitter { get; set; }
        public float Stability { get; set; } = 0.72f;
        public int RefreshCount { get; set; }
        public int JitterDampCount { get; set; }
        public int LostCount { get; set; }
        public int ReacquireCount { get; set; }
        public double LastRouteHash { get; set; }
        public double LastMaterialHash { get; set; }
        public double LastDepthHash { get; set; }
        public double LastEmitterHash { get; set; }
        public double LastGazeHash { get; set; }
        public double LastTemporalSnapshotHash { get; set; }

        /// <summary>
        /// Rebinds the record to a new event, target and revision, and returns every other property
        /// to its initialiser value. Null identifiers become empty strings.
        /// </summary>
        public void Reset(string eventId, string targetHash, int targetRevision)
        {
            EventId = eventId ?? string.Empty;
            TargetHash = targetHash ?? string.Empty;
            TargetRevision = targetRevision;
            LastMapTimeSeconds = double.NaN;
            LastCenterX = 0.5f;
            LastCenterY = 0.5f;
            VelocityX = 0;
            VelocityY = 0;
            LastJitter = 0;
            Stability = 0.72f;
            RefreshCount = 0;
            JitterDampCount = 0;
            LostCount = 0;
            ReacquireCount = 0;
            LastRouteHash = 0;
            LastMaterialHash = 0;
            LastDepthHash = 0;
            LastEmitterHash = 0;
            LastGazeHash = 0;
            LastTemporalSnapshotHash = 0;
        }
    }
}

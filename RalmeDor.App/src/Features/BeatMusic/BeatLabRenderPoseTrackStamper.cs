/*
 * Attaches a sampled pose track and a movement anchor to a local effect event, so trail, step,
 * hand and shockwave style effects can follow a performer. TryStamp first checks the event, then
 * fetches a track through TryGetTrack. TryGetTrack looks in its own cache, then the builder's
 * render cache, then the last good model-backed track, and builds synchronously only when an
 * environment variable allows it. TryStamp then works out a bound part and a target id from the
 * event's text, samples the track across the event window, and writes the samples into the event's
 * parameter and projection dictionaries. The middle sample becomes the anchor. The cache and the
 * last-good fields are static, shared by all callers, and used under the Sync lock.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using RalmeDor.App.Features.BeatMusic.BeatFxPro;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.BeatMusic
{
    internal static class BeatLabRenderPoseTrackStamper
    {
        /// <summary>
        /// Number of evenly spaced times BuildSamples tries. Per-sample keys use two-digit indices,
        /// so any count up to 100 keeps key names unique.
        /// </summary>
        private const int SampleCount = 32;
        /// <summary>
        /// TryGetTrack builds a track on the calling thread only when this variable reads "1",
        /// "true" or "yes", ignoring case.
        /// </summary>
        private const string SynchronousBuildEnvVar = "OBVOVO_ALLOW_RENDER_POSE_TRACK_BUILD";
        private const int PoseCacheMaxEntries = 8;
        /// <summary>
        /// Held for the whole of TryGetTrack, so a synchronous build blocks every other caller
        /// until it finishes.
        /// </summary>
        private static readonly object Sync = new();
        /// <summary>
        /// Keys are full paths compared without case, so the same file reached through different
        /// casing shares one entry.
        /// </summary>
        private static readonly Dictionary<string, BeatLabTargetTrack> Cache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Newest non-empty, model-backed track from any path. It is handed out when nothing exists
        /// for the requested path and building is disabled.
        /// </summary>
        private static BeatLabTargetTrack LastGoodModelBackedTrack;
        private static string LastGoodModelBackedTrackSource = string.Empty;
        private static readonly ILogger Log = Serilog.Log.ForContext(typeof(BeatLabRenderPoseTrackStamper));

        /// <summary>
        /// Returns false without touching local when an input is null, the event is not user-owned,
        /// the effect text matches no tracked family, no usable track exists, the target id is
        /// blank, or fewer than two samples resolve. Returns true only after every stamp has been
        /// written.
        /// </summary>
        public static bool TryStamp(
            SceneDirectorLocalEffectEvent local,
            BeatFxProEvent beatEvent,
            BeatFxDanceTargetParams target,
            string preferredVideoPath,
            double startSeconds,
            double endSeconds)
        {
            if (local == null || beatEvent == null || target == null) return false;
            if (!beatEvent.IsUserOwned || !NeedsEffectGradeAnchorTrack(beatEvent)) return false;

            // A cache hit returns true even for a track with no samples, so the sample count is
            // checked here as well.
            if (!TryGetTrack(preferredVideoPath, out BeatLabTargetTrack track) || track == null || track.Samples.Count == 0)
            {
                return false;
            }

            // The bound part is resolved first because ResolveTargetId reads it as part of its
            // source text.
            string effectiveBoundPart = ResolveBoundPart(beatEvent, target.Region);
            string targetId = ResolveTargetId(beatEvent, target.Region, beatEvent.UserTargetRegion, effectiveBoundPart);
            if (string.IsNullOrWhiteSpace(targetId)) return false;

            List<PoseSample> samples = BuildSamples(track, targetId, startSeconds, endSeconds);
            // BuildSamples skips times with no resolvable point, and a path needs at least two
            // points.
            if (samples.Count < 2) return false;

            Write(local, "BeatFxRenderPoseTrackEnabled", 1);
            Write(local, "BeatFxPoseTrackSampleCount", samples.Count);
            Write(local, "BeatFxPoseTrackPathPoints", samples.Count);
            Write(local, "BeatFxPoseTrackModelBacked", track.ModelBacked ? 1 : 0);
            Write(local, "BeatFxAnchorTrackV25", 1);
            // These stamps clamp the raw window: start is at least 0 and end is at least the raw
            // start. For start 2 and end 1, both come out as 0 and 2. BuildSamples uses its own
            // wider window.
            Write(local, "BeatFxPoseTrackEventStart", Math.Max(0.0, startSeconds));
            Write(local, "BeatFxPoseTrackEventEnd", Math.Max(startSeconds, endSeconds));
            // Only raises the existing confidence. Index Count/2 is the middle sample: 16 of 32,
            // or 1 of 3.
            Write(local, "BeatFxBindingConfidence", Math.Max(Read(local, "BeatFxBindingConfidence"), samples[samples.Count / 2].Point.Confidence));

            // Indices run over the compacted list. When times were skipped, index 05 is the sixth
            // resolved sample, not the sixth evenly spaced time.
            for (int i = 0; i < samples.Count; i++)
            {
                PoseSample sample = samples[i];
                string key = i.ToString("00");
                BeatLabTargetPoint p = sample.Point;
                Write(local, "BeatFxPoseTrackT" + key, sample.TimeSeconds);
                Write(local, "BeatFxPoseTrackX" + key, p.X);
                Write(local, "BeatFxPoseTrackY" + key, p.Y);
                Write(local, "BeatFxPoseTrackC" + key, p.Confidence);
                Write(local, "BeatFxPoseTrackVx" + key, p.VelocityX);
                Write(local, "BeatFxPoseTrackVy" + key, p.VelocityY);
                Write(local, "BeatFxPoseTrackAx" + key, p.AccelerationX);
                Write(local, "BeatFxPoseTrackAy" + key, p.AccelerationY);
                Write(local, "BeatFxPoseTrackMotion" + key, p.MotionEnergy);
                Write(local, "BeatFxPoseTrackImpact" + key, p.Impact);
            }

            // Uses the same middle sample as the binding confidence above.
            BeatLabTargetPoint anchorPoint = samples[samples.Count / 2].Point;
            local.NumericParams["centerX"] = anchorPoint.X;
            local.NumericParams["centerY"] = anchorPoint.Y;
            // paramF and paramG go into NumericParams only; the other anchor values below are also
            // copied into projection metadata.
            local.NumericParams["paramF"] = anchorPoint.X;
            local.NumericParams["paramG"] = anchorPoint.Y;
            local.NumericParams["BeatFxAnchorX"] = anchorPoint.X;
            local.NumericParams["BeatFxAnchorY"] = anchorPoint.Y;
            // Forced to 1 for shockwave body slams. Otherwise the current value is rewritten, and
            // it becomes 0 when the key is absent from both dictionaries.
            local.NumericParams["BeatFxAnchorShockwaveV1"] = IsAnchorShockwaveBodySlam(beatEvent) ? 1 : Read(local, "BeatFxAnchorShockwaveV1");
            if (IsAnchorShockwaveBodySlam(beatEvent))
            {
                // Must run after the anchor is chosen, because it moves local.TargetBinding onto
                // the anchor.
                RebindManualShockwaveVisibleScope(local, beatEvent, effectiveBoundPart, targetId, anchorPoint);
            }
            // Raised, never lowered, by the anchor's confidence.
            local.NumericParams["BeatFxTrailConfidence"] = Math.Max(Read(local, "BeatFxTrailConfidence"), anchorPoint.Confidence);
            local.ProjectionNumericMetadata["centerX"] = anchorPoint.X;
            local.ProjectionNumericMetadata["centerY"] = anchorPoint.Y;
            local.ProjectionNumericMetadata["BeatFxAnchorX"] = anchorPoint.X;
            local.ProjectionNumericMetadata["BeatFxAnchorY"] = anchorPoint.Y;
            local.ProjectionNumericMetadata["BeatFxAnchorShockwaveV1"] = local.NumericParams["BeatFxAnchorShockwaveV1"];
            local.ProjectionNumericMetadata["BeatFxTrailConfidence"] = local.NumericParams["BeatFxTrailConfidence"];
            local.ProjectionStringMetadata["BeatFxBoundPart"] = effectiveBoundPart;
            // A blank tag on the anchor falls back to a default derived from the target id.
            string eventTag = string.IsNullOrWhiteSpace(anchorPoint.EventTag) ? ResolveDefaultEvent(targetId) : anchorPoint.EventTag;
            local.StringParams["BeatFxBoundPart"] = effectiveBoundPart;
            local.StringParams["BeatFxRenderPoseTrackBoundPart"] = effectiveBoundPart;
            local.StringParams["BeatFxRenderPoseTrackTarget"] = targetId;
            // Reports the ModelBacked flag of whichever track was used, which can be the last good
            // track from another path.
            local.StringParams["BeatFxRenderPoseTrackSource"] = track.ModelBacked ? "Pose" : "Fallback";
            local.StringParams["BeatFxRenderPoseTrackEvent"] = eventTag;
            local.ProjectionStringMetadata["BeatFxRenderPoseTrackBoundPart"] = effectiveBoundPart;
            local.ProjectionStringMetadata["BeatFxRenderPoseTrackTarget"] = targetId;
            local.ProjectionStringMetadata["BeatFxRenderPoseTrackSource"] = track.ModelBacked ? "Pose" : "Fallback";
            local.ProjectionStringMetadata["BeatFxRenderPoseTrackEvent"] = eventTag;
            local.ProjectionNumericMetadata["BeatFxRenderPoseTrackMotion"] = anchorPoint.MotionEnergy;
            local.ProjectionNumericMetadata["BeatFxRenderPoseTrackImpact"] = anchorPoint.Impact;
            local.ProjectionNumericMetadata["BeatFxRenderPoseTrackVelocityX"] = anchorPoint.VelocityX;
            local.ProjectionNumericMetadata["BeatFxRenderPoseTrackVelocityY"] = anchorPoint.VelocityY;
            Write(local, "gpuMotionAnchorConfidence", anchorPoint.Confidence);
            // Two fixed levels: 12 or more resolved samples give 0.78, so a full 32 or exactly 12
            // give 0.78, while 11 give 0.42.
            Write(local, "gpuMotionAnchorTrackingQuality", samples.Count >= 12 ? 0.78 : 0.42);
            Write(local, "gpuMotionAnchorMotionEnergy", anchorPoint.MotionEnergy);
            Write(local, "gpuMotionAnchorVelocityX", anchorPoint.VelocityX);
            Write(local, "gpuMotionAnchorVelocityY", anchorPoint.VelocityY);
            Write(local, "gpuMotionAnchorBeatPro", 1);
            Write(local, "motionFxPathPoints", samples.Count);
            // Floors of 0.30 for path confidence, and of 0.16 for core targets or 0.08 for others
            // for path energy, so a still anchor still yields a visible path.
            Write(local, "motionFxPathConfidence", Math.Max(anchorPoint.Confidence, 0.30));
            Write(local, "motionFxPathEnergy", Math.Max(anchorPoint.MotionEnergy, IsCoreTarget(targetId) ? 0.16 : 0.08));
            Log.Information("[BEATFX_RENDER_POSE_TRACK_V25_STAMPED] Effect={Effect} Target={Target} BoundPart={BoundPart} Strength={Strength} PathPoints={PathPoints} TrackSource={TrackSource} ModelBacked={ModelBacked} Event={Event} Motion={Motion:F3} Velocity=({VelocityX:F3},{VelocityY:F3}) Confidence={Confidence:F3} Impact={Impact:F3} Start={Start:F3} End={End:F3}",
                beatEvent.EffectId,
                targetId,
                effectiveBoundPart,
                beatEvent.UserStrengthLabel,
                samples.Count,
                track.ModelBacked ? "Pose" : "Fallback",
                track.ModelBacked,
                eventTag,
                anchorPoint.MotionEnergy,
                anchorPoint.VelocityX,
                anchorPoint.VelocityY,
                anchorPoint.Confidence,
                anchorPoint.Impact,
                startSeconds,
                endSeconds);

            if (IsAnchorShockwaveBodySlam(beatEvent))
            {
                // The sample just before the middle. With two samples, Count/2 - 1 is 0, and
                // Math.Max guards against a negative index.
                BeatLabTargetPoint tail = samples[Math.Max(0, samples.Count / 2 - 1)].Point;
                Log.Information("[BEATLAB_ANCHOR_SHOCKWAVE_V1_POSE_UPTAKE] Effect={Effect} Target={Target} Anchor=({AnchorX:F3},{AnchorY:F3}) Tail=({TailX:F3},{TailY:F3}) Samples={Samples} ModelBacked={ModelBacked} LocalOnly=true",
                    beatEvent.EffectId, targetId, anchorPoint.X, anchorPoint.Y, tail.X, tail.Y, samples.Count, track.ModelBacked);
            }
            return true;
        }

        /// <summary>
        /// Moves the event's target binding onto the pose anchor as a person-scoped focus circle.
        /// The radius comes from the explicit shockwave radius, then the previous binding's radius,
        /// then the "radius" parameter, then 0.105. It is clamped to 0.070..0.180, so 0.3 becomes
        /// 0.18.
        /// </summary>
        private static void RebindManualShockwaveVisibleScope(
            SceneDirectorLocalEffectEvent local,
            BeatFxProEvent beatEvent,
            string boundPart,
            string targetId,
            BeatLabTargetPoint anchor)
        {
            SceneDirectorTargetBinding previous = local.TargetBinding;
            double radius = Read(local, "BeatFxAnchorShockwaveRadius");
            if (radius <= 0.0)
            {
                radius = previous != null && previous.RadiusNorm > 0.0 ? previous.RadiusNorm : Read(local, "radius");
            }
            radius = Math.Clamp(radius <= 0.0 ? 0.105 : radius, 0.070, 0.180);
            // The search radius keeps the previous binding's value if positive, else
            // max(radius*1.45, 0.11). For radius 0.105 that is 0.152; for 0.07 it is 0.11.
            double searchRadius = previous != null && previous.SearchRadiusNorm > 0.0
                ? previous.SearchRadiusNorm
                : Math.Max(radius * 1.45, 0.11);

            // An existing binding is changed in place. That is why its radius and search radius
            // are read before any field is overwritten.
            SceneDirectorTargetBinding rebound = previous ?? new SceneDirectorTargetBinding();
            rebound.Kind = SceneDirectorTargetKind.Person;
            rebound.XNorm = Math.Clamp(anchor.X, 0.0, 1.0);
            rebound.YNorm = Math.Clamp(anchor.Y, 0.0, 1.0);
            // Zero width and height leave the radius as the only extent set here.
            rebound.WidthNorm = 0.0;
            rebound.HeightNorm = 0.0;
            rebound.RadiusNorm = radius;
            // The search radius never drops below the visible radius and never goes above 0.26.
            rebound.SearchRadiusNorm = Math.Clamp(searchRadius, radius, 0.26);
            rebound.Role = SceneDirectorTargetRole.Focus;
            rebound.VisibleInfluencePolicy = SceneDirectorVisibleInfluencePolicy.PersonLimbScoped;
            rebound.Label = "Beat Anchor " + boundPart;
            rebound.SuggestedSemanticTag = "BeatFxAnchor:" + targetId;
            rebound.Normalize();
            local.TargetBinding = rebound;

            Write(local, "BeatFxManualVisibleScopeReboundV1", 1);
            Write(local, "BeatFxVisibleScopeX", rebound.XNorm);
            Write(local, "BeatFxVisibleScopeY", rebound.YNorm);
            Write(local, "BeatFxVisibleScopeRadius", rebound.RadiusNorm);
            local.StringParams["BeatFxManualVisibleScopeSource"] = "PoseTrack";
            local.ProjectionStringMetadata["BeatFxManualVisibleScopeSource"] = "PoseTrack";
            local.StringParams["BeatFxManualVisibleScopeTarget"] = targetId;
            local.ProjectionStringMetadata["BeatFxManualVisibleScopeTarget"] = targetId;

            Log.Information("[BEATFX_MANUAL_VISIBLE_SCOPE_REBOUND_V1] Effect={Effect} PlacementId={PlacementId} BoundPart={BoundPart} Target={Target} Scope=({X:F3},{Y:F3}) Radius={Radius:F3} Confidence={Confidence:F3} Source=PoseTrack",
                beatEvent.EffectId,
                beatEvent.UserPlacementId,
                boundPart,
                targetId,
                rebound.XNorm,
                rebound.YNorm,
                rebound.RadiusNorm,
                anchor.Confidence);
        }

        /// <summary>
        /// Looks for a track in this order: this class's cache, the builder's render cache, the
        /// last good model-backed track (when building is disabled), and finally a synchronous
        /// build. Every step runs inside the lock.
        /// </summary>
        private static bool TryGetTrack(string path, out BeatLabTargetTrack track)
        {
            track = null;
            // The file must exist even for a cache hit, so a deleted video stops yielding its
            // cached track.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            // The full path is the cache key, so relative and absolute forms of one file share an
            // entry.
            string fullPath = Path.GetFullPath(path);

            lock (Sync)
            {
                if (Cache.TryGetValue(fullPath, out BeatLabTargetTrack cached))
                {
                    track = cached;
                    RememberGoodTrack(fullPath, track);
                    return true;
                }

                if (BeatLabTargetTrackBuilder.TryGetCachedTrackForRender(fullPath, out BeatLabTargetTrack reused))
                {
                    track = reused;
                    // Stored without TrimCache, so this path can push the cache above its cap.
                    Cache[fullPath] = reused;
                    RememberGoodTrack(fullPath, track);
                    Log.Information("[BEATFX_RENDER_POSE_TRACK_CACHE_REUSED_V1] Path={Path} Samples={Samples} ModelBacked={ModelBacked} Reason=Use existing BeatLab target-track cache instead of building synchronously in ShowMix/render hotpath.",
                        fullPath, track.Samples.Count, track.ModelBacked);
                    return track.Samples.Count > 0;
                }

                if (!AllowSynchronousRenderPoseTrackBuild())
                {
                    // With no synchronous build allowed, the most recent model-backed track from
                    // any path is reused for this call only. It is not cached under this path, so
                    // a real track for this path wins once the builder has one.
                    if (LastGoodModelBackedTrack != null && LastGoodModelBackedTrack.Samples.Count > 0)
                    {
                        track = LastGoodModelBackedTrack;
                        Log.Warning("[BEATFX_RENDER_POSE_TRACK_LAST_GOOD_REUSED_V1] Path={Path} Source={Source} Samples={Samples} ModelBacked={ModelBacked} Reason=Avoid synchronous hotpath build while preserving visible tracking/effects.",
                            fullPath, LastGoodModelBackedTrackSource, track.Samples.Count, track.ModelBacked);
                        return true;
                    }

                    Log.Warning("[BEATFX_RENDER_POSE_TRACK_BUILD_SKIPPED_HOTPATH_V1] Path={Path} Reason=No cached target track available and synchronous hotpath build is disabled.", fullPath);
                    return false;
                }

                try
                {
                    // A thrown build caches nothing, so the next call for this path tries again.
                    track = BeatLabTargetTrackBuilder.Build(fullPath);
                    // Stored even when empty, so while the entry remains, an empty result is not
                    // rebuilt and later calls get the empty track.
                    Cache[fullPath] = track;
                    RememberGoodTrack(fullPath, track);
                    TrimCache();
                    return track.Samples.Count > 0;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[BEATFX_RENDER_POSE_TRACK_FAILED] Path={Path}", fullPath);
                    return false;
                }
            }
        }

        /// <summary>
        /// Only non-empty, model-backed tracks replace the last good track; fallback tracks never
        /// overwrite it.
        /// </summary>
        private static void RememberGoodTrack(string source, BeatLabTargetTrack track)
        {
            if (track == null || track.Samples.Count == 0 || !track.ModelBacked) return;
            LastGoodModelBackedTrack = track;
            LastGoodModelBackedTrackSource = source ?? string.Empty;
        }

        private static bool AllowSynchronousRenderPoseTrackBuild()
        {
            // Read on every call, so changing the variable inside the process takes effect on the
            // next lookup.
            string value = Environment.GetEnvironmentVariable(SynchronousBuildEnvVar) ?? string.Empty;
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Times run evenly from start to end, both included: t_i = start + duration * i / 31. For
        /// start 1.0 and end 2.55, sample 1 is at 1.05 and sample 31 at 2.55.
        /// </summary>
        private static List<PoseSample> BuildSamples(BeatLabTargetTrack track, string targetId, double startSeconds, double endSeconds)
        {
            var samples = new List<PoseSample>(SampleCount);
            double start = Math.Max(0.0, startSeconds);
            // A window that is empty or reversed is widened to 0.10 s, so the 32 times stay
            // distinct.
            double end = Math.Max(start + 0.10, endSeconds);
            double duration = Math.Max(0.001, end - start);
            for (int i = 0; i < SampleCount; i++)
            {
                double t = start + duration * (i / (double)Math.Max(1, SampleCount - 1));
                // Times past the track's end collapse onto its duration, so late samples can
                // repeat one time.
                t = Math.Clamp(t, 0.0, Math.Max(0.0, track.DurationSeconds));
                BeatLabTargetPoint point = ResolveTrackPoint(track, targetId, t);
                // Skipped times leave the list shorter than 32 and unevenly spaced.
                if (point == null) continue;
                point = EnsureUsablePoint(point, targetId, i, t, start, duration);
                samples.Add(new PoseSample(t, point));
            }
            return samples;
        }

        /// <summary>
        /// Tries the exact target first, then a fallback chain chosen by target family. Any "Body"
        /// substring counts as core, so "WholeBody" takes the Belly, Core, WholeBody, Auto chain.
        /// </summary>
        private static BeatLabTargetPoint ResolveTrackPoint(BeatLabTargetTrack track, string targetId, double timeSeconds)
        {
            BeatLabTargetPoint exact = track.Resolve(targetId, timeSeconds);
            if (exact != null) return exact;

            if (IsCoreTarget(targetId))
            {
                return track.Resolve("Belly", timeSeconds) ??
                       track.Resolve("Core", timeSeconds) ??
                       track.Resolve("WholeBody", timeSeconds) ??
                       track.Resolve("Auto", timeSeconds);
            }

            // LeftHand and RightHand match here through "Hand". A target such as "Swipe" or "Clap"
            // falls through to the final Auto/Core chain when its exact lookup fails.
            if (HasAny(targetId, "Hand", "Arm"))
            {
                return track.Resolve("Swipe", timeSeconds) ??
                       track.Resolve("Clap", timeSeconds) ??
                       track.Resolve("Auto", timeSeconds) ??
                       track.Resolve("Core", timeSeconds);
            }

            if (HasAny(targetId, "Foot", "Feet", "Step"))
            {
                return track.Resolve("Step", timeSeconds) ??
                       track.Resolve("Feet", timeSeconds) ??
                       track.Resolve("Auto", timeSeconds) ??
                       track.Resolve("Core", timeSeconds);
            }

            return track.Resolve("Auto", timeSeconds) ?? track.Resolve("Core", timeSeconds);
        }

        /// <summary>
        /// Sets a confidence floor of 0.26 for core targets and 0.08 for others. Non-core points
        /// are otherwise left unchanged. Core points with motion keep their values and get the tag
        /// "CoreFlow" if they had none.
        /// </summary>
        private static BeatLabTargetPoint EnsureUsablePoint(BeatLabTargetPoint point, string targetId, int sampleIndex, double timeSeconds, double startSeconds, double durationSeconds)
        {
            double minConfidence = Math.Max(point.Confidence, IsCoreTarget(targetId) ? 0.26 : 0.08);
            if (!IsCoreTarget(targetId))
            {
                return Clone(point, targetId, confidence: minConfidence);
            }

            // Sums the absolute velocities and the motion energy. For vx 0.02, vy 0.01 and motion
            // 0, the sum is 0.03, which counts as still, so a drift is synthesized.
            bool hasMotion = Math.Abs(point.VelocityX) + Math.Abs(point.VelocityY) + point.MotionEnergy > 0.035;
            if (hasMotion)
            {
                return Clone(
                    point,
                    targetId,
                    confidence: minConfidence,
                    eventTag: string.IsNullOrWhiteSpace(point.EventTag) ? "CoreFlow" : point.EventTag);
            }

            // The phase goes once around the circle over the 32 indices, plus 0.55 radians per
            // second of track time, so still core points trace a small ellipse.
            double phase = sampleIndex / Math.Max(1.0, SampleCount - 1.0) * Math.PI * 2.0 + timeSeconds * 0.55;
            // Radius from 0.0126 up to 0.02. At confidence 0.26, the x swing is about 0.0088 and
            // the y swing about 0.0053.
            double harmonicPath = 0.010 + minConfidence * 0.010;
            return Clone(
                point,
                targetId,
                x: Math.Clamp(point.X + Math.Cos(phase) * harmonicPath * 0.70, 0.0, 1.0),
                y: Math.Clamp(point.Y + Math.Sin(phase) * harmonicPath * 0.42, 0.0, 1.0),
                vx: Math.Clamp(-Math.Sin(phase) * 0.065, -1.0, 1.0),
                vy: Math.Clamp(Math.Cos(phase) * 0.040, -1.0, 1.0),
                motion: Math.Max(point.MotionEnergy, 0.14),
                impact: Math.Max(point.Impact, 0.06),
                confidence: minConfidence,
                eventTag: "CoreFlow");
        }

        /// <summary>
        /// Builds a new point labelled with the requested target id rather than the fallback id it
        /// was resolved from. Position, confidence, motion and impact are clamped to 0..1 and
        /// velocities to -1..1; acceleration, source and the predicted flag are copied unchanged.
        /// </summary>
        private static BeatLabTargetPoint Clone(
            BeatLabTargetPoint p,
            string targetId,
            double? x = null,
            double? y = null,
            double? vx = null,
            double? vy = null,
            double? motion = null,
            double? impact = null,
            double? confidence = null,
            string eventTag = null)
        {
            return new BeatLabTargetPoint
            {
                TargetId = targetId,
                X = Math.Clamp(x ?? p.X, 0.0, 1.0),
                Y = Math.Clamp(y ?? p.Y, 0.0, 1.0),
                Confidence = Math.Clamp(confidence ?? p.Confidence, 0.0, 1.0),
                Source = p.Source,
                VelocityX = Math.Clamp(vx ?? p.VelocityX, -1.0, 1.0),
                VelocityY = Math.Clamp(vy ?? p.VelocityY, -1.0, 1.0),
                AccelerationX = p.AccelerationX,
                AccelerationY = p.AccelerationY,
                MotionEnergy = Math.Clamp(motion ?? p.MotionEnergy, 0.0, 1.0),
                Impact = Math.Clamp(impact ?? p.Impact, 0.0, 1.0),
                IsPredicted = p.IsPredicted,
                EventTag = string.IsNullOrWhiteSpace(eventTag) ? p.EventTag : eventTag
            };
        }

        /// <summary>
        /// NaN and infinity become 0 before the value is stored in both dictionaries, so projection
        /// metadata mirrors every Write.
        /// </summary>
        private static void Write(SceneDirectorLocalEffectEvent local, string key, double value)
        {
            local.NumericParams[key] = Sanitize(value);
            local.ProjectionNumericMetadata[key] = local.NumericParams[key];
        }

        /// <summary>
        /// NumericParams takes precedence over projection metadata, and a key missing from both
        /// reads as 0.
        /// </summary>
        private static double Read(SceneDirectorLocalEffectEvent local, string key)
        {
            if (local.NumericParams.TryGetValue(key, out double value)) return Sanitize(value);
            return local.ProjectionNumericMetadata.TryGetValue(key, out double projected) ? Sanitize(projected) : 0.0;
        }

        /// <summary>
        /// The explicit part comes from UserBoundPart, or else from a "BoundPart=" token in Reason.
        /// A non-shockwave event uses the explicit part, then the user target, then the normalized
        /// region, which may be empty or raw text.
        /// </summary>
        private static string ResolveBoundPart(BeatFxProEvent beatEvent, string region)
        {
            string explicitPart = !string.IsNullOrWhiteSpace(beatEvent.UserBoundPart)
                ? NormalizePart(beatEvent.UserBoundPart)
                : string.Empty;
            string reasonPart = ExtractToken(beatEvent.Reason, "BoundPart=");
            if (string.IsNullOrWhiteSpace(explicitPart) && !string.IsNullOrWhiteSpace(reasonPart))
            {
                explicitPart = NormalizePart(reasonPart);
            }

            string userTarget = !string.IsNullOrWhiteSpace(beatEvent.UserTargetRegion)
                ? NormalizePart(beatEvent.UserTargetRegion)
                : string.Empty;
            string regionPart = NormalizePart(region);

            if (IsAnchorShockwaveBodySlam(beatEvent))
            {
                // All clues are merged into one string and checked in a fixed priority order, so
                // text naming both hands resolves to LeftHand.
                string shockwaveTruth = $"{explicitPart} {userTarget} {regionPart} {beatEvent.Role} {beatEvent.Reason} {beatEvent.UserAnchorTarget}";
                if (HasAny(shockwaveTruth, "LeftHand", "LeftArm")) return "LeftHand";
                if (HasAny(shockwaveTruth, "RightHand", "RightArm")) return "RightHand";
                if (HasAny(shockwaveTruth, "Clap")) return "Clap";
                if (HasAny(shockwaveTruth, "Hand", "Arm", "Swipe")) return "Swipe";
                if (HasAny(shockwaveTruth, "LeftFoot")) return "LeftFoot";
                if (HasAny(shockwaveTruth, "RightFoot")) return "RightFoot";
                if (HasAny(shockwaveTruth, "Foot", "Feet", "Step", "Stomp")) return "Feet";
                if (HasAny(shockwaveTruth, "Head", "Face")) return "Head";
                if (HasAny(shockwaveTruth, "Background")) return "Background";
                return "Core";
            }

            return !string.IsNullOrWhiteSpace(explicitPart)
                ? explicitPart
                : !string.IsNullOrWhiteSpace(userTarget)
                    ? userTarget
                    : regionPart;
        }

        /// <summary>
        /// The three inputs are joined into one string, so rule order decides rather than field
        /// order: bound part "Head" with region "LeftHand" gives "LeftHand". Background returns
        /// empty, and TryStamp then returns false.
        /// </summary>
        private static string ResolveTargetId(BeatFxProEvent beatEvent, string region, string userRegion, string boundPart)
        {
            string source = $"{boundPart ?? string.Empty} {userRegion ?? string.Empty} {region ?? string.Empty}".Trim();
            // For shockwave body slams, a whole-body style source becomes "Core" instead of
            // "WholeBody".
            if (IsAnchorShockwaveBodySlam(beatEvent) && HasAny(source, "WholeBody", "Subject", "Performer", "Body", "Auto"))
                return "Core";

            if (HasAny(source, "FullScene", "FullScreen", "FullFrame", "WholeScene", "WholeBody", "Subject", "Performer")) return "WholeBody";
            if (HasAny(source, "LeftHand", "LeftArm")) return "LeftHand";
            if (HasAny(source, "RightHand", "RightArm")) return "RightHand";
            if (HasAny(source, "Hand", "Arm")) return "Swipe";
            if (HasAny(source, "LeftFoot")) return "LeftFoot";
            if (HasAny(source, "RightFoot")) return "RightFoot";
            if (HasAny(source, "Step", "Stomp", "Shuffle")) return "Step";
            if (HasAny(source, "Feet", "Foot", "Lower")) return "Feet";
            if (HasAny(source, "Clap")) return "Clap";
            if (HasAny(source, "Swipe")) return "Swipe";
            if (HasAny(source, "Head", "Face")) return "Head";
            if (HasAny(source, "Background")) return string.Empty;
            return "Core";
        }

        /// <summary>
        /// Maps free text onto a part name through ordered substring checks, and returns the
        /// trimmed input when nothing matches. "left arm" misses "LeftArm" because of the space,
        /// matches "Arm", and becomes "Swipe".
        /// </summary>
        private static string NormalizePart(string value)
        {
            string t = (value ?? string.Empty).Trim();
            if (HasAny(t, "FullScene", "FullScreen", "FullFrame", "WholeScene")) return "FullFrame";
            if (HasAny(t, "WholeBody", "Subject", "Performer")) return "WholeBody";
            if (HasAny(t, "LeftHand", "LeftArm")) return "LeftHand";
            if (HasAny(t, "RightHand", "RightArm")) return "RightHand";
            if (HasAny(t, "Hand", "Arm")) return "Swipe";
            if (HasAny(t, "LeftFoot")) return "LeftFoot";
            if (HasAny(t, "RightFoot")) return "RightFoot";
            if (HasAny(t, "Feet", "Foot", "Step", "Stomp", "Shuffle")) return "Feet";
            if (HasAny(t, "Core", "Belly", "Hip", "Torso", "Body")) return "Core";
            if (HasAny(t, "Head", "Face")) return "Head";
            if (HasAny(t, "Clap")) return "Clap";
            if (HasAny(t, "Swipe")) return "Swipe";
            return t;
        }

        /// <summary>
        /// Case-insensitive search. The value ends at the first semicolon, comma, space or other
        /// whitespace, so "x; BoundPart=LeftFoot, y" gives "LeftFoot", and a token at the end of
        /// the text gives an empty string.
        /// </summary>
        private static string ExtractToken(string text, string token)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            int start = text.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (start < 0) return string.Empty;
            start += token.Length;
            int end = text.IndexOfAny(new[] { ';', ',', ' ', '\r', '\n', '\t' }, start);
            if (end < 0) end = text.Length;
            return text.Substring(start, Math.Max(0, end - start)).Trim();
        }

        private static string ResolveDefaultEvent(string targetId)
        {
            return IsCoreTarget(targetId) ? "CoreFlow" : HasAny(targetId, "Hand", "Arm", "Swipe") ? "HandSwipe" : HasAny(targetId, "Foot", "Step") ? "FootStep" : "Motion";
        }

        /// <summary>
        /// Substring test, so "WholeBody" counts as core through "Body".
        /// </summary>
        private static bool IsCoreTarget(string targetId)
        {
            return HasAny(targetId, "Core", "Belly", "Hip", "Torso", "Body");
        }

        /// <summary>
        /// Checks effect id, display name, user target, user bound part and fit family; a match on
        /// any listed word in any of them admits the event.
        /// </summary>
        private static bool NeedsEffectGradeAnchorTrack(BeatFxProEvent beatEvent)
        {
            string text = $"{beatEvent.EffectId} {beatEvent.DisplayName} {beatEvent.UserTargetRegion} {beatEvent.UserBoundPart} {beatEvent.EffectFitFamily}";
            return HasAny(text, "ColorTrail", "MagicTrail", "Step", "Foot", "Swipe", "Hand", "Arm", "Clap", "Orbit", "PoseGlow", "BodyBounce", "Shockwave", "Slam", "NeonTrace", "EchoTrail");
        }

        /// <summary>
        /// Exclusions are checked first, so a name containing both "Glow" and "Shockwave" is not
        /// treated as a shockwave.
        /// </summary>
        private static bool IsAnchorShockwaveBodySlam(BeatFxProEvent beatEvent)
        {
            string text = $"{beatEvent.EffectId} {beatEvent.DisplayName} {beatEvent.EffectFitFamily}";
            if (HasAny(text, "Vignette", "ColorPulse", "BeatZoom", "ImpactFlash", "Beat Flash", "Glow"))
                return false;
            return HasAny(text, "BodyBounceSlam", "Body Bounce", "Shockwave");
        }

        /// <summary>
        /// Case-insensitive substring test that returns on the first part found.
        /// </summary>
        private static bool HasAny(string text, params string[] parts)
        {
            foreach (string part in parts)
            {
                if (text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Drops keys in dictionary enumeration order until at most PoseCacheMaxEntries (8) remain,
        /// so this is not a least-recently-used policy and the entry just added can be dropped too.
        /// It runs only after a synchronous build, so the cache-reuse path can leave the cache above 8
        /// until the next build.
        /// </summary>
        private static void TrimCache()
        {
            if (Cache.Count <= PoseCacheMaxEntries) return;
            // The keys are copied first, because removing entries while enumerating
            // Dictionary.Keys would throw.
            var keys = new List<string>(Cache.Keys);
            for (int i = 0; i < keys.Count && Cache.Count > PoseCacheMaxEntries; i++)
                Cache.Remove(keys[i]);
        }

        private static double Sanitize(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) ? 0.0 : value;
        }

        /// <summary>
        /// Pairs the clamped sample time with the cleaned point for that time.
        /// </summary>
        private readonly record struct PoseSample(double TimeSeconds, BeatLabTargetPoint Point);
    }
}

/*
 * Blends a tracked motion anchor into an effect's parameter dictionary, changing the dictionary in
 * place. TryApply chooses an anchor kind from the effect id, or for ColorTrailPro from its target
 * and background mode values, and asks the field for that anchor. If both confidence measures are
 * tiny it returns false and leaves the dictionary untouched. Otherwise it eases the center and
 * radius toward the anchor, derives a lead point and a direction from velocity, and writes the
 * named keys plus their paramF–paramJ aliases, diagnostics and per-role anchors. Effect-specific
 * boosts then overwrite some of those keys before MotionFxParamWriter runs, so the boosts rely on
 * the earlier writes being in place.
 */
using RalmeDor.App.Effects.Gpu.MotionFx;
using RalmeDor.Core.RenderEngineV2.Gpu;

namespace RalmeDor.App.Effects.Gpu.MotionAnchor;

internal static class GpuMotionAnchorParamWriter
{
    /// <summary>
    /// Returns false with no writes when values or field is null or the field is not usable.
    /// </summary>
    public static bool TryApply(string effectId, Dictionary<string, double> values, GpuMotionAnchorFrameField field, string source)
    {
        if (values is null || field is null || !field.IsUsable) return false;
        var preferred = ResolvePreferredAnchor(effectId);
        if (Contains(effectId, "ColorTrailPro")) preferred = ResolveColorTrailPreferredAnchor(values, preferred);
        // With a background mode set and ObjectPrimary preferred, Subject is passed as the second
        // kind instead of EnergyCenter.
        var anchor = preferred == GpuMotionAnchorKind.ObjectPrimary && Read(values, "BeatFxColorTrailBackgroundMode", 0) >= 0.5
            ? field.Best(GpuMotionAnchorKind.ObjectPrimary, GpuMotionAnchorKind.Subject)
            : field.Best(preferred,
                GpuMotionAnchorKind.EnergyCenter);
        // Rejects only when both are low. An anchor with confidence 0.01 but tracking 0.05 still
        // goes on.
        if (anchor.Confidence <= 0.02 && anchor.TrackingConfidence <= 0.035) return false;
        var userOwned = Read(values, "sceneDirectorUserOwned", 0) >= 0.5;
        var hasTarget = HasAny(values, "centerX", "centerY", "sceneDirectorTargetCenterX", "sceneDirectorTargetCenterY");
        var manualTarget = Read(values, "BeatFxManualTarget", 0) >= 0.5;
        var trailPro = Contains(effectId, "ColorTrailPro");
        var tracking = Math.Max(anchor.TrackingConfidence, field.TrackingQuality);
        // A user-owned scene or an existing center target limits the pull to 0.28. Otherwise
        // tracking 0.5 gives 0.70 + 0.08 = 0.78.
        var strength = userOwned || hasTarget ? 0.28 : 0.70 + tracking * 0.16;
        if (trailPro && (userOwned || hasTarget))
        {
            var colorTrailTargetMode = Read(values, "BeatFxColorTrailTargetMode", 1);
            // For ColorTrailPro a user or target pull is normally raised, to 0.84 at tracking 0.5.
            // A manual target with target mode 7 or higher drops it to 0.1.
            strength = manualTarget && colorTrailTargetMode >= 7 ? 0.1 : 0.78 + tracking * 0.12;
        }
        // Predicted anchors have no observation behind them this frame, so they pull at 48% of the
        // normal strength.
        if (anchor.IsPredicted) strength *= 0.48;
        // The weights add up to 1. For example, anchor 0.8, field 0.5 and tracking 0.5 give 0.496
        // + 0.10 + 0.09 = 0.686.
        var confidence = Math.Clamp(anchor.Confidence * 0.62 + field.FieldConfidence * 0.20 + tracking * 0.18, 0, 1);
        // Falls back from centerX to paramF and then to 0.5, so the alias keys can seed the first
        // blend.
        var current = Read(values, "centerX", Read(values, "paramF", 0.5));
        var currentY = Read(values, "centerY", Read(values, "paramG", 0.5));
        // With no radius keys present the current radius equals the anchor radius, so the radius
        // blend leaves it unchanged.
        var currentRadius = Read(values, "radius", Read(values, "paramH", anchor.Radius));
        // Current 0.5, anchor 0.7, strength 0.78 and confidence 0.5 give t = 0.39 and x = 0.578.
        // Lerp clamps t to [0,1].
        var x = Lerp(current, anchor.X, strength * confidence);
        var y = Lerp(currentY, anchor.Y, strength * confidence);
        // The radius eases by strength alone, ignoring confidence, at 78% of it.
        var radius = Lerp(currentRadius, anchor.Radius, Math.Clamp(strength * 0.78, 0, 1));
        // With motion 0.4 and tracking 0.5, ColorTrailPro leads by 1.10 + 0.54 + 0.23 = 1.87
        // velocity units and other effects by 0.82 + 0.4 + 0.2 = 1.42.
        var leadDistance = trailPro ? 1.10 + field.MotionEnergy * 1.35 + tracking * 0.46 : 0.82 + field.MotionEnergy + tracking * 0.40;
        var sx = Math.Clamp(x + anchor.VelocityX * leadDistance, 0, 1);
        var sy = Math.Clamp(y + anchor.VelocityY * leadDistance, 0, 1);
        // Uses the anchor velocity when its magnitude exceeds 0.015. Otherwise it uses how far the
        // blend moved the center this call.
        var dx = Math.Clamp(Math.Abs(anchor.VelocityX) > 0.015 ? anchor.VelocityX : x - current, -1, 1);
        var dy = Math.Clamp(Math.Abs(anchor.VelocityY) > 0.015 ? anchor.VelocityY : y - currentY, -1, 1);
        // When the direction is nearly zero, the offset to the lead point is tried next.
        if (Math.Abs(dx) + Math.Abs(dy) < 0.02)
        {
            dx = Math.Clamp(sx - x, -1, 1);
            dy = Math.Clamp(sy - y, -1, 1);
        }
        // A still trail gets a small fixed-size direction whose angle comes from the source hash,
        // motion and tracking. The same source and inputs always give the same direction.
        if (trailPro && Math.Abs(dx) + Math.Abs(dy) < 0.018)
        {
            var phase = StableHash(source) * 0.000031 + field.MotionEnergy * 2.4 + tracking;
            dx = Math.Clamp(Math.Cos(phase) * 0.030, -1, 1);
            dy = Math.Clamp(Math.Sin(phase) * 0.024 - 0.010, -1, 1);
        }
        else if (Math.Abs(dx) + Math.Abs(dy) < 0.02)
        {
            // Other effects fall back to a horizontal direction from the frame center, e.g. x =
            // 0.7 gives dx = 0.32. dy is left as it was.
            dx = Math.Clamp((x - 0.5) * 1.6, -1, 1);
        }

        // Beat effects read paramI/paramJ as a direction; every other effect reads the lead point
        // there.
        var beatSpecific = !string.IsNullOrWhiteSpace(effectId) && effectId.Contains("VS|SD.Beat.", StringComparison.OrdinalIgnoreCase);
        // Diagnostics get the unclamped radius, before the clamps below.
        WriteFieldParams(values, field, anchor, preferred, confidence, tracking, source, x, y, radius, sx, sy);
        values["centerX"] = x;
        values["centerY"] = y;
        // radius and paramH get different upper bounds, 0.48 and 0.52.
        values["radius"] = Math.Clamp(radius, 0.035, 0.48);
        values["paramF"] = x;
        values["paramG"] = y;
        values["paramH"] = Math.Clamp(radius, 0.035, 0.52);
        values["secondaryX"] = sx;
        values["secondaryY"] = sy;
        values["paramI"] = beatSpecific ? dx : sx;
        values["paramJ"] = beatSpecific ? dy : sy;
        WriteRoleAnchorParams(values, field);
        // Runs after the base writes, so its overrides win. Some boosts index values["centerX"]
        // and similar keys directly, relying on the writes above.
        BoostBeatSpecificParams(effectId, values, field, anchor, confidence);
        MotionFxParamWriter.TryApply(effectId, values, field, anchor, preferred, source);
        GpuResourceRuntimeCounters.MotionAnchorParamsApplied();
        GpuResourceRuntimeCounters.MotionAnchorV2ParamsApplied();
        return true;
    }

    /// <summary>
    /// Writes read-only diagnostic keys through Write, so any NaN or infinite value is stored as 0.
    /// Preferred is stored as its enum integer.
    /// </summary>
    private static void WriteFieldParams(Dictionary<string, double> values, GpuMotionAnchorFrameField field, GpuMotionAnchor anchor, GpuMotionAnchorKind preferred, double confidence, double tracking, string source, double x, double y, double radius, double sx, double sy)
    {
        Write(values, "gpuMotionAnchorFieldVersion", 2);
        Write(values, "gpuMotionAnchorEnabled", 1);
        Write(values, "gpuMotionAnchorPreferred", (int)preferred);
        Write(values, "gpuMotionAnchorConfidence", confidence);
        Write(values, "gpuMotionAnchorFieldConfidence", field.FieldConfidence);
        Write(values, "gpuMotionAnchorTrackingQuality", tracking);
        Write(values, "gpuMotionAnchorMotionEnergy", field.MotionEnergy);
        Write(values, "gpuMotionAnchorDetailEnergy", field.DetailEnergy);
        Write(values, "gpuMotionAnchorTemporal", field.UsedTemporalHistory ? 1 : 0);
        Write(values, "gpuMotionAnchorPredicted", anchor.IsPredicted ? 1 : 0);
        Write(values, "gpuMotionAnchorTrackId", anchor.TrackId);
        Write(values, "gpuMotionAnchorPredictedCount", field.PredictedAnchorCount);
        Write(values, "gpuMotionAnchorRoleAnchorCount", field.RoleAnchorCount);
        Write(values, "gpuMotionAnchorSourceHash", StableHash(source));
        Write(values, "gpuMotionAnchorTileColumns", field.TileColumns);
        Write(values, "gpuMotionAnchorTileRows", field.TileRows);
        Write(values, "gpuMotionAnchorX", x);
        Write(values, "gpuMotionAnchorY", y);
        Write(values, "gpuMotionAnchorRadius", radius);
        Write(values, "gpuMotionAnchorLeadX", sx);
        Write(values, "gpuMotionAnchorLeadY", sy);
        Write(values, "gpuMotionAnchorVelocityX", anchor.VelocityX);
        Write(values, "gpuMotionAnchorVelocityY", anchor.VelocityY);
        Write(values, "gpuMotionAnchorVelocityMagnitude", anchor.VelocityMagnitude);
    }

    /// <summary>
    /// A role the field cannot supply is skipped, so its keys keep whatever value the dictionary
    /// already held.
    /// </summary>
    private static void WriteRoleAnchorParams(Dictionary<string, double> values, GpuMotionAnchorFrameField field)
    {
        WriteRole(values, field, GpuMotionAnchorKind.Subject, "Subject");
        WriteRole(values, field, GpuMotionAnchorKind.Head, "Head");
        WriteRole(values, field, GpuMotionAnchorKind.Core, "Core");
        WriteRole(values, field, GpuMotionAnchorKind.LeftHand, "LeftHand");
        WriteRole(values, field, GpuMotionAnchorKind.RightHand, "RightHand");
        WriteRole(values, field, GpuMotionAnchorKind.LeftFoot, "LeftFoot");
        WriteRole(values, field, GpuMotionAnchorKind.RightFoot, "RightFoot");
        WriteRole(values, field, GpuMotionAnchorKind.ObjectPrimary, "Object");
    }

    /// <summary>
    /// Writes keys such as gpuAnchorHeadX, gpuAnchorHeadVx and so on. C is the larger of detection
    /// and tracking confidence. These values go in as-is, without Sanitize.
    /// </summary>
    private static void WriteRole(Dictionary<string, double> values, GpuMotionAnchorFrameField field, GpuMotionAnchorKind kind, string name)
    {
        if (!field.TryGet(kind, out var anchor)) return;
        var prefix = "gpuAnchor" + name;
        values[prefix + "X"] = anchor.X;
        values[prefix + "Y"] = anchor.Y;
        values[prefix + "R"] = anchor.Radius;
        values[prefix + "C"] = Math.Max(anchor.Confidence, anchor.TrackingConfidence);
        values[prefix + "Vx"] = anchor.VelocityX;
        values[prefix + "Vy"] = anchor.VelocityY;
    }

    /// <summary>
    /// Applies only to ids containing "VS|SD.Beat.". The first matching token wins, and
    /// ColorTrailPro is checked before HipColorTrail. The pro weights add up to 1.
    /// </summary>
    private static void BoostBeatSpecificParams(string effectId, Dictionary<string, double> values, GpuMotionAnchorFrameField field, GpuMotionAnchor anchor, double confidence)
    {
        if (string.IsNullOrWhiteSpace(effectId) || !effectId.Contains("VS|SD.Beat.", StringComparison.OrdinalIgnoreCase)) return;
        var motion = Math.Clamp(field.MotionEnergy, 0, 1);
        var detail = Math.Clamp(field.DetailEnergy, 0, 1);
        var tracking = Math.Clamp(field.TrackingQuality, 0, 1);
        var pro = Math.Clamp(confidence * 0.44 + motion * 0.30 + detail * 0.14 + tracking * 0.12, 0, 1);
        values["gpuMotionAnchorBeatPro"] = pro;
        if (Contains(effectId, "ColorTrailPro"))
        {
            BoostColorTrailPro(values, field, anchor, motion, pro);
            return;
        }
        if (Contains(effectId, "HipColorTrail"))
        {
            BoostCore(values, field, anchor, motion, pro);
            return;
        }
        if (Contains(effectId, "CoreOrbitGlow"))
        {
            BoostOrbit(values, detail, pro);
            return;
        }
        if (Contains(effectId, "FootStepSpark"))
        {
            BoostStep(values, field, pro);
            return;
        }
        if (Contains(effectId, "ArmSwipeTrail"))
        {
            BoostSwipe(values, field, motion);
            return;
        }
        if (Contains(effectId, "BodyBounceSlam")) BoostBounce(values, anchor, motion);
    }

    /// <summary>
    /// The direction is kept from the earlier paramI/paramJ unless the anchor velocity exceeds
    /// 0.010. It is then scaled by 1.25 to 1.80 depending on tracking.
    /// </summary>
    private static void BoostColorTrailPro(Dictionary<string, double> values, GpuMotionAnchorFrameField field, GpuMotionAnchor anchor, double motion, double pro)
    {
        var vx = Math.Abs(anchor.VelocityX) > 0.010 ? anchor.VelocityX : Read(values, "paramI", 0);
        var vy = Math.Abs(anchor.VelocityY) > 0.010 ? anchor.VelocityY : Read(values, "paramJ", 0);
        var leadBoost = 1.25 + Math.Clamp(field.TrackingQuality, 0, 1) * 0.55;
        values["paramI"] = Math.Clamp(vx * leadBoost, -1, 1);
        values["paramJ"] = Math.Clamp(vy * leadBoost, -1, 1);
        values["paramK"] = Math.Clamp(Read(values, "paramK", 0.35) + pro * 0.22 + motion * 0.10, 0, 1);
        values["paramM"] = Math.Clamp(Read(values, "paramM", 0.12) + pro * 0.028, 0, 0.30);
        values["paramP"] = Math.Clamp(Read(values, "paramP", 0) + motion * 0.02, 0, 1);
        var targetMode = Read(values, "BeatFxColorTrailTargetMode", 1);
        var background = Read(values, "BeatFxColorTrailBackgroundMode", 0);
        var trailMinRadius = ResolveColorTrailRuntimeMinRadius(targetMode, background);
        var trailMaxRadius = ResolveColorTrailRuntimeMaxRadius(targetMode, background);
        // The radius shrinks hard. For radius 0.2, no background, mode 1 and pro 0.5, it scales to
        // 0.106 and is then clamped to 0.038 × 1.38 ≈ 0.052.
        var compactRadius = Math.Clamp(Read(values, "radius", Read(values, "paramH", trailMaxRadius)) * (background >= 0.5 ? 0.58 : 0.48 + pro * 0.10), trailMinRadius, trailMaxRadius * 1.38);
        values["radius"] = compactRadius;
        values["paramH"] = compactRadius;
    }

    /// <summary>
    /// A background mode of 0.5 or more overrides the target mode. Modes below 3 and from 7 up use
    /// the default.
    /// </summary>
    private static double ResolveColorTrailRuntimeMinRadius(double mode, double background)
    {
        if (background >= 0.5) return 0.010;
        if (mode >= 3 && mode < 5) return 0.007;
        if (mode >= 5 && mode < 6) return 0.010;
        if (mode >= 6 && mode < 7) return 0.010;
        return 0.008;
    }

    private static double ResolveColorTrailRuntimeMaxRadius(double mode, double background)
    {
        if (background >= 0.5) return 0.026;
        if (mode >= 3 && mode < 5) return 0.032;
        if (mode >= 5 && mode < 6) return 0.040;
        if (mode >= 6 && mode < 7) return 0.032;
        return 0.038;
    }

    /// <summary>
    /// The center is pulled toward the Core anchor, with Subject as the second kind, and Y is
    /// nudged by 0.025 and kept in [0.30,0.76]. The radius is at least the core radius, grown 12%
    /// and clamped to [0.08,0.43].
    /// </summary>
    private static void BoostCore(Dictionary<string, double> values, GpuMotionAnchorFrameField field, GpuMotionAnchor anchor, double motion, double pro)
    {
        var core = field.Best(GpuMotionAnchorKind.Core, GpuMotionAnchorKind.Subject);
        values["centerX"] = Lerp(values["centerX"], core.X, 0.38 + pro * 0.12);
        values["centerY"] = Lerp(values["centerY"], Math.Clamp(core.Y + 0.025, 0.30, 0.76), 0.44);
        values["paramF"] = values["centerX"];
        values["paramG"] = values["centerY"];
        values["radius"] = Math.Clamp(Math.Max(values["radius"], core.Radius) * 1.12, 0.08, 0.43);
        values["paramH"] = values["radius"];
        values["paramK"] = Math.Clamp(Read(values, "paramK", 0.08) + motion * 0.30 + anchor.TrackingConfidence * 0.08, 0, 1);
    }

    /// <summary>
    /// The radius grows 8% plus up to 0.04 from detail, clamped to [0.10,0.44].
    /// </summary>
    private static void BoostOrbit(Dictionary<string, double> values, double detail, double pro)
    {
        values["radius"] = Math.Clamp(values["radius"] * 1.08 + detail * 0.04, 0.10, 0.44);
        values["paramH"] = values["radius"];
        values["paramM"] = Math.Clamp(Read(values, "paramM", 0.40) + pro * 0.22, 0, 1);
    }

    /// <summary>
    /// The primary is the foot with the higher combined confidence, and ties go to the right foot.
    /// The secondary point is always the right foot, even when it is also primary.
    /// </summary>
    private static void BoostStep(Dictionary<string, double> values, GpuMotionAnchorFrameField field, double pro)
    {
        var left = field.Best(GpuMotionAnchorKind.LeftFoot, GpuMotionAnchorKind.Step);
        var right = field.Best(GpuMotionAnchorKind.RightFoot, GpuMotionAnchorKind.Step);
        var primary = left.Confidence + left.TrackingConfidence > right.Confidence + right.TrackingConfidence ? left : right;
        values["centerX"] = primary.X;
        values["centerY"] = Math.Clamp(primary.Y, 0.58, 0.95);
        values["paramF"] = values["centerX"];
        values["paramG"] = values["centerY"];
        values["secondaryX"] = right.X;
        values["secondaryY"] = Math.Clamp(right.Y, 0.58, 0.95);
        values["radius"] = Math.Clamp(primary.Radius * 0.74, 0.04, 0.20);
        values["paramH"] = values["radius"];
        values["paramM"] = Math.Clamp(Read(values, "paramM", 0.50) + pro * 0.22, 0, 1);
    }

    /// <summary>
    /// The hand with the larger |vx| + confidence becomes primary. The secondary point lies 1.95
    /// velocity units ahead. A slow hand's direction falls back to its offset from the frame
    /// center.
    /// </summary>
    private static void BoostSwipe(Dictionary<string, double> values, GpuMotionAnchorFrameField field, double motion)
    {
        var left = field.Best(GpuMotionAnchorKind.LeftHand, GpuMotionAnchorKind.Swipe);
        var right = field.Best(GpuMotionAnchorKind.RightHand, GpuMotionAnchorKind.Swipe);
        var primary = Math.Abs(left.VelocityX) + left.Confidence > Math.Abs(right.VelocityX) + right.Confidence ? left : right;
        values["centerX"] = primary.X;
        values["centerY"] = Math.Clamp(primary.Y, 0.12, 0.70);
        values["paramF"] = values["centerX"];
        values["paramG"] = values["centerY"];
        values["secondaryX"] = Math.Clamp(primary.X + primary.VelocityX * 1.95, 0, 1);
        values["secondaryY"] = Math.Clamp(primary.Y + primary.VelocityY * 1.95, 0, 1);
        values["paramI"] = Math.Clamp(Math.Abs(primary.VelocityX) > 0.020 ? primary.VelocityX * 2.4 : primary.X - 0.5, -1, 1);
        values["paramJ"] = Math.Clamp(Math.Abs(primary.VelocityY) > 0.020 ? primary.VelocityY * 2.4 : primary.Y - 0.5, -1, 1);
        values["paramK"] = Math.Clamp(Read(values, "paramK", 0.08) + motion * 0.24, 0, 1);
    }

    /// <summary>
    /// Overwrites paramJ with a Y position, replacing the direction written for beat effects. The
    /// offset uses |vy|, so it never lies above centerY.
    /// </summary>
    private static void BoostBounce(Dictionary<string, double> values, GpuMotionAnchor anchor, double motion)
    {
        values["secondaryY"] = Math.Clamp(values["centerY"] + Math.Abs(anchor.VelocityY) * 1.24, 0, 1);
        values["paramJ"] = values["secondaryY"];
        values["paramP"] = Math.Clamp(Read(values, "paramP", 0.30) + motion * 0.30 + anchor.TrackingConfidence * 0.10, 0, 1);
    }

    /// <summary>
    /// Mode defaults to 0 here but to 1 in the other readers. Both fall below 2 and resolve to
    /// Core.
    /// </summary>
    private static GpuMotionAnchorKind ResolveColorTrailPreferredAnchor(Dictionary<string, double> values, GpuMotionAnchorKind fallback)
    {
        var mode = Read(values, "BeatFxColorTrailTargetMode", 0);
        if (Read(values, "BeatFxColorTrailBackgroundMode", 0) >= 0.5) return GpuMotionAnchorKind.ObjectPrimary;
        if (mode >= 2 && mode < 3) return GpuMotionAnchorKind.Head;
        if (mode >= 3 && mode < 4) return GpuMotionAnchorKind.Swipe;
        if (mode >= 4 && mode < 5) return GpuMotionAnchorKind.Step;
        if (mode >= 5 && mode < 6) return GpuMotionAnchorKind.Core;
        if (mode >= 6) return GpuMotionAnchorKind.ObjectPrimary;
        return GpuMotionAnchorKind.Core;
    }

    /// <summary>
    /// Checks run in order and the first match wins. For example, an id containing both "Foot" and
    /// "Head" resolves to Step.
    /// </summary>
    private static GpuMotionAnchorKind ResolvePreferredAnchor(string effectId)
    {
        if (Contains(effectId, "ColorTrailPro")) return GpuMotionAnchorKind.EnergyCenter;
        if (Contains(effectId, "FootStepSpark", "Step", "Foot")) return GpuMotionAnchorKind.Step;
        if (Contains(effectId, "ArmSwipeTrail", "Swipe", "Hand")) return GpuMotionAnchorKind.Swipe;
        if (Contains(effectId, "Face", "Head")) return GpuMotionAnchorKind.Head;
        if (Contains(effectId, "HipColorTrail", "CoreOrbitGlow", "BodyBounceSlam", "CleanPoseGlow", "Pose")) return GpuMotionAnchorKind.Core;
        return Contains(effectId, "Power", "Surge", "Light", "Energy", "Object")
            ? GpuMotionAnchorKind.ObjectPrimary
            : GpuMotionAnchorKind.EnergyCenter;
    }

    /// <summary>
    /// Case-insensitive substring test. A blank value gives false and blank tokens are ignored.
    /// </summary>
    private static bool Contains(string value, params string[] tokens)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        foreach (var token in tokens) if (!string.IsNullOrWhiteSpace(token) && value.Contains(token, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static bool HasAny(Dictionary<string, double> values, params string[] keys)
    {
        foreach (var key in keys) if (!string.IsNullOrWhiteSpace(key) && values.ContainsKey(key)) return true;
        return false;
    }

    private static void Write(Dictionary<string, double> values, string key, double value) => values[key] = Sanitize(value);
    /// <summary>
    /// Stored values are sanitized, but the fallback is returned as given.
    /// </summary>
    private static double Read(Dictionary<string, double> values, string key, double fallback) => values.TryGetValue(key, out var v) ? Sanitize(v) : fallback;
    private static double Lerp(double a, double b, double t) => Sanitize(a + (b - a) * Math.Clamp(t, 0, 1));
    private static double Sanitize(double value) => double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;
    /// <summary>
    /// Multiplies by 31 per character with int wraparound, which gives the same result on every
    /// run, unlike string.GetHashCode. The remainder is under 1000000 in magnitude, so Math.Abs
    /// cannot overflow. The result lies in [0,1).
    /// </summary>
    private static double StableHash(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return 0;
        unchecked
        {
            var hash = 17;
            foreach (var ch in value) hash = hash * 31 + ch;
            return Math.Abs(hash % 1000000) / 1000000.0;
        }
    }
}

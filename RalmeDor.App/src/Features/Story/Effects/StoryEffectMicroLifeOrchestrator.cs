/*
 * Rewrites one segment's effect parameter dictionary in place so its motion, micro-life, particle,
 * light, shadow and drift values respect an envelope such as StoryEffectEnvelopeBuilder produces.
 * Each value starts from the dictionary, or from a default chosen by effect kind (substrings of
 * EffectId) and by motion-owner flags already stored as numbers. The values are then scaled and
 * capped by the envelope and narrowed by a run of stages: restrained reveal, GMAD-like,
 * motion-owner family, impact pulse, focus subject, CTA and a gated End phase. Most stages only
 * lower values, but the particles owner branch and the pulse light floor raise them, so stage
 * order decides the result. Everything is written back, together with nlrs keys carrying the
 * envelope's caps.
 */
using RalmeDor.App.RenderEngineV2.VideoStory;

namespace RalmeDor.App.Features.Story.Effects;

public sealed class StoryEffectMicroLifeOrchestrator
{
    /// <summary>
    /// A null segment or envelope leaves everything untouched.
    /// </summary>
    public void Apply(VideoStoryEffectSegment segment, StoryEffectEnvelope envelope)
    {
        if (segment == null || envelope == null)
        {
            return;
        }

        // A missing dictionary is created and assigned to the segment, so all writes below land on
        // the segment.
        var p = segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var isCtaLike = envelope.IsCtaPassive || segment.Phase == VideoStoryScenePhase.OutroHold;
        // A segment counts as payoff-like through its phase, its PayoffAccent role, or a primary
        // phase key of "End" in any case.
        var isPayoffLike = segment.Phase == VideoStoryScenePhase.Payoff || segment.Role == VideoStoryEffectRole.PayoffAccent || string.Equals(segment.PrimaryPhaseKey, "End", StringComparison.OrdinalIgnoreCase);
        var effectId = segment.EffectId ?? string.Empty;
        // Effect kinds are case-insensitive substring matches on EffectId, and a missing id
        // matches none of them.
        var isImpactPulse = effectId.IndexOf("ImpactPulse", StringComparison.OrdinalIgnoreCase) >= 0;
        var isDepthPull = effectId.IndexOf("DepthPull", StringComparison.OrdinalIgnoreCase) >= 0;
        var isFocusSubject = effectId.IndexOf("FocusSubject", StringComparison.OrdinalIgnoreCase) >= 0;
        // This is computed from the original focus flag, so the promotion to focus subject just
        // below does not make a segment GMAD-like.
        var isGmadLike = effectId.IndexOf("GMAD", StringComparison.OrdinalIgnoreCase) >= 0 || isFocusSubject || segment.Role == VideoStoryEffectRole.PayoffAccent;
        // Boolean flags are stored as doubles and count as true above 0.5.
        var motionOwnerActive = Get(p, "baseMotionSelectorActive", 0.0) > 0.5;
        var motionPinned = Get(p, "baseMotionEffectPinned", 0.0) > 0.5 || Get(p, "baseMotionMustPersist", 0.0) > 0.5;
        var motionOwnerSuppressed = Get(p, "baseMotionOwnerSuppressed", 0.0) > 0.5;
        // The family code is rounded: 1 means particles, 2 flow and 3 pulse. Any other value,
        // including the missing default 0, selects no family branch.
        var motionPrimaryFamily = (int)Math.Round(Get(p, "baseMotionPrimaryFamily", 0.0));
        var motionOwnerParticles = motionPrimaryFamily == 1;
        var motionOwnerFlow = motionPrimaryFamily == 2;
        var motionOwnerPulse = motionPrimaryFamily == 3;
        // A pulse-family owner on a payoff-like, non-CTA segment whose id lacks GMAD is handled as
        // a focus subject for the defaults and stages below.
        if (motionOwnerActive && !motionOwnerSuppressed && !isCtaLike && isPayoffLike && motionOwnerPulse && effectId.IndexOf("GMAD", StringComparison.OrdinalIgnoreCase) < 0)
        {
            isFocusSubject = true;
        }

        // The lowercase key wins, then the capitalised one, then the kind default. The result is
        // always capped by the envelope's motion intensity.
        var intensity = Get(p, "intensity", Get(p, "Intensity", isImpactPulse ? 0.72 : (isFocusSubject ? 0.82 : 0.70)));
        intensity = Math.Min(intensity, envelope.MotionIntensityCap);

        var strength = Get(p, "strength", isFocusSubject ? 0.90 : (isDepthPull ? 1.18 : 0.92));
        var speed = Get(p, "speed", isImpactPulse ? 0.16 : (isFocusSubject ? 0.08 : 0.12));
        var radius = Get(p, "radius", isImpactPulse ? 0.14 : (isFocusSubject ? 0.14 : 0.18));
        var lifeAmount = Get(p, "lifeAmount", isImpactPulse ? 0.10 : (isFocusSubject ? 0.04 : 0.08));
        // The default particle amount is derived from the uncapped life amount; for example, a
        // life of 0.08 gives 0.036.
        var particleAmount = Get(p, "particleAmount", isFocusSubject ? 0.04 : (lifeAmount * 0.45));
        var lightPulse = Get(p, "lightPulseAmount", isImpactPulse ? 0.08 : (isFocusSubject ? 0.05 : 0.04));
        var shadowAmount = Get(p, "shadowAmount", isFocusSubject ? 0.08 : 0.08);
        var sourceDrift = Get(p, "sourceDrift", isFocusSubject ? 0.004 : 0.01);
        var destDrift = Get(p, "destDrift", isFocusSubject ? 0.005 : 0.012);
        var baseIntensity = Get(p, "baseMotionIntensity", isFocusSubject ? 0.03 : (isDepthPull ? 0.22 : (isImpactPulse ? 0.10 : 0.18)));
        // The base strength defaults to the base intensity as read, before any cap is applied.
        var baseStrength = Get(p, "baseMotionStrength", baseIntensity);
        var baseSpeed = Get(p, "baseMotionSpeed", isFocusSubject ? 0.05 : (isImpactPulse ? 0.08 : 0.10));
        var baseLifeAmount = Get(p, "baseMotionLifeAmount", isFocusSubject ? 0.03 : (lifeAmount * 0.4));
        var baseRadius = Get(p, "baseMotionRadius", isFocusSubject ? 0.14 : radius);
        var baseSuppressed = Get(p, "baseMotionUnderlaySuppressed", 0.0) > 0.5;

        // Strength and speed are scaled rather than capped; for example, a Hook multiplier of 0.68
        // turns a strength of 0.92 into about 0.626.
        strength *= envelope.MotionStrengthMultiplier;
        speed *= envelope.MotionSpeedMultiplier;
        lifeAmount = Math.Min(lifeAmount, envelope.MicroLifeAmountCap);
        particleAmount = Math.Min(particleAmount, envelope.ParticleAmountCap);
        lightPulse = Math.Min(lightPulse, envelope.LightPulseCap);
        shadowAmount = Math.Min(shadowAmount, envelope.ShadowCap);
        sourceDrift = Math.Min(sourceDrift, envelope.DriftCap);
        destDrift = Math.Min(destDrift, envelope.DriftCap);
        baseIntensity = Math.Min(baseIntensity, envelope.MotionIntensityCap);
        baseLifeAmount = Math.Min(baseLifeAmount, envelope.MicroLifeAmountCap);
        baseRadius = Math.Clamp(baseRadius, 0.10, 0.32);

        // Without strong reveal, intensity drops to 88% of the cap (a cap of 0.50 gives 0.44),
        // strength is cut by 12% and light pulse by 44%.
        if (!envelope.AllowStrongReveal)
        {
            intensity = Math.Min(intensity, envelope.MotionIntensityCap * 0.88);
            strength *= 0.88;
            lightPulse *= 0.56;
        }

        // GMAD-like effects keep only small fractions of the envelope caps and always suppress the
        // base underlay at this point.
        if (isGmadLike)
        {
            radius = Math.Min(radius, 0.18);
            lifeAmount = Math.Min(lifeAmount, envelope.MicroLifeAmountCap * 0.28);
            particleAmount = Math.Min(particleAmount, envelope.ParticleAmountCap * 0.16);
            lightPulse = Math.Min(lightPulse, envelope.LightPulseCap * 0.24);
            shadowAmount = Math.Min(shadowAmount, envelope.ShadowCap * 0.40);
            sourceDrift = Math.Min(sourceDrift, envelope.DriftCap * 0.20);
            destDrift = Math.Min(destDrift, envelope.DriftCap * 0.22);
            baseIntensity = Math.Min(baseIntensity, isPayoffLike ? 0.010 : 0.030);
            baseStrength = Math.Min(baseStrength, 0.10);
            baseSpeed = Math.Min(baseSpeed, 0.05);
            baseLifeAmount = Math.Min(baseLifeAmount, envelope.MicroLifeAmountCap * 0.04);
            baseRadius = Math.Min(baseRadius, 0.14);
            baseSuppressed = true;
        }

        if (motionOwnerActive)
        {
            if (motionOwnerParticles)
            {
                // Particle owners get raised floors that can exceed the envelope's motion
                // intensity cap and any GMAD limits set above. Later stages can still lower them.
                baseIntensity = Math.Max(baseIntensity, 0.32);
                baseStrength = Math.Max(baseStrength, 0.32);
                baseSpeed = Math.Max(baseSpeed, 0.14);
            }
            else if (motionOwnerFlow)
            {
                baseIntensity = Math.Min(baseIntensity, isImpactPulse ? 0.12 : 0.18);
                baseStrength = Math.Min(baseStrength, 0.24);
                baseSpeed = Math.Min(baseSpeed, 0.12);
                baseLifeAmount = Math.Min(baseLifeAmount, envelope.MicroLifeAmountCap * 0.24);
                baseRadius = Math.Min(baseRadius, 0.20);
            }
            else if (motionOwnerPulse)
            {
                baseIntensity = Math.Min(baseIntensity, isPayoffLike ? 0.020 : 0.060);
                baseStrength = Math.Min(baseStrength, 0.14);
                baseSpeed = Math.Min(baseSpeed, 0.06);
                baseLifeAmount = Math.Min(baseLifeAmount, envelope.MicroLifeAmountCap * 0.08);
                baseRadius = Math.Min(baseRadius, 0.16);
                particleAmount = Math.Min(particleAmount, envelope.ParticleAmountCap * 0.36);
                destDrift = Math.Min(destDrift, envelope.DriftCap * 0.28);
                sourceDrift = Math.Min(sourceDrift, envelope.DriftCap * 0.24);
                // Pulse owners raise light pulse to min(LightPulseCap, 0.10), which can undo the
                // reductions made earlier.
                lightPulse = Math.Max(lightPulse, Math.Min(envelope.LightPulseCap, 0.10));
                // This assignment replaces any suppression set by the GMAD stage, and so does the
                // one in the focus-subject stage.
                baseSuppressed = isPayoffLike && isFocusSubject;
            }
        }

        if (isImpactPulse)
        {
            baseIntensity = Math.Min(baseIntensity, motionOwnerPulse ? 0.020 : 0.12);
            baseStrength = Math.Min(baseStrength, motionOwnerPulse ? 0.12 : 0.22);
            baseSpeed = Math.Min(baseSpeed, 0.10);
        }

        if (isFocusSubject)
        {
            baseIntensity = Math.Min(baseIntensity, isPayoffLike ? 0.020 : 0.04);
            baseStrength = Math.Min(baseStrength, 0.12);
            baseSpeed = Math.Min(baseSpeed, 0.05);
            baseLifeAmount = Math.Min(baseLifeAmount, envelope.MicroLifeAmountCap * 0.05);
            baseRadius = Math.Min(baseRadius, 0.16);
            baseSuppressed = isPayoffLike;
        }

        // CTA-like segments get fixed ceilings that apply on top of all the envelope caps.
        if (isCtaLike)
        {
            intensity = Math.Min(intensity, 0.28);
            strength = Math.Min(strength, 0.84);
            speed = Math.Min(speed, 0.12);
            lifeAmount = Math.Min(lifeAmount, 0.06);
            particleAmount = Math.Min(particleAmount, 0.02);
            lightPulse = Math.Min(lightPulse, 0.06);
            shadowAmount = Math.Min(shadowAmount, 0.06);
            sourceDrift = Math.Min(sourceDrift, 0.006);
            destDrift = Math.Min(destDrift, 0.006);
            baseIntensity = Math.Min(baseIntensity, 0.10);
            baseStrength = Math.Min(baseStrength, 0.14);
            baseSpeed = Math.Min(baseSpeed, 0.08);
            baseLifeAmount = Math.Min(baseLifeAmount, 0.03);
        }

        // An End-phase segment whose image C may not go full loses all life and particles and is
        // held to low intensity.
        if (!envelope.AllowImageCFull && string.Equals(segment.PrimaryPhaseKey, "End", StringComparison.OrdinalIgnoreCase))
        {
            intensity = Math.Min(intensity, 0.46);
            lifeAmount = 0;
            particleAmount = 0;
            lightPulse = Math.Min(lightPulse, 0.04);
            shadowAmount = Math.Min(shadowAmount, 0.04);
            sourceDrift = Math.Min(sourceDrift, 0.006);
            destDrift = Math.Min(destDrift, 0.006);
            baseIntensity = Math.Min(baseIntensity, 0.03);
            baseLifeAmount = 0;
        }

        // Marker flags are recorded for readers of the dictionary. Pinning counts only when the
        // owner is not suppressed.
        p["microLifeRespectedMotionOwner"] = 1.0;
        p["microLifeMotionPinned"] = motionPinned && !motionOwnerSuppressed ? 1.0 : 0.0;
        p["intensity"] = intensity;
        // Both casings are written so that either lookup sees the same final intensity.
        p["Intensity"] = intensity;
        p["strength"] = strength;
        p["speed"] = speed;
        // Only the effect radius is clamped here, to a maximum of 0.18 for GMAD-like effects and
        // 0.28 otherwise. The base radius was clamped earlier.
        p["radius"] = Math.Clamp(radius, 0.10, isGmadLike ? 0.18 : 0.28);
        p["lifeAmount"] = lifeAmount;
        p["particleAmount"] = particleAmount;
        p["lightPulseAmount"] = lightPulse;
        p["shadowAmount"] = shadowAmount;
        p["sourceDrift"] = sourceDrift;
        p["destDrift"] = destDrift;
        p["baseMotionIntensity"] = baseIntensity;
        p["baseMotionStrength"] = baseStrength;
        p["baseMotionSpeed"] = baseSpeed;
        p["baseMotionLifeAmount"] = baseLifeAmount;
        p["baseMotionRadius"] = baseRadius;
        // Positions fall back from the base-specific key to the generic one, then to the centre
        // defaults; secondary positions fall back to the primary centre.
        p["baseMotionCenterX"] = Get(p, "baseMotionCenterX", Get(p, "centerX", 0.5));
        p["baseMotionCenterY"] = Get(p, "baseMotionCenterY", Get(p, "centerY", 0.48));
        p["baseMotionSecondaryX"] = Get(p, "baseMotionSecondaryX", Get(p, "secondaryX", Get(p, "centerX", 0.5)));
        p["baseMotionSecondaryY"] = Get(p, "baseMotionSecondaryY", Get(p, "secondaryY", Get(p, "centerY", 0.48)));
        p["baseMotionSecondaryRadius"] = Get(p, "baseMotionSecondaryRadius", Get(p, "secondaryRadius", 0.16));
        // Existing base values are kept but capped by the envelope, and missing ones get defaults
        // chosen by motion-owner family.
        p["baseMotionParticleAmount"] = Math.Min(Get(p, "baseMotionParticleAmount", motionOwnerParticles ? 0.08 : (motionOwnerPulse ? 0.0 : 0.02)), envelope.ParticleAmountCap);
        p["baseMotionLightPulseAmount"] = Math.Min(Get(p, "baseMotionLightPulseAmount", motionOwnerPulse ? 0.01 : (motionOwnerParticles ? 0.04 : 0.02)), envelope.LightPulseCap);
        p["baseMotionShadowAmount"] = Math.Min(Get(p, "baseMotionShadowAmount", motionOwnerPulse ? 0.02 : 0.04), envelope.ShadowCap);
        p["baseMotionSourceDrift"] = Math.Min(Get(p, "baseMotionSourceDrift", motionOwnerPulse ? 0.003 : (motionOwnerParticles ? 0.016 : 0.006)), envelope.DriftCap);
        p["baseMotionDestDrift"] = Math.Min(Get(p, "baseMotionDestDrift", motionOwnerPulse ? 0.004 : (motionOwnerParticles ? 0.020 : 0.008)), envelope.DriftCap);
        p["baseMotionUnderlaySuppressed"] = baseSuppressed ? 1.0 : 0.0;
        // The visibility cap follows the primary phase key and is floored at 0.
        p["nlrsVisibilityCap"] = Math.Max(0.0, ResolvePrimaryCap(envelope, segment));
        p["nlrsPassive"] = isCtaLike ? 1.0 : 0.0;
        p["nlrsStrongRevealAllowed"] = envelope.AllowStrongReveal ? 1.0 : 0.0;
        p["nlrsTargetPresenceCap"] = envelope.TargetPresenceCap;
    }

    /// <summary>
    /// "End" maps to C's cap, "Mid" to B's, and anything else, including a null key, to A's.
    /// </summary>
    private static double ResolvePrimaryCap(StoryEffectEnvelope env, VideoStoryEffectSegment segment)
    {
        if (string.Equals(segment.PrimaryPhaseKey, "End", StringComparison.OrdinalIgnoreCase))
        {
            return env.ImageCCap;
        }

        if (string.Equals(segment.PrimaryPhaseKey, "Mid", StringComparison.OrdinalIgnoreCase))
        {
            return env.ImageBCap;
        }

        return env.ImageACap;
    }

    /// <summary>
    /// Returns the fallback when the key is absent. Fallback expressions are evaluated even when
    /// the key exists.
    /// </summary>
    private static double Get(Dictionary<string, double> p, string key, double fallback)
    {
        return p.TryGetValue(key, out var value) ? value : fallback;
    }
}

/*
 * Turns a video story effect plan into one envelope per segment, in the plan's segment order. Each
 * envelope records the narration zone at the segment midpoint, the reveal state and visibility cap
 * of images A, B and C at that moment, and the effect caps and permission flags derived from them.
 * BuildForSegment fills the raw fields first, then ApplyPhasePolicy derives caps and flags, and
 * only then are the dominant image and guidance text chosen. The guidance step reads IsCtaPassive,
 * which only the policy sets.
 */
using RalmeDor.App.Features.Story.Reveal;
using RalmeDor.App.Features.Story.Timing;
using RalmeDor.App.RenderEngineV2.VideoStory;

namespace RalmeDor.App.Features.Story.Effects;

public sealed class StoryEffectEnvelopeBuilder
{
    /// <summary>
    /// Returns an empty list when there is no effect plan. The timeline and reveal plan may be null
    /// and are passed through to each segment unchanged.
    /// </summary>
    public List<StoryEffectEnvelope> Build(StoryNarrationTimeline timeline, RevealPlan? revealPlan, VideoStoryEffectPlan? effectPlan)
    {
        var output = new List<StoryEffectEnvelope>();
        if (effectPlan == null)
        {
            return output;
        }

        foreach (var segment in effectPlan.OrderedSegments)
        {
            output.Add(BuildForSegment(timeline, revealPlan, segment));
        }

        return output;
    }

    public StoryEffectEnvelope BuildForSegment(StoryNarrationTimeline timeline, RevealPlan? revealPlan, VideoStoryEffectSegment segment)
    {
        // The midpoint is the single sample time for the zone and all three reveal tracks; for
        // example, a segment from 4.0 to 6.0 samples at 5.0.
        var mid = segment.StartSeconds + ((segment.EndSeconds - segment.StartSeconds) * 0.5);
        var zone = ResolveZone(timeline, segment, mid);
        // With no reveal plan or no track of this kind, the window is null, so the image's state
        // falls back to Hidden and its cap to 0 below.
        var winA = ResolveWindow(revealPlan?.GetTrack(RevealTrackKind.ImageA), mid);
        var winB = ResolveWindow(revealPlan?.GetTrack(RevealTrackKind.ImageB), mid);
        var winC = ResolveWindow(revealPlan?.GetTrack(RevealTrackKind.ImageC), mid);

        // A zone that cannot be resolved, for example because the timeline has no zones, is
        // replaced by one inferred from the segment's phase.
        var env = new StoryEffectEnvelope
        {
            SegmentId = segment.Id,
            Phase = segment.Phase,
            ZoneType = zone?.ZoneType ?? InferZoneFromPhase(segment.Phase),
            StartSeconds = segment.StartSeconds,
            EndSeconds = segment.EndSeconds,
            MidSeconds = mid,
            ImageAState = winA?.State ?? RevealState.Hidden,
            ImageBState = winB?.State ?? RevealState.Hidden,
            ImageCState = winC?.State ?? RevealState.Hidden,
            ImageACap = winA?.MaxVisibilityPercent ?? 0,
            ImageBCap = winB?.MaxVisibilityPercent ?? 0,
            ImageCCap = winC?.MaxVisibilityPercent ?? 0
        };

        // The policy must run before BuildGuidance, which branches on IsCtaPassive, a flag set
        // only by the policy.
        ApplyPhasePolicy(env);
        env.DominantImageLabel = ResolveDominantImage(env);
        env.GuidanceSummary = BuildGuidance(env);
        return env;
    }

    /// <summary>
    /// Picks the zone whose half-open range [start, end) contains the time, so a time of 3.0 with
    /// zones 0–3 and 3–6 lands in the second zone. A null timeline or an empty zone list gives
    /// null.
    /// </summary>
    private static NarrationZone? ResolveZone(StoryNarrationTimeline timeline, VideoStoryEffectSegment segment, double mid)
    {
        var zones = timeline?.Zones;
        if (zones == null || zones.Count == 0)
        {
            return null;
        }

        var containing = zones.FirstOrDefault(z => mid >= z.StartSeconds && mid < z.EndSeconds);
        if (containing != null)
        {
            return containing;
        }

        // When no zone contains the time, the zone with the nearest midpoint wins; with zones 0–3
        // and 3–6 and a time of 10, the midpoints 1.5 and 4.5 give the second zone. OrderBy is
        // stable, so ties go to the earlier zone.
        return zones.OrderBy(z => Math.Abs(Mid(z) - mid)).FirstOrDefault();
    }

    private static double Mid(NarrationZone zone)
    {
        return zone.StartSeconds + ((zone.EndSeconds - zone.StartSeconds) * 0.5);
    }

    /// <summary>
    /// Uses the same containment-then-nearest-midpoint rule as ResolveZone for reveal windows. An
    /// empty window list gives null.
    /// </summary>
    private static RevealWindow? ResolveWindow(ImageRevealTrack? track, double atSeconds)
    {
        if (track == null)
        {
            return null;
        }

        return track.Windows.FirstOrDefault(w => atSeconds >= w.StartSeconds && atSeconds < w.EndSeconds)
               ?? track.Windows.OrderBy(w => Math.Abs((w.StartSeconds + ((w.EndSeconds - w.StartSeconds) * 0.5)) - atSeconds)).FirstOrDefault();
    }

    /// <summary>
    /// Fallback mapping used when the timeline yields no zone. Both RevealToB and SceneB, as well
    /// as any unlisted phase, map to Build.
    /// </summary>
    private static StoryZoneType InferZoneFromPhase(VideoStoryScenePhase phase)
    {
        return phase switch
        {
            VideoStoryScenePhase.SceneA => StoryZoneType.Hook,
            VideoStoryScenePhase.RevealToB => StoryZoneType.Build,
            VideoStoryScenePhase.SceneB => StoryZoneType.Build,
            VideoStoryScenePhase.RevealToC => StoryZoneType.Reveal,
            VideoStoryScenePhase.Payoff => StoryZoneType.Payoff,
            VideoStoryScenePhase.OutroHold => StoryZoneType.Cta,
            _ => StoryZoneType.Build
        };
    }

    /// <summary>
    /// Sets flags first, then per-zone caps, then recomputes AllowImageCFull, then narrows
    /// TargetPresenceCap. The default branch overrides flags computed at the top, so that order
    /// must be kept.
    /// </summary>
    private static void ApplyPhasePolicy(StoryEffectEnvelope env)
    {
        env.IsPayoffZone = env.ZoneType == StoryZoneType.Payoff;
        env.IsCtaPassive = env.ZoneType == StoryZoneType.Cta || env.Phase == VideoStoryScenePhase.OutroHold;
        // This first value is kept only for payoff or CTA-passive envelopes. Every other envelope
        // gets the stricter recomputation further down.
        env.AllowImageCFull = env.ImageCState == RevealState.Full || env.IsPayoffZone || env.IsCtaPassive || (env.ZoneType == StoryZoneType.Reveal && env.ImageCCap >= 0.94);
        // Because && binds tighter than ||, the last clause reads as (Build && ImageBCap >= 0.80).
        env.AllowStrongReveal = env.ZoneType == StoryZoneType.Payoff || (env.ZoneType == StoryZoneType.Reveal && env.ImageCCap >= 0.70) || env.ZoneType == StoryZoneType.Build && env.ImageBCap >= 0.80;
        env.AllowTransitionEscalation = env.ZoneType != StoryZoneType.Hook;
        env.AllowDominantTargetImage = env.ZoneType != StoryZoneType.Hook && env.ZoneType != StoryZoneType.Cta;

        switch (env.ZoneType)
        {
            case StoryZoneType.Hook:
                env.MotionIntensityCap = StoryEffectDefaults.HookMotionIntensityCap;
                env.MotionStrengthMultiplier = 0.68;
                env.MotionSpeedMultiplier = 0.68;
                env.MicroLifeAmountCap = StoryEffectDefaults.HookLifeCap;
                env.ParticleAmountCap = StoryEffectDefaults.ParticleCapHook;
                env.LightPulseCap = 0.04;
                env.ShadowCap = 0.06;
                env.DriftCap = StoryEffectDefaults.DriftCapHook;
                env.TransitionIntensityCap = StoryEffectDefaults.HookTransitionIntensityCap;
                // Target presence can never exceed the visibility cap of the image the phase is
                // working toward, either B or C.
                env.TargetPresenceCap = Math.Min(StoryEffectDefaults.HookTargetPresenceCap, InferTargetCap(env));
                break;
            case StoryZoneType.Build:
                env.MotionIntensityCap = StoryEffectDefaults.BuildMotionIntensityCap;
                env.MotionStrengthMultiplier = 0.80;
                env.MotionSpeedMultiplier = 0.82;
                env.MicroLifeAmountCap = StoryEffectDefaults.BuildLifeCap;
                env.ParticleAmountCap = StoryEffectDefaults.ParticleCapBuild;
                env.LightPulseCap = 0.08;
                env.ShadowCap = 0.12;
                env.DriftCap = StoryEffectDefaults.DriftCapBuild;
                env.TransitionIntensityCap = StoryEffectDefaults.BuildTransitionIntensityCap;
                env.TargetPresenceCap = Math.Min(StoryEffectDefaults.BuildTargetPresenceCap, InferTargetCap(env));
                break;
            case StoryZoneType.Reveal:
                env.MotionIntensityCap = StoryEffectDefaults.RevealMotionIntensityCap;
                env.MotionStrengthMultiplier = 0.88;
                env.MotionSpeedMultiplier = 0.88;
                env.MicroLifeAmountCap = StoryEffectDefaults.RevealLifeCap;
                env.ParticleAmountCap = StoryEffectDefaults.ParticleCapReveal;
                env.LightPulseCap = 0.12;
                env.ShadowCap = 0.14;
                env.DriftCap = StoryEffectDefaults.DriftCapReveal;
                env.TransitionIntensityCap = StoryEffectDefaults.RevealTransitionIntensityCap;
                env.TargetPresenceCap = Math.Min(StoryEffectDefaults.RevealTargetPresenceCap, InferTargetCap(env));
                break;
            case StoryZoneType.Payoff:
                env.MotionIntensityCap = StoryEffectDefaults.PayoffMotionIntensityCap;
                env.MotionStrengthMultiplier = 0.92;
                env.MotionSpeedMultiplier = 0.90;
                env.MicroLifeAmountCap = StoryEffectDefaults.PayoffLifeCap;
                env.ParticleAmountCap = StoryEffectDefaults.ParticleCapPayoff;
                env.LightPulseCap = 0.14;
                env.ShadowCap = 0.14;
                env.DriftCap = StoryEffectDefaults.DriftCapPayoff;
                env.TransitionIntensityCap = StoryEffectDefaults.PayoffTransitionIntensityCap;
                // Payoff takes its default presence cap directly, with no limit from the image
                // caps.
                env.TargetPresenceCap = StoryEffectDefaults.PayoffTargetPresenceCap;
                break;
            // Covers Cta and any zone type not listed above. It disables transitions and turns off
            // the strong-reveal, escalation and dominant-target flags computed earlier.
            default:
                env.MotionIntensityCap = StoryEffectDefaults.CtaMotionIntensityCap;
                env.MotionStrengthMultiplier = 0.54;
                env.MotionSpeedMultiplier = 0.58;
                env.MicroLifeAmountCap = StoryEffectDefaults.CtaLifeCap;
                env.ParticleAmountCap = StoryEffectDefaults.ParticleCapCta;
                env.LightPulseCap = 0.04;
                env.ShadowCap = 0.06;
                env.DriftCap = StoryEffectDefaults.DriftCapCta;
                env.TransitionIntensityCap = 0.0;
                env.TargetPresenceCap = 1.0;
                env.AllowStrongReveal = false;
                env.AllowTransitionEscalation = false;
                env.AllowDominantTargetImage = false;
                break;
        }

        // Outside payoff and CTA-passive, a Full state alone is not enough. Image C also needs a
        // cap of at least 0.999, or the zone must be Reveal with a cap of at least 0.94. For
        // example, a Build envelope with C Full at cap 0.90 ends up false.
        if (!env.IsPayoffZone && !env.IsCtaPassive)
        {
            env.AllowImageCFull = env.ImageCCap >= 0.999 && env.ImageCState == RevealState.Full || (env.ZoneType == StoryZoneType.Reveal && env.ImageCCap >= 0.94);
        }

        if (!env.AllowImageCFull)
        {
            // When C may not go full, presence is limited to C's cap plus a small margin, floored
            // at 0. For example, a Reveal zone with ImageCCap 0.60 gives at most 0.62, and a Build
            // zone with 0.60 gives 0.61.
            env.TargetPresenceCap = Math.Min(env.TargetPresenceCap, Math.Max(0, env.ImageCCap + (env.ZoneType == StoryZoneType.Reveal ? 0.02 : 0.01)));
        }
    }

    /// <summary>
    /// RevealToC, Payoff and OutroHold phases take C's cap, and every other phase takes B's. The
    /// phase can differ from the zone, since the zone comes from the timeline.
    /// </summary>
    private static double InferTargetCap(StoryEffectEnvelope env)
    {
        if (env.Phase == VideoStoryScenePhase.RevealToC || env.Phase == VideoStoryScenePhase.Payoff || env.Phase == VideoStoryScenePhase.OutroHold)
        {
            return env.ImageCCap;
        }

        return env.ImageBCap;
    }

    /// <summary>
    /// Ties favour C, then B, so equal caps of 0, as with no reveal plan, give "Image C".
    /// </summary>
    private static string ResolveDominantImage(StoryEffectEnvelope env)
    {
        if (env.ImageCCap >= env.ImageBCap && env.ImageCCap >= env.ImageACap)
        {
            return "Image C";
        }

        if (env.ImageBCap >= env.ImageACap)
        {
            return "Image B";
        }

        return "Image A";
    }

    /// <summary>
    /// The CTA-passive check comes first, so it overrides the zone text. Payoff and any unlisted
    /// zone get the last message.
    /// </summary>
    private static string BuildGuidance(StoryEffectEnvelope env)
    {
        if (env.IsCtaPassive)
        {
            return "CTA is passive. Hold the winner image, avoid new reveal, and strip spike motion.";
        }

        if (env.ZoneType == StoryZoneType.Hook)
        {
            return "Hook must stay readable. Keep motion subtle and prevent transitions from solving the visual mystery too early.";
        }

        if (env.ZoneType == StoryZoneType.Build)
        {
            return "Build can intensify, but image B must still read as a meaningful stage rather than a throwaway bridge.";
        }

        if (env.ZoneType == StoryZoneType.Reveal)
        {
            return "Reveal can breathe harder, but the target image may only show as far as the reveal gate permits.";
        }

        return "Payoff may go full, but the motion should support clarity instead of hiding the answer.";
    }
}

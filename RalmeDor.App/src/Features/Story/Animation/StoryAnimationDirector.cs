using RalmeDor.App.Features.Story.Effects;
using RalmeDor.App.RenderEngineV2.VideoStory;

namespace RalmeDor.App.Features.Story.Animation;

/// <summary>
/// Runs the animation planner over every segment of a plan that has an envelope, scales the
/// segment's motion params by the profile's multipliers, stamps the profile's timing, and counts
/// the intents.
/// </summary>
public sealed class StoryAnimationDirector
{
    private readonly StoryAnimationPlanner _planner = new();

    public StoryAnimationTelemetry Apply(VideoStoryEffectPlan plan, IReadOnlyList<StoryEffectEnvelope> envelopes)
    {
        var telemetry = new StoryAnimationTelemetry();
        // A null plan returns "NoPlan" with all counts at zero.
        if (plan == null)
        {
            telemetry.Summary = "NoPlan";
            return telemetry;
        }

        foreach (var segment in plan.OrderedSegments)
        {
            // Envelopes match by exact SegmentId, and the first match wins. A null envelope list
            // skips every segment. Skipped segments are neither changed nor counted.
            var envelope = envelopes?.FirstOrDefault(e => string.Equals(e.SegmentId, segment.Id, StringComparison.Ordinal));
            if (envelope == null)
                continue;

            // Params are changed in place, so applying the same plan twice compounds every
            // multiplier.
            var profile = _planner.Build(envelope, segment);
            // A segment with no params gets an empty dictionary, so nothing is scaled and only the
            // anim keys are written.
            var p = segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Only params the segment already carries are scaled; missing ones stay missing.
            Scale(p, profile.IntensityMultiplier, "intensity", "Intensity");
            Scale(p, profile.StrengthMultiplier, "strength");
            Scale(p, profile.SpeedMultiplier, "speed");
            Scale(p, profile.RadiusMultiplier, "radius");
            Scale(p, profile.LifeMultiplier, "lifeAmount");
            Scale(p, profile.ParticleMultiplier, "particleAmount");
            Scale(p, profile.PulseMultiplier, "lightPulseAmount");
            Scale(p, profile.ShadowMultiplier, "shadowAmount");
            Scale(p, profile.DriftMultiplier, "sourceDrift", "destDrift");
            // The dictionary holds only doubles, so the intent is stored as its enum number and
            // flags as 1.0 or 0.0.
            p["animIntent"] = (double)profile.Intent;
            p["animAttackSec"] = profile.AttackSeconds;
            p["animSettleSec"] = profile.SettleSeconds;
            p["animPreserveReadability"] = profile.PreserveReadability ? 1.0 : 0.0;
            p["animPayoffBloom"] = profile.AddPayoffBloom ? 1.0 : 0.0;
            p["animPassiveDecay"] = profile.PassiveDecay ? 1.0 : 0.0;
            p["animSuppressSpoilerLift"] = profile.SuppressSpoilerLift ? 1.0 : 0.0;
            Count(telemetry, profile.Intent);
        }

        telemetry.Summary = $"Readable={telemetry.ReadableHoldCount}; Build={telemetry.TensionBuildCount}; Handoff={telemetry.HandoffRevealCount}; Reveal={telemetry.RevealPressureCount}; Payoff={telemetry.PayoffBloomCount}; Passive={telemetry.PassiveHoldCount}";
        return telemetry;
    }

    private static void Scale(Dictionary<string, double> p, double multiplier, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (p.TryGetValue(key, out var value))
                p[key] = value * multiplier;
        }
    }

    private static void Count(StoryAnimationTelemetry telemetry, StoryAnimationIntent intent)
    {
        switch (intent)
        {
            case StoryAnimationIntent.ReadableHold: telemetry.ReadableHoldCount++; break;
            case StoryAnimationIntent.TensionBuild: telemetry.TensionBuildCount++; break;
            case StoryAnimationIntent.HandoffReveal: telemetry.HandoffRevealCount++; break;
            case StoryAnimationIntent.RevealPressure: telemetry.RevealPressureCount++; break;
            case StoryAnimationIntent.PayoffBloom: telemetry.PayoffBloomCount++; break;
            // Any intent other than the five named ones is counted as passive.
            default: telemetry.PassiveHoldCount++; break;
        }
    }
}

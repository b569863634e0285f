/*
 * Turns a story effect envelope and one video story effect segment into an animation profile.
 * Build copies the identity fields and picks one intent through a fixed priority chain. It then
 * fills the profile's multipliers, timing and flags from that intent, and finally attaches a label
 * and guidance text keyed to the same intent. Intent must be set before the later steps, because
 * each of them reads it back from the profile. The planner keeps no state between calls.
 */
using RalmeDor.App.Features.Story.Effects;
using RalmeDor.App.Features.Story.Timing;
using RalmeDor.App.RenderEngineV2.VideoStory;

namespace RalmeDor.App.Features.Story.Animation;

public sealed class StoryAnimationPlanner
{
    /// <summary>
    /// Creates a fresh profile on every call, so the caller owns the result. Any flag an intent
    /// branch leaves untouched keeps its false default.
    /// </summary>
    public StoryAnimationProfile Build(StoryEffectEnvelope envelope, VideoStoryEffectSegment segment)
    {
        var profile = new StoryAnimationProfile
        {
            SegmentId = segment.Id,
            ZoneType = envelope.ZoneType,
            Phase = segment.Phase,
            Intent = ResolveIntent(envelope, segment)
        };

        // Runs after the initializer because it switches on profile.Intent. Every branch
        // overwrites all nine multipliers, which otherwise default to 1.
        ApplyDefaults(profile);
        profile.Label = ResolveLabel(profile.Intent);
        profile.GuidanceSummary = ResolveGuidance(profile.Intent);
        return profile;
    }

    /// <summary>
    /// Checks run in priority order and the first match wins, so reordering them changes results.
    /// For example, a PayoffAccent segment in the RevealToC phase returns ReadableHold at the
    /// second check and never reaches RevealPressure.
    /// </summary>
    private static StoryAnimationIntent ResolveIntent(StoryEffectEnvelope envelope, VideoStoryEffectSegment segment)
    {
        // A passive CTA envelope or the OutroHold phase overrides every role and phase check
        // below.
        if (envelope.IsCtaPassive || segment.Phase == VideoStoryScenePhase.OutroHold)
        {
            return StoryAnimationIntent.PassiveHold;
        }

        // Payoff accents fall back to a readable hold unless the effect id equals
        // VS|Payoff.PresenceShock, ignoring case. That one id falls through to the next check and,
        // being a PayoffAccent, gets PayoffBloom.
        if (segment.Role == VideoStoryEffectRole.PayoffAccent
            && !string.Equals(segment.EffectId, "VS|Payoff.PresenceShock", StringComparison.OrdinalIgnoreCase))
        {
            return StoryAnimationIntent.ReadableHold;
        }

        if (segment.Phase == VideoStoryScenePhase.Payoff || segment.Role == VideoStoryEffectRole.PayoffAccent)
        {
            return StoryAnimationIntent.PayoffBloom;
        }

        // This is checked before the reveal phases, so a Transition segment in RevealToC yields
        // HandoffReveal rather than RevealPressure.
        if (segment.Role == VideoStoryEffectRole.Transition)
        {
            return StoryAnimationIntent.HandoffReveal;
        }

        if (segment.Phase == VideoStoryScenePhase.RevealToC)
        {
            return StoryAnimationIntent.RevealPressure;
        }

        if (segment.Phase == VideoStoryScenePhase.RevealToB)
        {
            return StoryAnimationIntent.HandoffReveal;
        }

        // Either the envelope's Build zone or the SceneB phase is enough. Anything not matched by
        // this point ends as ReadableHold.
        if (envelope.ZoneType == StoryZoneType.Build || segment.Phase == VideoStoryScenePhase.SceneB)
        {
            return StoryAnimationIntent.TensionBuild;
        }

        return StoryAnimationIntent.ReadableHold;
    }

    /// <summary>
    /// Every multiplier set here is at most 1.0, so a profile only damps an effect relative to its
    /// base values. Attack and settle times come from the shared StoryAnimationDefaults constants
    /// for each intent.
    /// </summary>
    private static void ApplyDefaults(StoryAnimationProfile profile)
    {
        switch (profile.Intent)
        {
            case StoryAnimationIntent.ReadableHold:
                profile.IntensityMultiplier = 0.90;
                profile.StrengthMultiplier = 0.92;
                profile.SpeedMultiplier = 0.82;
                profile.RadiusMultiplier = 0.96;
                profile.LifeMultiplier = 0.56;
                profile.ParticleMultiplier = 0.34;
                profile.PulseMultiplier = 0.42;
                profile.ShadowMultiplier = 0.62;
                profile.DriftMultiplier = 0.48;
                profile.AttackSeconds = StoryAnimationDefaults.HookAttackSeconds;
                profile.SettleSeconds = StoryAnimationDefaults.HookSettleSeconds;
                profile.PreserveReadability = true;
                profile.SuppressSpoilerLift = true;
                break;
            // Unlike the other intents, TensionBuild never sets SuppressSpoilerLift, so on a new
            // profile it stays false.
            case StoryAnimationIntent.TensionBuild:
                profile.IntensityMultiplier = 0.96;
                profile.StrengthMultiplier = 0.94;
                profile.SpeedMultiplier = 0.90;
                profile.RadiusMultiplier = 0.88;
                profile.LifeMultiplier = 0.60;
                profile.ParticleMultiplier = 0.34;
                profile.PulseMultiplier = 0.42;
                profile.ShadowMultiplier = 0.62;
                profile.DriftMultiplier = 0.56;
                profile.AttackSeconds = StoryAnimationDefaults.BuildAttackSeconds;
                profile.SettleSeconds = StoryAnimationDefaults.BuildSettleSeconds;
                profile.PreserveReadability = true;
                break;
            case StoryAnimationIntent.HandoffReveal:
                profile.IntensityMultiplier = 0.90;
                profile.StrengthMultiplier = 0.88;
                profile.SpeedMultiplier = 0.84;
                profile.RadiusMultiplier = 0.86;
                profile.LifeMultiplier = 0.52;
                profile.ParticleMultiplier = 0.26;
                profile.PulseMultiplier = 0.32;
                profile.ShadowMultiplier = 0.54;
                profile.DriftMultiplier = 0.48;
                profile.AttackSeconds = StoryAnimationDefaults.RevealAttackSeconds;
                profile.SettleSeconds = StoryAnimationDefaults.RevealSettleSeconds;
                profile.SuppressSpoilerLift = true;
                profile.PreserveReadability = true;
                break;
            case StoryAnimationIntent.RevealPressure:
                profile.IntensityMultiplier = 0.96;
                profile.StrengthMultiplier = 0.92;
                profile.SpeedMultiplier = 0.88;
                profile.RadiusMultiplier = 0.84;
                profile.LifeMultiplier = 0.58;
                profile.ParticleMultiplier = 0.32;
                profile.PulseMultiplier = 0.38;
                profile.ShadowMultiplier = 0.58;
                profile.DriftMultiplier = 0.52;
                profile.AttackSeconds = StoryAnimationDefaults.RevealAttackSeconds;
                profile.SettleSeconds = StoryAnimationDefaults.RevealSettleSeconds;
                profile.SuppressSpoilerLift = true;
                profile.PreserveReadability = true;
                break;
            // PayoffBloom is the only intent that sets SuppressSpoilerLift to false explicitly. It
            // also sets AddPayoffBloom to false, so this intent leaves that flag off.
            case StoryAnimationIntent.PayoffBloom:
                profile.IntensityMultiplier = 0.88;
                profile.StrengthMultiplier = 0.86;
                profile.SpeedMultiplier = 0.78;
                profile.RadiusMultiplier = 0.82;
                profile.LifeMultiplier = 0.34;
                profile.ParticleMultiplier = 0.10;
                profile.PulseMultiplier = 0.18;
                profile.ShadowMultiplier = 0.38;
                profile.DriftMultiplier = 0.22;
                profile.AttackSeconds = StoryAnimationDefaults.PayoffAttackSeconds;
                profile.SettleSeconds = StoryAnimationDefaults.PayoffSettleSeconds;
                profile.AddPayoffBloom = false;
                profile.PreserveReadability = true;
                profile.SuppressSpoilerLift = false;
                break;
            // Reached by PassiveHold and by any intent not named above. It is the only branch that
            // sets PassiveDecay.
            default:
                profile.IntensityMultiplier = 0.76;
                profile.StrengthMultiplier = 0.80;
                profile.SpeedMultiplier = 0.76;
                profile.RadiusMultiplier = 1.0;
                profile.LifeMultiplier = 0.38;
                profile.ParticleMultiplier = 0.18;
                profile.PulseMultiplier = 0.24;
                profile.ShadowMultiplier = 0.44;
                profile.DriftMultiplier = 0.28;
                profile.AttackSeconds = StoryAnimationDefaults.PassiveAttackSeconds;
                profile.SettleSeconds = StoryAnimationDefaults.PassiveSettleSeconds;
                profile.PreserveReadability = true;
                profile.PassiveDecay = true;
                profile.SuppressSpoilerLift = true;
                break;
        }
    }

    /// <summary>
    /// The discard arm covers PassiveHold along with any unlisted intent, matching the default
    /// branch of ApplyDefaults.
    /// </summary>
    private static string ResolveLabel(StoryAnimationIntent intent)
        => intent switch
        {
            StoryAnimationIntent.ReadableHold => "Readable opening hold",
            StoryAnimationIntent.TensionBuild => "Localized tension build",
            StoryAnimationIntent.HandoffReveal => "Readable handoff",
            StoryAnimationIntent.RevealPressure => "Bound reveal pressure",
            StoryAnimationIntent.PayoffBloom => "Payoff clarity and settle",
            _ => "Passive CTA settle"
        };

    /// <summary>
    /// Keyed on the same intents as ResolveLabel, so adding an intent needs matching arms here, in
    /// ResolveLabel and in ApplyDefaults.
    /// </summary>
    private static string ResolveGuidance(StoryAnimationIntent intent)
        => intent switch
        {
            StoryAnimationIntent.ReadableHold => "Open with readable motion that guides the eye without flooding the frame.",
            StoryAnimationIntent.TensionBuild => "Escalate only where the story earns attention; never flood the whole frame.",
            StoryAnimationIntent.HandoffReveal => "Use one clear handoff function and avoid effect stacking that muddies the next image.",
            StoryAnimationIntent.RevealPressure => "Increase pressure around the bound target while keeping spoilers capped.",
            StoryAnimationIntent.PayoffBloom => "Resolve the payoff with clarity first; any accent must stay local and secondary.",
            _ => "The ending should breathe softly and never add a new visual demand."
        };
}

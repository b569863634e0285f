/*
 * Caps on story effect strength for each story phase, grouped by what they limit, plus the
 * micro-life execution modes and the decisions an effect check can return.
 */
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Effects;

public enum MicroLifeExecutionMode
{
    AmbientAuto,
    AmbientWithAccentPeak,
    AccentOnly
}

public enum StoryEffectDecisionKind
{
    Allow,
    Soften,
    Clamp,
    Passive,
    Block
}

public static class StoryEffectDefaults
{
    /// <summary>
    /// Within each group the caps rise from hook through build and reveal to payoff, and Cta sits
    /// lowest; for motion, 0.28 is under the hook's 0.36.
    /// </summary>
    public const double HookMotionIntensityCap = 0.36;
    public const double BuildMotionIntensityCap = 0.46;
    public const double RevealMotionIntensityCap = 0.56;
    public const double PayoffMotionIntensityCap = 0.64;
    public const double CtaMotionIntensityCap = 0.28;

    public const double HookLifeCap = 0.08;
    public const double BuildLifeCap = 0.14;
    public const double RevealLifeCap = 0.22;
    public const double PayoffLifeCap = 0.28;
    public const double CtaLifeCap = 0.06;

    /// <summary>
    /// The target presence and transition groups have no Cta cap.
    /// </summary>
    public const double HookTargetPresenceCap = 0.14;
    public const double BuildTargetPresenceCap = 0.22;
    public const double RevealTargetPresenceCap = 0.34;
    public const double PayoffTargetPresenceCap = 0.60;

    public const double HookTransitionIntensityCap = 0.40;
    public const double BuildTransitionIntensityCap = 0.50;
    public const double RevealTransitionIntensityCap = 0.60;
    public const double PayoffTransitionIntensityCap = 0.66;

    /// <summary>
    /// Here and for drift, the Cta cap equals the hook cap: 0.02 and 0.006.
    /// </summary>
    public const double ParticleCapHook = 0.02;
    public const double ParticleCapBuild = 0.06;
    public const double ParticleCapReveal = 0.10;
    public const double ParticleCapPayoff = 0.12;
    public const double ParticleCapCta = 0.02;

    public const double DriftCapHook = 0.006;
    public const double DriftCapBuild = 0.014;
    public const double DriftCapReveal = 0.024;
    public const double DriftCapPayoff = 0.030;
    public const double DriftCapCta = 0.006;
}

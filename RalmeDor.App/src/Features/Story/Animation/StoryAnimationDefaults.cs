/*
 * Attack and settle times in seconds for each story beat, plus the animation intents.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeDor.App.Features.Story.Animation;

public static class StoryAnimationDefaults
{
    /// <summary>
    /// Attacks shorten from the hook's 0.28 to the payoff's 0.14; added to its settle, the hook
    /// spans 0.28 + 0.72 = 1.00 s.
    /// </summary>
    public const double HookAttackSeconds = 0.28;
    public const double BuildAttackSeconds = 0.22;
    public const double RevealAttackSeconds = 0.16;
    public const double PayoffAttackSeconds = 0.14;
    public const double PassiveAttackSeconds = 0.20;

    public const double HookSettleSeconds = 0.72;
    public const double BuildSettleSeconds = 0.54;
    public const double RevealSettleSeconds = 0.38;
    public const double PayoffSettleSeconds = 0.42;
    public const double PassiveSettleSeconds = 0.66;
}

public enum StoryAnimationIntent
{
    ReadableHold,
    TensionBuild,
    HandoffReveal,
    RevealPressure,
    PayoffBloom,
    PassiveHold
}

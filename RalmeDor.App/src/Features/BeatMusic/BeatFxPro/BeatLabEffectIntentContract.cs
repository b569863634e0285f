/*
 * Holds the anchor, render scope, trigger mode, motion flag, cooldown and strength label requested
 * for one effect, and answers scope and trigger checks by comparing strings without regard to
 * case.
 */
namespace RalmeDor.App.Features.BeatMusic.BeatFxPro;

internal sealed record BeatLabEffectIntentContract(
    string AnchorTarget,
    string RenderScope, // Smart, FullScene
    string TriggerMode,
    bool MotionRequired,
    double CooldownSeconds,
    string UserStrengthLabel)
{
    /// <summary>
    /// IsFullScene and IsSmart match only their exact words, so any other scope makes both false,
    /// and a null RenderScope throws.
    /// </summary>
    public bool IsFullScene => RenderScope.Equals("FullScene", StringComparison.OrdinalIgnoreCase);
    public bool IsSmart => RenderScope.Equals("Smart", StringComparison.OrdinalIgnoreCase);
    public bool UsesBeatAndMotion => TriggerMode.Equals("BeatAndMotion", StringComparison.OrdinalIgnoreCase);
}

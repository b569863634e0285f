/*
 * Holds the string ids of the Video Story transitions, each prefixed "VS|Transition.", and a
 * numeric mode enum that shares the names of the first three ids.
 */
namespace RalmeDor.App.Effects.Gpu.VideoStory.Transitions;

public static class TransitionEffectIds
{
    public const string RealitySliceTear = "VS|Transition.RealitySliceTear";
    public const string InkRevealMorph = "VS|Transition.InkRevealMorph";
    public const string DimensionalTearMorph = "VS|Transition.DimensionalTearMorph";
    public const string RevealTearMorph = "VS|Transition.RevealTearMorph";
    public const string CineForwardGate = "VS|Transition.CineForwardGate";
    public const string CineThreeStageGate = "VS|Transition.CineThreeStageGate";
}

public enum VsTransitionCpuMode
{
    /// <summary>
    /// Numbering starts at 1, so the default value 0 matches no named mode.
    /// </summary>
    RealitySliceTear = 1,
    InkRevealMorph = 2,
    DimensionalTearMorph = 3
}

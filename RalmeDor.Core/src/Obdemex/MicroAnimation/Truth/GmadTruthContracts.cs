/*
 * Holds the fixed weights and score ceilings for a card score, and clamps a final score to 0..100.
 * The ten weights add up to 1.00: 0.16+0.14+0.12+0.12+0.08+0.08+0.05+0.10+0.10+0.05.
 */
namespace RalmeDor.Core.Obdemex.MicroAnimation.Truth;

/// <summary>
/// GMAD Card 评分合同。
/// 权重总和 = 1.00；封顶阈值用来保护 Excellent，
/// 不得被无视导致 Excellent 虚高。
/// </summary>
public static class GmadTruthContracts
{
    public const double TimingWeight = 0.16;
    public const double FamilyFitWeight = 0.14;
    public const double TargetWeight = 0.12;
    public const double ExecutorWeight = 0.12;
    public const double PreviewVisibilityWeight = 0.08;
    public const double RenderParityWeight = 0.08;
    public const double AssetSuitabilityWeight = 0.05;
    public const double YoutubeRestraintWeight = 0.10;
    public const double PromiseWeight = 0.10;
    public const double DetectionWeight = 0.05;

    /// <summary>
    /// The caps are ceilings on the 0..100 scale and all lie between 39 and 79, so any cap that
    /// applies keeps a score below 80.
    /// </summary>
    public const double NoRenderableExecutorCap = 49.0;
    public const double NoTargetCap = 39.0;
    public const double PreviewWindowMissingCap = 69.0;
    public const double MissingParityCap = 79.0;
    public const double AmbientFallbackCap = 74.0;
    public const double ParityMismatchCap = 59.0;
    public const double PromiseMismatchCap = 64.0;
    public const double DetectionFallbackCap = 72.0;
    public const double ScriptLiteralNoVisibleExecutorCap = 58.0;

    /// <summary>把最终分数钳到 0..100 主尺度。</summary>
    public static double ClampScore(double value)
    {
        // Values outside the range move to the nearest bound, so 104.2 becomes 100 and -3 becomes
        // 0.
        return System.Math.Clamp(value, 0d, 100d);
    }
}

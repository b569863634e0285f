/*
 * Turns any envelope, null included, into one with three phase ratios that sum to one and four
 * amounts held within fixed bounds, falling back to built-in defaults when none is given.
 */
namespace RalmeDor.App.Features.BeatMusic.BeatFxPro;

internal sealed record BeatFxProEnvelope(
    double AnticipationRatio,
    double ImpactRatio,
    double RecoveryRatio,
    double PrePullAmount,
    double SlamAmount,
    double RecoilAmount,
    double ImpactSharpness)
{
    public static BeatFxProEnvelope Normalize(BeatFxProEnvelope? source)
    {
        source ??= new BeatFxProEnvelope(0.24, 0.18, 0.58, 0.10, 0.42, 0.12, 0.82);
        var anticipation = Clamp(source.AnticipationRatio, 0.05, 0.45);
        var impact = Clamp(source.ImpactRatio, 0.05, 0.35);
        var recovery = Clamp(source.RecoveryRatio, 0.15, 0.80);
        // Clamped ratios are rescaled by their sum; for example, 0.45, 0.35 and 0.80 give a total
        // of 1.60, so the anticipation ratio becomes about 0.28.
        var total = Math.Max(0.001, anticipation + impact + recovery);

        return source with
        {
            AnticipationRatio = anticipation / total,
            ImpactRatio = impact / total,
            RecoveryRatio = recovery / total,
            PrePullAmount = Clamp(source.PrePullAmount, 0, 1),
            SlamAmount = Clamp(source.SlamAmount, 0, 1.5),
            RecoilAmount = Clamp(source.RecoilAmount, 0, 1),
            ImpactSharpness = Clamp(source.ImpactSharpness, 0.1, 1)
        };
    }

    /// <summary>
    /// NaN or infinite input falls to the lower bound, so positive infinity yields min, not max.
    /// </summary>
    private static double Clamp(double value, double min, double max) =>
        double.IsNaN(value) || double.IsInfinity(value)
            ? min
            : Math.Max(min, Math.Min(max, value));
}

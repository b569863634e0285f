namespace RalmeDor.App.Effects.Gpu.VideoStory.Quality;

/// <summary>
/// Holds a layer's shader params inside its quality contract before they are packed: non-finite
/// values become 0, the centre points stay on the frame, the radii stay under the contract's
/// ceilings, and a local-only effect keeps its particle, light and shadow spill under the
/// contract's background influence. That geometry is the motion kernels' slot layout
/// (strength, noise, speed, life, centre, radius, secondary circle, particle, light, shadow,
/// drift); other kernels pack their own layouts, so their params are only made finite.
/// </summary>
public static class StoryEffectParamSanitizer
{
    public static StoryShaderParamSet Apply(string? effectId, StoryShaderParamSet p, StoryEffectQualityContract contract)
    {
        if (effectId == null || !effectId.StartsWith("VS|Motion.", StringComparison.OrdinalIgnoreCase))
        {
            return new StoryShaderParamSet(
                Finite(p.A), Finite(p.B), Finite(p.C), Finite(p.D), Finite(p.E), Finite(p.F), Finite(p.G), Finite(p.H),
                Finite(p.I), Finite(p.J), Finite(p.K), Finite(p.L), Finite(p.M), Finite(p.N), Finite(p.O), Finite(p.P),
                Finite(p.Q), Finite(p.R), Finite(p.S), Finite(p.T), Finite(p.U), Finite(p.V), Finite(p.W), Finite(p.X));
        }

        float spill = contract.LocalOnly ? contract.MaxBackgroundInfluence : float.MaxValue;
        return new StoryShaderParamSet(
            Finite(p.A),
            Finite(p.B),
            Finite(p.C),
            Finite(p.D),
            Finite(p.E),
            Clamp01(p.F),
            Clamp01(p.G),
            contract.ClampRadius(Finite(p.H)),
            Clamp01(p.I),
            Clamp01(p.J),
            contract.ClampSecondaryRadius(Finite(p.K)),
            Math.Min(Finite(p.L), spill),
            Math.Min(Finite(p.M), spill),
            Math.Min(Finite(p.N), spill),
            Finite(p.O),
            Finite(p.P),
            Finite(p.Q),
            Finite(p.R),
            Finite(p.S),
            Finite(p.T),
            Finite(p.U),
            Finite(p.V),
            Finite(p.W),
            Finite(p.X));
    }

    private static float Finite(float value) => float.IsFinite(value) ? value : 0f;

    private static float Clamp01(float value) => Math.Clamp(Finite(value), 0f, 1f);
}

using System.Collections.Concurrent;

namespace RalmeDor.App.Effects.Gpu.VideoStory.Quality;

/// <summary>
/// Finishes a shader layer over the frame below it. Replace output is polished through the
/// effect's look profile (temporal smoothing for heavy effects, one smoother per effect id);
/// the other modes mix the shader output into the base at the given alpha. Scene Director
/// effects protect the base's highlights from the additive modes.
/// </summary>
public static class StoryEffectLookProcessor
{
    private static readonly ConcurrentDictionary<string, StoryTemporalFrameSmoother> Smoothers = new(StringComparer.OrdinalIgnoreCase);

    public static byte[] PolishReplaceOutput(byte[] baseRgba, byte[] shaderRgba, string? effectId, int frameIndex)
    {
        if (shaderRgba == null || baseRgba == null || shaderRgba.Length != baseRgba.Length)
            return shaderRgba ?? baseRgba!;

        if (string.IsNullOrWhiteSpace(effectId) || !StoryEffectLookProfileResolver.Resolve(effectId).UseTemporalSmoothing)
            return shaderRgba;

        var smoother = Smoothers.GetOrAdd(effectId, id => new StoryTemporalFrameSmoother(id));
        lock (smoother)
        {
            return smoother.Apply(shaderRgba, frameIndex);
        }
    }

    public static byte[] Blend(byte[] baseRgba, byte[] shaderRgba, StoryShaderBlendMode mode, float alpha, bool sceneDirector, string? effectId, int frameIndex)
    {
        if (shaderRgba == null || baseRgba == null || shaderRgba.Length != baseRgba.Length)
            return baseRgba!;

        float a = Math.Clamp(alpha, 0f, 1f);
        var output = new byte[baseRgba.Length];
        for (int i = 0; i < baseRgba.Length; i += 4)
        {
            for (int c = 0; c < 3; c++)
            {
                float b = baseRgba[i + c] / 255f;
                float s = shaderRgba[i + c] / 255f;
                float mixed = mode switch
                {
                    StoryShaderBlendMode.AdditiveEnergy => b + s * a,
                    StoryShaderBlendMode.ScreenLight => b + (1f - (1f - b) * (1f - s) - b) * a,
                    StoryShaderBlendMode.MaxLight => b + (Math.Max(b, s) - b) * a,
                    // SoftLock moves less where the base is already bright or dark, so the subject's
                    // tones hold while the mid-tones take the effect.
                    StoryShaderBlendMode.SoftLock => b + (s - b) * a * (1f - Math.Abs(b - 0.5f)),
                    _ => b + (s - b) * a
                };

                // Scene Director layers never push a channel past the brighter of base and shader,
                // which keeps the additive modes from clipping the subject's highlights.
                if (sceneDirector)
                    mixed = Math.Min(mixed, Math.Max(b, s));

                output[i + c] = (byte)Math.Clamp((int)Math.Round(mixed * 255f), 0, 255);
            }

            output[i + 3] = baseRgba[i + 3];
        }

        return output;
    }
}

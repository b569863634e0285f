namespace RalmeDor.App.Effects.Gpu.VideoStory.Quality;

public enum StoryEffectQualityTier
{
    Standard,
    Premium,
    Signature
}

public enum StoryEffectCostClass
{
    Light,
    Medium,
    Heavy
}

/// <summary>
/// How an effect's frames are finished: whether consecutive frames are blended and how much of
/// the previous frame is kept (0 = none).
/// </summary>
public readonly record struct StoryEffectLookProfile(bool UseTemporalSmoothing, float TemporalStrength);

/// <summary>
/// Heavy effects (signature tier or heavy cost) blend each frame with the one before to hide
/// frame-to-frame shimmer; local Scene Director effects and light effects are left sharp.
/// </summary>
public static class StoryEffectLookProfileResolver
{
    public static StoryEffectLookProfile Resolve(string? effectId)
    {
        if (string.IsNullOrWhiteSpace(effectId))
            return new StoryEffectLookProfile(false, 0f);

        StoryEffectQualityContract contract = StoryEffectQualityContractResolver.Resolve(effectId);
        if (contract.CostClass == StoryEffectCostClass.Heavy || contract.QualityTier == StoryEffectQualityTier.Signature)
            return new StoryEffectLookProfile(true, 0.18f);

        return new StoryEffectLookProfile(false, 0f);
    }
}

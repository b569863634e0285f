using RalmeDor.App.Effects.Gpu.VideoStory.Quality;
using Xunit;

namespace RalmeDor.Tests.AppRender;

public class StoryEffectQualityContractTests
{
    [Fact]
    public void Resolve_LocalEffect_KeepsItsRadiusUnlessWideInfluenceIsAllowed()
    {
        var local = StoryEffectQualityContractResolver.Resolve("VS|SD.Local.UnstableLight");
        // The flag is passed as 1 in the parameter dictionary.
        var wide = StoryEffectQualityContractResolver.Resolve("VS|SD.Local.UnstableLight", new() { ["allowWideInfluence"] = 1 });

        Assert.Equal(StoryEffectQualityTier.Premium, local.QualityTier);
        Assert.Equal(0.24f, local.RadiusCeiling, 3);
        Assert.Equal(0.46f, wide.RadiusCeiling, 3);
    }

    // Without wide mode a parameter can only lower a ceiling, and the quality boost is capped.
    [Fact]
    public void Resolve_ParamsAskingForMore_AreHeldToTheDefaultCeilings()
    {
        var contract = StoryEffectQualityContractResolver.Resolve(
            "VS|SD.Local.UnstableLight",
            new() { ["maxRadius"] = 0.9, ["qualityBoost"] = 2.0 });

        // A maxRadius of 0.9, far above 0.24, changes nothing without wide mode.
        Assert.Equal(0.24f, contract.RadiusCeiling, 3);
        Assert.Equal(1.40f, contract.IntensityCeiling, 3);
    }
}

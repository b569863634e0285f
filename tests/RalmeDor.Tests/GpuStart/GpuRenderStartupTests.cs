using RalmeDor.App.RenderEngineV2;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using Xunit;

namespace RalmeDor.Tests.GpuStart;

public class GpuRenderStartupTests
{
    // Without Direct3D the start goes on, and the pass-through that every effect falls back to
    // takes stills and clips alike.
    [Fact]
    public void Initialize_WithoutDirect3D_StillRegistersThePassThroughForClips()
    {
        GpuRenderStartup.Initialize();

        var clip = new SlideRenderInfo { PrimarySource = new VideoMediaSource("a", "a.mp4") };
        Assert.True(EffectRegistry.TryValidateEffectKeyForSlide("VS|PassThrough", clip, out var reason), reason);
    }
}

/*
 * Checks what GpuRenderStartup.Initialize registers on a host without Direct3D, by querying the
 * shared EffectRegistry and the surface decode router afterwards.
 */
using RalmeDor.App.Effects.Gpu.VideoStory;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using RalmeDor.Core.RenderEngineV2.NativeGpu.VideoInput;
using Xunit;

namespace RalmeDor.Tests.GpuStart;

public class GpuRenderStartupTests
{
    // Without Direct3D the start goes on with the pass-through alone, which takes stills and clips
    // alike; no Direct3D effect or surface decoder is registered.
    [Fact]
    public void Initialize_WithoutDirect3D_RegistersOnlyThePassThrough()
    {
        GpuRenderStartup.Initialize();

        Assert.True(EffectRegistry.TryResolve("VS|PassThrough", out var passThrough));
        Assert.IsType<VsPassThroughEffect>(passThrough);
        // A clip source must also validate for the pass-through, not only a still.
        var clip = new SlideRenderInfo { PrimarySource = new VideoMediaSource("a", "a.mp4") };
        Assert.True(EffectRegistry.TryValidateEffectKeyForSlide("VS|PassThrough", clip, out var reason), reason);
        // Each of these ids must fail to resolve, and the failing id is reported as the assertion
        // message.
        foreach (var direct3D in new[] { VideoStoryEffectDefaults.MotionEffectId, "VS|ShadowDelay", "VS|SD.Local.UnstableLight" })
            Assert.False(EffectRegistry.TryResolve(direct3D, out _), direct3D);
        Assert.Equal(0, NativeGpuVideoSurfaceDecodeRouter.RegisteredCount);
    }
}

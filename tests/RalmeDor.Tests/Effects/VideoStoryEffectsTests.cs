/*
 * Checks VideoStory effect helpers that run without a GPU. The areas covered are a transition's
 * source check, ambient refresh windows, parameter sanitizing against a quality contract,
 * still-image motion, delay frames, the CPU transition compositor, depth estimation, visual-probe
 * parameters, temporal smoothing and base motion. Types not reachable directly are called by name
 * through reflection, either via CallApp or, in the first compositor test, with Invoke directly.
 * Each check feeds small hand-built inputs and compares exact outputs or thresholds.
 */
using RalmeDor.App.Effects.Gpu.VideoStory;
using RalmeDor.App.Effects.Gpu.VideoStory.Quality;
using RalmeDor.App.Effects.Gpu.VideoStory.Transitions;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using Xunit;

namespace RalmeDor.Tests.Effects;

public class VideoStoryEffectsTests
{
    // A transition needs two stills; a video as the second source is refused before any work.
    [Fact]
    public async Task Transition_WithVideoAsSecondSource_IsRefused()
    {
        var effect = new VsTransitionRevealTearMorphHybridEffect(null);
        var slide = new SlideRenderInfo
        {
            DurationSeconds = 1.0,
            PrimarySource = new ImageMediaSource("a", "a.png"),
            SecondarySource = new VideoMediaSource("b", "b.mp4")
        };
        var job = new RenderJob { OutputSettings = new RenderOutputSettings { Width = 64, Height = 64, FrameRate = 30 } };

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => effect.RenderAsync(slide, job));
        Assert.Contains("VS_TRANSITION_INVALID_SOURCE", ex.Message);
    }

    [Fact]
    public void AmbientContinuity_VideoFramesShareMapsWithinARefreshWindow()
    {
        // Video source mode is on with a 0.5 s refresh. Times 0.10 and 0.45 share the first window
        // while 0.55 starts the next, so their continuity keys differ.
        var values = new Dictionary<string, double> { ["videoSourceMode"] = 1, ["sdAmbientVideoRefreshSeconds"] = 0.5 };

        var a = AmbientVideoContinuityPlanner.Resolve("VS|SD.Ambient.FrostLens", values, "DynamicFrame", 0.10);
        var b = AmbientVideoContinuityPlanner.Resolve("VS|SD.Ambient.FrostLens", values, "DynamicFrame", 0.45);
        var c = AmbientVideoContinuityPlanner.Resolve("VS|SD.Ambient.FrostLens", values, "DynamicFrame", 0.55);
        // FastPreview uses a 1.0 s interval instead, so 0.55 s still falls in window 0.
        var preview = AmbientVideoContinuityPlanner.Resolve("VS|SD.Ambient.FrostLens", values, "FastPreview", 0.55);

        Assert.True(a.IsVideoFrame);
        Assert.Equal(a.ContinuityKey, b.ContinuityKey);
        Assert.NotEqual(b.ContinuityKey, c.ContinuityKey);
        Assert.Equal(1.0, preview.RefreshIntervalSeconds, 3);
        Assert.Equal(0, preview.RefreshWindow);
    }

    [Theory]
    [InlineData("VS|SD.Ambient.FrostLens", "StaticSourceImage", "StillImageSource")]
    [InlineData("VS|SD.Local.RevealPulse", "DynamicFrame", "NotAmbient")]
    public void AmbientContinuity_StillsAndLocalEffectsHaveNoWindows(string effectId, string source, string reason)
    {
        // Video source mode is on in both cases. The still source, or the Local effect id, alone
        // rules out a video frame window, and Reason names which one applied.
        var plan = AmbientVideoContinuityPlanner.Resolve(effectId, new Dictionary<string, double> { ["videoSourceMode"] = 1 }, source, 2.0);

        Assert.False(plan.IsVideoFrame);
        Assert.Equal(reason, plan.Reason);
    }

    [Fact]
    public void ParamSanitizer_HoldsMotionGeometryToTheContract()
    {
        var contract = new StoryEffectQualityContract("VS|Motion.CineAnchorFlow", StoryEffectQualityTier.Standard, StoryEffectCostClass.Light,
            localOnly: true, intensityCeiling: 1f, radiusCeiling: 0.30f, secondaryRadiusCeiling: 0.20f, maxBackgroundInfluence: 0.10f, blendAlphaCeiling: 1f, falloff: 0.5f);
        // The raw values include a NaN, one negative value and several values above the contract's
        // ceilings.
        var raw = new StoryShaderParamSet(float.NaN, 1f, 1f, 0f, 0f, 1.4f, -0.2f, 0.9f, 0.5f, 0.5f, 0.9f, 0.6f, 0.05f, 0.6f, 0f, 0f);

        // For the Motion id, A becomes 0 and values above the ceilings are held to 1, 0.30, 0.20
        // and 0.10. The negative value rises to 0, and 0.05 stays as it is, being under its 0.10
        // bound. For the Payoff id, A is also 0, but 1.4, 0.9 and 0.6 pass through unchanged.
        var motion = StoryEffectParamSanitizer.Apply("VS|Motion.CineAnchorFlow", raw, contract);
        var other = StoryEffectParamSanitizer.Apply("VS|Payoff.PresenceShock", raw, contract);

        Assert.Equal(0f, motion.A);
        Assert.Equal((1f, 0f, 0.30f, 0.20f), (motion.F, motion.G, motion.H, motion.K));
        Assert.Equal((0.10f, 0.05f, 0.10f), (motion.L, motion.M, motion.N));
        Assert.Equal((0f, 1.4f, 0.9f, 0.6f), (other.A, other.F, other.H, other.L));
    }

    [Fact]
    public void ImageMotion_StartsOnTheStillAndMovesByTheEnd()
    {
        const int w = 8, h = 8;
        var still = new byte[w * h * 4];
        // Every pixel gets full alpha and a first-channel value rising pixel by pixel, so any
        // shift or scale of the image changes the bytes.
        for (int i = 0; i < still.Length; i += 4) { still[i] = (byte)(i / 4 * 4); still[i + 3] = 255; }

        // At time 0 of a 2 s run the still must come back unchanged. At time 2, the end of the
        // run, the pixels must have moved.
        var first = VsImageMotionSynthesizer.Synthesize(still, w, h, 0f, 2f, 1f, 90);
        var last = VsImageMotionSynthesizer.Synthesize(still, w, h, 2f, 2f, 1f, 90);

        Assert.Equal(still, first);
        Assert.NotEqual(still, last);
        // A 16-byte buffer, far short of the 256 bytes an 8x8 RGBA frame needs, together with a
        // last argument of 0, is refused.
        Assert.Throws<ArgumentException>(() => VsImageMotionSynthesizer.Synthesize(new byte[16], w, h, 0f, 2f, 1f, 0));
    }

    [Fact]
    public void DelayFrames_ComeFromSecondsAtTheOutputRateAndNeverDropBelowOne()
    {
        // 0.25 s at 60 fps gives 15 frames. An explicit delayFrames of 0 is raised to 1.
        Assert.Equal(15, VideoStoryTimepointResolver.ResolveDelayFrames(new Dictionary<string, double> { ["delaySec"] = 0.25 }, 60, 10));
        Assert.Equal(1, VideoStoryTimepointResolver.ResolveDelayFrames(new Dictionary<string, double> { ["delayFrames"] = 0 }, 30, 10));
    }

    // The CPU transition compositor: a dominance-locked transition ends on the exact target frame,
    // mid-way the frame holds both slides, and a frame of the wrong size is refused.
    [Fact]
    public void CpuCompositor_EndsOnTarget_MixesMidway_RefusesWrongSize()
    {
        var compose = typeof(VsTransitionCpuMode).Assembly
            .GetType("RalmeDor.App.Effects.Gpu.VideoStory.Transitions.VsTransitionCpuCompositor", throwOnError: true)!
            .GetMethod("Compose")!;
        const int w = 16, h = 16;
        var src = new byte[w * h * 4];
        var dst = Enumerable.Repeat((byte)255, w * h * 4).ToArray();
        // Invoke wraps thrown exceptions in TargetInvocationException. Rethrowing the inner
        // exception lets Assert.Throws see the ArgumentException itself.
        byte[] Run(byte[] from, float progress)
        {
            try
            {
                return (byte[])compose.Invoke(null, new object[] { from, dst, w, h, progress, 1f, 0f, 7, VsTransitionCpuMode.RealitySliceTear, 1f, 0f, 0f, 0f, 1f })!;
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                throw ex.InnerException!;
            }
        }

        // At progress 0.99 the output must already equal the target frame exactly.
        Assert.Equal(dst, Run(src, 0.99f));
        var mid = Run(src, 0.5f);
        Assert.NotEqual(dst, mid);
        Assert.NotEqual(src, mid);
        // An 8-byte source for a 16x16 frame, which needs 1024 bytes, is refused.
        Assert.Throws<ArgumentException>(() => Run(new byte[8], 0.5f));
    }

    // Without the dominance lock, the dimensional tear still ends on the exact target frame.
    [Fact]
    public void CpuCompositor_DimensionalTearEndsOnTarget()
    {
        const int w = 16, h = 16;
        var dst = Enumerable.Repeat((byte)255, w * h * 4).ToArray();

        // Called at progress 1 on an all-zero source, the result must be exactly the all-255
        // target.
        var last = (byte[])CallApp("Transitions.VsTransitionCpuCompositor", "Compose",
            new byte[w * h * 4], dst, w, h, 1f, 1f, 1f, 7, VsTransitionCpuMode.DimensionalTearMorph, 0f, 0f, 0f, 0f, 1f)!;

        Assert.Equal(dst, last);
    }

    [Fact]
    public void DepthProfile_EstimatesAOnePixelHighImage()
    {
        // A 4x1 RGBA buffer of 16 bytes: a single row of pixels must still produce a profile
        // rather than null.
        Assert.NotNull(CallApp("GpuImageMotionDepthProfileEstimator", "Estimate", new byte[4 * 4], 4, 1, "test"));
    }

    // A measured alias value is kept over the first-class floor, and the derived supports keep it.
    [Fact]
    public void VisualProbe_FirstClassBeatKeepsMeasuredValuesAndFloors()
    {
        var values = new Dictionary<string, double> { ["hookVisualEdgeEnergy"] = 0.9 };

        // SeedUniversalDefaults writes into the dictionary in place, so the asserted keys are read
        // back from values.
        CallApp("VisualProbeParamWriter", "SeedUniversalDefaults", "VS|Beat.BeatZoom", values);

        Assert.Equal(0.9, values["visualProbeEdgeEnergy"], 3);
        Assert.True(values["visualProbeEnergySupport"] >= 0.58);
    }

    // A high-tier trail gets its visibility boost above 1, so the A slot is amplified.
    [Fact]
    public void VisualProbe_TrailVisibilityBoostAmplifiesTheASlot()
    {
        var values = new Dictionary<string, double> { ["BeatFxStrengthTier"] = 2 };
        var raw = new StoryShaderParamSet(1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);

        // Tier 2 must write sdVisibilityBoost as 1.4 into values and lift A from 1 to 1.64 in the
        // returned set.
        var p = (StoryShaderParamSet)CallApp("VisualProbeParamWriter", "EnhanceParamSet", "VS|Beat.MotionTrail", raw, values)!;

        Assert.Equal(1.4, values["sdVisibilityBoost"], 3);
        Assert.Equal(1.64f, p.A, 3);
    }

    // Small flicker between frames is damped, while a large change such as motion passes through.
    [Fact]
    public void TemporalSmoother_DampsSmallFlickerAndKeepsLargeChanges()
    {
        var smoother = new StoryTemporalFrameSmoother("VS|PowerSurge");
        // The first frame seeds the smoother's history, so its returned bytes are not checked.
        smoother.Apply(new byte[] { 100, 100, 100, 255, 100, 100, 100, 255 }, 0);

        // Pixel one moves from 100 to 104 and is pulled back to 103. Pixel two jumps from 100 to
        // 200 and passes unchanged. Alpha stays 255.
        var output = smoother.Apply(new byte[] { 104, 104, 104, 255, 200, 200, 200, 255 }, 1);

        Assert.Equal(new byte[] { 103, 103, 103, 255, 200, 200, 200, 255 }, output);
    }

    [Fact]
    public void BaseMotion_StaysOffForAnEffectThatDisablesTheUnderlay()
    {
        var slide = new SlideRenderInfo
        {
            EffectId = "VS|ReflectionDrift",
            EffectParams = new Dictionary<string, double> { ["baseMotionSelectorActive"] = 1, ["baseMotionPrimaryFamily"] = 3 }
        };

        // ReflectionDrift gets an intensity of 0 even though the selector is active and a primary
        // family is set.
        Assert.Equal(0f, (float)CallApp("GpuVideoStoryEffectRunner", "ResolveBaseMotionIntensity", slide)!);
    }

    /// <summary>
    /// Looks up the named type in the App assembly under the VideoStory namespace, throwing if the
    /// type is absent, and hands the static call to HeroFxApp.CallStatic.
    /// </summary>
    private static object? CallApp(string typeName, string method, params object?[] args)
        => HeroFx.HeroFxApp.CallStatic(typeof(VsTransitionCpuMode).Assembly
            .GetType("RalmeDor.App.Effects.Gpu.VideoStory." + typeName, throwOnError: true)!, method, args);
}

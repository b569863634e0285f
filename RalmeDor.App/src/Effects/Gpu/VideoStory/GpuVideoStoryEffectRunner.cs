/*
 * Decides how verified Beat first-class effect layers run in the four-variant low-res preview, and
 * writes throttled diagnostics about that choice. Plans are identified by case-insensitive
 * substring matches on the spec effect id, the layer effect id and the kernel suffix.
 * ShouldPreferBeatFirstClassProFxSurfacePath stamps marker flags into the shared plan.LayerParams,
 * and BeatVariantLowResFirstClassKernelRequired later gates the Hero FX block and both clamp
 * methods, so that gate must run first. BuildFourVariantLowResPreviewParams copies the layer
 * params and scales down flash, exposure, chromatic and blur values through SoftScaleCap without
 * writing back to the plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using RalmeDor.App.Features.BeatMusic.Brain;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Vortice.Direct3D11;
using Vortice.Direct3D;

namespace RalmeDor.App.Effects.Gpu.VideoStory
{
    public static partial class GpuVideoStoryEffectRunner
    {
        private static void LogDeepMotionCleanCameraTime(
            SlideRenderInfo slide,
            string kernel,
            float localTime,
            float sourceOffset,
            float shaderTime,
            float shaderProgress,
            StoryShaderParamSet p)
        {
            // Only deep-motion slides are logged; all other slides return before any throttle key
            // is built.
            if (!IsDeepMotionSlide(slide))
                return;

            // The throttle key joins slide id, source offset rounded to three decimals and kernel,
            // so the throttle tracks each such combination separately within its ten-second
            // window.
            if (!RalmeDor.Core.Infrastructure.LogThrottle.ShouldLog(
                    $"DEEP_MOTION_BASE_CAMERA_TIME|{slide.Id}|{sourceOffset:0.000}|{kernel}",
                    TimeSpan.FromSeconds(10),
                    out _))
                return;

            // The parameter-set fields are logged positionally: p.A as CameraPush, p.T and p.U as
            // the pan pair, p.R as HeroLock and p.W as BackgroundMotion, so reordering the
            // arguments mislabels the log.
            Log.Information(
                "[DEEP_MOTION_BASE_CAMERA_TIME] Slide={SlideId} Kernel={Kernel} LocalTime={LocalTime:F3} SourceOffset={SourceOffset:F3} ShaderTime={ShaderTime:F3} GpuProgress={GpuProgress:F3} CameraPush={CameraPush:F3} CameraPan=({PanX:F3},{PanY:F3}) HeroLock={HeroLock:F3} BackgroundMotion={BackgroundMotion:F3}",
                slide.Id ?? "<none>",
                kernel,
                localTime,
                sourceOffset,
                shaderTime,
                shaderProgress,
                p.A,
                p.T,
                p.U,
                p.R,
                p.W);
        }

        // ------------------------------------------------------------------
        // Beat lane gates. Keep these logs/gates only:
        // they do not alter shader math, scheduler timing, or Beat section ownership.
        // ------------------------------------------------------------------
        private static bool ShouldPreferBeatFirstClassProFxSurfacePath(
            StackLayerRuntimePlan plan,
            string source,
            int width,
            int height)
        {
            // Four-variant/low-res preview must exercise the real executable kernel path,
            // but it must not resolve through BeatFxCompiler or HeroFx/final preview FX.
            // Full HD render can use the graph renderer because its pass count/cost is stable.
            if (!IsVerifiedBeatFirstClassPlan(plan))
                return false;

            // Both checks must pass before any flag is written; a verified plan at full size
            // returns false and leaves LayerParams unchanged.
            if (!IsFourVariantLowResPreviewSurfaceContext(source, width, height))
                return false;

            // These flags are written into the plan's own LayerParams, so later readers of the
            // same plan see them. BeatVariantLowResFirstClassKernelRequired is the gate read by
            // ShouldBlockHeroFxInterceptForBeatFirstClass and by both low-res clamp methods.
            plan.LayerParams["BeatPreviewFinalParityBridge"] = 1.0;
            plan.LayerParams["BeatPreviewHeroFxInterceptBlocked"] = 1.0;
            plan.LayerParams["BeatPreviewPreferProFxBeforeHeroFx"] = 1.0;
            plan.LayerParams["BeatVariantLowResFirstClassKernelRequired"] = 1.0;
            return true;
        }

        /// <summary>
        /// Returns true when Hero FX interception must be skipped for this plan, and as a side
        /// effect marks the plan and logs the decision under a throttle.
        /// </summary>
        private static bool ShouldBlockHeroFxInterceptForBeatFirstClass(StackLayerRuntimePlan plan, string source)
        {
            if (!IsVerifiedBeatFirstClassPlan(plan))
                return false;

            // Outside the four-variant/low-res preview, only plans backed by a
            // first-class Beat Pro FX graph block the Hero FX interception.
            if (Get(plan.LayerParams, "BeatVariantLowResFirstClassKernelRequired", 0.0) < 0.5)
            {
                // A failed resolve, a null graph and a graph that is not a first-class Beat Pro FX
                // graph all count as "no graph", and the intercept is left in place.
                if (!TryResolveGpuProFxGraph(plan, out var graph) ||
                    graph == null ||
                    !IsFirstClassBeatProFxGraph(graph))
                {
                    return false;
                }
            }

            // In the low-res preview path this flag is already 1.0 from
            // ShouldPreferBeatFirstClassProFxSurfacePath; in the graph-backed path it is set here
            // for the first time.
            plan.LayerParams["BeatPreviewHeroFxInterceptBlocked"] = 1.0;

            string effect = plan.Spec?.EffectId ?? plan.Layer?.EffectId ?? "<none>";
            // The graph is resolved again only for the log label; in the low-res path it may be
            // absent, and the label then reads DirectFirstClassKernel.
            string graphName = TryResolveGpuProFxGraph(plan, out var activeGraph) && activeGraph != null
                ? activeGraph.Name
                : "DirectFirstClassKernel";
            // Start and end are rounded to two decimals in the key, so plans whose times differ
            // only past the second decimal share one throttle entry.
            string key = $"BEAT_PREVIEW_HEROFX_INTERCEPT_BLOCKED|{source}|{effect}|{plan.StartSec:F2}|{plan.EndSec:F2}";

            // The suppressed count returned by the throttle is reported at debug level before the
            // main line, so skipped repeats remain visible in the logs.
            if (RalmeDor.Core.Infrastructure.LogThrottle.ShouldLog(key, TimeSpan.FromSeconds(10), out int suppressed))
            {
                if (suppressed > 0)
                    Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", key, suppressed, 10);

                Log.Information(
                    "[BEAT_PREVIEW_HEROFX_INTERCEPT_BLOCKED] Effect={Effect} Graph={Graph} Source={Source} Reason=FourVariantPreviewVerifiedBeatUsesFirstClassKernelPath Start={Start:F3} End={End:F3}",
                    effect,
                    graphName,
                    source ?? "<none>",
                    plan.StartSec,
                    plan.EndSec);
            }

            return true;
        }

        /// <summary>
        /// Example: a 540x960 "DynamicFrame" request matches, while 1080x1920 or any other source
        /// does not. The source compare ignores case, and a null source never matches.
        /// </summary>
        private static bool IsFourVariantLowResPreviewSurfaceContext(string source, int width, int height)
        {
            // Four-variant/low-res is a thumbnail-size preview. It is not 720p/HD/Beat Lab.
            // Keep this check independent from the exact render size because the four-variant
            // dialog can request a smaller surface than the main preview.
            return width <= 600 &&
                   height <= 1100 &&
                   string.Equals(source, "DynamicFrame", StringComparison.OrdinalIgnoreCase);
        }

        private static Dictionary<string, double> BuildFourVariantLowResPreviewParams(
            StackLayerRuntimePlan plan,
            string kernelOrEffect,
            string source)
        {
            // The copy uses an OrdinalIgnoreCase comparer, so later SoftScaleCap lookups find keys
            // whatever their casing. If LayerParams held two keys that differ only in case, this
            // constructor would throw.
            var p = new Dictionary<string, double>(plan.LayerParams, StringComparer.OrdinalIgnoreCase);
            // Only the composite clamp is called here; it applies the flash clamp itself before
            // its own caps.
            ApplyFourVariantLowResPreviewCompositeSafetyClamp(plan, p, kernelOrEffect, source);
            return p;
        }

        private static void ApplyFourVariantLowResPreviewFlashSafetyClamp(
            StackLayerRuntimePlan plan,
            Dictionary<string, double> p,
            string kernelOrEffect,
            string source)
        {
            if (plan == null || p == null)
                return;

            // Without the low-res marker set on the plan, the params pass through untouched, so
            // full-size renders keep their configured values.
            if (Get(plan.LayerParams, "BeatVariantLowResFirstClassKernelRequired", 0.0) < 0.5)
                return;

            // The kernel argument, both effect ids and the kernel suffix are joined with spaces,
            // and missing parts become empty strings, so the text is never null.
            string text = ((kernelOrEffect ?? string.Empty) + " " + (plan.Spec?.EffectId ?? string.Empty) + " " + (plan.Layer?.EffectId ?? string.Empty) + " " + (plan.Spec?.KernelSuffix ?? string.Empty)).Trim();

            // Short needles such as "Flash", "Hold" and "Punch" match any name containing them, so
            // this list reaches wider than the named Beat effects.
            if (!ContainsAny(text,
                "BeatImpactFlashPro", "ImpactFlash", "Impact Flash", "ScenePop", "BeatPunch", "BeatFlash", "ColorPulse",
                "FreezeHit", "FrameChop", "BeatHold", "Punch", "Flash", "Hold"))
                return;

            // Four-variant/low-res is a fidelity preview, not a full-FD flash test.
            // Keep Beat identity, but cap the additive brightness energy so the preview
            // surface remains readable and cannot look like a runaway camera/FX artifact.
            SoftScaleCap(p, "BeatFxFlash", 0.34, 0.22);
            // Example: FlashAmount 1.0 becomes 1.0 × 0.34 = 0.34, then is capped to 0.22; a value
            // of 0.5 becomes 0.17 and stays under the cap.
            SoftScaleCap(p, "FlashAmount", 0.34, 0.22);
            SoftScaleCap(p, "ImpactFlash", 0.34, 0.22);
            // Here the cap is above the scale, so it only bites for inputs above about 1.24 (0.52
            // / 0.42); ordinary values are just scaled by 0.42.
            SoftScaleCap(p, "BeatFxHeroFlashScale", 0.42, 0.52);
            SoftScaleCap(p, "BeatFxExposureLift", 0.34, 0.18);
            SoftScaleCap(p, "ExposureLift", 0.34, 0.18);
            SoftScaleCap(p, "BeatFxCenterAmount", 0.44, 0.24);
            SoftScaleCap(p, "CenterAmount", 0.44, 0.24);
            SoftScaleCap(p, "BeatFxEdgeAmount", 0.58, 0.42);
            SoftScaleCap(p, "EdgeAmount", 0.58, 0.42);
            SoftScaleCap(p, "BeatFxHeroPunchScale", 0.72, 0.88);
            SoftScaleCap(p, "BeatFxStrength", 0.72, 0.92);
            SoftScaleCap(p, "BeatStrength", 0.72, 0.92);
            SoftScaleCap(p, "intensity", 0.72, 0.90);
            SoftScaleCap(p, "paramA", 0.72, 0.90);
            SoftScaleCap(p, "paramM", 0.42, 0.22);
            SoftScaleCap(p, "Glow", 0.42, 0.18);

            // These markers are written into the copied dictionary only, so the plan's own
            // LayerParams never carry them.
            p["BeatVariantLowResFlashClamp"] = 1.0;
            p["BeatVariantLowResFlashScale"] = 0.34;
            p["BeatVariantLowResExposureCap"] = 0.18;
            p["BeatVariantLowResFinalUnaffected"] = 1.0;

            string effect = plan.Spec?.EffectId ?? plan.Layer?.EffectId ?? kernelOrEffect ?? "<none>";
            string key = $"BEAT_VARIANT_LOWRES_FLASH_CLAMP|{effect}|{plan.StartSec:F2}|{plan.EndSec:F2}";
            // Same throttle-and-summary pattern as the Hero FX block log, but with an eight-second
            // window.
            if (RalmeDor.Core.Infrastructure.LogThrottle.ShouldLog(key, TimeSpan.FromSeconds(8), out int suppressed))
            {
                if (suppressed > 0)
                    Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", key, suppressed, 8);
                Log.Information(
                    "[BEAT_VARIANT_LOWRES_FLASH_CLAMP] Effect={Effect} Source={Source} FlashScale=0.34 ExposureCap=0.18 CenterScale=0.44 FinalUnaffected=true BeatLabUnaffected=true Reason=FourVariantLowResPreviewOnly",
                    effect,
                    source ?? "<none>");
            }
        }

        private static void ApplyFourVariantLowResPreviewCompositeSafetyClamp(
            StackLayerRuntimePlan plan,
            Dictionary<string, double> p,
            string kernelOrEffect,
            string source)
        {
            if (plan == null || p == null)
                return;

            if (Get(plan.LayerParams, "BeatVariantLowResFirstClassKernelRequired", 0.0) < 0.5)
                return;

            string text = ((kernelOrEffect ?? string.Empty) + " " + (plan.Spec?.EffectId ?? string.Empty) + " " + (plan.Layer?.EffectId ?? string.Empty) + " " + (plan.Spec?.KernelSuffix ?? string.Empty)).Trim();

            // The flash clamp runs before the caps below, so an impact-style parameter is scaled
            // twice. Example: FlashAmount 1.0 becomes 0.22 there, then 0.22 × 0.48 = 0.1056 in the
            // general caps below.
            ApplyFourVariantLowResPreviewFlashSafetyClamp(plan, p, kernelOrEffect, source);

            // The four category flags are independent, and one name can set several of them; each
            // block that matches then compounds its own scaling onto the same keys.
            bool chromatic = ContainsAny(text, "BeatChromaticSplitPro", "ChromaticSplit", "GlitchTear", "Chromatic");
            bool smearBlur = ContainsAny(text, "BeatDirectionalSmearPro", "DirectionalSmear", "EchoTrail", "Smear",
                "BeatBassWarpPro", "BassWarp", "BassBlur", "BeatBlur", "Blur");
            bool impact = ContainsAny(text, "BeatImpactFlashPro", "ImpactFlash", "Impact Flash", "ScenePop", "BeatPunch", "BeatFlash", "ColorPulse", "FreezeHit", "FrameChop", "BeatHold", "Punch", "Flash", "Hold");
            bool glowTrail = ContainsAny(text, "BeatNeonTracePro", "NeonTrace", "HipColorTrail", "ColorTrail", "FootStepSpark", "StepSpark", "Spark");

            // When no category matches, nothing is capped and no composite markers are written.
            if (!(chromatic || smearBlur || impact || glowTrail))
                return;

            // Four-variant/low-res is a compositor feature-parity surface, not the Beat Lab full-FD surface.
            // Compressed 4:2:0 composite Beat effects can become visibly muddy/over-luma when every local
            // shader channel is near its configured ceiling. Apply conservative safe-dressing caps so the
            // kernel remains active and finite without flashing the whole frame.
            SoftScaleCap(p, "BeatFxExposureLift", 0.36, 0.16);
            // These general caps apply to every matched category, before any category-specific
            // block.
            SoftScaleCap(p, "ExposureLift", 0.36, 0.16);
            SoftScaleCap(p, "BeatFxFlash", 0.48, 0.22);
            SoftScaleCap(p, "FlashAmount", 0.48, 0.22);
            SoftScaleCap(p, "Glow", 0.52, 0.20);
            SoftScaleCap(p, "paramM", 0.56, 0.24);

            // Example of compounding: an effect that is both chromatic and a smear has BeatFxBlur
            // 1.0 capped to 0.16 here, then 0.16 × 0.38 = 0.0608 in the smear block.
            if (chromatic)
            {
                SoftScaleCap(p, "BeatFxChromatic", 0.34, 0.085);
                SoftScaleCap(p, "Chromatic", 0.34, 0.085);
                SoftScaleCap(p, "ChromaticAmount", 0.34, 0.085);
                SoftScaleCap(p, "BeatFxBlur", 0.48, 0.16);
                SoftScaleCap(p, "Blur", 0.48, 0.16);
                SoftScaleCap(p, "BeatFxStrength", 0.62, 0.72);
                SoftScaleCap(p, "BeatStrength", 0.62, 0.72);
                SoftScaleCap(p, "shaderLayerIntensityWeight", 0.70, 0.82);
                SoftScaleCap(p, "intensity", 0.68, 0.78);
                SoftScaleCap(p, "paramA", 0.62, 0.72);
            }

            // The needle "Blur" on its own matches any blur-named effect, so broad names fall into
            // this block.
            if (smearBlur)
            {
                SoftScaleCap(p, "BeatFxBlur", 0.38, 0.14);
                SoftScaleCap(p, "Blur", 0.38, 0.14);
                SoftScaleCap(p, "MotionBlur", 0.42, 0.16);
                SoftScaleCap(p, "Smear", 0.42, 0.16);
                SoftScaleCap(p, "BeatFxChromatic", 0.42, 0.07);
                SoftScaleCap(p, "BeatFxStrength", 0.58, 0.70);
                SoftScaleCap(p, "BeatStrength", 0.58, 0.70);
                SoftScaleCap(p, "shaderLayerIntensityWeight", 0.66, 0.78);
                SoftScaleCap(p, "intensity", 0.62, 0.75);
                SoftScaleCap(p, "paramA", 0.56, 0.68);
            }

            // The extra flash, center and glow cut applies only when an impact effect also carries
            // chromatic or smear traits. Example: FlashAmount reaches 0.1056 after the earlier
            // steps and 0.1056 × 0.30 ≈ 0.032 here.
            if (impact && (chromatic || smearBlur))
            {
                SoftScaleCap(p, "BeatFxFlash", 0.30, 0.16);
                SoftScaleCap(p, "FlashAmount", 0.30, 0.16);
                SoftScaleCap(p, "ImpactFlash", 0.30, 0.16);
                SoftScaleCap(p, "BeatFxCenterAmount", 0.36, 0.18);
                SoftScaleCap(p, "CenterAmount", 0.36, 0.18);
                SoftScaleCap(p, "Glow", 0.36, 0.14);
                SoftScaleCap(p, "paramM", 0.34, 0.16);
            }

            // Glow-trail effects keep a somewhat higher flash and blur allowance than the
            // chromatic and smear blocks, but they still compound with any earlier block that
            // matched.
            if (glowTrail)
            {
                SoftScaleCap(p, "BeatFxFlash", 0.54, 0.24);
                SoftScaleCap(p, "Glow", 0.48, 0.18);
                SoftScaleCap(p, "BeatFxChromatic", 0.48, 0.08);
                SoftScaleCap(p, "BeatFxBlur", 0.58, 0.16);
            }

            p["BeatVariantLowResCompositeSafety"] = 1.0;
            p["BeatVariantLowResLumaCap"] = 0.58;
            // The chromatic scale marker reads 0.34 only when the chromatic block ran, and 1.0
            // otherwise; the blur marker records the smaller smear cap when that block ran.
            p["BeatVariantLowResChromaticScale"] = chromatic ? 0.34 : 1.0;
            p["BeatVariantLowResBlurCap"] = smearBlur ? 0.14 : 0.16;

            string effect = plan.Spec?.EffectId ?? plan.Layer?.EffectId ?? kernelOrEffect ?? "<none>";
            string key = $"BEAT_VARIANT_LOWRES_COMPOSITE_SAFETY|{effect}|{plan.StartSec:F2}|{plan.EndSec:F2}";
            if (RalmeDor.Core.Infrastructure.LogThrottle.ShouldLog(key, TimeSpan.FromSeconds(8), out int suppressed))
            {
                if (suppressed > 0)
                    Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", key, suppressed, 8);
                Log.Information(
                    "[BEAT_VARIANT_LOWRES_COMPOSITE_SAFETY] Effect={Effect} Source={Source} Chromatic={Chromatic} SmearBlur={SmearBlur} Impact={Impact} GlowTrail={GlowTrail} LumaCap=0.58 FinalUnaffected=true BeatLabUnaffected=true Reason=FourVariantLowResPreviewOnly",
                    effect,
                    source ?? "<none>",
                    chromatic,
                    smearBlur,
                    impact,
                    glowTrail);
            }
        }

        /// <summary>
        /// Keys that are missing are left missing, never added, so callers can list every alias
        /// without creating new params. A NaN or infinite value is treated as 0, and the result is
        /// clamped to the range 0 to cap, so negative inputs become 0. Example: 0.8 with scale 0.34
        /// and cap 0.22 gives 0.272, stored as 0.22.
        /// </summary>
        private static void SoftScaleCap(Dictionary<string, double> p, string key, double scale, double cap)
        {
            if (!p.TryGetValue(key, out double value))
                return;
            if (double.IsNaN(value) || double.IsInfinity(value)) value = 0.0;
            p[key] = Math.Clamp(value * scale, 0.0, cap);
        }

        private static string ResolveBeatFirstClassPreviewKernelSuffix(StackLayerRuntimePlan plan)
        {
            // The plan's own kernel suffix is part of the searched text, so a plan that already
            // names a Beat Pro kernel maps back to that same kernel.
            string text = ((plan?.Spec?.EffectId ?? string.Empty) + " " +
                           (plan?.Layer?.EffectId ?? string.Empty) + " " +
                           (plan?.Spec?.KernelSuffix ?? string.Empty)).Trim();

            // The first match wins, so the order of these checks decides ties. For example, a name
            // containing both "Shake" and "Flash" resolves to the LensPush kernel, because that
            // check comes before the ImpactFlash one.
            if (ContainsAny(text, "DropSlam", "Drop Slam")) return "VS.SD.BeatDropSlamPro.ps";
            if (ContainsAny(text, "BassWarp", "BassBlur", "BeatBlur", "Blur")) return "VS.SD.BeatBassWarpPro.ps";
            if (ContainsAny(text, "LensPush", "BeatZoom", "Pullback", "CameraSnap", "BeatShake", "BeatPull", "Shake", "Pull")) return "VS.SD.BeatLensPushPro.ps";
            if (ContainsAny(text, "VignetteSlam", "VignettePulse", "Vignette")) return "VS.SD.BeatVignetteSlamPro.ps";
            if (ContainsAny(text, "ChromaticSplit", "GlitchTear", "Chromatic")) return "VS.SD.BeatChromaticSplitPro.ps";
            if (ContainsAny(text, "DirectionalSmear", "EchoTrail", "Smear")) return "VS.SD.BeatDirectionalSmearPro.ps";
            if (ContainsAny(text, "ShadowPop", "Shadow")) return "VS.SD.BeatShadowPopPro.ps";
            if (ContainsAny(text, "ImpactFlash", "ScenePop", "BeatPunch", "BeatFlash", "ColorPulse", "FreezeHit", "FrameChop", "BeatHold", "Punch", "Flash", "Hold")) return "VS.SD.BeatImpactFlashPro.ps";
            if (ContainsAny(text, "NeonTrace")) return "VS.SD.BeatNeonTracePro.ps";
            if (ContainsAny(text, "ColorTrailPro")) return "VS.SD.BeatColorTrailPro.ps";
            if (ContainsAny(text, "HipColorTrail", "HipTrail")) return "VS.SD.BeatHipTrail.ps";
            if (ContainsAny(text, "CoreOrbitGlow", "CoreOrbit")) return "VS.SD.BeatCoreOrbit.ps";
            if (ContainsAny(text, "FootStepSpark", "StepSpark", "Spark")) return "VS.SD.BeatStepSpark.ps";
            if (ContainsAny(text, "ArmSwipeTrail", "ArmSwipe")) return "VS.SD.BeatArmSwipe.ps";
            if (ContainsAny(text, "BodyBounceSlam", "BodyBounce", "Body Bounce")) return "VS.SD.BeatBodyBounce.ps";
            if (ContainsAny(text, "CleanPoseGlow", "PoseGlow")) return "VS.SD.BeatPoseGlow.ps";

            // With no match, an existing suffix is kept; with none at all, including a null plan,
            // the ImpactFlash kernel is the default.
            return string.IsNullOrWhiteSpace(plan?.Spec?.KernelSuffix)
                ? "VS.SD.BeatImpactFlashPro.ps"
                : plan.Spec.KernelSuffix;
        }

        /// <summary>
        /// A plan counts as verified either when it names a VS.SD.Beat kernel that is a Pro.ps file
        /// or one of the listed one-file kernels, or when its names contain one of the specific
        /// Beat effect names below.
        /// </summary>
        private static bool IsVerifiedBeatFirstClassPlan(StackLayerRuntimePlan plan)
        {
            if (plan?.Spec == null)
                return false;

            string effectId = plan.Spec.EffectId ?? string.Empty;
            string layerEffect = plan.Layer?.EffectId ?? string.Empty;
            string kernel = plan.Spec.KernelSuffix ?? string.Empty;
            string text = (effectId + " " + layerEffect + " " + kernel).Trim();
            // A plan with no effect ids and no kernel suffix is never verified.
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Direct Beat kernels: currently the Pro suffix pack is the authoritative
            // verified preview-executable surface. Keep this list explicit so a stale
            // generated effect does not masquerade as verified BEAUTIFY executable.
            if (text.IndexOf("VS.SD.Beat", StringComparison.OrdinalIgnoreCase) >= 0 &&
                (text.IndexOf("Pro.ps", StringComparison.OrdinalIgnoreCase) >= 0 ||
                // These VS.SD.Beat.* one-file kernels are the real
                // first-class Beat effects, even though their names do not end in Pro.ps.
                 text.IndexOf("BeatBodyBounce.ps", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 text.IndexOf("BeatStepSpark.ps", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 text.IndexOf("BeatCoreOrbit.ps", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 text.IndexOf("BeatArmSwipe.ps", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 text.IndexOf("BeatHipTrail.ps", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 text.IndexOf("BeatPoseGlow.ps", StringComparison.OrdinalIgnoreCase) >= 0))
                return true;

            // Unlike the kernel resolver, this list leaves out generic words such as "Blur",
            // "Flash", "Shake" or "Hold" on their own, so a plan named only that way resolves to a
            // kernel but is not verified.
            return ContainsAny(text,
                "BassWarp", "BassBlur", "BeatBlur",
                "LensPush", "BeatZoom", "Pullback", "CameraSnap", "BeatShake", "BeatPull",
                "VignetteSlam", "VignettePulse",
                "ChromaticSplit", "GlitchTear",
                "DirectionalSmear", "EchoTrail",
                "ShadowPop",
                "ImpactFlash", "ScenePop", "BeatPunch", "BeatFlash", "ColorPulse", "FreezeHit", "FrameChop", "BeatHold",
                "NeonTrace", "DropSlam", "Drop Slam",
                "HipColorTrail", "CoreOrbitGlow", "FootStepSpark", "ArmSwipeTrail", "BodyBounceSlam", "CleanPoseGlow",
                "StepSpark", "CoreOrbit", "ArmSwipe", "BodyBounce", "PoseGlow", "HipTrail");
        }

        /// <summary>
        /// The match is ordinal and ignores case; blank needles are skipped. The text must not be
        /// null, and each caller here builds a non-null string.
        /// </summary>
        private static bool ContainsAny(string text, params string[] needles)
        {
            foreach (string needle in needles)
            {
                if (!string.IsNullOrWhiteSpace(needle) &&
                    text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        private static void LogBeatPreviewProFxFallbackToSingleKernel(
            StackLayerRuntimePlan plan,
            string source,
            string kernel)
        {
            // The fallback warning is keyed like the Hero FX block log, by source, effect and
            // start and end rounded to two decimals, within a ten-second window.
            string effect = plan.Spec?.EffectId ?? plan.Layer?.EffectId ?? "<none>";
            string key = $"BEAT_PREVIEW_PROFX_SINGLE_KERNEL_FALLBACK|{source}|{effect}|{plan.StartSec:F2}|{plan.EndSec:F2}";

            if (!RalmeDor.Core.Infrastructure.LogThrottle.ShouldLog(key, TimeSpan.FromSeconds(10), out int suppressed))
                return;

            if (suppressed > 0)
                Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", key, suppressed, 10);

            Log.Warning(
                "[BEAT_PREVIEW_PROFX_SINGLE_KERNEL_FALLBACK] Effect={Effect} Kernel={Kernel} Source={Source} HeroFxIntercept=false Reason=FourVariantLowResGraphUnavailableUsingDirectFirstClassKernel Start={Start:F3} End={End:F3}",
                effect,
                kernel,
                source ?? "<none>",
                plan.StartSec,
                plan.EndSec);
        }

        private static void LogBeatPreviewProFxKernelParity(
            IReadOnlyList<StackLayerRuntimePlan> plans,
            IReadOnlyList<GpuKernelSurfacePass> passes,
            int width,
            int height,
            double timeSeconds,
            string source)
        {
            // Nothing is logged without plans, or without at least one pass to compare.
            if (plans == null || passes == null || passes.Count == 0)
                return;

            // The expected count comes from plan verification alone, independent of which kernels
            // actually ran; if no plan is verified, the method logs nothing.
            int expectedProFx = 0;
            foreach (var plan in plans)
            {
                if (IsVerifiedBeatFirstClassPlan(plan))
                    expectedProFx++;
            }

            if (expectedProFx <= 0)
                return;

            // Sorted, case-insensitive sets drop duplicate kernels across passes and keep the
            // logged lists in a stable order.
            var beatKernels = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var heroFxKernels = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var graphKernels = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            int proFxPasses = 0;

            foreach (var surfacePass in passes)
            {
                string k = surfacePass.KernelFileSuffix ?? string.Empty;
                // Passes with no kernel suffix are skipped before the Pro FX label check, so they
                // never add to the Pro FX pass count.
                if (string.IsNullOrWhiteSpace(k))
                    continue;

                if (!string.IsNullOrWhiteSpace(surfacePass.DebugLabel) &&
                    surfacePass.DebugLabel.StartsWith("ProFX:", StringComparison.OrdinalIgnoreCase))
                    proFxPasses++;

                if (k.StartsWith("VS.SD.Beat", StringComparison.OrdinalIgnoreCase))
                    beatKernels.Add(k);
                else if (k.StartsWith("VS.SD.HeroFx", StringComparison.OrdinalIgnoreCase))
                    heroFxKernels.Add(k);
                else
                    graphKernels.Add(k);
            }

            // Example: width 540 is VariantLowRes, 720 is BeatLabHD, 1080 is BeatLabFullHD. A
            // 560–600 wide surface accepted by the low-res context check is labelled BeatLabHD
            // here.
            string mode = width <= 540
                ? "VariantLowRes"
                : (width >= 1080 ? "BeatLabFullHD" : "BeatLabHD");

            // The result passes when at least one Beat kernel ran and no Hero FX kernel did; graph
            // kernels do not affect the result.
            bool pass = beatKernels.Count > 0 && heroFxKernels.Count == 0;
            // Time is floored to half seconds for the key, e.g. 3.74 s gives 3.5, so each
            // half-second bucket per mode and size is throttled separately.
            string key = $"BEAT_PREVIEW_PROFX_KERNEL_PARITY|{mode}|{width}x{height}|{Math.Floor(timeSeconds * 2.0) / 2.0:F1}";
            if (!RalmeDor.Core.Infrastructure.LogThrottle.ShouldLog(key, TimeSpan.FromSeconds(6), out int suppressed))
                return;

            if (suppressed > 0)
                Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", key, suppressed, 6);

            Log.Information(
                "[BEAT_PREVIEW_PROFX_KERNEL_PARITY] Mode={Mode} Size={Width}x{Height} Source={Source} ExpectedFirstClassPlans={Expected} ExecutedFirstClassKernels={BeatKernelCount} HeroFxKernels={HeroFxKernelCount} ProFxPasses={ProFxPasses} BeatKernels={BeatKernels} HeroFxKernelList={HeroFxKernels} Pass={Pass}",
                mode,
                width,
                height,
                source ?? "<none>",
                expectedProFx,
                beatKernels.Count,
                heroFxKernels.Count,
                proFxPasses,
                string.Join(",", beatKernels.Take(16)),
                string.Join(",", heroFxKernels.Take(16)),
                pass);
        }

        private static bool TryResolveBeatSceneDirectorExecutableSpec(string effectId, out StackExecutableSpec spec)
        {
            spec = null;
            if (string.IsNullOrWhiteSpace(effectId))
                return false;

            // Catalog entries are checked first, and the first entry whose id, name or scene alias
            // matches wins.
            foreach (BeatEffectDefinition def in BeatMusicBeatEffectCatalog.All)
            {
                if (!MatchesEffectAlias(effectId, def.EffectId, def.Name, "scene.beat." + BeatMusicBeatEffectCatalog.Normalize(def.Name)))
                    continue;
                return CreateBeatSpecForPack(def, out spec);
            }

            // The five short aliases are mapped onto named catalog effects, for example BeatShake
            // to Camera Snap and BeatHold to Freeze Hit.
            if (MatchesEffectAlias(effectId, "VS|SD.Beat.Flash", "BeatFlash", "scene.beat.flash"))
                return CreateBeatSpecForPack(BeatMusicBeatEffectCatalog.Resolve("Impact Flash"), out spec);
            if (MatchesEffectAlias(effectId, "VS|SD.Beat.Shake", "BeatShake", "scene.beat.shake"))
                return CreateBeatSpecForPack(BeatMusicBeatEffectCatalog.Resolve("Camera Snap"), out spec);
            if (MatchesEffectAlias(effectId, "VS|SD.Beat.Blur", "BeatBlur", "scene.beat.blur"))
                return CreateBeatSpecForPack(BeatMusicBeatEffectCatalog.Resolve("Bass Blur"), out spec);
            if (MatchesEffectAlias(effectId, "VS|SD.Beat.Hold", "BeatHold", "scene.beat.hold"))
                return CreateBeatSpecForPack(BeatMusicBeatEffectCatalog.Resolve("Freeze Hit"), out spec);
            if (MatchesEffectAlias(effectId, "VS|SD.Beat.Pull", "BeatPull", "scene.beat.pull"))
                return CreateBeatSpecForPack(BeatMusicBeatEffectCatalog.Resolve("Pullback"), out spec);

            // An id that matches neither the catalog nor an alias leaves spec null and returns
            // false.
            return false;
        }

        private static bool CreateBeatSpecForPack(BeatEffectDefinition def, out StackExecutableSpec spec)
        {
            // Beat effect identity/kernel/mode are explicit,
            // but each pack member has its own shader math. Do not collapse every beat effect
            // into one lightweight flash/zoom recipe or four-variant preview will stop being diverse.
            BeatPackSpecDefaults d = ResolveBeatPackDefaults(def.Name);
            // Identity, kernel suffix and mode come from the catalog entry; the numeric tuning
            // comes from defaults looked up by the entry's name.
            return CreateBeatSpec(def.EffectId, def.KernelSuffix, d.DefaultIntensity, def.Mode01, d.Strength, d.Spread, d.Slam, d.Duration, d.Recoil, d.Flash, d.Contrast, d.Vignette, d.Shake, out spec);
        }
    }
}

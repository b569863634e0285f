/*
 * Registers scene-director GPU effects under string ids in the shared EffectRegistry when
 * RegisterAll is called with one pixel kernel executor. Single-source effects go through
 * RegisterLocal, which also sets a media-safe contract, marks video support and infers capability
 * flags from substrings of the id. Three transitions go through RegisterTransition with an
 * image-only dual-source contract and a fixed flag set. Beat effects from the music catalog are
 * built by CreateBeatPackEffect, which maps each id, or else its family, to a shader name, a
 * label, a float and a parameter-builder delegate. No state is kept between calls; every effect
 * built shares the same executor.
 */
using System;
using System.Linq;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;
using RalmeDor.App.Effects.Gpu.VideoStory.Transitions;
using RalmeDor.App.Features.BeatMusic.Brain;
using RalmeDor.Core.RenderEngineV2.Effects;

namespace RalmeDor.App.RenderEngineV2.VideoStory
{
    /// <summary>
    /// Static and stateless; each RegisterAll call constructs new effect instances and hands them
    /// to EffectRegistry, so calling it twice calls Register again for every id.
    /// </summary>
    public static class SceneDirectorEffectRegistry
    {
        /// <summary>
        /// Runs four passes in order: hand-listed local effects, hand-listed beat effects, the
        /// catalog pass, then transitions; every effect is constructed eagerly with the same gpu
        /// executor.
        /// </summary>
        public static void RegisterAll(GpuPixelKernelExecutor gpu)
        {
            // Local one-shot effects; their capabilities come only from base flags plus whatever
            // substrings InferLocalCapabilities finds, e.g. "UnstableLight" matches no substring
            // and gets the base set alone.
            RegisterLocal("VS|SD.Local.UnstableLight", new VsSdUnstableLightHybridEffect(gpu));
            RegisterLocal("VS|SD.Local.PowerSurge", new VsSdPowerSurgeHybridEffect(gpu));
            RegisterLocal("VS|SD.Local.OminousPulse", new VsSdOminousPulseHybridEffect(gpu));
            RegisterLocal("VS|SD.Local.DustBurst", new VsSdDustBurstHybridEffect(gpu));
            RegisterLocal("VS|SD.Local.RevealPulse", new VsSdRevealPulseHybridEffect(gpu));
            RegisterLocal("VS|SD.Local.AttentionSweep", new VsSdAttentionSweepHybridEffect(gpu));

            // Every id here contains "Ambient", so InferLocalCapabilities adds the ambient,
            // secondary ambient and premium hero flags to the base set.
            RegisterLocal("VS|SD.Ambient.Dust", new VsSdAmbientDustHybridEffect(gpu));
            RegisterLocal("VS|SD.Ambient.HeatHaze", new VsSdHeatHazeHybridEffect(gpu));
            RegisterLocal("VS|SD.Ambient.FrostLens", new VsSdFrostLensHybridEffect(gpu));
            RegisterLocal("VS|SD.Ambient.Wind", new VsSdDirectionalWindHybridEffect(gpu));

            // The beat-pack constructor takes a shader file name, a label, a float and a
            // parameter-builder delegate; several ids reuse one shader and differ only in label,
            // float or builder, e.g. Punch, Flash and Hold all use the impact-flash shader with
            // 1.28, 1.24 and 1.14.
            RegisterLocal("VS|SD.Beat.Punch", new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatImpactFlashPro.ps", "VS_SD_BEAT_PUNCH_DIRECT_ALIAS_TO_IMPACT_FLASH_PRO", 1.28f, SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash));
            RegisterLocal("VS|SD.Beat.Shake", new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatLensPushPro.ps", "VS_SD_BEAT_SHAKE_DIRECT_ALIAS_TO_LENS_PUSH_PRO", 1.26f, SceneDirectorLocalShaderParamBuilder.BuildBeatLensPush));
            RegisterLocal("VS|SD.Beat.Flash", new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatImpactFlashPro.ps", "VS_SD_BEAT_FLASH_DIRECT_ALIAS_TO_IMPACT_FLASH_PRO", 1.24f, SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash));
            RegisterLocal("VS|SD.Beat.Blur", new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatBassWarpPro.ps", "VS_SD_BEAT_BLUR_DIRECT_ALIAS_TO_BASS_WARP_PRO", 1.22f, SceneDirectorLocalShaderParamBuilder.BuildBeatBassWarp));
            RegisterLocal("VS|SD.Beat.Hold", new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatImpactFlashPro.ps", "VS_SD_BEAT_HOLD_DIRECT_ALIAS_TO_IMPACT_FLASH_PRO", 1.14f, SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash));
            RegisterLocal("VS|SD.Beat.Pull", new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatLensPushPro.ps", "VS_SD_BEAT_PULL_DIRECT_ALIAS_TO_LENS_PUSH_PRO", 1.20f, SceneDirectorLocalShaderParamBuilder.BuildBeatLensPush));
            // Runs after the hand-listed beat ids, so an id that is also in the catalog (Punch has
            // its own branch in CreateBeatPackEffect with a different label) gets a second
            // Register call carrying the catalog-built effect.
            RegisterBeatPackContracts(gpu);

            // Transitions skip InferLocalCapabilities and video marking; see RegisterTransition
            // for the fixed contract and flags.
            RegisterTransition("VS|Transition.SD.ForwardPush", new VsSdForwardPushHybridEffect(gpu));
            RegisterTransition("VS|Transition.SD.DiagonalTear", new VsSdDiagonalTearHybridEffect(gpu));
            RegisterTransition("VS|Transition.SD.Gate", new VsTransitionCineThreeStageHybridEffect(gpu));
        }

        /// <summary>
        /// Builds and registers one effect per catalog definition, in catalog order.
        /// </summary>
        private static void RegisterBeatPackContracts(GpuPixelKernelExecutor gpu)
        {
            foreach (BeatEffectDefinition def in BeatMusicBeatEffectCatalog.All)
            {
                // Skips null or blank ids; without this a null id would reach
                // InferLocalCapabilities, where effectId.Contains throws NullReferenceException.
                if (string.IsNullOrWhiteSpace(def.EffectId))
                    continue;

                RegisterLocal(def.EffectId, CreateBeatPackEffect(def, gpu));
            }
        }

        /// <summary>
        /// Checks the id against known names with case-insensitive equality, returning on the first
        /// match, and only then falls back to a switch on def.Family. Each call returns a new
        /// instance, so ids that share a branch still get separate effect objects. Example:
        /// "vs|sd.beat.lenspush" fails every check up to the BeatZoom/LensPush branch, matches
        /// there, and gets the lens-push shader with 1.64f.
        /// </summary>
        private static ISlideEffect CreateBeatPackEffect(BeatEffectDefinition def, GpuPixelKernelExecutor gpu)
        {
            if (string.Equals(def.EffectId, "VS|SD.Beat.DropSlam", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatDropSlamPro.ps", "VS_SD_BEAT_DROP_SLAM_PRO", 1.72f, SceneDirectorLocalShaderParamBuilder.BuildBeatDropSlam);

            // Same shader, float and builder as the hand-listed Punch entry in RegisterAll, but
            // with a different label string.
            if (string.Equals(def.EffectId, "VS|SD.Beat.Punch", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatImpactFlashPro.ps", "VS_SD_BEAT_PUNCH_LEGACY_ALIAS_TO_IMPACT_FLASH", 1.28f, SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash);

            if (string.Equals(def.EffectId, "VS|SD.Beat.Pullback", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatLensPushPro.ps", "VS_SD_BEAT_PULLBACK_LEGACY_ALIAS_TO_LENS_PUSH", 1.30f, SceneDirectorLocalShaderParamBuilder.BuildBeatLensPush);

            // Two ids share one configuration; the first matching branch wins, so an id listed
            // here cannot reach any later branch or the family fallback.
            if (string.Equals(def.EffectId, "VS|SD.Beat.FreezeHit", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(def.EffectId, "VS|SD.Beat.FrameChop", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatImpactFlashPro.ps", "VS_SD_BEAT_FREEZE_CHOP_LEGACY_ALIAS_TO_IMPACT_FLASH", 1.18f, SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash);

            if (string.Equals(def.EffectId, "VS|SD.Beat.CameraSnap", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatLensPushPro.ps", "VS_SD_BEAT_CAMERA_SNAP_LEGACY_ALIAS_TO_LENS_PUSH", 1.28f, SceneDirectorLocalShaderParamBuilder.BuildBeatLensPush);

            // ImpactFlash and ScenePop use the impact-flash shader at 1.54f, higher than every
            // other impact-flash entry in this file.
            if (string.Equals(def.EffectId, "VS|SD.Beat.ImpactFlash", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(def.EffectId, "VS|SD.Beat.ScenePop", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatImpactFlashPro.ps", "VS_SD_BEAT_IMPACT_FLASH_PRO", 1.54f, SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash);

            if (string.Equals(def.EffectId, "VS|SD.Beat.ColorPulse", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatImpactFlashPro.ps", "VS_SD_BEAT_COLOR_PULSE_LEGACY_ALIAS_TO_IMPACT_FLASH", 1.34f, SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash);

            if (string.Equals(def.EffectId, "VS|SD.Beat.NeonTrace", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatNeonTracePro.ps", "VS_SD_BEAT_NEON_TRACE_PRO", 1.58f, SceneDirectorLocalShaderParamBuilder.BuildBeatNeonTrace);

            if (string.Equals(def.EffectId, "VS|SD.Beat.VignetteSlam", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatVignetteSlamPro.ps", "VS_SD_BEAT_VIGNETTE_SLAM_PRO", 1.62f, SceneDirectorLocalShaderParamBuilder.BuildBeatVignettePulse);

            if (string.Equals(def.EffectId, "VS|SD.Beat.ShadowPop", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatShadowPopPro.ps", "VS_SD_BEAT_SHADOW_POP_PRO", 1.58f, SceneDirectorLocalShaderParamBuilder.BuildBeatShadowPop);

            if (string.Equals(def.EffectId, "VS|SD.Beat.BeatZoom", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(def.EffectId, "VS|SD.Beat.LensPush", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatLensPushPro.ps", "VS_SD_BEAT_LENS_PUSH_PRO", 1.64f, SceneDirectorLocalShaderParamBuilder.BuildBeatLensPush);

            if (string.Equals(def.EffectId, "VS|SD.Beat.BassWarp", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(def.EffectId, "VS|SD.Beat.BassBlur", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatBassWarpPro.ps", "VS_SD_BEAT_BASS_WARP_PRO", 1.64f, SceneDirectorLocalShaderParamBuilder.BuildBeatBassWarp);

            if (string.Equals(def.EffectId, "VS|SD.Beat.DirectionalSmear", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(def.EffectId, "VS|SD.Beat.EchoTrail", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatDirectionalSmearPro.ps", "VS_SD_BEAT_DIRECTIONAL_SMEAR_PRO", 1.56f, SceneDirectorLocalShaderParamBuilder.BuildBeatDirectionalSmear);

            if (string.Equals(def.EffectId, "VS|SD.Beat.ChromaticSplit", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(def.EffectId, "VS|SD.Beat.GlitchTear", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatChromaticSplitPro.ps", "VS_SD_BEAT_CHROMATIC_SPLIT_PRO", 1.58f, SceneDirectorLocalShaderParamBuilder.BuildBeatChromaticSplit);

            // From here down the shader name comes from def.KernelSuffix instead of a fixed file
            // name, so these six ids depend on the catalog supplying that value.
            if (string.Equals(def.EffectId, "VS|SD.Beat.ColorTrailPro", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, def.KernelSuffix, "VS_SD_BEAT_COLOR_TRAIL_PRO", 1.72f, SceneDirectorLocalShaderParamBuilder.BuildBeatColorTrailPro);

            if (string.Equals(def.EffectId, "VS|SD.Beat.HipColorTrail", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, def.KernelSuffix, "VS_SD_BEAT_HIP_TRAIL_FIRST_CLASS", 1.44f, SceneDirectorLocalShaderParamBuilder.BuildBeatHipTrail);

            if (string.Equals(def.EffectId, "VS|SD.Beat.CoreOrbitGlow", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, def.KernelSuffix, "VS_SD_BEAT_CORE_ORBIT_FIRST_CLASS", 1.36f, SceneDirectorLocalShaderParamBuilder.BuildBeatCoreOrbit);

            if (string.Equals(def.EffectId, "VS|SD.Beat.FootStepSpark", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, def.KernelSuffix, "VS_SD_BEAT_STEP_SPARK_FIRST_CLASS", 1.34f, SceneDirectorLocalShaderParamBuilder.BuildBeatStepSpark);

            if (string.Equals(def.EffectId, "VS|SD.Beat.ArmSwipeTrail", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, def.KernelSuffix, "VS_SD_BEAT_ARM_SWIPE_FIRST_CLASS", 1.38f, SceneDirectorLocalShaderParamBuilder.BuildBeatArmSwipe);

            if (string.Equals(def.EffectId, "VS|SD.Beat.BodyBounceSlam", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, def.KernelSuffix, "VS_SD_BEAT_BODY_BOUNCE_FIRST_CLASS", 1.42f, SceneDirectorLocalShaderParamBuilder.BuildBeatBodyBounce);

            if (string.Equals(def.EffectId, "VS|SD.Beat.CleanPoseGlow", StringComparison.OrdinalIgnoreCase))
                return new VsSdBeatPackHybridEffect(gpu, def.KernelSuffix, "VS_SD_BEAT_POSE_GLOW_FIRST_CLASS", 1.28f, SceneDirectorLocalShaderParamBuilder.BuildBeatPoseGlow);

            // Reached only when no id check matched. String constant patterns compare exactly and
            // are case-sensitive, so a family of "flash" misses "Flash" and, like a null family,
            // lands in the discard arm with 1.12f. Many families share a configuration, e.g. Blur,
            // Warp and LegacyWarpAlias all map to bass warp at 1.24f.
            return def.Family switch
            {
                "Flash" => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatImpactFlashPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_IMPACT_FLASH", 1.18f, SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash),
                "Blur" => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatBassWarpPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_BASS_WARP", 1.24f, SceneDirectorLocalShaderParamBuilder.BuildBeatBassWarp),
                "Warp" => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatBassWarpPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_BASS_WARP", 1.24f, SceneDirectorLocalShaderParamBuilder.BuildBeatBassWarp),
                "Motion" => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatDirectionalSmearPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_DIRECTIONAL_SMEAR", 1.20f, SceneDirectorLocalShaderParamBuilder.BuildBeatDirectionalSmear),
                "Trail" => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatDirectionalSmearPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_DIRECTIONAL_SMEAR", 1.20f, SceneDirectorLocalShaderParamBuilder.BuildBeatDirectionalSmear),
                "Camera" => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatLensPushPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_LENS_PUSH", 1.20f, SceneDirectorLocalShaderParamBuilder.BuildBeatLensPush),
                "Glitch" => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatChromaticSplitPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_CHROMATIC_SPLIT", 1.20f, SceneDirectorLocalShaderParamBuilder.BuildBeatChromaticSplit),
                "Shadow" => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatShadowPopPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_SHADOW_POP", 1.18f, SceneDirectorLocalShaderParamBuilder.BuildBeatShadowPop),
                "Color" => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatImpactFlashPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_IMPACT_FLASH", 1.18f, SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash),
                "Reveal" => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatImpactFlashPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_IMPACT_FLASH", 1.18f, SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash),
                "Impact" => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatImpactFlashPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_IMPACT_FLASH", 1.18f, SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash),
                "Rhythm" => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatImpactFlashPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_IMPACT_FLASH", 1.18f, SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash),
                "Freeze" => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatImpactFlashPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_IMPACT_FLASH", 1.18f, SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash),
                "LegacyWarpAlias" => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatBassWarpPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_BASS_WARP", 1.24f, SceneDirectorLocalShaderParamBuilder.BuildBeatBassWarp),
                "LegacyImpactAlias" => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatImpactFlashPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_IMPACT_FLASH", 1.18f, SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash),
                "LegacyCameraAlias" => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatLensPushPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_LENS_PUSH", 1.20f, SceneDirectorLocalShaderParamBuilder.BuildBeatLensPush),
                "LegacyColorAlias" => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatImpactFlashPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_IMPACT_FLASH", 1.18f, SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash),
                _ => new VsSdBeatPackHybridEffect(gpu, "VS.SD.BeatImpactFlashPro.ps", "VS_SD_BEAT_LEGACY_FALLBACK_IMPACT_FLASH", 1.12f, SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash)
            };
        }

        /// <summary>
        /// Calls Register first and then attaches the contract, video support and capabilities
        /// under the same key, so each metadata call refers to a key that has already been
        /// registered.
        /// </summary>
        private static void RegisterLocal(string effectId, ISlideEffect effect)
        {
            // Registers the effect object under the id; the three calls after it attach metadata
            // to that same id.
            EffectRegistry.Register(effectId, effect);
            // Local effects take one source and are tagged media-safe, which matches the
            // SupportsMediaSafeSingleSource flag added in InferLocalCapabilities.
            EffectRegistry.SetEffectKeyContract(effectId, EffectMediaContract.MediaSafeSingleSource);
            // Only local effects are marked as supporting video; RegisterTransition never makes
            // this call.
            EffectRegistry.MarkEffectKeySupportsVideo(effectId);
            // The last argument tags which registrar set the flags; transitions use a different
            // tag so the two paths can be told apart.
            EffectRegistry.SetEffectKeyCapabilities(effectId, InferLocalCapabilities(effectId), "SceneDirectorEffectRegistry");
        }

        /// <summary>
        /// Transitions need two sources and are image-only; their capability set is fixed rather
        /// than inferred from the id.
        /// </summary>
        private static void RegisterTransition(string effectId, ISlideEffect effect)
        {
            EffectRegistry.Register(effectId, effect);
            EffectRegistry.SetEffectKeyContract(effectId, EffectMediaContract.ImageOnlyDualSource);
            // Adds SupportsTransitionPair, which the local path never sets, and leaves out every
            // motion flag and the media-safe single-source flag.
            EffectRegistry.SetEffectKeyCapabilities(
                effectId,
                EffectCapabilityFlags.SupportsTransitionPair |
                EffectCapabilityFlags.SupportsBadgeText |
                EffectCapabilityFlags.SupportsDecorativeOverlay |
                EffectCapabilityFlags.SupportsDynamicParams |
                EffectCapabilityFlags.SupportsImageOnlyFallback |
                EffectCapabilityFlags.SupportsGpuRendering,
                "SceneDirectorEffectRegistry.Transition");
        }

        /// <summary>
        /// Starts from a base set and ORs in more flags for each of three independent substring
        /// groups; matching is case-insensitive and can hit anywhere in the id, so one id can
        /// trigger several groups. Example: "VS|SD.Beat.CleanPoseGlow" matches "Beat" and "Glow";
        /// the Glow group adds only flags the Beat group already set, so the result is base plus
        /// beat, secondary ambient and premium hero motion.
        /// </summary>
        private static EffectCapabilityFlags InferLocalCapabilities(string effectId)
        {
            // Base flags every local effect gets, whatever its id.
            EffectCapabilityFlags flags =
                EffectCapabilityFlags.SupportsBadgeText |
                EffectCapabilityFlags.SupportsDecorativeOverlay |
                EffectCapabilityFlags.SupportsDynamicParams |
                EffectCapabilityFlags.SupportsImageOnlyFallback |
                EffectCapabilityFlags.SupportsGpuRendering |
                EffectCapabilityFlags.SupportsMediaSafeSingleSource;

            // Matches substrings, not the category segment, so "VS|SD.Local.DustBurst" and
            // "VS|SD.Local.OminousPulse" get ambient flags even though they are local effects.
            if (effectId.Contains("Ambient", StringComparison.OrdinalIgnoreCase) ||
                effectId.Contains("Dust", StringComparison.OrdinalIgnoreCase) ||
                effectId.Contains("Haze", StringComparison.OrdinalIgnoreCase) ||
                effectId.Contains("Frost", StringComparison.OrdinalIgnoreCase) ||
                effectId.Contains("Wind", StringComparison.OrdinalIgnoreCase) ||
                effectId.Contains("Ominous", StringComparison.OrdinalIgnoreCase))
            {
                // Any id in this group also gets secondary ambient and premium hero motion, the
                // same pair the next two groups add.
                flags |= EffectCapabilityFlags.SupportsAmbientMotion | EffectCapabilityFlags.SupportsSecondaryAmbientMotion | EffectCapabilityFlags.SupportsPremiumHeroMotion;
            }

            // Every hand-listed and catalog beat id shown here contains "Beat", so each gets beat
            // motion; repeating the shared pair with the last group changes nothing, since OR on a
            // flag already set is a no-op.
            if (effectId.Contains("Beat", StringComparison.OrdinalIgnoreCase))
                flags |= EffectCapabilityFlags.SupportsBeatMotion | EffectCapabilityFlags.SupportsSecondaryAmbientMotion | EffectCapabilityFlags.SupportsPremiumHeroMotion;

            // Gives non-ambient, non-beat ids such as PowerSurge, RevealPulse and AttentionSweep
            // secondary and premium motion without beat or ambient motion.
            if (effectId.Contains("Trail", StringComparison.OrdinalIgnoreCase) ||
                effectId.Contains("Orbit", StringComparison.OrdinalIgnoreCase) ||
                effectId.Contains("Spark", StringComparison.OrdinalIgnoreCase) ||
                effectId.Contains("Swipe", StringComparison.OrdinalIgnoreCase) ||
                effectId.Contains("Glow", StringComparison.OrdinalIgnoreCase) ||
                effectId.Contains("Power", StringComparison.OrdinalIgnoreCase) ||
                effectId.Contains("Reveal", StringComparison.OrdinalIgnoreCase) ||
                effectId.Contains("Attention", StringComparison.OrdinalIgnoreCase))
            {
                // Adds no flag that is not already set when the ambient or beat group matched
                // first.
                flags |= EffectCapabilityFlags.SupportsSecondaryAmbientMotion | EffectCapabilityFlags.SupportsPremiumHeroMotion;
            }

            // An id matching none of the groups, such as "VS|SD.Local.UnstableLight", returns the
            // base set unchanged.
            return flags;
        }
    }
}

/*
 * Turns one beat effect chip, the card's settings and an optional media slot into a
 * BeatFxProProfile: an effect family, an intensity, a duration, six capped channel strengths, a
 * direction and an envelope. ResolveProfile is the only public entry. It first fixes the family
 * from the chip's fit family or its name. Every table below is then keyed by that family and often
 * by the style. Clip versus image, performance mode, user ownership and the hidden auto boost
 * scale the values and set their caps. The class keeps no state of its own, and its arithmetic
 * runs through Clamp, which turns NaN or infinity into the lower bound.
 */
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic.BeatFxPro;

/// <summary>
/// Holds static lookup tables plus one composing method. Style and family strings are matched
/// exactly in most tables, so an unlisted value falls to each table's default arm.
/// </summary>
internal static class BeatFxProProfileLibrary
{
    /// <summary>
    /// A null slot is read as an image with zero clip motion and zero flash risk, through the
    /// null-conditional reads below.
    /// </summary>
    public static BeatFxProProfile ResolveProfile(BeatMusicCardData data, BeatMusicEffectChip chip, BeatMusicMediaSlot slot)
    {
        // Runs before any field of data is read here.
        data.EnsureDefaults();
        // A non-blank SelectedStyle wins and is trimmed. Otherwise the recipe of the variant plan
        // named by SelectedVariant is used.
        var style = Normalize(data.SelectedStyle, ResolveVariantStyle(data));
        // Kind is matched case-insensitively. Any other kind, or no slot, takes the image branches
        // below.
        var isClip = slot?.Kind.Equals("Clip", StringComparison.OrdinalIgnoreCase) == true;
        // Both slot inputs are forced into 0..1, because they drive Lerp factors and thresholds.
        var clipMotion = Clamp01(slot?.ClipMotionIntensity ?? 0);
        var flashRisk = Clamp01(slot?.FlashRisk ?? 0);
        var performanceMode = BeatMusicFlowModeService.IsPerformance(data);
        var drop = IsDrop(chip);
        // Images get a flat 1.08. Clips start at 1.24 with no motion and fall to 1.08 at full
        // motion, so clipMotion 0.5 gives 1.16.
        var motion = isClip ? Lerp(1.24, 1.08, clipMotion) : 1.08;
        // The family must be settled first, because every later table, cap and floor is keyed by
        // it.
        var family = ResolveFamily(chip, drop, style, isClip, clipMotion, flashRisk);
        var userOwned = BeatMusicUserHeroEffectGuard.IsUserOwned(chip);
        // Chips the user owns skip the hidden auto boost entirely. A factor of 1.0 leaves both the
        // intensity and the BoostCap calls unchanged.
        var hiddenAutoBoost = userOwned ? 1.0 : BeatCardHiddenAutoFxBoostPolicy.ResolveBoost(chip.Name, chip.EffectId, family);

        // Only user-owned chips get an intent contract. For every other chip, intent stays null
        // and the label reads below see null.
        var intent = userOwned ? BeatLabEffectIntentContractResolver.Resolve(chip, data.BeatLabHeroEffectDurationMode) : null;
        // User-owned chips take their strength from the intent label and fall back to "Mid" when
        // there is none. Other chips use the card-wide SelectedStrength through StrengthScale.
        var userStrength = userOwned ? BeatLabEffectIntentContractResolver.StrengthValue(intent?.UserStrengthLabel ?? "Mid") : StrengthScale(data.SelectedStrength);
        // User-owned chips ignore chip.Intensity and start from 1.0. For example, a chip at 1.0
        // with "Strong" (1.38), style "Hard" (1.46) and image motion 1.08 reaches about 2.18
        // before the boost and clamp.
        var intensity = ((userOwned ? 1.0 : chip.Intensity) * userStrength * StyleStrength(style) * motion * HeroFamilyStrengthBoost(family, intent?.UserStrengthLabel, userOwned)) * hiddenAutoBoost;
        // Only performance mode with a dance family raises the floor above 0.18.
        var danceFloor = DanceStrengthFloor(family, performanceMode, userOwned, intent?.UserStrengthLabel);
        // Outside performance mode the ceiling is a flat 3.2 before the boost cap. In performance
        // mode it depends on the strength label, style and family.
        var performanceCap = performanceMode
            ? PerformanceStrengthCap(userOwned ? intent?.UserStrengthLabel : data.SelectedStrength, style, family, userOwned)
            : 3.2;
        // Clamp applies Math.Max last, so if a dance floor ever exceeds the cap, the floor wins.
        intensity = Clamp(intensity, danceFloor, BeatCardHiddenAutoFxBoostPolicy.BoostCap(performanceCap, hiddenAutoBoost));
        // Clips shorten the base duration from 1.02× at no motion to 0.86× at full motion.
        var duration = ResolveDuration(family, style, drop) * (isClip ? Lerp(1.02, 0.86, clipMotion) : 1.0);
        // Only DanceColorTrailPro can replace the base duration with a chip-requested one. Every
        // other family passes through unchanged.
        duration = ResolveRequestedDuration(chip, family, duration, performanceMode);
        // This lengthens the effect only when the hidden auto boost actually raised the intensity.
        if (hiddenAutoBoost > 1.0)
        {
            duration *= 1.08;
        }
        if (performanceMode)
        {
            // The performance duration cap is applied after the boost stretch, so the stretch
            // cannot push past the boosted cap.
            duration = Math.Min(duration, BeatCardHiddenAutoFxBoostPolicy.BoostCap(PerformanceDurationCap(family, chip), hiddenAutoBoost));
        }
        // The envelope uses the same clip motion value as the weights below, so a clip's envelope
        // and channels soften together.
        var envelope = ResolveEnvelope(family, style, drop, isClip, clipMotion);

        // Image shake gets 1.12. Clip shake falls from 0.94 to 0.74 as clip motion rises.
        var shakeWeight = isClip ? Lerp(0.94, 0.74, clipMotion) : 1.12;
        var blurWeight = isClip ? Lerp(0.9, 0.54, clipMotion) : 1.0;
        // Flash risk moves the weight from 1 (0.74 in performance) down toward 0.34 for images or
        // 0.46 for clips. An image at risk 0.5 outside performance gets 0.67.
        var flashWeight = Lerp(performanceMode ? 0.74 : 1, isClip ? 0.46 : 0.34, flashRisk);
        var chromaticWeight = isClip ? Lerp(0.72, 0.34, clipMotion) : 1.0;
        var vignetteWeight = isClip ? Lerp(1.08, 0.96, clipMotion) : 1.0;

        // Shake is scaled by the shake weight and blur by the blur weight; each per-channel
        // weight moves only its own output.
        var shake = ResolveShake(family, style) * intensity * shakeWeight;
        // Each raw channel is its family table value times the shared intensity and that channel's
        // weight.
        var blur = ResolveBlur(family, style) * intensity * blurWeight;
        var flash = ResolveFlash(family, style) * intensity * flashWeight;
        // Clips apply a flat 0.78 to chromatic, whatever the clip motion.
        var chromatic = ResolveChromatic(family, style) * intensity * (isClip ? 0.78 : 1.0);
        // Vignette gets no per-channel weight, only the shared intensity.
        var vignette = ResolveVignette(family, style) * intensity;
        // Contrast is the channel scaled by vignetteWeight.
        var contrast = ResolveContrast(family, style) * intensity * vignetteWeight;
        // Performance mode boosts and caps each channel here, before the general caps in the
        // return.
        if (performanceMode)
        {
            var danceFamily = IsDanceFamily(family);
            // User-owned dance families get the largest boost (1.48), other dance families 1.22,
            // and all remaining families none.
            var heroPerformanceBoost = danceFamily && userOwned ? 1.48 : danceFamily ? 1.22 : 1.0;
            shake = Math.Min(shake * heroPerformanceBoost, danceFamily && userOwned ? 1.44 : danceFamily ? 0.82 : 0.68);
            blur = Math.Min(blur * heroPerformanceBoost, danceFamily && userOwned ? 1.82 : danceFamily ? 1.08 : 0.88);
            flash = Math.Min(flash * heroPerformanceBoost, danceFamily && userOwned ? 1.72 : danceFamily ? 0.86 : 0.62);
            chromatic = Math.Min(chromatic * heroPerformanceBoost, danceFamily && userOwned ? 1.20 : danceFamily ? 0.82 : 0.62);
            // Vignette and contrast are boosted only for user-owned dance families. Every other
            // case keeps its value and is just capped.
            vignette = Math.Min(vignette * (danceFamily && userOwned ? 1.18 : 1.0), danceFamily && userOwned ? 1.22 : 0.86);
            contrast = Math.Min(contrast * (danceFamily && userOwned ? 1.18 : 1.0), danceFamily && userOwned ? 1.82 : 1.10);
        }

        // In performance mode these final caps separate only user-owned dance families. Dance
        // families the user does not own get the same caps as non-dance ones, which can lower the
        // 0.82 shake left by the block above.
        var hiddenCap = performanceMode && userOwned && IsDanceFamily(family) ? 1.44 : performanceMode ? 0.68 : 1.65;
        var blurCap = performanceMode && userOwned && IsDanceFamily(family) ? 1.82 : performanceMode ? 0.88 : 1.85;
        var flashCap = performanceMode && userOwned && IsDanceFamily(family) ? 1.72 : performanceMode ? 0.62 : 1.45;
        var chromaCap = performanceMode && userOwned && IsDanceFamily(family) ? 1.20 : performanceMode ? 0.62 : 1.20;
        var vignetteCap = performanceMode && userOwned && IsDanceFamily(family) ? 1.22 : performanceMode ? 0.86 : 1.40;
        var contrastCap = performanceMode && userOwned && IsDanceFamily(family) ? 1.82 : performanceMode ? 1.10 : 1.70;
        // Each channel is clamped to start at zero and topped by its cap scaled through BoostCap
        // with the same hidden boost. Intensity and duration are returned as already clamped
        // above.
        return new BeatFxProProfile(
            family,
            intensity,
            duration,
            Clamp(shake, 0, BeatCardHiddenAutoFxBoostPolicy.BoostCap(hiddenCap, hiddenAutoBoost)),
            Clamp(blur, 0, BeatCardHiddenAutoFxBoostPolicy.BoostCap(blurCap, hiddenAutoBoost)),
            Clamp(flash, 0, BeatCardHiddenAutoFxBoostPolicy.BoostCap(flashCap, hiddenAutoBoost)),
            Clamp(chromatic, 0, BeatCardHiddenAutoFxBoostPolicy.BoostCap(chromaCap, hiddenAutoBoost)),
            Clamp(vignette, 0, BeatCardHiddenAutoFxBoostPolicy.BoostCap(vignetteCap, hiddenAutoBoost)),
            Clamp(contrast, 0, BeatCardHiddenAutoFxBoostPolicy.BoostCap(contrastCap, hiddenAutoBoost)),
            ResolveDirectionX(slot, chip, style),
            ResolveDirectionY(slot, chip, style),
            envelope,
            BuildReason(family, style, isClip, clipMotion, flashRisk, chip.Reason));
    }

    /// <summary>
    /// The motion parameter is not read here; isClip and flashRisk are the only slot inputs that
    /// choose a family.
    /// </summary>
    private static string ResolveFamily(BeatMusicEffectChip chip, bool isDrop, string style, bool isClip, double motion, double flashRisk)
    {
        // A null name becomes empty, so it reaches the catch-all arms rather than any named case.
        var name = chip.Name ?? string.Empty;
        // A fit family containing "/" is skipped, and the chip name decides instead.
        if (!string.IsNullOrWhiteSpace(chip.EffectFitFamily) && !chip.EffectFitFamily.Contains("/", StringComparison.OrdinalIgnoreCase))
        {
            return NormalizeFamilyName(chip.EffectFitFamily, name, isDrop, style);
        }

        // Names are matched exactly and case-sensitively, and the first matching arm wins. So
        // "Beat Punch" on a drop becomes DropSlam, and "Impact Flash" at flash risk 0.62 or above
        // becomes ColorPulse.
        return name switch
        {
            "Drop Slam" => "DropSlam",
            "Beat Punch" when isDrop => "DropSlam",
            "Beat Punch" => "BeatPunchPro",
            "Impact Flash" when flashRisk < 0.62 => "ImpactFlash",
            "Impact Flash" => "ColorPulse",
            "Bass Blur" => "BassBlur",
            "Pullback" => "BuildPullback",
            "Freeze Hit" => "FreezeHit",
            "Camera Snap" => "CameraSnap",
            "Beat Zoom" => "BeatZoom",
            "Bass Warp" => "BassWarp",
            "Echo Trail" => "EchoTrail",
            "Neon Trace" => "NeonTrace",
            "Chromatic Split" => "ChromaticSplit",
            "Glitch Tear" => "GlitchTear",
            "Frame Chop" => "FrameChop",
            "Color Pulse" => "ColorPulse",
            "Vignette Slam" => "VignetteSlam",
            "Lens Push" => "LensPush",
            "Directional Smear" => "DirectionalSmear",
            "Shadow Pop" => "ShadowPop",
            "Scene Pop" => "ScenePop",
            "Color Trail Pro" => "DanceColorTrailPro",
            "Hip Color Trail" => "DanceHipTrail",
            "Core Orbit Glow" => "DanceCoreOrbit",
            "Foot Step Spark" => "DanceStepSpark",
            "Arm Swipe Trail" => "DanceArmSwipe",
            "Body Bounce Slam" => "DanceBodyBounce",
            "Clean Pose Glow" => "DancePoseGlow",
            "Pull" when isClip => "BeatPunchPro",
            "Pull" => "BuildPullback",
            "Blur" => "BassBlur",
            "Hold" => "FreezeHit",
            "Shake" => "CameraSnap",
            "Flash" => "ImpactFlash",
            "Punch" when isDrop => "DropSlam",
            "Punch" => "BeatPunchPro",
            _ when isDrop && style.Equals("Dark", StringComparison.OrdinalIgnoreCase) => "DarkSurge",
            _ when isDrop => "DropSlam",
            _ => "BeatPunchPro"
        };
    }

    /// <summary>
    /// Maps a coarse fit category onto a concrete family, using the effect name to choose within
    /// Impact, Camera, Glitch and Shadow.
    /// </summary>
    private static string NormalizeFamilyName(string family, string effectName, bool isDrop, string style)
    {
        // Dance family names pass through as they are. A category not listed turns into DarkSurge
        // on a drop in the Dark style, and otherwise is returned unchanged, so the tables then use
        // their default arms for it.
        return family switch
        {
            "Impact" when effectName == "Drop Slam" || isDrop => "DropSlam",
            "Impact" => "BeatPunchPro",
            "Flash" => "ImpactFlash",
            "Blur" => "BassBlur",
            "Tension" => "BuildPullback",
            "Freeze" => "FreezeHit",
            "Camera" when effectName == "Beat Zoom" => "BeatZoom",
            "Camera" when effectName == "Lens Push" => "LensPush",
            "Camera" => "CameraSnap",
            "Warp" => "BassWarp",
            "Trail" => "EchoTrail",
            "Neon" => "NeonTrace",
            "Glitch" when effectName == "Chromatic Split" => "ChromaticSplit",
            "Glitch" when effectName == "Frame Chop" => "FrameChop",
            "Glitch" => "GlitchTear",
            "Rhythm" => "FrameChop",
            "Color" => "ColorPulse",
            "Shadow" when effectName == "Vignette Slam" => "VignetteSlam",
            "Shadow" => "ShadowPop",
            "Motion" => "DirectionalSmear",
            "Reveal" => "ScenePop",
            "DanceColorTrailPro" or "DanceHipTrail" or "DanceArmSwipe" or "DancePoseGlow" or "DanceCoreOrbit" or "DanceStepSpark" or "DanceBodyBounce" => family,
            _ when style.Equals("Dark", StringComparison.OrdinalIgnoreCase) && isDrop => "DarkSurge",
            _ => family
        };
    }

    /// <summary>
    /// Each arm builds seven positional values and passes them through BeatFxProEnvelope.Normalize.
    /// The fifth value is where clipScale, isClip or the style usually adjusts the entry.
    /// </summary>
    private static BeatFxProEnvelope ResolveEnvelope(string family, string style, bool isDrop, bool isClip, double motion)
    {
        // Style checks here are case-insensitive, unlike the exact matches in StyleStrength and
        // the channel tables.
        var hard = style.Equals("Hard", StringComparison.OrdinalIgnoreCase);
        var hype = style.Equals("Hype", StringComparison.OrdinalIgnoreCase);
        var smooth = style.Equals("Smooth", StringComparison.OrdinalIgnoreCase);
        // Clips scale the fifth envelope value from 1.08 at no motion down to 0.86 at full motion.
        var clipScale = isClip ? Lerp(1.08, 0.86, motion) : 1.0;

        // Style changes only DropSlam, BuildPullback, CameraSnap, ChromaticSplit, GlitchTear and
        // ImpactShake. An unknown family takes the last arm, which still tells drops apart.
        return family switch
        {
            "DropSlam" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.30, 0.12, 0.58, hard ? 0.48 : hype ? 0.40 : 0.32, (hard ? 1.38 : hype ? 1.18 : 0.96) * clipScale, hard ? 0.34 : 0.24, hard ? 1.0 : 0.94)),
            "BeatPunchPro" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.20, 0.15, 0.62, 0.18, (isDrop ? 0.78 : 0.56) * clipScale, 0.14, 0.84)),
            "BuildPullback" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(smooth ? 0.66 : 0.58, 0.10, 0.32, smooth ? 0.28 : 0.38, 0.20, 0.08, 0.56)),
            "FreezeHit" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.08, 0.32, 0.60, 0.02, isClip ? 0.26 : 0.22, 0.05, 0.82)),
            "CameraSnap" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.10, 0.15, 0.75, 0.08, hard ? 0.62 : 0.48, hard ? 0.28 : 0.20, hard ? 1.0 : 1.0)),
            "BeatZoom" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.22, 0.14, 0.56, 0.22, 0.42, 0.10, 0.78)),
            "BassWarp" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.18, 0.16, 0.62, 0.18, isClip ? 0.64 : 0.54, 0.12, 0.84)),
            "EchoTrail" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.14, 0.22, 0.64, 0.10, isClip ? 0.48 : 0.40, 0.14, 0.70)),
            "NeonTrace" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.16, 0.18, 0.66, 0.08, 0.46, 0.11, 0.82)),
            "ChromaticSplit" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.10, 0.13, 0.74, 0.06, hard ? 0.50 : 0.38, 0.12, 0.92)),
            "GlitchTear" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.07, 0.12, 0.82, 0.04, hard ? 0.46 : 0.34, 0.10, 1.0)),
            "FrameChop" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.04, 0.18, 0.78, 0.01, 0.24, 0.04, 0.96)),
            "ColorPulse" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.18, 0.18, 0.64, 0.04, 0.36, 0.10, 0.76)),
            "VignetteSlam" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.16, 0.16, 0.68, 0.08, 0.44, 0.12, 0.88)),
            "LensPush" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.16, 0.13, 0.65, 0.16, 0.50, 0.10, 0.82)),
            "DirectionalSmear" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.08, 0.18, 0.74, 0.08, 0.54, 0.09, 0.86)),
            "ShadowPop" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.12, 0.18, 0.70, 0.05, 0.42, 0.09, 0.86)),
            "ScenePop" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.12, 0.16, 0.68, 0.08, 0.42, 0.08, 0.84)),
            "ImpactShake" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.13, 0.16, 0.71, 0.10, hard ? 0.56 : 0.42, hard ? 0.24 : 0.18, hard ? 1.0 : 0.88)),
            "BassBlur" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.22, 0.18, 0.60, 0.18, isClip ? 0.58 : 0.46, 0.12, 0.78)),
            "HoldLock" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.10, 0.26, 0.64, 0.04, isClip ? 0.36 : 0.28, 0.07, 0.74)),
            "DarkSurge" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.30, 0.14, 0.56, 0.24, isClip ? 0.82 : 0.72, 0.18, 0.90)),
            "ImpactFlash" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.15, 0.16, 0.69, 0.08, isClip ? 0.44 : 0.36, 0.10, 0.86)),
            "DanceColorTrailPro" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.04, 0.18, 0.78, 0.08, 0.72 * clipScale, 0.26, 0.86)),
            "DanceHipTrail" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.08, 0.26, 0.66, 0.06, 0.82 * clipScale, 0.15, 0.92)),
            "DanceCoreOrbit" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.12, 0.26, 0.62, 0.10, 0.98 * clipScale, 0.22, 0.92)),
            "DanceStepSpark" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.025, 0.16, 0.815, 0.035, 0.92 * clipScale, 0.16, 1.0)),
            "DanceArmSwipe" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.06, 0.24, 0.70, 0.06, 0.70 * clipScale, 0.14, 0.94)),
            "DanceBodyBounce" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.055, 0.205, 0.74, 0.08, 0.82 * clipScale, 0.30, 0.86)),
            "DancePoseGlow" => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.06, 0.38, 0.56, 0.025, 0.38 * clipScale, 0.12, 0.82)),
            _ => BeatFxProEnvelope.Normalize(new BeatFxProEnvelope(0.22, 0.18, 0.60, 0.16, (isDrop ? 0.78 : 0.54) * clipScale, 0.14, 0.82))
        };
    }

    /// <summary>
    /// These are base durations before clip scaling, requested-duration handling, the boost stretch
    /// and the performance cap.
    /// </summary>
    private static double ResolveDuration(string family, string style, bool isDrop)
    {
        // DanceColorTrailPro's 4.2 is far above every other entry. It is a starting point that
        // ResolveRequestedDuration can replace.
        return family switch
        {
            "DropSlam" => style.Equals("Hard", StringComparison.OrdinalIgnoreCase) ? 0.80 : 0.68,
            "BeatPunchPro" => isDrop ? 0.52 : 0.40,
            "BuildPullback" => 0.70,
            "FreezeHit" => 0.36,
            "CameraSnap" => 0.34,
            "BeatZoom" => 0.48,
            "BassWarp" => 0.48,
            "EchoTrail" => 0.62,
            "NeonTrace" => 0.46,
            "ChromaticSplit" => 0.34,
            "GlitchTear" => 0.28,
            "FrameChop" => 0.26,
            "ColorPulse" => 0.42,
            "VignetteSlam" => 0.48,
            "LensPush" => 0.42,
            "DirectionalSmear" => 0.44,
            "ShadowPop" => 0.40,
            "ScenePop" => 0.38,
            "BassBlur" => 0.56,
            "HoldLock" => 0.66,
            "ImpactShake" => 0.42,
            "DarkSurge" => 0.60,
            "ImpactFlash" => 0.40,
            "DanceColorTrailPro" => 4.2,
            "DanceHipTrail" => 0.62,
            "DanceCoreOrbit" => 0.66,
            "DanceStepSpark" => 0.32,
            "DanceArmSwipe" => 0.58,
            "DanceBodyBounce" => 0.66,
            "DancePoseGlow" => 0.48,
            _ => isDrop ? 0.54 : 0.44
        };
    }

    /// <summary>
    /// Sets the performance-mode intensity ceiling from the strength label, the style and whether
    /// the family is a dance one.
    /// </summary>
    private static double PerformanceStrengthCap(string? strength, string style, string family, bool userOwned)
    {
        var normalized = BeatLabEffectIntentContractResolver.NormalizeStrengthLabel(strength);
        // Both normalized labels and the card's own "Strong"/"Calm" values are accepted. Anything
        // else counts as middle strength, 1.62.
        var cap = normalized == "High" || string.Equals(strength, "Strong", StringComparison.OrdinalIgnoreCase)
            ? 2.54
            : normalized == "Low" || string.Equals(strength, "Calm", StringComparison.OrdinalIgnoreCase)
                ? 1.08
                : 1.62;
        if (style.Equals("Hard", StringComparison.OrdinalIgnoreCase) || style.Equals("Hype", StringComparison.OrdinalIgnoreCase))
        {
            cap += userOwned ? 0.18 : 0.16;
        }

        if (style.Equals("Clean", StringComparison.OrdinalIgnoreCase) || style.Equals("Smooth", StringComparison.OrdinalIgnoreCase))
        {
            // Clean or Smooth trims non-dance families by 0.10 but dance families only by 0.02.
            cap -= IsDanceFamily(family) ? 0.02 : 0.10;
        }

        if (IsDanceFamily(family))
        {
            // Dance families the user does not own get the larger lift here (0.34 against 0.22).
            // Their final ceiling, 1.88, is still below the user-owned one, 2.72.
            cap += userOwned ? 0.22 : 0.34;
        }

        // For example, "Strong" with "Hard" on a non-dance family gives 2.54 + 0.16 = 2.70,
        // clamped to 1.52. The same on a non-user dance family gives 3.04, clamped to 1.88.
        return Clamp(cap, 0.76, userOwned && IsDanceFamily(family) ? 2.72 : IsDanceFamily(family) ? 1.88 : 1.52);
    }

    /// <summary>
    /// Returns the intensity floor, which rises above 0.18 only for dance families in performance
    /// mode.
    /// </summary>
    private static double DanceStrengthFloor(string family, bool performanceMode, bool userOwned, string? strengthLabel)
    {
        if (!performanceMode || !IsDanceFamily(family))
        {
            return 0.18;
        }

        // Intent labels count only for user-owned chips, so non-user chips are never high or low
        // here.
        var highIntent = userOwned && BeatLabEffectIntentContractResolver.IsHighStrength(strengthLabel);
        var lowIntent = userOwned && BeatLabEffectIntentContractResolver.IsLowStrength(strengthLabel);
        var baseFloor = family switch
        {
            "DanceColorTrailPro" => 0.98,
            "DanceHipTrail" => 0.92,
            "DanceCoreOrbit" => 0.86,
            "DanceStepSpark" => 0.72,
            "DanceArmSwipe" => 0.74,
            "DanceBodyBounce" => 0.88,
            "DancePoseGlow" => 0.42,
            _ => 0.18
        };
        if (highIntent)
        {
            // A high user intent lifts the floor to at least 1.88, or 1.42 for DancePoseGlow.
            return Math.Max(baseFloor, family == "DancePoseGlow" ? 1.42 : 1.88);
        }

        // A low intent caps the family floor at 0.82. Otherwise user-owned chips get at least
        // 1.18, and non-user chips keep the family's base floor.
        return lowIntent ? Math.Min(baseFloor, 0.82) : Math.Max(baseFloor, userOwned ? 1.18 : baseFloor);
    }

    /// <summary>
    /// Lists the seven dance families. Every boost, floor and cap split above depends on this list.
    /// </summary>
    private static bool IsDanceFamily(string family)
    {
        return family is "DanceColorTrailPro" or "DanceHipTrail" or "DanceArmSwipe" or "DancePoseGlow" or "DanceCoreOrbit" or "DanceStepSpark" or "DanceBodyBounce";
    }

    /// <summary>
    /// Lets a chip's own DurationSeconds override the base duration, only for DanceColorTrailPro.
    /// </summary>
    private static double ResolveRequestedDuration(BeatMusicEffectChip chip, string family, double baseDuration, bool performanceMode)
    {
        if (family != "DanceColorTrailPro")
        {
            return baseDuration;
        }

        // Values of 0.1 or less are read as not set, and the computed base is used.
        var requested = chip.DurationSeconds > 0.1 ? chip.DurationSeconds : baseDuration;
        // The FullClip marker in the chip's reason text allows anything from 2 to 60, ahead of the
        // ownership check.
        if (chip.Reason.Contains("UserDurationMode=FullClip", StringComparison.OrdinalIgnoreCase))
        {
            return Math.Clamp(requested, 2, 60);
        }

        if (BeatMusicUserHeroEffectGuard.IsUserOwned(chip))
        {
            // User-owned chips get at least 4.8 and never more than 8.0.
            return Math.Clamp(Math.Max(requested, 4.8), 3.2, 8.0);
        }

        // Other chips never run shorter than the base. A request of 0 with base 4.2 stays 4.2; a
        // request of 9 becomes 6.4, or 5.2 in performance mode.
        return Math.Clamp(Math.Max(baseDuration, requested), 2.4, performanceMode ? 5.2 : 6.4);
    }

    /// <summary>
    /// Supplies the per-family duration ceiling that performance mode applies after all other
    /// duration steps.
    /// </summary>
    private static double PerformanceDurationCap(string family, BeatMusicEffectChip chip)
    {
        // For DanceColorTrailPro this repeats the ranges of ResolveRequestedDuration, so the cap
        // never cuts a duration that step allowed. A FullClip chip with no duration of its own
        // gets 12.
        return family switch
        {
            "Flash" or "ImpactFlash" => 0.30,
            "DropSlam" or "CameraSnap" or "GlitchTear" or "ChromaticSplit" => 0.36,
            "BassWarp" or "BassBlur" or "DirectionalSmear" => 0.44,
            "DanceCoreOrbit" or "EchoTrail" or "NeonTrace" => 0.52,
            "DanceColorTrailPro" => chip.Reason.Contains("UserDurationMode=FullClip", StringComparison.OrdinalIgnoreCase)
                ? Math.Clamp(chip.DurationSeconds <= 0.1 ? 12 : chip.DurationSeconds, 2, 60)
                : BeatMusicUserHeroEffectGuard.IsUserOwned(chip)
                    ? Math.Clamp(Math.Max(chip.DurationSeconds, 4.8), 3.2, 8.0)
                    : 4.2,
            "DanceHipTrail" or "DanceArmSwipe" => 0.62,
            "DanceStepSpark" => BeatMusicUserHeroEffectGuard.IsUserOwned(chip) ? 0.52 : 0.38,
            "DanceBodyBounce" => BeatMusicUserHeroEffectGuard.IsUserOwned(chip) ? 1.18 : 0.64,
            "DancePoseGlow" => BeatMusicUserHeroEffectGuard.IsUserOwned(chip) ? 0.58 : 0.42,
            _ => 0.46
        };
    }

    /// <summary>
    /// A match in any one of the three fields is enough, and any substring counts. A reason that
    /// merely mentions a drop marks the chip as a drop.
    /// </summary>
    private static bool IsDrop(BeatMusicEffectChip chip)
    {
        return chip.MatchedBeatKind.Contains("Drop", StringComparison.OrdinalIgnoreCase) ||
               chip.MatchedRole.Contains("Drop", StringComparison.OrdinalIgnoreCase) ||
               chip.Reason.Contains("Drop", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the first variant plan whose Name exactly equals SelectedVariant. With no match it
    /// returns SelectedStyle.
    /// </summary>
    private static string ResolveVariantStyle(BeatMusicCardData data)
    {
        return data.VariantPlans.Find(x => x.Name == data.SelectedVariant)?.Recipe ?? data.SelectedStyle;
    }

    private static string Normalize(string value, string fallback)
    {
        // Trims only non-blank values. The fallback is returned as it is.
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// Matching is exact, so labels such as "Mid", "High" or a null fall back to 1.0.
    /// </summary>
    private static double StrengthScale(string s)
    {
        return s switch { "Calm" => 0.62, "Strong" => 1.38, _ => 1.0 };
    }

    /// <summary>
    /// Gives a small per-family intensity factor only to user-owned dance families.
    /// </summary>
    private static double HeroFamilyStrengthBoost(string family, string? strengthLabel, bool userOwned)
    {
        if (!userOwned || !IsDanceFamily(family))
        {
            return 1.0;
        }

        var normalized = BeatLabEffectIntentContractResolver.NormalizeStrengthLabel(strengthLabel);
        // High adds 0.04 and Low subtracts 0.04 from the family base.
        var strengthBias = normalized == "High" ? 1.0 : normalized == "Low" ? -1.0 : 0.0;
        var base_ = family switch
        {
            "DanceBodyBounce" => 1.20,
            "DanceCoreOrbit" => 1.02,
            "DanceStepSpark" => 1.06,
            "DancePoseGlow" => 0.96,
            _ => 1.0
        };

        // DanceBodyBounce at High would reach 1.24 and is clamped to 1.18. At Low it gives 1.16.
        return Clamp(base_ + strengthBias * 0.04, 0.88, 1.18);
    }

    /// <summary>
    /// Exact match on the resolved style. Any unlisted or differently cased style uses 0.92.
    /// </summary>
    private static double StyleStrength(string style)
    {
        return style switch
        {
            "Drop Heavy" => 1.38,
            "Motion Trail" => 1.12,
            "Club Flash" => 1.18,
            "Clean Hype" => 0.82,
            "Hard" => 1.46,
            "Hype" => 1.30,
            "Dark" => 1.18,
            "Clean" => 0.70,
            _ => 0.92
        };
    }

    /// <summary>
    /// Base shake per family before the intensity and weights are applied. Unlisted families get
    /// 0.18.
    /// </summary>
    private static double ResolveShake(string f, string s)
    {
        return f switch
        {
            "DropSlam" => 0.58,
            "CameraSnap" => 1.02,
            "GlitchTear" => 0.72,
            "ChromaticSplit" => 0.58,
            "FrameChop" => 0.10,
            "ImpactShake" => 0.96,
            "DarkSurge" => 0.52,
            "BeatPunchPro" => 0.32,
            "LensPush" => 0.42,
            "BassWarp" => 0.26,
            "DanceBodyBounce" => 1.0,
            "DanceStepSpark" => 0.12,
            "DanceCoreOrbit" => 0.07,
            "DancePoseGlow" => 0.04,
            "DanceColorTrailPro" => 0.10,
            "DanceHipTrail" => 0.24,
            _ => 0.18
        };
    }

    /// <summary>
    /// Base blur per family. Unlisted families get 0.40.
    /// </summary>
    private static double ResolveBlur(string f, string s)
    {
        return f switch
        {
            "DropSlam" => 0.72,
            "BassBlur" => 1.14,
            "BassWarp" => 1.08,
            "EchoTrail" => 1.02,
            "DirectionalSmear" => 1.12,
            "BuildPullback" => 0.58,
            "BeatZoom" => 0.52,
            "DarkSurge" => 0.68,
            "LensPush" => 0.46,
            "DanceColorTrailPro" => 1.04,
            "DanceHipTrail" => 0.84,
            "DanceCoreOrbit" => 0.76,
            "DanceStepSpark" => 0.24,
            "DanceBodyBounce" => 0.84,
            "DancePoseGlow" => 0.22,
            "DanceArmSwipe" => 0.90,
            _ => 0.40
        };
    }

    private static double ResolveFlash(string f, string s)
    {
        // The exact "Dark" style overrides the table for every family except NeonTrace, giving a
        // flat 0.20.
        if (s == "Dark" && f != "NeonTrace")
        {
            return 0.20;
        }

        // Unlisted families get 0.24.
        return f switch
        {
            "DropSlam" => 0.56,
            "ImpactFlash" => 0.62,
            "ColorPulse" => 0.74,
            "NeonTrace" => 0.64,
            "ScenePop" => 0.56,
            "ShadowPop" => 0.28,
            "VignetteSlam" => 0.30,
            "DanceColorTrailPro" => 0.34,
            "DanceHipTrail" => 0.72,
            "DanceCoreOrbit" => 0.74,
            "DanceStepSpark" => 0.92,
            "DanceArmSwipe" => 0.50,
            "DanceBodyBounce" => 1.04,
            "DancePoseGlow" => 0.58,
            "HoldLock" or "FreezeHit" => 0.24,
            _ => 0.24
        };
    }

    private static double ResolveChromatic(string f, string s)
    {
        // Unlisted families fall back by style: Hard 0.36, Dark 0.28, everything else 0.10.
        return f switch
        {
            "ChromaticSplit" => 1.04,
            "GlitchTear" => 0.72,
            "NeonTrace" => 0.54,
            "BassWarp" => 0.38,
            "DropSlam" => 0.24,
            "FrameChop" => 0.30,
            "DanceColorTrailPro" => 0.64,
            "DanceHipTrail" => 0.52,
            "DanceArmSwipe" => 0.40,
            "DanceCoreOrbit" => 0.22,
            "DanceStepSpark" => 0.34,
            "DanceBodyBounce" => 0.28,
            _ => s == "Hard" ? 0.36 : s == "Dark" ? 0.28 : 0.10
        };
    }

    private static double ResolveVignette(string f, string s)
    {
        // Unlisted families get 0.64 in the Dark style and 0.15 otherwise.
        return f switch
        {
            "VignetteSlam" => 1.0,
            "ShadowPop" => 0.86,
            "DarkSurge" => 0.72,
            "BuildPullback" => 0.36,
            "DropSlam" => 0.28,
            "ScenePop" => 0.24,
            "DanceBodyBounce" => 0.60,
            "DancePoseGlow" => 0.48,
            "DanceCoreOrbit" => 0.24,
            _ => s == "Dark" ? 0.64 : 0.15
        };
    }

    private static double ResolveContrast(string f, string s)
    {
        // Unlisted families get 0.68 in the Dark style and 0.34 otherwise.
        return f switch
        {
            "FreezeHit" or "HoldLock" => 0.56,
            "ShadowPop" => 0.92,
            "ScenePop" => 0.78,
            "LensPush" => 0.72,
            "DropSlam" => 0.66,
            "ColorPulse" => 0.48,
            "VignetteSlam" => 0.62,
            "DanceBodyBounce" => 1.18,
            "DancePoseGlow" => 0.62,
            "DanceCoreOrbit" => 0.54,
            "DanceStepSpark" => 0.46,
            _ => s == "Dark" ? 0.68 : 0.34
        };
    }

    /// <summary>
    /// Returns a horizontal direction in -0.5..0.5, preferring the chip's own dance direction.
    /// </summary>
    private static double ResolveDirectionX(BeatMusicMediaSlot? slot, BeatMusicEffectChip chip, string style)
    {
        // A non-finite or near-zero chip value counts as unset.
        if (!double.IsNaN(chip.DanceDirectionX) && !double.IsInfinity(chip.DanceDirectionX) && Math.Abs(chip.DanceDirectionX) > 0.0001)
        {
            // The value is clamped to 0..1 and then centred, so 0.8 gives 0.3 and any negative
            // input gives -0.5.
            return Clamp(chip.DanceDirectionX, 0, 1) - 0.5;
        }
        // Without a slot the anchor counts as centred.
        var anchor = slot?.AnchorX ?? 0.5;
        if (anchor < 0.46)
        {
            // An anchor left of centre pushes to the right with +0.22. An anchor right of centre
            // gets -0.22.
            return 0.22;
        }

        if (anchor > 0.54)
        {
            return -0.22;
        }

        // A centred anchor moves only in the exact "Hard" style.
        return style == "Hard" ? 0.10 : 0;
    }

    /// <summary>
    /// Returns the vertical direction, with the same chip-first rule and centring as
    /// ResolveDirectionX.
    /// </summary>
    private static double ResolveDirectionY(BeatMusicMediaSlot? slot, BeatMusicEffectChip chip, string style)
    {
        if (!double.IsNaN(chip.DanceDirectionY) && !double.IsInfinity(chip.DanceDirectionY) && Math.Abs(chip.DanceDirectionY) > 0.0001)
        {
            return Clamp(chip.DanceDirectionY, 0, 1) - 0.5;
        }
        // These use the chip's raw name, not the resolved family, so a fit family alone does not
        // trigger them.
        if (chip.Name == "Pullback" || chip.Name == "Beat Zoom")
        {
            return -0.16;
        }

        return style == "Hard" && (chip.Name == "Camera Snap" || chip.Name == "Glitch Tear") ? 0.08 : 0;
    }

    private static string BuildReason(string f, string s, bool clip, double m, double r, string baseReason)
    {
        // Motion and flash risk are printed to two decimals, and the chip's own reason is appended
        // at the end.
        return $"Beat FX Pack V3 Hero {f} ({s}); {(clip ? "locked-carrier clip support" : "full-scene image impact")}; distinct hero material layer; motion {m:0.00}; flash risk {r:0.00}. {baseReason}";
    }

    private static double Lerp(double a, double b, double t)
    {
        // The factor is clamped first, so the result always stays between a and b.
        return a + (b - a) * Clamp01(t);
    }

    private static double Clamp01(double v)
    {
        return Clamp(v, 0, 1);
    }

    private static double Clamp(double v, double min, double max)
    {
        // NaN and both infinities map to min, even positive infinity. A value in range is returned
        // as it is.
        return double.IsNaN(v) || double.IsInfinity(v) ? min : Math.Max(min, Math.Min(max, v));
    }
}

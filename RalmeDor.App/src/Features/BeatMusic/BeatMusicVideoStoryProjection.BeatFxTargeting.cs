/*
 * Turns beat-music effect events into parameters on scene-director local effects. Each helper
 * classifies an event by looking for case-insensitive tokens in its effect id, display name,
 * family and related text, then raises or stamps numeric and string parameters, usually copying
 * each into projection metadata as well. Motion evidence is taken from media slots and from scores
 * parsed out of the event's reason text, then turned into a gate value and a matching reason
 * label. Dance-region targets become point anchors for body-slam shockwaves and rectangles
 * otherwise, with fixed small emitter sizes for Color Trail events.
 */
using System;
using System.Linq;
using RalmeDor.App.Features.BeatMusic.BeatFxPro;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.BeatMusic
{
    internal static partial class BeatMusicVideoStoryProjection
    {
        /// <summary>
        /// The token groups are independent, so one event can match several of them. For example,
        /// "Flash Vignette" gets both sets of raises, and Raise keeps the larger value for shared
        /// keys. The visibility boost and floor raises and the two flag resets at the end run for
        /// every event, whatever it matched.
        /// </summary>
        private static void ApplyDirectorSceneFxVisibilityAuthority(SceneDirectorLocalEffectEvent local, BeatFxProEvent beatEvent)
        {
            string semantic = $"{beatEvent.EffectId} {beatEvent.DisplayName} {beatEvent.Family}";
            // The strength is floored at 1.0, so it can only push the flash minimum up. Strength
            // 1.5 gives a minimum of 0.27, while 2.0 gives 0.36, which Raise then caps at 0.34.
            double strength = Math.Max(1.0, beatEvent.Strength);
            // "Flash" alone already covers the two longer tokens, so any text containing "flash"
            // in any case matches this group.
            if (HasDirectorToken(semantic, "ImpactFlash", "BeatFlash", "Flash"))
            {
                Raise(local, "BeatFxFlash", 0.18 * strength, 0.34);
                Raise(local, "BeatFxContrast", 0.18, 0.58);
            }

            if (HasDirectorToken(semantic, "BeatZoom", "LensPush", "CameraSnap"))
            {
                Raise(local, "BeatFxShake", 0.08, 0.26);
                Raise(local, "BeatFxBlur", 0.10, 0.42);
                Raise(local, "BeatFxFlash", 0.10, 0.28);
                Raise(local, "BeatFxVignette", 0.18, 0.56);
                local.NumericParams["BeatFxDirectorCameraPunch"] = 1.0;
                local.ProjectionNumericMetadata["BeatFxDirectorCameraPunch"] = 1.0;
            }

            if (HasDirectorToken(semantic, "BassWarp", "BassBlur"))
            {
                Raise(local, "BeatFxBlur", 0.26, 0.86);
                Raise(local, "BeatFxVignette", 0.20, 0.62);
                Raise(local, "BeatFxContrast", 0.15, 0.55);
                local.NumericParams["BeatFxDirectorWarpPunch"] = 1.0;
                local.ProjectionNumericMetadata["BeatFxDirectorWarpPunch"] = 1.0;
            }

            if (HasDirectorToken(semantic, "Vignette", "ShadowPop"))
            {
                Raise(local, "BeatFxVignette", 0.34, 0.84);
                Raise(local, "BeatFxContrast", 0.20, 0.68);
                Raise(local, "BeatFxFlash", 0.06, 0.24);
            }

            if (HasDirectorToken(semantic, "Chromatic", "GlitchTear"))
            {
                Raise(local, "BeatFxChromatic", 0.20, 0.62);
                Raise(local, "BeatFxFlash", 0.08, 0.25);
            }

            if (HasDirectorToken(semantic, "DirectionalSmear", "Smear"))
            {
                Raise(local, "BeatFxBlur", 0.24, 0.78);
                Raise(local, "BeatFxChromatic", 0.12, 0.44);
            }

            // These four raises are unconditional, so every local effect leaves here with a
            // visibility boost of at least 1.50 and a floor of at least 0.22.
            Raise(local, "BeatFxLocalVisibilityBoostV2", 1.50, 2.30);
            Raise(local, "BeatFxVisibilityFloorV2", 0.22, 0.50);
            Raise(local, "sdVisibilityBoost", 1.48, 2.40);
            Raise(local, "sdVisibilityFloor", 0.22, 0.52);

            // ApplyMagicTrailRuntimeUptakeV2 sets this same key to 1.0 for Color Trail events, so
            // whichever of the two methods runs last decides the final value.
            local.NumericParams["BeatFxGlobalTintBlocked"] = 0.0;
            local.ProjectionNumericMetadata["BeatFxGlobalTintBlocked"] = 0.0;

            local.NumericParams["motionFxScreenFlashSuppressed"] = 0.0;
            local.ProjectionNumericMetadata["motionFxScreenFlashSuppressed"] = 0.0;
        }

        /// <summary>
        /// Returns on the first token found anywhere in the text as a case-insensitive substring;
        /// blank tokens are skipped.
        /// </summary>
        private static bool HasDirectorToken(string text, params string[] tokens)
        {
            foreach (string token in tokens)
            {
                if (!string.IsNullOrWhiteSpace(token) && text.Contains(token, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// A missing or non-finite current value counts as 0. The result is max(current, min)
        /// clamped to [0, max], so values below min are lifted and values above max are lowered.
        /// For min 0.18 and max 0.34: 0.1 becomes 0.18, and 0.5 becomes 0.34.
        /// </summary>
        private static void Raise(SceneDirectorLocalEffectEvent local, string key, double min, double max)
        {
            double current = local.NumericParams.TryGetValue(key, out double found) && double.IsFinite(found) ? found : 0.0;
            double value = Math.Clamp(Math.Max(current, min), 0.0, max);
            local.NumericParams[key] = value;
            local.ProjectionNumericMetadata[key] = value;
        }

        /// <summary>
        /// Unlike the visibility groups, this check also reads RenderScope and Role. A scope of
        /// "FullScene" therefore qualifies on its own, as do ColorPulse, DropSlam, ScenePop and
        /// WholeBody. A null event returns false.
        /// </summary>
        private static bool IsDirectorSceneWideBeatFx(BeatFxProEvent beatEvent)
        {
            if (beatEvent == null) return false;
            string semantic = $"{beatEvent.EffectId} {beatEvent.DisplayName} {beatEvent.Family} {beatEvent.RenderScope} {beatEvent.Role}";
            return semantic.Contains("ImpactFlash", StringComparison.OrdinalIgnoreCase)
                || semantic.Contains("BeatZoom", StringComparison.OrdinalIgnoreCase)
                || semantic.Contains("LensPush", StringComparison.OrdinalIgnoreCase)
                || semantic.Contains("BassWarp", StringComparison.OrdinalIgnoreCase)
                || semantic.Contains("BassBlur", StringComparison.OrdinalIgnoreCase)
                || semantic.Contains("Vignette", StringComparison.OrdinalIgnoreCase)
                || semantic.Contains("Chromatic", StringComparison.OrdinalIgnoreCase)
                || semantic.Contains("ShadowPop", StringComparison.OrdinalIgnoreCase)
                || semantic.Contains("ColorPulse", StringComparison.OrdinalIgnoreCase)
                || semantic.Contains("CameraSnap", StringComparison.OrdinalIgnoreCase)
                || semantic.Contains("DirectionalSmear", StringComparison.OrdinalIgnoreCase)
                || semantic.Contains("DropSlam", StringComparison.OrdinalIgnoreCase)
                || semantic.Contains("GlitchTear", StringComparison.OrdinalIgnoreCase)
                || semantic.Contains("ScenePop", StringComparison.OrdinalIgnoreCase)
                || semantic.Contains("FullScene", StringComparison.OrdinalIgnoreCase)
                || semantic.Contains("WholeBody", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// FullScreen and FullFrame collapse to "FullScene" and "Local" keeps its canonical
        /// spelling. Anything else, including null or blank, falls back to "Smart".
        /// </summary>
        private static string NormalizeBeatFxRenderScope(string value)
        {
            if (string.Equals(value, "FullScene", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "FullScreen", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "FullFrame", StringComparison.OrdinalIgnoreCase))
                return "FullScene";
            return string.Equals(value, "Local", StringComparison.OrdinalIgnoreCase) ? "Local" : "Smart";
        }

        /// <summary>
        /// Only the two named modes survive; null or unknown values become "BeatAndMotion".
        /// </summary>
        private static string NormalizeBeatFxTriggerMode(string value)
        {
            if (string.Equals(value, "MotionEndPunch", StringComparison.OrdinalIgnoreCase))
                return "MotionEndPunch";
            if (string.Equals(value, "PeakOnly", StringComparison.OrdinalIgnoreCase))
                return "PeakOnly";
            return "BeatAndMotion";
        }

        /// <summary>
        /// Takes the largest of the available signals and clamps it to [0, 1]. For example, a slot
        /// intensity of 0.2 and a reason with "ImpactScore=0.6" give max(0.2, 0.51) = 0.51.
        /// </summary>
        private static double ResolveBeatFxMotionEvidence(BeatFxProEvent beatEvent, BeatMusicMediaSlot slot, RalmeDor.App.Features.BeatMusic.RenderSafety.BeatMusicPreparedMediaSlot preparedSlot)
        {
            double evidence = 0d;
            if (slot != null) evidence = Math.Max(evidence, slot.ClipMotionIntensity);
            if (preparedSlot != null) evidence = Math.Max(evidence, preparedSlot.ClipMotionIntensity);
            // Generated events rely on clip motion only; the support score and reason scores count
            // just for user-owned events.
            if (beatEvent?.IsUserOwned == true)
            {
                evidence = Math.Max(evidence, beatEvent.EffectSceneSupportScore);
                evidence = Math.Max(evidence, ExtractReasonScore(beatEvent.Reason, "MotionScore="));
                evidence = Math.Max(evidence, ExtractReasonScore(beatEvent.Reason, "ImpactScore=") * 0.85d);
            }
            return Math.Clamp(evidence, 0d, 1d);
        }

        /// <summary>
        /// Reads the value after the first case-insensitive occurrence of the token up to the next
        /// delimiter, parsed with invariant culture. "MotionScore=0.42;x" yields 0.42, "=1.7"
        /// yields 1.0, and a missing token or unparsable value yields 0.
        /// </summary>
        private static double ExtractReasonScore(string text, string token)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(token)) return 0d;
            int index = text.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return 0d;
            int start = index + token.Length;
            int end = text.IndexOfAny(new[] { ';', ',', ' ', '\r', '\n', '\t' }, start);
            if (end < 0) end = text.Length;
            string raw = text.Substring(start, Math.Max(0, end - start));
            return double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value)
                ? Math.Clamp(value, 0d, 1d)
                : 0d;
        }

        /// <summary>
        /// Returns 1.0, meaning no gating, for null events, events that don't need motion, and
        /// generated events. Otherwise the result depends on where the evidence falls against a
        /// family-specific threshold. For a "Glow" family with threshold 0.07, evidence 0.035
        /// without high strength gives 0.06 + 0.5 × 0.28 = 0.20, and evidence 0.2 gives 0.62 + 0.13
        /// × 1.48 ≈ 0.81.
        /// </summary>
        private static double ResolveBeatFxMotionGate(BeatFxProEvent beatEvent, double motionEvidence)
        {
            if (beatEvent == null || !beatEvent.MotionRequired) return 1.0;
            if (!beatEvent.IsUserOwned) return 1.0;
            string family = $"{beatEvent.Family} {beatEvent.EffectId} {beatEvent.DisplayName}";
            bool heavyPunch = Has(family, "BodyBounce", "DropSlam", "Slam", "Ripple");
            bool smartPlacement = beatEvent.Reason.Contains("BeatFxSmartPlacement=true", StringComparison.OrdinalIgnoreCase);
            // The checks run in order: heavy punch first, then Step/Spark, then
            // Trail/Orbit/Glow/Flash, with a default of 0.12. A family containing both "Spark" and
            // "Glow" therefore gets 0.10. Smart placement lowers the heavy threshold from 0.14 to
            // 0.045.
            double strongMotionThreshold = heavyPunch
                ? smartPlacement ? 0.045 : 0.14
                : Has(family, "Step", "Spark") ? 0.10 : Has(family, "Trail", "Orbit", "Glow", "Flash") ? 0.07 : 0.12;
            bool highUserStrength = string.Equals(beatEvent.UserStrengthLabel, "High", StringComparison.OrdinalIgnoreCase)
                || beatEvent.UserStrengthTier >= 1.5;
            // With effectively no motion, heavy punches are dropped unless the user chose high
            // strength, while lighter effects keep a faint 0.06 accent.
            if (motionEvidence <= 0.001)
            {
                if (!highUserStrength) return heavyPunch ? 0.0 : 0.06;
                return heavyPunch ? 0.24 : 0.18;
            }
            if (motionEvidence < strongMotionThreshold)
            {
                // Below the threshold, lighter effects scale linearly from 0.06 and are capped at
                // 0.34, or 0.44 at high strength. Heavy punches get 0 unless strength is high. The
                // 0.01 floor only guards the divisor.
                if (!heavyPunch) return Math.Clamp(0.06 + (motionEvidence / Math.Max(0.01, strongMotionThreshold) * 0.28), 0.06, highUserStrength ? 0.44 : 0.34);
                return highUserStrength ? Math.Clamp(0.24 + (motionEvidence / Math.Max(0.01, strongMotionThreshold) * 0.22), 0.24, 0.46) : 0.0;
            }
            // Above the threshold the gate starts at 0.62 and reaches 1.0 once evidence exceeds
            // the threshold by about 0.257.
            return Math.Clamp(0.62 + (motionEvidence - strongMotionThreshold) * 1.48, 0.62, 1.0);
        }

        /// <summary>
        /// Repeats the gate's bypass checks in the same order, then buckets the gate value. Zero
        /// means skipped, below 0.35 is a micro accent, and anything higher is confirmed. This
        /// includes high-strength under-threshold gates between 0.35 and 0.46.
        /// </summary>
        private static string ResolveBeatFxTriggerGateReason(BeatFxProEvent beatEvent, double motionEvidence, double motionGate)
        {
            if (beatEvent == null) return "NoEvent";
            if (!beatEvent.MotionRequired) return "MotionNotRequired";
            if (!beatEvent.IsUserOwned) return "GeneratedFxBypass";
            if (motionGate <= 0.001) return "SkippedNoTargetMotion";
            if (motionGate < 0.35) return "MicroAccentWeakMotion";
            return "BeatAndMotionConfirmed";
        }

        /// <summary>
        /// The first matching group wins, so "DropSlam" gets 0.86 and a family with no listed token
        /// gets 0.45.
        /// </summary>
        private static double ResolveBeatFxHeroParticleLayer(BeatFxProEvent beatEvent)
        {
            if (beatEvent == null) return 0.0;
            string family = $"{beatEvent.Family} {beatEvent.EffectId} {beatEvent.DisplayName}";
            if (Has(family, "Step", "Spark")) return 1.0;
            if (Has(family, "Drop", "Slam", "Ripple")) return 0.86;
            if (Has(family, "Orbit")) return 0.58;
            if (Has(family, "Glow", "Flash")) return 0.34;
            return 0.45;
        }

        /// <summary>
        /// Unlike HasDirectorToken, this returns false for blank text or an empty token list before
        /// searching.
        /// </summary>
        private static bool Has(string text, params string[] tokens)
        {
            if (string.IsNullOrWhiteSpace(text) || tokens == null || tokens.Length == 0) return false;
            foreach (string token in tokens)
            {
                if (!string.IsNullOrWhiteSpace(token) && text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Requires a user-owned, user-locked Color Trail event. Because the second check contains
        /// the first, any "FullClip" anywhere in the reason qualifies.
        /// </summary>
        private static bool ShouldUseExactBeatVideoSegmentBounds(BeatFxProEvent beatEvent)
        {
            if (beatEvent == null) return false;
            // Magic Trail locked FullClip owns its media lifecycle.
            if (!beatEvent.IsUserOwned || !beatEvent.UserLocked)
                return false;
            if (!IsColorTrailPro(beatEvent))
                return false;
            return beatEvent.Reason.Contains("UserDurationMode=FullClip", StringComparison.OrdinalIgnoreCase)
                || beatEvent.Reason.Contains("FullClip", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Body-slam shockwaves get a point anchor sized from the target radius. Every other event
        /// gets a rectangle centred on the target.
        /// </summary>
        private static SceneDirectorTargetBinding CreateDanceTargetBinding(BeatFxDanceTargetParams target, BeatFxProEvent beatEvent)
        {
            bool magicTrail = IsColorTrailPro(beatEvent);
            double width;
            double height;
            if (IsAnchorShockwaveBodySlam(beatEvent))
            {
                // The radius is target.Radius × 0.42 bounded to [0.075, 0.165], so the outer clamp
                // does not change it. For Radius 0.3: radius 0.126, and the search radius is
                // max(0.174, 0.170) = 0.174.
                double radius = Math.Clamp(Math.Min(Math.Max(target.Radius * 0.42d, 0.075d), 0.165d), 0.055d, 0.180d);
                var anchor = new SceneDirectorTargetBinding
                {
                    Kind = SceneDirectorTargetKind.Point,
                    XNorm = Clamp01(target.CenterX),
                    YNorm = Clamp01(target.CenterY),
                    RadiusNorm = radius,
                    SearchRadiusNorm = Math.Clamp(Math.Max(target.Radius * 0.58d, radius * 1.35d), 0.08d, 0.240d),
                    Role = SceneDirectorTargetRole.Anchor,
                    VisibleInfluencePolicy = SceneDirectorVisibleInfluencePolicy.RegionAutoSnap,
                    Label = "Beat Anchor " + target.Region,
                    SuggestedSemanticTag = "BeatFxAnchor:" + target.Region
                };
                anchor.Normalize();
                return anchor;
            }
            // Color Trail uses small fixed emitter sizes looked up by region name. Other effects
            // take the target's own size, bounded to [0.08, 1].
            width = magicTrail
                ? ResolveColorTrailEmitterWidth(target)
                : Math.Clamp(target.TargetWidth, 0.08d, 1d);
            height = magicTrail
                ? ResolveColorTrailEmitterHeight(target)
                : Math.Clamp(target.TargetHeight, 0.08d, 1d);
            // XNorm and YNorm hold the top-left corner, derived from the centre minus half the
            // size.
            var binding = new SceneDirectorTargetBinding
            {
                Kind = SceneDirectorTargetKind.Rect,
                XNorm = Clamp01(target.CenterX - width * 0.5d),
                YNorm = Clamp01(target.CenterY - height * 0.5d),
                WidthNorm = width,
                HeightNorm = height,
                SearchRadiusNorm = magicTrail
                    ? ResolveColorTrailEmitterRadius(target)
                    : Math.Clamp(target.Radius, 0.08d, 1d),
                Role = SceneDirectorTargetRole.Anchor,
                VisibleInfluencePolicy = SceneDirectorVisibleInfluencePolicy.RegionAutoSnap,
                Label = "Beat " + target.Region,
                SuggestedSemanticTag = "BeatFx:" + target.Region
            };
            binding.Normalize();
            return binding;
        }

        /// <summary>
        /// The text searched includes the reason and the current part, so words there can decide
        /// the result. Left and right hands are checked before the generic "Hand", so "LeftHand" is
        /// not reported as "Swipe". Anything unmatched becomes "Core".
        /// </summary>
        private static string ResolveAnchorShockwaveBoundPart(BeatFxProEvent beatEvent, string region, string current)
        {
            string source = $"{beatEvent.UserBoundPart} {beatEvent.UserTargetRegion} {region} {beatEvent.Role} {beatEvent.Reason} {beatEvent.UserAnchorTarget} {current}";
            if (Has(source, "LeftHand", "LeftArm")) return "LeftHand";
            if (Has(source, "RightHand", "RightArm")) return "RightHand";
            if (Has(source, "Clap")) return "Clap";
            if (Has(source, "Hand", "Arm", "Swipe")) return "Swipe";
            if (Has(source, "LeftFoot")) return "LeftFoot";
            if (Has(source, "RightFoot")) return "RightFoot";
            if (Has(source, "Foot", "Feet", "Step", "Stomp")) return "Feet";
            if (Has(source, "Head", "Face")) return "Head";
            if (Has(source, "Background")) return "Background";
            return "Core";
        }

        /// <summary>
        /// Radius × 0.56 is bounded to [0.092, 0.170], then shrunk 6% for hand or head regions and
        /// 3% for feet; a region naming both gets both. Radius 0.2 gives 0.112, or 0.10528 for a
        /// hand.
        /// </summary>
        private static double ResolveAnchorShockwaveRadius(BeatFxDanceTargetParams target, double strengthTier)
        {
            string region = target.Region ?? string.Empty;
            double radius = Math.Clamp(target.Radius * 0.56d, 0.092d, 0.170d);
            if (Has(region, "Hand", "Arm", "Head", "Face"))
                radius *= 0.94d;
            if (Has(region, "Feet", "Foot", "Step"))
                radius *= 0.97d;
            return Math.Clamp(radius, 0.082d, 0.172d);
        }

        private static double ResolveAnchorShockwaveVisiblePctTarget(double strengthTier)
        {
            return 0.058d;
        }

    /// <summary>
    /// The exclusion list is checked first, so a display name such as "Body Bounce Glow" is not
    /// treated as a body slam.
    /// </summary>
    private static bool IsAnchorShockwaveBodySlam(BeatFxProEvent beatEvent)
    {
        if (Has($"{beatEvent.EffectId} {beatEvent.DisplayName} {beatEvent.EffectFitFamily}",
            "Vignette", "ColorPulse", "BeatZoom", "ImpactFlash", "Beat Flash", "Glow"))
            return false;
        return beatEvent.EffectId.Contains("BodyBounceSlam", StringComparison.OrdinalIgnoreCase)
            || beatEvent.DisplayName.Contains("Body Bounce", StringComparison.OrdinalIgnoreCase)
            || beatEvent.DisplayName.Contains("Shockwave", StringComparison.OrdinalIgnoreCase);
    }

        /// <summary>
        /// A user-owned event with a non-blank region that doesn't mention "Auto" counts as manual.
        /// Tap or DrawArea markers in the region or reason count for any event, generated ones
        /// included.
        /// </summary>
        private static bool IsManualBeatFxTarget(BeatFxProEvent beatEvent)
        {
            string region = beatEvent.UserTargetRegion ?? string.Empty;
            if (beatEvent.IsUserOwned && !string.IsNullOrWhiteSpace(region) && !Has(region, "Auto"))
                return true;
            return region.Contains("Tap", StringComparison.OrdinalIgnoreCase)
                || region.Contains("DrawArea", StringComparison.OrdinalIgnoreCase)
                || beatEvent.Reason.Contains("Target=Tap", StringComparison.OrdinalIgnoreCase)
                || beatEvent.Reason.Contains("Target=DrawArea", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsColorTrailPro(BeatFxProEvent beatEvent)
        {
            return beatEvent.EffectId.Contains("ColorTrailPro", StringComparison.OrdinalIgnoreCase)
                || beatEvent.DisplayName.Contains("Color Trail", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first matching group wins. A region naming both "Body" and "Hand" gets the body
        /// width of 0.064, and Background inside the first group gets 0.11.
        /// </summary>
        private static double ResolveColorTrailEmitterWidth(BeatFxDanceTargetParams target)
        {
            string region = target.Region ?? string.Empty;
            if (Has(region, "Background", "Whole", "Subject", "Body", "Core")) return Has(region, "Background") ? 0.11d : 0.064d;
            if (Has(region, "Hand", "Arm")) return 0.058d;
            if (Has(region, "Feet", "Step")) return 0.060d;
            return 0.064d;
        }

        /// <summary>
        /// Background is checked first, so a region naming both "Background" and "Body" gets 0.11.
        /// </summary>
        private static double ResolveColorTrailEmitterHeight(BeatFxDanceTargetParams target)
        {
            string region = target.Region ?? string.Empty;
            if (Has(region, "Background")) return 0.11d;
            if (Has(region, "Whole", "Subject", "Body", "Core")) return 0.070d;
            if (Has(region, "Hand", "Arm")) return 0.058d;
            if (Has(region, "Feet", "Step")) return 0.052d;
            return 0.064d;
        }

        /// <summary>
        /// The emitter search radius shrinks from background to body to limbs: 0.042, 0.032, then
        /// 0.028.
        /// </summary>
        private static double ResolveColorTrailEmitterRadius(BeatFxDanceTargetParams target)
        {
            string region = target.Region ?? string.Empty;
            if (Has(region, "Background")) return 0.042d;
            if (Has(region, "Whole", "Subject", "Body", "Core")) return 0.032d;
            if (Has(region, "Hand", "Arm", "Feet", "Step")) return 0.028d;
            return 0.032d;
        }

        /// <summary>
        /// Prefers a RawVideoSegmentId metadata value when it parses as a Guid, re-emitting it in
        /// hyphenated "D" form. Otherwise it falls back to EventId; a null segment yields an empty
        /// string.
        /// </summary>
        private static string ReadVideoSegmentId(SceneDirectorVideoEvent videoSegment)
        {
            if (videoSegment == null) return string.Empty;
            if (videoSegment.ProjectionStringMetadata.TryGetValue("RawVideoSegmentId", out string raw)
                && Guid.TryParse(raw, out Guid id))
                return id.ToString("D");
            return videoSegment.EventId.ToString("D");
        }

        /// <summary>
        /// Strength and bound-part fields and the two stamping helpers apply to every non-null
        /// local. The composite policy and boost fields that follow apply only to Color Trail
        /// events.
        /// </summary>
        private static void ApplyMagicTrailRuntimeUptakeV2(SceneDirectorLocalEffectEvent local, BeatFxProEvent beatEvent, string boundPart, string strengthLabel, double strengthTier)
        {
            if (local == null) return;
            local.StringParams["CreatorRecipeStrength"] = strengthLabel;
            local.StringParams["RecipeStrength"] = strengthLabel;
            local.StringParams["BeatFxBoundPart"] = boundPart;
            local.StringParams["BeatFxStrengthLabel"] = strengthLabel;
            local.ProjectionStringMetadata["CreatorRecipeStrength"] = strengthLabel;
            local.ProjectionStringMetadata["RecipeStrength"] = strengthLabel;
            local.ProjectionStringMetadata["BeatFxBoundPart"] = boundPart;
            local.ProjectionStringMetadata["BeatFxStrengthLabel"] = strengthLabel;
            local.NumericParams["BeatFxStrengthTier"] = strengthTier;
            local.ProjectionNumericMetadata["BeatFxStrengthTier"] = strengthTier;
            StampBeatFxVisibleSupportFields(local, beatEvent, boundPart, strengthTier);
            StampBeatFxHeroPunchContractV1(local, beatEvent, boundPart, strengthLabel, strengthTier);
            if (beatEvent == null || !IsColorTrailPro(beatEvent)) return;
            // RenderScope is compared as stored, not normalized here, so any value other than
            // FullScene or Smart, such as "FullScreen", selects LocalMaskOnly.
            bool fullScene = string.Equals(beatEvent.RenderScope, "FullScene", StringComparison.OrdinalIgnoreCase);
            bool smartBodyTrail = string.Equals(beatEvent.RenderScope, "Smart", StringComparison.OrdinalIgnoreCase);
            string policy = fullScene ? "FullSceneBeatAndMotion" : smartBodyTrail ? "SmartBeatAndMotion" : "LocalMaskOnly";
            local.StringParams["BeatFxCompositePolicy"] = policy;
            local.StringParams["BeatFxRuntimeUptakeV2"] = "true";
            local.StringParams["BeatFxVisibilityProfile"] = fullScene ? "MagicTrailVisibleFullScene" : "MagicTrailVisibleLocal";
            local.ProjectionStringMetadata["BeatFxCompositePolicy"] = policy;
            local.ProjectionStringMetadata["BeatFxRuntimeUptakeV2"] = "true";
            // The numeric fields from here on go only into NumericParams, not into projection
            // metadata. Their tiers are: 1.5 or above is high, 0.5 or below is low, and anything
            // else is middle.
            local.NumericParams["BeatFxRuntimeUptakeV2"] = 1.0;
            local.NumericParams["BeatFxParticleDensityBoost"] = strengthTier >= 1.5 ? 1.34d : strengthTier <= 0.5 ? 0.86d : 1.12d;
            // This assignment overwrites any earlier value instead of raising it, so a larger
            // boost set before this call is replaced.
            local.NumericParams["BeatFxLocalVisibilityBoostV2"] = strengthTier >= 1.5 ? 1.46d : strengthTier <= 0.5 ? 1.08d : 1.26d;
            local.NumericParams["BeatFxHotHeadBoostV2"] = strengthTier >= 1.5 ? 1.42d : 1.22d;
            local.NumericParams["BeatFxTailEnergyBoostV2"] = strengthTier >= 1.5 ? 1.36d : 1.18d;
            local.NumericParams["BeatFxCompositeSoftClampV2"] = 1.0;
            local.NumericParams["BeatFxGlobalTintBlocked"] = 1.0;
            StampMagicTrailSupportFields(local, boundPart, strengthTier);
        }
    }
}

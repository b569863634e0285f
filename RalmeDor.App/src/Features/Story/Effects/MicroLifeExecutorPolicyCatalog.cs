/*
 * Maps each known action family to a fixed execution policy built from one of three templates:
 * ambient-only motion, ambient motion with a single accent peak, or accent-first. The table is
 * built once when the type initializes, and Resolve is the only way in. It returns the stored
 * instance for catalogued families and a freshly built ambient-with-peak policy for any other
 * family. The templates differ in caps, weight multiplier, minimum weights and accent budget. The
 * per-family arguments supply only the label, lead and tail padding in seconds, the motion cap
 * and, for two templates, the payoff cap.
 */
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.MicroAnimation;

namespace RalmeDor.App.Features.Story.Effects
{
    public static class MicroLifeExecutorPolicyCatalog
    {
        /// <summary>
        /// Entries use indexer initialization, so a repeated key would silently replace the earlier
        /// entry instead of throwing. After the label, the arguments are lead pad, tail pad, motion
        /// cap and, for AmbientPeak and Accent, payoff cap. For example, WaterRipple gets a 0.14 s
        /// lead, a 0.24 s tail and a motion cap of 0.56. Unknown has no entry and falls through to
        /// Resolve's default.
        /// </summary>
        private static readonly IReadOnlyDictionary<GmadActionFamily, MicroLifeExecutorPolicy> Policies =
            new Dictionary<GmadActionFamily, MicroLifeExecutorPolicy>
            {
                [GmadActionFamily.LightFlicker] = Ambient(GmadActionFamily.LightFlicker, "Light flicker", 0.16, 0.24, 0.52),
                [GmadActionFamily.AuraPulse] = AmbientPeak(GmadActionFamily.AuraPulse, "Aura pulse", 0.18, 0.28, 0.60, 0.42),
                [GmadActionFamily.FogDrift] = Ambient(GmadActionFamily.FogDrift, "Fog drift", 0.32, 0.46, 0.58),
                [GmadActionFamily.WaterRipple] = Ambient(GmadActionFamily.WaterRipple, "Water ripple", 0.14, 0.24, 0.56),
                [GmadActionFamily.DustCarry] = Ambient(GmadActionFamily.DustCarry, "Dust carry", 0.24, 0.40, 0.56),
                [GmadActionFamily.ScreenInstability] = Ambient(GmadActionFamily.ScreenInstability, "Screen instability", 0.12, 0.20, 0.50),

                [GmadActionFamily.ReflectionMismatch] = Accent(GmadActionFamily.ReflectionMismatch, "Reflection mismatch", 0.14, 0.24, 0.78, 0.82),
                [GmadActionFamily.DoorWindowHint] = Accent(GmadActionFamily.DoorWindowHint, "Door/window hint", 0.24, 0.34, 0.84, 0.88),
                [GmadActionFamily.CrackSpread] = Accent(GmadActionFamily.CrackSpread, "Crack spread", 0.18, 0.30, 0.82, 0.90),

                [GmadActionFamily.EyeBlink] = Accent(GmadActionFamily.EyeBlink, "Eye blink", 0.10, 0.18, 0.82, 0.76),
                [GmadActionFamily.GazeShift] = Accent(GmadActionFamily.GazeShift, "Gaze shift", 0.12, 0.20, 0.80, 0.74),
                [GmadActionFamily.MouthAttempt] = Accent(GmadActionFamily.MouthAttempt, "Mouth attempt", 0.12, 0.20, 0.78, 0.72),
                [GmadActionFamily.SmileEmerge] = Accent(GmadActionFamily.SmileEmerge, "Smile emerge", 0.14, 0.22, 0.78, 0.72),
                [GmadActionFamily.PresenceShift] = Accent(GmadActionFamily.PresenceShift, "Presence shift", 0.18, 0.28, 0.82, 0.80),
                [GmadActionFamily.HeadTilt] = Accent(GmadActionFamily.HeadTilt, "Head tilt", 0.16, 0.24, 0.80, 0.76),
                [GmadActionFamily.BodySway] = Accent(GmadActionFamily.BodySway, "Body sway", 0.18, 0.28, 0.74, 0.70),
                [GmadActionFamily.HandTwitch] = Accent(GmadActionFamily.HandTwitch, "Hand twitch", 0.12, 0.18, 0.76, 0.70),
                [GmadActionFamily.BreathingPulse] = AmbientPeak(GmadActionFamily.BreathingPulse, "Breathing pulse", 0.22, 0.32, 0.64, 0.58),

                [GmadActionFamily.HairSway] = Ambient(GmadActionFamily.HairSway, "Hair sway", 0.20, 0.30, 0.58),
                [GmadActionFamily.ClothFlutter] = Ambient(GmadActionFamily.ClothFlutter, "Cloth flutter", 0.22, 0.32, 0.58),

                [GmadActionFamily.EnergyPulse] = AmbientPeak(GmadActionFamily.EnergyPulse, "Energy pulse", 0.14, 0.22, 0.60, 0.46),
                [GmadActionFamily.EmberCarry] = Ambient(GmadActionFamily.EmberCarry, "Ember carry", 0.14, 0.20, 0.52),
                [GmadActionFamily.RevealPulse] = Accent(GmadActionFamily.RevealPulse, "Reveal pulse", 0.10, 0.16, 0.72, 0.74),
                [GmadActionFamily.EyeGlow] = Accent(GmadActionFamily.EyeGlow, "Eye glow", 0.10, 0.16, 0.80, 0.82),
                [GmadActionFamily.UnderSkinGlow] = Accent(GmadActionFamily.UnderSkinGlow, "Under-skin glow", 0.14, 0.22, 0.78, 0.82),
                [GmadActionFamily.VeinSpread] = Accent(GmadActionFamily.VeinSpread, "Vein spread", 0.16, 0.26, 0.80, 0.86),
                [GmadActionFamily.HornGrowth] = Accent(GmadActionFamily.HornGrowth, "Horn growth", 0.18, 0.28, 0.82, 0.88),
                [GmadActionFamily.HairIgnite] = Accent(GmadActionFamily.HairIgnite, "Hair ignite", 0.16, 0.24, 0.80, 0.84),
                [GmadActionFamily.CreatureMotion] = Accent(GmadActionFamily.CreatureMotion, "Creature motion", 0.16, 0.24, 0.80, 0.78)
            };

        /// <summary>
        /// Never returns null. An uncatalogued family, including Unknown, gets an ambient-with-peak
        /// policy with a 0.16 s lead, a 0.24 s tail, motion cap 0.72 and payoff cap 0.66.
        /// </summary>
        public static MicroLifeExecutorPolicy Resolve(GmadActionFamily family)
        {
            // The fallback is rebuilt on every call, so, unlike catalogued entries, two lookups of
            // the same missing family return different instances. Unknown is labelled "Unknown";
            // any other missing family uses its enum name.
            return Policies.TryGetValue(family, out var policy)
                ? policy
                : AmbientPeak(family, family == GmadActionFamily.Unknown ? "Unknown" : family.ToString(), 0.16, 0.24, 0.72, 0.66);
        }

        /// <summary>
        /// Ambient template: motion only, with payoff cap 0 and an accent budget of 0, so
        /// PayoffAccent segments are blocked both by role and by budget. SuppressBaseMotionOnPeak
        /// is left at its default of false, and the reveal and transition caps stay 0.
        /// </summary>
        private static MicroLifeExecutorPolicy Ambient(GmadActionFamily family, string label, double lead, double tail, double motionCap)
        {
            // AllowReveal and AllowTransition are false in all three templates, so no catalogued
            // or fallback policy admits those roles.
            return new MicroLifeExecutorPolicy
            {
                Family = family,
                Label = label,
                Mode = MicroLifeExecutionMode.AmbientAuto,
                LeadPadSeconds = lead,
                TailPadSeconds = tail,
                MotionWeightCap = motionCap,
                PayoffWeightCap = 0,
                AllowMotion = true,
                AllowReveal = false,
                AllowTransition = false,
                AllowPayoffAccent = false,
                AmbientWeightMultiplier = 0.58,
                MinMotionWeight = 0.34,
                MinPeakMotionWeight = 0.52,
                MinPeakAccentWeight = 0,
                MaxMotionSegments = 2,
                MaxAccentSegments = 0,
                PreserveReadability = true,
                SuppressTransitionsDuringActiveWindow = true
            };
        }

        /// <summary>
        /// Ambient-with-peak template: motion plus at most one payoff accent, with base motion
        /// suppressed on the peak. Its multiplier of 0.64 and minimum weights of 0.36, 0.58 and
        /// 0.70 sit between the ambient and accent templates.
        /// </summary>
        private static MicroLifeExecutorPolicy AmbientPeak(GmadActionFamily family, string label, double lead, double tail, double motionCap, double payoffCap)
        {
            return new MicroLifeExecutorPolicy
            {
                Family = family,
                Label = label,
                Mode = MicroLifeExecutionMode.AmbientWithAccentPeak,
                LeadPadSeconds = lead,
                TailPadSeconds = tail,
                MotionWeightCap = motionCap,
                PayoffWeightCap = payoffCap,
                AllowMotion = true,
                AllowReveal = false,
                AllowTransition = false,
                AllowPayoffAccent = true,
                AmbientWeightMultiplier = 0.64,
                MinMotionWeight = 0.36,
                MinPeakMotionWeight = 0.58,
                MinPeakAccentWeight = 0.70,
                MaxMotionSegments = 2,
                MaxAccentSegments = 1,
                PreserveReadability = true,
                SuppressTransitionsDuringActiveWindow = true,
                SuppressBaseMotionOnPeak = true
            };
        }

        /// <summary>
        /// Accent template: the same role permissions and budgets as AmbientPeak, but with the
        /// highest multiplier (0.74) and the highest minimum weights (0.42 motion, 0.66 peak
        /// motion, 0.76 peak accent). Per-family payoff caps passed here range from 0.70 to 0.90.
        /// </summary>
        private static MicroLifeExecutorPolicy Accent(GmadActionFamily family, string label, double lead, double tail, double motionCap, double payoffCap)
        {
            return new MicroLifeExecutorPolicy
            {
                Family = family,
                Label = label,
                Mode = MicroLifeExecutionMode.AccentOnly,
                LeadPadSeconds = lead,
                TailPadSeconds = tail,
                MotionWeightCap = motionCap,
                PayoffWeightCap = payoffCap,
                AllowMotion = true,
                AllowReveal = false,
                AllowTransition = false,
                AllowPayoffAccent = true,
                AmbientWeightMultiplier = 0.74,
                MinMotionWeight = 0.42,
                MinPeakMotionWeight = 0.66,
                MinPeakAccentWeight = 0.76,
                MaxMotionSegments = 2,
                MaxAccentSegments = 1,
                PreserveReadability = true,
                SuppressTransitionsDuringActiveWindow = true,
                SuppressBaseMotionOnPeak = true
            };
        }
    }
}

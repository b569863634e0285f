/*
 * A static catalog gives each GmadActionFamily value a tuning profile. Each profile holds motion,
 * accent and transition effect identifiers, scale multipliers, additive boosts, radius bounds,
 * blend weights, a label and guidance text. All profiles are built once into a read-only
 * dictionary by five group builders (Facial, Body, Atmosphere, Emission, Structure). Each builder
 * fixes the radius bounds and blend weights for its group, takes the per-family numbers in
 * parameter order, and asks the Resolve*EffectId switches for identifiers. Resolve looks a family
 * up and, when it has no entry, builds a new Body-style profile instead of failing.
 */
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.MicroAnimation;

namespace RalmeDor.App.Features.Story.Effects;

/// <summary>
/// A profile that can only be set at construction. Any property a builder leaves unset keeps the
/// default written here, so the defaults take part in every catalog entry, not only in hand-built
/// profiles.
/// </summary>
public sealed class GmadEffectFamilyProfile
{
    public GmadActionFamily Family { get; init; }
    /// <summary>
    /// Every builder overwrites all three identifiers. These defaults therefore survive only on
    /// profiles created directly with new; they match the default arms of the identifier switches
    /// below.
    /// </summary>
    public string MotionEffectId { get; init; } = "VS|Motion.CineAnchorFlow";
    public string AccentEffectId { get; init; } = "VS|Motion.CinePayoffLock";
    public string TransitionEffectId { get; init; } = "VS|Transition.CineThreeStageGate";
    /// <summary>
    /// Each builder sets the intensity, strength, speed and radius multipliers. Only Structure sets
    /// the two transition multipliers, so every other profile keeps 1.0 for both.
    /// </summary>
    public double StrengthMultiplier { get; init; } = 1.0;
    public double SpeedMultiplier { get; init; } = 1.0;
    public double RadiusMultiplier { get; init; } = 1.0;
    public double IntensityMultiplier { get; init; } = 1.0;
    public double TransitionIntensityMultiplier { get; init; } = 1.0;
    public double TransitionPresenceMultiplier { get; init; } = 1.0;
    /// <summary>
    /// Boosts default to zero, and which ones a profile gets depends on its builder. All five
    /// builders set pulse and life. Particles are set by Atmosphere, Emission and Structure; shadow
    /// by Facial, Emission and Structure; drift by every builder except Facial.
    /// </summary>
    public double PulseBoost { get; init; }
    public double LifeBoost { get; init; }
    public double ParticleBoost { get; init; }
    public double ShadowBoost { get; init; }
    public double DriftBoost { get; init; }
    /// <summary>
    /// Emission sets Zoom and EdgeBoost per family, and Structure fixes them at 0.020 and 0.30.
    /// Facial, Body and Atmosphere profiles keep 0.018 and 0.26.
    /// </summary>
    public double Zoom { get; init; } = 0.018;
    public double EdgeBoost { get; init; } = 0.26;
    /// <summary>
    /// Only Facial and Emission take the peak flag as a parameter. Structure always sets payoff to
    /// true, and Emission defaults it to true. Body and Atmosphere leave both flags false, and only
    /// Facial sets PreserveReadability.
    /// </summary>
    public bool PreferAccentOnPeak { get; init; }
    public bool PreferAccentOnPayoff { get; init; }
    public bool PreserveReadability { get; init; }
    /// <summary>
    /// Every builder replaces these two blend weights: Facial 0.72/0.66, Body and Structure
    /// 0.60/0.56, Atmosphere 0.54/0.50, Emission 0.64/0.58.
    /// </summary>
    public double AnchorBlend { get; init; } = 0.58;
    public double SecondaryBlend { get; init; } = 0.52;
    /// <summary>
    /// Per-group ranges, each with the minimum below the maximum: Facial 0.06–0.22, Body 0.10–0.34,
    /// Atmosphere 0.12–0.40, Emission 0.08–0.34, Structure 0.10–0.32.
    /// </summary>
    public double RadiusMin { get; init; } = 0.08;
    public double RadiusMax { get; init; } = 0.42;
    /// <summary>
    /// Each builder sets both texts. The fallback in Resolve uses the enum name as its label.
    /// </summary>
    public string Label { get; init; } = string.Empty;
    public string Guidance { get; init; } = string.Empty;
}

public static class GmadEffectFamilyCatalog
{
    /// <summary>
    /// Built once when the type is first used, and the same instances are then returned to every
    /// caller. Entries use indexer assignment, so a repeated key would quietly replace the earlier
    /// profile rather than throw. The numbers are positional, in the builder's parameter order. For
    /// example, EyeBlink through Facial gives intensity 0.76, strength 0.82, speed 0.88, radius
    /// 0.64, pulse 0.02, life 0.02 and shadow 0.01. ReflectionMismatch appears in the identifier
    /// switches but has no entry here, so it reaches the fallback.
    /// </summary>
    private static readonly IReadOnlyDictionary<GmadActionFamily, GmadEffectFamilyProfile> Profiles =
        new Dictionary<GmadActionFamily, GmadEffectFamilyProfile>
        {
            [GmadActionFamily.EyeBlink] = Facial(GmadActionFamily.EyeBlink, "Eye blink", "Tiny facial closure. Keep it precise and readable.", 0.76, 0.82, 0.88, 0.64, 0.02, 0.02, 0.01, preferAccentOnPeak: true),
            [GmadActionFamily.GazeShift] = Facial(GmadActionFamily.GazeShift, "Gaze shift", "Slight target pull around the eyes. Never over-swing.", 0.82, 0.92, 0.94, 0.76, 0.03, 0.03, 0.02, preferAccentOnPeak: true),
            [GmadActionFamily.MouthAttempt] = Facial(GmadActionFamily.MouthAttempt, "Mouth attempt", "Micro tension around the mouth, not fake lip-sync.", 0.86, 0.96, 0.88, 0.78, 0.03, 0.04, 0.02, preferAccentOnPeak: true),
            [GmadActionFamily.SmileEmerge] = Facial(GmadActionFamily.SmileEmerge, "Smile emerge", "Warm, restrained emergence. No cartoon grin jump.", 0.9, 0.98, 0.82, 0.84, 0.04, 0.05, 0.02, preferAccentOnPeak: true),
            [GmadActionFamily.HeadTilt] = Facial(GmadActionFamily.HeadTilt, "Head tilt/turn", "Anchor the motion a bit wider to avoid face clipping.", 0.94, 1.04, 0.86, 0.96, 0.04, 0.06, 0.03),
            [GmadActionFamily.BreathingPulse] = Body(GmadActionFamily.BreathingPulse, "Breathing pulse", "Soft inhale/exhale feel. Prioritize body readability.", 0.88, 0.98, 0.8, 1.06, 0.04, 0.08, 0.01),
            [GmadActionFamily.BodySway] = Body(GmadActionFamily.BodySway, "Body sway", "Small weighted sway. It should feel grounded, not floaty.", 0.94, 1.04, 0.88, 1.1, 0.04, 0.08, 0.02),
            [GmadActionFamily.HandTwitch] = Body(GmadActionFamily.HandTwitch, "Hand twitch/reach", "Keep the anchor tight and let the tension do the work.", 0.96, 1.02, 0.96, 0.74, 0.03, 0.06, 0.01),
            [GmadActionFamily.StepAndLean] = Body(GmadActionFamily.StepAndLean, "Step or lean", "Use slightly wider radius to avoid ugly cropy micro-jumps.", 0.98, 1.08, 0.92, 1.12, 0.04, 0.07, 0.02),
            [GmadActionFamily.HairSway] = Atmosphere(GmadActionFamily.HairSway, "Hair sway", "Directional softness with light drift.", 0.88, 0.96, 1.02, 0.96, 0.03, 0.07, 0.02, 0.04),
            [GmadActionFamily.HairIgnite] = Emission(GmadActionFamily.HairIgnite, "Hair ignite", "Turn the hair into the focal ignition point without washing the frame.", 1.06, 1.04, 0.92, 0.88, 0.16, 0.14, 0.10, 0.06, 0.03, 0.020, 0.32, preferAccentOnPayoff: true),
            [GmadActionFamily.ClothFlutter] = Atmosphere(GmadActionFamily.ClothFlutter, "Cloth flutter", "Use airy motion, not explosion-level noise.", 0.90, 0.98, 1.00, 1.00, 0.03, 0.07, 0.02, 0.04),
            [GmadActionFamily.CrackSpread] = Structure(GmadActionFamily.CrackSpread, "Crack spread", "Sharper emphasis along the anchor line. Let the frame feel unstable.", 1.02, 1.06, 0.94, 0.80, 0.10, 0.12, 0.04, 0.10, 0.02, 1.14),
            [GmadActionFamily.UnderSkinGlow] = Emission(GmadActionFamily.UnderSkinGlow, "Under-skin glow", "Glow should bloom under the surface, not become a flashlight.", 1.00, 0.98, 0.90, 0.86, 0.14, 0.12, 0.04, 0.06, 0.02, 0.019, 0.28, preferAccentOnPayoff: true),
            [GmadActionFamily.HornGrowth] = Structure(GmadActionFamily.HornGrowth, "Horn growth", "Hard morph pressure. Let the silhouette feel more dangerous over time.", 1.08, 1.10, 0.92, 0.82, 0.12, 0.14, 0.05, 0.12, 0.02, 1.16),
            [GmadActionFamily.VeinSpread] = Structure(GmadActionFamily.VeinSpread, "Vein spread", "Push internal pressure and slight flicker, but keep the image readable.", 1.04, 1.08, 0.94, 0.84, 0.12, 0.13, 0.04, 0.10, 0.02, 1.12),
            [GmadActionFamily.EyeGlowIgnite] = Emission(GmadActionFamily.EyeGlowIgnite, "Eye glow ignite", "Small ignition, tight radius, big payoff if timed correctly.", 1.08, 1.00, 0.96, 0.56, 0.18, 0.10, 0.06, 0.06, 0.01, 0.022, 0.36, preferAccentOnPayoff: true),
            [GmadActionFamily.AuraPulse] = Emission(GmadActionFamily.AuraPulse, "Aura pulse", "Keep the aura bound to the source so the frame does not wash out.", 0.88, 0.90, 0.78, 1.08, 0.08, 0.06, 0.03, 0.04, 0.02, 0.012, 0.20, preferAccentOnPayoff: true),
            [GmadActionFamily.LightFlicker] = Emission(GmadActionFamily.LightFlicker, "Light flicker", "The flicker must stay local and nervous, never like a full-frame flash.", 0.90, 0.92, 0.84, 0.78, 0.12, 0.06, 0.02, 0.06, 0.01, 0.012, 0.18, preferAccentOnPayoff: true),
            [GmadActionFamily.FlameEmberBurst] = Emission(GmadActionFamily.FlameEmberBurst, "Flame ember burst", "Use particles and pulse together so the burst reads instantly.", 1.10, 1.04, 1.00, 0.92, 0.16, 0.14, 0.14, 0.06, 0.04, 0.022, 0.34, preferAccentOnPayoff: true),
            [GmadActionFamily.SmokeFogDrift] = Atmosphere(GmadActionFamily.SmokeFogDrift, "Smoke/fog drift", "Drift and shadow do the lifting here. Stay soft and creepy.", 0.92, 0.96, 1.02, 1.18, 0.04, 0.10, 0.10, 0.08),
            [GmadActionFamily.ElectricMagicPulse] = Emission(GmadActionFamily.ElectricMagicPulse, "Electric/magic pulse", "Sharp pulse with enough edge to read like a magical discharge.", 1.08, 1.04, 1.00, 0.82, 0.18, 0.12, 0.10, 0.06, 0.03, 0.021, 0.38, preferAccentOnPayoff: true),
            [GmadActionFamily.DoorWindowOpen] = Structure(GmadActionFamily.DoorWindowOpen, "Door/window open", "Let the reveal handoff do the big work. Motion should support the opening cue.", 1.12, 1.12, 1.00, 1.08, 0.10, 0.12, 0.05, 0.12, 0.03, 1.26),
            [GmadActionFamily.ScreenSymbolWake] = Emission(GmadActionFamily.ScreenSymbolWake, "Screen/symbol wake", "Tight bright wake-up effect with minimal drift.", 1.00, 0.98, 0.96, 0.72, 0.16, 0.10, 0.04, 0.04, 0.01, 0.019, 0.32, preferAccentOnPayoff: true),
            [GmadActionFamily.WaterRippleWave] = Atmosphere(GmadActionFamily.WaterRippleWave, "Water ripple/wave", "Use a broad radius and more drift so the water reads as surface motion.", 0.94, 0.98, 0.96, 1.26, 0.04, 0.10, 0.03, 0.07),
            [GmadActionFamily.DustDebrisDrift] = Atmosphere(GmadActionFamily.DustDebrisDrift, "Dust/debris drift", "A little particle carry goes a long way. Do not sandstorm the whole frame.", 0.90, 0.94, 1.02, 1.12, 0.03, 0.08, 0.12, 0.07),
            [GmadActionFamily.BurstEvent] = Emission(GmadActionFamily.BurstEvent, "Burst event", "Short, punchy, peak-biased impact. No muddy tail.", 1.12, 1.08, 1.02, 0.88, 0.20, 0.14, 0.16, 0.08, 0.03, 0.024, 0.40, preferAccentOnPeak: true, preferAccentOnPayoff: true),
            [GmadActionFamily.CreatureAppendageMotion] = Structure(GmadActionFamily.CreatureAppendageMotion, "Creature appendage motion", "Keep the appendage readable and dangerous, not rubbery.", 1.00, 1.06, 0.94, 0.94, 0.06, 0.10, 0.04, 0.08, 0.03, 1.10)
        };

    /// <summary>
    /// Catalog families return their shared dictionary instance. Any other value gets a newly
    /// allocated Body profile on each call, so two calls for the same missing family return
    /// distinct but equal-valued objects. Tracing ReflectionMismatch: the label is
    /// "ReflectionMismatch", and all three identifiers come out as "VS|GMAD.ReflectionMismatch".
    /// The numbers are intensity 0.92, strength 1.00, speed 0.92, radius 1.00, pulse 0.04, life
    /// 0.06 and drift 0.02, with radius bounds 0.10–0.34. An undefined enum value gets its numeric
    /// text as the label.
    /// </summary>
    public static GmadEffectFamilyProfile Resolve(GmadActionFamily family)
    {
        return Profiles.TryGetValue(family, out var profile)
            ? profile
            : Body(family, family.ToString(), "Fallback GMAD profile. Conservative motion bias.", 0.92, 1.00, 0.92, 1.00, 0.04, 0.06, 0.02);
    }

    /// <summary>
    /// The first matching arm wins, and several families share one identifier. For example,
    /// GazeShift, MouthAttempt and DoorWindowOpen all map to ApertureCreep. The discard arm returns
    /// the same anchor-flow identifier as the profile default, and it is reached only by enum
    /// values not named in any arm.
    /// </summary>
    private static string ResolveMotionEffectId(GmadActionFamily family)
        => family switch
        {
            GmadActionFamily.EyeBlink => "VS|GMAD.LocalBlink",
            GmadActionFamily.GazeShift or GmadActionFamily.MouthAttempt => "VS|GMAD.ApertureCreep",
            GmadActionFamily.SmileEmerge => "VS|GMAD.LocalSmileCurve",
            GmadActionFamily.HeadTilt or GmadActionFamily.BreathingPulse or GmadActionFamily.BodySway or GmadActionFamily.HandTwitch or GmadActionFamily.StepAndLean => "VS|GMAD.StepLeanV1",
            GmadActionFamily.HairSway or GmadActionFamily.ClothFlutter or GmadActionFamily.FlameEmberBurst or GmadActionFamily.SmokeFogDrift or GmadActionFamily.DustDebrisDrift => "VS|GMAD.ParticleCarry",
            GmadActionFamily.DoorWindowOpen => "VS|GMAD.ApertureCreep",
            GmadActionFamily.LightFlicker => "VS|GMAD.LightFlickerLocal",
            GmadActionFamily.HairIgnite or GmadActionFamily.UnderSkinGlow or GmadActionFamily.EyeGlowIgnite or GmadActionFamily.AuraPulse or GmadActionFamily.ElectricMagicPulse or GmadActionFamily.BurstEvent => "VS|GMAD.AuraPulse",
            GmadActionFamily.WaterRippleWave => "VS|GMAD.SurfaceRipple",
            GmadActionFamily.CreatureAppendageMotion => "VS|GMAD.StepLeanV1",
            GmadActionFamily.CrackSpread or GmadActionFamily.VeinSpread or GmadActionFamily.HornGrowth => "VS|GMAD.CrackVeinSpread",
            GmadActionFamily.ScreenSymbolWake => "VS|GMAD.LightFlickerLocal",
            GmadActionFamily.ReflectionMismatch => "VS|GMAD.ReflectionMismatch",
            _ => "VS|Motion.CineAnchorFlow"
        };

    /// <summary>
    /// This mostly mirrors the motion switch. BreathingPulse, HairSway and ClothFlutter have no arm
    /// here, so they fall to the discard arm and get their motion identifier back. For example,
    /// BreathingPulse gets StepLeanV1 and HairSway gets ParticleCarry. Only a family whose motion
    /// lookup itself defaults to CineAnchorFlow is switched to CinePayoffLock, matching the
    /// property defaults. The motion lookup is evaluated twice, which is harmless because it is a
    /// pure switch.
    /// </summary>
    private static string ResolveAccentEffectId(GmadActionFamily family)
        => family switch
        {
            GmadActionFamily.LightFlicker => "VS|GMAD.LightFlickerLocal",
            GmadActionFamily.GazeShift or GmadActionFamily.MouthAttempt => "VS|GMAD.ApertureCreep",
            GmadActionFamily.SmileEmerge => "VS|GMAD.LocalSmileCurve",
            GmadActionFamily.EyeBlink => "VS|GMAD.LocalBlink",
            GmadActionFamily.HeadTilt or GmadActionFamily.BodySway or GmadActionFamily.HandTwitch or GmadActionFamily.StepAndLean => "VS|GMAD.StepLeanV1",
            GmadActionFamily.DoorWindowOpen => "VS|GMAD.ApertureCreep",
            GmadActionFamily.CrackSpread or GmadActionFamily.VeinSpread or GmadActionFamily.HornGrowth => "VS|GMAD.CrackVeinSpread",
            GmadActionFamily.WaterRippleWave => "VS|GMAD.SurfaceRipple",
            GmadActionFamily.CreatureAppendageMotion => "VS|GMAD.StepLeanV1",
            GmadActionFamily.FlameEmberBurst or GmadActionFamily.SmokeFogDrift or GmadActionFamily.DustDebrisDrift => "VS|GMAD.ParticleCarry",
            GmadActionFamily.HairIgnite or GmadActionFamily.UnderSkinGlow or GmadActionFamily.EyeGlowIgnite or GmadActionFamily.AuraPulse or GmadActionFamily.ElectricMagicPulse or GmadActionFamily.BurstEvent => "VS|GMAD.AuraPulse",
            GmadActionFamily.ScreenSymbolWake => "VS|GMAD.LightFlickerLocal",
            GmadActionFamily.ReflectionMismatch => "VS|GMAD.ReflectionMismatch",
            _ => ResolveMotionEffectId(family) == "VS|Motion.CineAnchorFlow" ? "VS|Motion.CinePayoffLock" : ResolveMotionEffectId(family)
        };

    /// <summary>
    /// Only DoorWindowOpen and ReflectionMismatch get a dedicated transition, and everything else
    /// gets the three-stage gate. Only Facial and Body, and so the fallback in Resolve, consult
    /// this switch. The other three builders assign the gate identifier directly, so
    /// DoorWindowOpen, built through Structure, ends with the gate.
    /// </summary>
    private static string ResolveTransitionEffectId(GmadActionFamily family)
        => family switch
        {
            GmadActionFamily.DoorWindowOpen => "VS|GMAD.ApertureCreep",
            GmadActionFamily.ReflectionMismatch => "VS|GMAD.ReflectionMismatch",
            _ => "VS|Transition.CineThreeStageGate"
        };

    /// <summary>
    /// Facial builder for small face-local actions. It is the only builder that sets
    /// PreserveReadability, and it uses the tightest radius range and the highest blend weights. It
    /// has no particle or drift parameters, so those boosts stay zero. Both accent flags default to
    /// false, and every facial entry except HeadTilt passes preferAccentOnPeak as true.
    /// </summary>
    private static GmadEffectFamilyProfile Facial(
        GmadActionFamily family,
        string label,
        string guidance,
        double intensity,
        double strength,
        double speed,
        double radius,
        double pulse,
        double life,
        double shadow,
        bool preferAccentOnPeak = false,
        bool preferAccentOnPayoff = false) => new()
        {
            Family = family,
            MotionEffectId = ResolveMotionEffectId(family),
            AccentEffectId = ResolveAccentEffectId(family),
            TransitionEffectId = ResolveTransitionEffectId(family),
            PreferAccentOnPeak = preferAccentOnPeak,
            PreferAccentOnPayoff = preferAccentOnPayoff,
            PreserveReadability = true,
            IntensityMultiplier = intensity,
            StrengthMultiplier = strength,
            SpeedMultiplier = speed,
            RadiusMultiplier = radius,
            PulseBoost = pulse,
            LifeBoost = life,
            ShadowBoost = shadow,
            RadiusMin = 0.06,
            RadiusMax = 0.22,
            AnchorBlend = 0.72,
            SecondaryBlend = 0.66,
            Label = label,
            Guidance = guidance
        };

    /// <summary>
    /// Body builder with no accent-flag parameters, so both preferences stay false and Zoom and
    /// EdgeBoost keep their defaults. Resolve also uses it for the fallback, which is why an
    /// unknown family still gets identifiers from the three switches.
    /// </summary>
    private static GmadEffectFamilyProfile Body(
        GmadActionFamily family,
        string label,
        string guidance,
        double intensity,
        double strength,
        double speed,
        double radius,
        double pulse,
        double life,
        double drift) => new()
        {
            Family = family,
            MotionEffectId = ResolveMotionEffectId(family),
            AccentEffectId = ResolveAccentEffectId(family),
            TransitionEffectId = ResolveTransitionEffectId(family),
            IntensityMultiplier = intensity,
            StrengthMultiplier = strength,
            SpeedMultiplier = speed,
            RadiusMultiplier = radius,
            PulseBoost = pulse,
            LifeBoost = life,
            DriftBoost = drift,
            RadiusMin = 0.10,
            RadiusMax = 0.34,
            AnchorBlend = 0.60,
            SecondaryBlend = 0.56,
            Label = label,
            Guidance = guidance
        };

    /// <summary>
    /// Atmosphere builder for diffuse motion. It has the widest radius range (0.12–0.40) and the
    /// lowest blend weights, and it sets particles and drift but not shadow. For example,
    /// SmokeFogDrift passes radius 1.18, pulse 0.04, life 0.10, particles 0.10 and drift 0.08. Both
    /// accent flags stay false.
    /// </summary>
    private static GmadEffectFamilyProfile Atmosphere(
        GmadActionFamily family,
        string label,
        string guidance,
        double intensity,
        double strength,
        double speed,
        double radius,
        double pulse,
        double life,
        double particles,
        double drift) => new()
        {
            Family = family,
            MotionEffectId = ResolveMotionEffectId(family),
            AccentEffectId = ResolveAccentEffectId(family),
            TransitionEffectId = "VS|Transition.CineThreeStageGate",
            IntensityMultiplier = intensity,
            StrengthMultiplier = strength,
            SpeedMultiplier = speed,
            RadiusMultiplier = radius,
            PulseBoost = pulse,
            LifeBoost = life,
            ParticleBoost = particles,
            DriftBoost = drift,
            RadiusMin = 0.12,
            RadiusMax = 0.40,
            AnchorBlend = 0.54,
            SecondaryBlend = 0.50,
            Label = label,
            Guidance = guidance
        };

    /// <summary>
    /// Emission builder and the only one that takes zoom and edge per family. BurstEvent, for
    /// example, passes zoom 0.024 and edge 0.40, compared with the 0.018 and 0.26 defaults. Because
    /// preferAccentOnPayoff defaults to true, leaving it out still sets the flag; a caller must
    /// pass false explicitly to clear it. BurstEvent is the only Emission entry that also passes
    /// preferAccentOnPeak as true.
    /// </summary>
    private static GmadEffectFamilyProfile Emission(
        GmadActionFamily family,
        string label,
        string guidance,
        double intensity,
        double strength,
        double speed,
        double radius,
        double pulse,
        double life,
        double particles,
        double shadow,
        double drift,
        double zoom,
        double edge,
        bool preferAccentOnPeak = false,
        bool preferAccentOnPayoff = true) => new()
        {
            Family = family,
            MotionEffectId = ResolveMotionEffectId(family),
            AccentEffectId = ResolveAccentEffectId(family),
            TransitionEffectId = "VS|Transition.CineThreeStageGate",
            PreferAccentOnPeak = preferAccentOnPeak,
            PreferAccentOnPayoff = preferAccentOnPayoff,
            IntensityMultiplier = intensity,
            StrengthMultiplier = strength,
            SpeedMultiplier = speed,
            RadiusMultiplier = radius,
            PulseBoost = pulse,
            LifeBoost = life,
            ParticleBoost = particles,
            ShadowBoost = shadow,
            DriftBoost = drift,
            Zoom = zoom,
            EdgeBoost = edge,
            RadiusMin = 0.08,
            RadiusMax = 0.34,
            AnchorBlend = 0.64,
            SecondaryBlend = 0.58,
            Label = label,
            Guidance = guidance
        };

    /// <summary>
    /// Structure builder for shape-changing and revealing actions. It always sets
    /// PreferAccentOnPayoff and never sets PreferAccentOnPeak. It fixes
    /// TransitionIntensityMultiplier at 1.04, while the presence multiplier comes from the family.
    /// DoorWindowOpen, for example, passes 1.26, the largest value in the catalog.
    /// </summary>
    private static GmadEffectFamilyProfile Structure(
        GmadActionFamily family,
        string label,
        string guidance,
        double intensity,
        double strength,
        double speed,
        double radius,
        double pulse,
        double life,
        double particles,
        double shadow,
        double drift,
        double transitionPresence) => new()
        {
            Family = family,
            MotionEffectId = ResolveMotionEffectId(family),
            AccentEffectId = ResolveAccentEffectId(family),
            TransitionEffectId = "VS|Transition.CineThreeStageGate",
            PreferAccentOnPayoff = true,
            IntensityMultiplier = intensity,
            StrengthMultiplier = strength,
            SpeedMultiplier = speed,
            RadiusMultiplier = radius,
            TransitionIntensityMultiplier = 1.04,
            TransitionPresenceMultiplier = transitionPresence,
            PulseBoost = pulse,
            LifeBoost = life,
            ParticleBoost = particles,
            ShadowBoost = shadow,
            DriftBoost = drift,
            Zoom = 0.020,
            EdgeBoost = 0.30,
            RadiusMin = 0.10,
            RadiusMax = 0.32,
            AnchorBlend = 0.60,
            SecondaryBlend = 0.56,
            Label = label,
            Guidance = guidance
        };
}

using System;
using System.Collections.Generic;
using System.Globalization;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Reads and stamps the numeric and string params of a local effect event. Numbers are read from
/// NumericParams, then from projection metadata; NaN and infinity count as absent. Stamps go to both
/// dictionaries so either source reads the same value afterwards.
/// </summary>
internal static class HeroFxEventParams
{
    public static double Read(SceneDirectorLocalEffectEvent? local, string key, double fallback)
    {
        if (local == null) return fallback;
        // NaN or infinity in NumericParams does not hide the projection value; the lookup falls
        // through to ProjectionNumericMetadata.
        if (local.NumericParams.TryGetValue(key, out var value) && double.IsFinite(value)) return value;
        if (local.ProjectionNumericMetadata.TryGetValue(key, out var projected) && double.IsFinite(projected)) return projected;
        return fallback;
    }

    /// <summary>
    /// This overload has a single source, with no projection fallback.
    /// </summary>
    public static double Read(IReadOnlyDictionary<string, double>? values, string key, double fallback)
        => values != null && values.TryGetValue(key, out var value) && double.IsFinite(value) ? value : fallback;

    public static string ReadString(SceneDirectorLocalEffectEvent? local, string key)
    {
        if (local == null) return string.Empty;
        // Whitespace-only text counts as absent, the same as a missing key.
        if (local.StringParams.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)) return value;
        if (local.ProjectionStringMetadata.TryGetValue(key, out var projected) && !string.IsNullOrWhiteSpace(projected)) return projected;
        return string.Empty;
    }

    public static void Stamp(SceneDirectorLocalEffectEvent local, string key, double value)
    {
        // Both sources are written so Read gives this value whichever dictionary held an older
        // one. A non-finite value is stored but reads back as absent.
        local.NumericParams[key] = value;
        local.ProjectionNumericMetadata[key] = value;
    }

    public static void StampString(SceneDirectorLocalEffectEvent local, string key, string value)
    {
        // Null is stored as empty text, which ReadString then treats as absent.
        local.StringParams[key] = value ?? string.Empty;
        local.ProjectionStringMetadata[key] = value ?? string.Empty;
    }

    /// <summary>
    /// The beat strength tier, from BeatFxStrengthTier then UserStrengthTier, held to 0..2.
    /// </summary>
    public static double Tier(SceneDirectorLocalEffectEvent? local)
        => Math.Clamp(Read(local, "BeatFxStrengthTier", Read(local, "UserStrengthTier", 1.0)), 0.0, 2.0);

    /// <summary>
    /// A beat event is one made by the beat card or Beat Lab: a beat effect id or beat anchor
    /// params.
    /// </summary>
    public static bool IsBeatEvent(SceneDirectorLocalEffectEvent? local)
    {
        if (local == null) return false;
        // Key presence is enough, so a NaN tier still marks a beat event. Projection metadata is
        // not checked. "Beat" matches anywhere in the id, in any case.
        return (local.EffectId ?? string.Empty).IndexOf("Beat", StringComparison.OrdinalIgnoreCase) >= 0
               || local.NumericParams.ContainsKey("BeatFxStrengthTier")
               || local.NumericParams.ContainsKey("BeatFxAnchorX");
    }

    /// <summary>
    /// Names the beat consumer family of an event. An explicit HeroFxConsumerFamilyId of 1..9
    /// wins; otherwise the consumer family text and the effect id are matched, narrow names first.
    /// </summary>
    public static HeroFxBeatAdoptionFamilyV1 ResolveBeatFamily(SceneDirectorLocalEffectEvent? local)
    {
        if (local == null) return HeroFxBeatAdoptionFamilyV1.None;
        var id = Read(local, "HeroFxConsumerFamilyId", 0);
        // An explicit id is read first, and both adoption profiles stamp HeroFxConsumerFamilyId.
        // Once stamped, the family no longer follows the effect id or label.
        if (id >= 0.5 && id <= 9.5) return (HeroFxBeatAdoptionFamilyV1)(int)Math.Round(id);
        // A null EffectId or Label concatenates as empty text. The label takes part, so renaming a
        // clip can change its family.
        var text = ReadString(local, "HeroFxConsumerFamily") + " " + local.EffectId + " " + local.Label;
        if (Has(text, "BeatZoom", "Beat Zoom", "Lens Push", "Camera Snap")) return HeroFxBeatAdoptionFamilyV1.BeatZoom;
        if (Has(text, "ColorPulse", "Color Pulse")) return HeroFxBeatAdoptionFamilyV1.ColorPulse;
        if (Has(text, "Vignette")) return HeroFxBeatAdoptionFamilyV1.Vignette;
        if (Has(text, "Impact", "Flash", "Pop", "Drop")) return HeroFxBeatAdoptionFamilyV1.Impact;
        if (Has(text, "Step", "Spark", "Foot")) return HeroFxBeatAdoptionFamilyV1.Spark;
        // "Color" here would also match "Color Pulse", so the ColorPulse check must stay above
        // this one. The first matching line wins, so Energy sitting above Shockwave makes "Power
        // Slam" resolve to Energy.
        if (Has(text, "Trail", "Swipe", "Color")) return HeroFxBeatAdoptionFamilyV1.Trail;
        if (Has(text, "Glow", "Orbit", "Pose")) return HeroFxBeatAdoptionFamilyV1.Glow;
        if (Has(text, "Surge", "Energy", "Power", "Neon")) return HeroFxBeatAdoptionFamilyV1.Energy;
        if (Has(text, "Slam", "Bounce", "Shockwave")) return HeroFxBeatAdoptionFamilyV1.Shockwave;
        return HeroFxBeatAdoptionFamilyV1.None;
    }

    public static bool Has(string text, params string[] needles)
    {
        // Blank needles are skipped. Matching is ordinal and case-insensitive, so "Pop" also
        // matches inside longer words.
        foreach (var needle in needles)
        {
            if (!string.IsNullOrWhiteSpace(needle) && text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }

        return false;
    }
}

/// <summary>
/// Per-family look of a beat HeroFX consumer: field size and width, displacement, refraction,
/// visible area, material, particles and temporal strength, before the strength tier scales them.
/// </summary>
internal readonly record struct HeroFxBeatConsumerLookV1(double FieldRadius, double FieldWidth, double Displacement, double Refraction, double VisiblePctTarget, double MaterialWeight, double ParticleWeight, double TemporalStrength)
{
    public static HeroFxBeatConsumerLookV1 For(HeroFxBeatAdoptionFamilyV1 family) => family switch
    {
        HeroFxBeatAdoptionFamilyV1.Shockwave => new(0.130, 0.034, 1.60, 1.10, 0.068, 0.42, 0.30, 0.20),
        HeroFxBeatAdoptionFamilyV1.Impact => new(0.115, 0.030, 1.30, 0.90, 0.062, 0.46, 0.34, 0.18),
        HeroFxBeatAdoptionFamilyV1.Spark => new(0.090, 0.022, 0.60, 0.50, 0.045, 0.58, 0.72, 0.30),
        HeroFxBeatAdoptionFamilyV1.Energy => new(0.112, 0.036, 1.10, 1.00, 0.058, 0.62, 0.40, 0.34),
        HeroFxBeatAdoptionFamilyV1.Trail => new(0.100, 0.028, 0.70, 0.60, 0.052, 0.50, 0.48, 0.62),
        HeroFxBeatAdoptionFamilyV1.Glow => new(0.095, 0.026, 0.50, 0.50, 0.048, 0.56, 0.78, 0.46),
        HeroFxBeatAdoptionFamilyV1.BeatZoom => new(0.150, 0.040, 0.90, 0.70, 0.080, 0.30, 0.10, 0.24),
        HeroFxBeatAdoptionFamilyV1.ColorPulse => new(0.140, 0.038, 0.50, 0.40, 0.074, 0.52, 0.12, 0.30),
        HeroFxBeatAdoptionFamilyV1.Vignette => new(0.155, 0.042, 0.40, 0.30, 0.082, 0.34, 0.06, 0.36),
        _ => new(0.088, 0.024, 0.80, 0.60, 0.040, 0.36, 0.20, 0.22)
    };

    /// <summary>
    /// Tier 1 keeps the look; tier 2 grows every strength by about half, tier 0 shrinks it.
    /// </summary>
    public void Stamp(SceneDirectorLocalEffectEvent local)
    {
        // These are the keys the local field, material and temporal contracts read as overrides. A
        // profile must stamp before those contracts are built, or its look never reaches them.
        HeroFxEventParams.Stamp(local, "HeroFxFieldRadius", FieldRadius);
        HeroFxEventParams.Stamp(local, "HeroFxFieldWidth", FieldWidth);
        HeroFxEventParams.Stamp(local, "HeroFxDisplacementMagnitude", Displacement);
        HeroFxEventParams.Stamp(local, "HeroFxRefractionScale", Refraction);
        HeroFxEventParams.Stamp(local, "HeroFxAffectedPixelsPctTarget", VisiblePctTarget);
        HeroFxEventParams.Stamp(local, "HeroFxMaterialWeight", MaterialWeight);
        HeroFxEventParams.Stamp(local, "HeroFxMaterialParticleWeight", ParticleWeight);
        HeroFxEventParams.Stamp(local, "HeroFxTemporalStrength", TemporalStrength);
    }

    public HeroFxBeatConsumerLookV1 Scaled(double tier)
    {
        // The multiplier s runs linearly from 0.55 at tier 0 through 1.0 at tier 1 to 1.45 at tier
        // 2. Radius takes only 15 percent of s and visible area 20 percent, so at tier 2 radius
        // grows by 1.0675 and area by 1.09. Width is never scaled, only held to its range.
        // Example: Shockwave at tier 2 gets displacement 1.60 x 1.45 = 2.32. Trail temporal
        // strength 0.62 x 1.45 = 0.899 is held at 0.74.
        double s = 0.55 + Math.Clamp(tier, 0.0, 2.0) * 0.45;
        return new(
            Math.Clamp(FieldRadius * (0.85 + s * 0.15), 0.045, 0.195),
            Math.Clamp(FieldWidth, 0.010, 0.060),
            Math.Clamp(Displacement * s, 0.18, 2.45),
            Math.Clamp(Refraction * s, 0.14, 2.05),
            Math.Clamp(VisiblePctTarget * (0.80 + s * 0.20), 0.026, 0.115),
            Math.Clamp(MaterialWeight * s, 0.04, 0.88),
            Math.Clamp(ParticleWeight * s, 0.0, 0.96),
            Math.Clamp(TemporalStrength * s, 0.0, 0.74));
    }
}

/// <summary>
/// Beat HeroFX adoption wave 1: the first-class accents (shockwave, impact, spark). The profile is
/// planned and proven on the event; runtime use comes with the consumer contract.
/// </summary>
internal sealed class HeroFxBeatAdoptionWave1Profile
{
    private HeroFxBeatAdoptionWave1Profile(bool enabled, HeroFxBeatAdoptionFamilyV1 family, HeroFxBeatConsumerLookV1 look)
    {
        Enabled = enabled;
        Family = family;
        ProfileId = enabled ? "HFXW1-" + family : string.Empty;
        Look = look;
    }

    public bool Enabled { get; }
    public HeroFxBeatAdoptionFamilyV1 Family { get; }
    public string ProfileId { get; }
    public bool ProofOnly => true;
    public HeroFxBeatConsumerLookV1 Look { get; }
    public double FieldRadius => Look.FieldRadius;
    public double FieldWidth => Look.FieldWidth;
    public double Displacement => Look.Displacement;
    public double Refraction => Look.Refraction;
    public double VisiblePctTarget => Look.VisiblePctTarget;
    public double MaterialWeight => Look.MaterialWeight;
    public double ParticleWeight => Look.ParticleWeight;
    public double TemporalStrength => Look.TemporalStrength;

    public static HeroFxBeatAdoptionWave1Profile Build(SceneDirectorLocalEffectEvent local, HeroFxAnchorTargetContractV2 anchor)
    {
        var family = HeroFxEventParams.ResolveBeatFamily(local);
        bool enabled = HeroFxEventParams.IsBeatEvent(local) && anchor.IsValid
                       && family is HeroFxBeatAdoptionFamilyV1.Shockwave or HeroFxBeatAdoptionFamilyV1.Impact or HeroFxBeatAdoptionFamilyV1.Spark;
        // The look is built for every family, even when the profile is disabled. Stamp then writes
        // only the zero wave flag.
        return new HeroFxBeatAdoptionWave1Profile(enabled, family, HeroFxBeatConsumerLookV1.For(family).Scaled(HeroFxEventParams.Tier(local)));
    }

    public void Stamp(SceneDirectorLocalEffectEvent local)
    {
        if (local == null) return;
        // The wave flag is always written, 0 when disabled, so readers can tell a checked event
        // from an unchecked one.
        HeroFxEventParams.Stamp(local, "HeroFxAdoptionWave1", Enabled ? 1.0 : 0.0);
        if (!Enabled) return;
        HeroFxEventParams.StampString(local, "HeroFxConsumerFamily", Family.ToString());
        HeroFxEventParams.StampString(local, "HeroFxAdoptionProfileId", ProfileId);
        HeroFxEventParams.Stamp(local, "HeroFxConsumerFamilyId", (int)Family);
        Look.Stamp(local);
    }
}

/// <summary>
/// Beat HeroFX adoption pack B: the remaining beat families run on the HeroFX runtime. An event
/// already adopted by wave 1 stays with wave 1.
/// </summary>
internal sealed class HeroFxBeatAdoptionWave2Profile
{
    private HeroFxBeatAdoptionWave2Profile(bool enabled, HeroFxBeatAdoptionFamilyV1 family, HeroFxBeatConsumerLookV1 look)
    {
        Enabled = enabled;
        Family = family;
        ProfileId = enabled ? "HFXPB-" + family : string.Empty;
        Look = look;
        // The shape mode is the family's enum number held as a double.
        ShapeMode = (int)family;
    }

    public bool Enabled { get; }
    public HeroFxBeatAdoptionFamilyV1 Family { get; }
    public string ProfileId { get; }
    public HeroFxBeatConsumerLookV1 Look { get; }
    public double FieldRadius => Look.FieldRadius;
    public double FieldWidth => Look.FieldWidth;
    public double Displacement => Look.Displacement;
    public double Refraction => Look.Refraction;
    public double VisiblePctTarget => Look.VisiblePctTarget;
    public double MaterialWeight => Look.MaterialWeight;
    public double ParticleWeight => Look.ParticleWeight;
    public double TemporalStrength => Look.TemporalStrength;
    public double ShapeMode { get; }

    public static HeroFxBeatAdoptionWave2Profile Build(SceneDirectorLocalEffectEvent local, HeroFxBeatAdoptionWave1Profile wave1)
    {
        var family = HeroFxEventParams.ResolveBeatFamily(local);
        // A null wave1 fails the property pattern, so wave 2 stays disabled without a wave 1
        // profile. An enabled wave 1 also keeps it off, so the two never both claim an event.
        bool enabled = HeroFxEventParams.IsBeatEvent(local) && wave1 is { Enabled: false }
                       && family is HeroFxBeatAdoptionFamilyV1.Energy or HeroFxBeatAdoptionFamilyV1.Trail or HeroFxBeatAdoptionFamilyV1.Glow
                           or HeroFxBeatAdoptionFamilyV1.BeatZoom or HeroFxBeatAdoptionFamilyV1.ColorPulse or HeroFxBeatAdoptionFamilyV1.Vignette;
        return new HeroFxBeatAdoptionWave2Profile(enabled, family, HeroFxBeatConsumerLookV1.For(family).Scaled(HeroFxEventParams.Tier(local)));
    }

    public void Stamp(SceneDirectorLocalEffectEvent local)
    {
        if (local == null) return;
        // When disabled, both flags are written as 0 but family, profile id and look are left
        // alone. Wave 1's stamps on the same event therefore survive.
        HeroFxEventParams.Stamp(local, "HeroFxAdoptionWave2", Enabled ? 1.0 : 0.0);
        HeroFxEventParams.Stamp(local, "HeroFxBeatAdoptionPackB", Enabled ? 1.0 : 0.0);
        if (!Enabled) return;
        HeroFxEventParams.StampString(local, "HeroFxConsumerFamily", Family.ToString());
        HeroFxEventParams.StampString(local, "HeroFxAdoptionProfileId", ProfileId);
        HeroFxEventParams.Stamp(local, "HeroFxConsumerFamilyId", (int)Family);
        HeroFxEventParams.Stamp(local, "HeroFxConsumerShapeMode", ShapeMode);
        Look.Stamp(local);
    }
}

/// <summary>
/// Which shader branches a beat consumer may use. Only shockwave and impact consumers may draw the
/// shockwave ring; sparks, impacts and shockwaves may spray sparks.
/// </summary>
internal sealed class HeroFxBeatEaConsumerContractV1
{
    private HeroFxBeatEaConsumerContractV1(bool enabled, HeroFxBeatAdoptionFamilyV1 kind)
    {
        Enabled = enabled;
        Kind = kind;
        ProfileId = enabled ? "HFXEA1-" + kind : string.Empty;
        ShapeMode = (int)kind;
        // Impact may use both branches. Spark is the only family with sparks but no ring.
        ShockwaveBranchAllowed = kind is HeroFxBeatAdoptionFamilyV1.Shockwave or HeroFxBeatAdoptionFamilyV1.Impact;
        SparkBranchAllowed = kind is HeroFxBeatAdoptionFamilyV1.Spark or HeroFxBeatAdoptionFamilyV1.Impact or HeroFxBeatAdoptionFamilyV1.Shockwave;
    }

    public bool Enabled { get; }
    public HeroFxBeatAdoptionFamilyV1 Kind { get; }
    public string ProfileId { get; }
    public double ShapeMode { get; }
    public bool ShockwaveBranchAllowed { get; }
    public bool SparkBranchAllowed { get; }

    public static HeroFxBeatEaConsumerContractV1 Resolve(SceneDirectorLocalEffectEvent local)
    {
        var kind = HeroFxEventParams.ResolveBeatFamily(local);
        // Any resolved family counts, including the wave 2 families. Only a None family or a
        // non-beat event disables it.
        return new HeroFxBeatEaConsumerContractV1(HeroFxEventParams.IsBeatEvent(local) && kind != HeroFxBeatAdoptionFamilyV1.None, kind);
    }

    public void Stamp(SceneDirectorLocalEffectEvent local)
    {
        // Unlike the adoption profiles, a disabled contract writes nothing, so flags from an
        // earlier stamp stay on the event.
        if (local == null || !Enabled) return;
        HeroFxEventParams.Stamp(local, "HeroFxConsumerRuntimeEnabled", 1.0);
        HeroFxEventParams.Stamp(local, "HeroFxConsumerKindV1", (int)Kind);
        HeroFxEventParams.Stamp(local, "HeroFxConsumerShapeMode", ShapeMode);
        // Temporal mode shares the shape mode value, the family's enum number.
        HeroFxEventParams.Stamp(local, "HeroFxConsumerTemporalMode", ShapeMode);
        HeroFxEventParams.Stamp(local, "HeroFxSparkNotRing", Kind == HeroFxBeatAdoptionFamilyV1.Spark ? 1.0 : 0.0);
        HeroFxEventParams.StampString(local, "HeroFxConsumerProfileId", ProfileId);
    }
}

/// <summary>
/// The local deformation field around the anchor. Values an adoption profile stamped before win
/// over the tier defaults, and the field never reaches the whole frame unless the event asks for it.
/// </summary>
internal sealed class HeroFxLocalFieldContractV1
{
    private HeroFxLocalFieldContractV1(double fieldRadius, double fieldWidth, double displacement, double refraction, double affectedPct, bool localOnly)
    {
        FieldRadius = fieldRadius;
        FieldWidth = fieldWidth;
        DisplacementMagnitude = displacement;
        RefractionScale = refraction;
        AffectedPixelsPctTarget = affectedPct;
        LocalOnly = localOnly;
    }

    public double FieldRadius { get; }
    public double FieldWidth { get; }
    public double DisplacementMagnitude { get; }
    public double RefractionScale { get; }
    public double AffectedPixelsPctTarget { get; }
    public bool LocalOnly { get; }
    public bool GlobalWarpDisabled => LocalOnly;

    public static HeroFxLocalFieldContractV1 Build(SceneDirectorLocalEffectEvent local, HeroFxAnchorTargetContractV2 anchor)
    {
        double tier = HeroFxEventParams.Tier(local);
        double distortion = HeroFxEventParams.Read(local, "BeatFxHeroDistortionScale", 1.0);
        // Radius comes first from a stamped HeroFxFieldRadius, such as an adoption look, then from
        // the authored shockwave radius, then from the anchor radius.
        double radius = Math.Clamp(HeroFxEventParams.Read(local, "HeroFxFieldRadius", HeroFxEventParams.Read(local, "BeatFxAnchorShockwaveRadius", anchor.AnchorRadius)), 0.045, 0.195);
        // Default width is 28 percent of the radius: radius 0.10 gives 0.028.
        double width = Math.Clamp(HeroFxEventParams.Read(local, "HeroFxFieldWidth", radius * 0.28), 0.010, 0.060);
        // The displacement floor here is 0.30, above the 0.18 floor in Scaled, so a smaller scaled
        // look displacement is raised when the field is built. With no stamp, tier 1 and
        // distortion 1 give 0.72 + 0.52 + 0.30 = 1.54.
        double displacement = Math.Clamp(HeroFxEventParams.Read(local, "HeroFxDisplacementMagnitude", 0.72 + distortion * 0.52 + tier * 0.30), 0.30, 2.65);
        // The floor is 0.24 against 0.14 in Scaled. With no stamp, tier 1 and distortion 1 give
        // 0.58 + 0.40 + 0.24 = 1.22.
        double refraction = Math.Clamp(HeroFxEventParams.Read(local, "HeroFxRefractionScale", 0.58 + distortion * 0.40 + tier * 0.24), 0.24, 2.3);
        // Default coverage steps with the tier: 0.105 from 1.75, 0.068 from 0.90, else 0.040.
        double affected = Math.Clamp(HeroFxEventParams.Read(local, "HeroFxAffectedPixelsPctTarget", HeroFxEventParams.Read(local, "BeatFxAnchorShockwaveVisiblePctTarget", tier >= 1.75 ? 0.105 : tier >= 0.90 ? 0.068 : 0.040)), 0.026, 0.115);
        // An absent flag reads as 0, so the field stays local unless sceneDirectorFullFrame is at
        // least 0.5.
        bool localOnly = HeroFxEventParams.Read(local, "sceneDirectorFullFrame", 0.0) < 0.5;
        return new HeroFxLocalFieldContractV1(radius, width, displacement, refraction, affected, localOnly);
    }

    public void Stamp(SceneDirectorLocalEffectEvent local)
    {
        if (local == null) return;
        HeroFxEventParams.Stamp(local, "HeroFxLocalFieldV1", 1.0);
        // Build reads these keys as overrides, so a later Build on the same event reproduces these
        // values even if the anchor or tier has changed.
        HeroFxEventParams.Stamp(local, "HeroFxFieldRadius", FieldRadius);
        HeroFxEventParams.Stamp(local, "HeroFxFieldWidth", FieldWidth);
        HeroFxEventParams.Stamp(local, "HeroFxDisplacementMagnitude", DisplacementMagnitude);
        HeroFxEventParams.Stamp(local, "HeroFxRefractionScale", RefractionScale);
        HeroFxEventParams.Stamp(local, "HeroFxAffectedPixelsPctTarget", AffectedPixelsPctTarget);
        // An authored shockwave coverage target is the user's and stays; otherwise the field's
        // target becomes the coverage the graph sizes its mask pass by.
        if (double.IsNaN(HeroFxEventParams.Read(local, "BeatFxAnchorShockwaveVisiblePctTarget", double.NaN)))
        {
            HeroFxEventParams.Stamp(local, "BeatFxAnchorShockwaveVisiblePctTarget", AffectedPixelsPctTarget);
        }
        HeroFxEventParams.Stamp(local, "HeroFxLocalOnly", LocalOnly ? 1.0 : 0.0);
        HeroFxEventParams.Stamp(local, "HeroFxGlobalWarpDisabled", GlobalWarpDisabled ? 1.0 : 0.0);
    }
}

/// <summary>
/// The atlas material of a HeroFX event: which family look, how strongly material, particles, grain
/// and flow show, the opacity cap, and the two atlas tiles (4x4 grid, 0..15).
/// </summary>
internal sealed class HeroFxMaterialProfileContractV1
{
    private HeroFxMaterialProfileContractV1(HeroFxMaterialFamilyV1 family, double materialWeight, double edgeBreakup, double particleWeight, double opacityCap, double grainWeight, double flowWeight, double mobileReadability)
    {
        Family = family;
        ProfileId = "HFXM-" + family;
        MaterialWeight = materialWeight;
        EdgeBreakup = edgeBreakup;
        ParticleWeight = particleWeight;
        OpacityCap = opacityCap;
        GrainWeight = grainWeight;
        FlowWeight = flowWeight;
        MobileReadability = mobileReadability;
        // Each family owns two adjacent tiles: a family value of 3 takes tiles 6 and 7. Staying
        // inside 0..15 needs family values 0..7.
        TileBase = (int)family * 2;
        TileAlt = (int)family * 2 + 1;
    }

    public HeroFxMaterialFamilyV1 Family { get; }
    public string ProfileId { get; }
    public double MaterialWeight { get; }
    public double EdgeBreakup { get; }
    public double ParticleWeight { get; }
    public double OpacityCap { get; }
    public double GrainWeight { get; }
    public double FlowWeight { get; }
    public double MobileReadability { get; }
    public double TileBase { get; }
    public double TileAlt { get; }

    /// <summary>
    /// Only NumericParams is passed, so values held only in projection metadata are not read here.
    /// A null event takes the effect-id path with empty text and gets the SoapyGlass defaults.
    /// </summary>
    public static HeroFxMaterialProfileContractV1 Build(SceneDirectorLocalEffectEvent local)
        => FromParams(local?.NumericParams, local?.EffectId ?? string.Empty);

    /// <summary>
    /// The family comes from the consumer family id when one is stamped, else from the effect id.
    /// Stamped material and particle weights win over the family defaults, so a stack budget that
    /// scaled them is honoured.
    /// </summary>
    public static HeroFxMaterialProfileContractV1 FromParams(IReadOnlyDictionary<string, double>? values, string effectId)
    {
        var family = ResolveFamily(HeroFxEventParams.Read(values, "HeroFxConsumerFamilyId", 0), effectId ?? string.Empty);
        (double material, double edge, double particle, double opacity, double grain, double flow, double readability) = family switch
        {
            HeroFxMaterialFamilyV1.Electric => (0.62, 0.48, 0.40, 0.58, 0.18, 0.72, 0.74),
            HeroFxMaterialFamilyV1.Trail => (0.50, 0.34, 0.48, 0.46, 0.22, 0.80, 0.66),
            HeroFxMaterialFamilyV1.PoseGlow => (0.56, 0.28, 0.78, 0.42, 0.16, 0.44, 0.68),
            HeroFxMaterialFamilyV1.Spark => (0.58, 0.52, 0.72, 0.50, 0.30, 0.36, 0.72),
            HeroFxMaterialFamilyV1.Impact => (0.46, 0.42, 0.34, 0.52, 0.26, 0.30, 0.70),
            _ => (0.30, 0.16, 0.20, 0.34, 0.10, 0.20, 0.52)
        };
        // The clamp ranges match Scaled, so a stamped look weight passes through unchanged.
        material = Math.Clamp(HeroFxEventParams.Read(values, "HeroFxMaterialWeight", material), 0.04, 0.88);
        particle = Math.Clamp(HeroFxEventParams.Read(values, "HeroFxMaterialParticleWeight", particle), 0.0, 0.96);
        return new HeroFxMaterialProfileContractV1(family, material, edge, particle, opacity, grain, flow, readability);
    }

    public void Stamp(SceneDirectorLocalEffectEvent local)
    {
        if (local == null) return;
        HeroFxEventParams.Stamp(local, "HeroFxMaterialProfileResolved", 1.0);
        HeroFxEventParams.Stamp(local, "HeroFxMaterialFamily", (int)Family);
        HeroFxEventParams.Stamp(local, "HeroFxMaterialWeight", MaterialWeight);
        HeroFxEventParams.Stamp(local, "HeroFxMaterialParticleWeight", ParticleWeight);
        HeroFxEventParams.Stamp(local, "HeroFxMaterialEdgeBreakup", EdgeBreakup);
        HeroFxEventParams.Stamp(local, "HeroFxMaterialGrainWeight", GrainWeight);
        HeroFxEventParams.Stamp(local, "HeroFxMaterialFlowWeight", FlowWeight);
        HeroFxEventParams.Stamp(local, "HeroFxMaterialOpacityCap", OpacityCap);
        HeroFxEventParams.Stamp(local, "HeroFxMaterialTileBase", TileBase);
        HeroFxEventParams.Stamp(local, "HeroFxMaterialTileAlt", TileAlt);
        HeroFxEventParams.StampString(local, "HeroFxMaterialProfileId", ProfileId);
        HeroFxEventParams.StampString(local, "HeroFxMaterialFamilyName", Family.ToString());
    }

    private static HeroFxMaterialFamilyV1 ResolveFamily(double consumerFamilyId, string effectId)
    {
        // Shockwave shares the Impact material. BeatZoom, ColorPulse, Vignette and any other id
        // fall to SoapyGlass.
        if (consumerFamilyId >= 0.5 && consumerFamilyId <= 9.5)
        {
            return (HeroFxBeatAdoptionFamilyV1)(int)Math.Round(consumerFamilyId) switch
            {
                HeroFxBeatAdoptionFamilyV1.Energy => HeroFxMaterialFamilyV1.Electric,
                HeroFxBeatAdoptionFamilyV1.Trail => HeroFxMaterialFamilyV1.Trail,
                HeroFxBeatAdoptionFamilyV1.Glow => HeroFxMaterialFamilyV1.PoseGlow,
                HeroFxBeatAdoptionFamilyV1.Spark => HeroFxMaterialFamilyV1.Spark,
                HeroFxBeatAdoptionFamilyV1.Impact or HeroFxBeatAdoptionFamilyV1.Shockwave => HeroFxMaterialFamilyV1.Impact,
                _ => HeroFxMaterialFamilyV1.SoapyGlass
            };
        }

        // The text path sees only the effect id, not the label or consumer family, and its word
        // lists differ from ResolveBeatFamily's. "Electric" is checked before "Spark", so
        // "Electric Spark" is Electric.
        if (HeroFxEventParams.Has(effectId, "Surge", "Energy", "Power", "Neon", "Electric")) return HeroFxMaterialFamilyV1.Electric;
        if (HeroFxEventParams.Has(effectId, "Trail", "Swipe")) return HeroFxMaterialFamilyV1.Trail;
        if (HeroFxEventParams.Has(effectId, "Glow", "Orbit", "Pose")) return HeroFxMaterialFamilyV1.PoseGlow;
        if (HeroFxEventParams.Has(effectId, "Spark", "Step")) return HeroFxMaterialFamilyV1.Spark;
        if (HeroFxEventParams.Has(effectId, "Impact", "Slam", "Shockwave", "Flash", "Bounce")) return HeroFxMaterialFamilyV1.Impact;
        return HeroFxMaterialFamilyV1.SoapyGlass;
    }
}

/// <summary>
/// The subject the effect must stay behind or wrap around: a box around the anchor's body part,
/// with occlusion, edge wrap and behind-body suppression, and a three-step depth guess.
/// </summary>
internal sealed class HeroFxSubjectOcclusionContractV1
{
    public bool SubjectMaskEnabled { get; private init; }
    public double SubjectCenterX { get; private init; }
    public double SubjectCenterY { get; private init; }
    public double SubjectWidth { get; private init; }
    public double SubjectHeight { get; private init; }
    public double Confidence { get; private init; }
    public double OcclusionStrength { get; private init; }
    public double ForegroundBias { get; private init; }
    public double EdgeWrapStrength { get; private init; }
    public double BehindBodySuppression { get; private init; }
    public double CoveragePctEstimate { get; private init; }
    public bool FallbackUsed { get; private init; }
    public string MaskSource { get; private init; } = string.Empty;
    public double DepthNear { get; private init; }
    public double DepthMid { get; private init; }
    public double DepthFar { get; private init; }

    /// <summary>
    /// A body anchor (pose track, body part or whole body) gives a body-sized box with a real mask;
    /// any other anchor keeps a box around its own area and marks the subject as a fallback.
    /// </summary>
    public static HeroFxSubjectOcclusionContractV1 Build(SceneDirectorLocalEffectEvent local, HeroFxAnchorTargetContractV2 anchor)
    {
        // A pose track makes any anchor kind count as a body anchor.
        bool body = anchor.PoseTrackUsed || anchor.Kind is HeroFxAnchorKindV2.Head or HeroFxAnchorKindV2.LeftHand or HeroFxAnchorKindV2.RightHand
            or HeroFxAnchorKindV2.Feet or HeroFxAnchorKindV2.LeftFoot or HeroFxAnchorKindV2.RightFoot or HeroFxAnchorKindV2.WholeBody or HeroFxAnchorKindV2.Core;
        double radius = anchor.AnchorRadius;
        // Stamped subject values win over these defaults. For a body, radius 0.08 gives width
        // max(0.204, 0.14) = 0.204 and height max(0.256, 0.20) = 0.256.
        double width = Math.Clamp(HeroFxEventParams.Read(local, "HeroFxSubjectWidth", body ? Math.Max(radius * 2.55, 0.14) : Math.Max(anchor.AreaWidth, 0.02)), 0.02, 0.92);
        double height = Math.Clamp(HeroFxEventParams.Read(local, "HeroFxSubjectHeight", body ? Math.Max(radius * 3.20, 0.20) : Math.Max(anchor.AreaHeight, 0.02)), 0.02, 0.96);
        // A stamped center wins over the anchor, so after Stamp a rebuild keeps the old box even
        // if the anchor moved.
        double centerX = Math.Clamp(HeroFxEventParams.Read(local, "HeroFxSubjectCenterX", body ? anchor.AnchorX : anchor.AreaX + anchor.AreaWidth * 0.5), 0.0, 1.0);
        double centerY = Math.Clamp(HeroFxEventParams.Read(local, "HeroFxSubjectCenterY", body ? anchor.AnchorY : anchor.AreaY + anchor.AreaHeight * 0.5), 0.0, 1.0);
        // Confidence is discounted without a pose track: by 0.82 for a body kind and 0.60
        // otherwise, so 0.9 becomes 0.738 or 0.54.
        double confidence = Math.Clamp(anchor.AnchorConfidence * (anchor.PoseTrackUsed ? 1.0 : body ? 0.82 : 0.60), 0.0, 1.0);
        // Coverage is 62 percent of the box, so 0.204 x 0.256 gives about 0.032. FallbackUsed is
        // set whenever there is no pose track, even for a body kind whose mask is enabled. The
        // depth values are fixed and are not stamped.
        return new HeroFxSubjectOcclusionContractV1
        {
            SubjectMaskEnabled = body,
            SubjectCenterX = centerX,
            SubjectCenterY = centerY,
            SubjectWidth = width,
            SubjectHeight = height,
            Confidence = confidence,
            OcclusionStrength = Math.Clamp(HeroFxEventParams.Read(local, "HeroFxOcclusionStrength", body ? 0.56 : 0.30), 0.0, 1.0),
            ForegroundBias = Math.Clamp(HeroFxEventParams.Read(local, "HeroFxForegroundBias", 0.54), 0.0, 1.0),
            EdgeWrapStrength = Math.Clamp(HeroFxEventParams.Read(local, "HeroFxEdgeWrapStrength", body ? 0.44 : 0.20), 0.0, 1.0),
            BehindBodySuppression = Math.Clamp(HeroFxEventParams.Read(local, "HeroFxBehindBodySuppression", body ? 0.34 : 0.10), 0.0, 1.0),
            CoveragePctEstimate = Math.Clamp(width * height * 0.62, 0.006, 0.72),
            FallbackUsed = !anchor.PoseTrackUsed,
            MaskSource = anchor.PoseTrackUsed ? "PoseTrack" : body ? "AnchorBodyBox" : "AnchorArea",
            DepthNear = 0.82,
            DepthMid = 0.56,
            DepthFar = 0.24
        };
    }

    public void Stamp(SceneDirectorLocalEffectEvent local)
    {
        if (local == null) return;
        HeroFxEventParams.Stamp(local, "HeroFxSubjectOcclusionV1", 1.0);
        HeroFxEventParams.Stamp(local, "HeroFxSubjectMaskEnabled", SubjectMaskEnabled ? 1.0 : 0.0);
        HeroFxEventParams.Stamp(local, "HeroFxSubjectCenterX", SubjectCenterX);
        HeroFxEventParams.Stamp(local, "HeroFxSubjectCenterY", SubjectCenterY);
        HeroFxEventParams.Stamp(local, "HeroFxSubjectWidth", SubjectWidth);
        HeroFxEventParams.Stamp(local, "HeroFxSubjectHeight", SubjectHeight);
        HeroFxEventParams.Stamp(local, "HeroFxSubjectMaskConfidence", Confidence);
        HeroFxEventParams.Stamp(local, "HeroFxSubjectMaskCoveragePct", CoveragePctEstimate);
        HeroFxEventParams.Stamp(local, "HeroFxOcclusionStrength", OcclusionStrength);
        HeroFxEventParams.Stamp(local, "HeroFxForegroundBias", ForegroundBias);
        HeroFxEventParams.Stamp(local, "HeroFxEdgeWrapStrength", EdgeWrapStrength);
        HeroFxEventParams.Stamp(local, "HeroFxBehindBodySuppression", BehindBodySuppression);
        HeroFxEventParams.Stamp(local, "HeroFxSubjectFallbackUsed", FallbackUsed ? 1.0 : 0.0);
        HeroFxEventParams.StampString(local, "HeroFxSubjectMaskSource", MaskSource);
    }
}

/// <summary>
/// The temporal history of a HeroFX layer: how strongly earlier frames carry over as trail,
/// afterglow, residue and echo, how fast they decay, and how long anything may persist.
/// </summary>
internal sealed class HeroFxTemporalBufferContractV1
{
    public bool TemporalEnabled { get; private init; }
    public double TemporalStrength { get; private init; }
    public double TemporalDecay { get; private init; }
    public double TrailStrength { get; private init; }
    public double AfterglowStrength { get; private init; }
    public double ResidueStrength { get; private init; }
    public double EchoSmearStrength { get; private init; }
    public double GhostSuppression { get; private init; }
    public double MaxPersistenceSeconds { get; private init; }
    public string TemporalKey { get; private init; } = string.Empty;

    /// <summary>
    /// Stamped strengths win over the family defaults. Persistence is at most a third of the event
    /// and never above 0.9 s; an event shorter than 0.1 s keeps no history.
    /// </summary>
    public static HeroFxTemporalBufferContractV1 FromParams(IReadOnlyDictionary<string, double>? values, string? effectId, IReadOnlyDictionary<string, string>? strings, double startSeconds, double endSeconds)
    {
        string id = effectId ?? string.Empty;
        // The consumer family is read only from the strings dictionary, with no projection
        // fallback. A null value there counts as empty.
        string consumer = strings != null && strings.TryGetValue("HeroFxConsumerFamily", out var c) ? c ?? string.Empty : string.Empty;
        string text = consumer + " " + id;
        bool trail = HeroFxEventParams.Has(text, "Trail", "Swipe", "Smear");
        bool glow = HeroFxEventParams.Has(text, "Glow", "Orbit", "Pose");
        bool accent = HeroFxEventParams.Has(text, "Impact", "Shockwave", "Slam", "Flash");
        // A non-finite span, or an end before the start, gives duration 0. That turns history off
        // and sets persistence to 0.
        double duration = double.IsFinite(endSeconds - startSeconds) ? Math.Max(0, endSeconds - startSeconds) : 0;
        // When the text matches several groups, trail wins over glow, and glow over accent.
        double strength = Math.Clamp(HeroFxEventParams.Read(values, "HeroFxTemporalStrength", trail ? 0.62 : glow ? 0.46 : accent ? 0.18 : 0.28), 0.0, 0.74);
        double trailStrength = Math.Clamp(HeroFxEventParams.Read(values, "HeroFxTrailStrength", trail ? strength : strength * 0.40), 0.0, 0.72);
        double afterglow = Math.Clamp(HeroFxEventParams.Read(values, "HeroFxAfterglowStrength", glow ? Math.Max(strength, 0.40) : strength * 0.60), 0.0, 0.74);
        double residue = Math.Clamp(HeroFxEventParams.Read(values, "HeroFxResidueStrength", strength * 0.50), 0.0, 0.62);
        double echo = Math.Clamp(HeroFxEventParams.Read(values, "HeroFxEchoSmearStrength", trail ? strength * 0.60 : strength * 0.30), 0.0, 0.48);
        // Decay is 0.70 + 0.30 x strength: 0.62 gives 0.886, and the 0.74 cap gives 0.922, held at
        // 0.92. Ghost suppression 0.80 - 0.40 x strength stays above 0.50. A 1.5 s trail event
        // persists 0.5 s and keys as "Trail:1500".
        return new HeroFxTemporalBufferContractV1
        {
            TemporalEnabled = strength > 0.05 && duration >= 0.1,
            TemporalStrength = strength,
            TemporalDecay = Math.Clamp(0.70 + strength * 0.30, 0.50, 0.92),
            TrailStrength = trailStrength,
            AfterglowStrength = afterglow,
            ResidueStrength = residue,
            EchoSmearStrength = echo,
            GhostSuppression = Math.Clamp(0.80 - strength * 0.40, 0.40, 0.80),
            MaxPersistenceSeconds = Math.Min(0.9, duration / 3.0),
            TemporalKey = (trail ? "Trail" : glow ? "Glow" : accent ? "Accent" : "Local") + ":" + ((int)Math.Round(duration * 1000)).ToString(CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Points add up to 100 when history is on, the strength and decay sit in their ranges,
    /// nothing persists for long and ghosts are suppressed.
    /// </summary>
    public double EstimateGateScore()
    {
        // For an instance from FromParams the decay, persistence and ghost checks always pass, and
        // strength never exceeds 0.74. The score is therefore 50, or 70 when strength exceeds
        // 0.05, or 100 when history is also on.
        double score = 0;
        if (TemporalEnabled) score += 30;
        if (TemporalStrength > 0.05 && TemporalStrength <= 0.74) score += 20;
        if (TemporalDecay >= 0.50 && TemporalDecay <= 0.95) score += 15;
        if (MaxPersistenceSeconds <= 0.9) score += 15;
        if (GhostSuppression >= 0.40) score += 20;
        return Math.Clamp(score, 0, 100);
    }

    public void Stamp(SceneDirectorLocalEffectEvent local)
    {
        if (local == null) return;
        HeroFxEventParams.Stamp(local, "HeroFxTemporalBufferV1", 1.0);
        HeroFxEventParams.Stamp(local, "HeroFxTemporalEnabled", TemporalEnabled ? 1.0 : 0.0);
        HeroFxEventParams.Stamp(local, "HeroFxTemporalStrength", TemporalStrength);
        HeroFxEventParams.Stamp(local, "HeroFxTemporalDecay", TemporalDecay);
        HeroFxEventParams.Stamp(local, "HeroFxTrailStrength", TrailStrength);
        HeroFxEventParams.Stamp(local, "HeroFxAfterglowStrength", AfterglowStrength);
        HeroFxEventParams.Stamp(local, "HeroFxResidueStrength", ResidueStrength);
        HeroFxEventParams.Stamp(local, "HeroFxEchoSmearStrength", EchoSmearStrength);
        HeroFxEventParams.Stamp(local, "HeroFxGhostSuppression", GhostSuppression);
        HeroFxEventParams.Stamp(local, "HeroFxMaxPersistenceSeconds", MaxPersistenceSeconds);
        HeroFxEventParams.StampString(local, "HeroFxTemporalKey", TemporalKey);
    }
}

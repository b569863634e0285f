using System;
using System.Collections.Generic;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Maps effect ids to HeroFX families and gives each family its visibility contract.
/// </summary>
internal static class HeroFxGraphV2Definitions
{
    /// <summary>
    /// Ids compare by family token, case-insensitive, so "VS|SD.Local.PowerSurge" and a variant id
    /// that names the same family resolve alike. A null or unlisted id is Unknown.
    /// </summary>
    public static HeroFxGraphV2EffectFamily ResolveFamily(string? effectId)
    {
        // Null, empty or whitespace ids are Unknown without any token search.
        if (string.IsNullOrWhiteSpace(effectId)) return HeroFxGraphV2EffectFamily.Unknown;
        // Tokens match anywhere in the id, and the first match in this order wins. An id naming
        // both PowerSurge and RevealPulse is therefore PowerSurge, so reordering these checks can
        // change a family.
        if (Contains(effectId, "PowerSurge")) return HeroFxGraphV2EffectFamily.PowerSurge;
        if (Contains(effectId, "UnstableLight")) return HeroFxGraphV2EffectFamily.UnstableLight;
        if (Contains(effectId, "OminousPulse")) return HeroFxGraphV2EffectFamily.OminousPulse;
        if (Contains(effectId, "RevealPulse")) return HeroFxGraphV2EffectFamily.RevealPulse;
        if (Contains(effectId, "AttentionSweep")) return HeroFxGraphV2EffectFamily.AttentionSweep;
        if (Contains(effectId, "DustBurst")) return HeroFxGraphV2EffectFamily.DustBurst;
        return HeroFxGraphV2EffectFamily.Unknown;
    }

    public static bool IsHeroFx(string? effectId) => ResolveFamily(effectId) != HeroFxGraphV2EffectFamily.Unknown;

    /// <summary>
    /// Each family has a base floor and delta targets; recipe strength scales the floor and the
    /// targets (strength 1 keeps them). User-owned effects fail when their target proof is missing.
    /// </summary>
    public static HeroFxGraphV2VisibilityContract BuildVisibility(HeroFxGraphV2EffectFamily family, double recipeStrength, bool userOwned)
    {
        // A non-finite strength counts as 1, and strength is held to 0..2, so the scale runs from
        // 0.70 to 1.30. For PowerSurge, strength 0 gives a floor of 0.22 × 0.70 = 0.154 and
        // strength 2 gives 0.286.
        float strength = (float)Math.Clamp(double.IsFinite(recipeStrength) ? recipeStrength : 1d, 0d, 2d);
        float scale = 0.70f + strength * 0.30f;
        (float floor, float average, float max, float maskRisk) = family switch
        {
            HeroFxGraphV2EffectFamily.PowerSurge => (0.22f, 0.030f, 0.30f, 0.42f),
            HeroFxGraphV2EffectFamily.UnstableLight => (0.18f, 0.022f, 0.26f, 0.36f),
            HeroFxGraphV2EffectFamily.OminousPulse => (0.16f, 0.018f, 0.20f, 0.52f),
            HeroFxGraphV2EffectFamily.RevealPulse => (0.20f, 0.024f, 0.24f, 0.40f),
            HeroFxGraphV2EffectFamily.AttentionSweep => (0.12f, 0.012f, 0.14f, 0.34f),
            HeroFxGraphV2EffectFamily.DustBurst => (0.18f, 0.020f, 0.22f, 0.46f),
            _ => (0.10f, 0.010f, 0.10f, 0.30f)
        };
        // The mask risk limit is not scaled; only the floor and the delta targets follow strength.
        return new HeroFxGraphV2VisibilityContract(floor * scale, average * scale, max * scale, maskRisk, userOwned);
    }

    private static bool Contains(string value, string token) => value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
}

/// <summary>
/// The intent profile of each family: its job, the passes it must render, and the support it needs
/// from the support maps.
/// </summary>
internal static class HeroFxGraphV2IntentProfileCatalog
{
    /// <summary>
    /// Every key matches the family inside its profile, and every pass list ends with FinalUnifier.
    /// The Unknown entry must stay, because Resolve falls back to it by indexer and would throw if
    /// it were gone.
    /// </summary>
    private static readonly Dictionary<HeroFxGraphV2EffectFamily, HeroFxGraphV2IntentProfile> Profiles = new()
    {
        [HeroFxGraphV2EffectFamily.PowerSurge] = new(HeroFxGraphV2EffectFamily.PowerSurge, 1, "AmplifyExistingEnergy", "charged, dangerous", "crawl along routes, branch at peak", "keeps the source readable", "needs energy routes", "wraps surfaces", "spills onto proven material", "branch peaks", "arcs fade along the route", "full-frame flash or mask blob", new[] { HeroFxGraphV2PassRole.Anchor, HeroFxGraphV2PassRole.Flow, HeroFxGraphV2PassRole.CoreEnergy, HeroFxGraphV2PassRole.FinalUnifier }, 0.30f, 0.34f, 14f),
        [HeroFxGraphV2EffectFamily.UnstableLight] = new(HeroFxGraphV2EffectFamily.UnstableLight, 2, "UnstableLight", "flickering, unreliable", "micro glints then overload", "keeps the source readable", "needs material clusters", "none", "glints on reflective clusters", "bounded overload", "brownout then decay", "ROI wash", new[] { HeroFxGraphV2PassRole.Anchor, HeroFxGraphV2PassRole.MaterialReaction, HeroFxGraphV2PassRole.FinalUnifier }, 0.26f, 0.30f, 10f),
        [HeroFxGraphV2EffectFamily.OminousPulse] = new(HeroFxGraphV2EffectFamily.OminousPulse, 3, "AtmospherePressure", "threat, pressure", "slow pressure wave", "darkens around the target", "uses shadow anchors", "pressure depth", "none", "dark pressure peak", "pressure releases", "flat vignette", new[] { HeroFxGraphV2PassRole.Anchor, HeroFxGraphV2PassRole.DepthContact, HeroFxGraphV2PassRole.FinalUnifier }, 0.20f, 0.22f, 24f),
        [HeroFxGraphV2EffectFamily.RevealPulse] = new(HeroFxGraphV2EffectFamily.RevealPulse, 4, "RevealFocus", "discovery", "reveal front over structure", "lifts the target", "needs reveal structure", "layer reveal depth", "light on edges", "front crosses the target", "afterglow", "global brightness pump", new[] { HeroFxGraphV2PassRole.Anchor, HeroFxGraphV2PassRole.Flow, HeroFxGraphV2PassRole.FinalUnifier }, 0.26f, 0.28f, 16f),
        [HeroFxGraphV2EffectFamily.AttentionSweep] = new(HeroFxGraphV2EffectFamily.AttentionSweep, 5, "GuideAttention", "look here", "sweep along the gaze path", "keeps the source untouched outside the path", "needs a gaze path", "focus depth", "none", "focus lands on the target", "sweep clears", "visible band or stripe", new[] { HeroFxGraphV2PassRole.Flow, HeroFxGraphV2PassRole.FinalUnifier }, 0.22f, 0.24f, 12f),
        [HeroFxGraphV2EffectFamily.DustBurst] = new(HeroFxGraphV2EffectFamily.DustBurst, 6, "DustImpact", "impact", "kick from the contact plane", "dust in front of the source", "needs contact emitters", "contact depth", "none", "dust kick", "dust settles", "floating particles without contact", new[] { HeroFxGraphV2PassRole.DepthContact, HeroFxGraphV2PassRole.Atmosphere, HeroFxGraphV2PassRole.FinalUnifier }, 0.22f, 0.26f, 20f),
        [HeroFxGraphV2EffectFamily.Unknown] = new(HeroFxGraphV2EffectFamily.Unknown, 0, "PassThrough", "none", "none", "source unchanged", "none", "none", "none", "none", "none", "any visible change", new[] { HeroFxGraphV2PassRole.FinalUnifier }, 0.10f, 0.10f, 6f)
    };

    /// <summary>
    /// A family missing from the table gets the pass-through profile.
    /// </summary>
    public static HeroFxGraphV2IntentProfile Resolve(HeroFxGraphV2EffectFamily family)
        => Profiles.TryGetValue(family, out var profile) ? profile : Profiles[HeroFxGraphV2EffectFamily.Unknown];

    /// <summary>
    /// How well the support maps back the family's job, in 0..1. Each family weighs the maps its
    /// job depends on; mask risk always takes a little away.
    /// </summary>
    public static double JobSupport(HeroFxGraphV2EffectFamily family, HeroFxGraphV2SupportMapSummary maps)
    {
        // Each family's weights sum to 1.0, so maps in 0..1 keep support in 0..1 before the risk
        // penalty. PowerSurge with every map at 0.5 and mask risk 0.5 gives 0.5 - 0.05 = 0.45.
        double support = family switch
        {
            HeroFxGraphV2EffectFamily.PowerSurge => maps.EnergyPath * 0.40 + maps.Structure * 0.25 + maps.MaterialReaction * 0.15 + maps.FusionConfidence * 0.20,
            HeroFxGraphV2EffectFamily.UnstableLight => maps.MaterialReaction * 0.45 + maps.HighlightSeam * 0.20 + maps.Structure * 0.15 + maps.FusionConfidence * 0.20,
            HeroFxGraphV2EffectFamily.OminousPulse => maps.DepthRelief * 0.30 + maps.ShadowAnchor * 0.35 + maps.AtmosphereEmitter * 0.15 + maps.FusionConfidence * 0.20,
            HeroFxGraphV2EffectFamily.RevealPulse => maps.HighlightSeam * 0.35 + maps.Structure * 0.30 + maps.DepthRelief * 0.15 + maps.FusionConfidence * 0.20,
            HeroFxGraphV2EffectFamily.AttentionSweep => maps.Structure * 0.30 + maps.TemporalStability * 0.25 + maps.HighlightSeam * 0.15 + maps.FusionConfidence * 0.30,
            HeroFxGraphV2EffectFamily.DustBurst => maps.AtmosphereEmitter * 0.40 + maps.DepthRelief * 0.25 + maps.Structure * 0.15 + maps.FusionConfidence * 0.20,
            _ => maps.FusionConfidence * 0.50 + maps.MapConfidence * 0.50
        };
        support -= maps.MaskVisibleRisk * 0.10;
        // A NaN from the map values becomes 0 support rather than passing through the clamp.
        return Math.Clamp(double.IsFinite(support) ? support : 0d, 0d, 1d);
    }
}

using System;
using System.IO;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// The HeroFX Pro products: the six local hero families and the four ambient looks.
/// </summary>
internal enum HeroFxProProductFamily
{
    Unknown,
    PowerSurge,
    UnstableLight,
    OminousPulse,
    RevealPulse,
    AttentionSweep,
    DustBurst,
    AmbientDust,
    HeatHaze,
    FrostLens,
    DirectionalWind
}

/// <summary>
/// What a HeroFX Pro product needs from the material layer.
/// </summary>
internal sealed class HeroFxProProductContract
{
    public HeroFxProProductContract(HeroFxProProductFamily family, HeroFxGraphV2EffectFamily graphFamily, bool needsTextureAtlas, bool needsSupportMaps)
    {
        Family = family;
        GraphFamily = graphFamily;
        NeedsTextureAtlas = needsTextureAtlas;
        NeedsSupportMaps = needsSupportMaps;
    }

    public HeroFxProProductFamily Family { get; }
    public HeroFxGraphV2EffectFamily GraphFamily { get; }
    public bool NeedsTextureAtlas { get; }
    public bool NeedsSupportMaps { get; }
}

internal static class HeroFxProContractCatalog
{
    /// <summary>
    /// Ambient looks are named by their effect id; local effects take the graph family. Products
    /// with grain, flecks or frost texture need the material atlas; every known product reads the
    /// support maps.
    /// </summary>
    public static HeroFxProProductContract Resolve(string? effectId, HeroFxGraphV2EffectFamily family)
    {
        var id = effectId ?? string.Empty;
        var product =
            Has(id, "Ambient.Dust") ? HeroFxProProductFamily.AmbientDust :
            Has(id, "HeatHaze") ? HeroFxProProductFamily.HeatHaze :
            Has(id, "FrostLens") ? HeroFxProProductFamily.FrostLens :
            Has(id, "Ambient.Wind") || Has(id, "DirectionalWind") ? HeroFxProProductFamily.DirectionalWind :
            family switch
            {
                HeroFxGraphV2EffectFamily.PowerSurge => HeroFxProProductFamily.PowerSurge,
                HeroFxGraphV2EffectFamily.UnstableLight => HeroFxProProductFamily.UnstableLight,
                HeroFxGraphV2EffectFamily.OminousPulse => HeroFxProProductFamily.OminousPulse,
                HeroFxGraphV2EffectFamily.RevealPulse => HeroFxProProductFamily.RevealPulse,
                HeroFxGraphV2EffectFamily.AttentionSweep => HeroFxProProductFamily.AttentionSweep,
                HeroFxGraphV2EffectFamily.DustBurst => HeroFxProProductFamily.DustBurst,
                _ => HeroFxProProductFamily.Unknown
            };
        bool atlas = product is HeroFxProProductFamily.PowerSurge or HeroFxProProductFamily.UnstableLight or HeroFxProProductFamily.DustBurst
            or HeroFxProProductFamily.AmbientDust or HeroFxProProductFamily.FrostLens or HeroFxProProductFamily.DirectionalWind;
        return new HeroFxProProductContract(product, family, atlas, product != HeroFxProProductFamily.Unknown);
    }

    private static bool Has(string value, string token) => value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
}

/// <summary>
/// Finds the HeroFX runtime master material atlas shipped next to the program.
/// </summary>
internal static class HeroFxProAssetRuntimeResolver
{
    public const string MasterAtlasRelativePath = "Assets/HeroFx/herofx_master_atlas.png";

    /// <summary>
    /// The atlas path when the file is there, otherwise null, so no binding refers to a file
    /// that cannot be loaded.
    /// </summary>
    public static string? ResolveRuntimeMasterAtlasPath()
    {
        var path = Path.Combine(AppContext.BaseDirectory, MasterAtlasRelativePath.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(path) ? path : null;
    }
}

using System;
using System.Globalization;
using RalmeDor.App.Effects.Gpu.D3D11;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// The support maps of one frame packed as GPU textures: depth hint (relief, shadow anchor,
/// highlight seam), packed support (structure, energy path, material, atmosphere) and protection
/// (the analysis scope, where the effect may act).
/// </summary>
internal sealed class HeroFxProSupportMapTextureSet
{
    private HeroFxProSupportMapTextureSet(MaterialTextureRef? depthHint, MaterialTextureRef? supportPacked, MaterialTextureRef? protection, float confidence, string diagnosticHash)
    {
        DepthHint = depthHint;
        SupportPacked = supportPacked;
        Protection = protection;
        Confidence = confidence;
        DiagnosticHash = diagnosticHash;
    }

    public MaterialTextureRef? DepthHint { get; }
    public MaterialTextureRef? SupportPacked { get; }
    public MaterialTextureRef? Protection { get; }
    public float Confidence { get; }
    public string DiagnosticHash { get; }

    /// <summary>
    /// A bundle without real pixel maps gives a set with no textures and zero confidence.
    /// </summary>
    public static HeroFxProSupportMapTextureSet FromBundle(HeroFxGraphV2SupportMapBundle bundle, string? effectId)
    {
        var summary = bundle.ToSummary();
        var culture = CultureInfo.InvariantCulture;
        string hash = ((long)HeroFxGraphV2SupportBundleSnapshot.StableHash(string.Join("|",
            "herofx-pro-maps",
            effectId ?? string.Empty,
            bundle.EventId,
            bundle.TargetHash,
            bundle.TargetRevision.ToString(culture),
            bundle.Width.ToString(culture),
            bundle.Height.ToString(culture),
            summary.FusionConfidence.ToString("0.0000", culture),
            summary.MaskVisibleRisk.ToString("0.0000", culture)))).ToString("X8", culture);
        if (!bundle.HasRealPixelMaps || bundle.Width == 0 || bundle.Height == 0)
        {
            return new HeroFxProSupportMapTextureSet(null, null, null, 0f, hash);
        }

        var inside = bundle.ScopeMask();
        int size = bundle.Width * bundle.Height;
        var depth = new byte[size * 4];
        var support = new byte[size * 4];
        var protection = new byte[size * 4];
        for (int i = 0; i < size; i++)
        {
            int o = i * 4;
            depth[o] = ToByte(bundle.DepthRelief[i]);
            depth[o + 1] = ToByte(bundle.ShadowAnchor[i]);
            depth[o + 2] = ToByte(bundle.HighlightSeam[i]);
            depth[o + 3] = 255;
            support[o] = ToByte(bundle.Structure[i]);
            support[o + 1] = ToByte(bundle.EnergyPath[i]);
            support[o + 2] = ToByte(bundle.MaterialReaction[i]);
            support[o + 3] = ToByte(bundle.AtmosphereEmitter[i]);
            byte mask = inside[i] ? (byte)255 : (byte)0;
            protection[o] = protection[o + 1] = protection[o + 2] = protection[o + 3] = mask;
        }

        return new HeroFxProSupportMapTextureSet(
            MaterialTextureRef.FromRgba("HeroFx.DepthHint", depth, bundle.Width, bundle.Height, false, "HeroFX depth hint", "depth:" + hash),
            MaterialTextureRef.FromRgba("HeroFx.SupportPacked", support, bundle.Width, bundle.Height, false, "HeroFX support maps", "support:" + hash),
            MaterialTextureRef.FromRgba("HeroFx.Protection", protection, bundle.Width, bundle.Height, false, "HeroFX protection", "protection:" + hash),
            bundle.MapConfidence,
            hash);
    }

    private static byte ToByte(float value) => (byte)Math.Clamp((int)Math.Round(value * 255f), 0, 255);
}

/// <summary>
/// Builds (or takes from the cache) the support maps of a still image and packs them as textures.
/// </summary>
internal sealed class HeroFxProSupportMapTextureCoordinator
{
    private readonly HeroFxGraphV2ImageRuntimeCoordinator _images;

    public HeroFxProSupportMapTextureCoordinator(HeroFxGraphV2SupportMapCache? cache, HeroFxGraphV2ImageRuntimeCoordinator? images)
    {
        _images = images ?? new HeroFxGraphV2ImageRuntimeCoordinator(cache);
    }

    public HeroFxProSupportMapTextureSet ResolveForImage(byte[] rgba, int width, int height, HeroFxGraphV2TargetScope scope, string eventId, string targetHash, int targetRevision, string? effectId)
        => HeroFxProSupportMapTextureSet.FromBundle(_images.Resolve(rgba, width, height, scope, eventId, targetHash, targetRevision), effectId);

    /// <summary>
    /// A video frame's maps are cached per refresh window of its continuity plan, so they are
    /// rebuilt from the current frame once per window and reused by the frames inside it.
    /// </summary>
    public HeroFxProSupportMapTextureSet ResolveForVideoFrame(byte[] rgba, int width, int height, HeroFxGraphV2TargetScope scope, string eventId, string targetHash, int targetRevision, string? effectId, AmbientVideoContinuityPlan continuity)
        => ResolveForImage(rgba, width, height, scope, eventId, targetHash + "|" + continuity?.ContinuityKey, targetRevision, effectId);
}

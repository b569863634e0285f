/*
 * Holds the resolved settings for one ambient layer: identity strings, densities for the far, mid,
 * near and lens layers, motion and styling amounts, a seed and a payload hash. All settings are
 * init-only, so a built payload is fixed, and two flags derived from the densities report whether
 * a world or lens layer is present. A shared Empty instance marks the absence of any payload.
 */
namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorAmbientLayerPayload
{
    /// <summary>
    /// These defaults apply unless an object initializer sets the properties.
    /// </summary>
    public string SchemaVersion { get; init; } = "sd-ambient-truth-v1";
    public string LayerModelVersion { get; init; } = "AmbientLayerPayload.V1";
    public string PayloadHash { get; init; } = string.Empty;
    public string EffectId { get; init; } = string.Empty;
    public string MaterialProfileId { get; init; } = string.Empty;
    public string StylePresetId { get; init; } = string.Empty;
    public string VariantId { get; init; } = string.Empty;
    public double Strength { get; init; }
    public double FarDensity { get; init; }
    public double MidDensity { get; init; }
    public double NearDensity { get; init; }
    public double LensDensity { get; init; }
    public double Direction01 { get; init; }
    public double WorldSpeed { get; init; }
    public double LensSpeed { get; init; }
    public double TextureAmount { get; init; }
    public double DepthAmount { get; init; }
    public double LayerBalance { get; init; }
    public double CaptionSuppression { get; init; }
    public double SubjectProtection { get; init; }
    public double Turbulence { get; init; }
    public double ShadowAmount { get; init; }
    public double WorldDrift { get; init; }
    public double Seed { get; init; }
    /// <summary>
    /// A density must exceed 0.001 to count, so exactly 0.001 means the layer is absent.
    /// </summary>
    public bool HasWorldLayer => FarDensity > 0.001 || MidDensity > 0.001 || NearDensity > 0.001;
    public bool HasLensLayer => LensDensity > 0.001;

    /// <summary>
    /// Every number stays at 0, so both layer flags are false; only the hash and the model version
    /// string mark this instance as empty.
    /// </summary>
    public static SceneDirectorAmbientLayerPayload Empty { get; } = new()
    {
        PayloadHash = "ambient-layer:none",
        LayerModelVersion = "AmbientLayerPayload.V1.Empty",
    };
}

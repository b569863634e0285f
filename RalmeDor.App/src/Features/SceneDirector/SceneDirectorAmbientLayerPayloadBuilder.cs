using System.Globalization;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Turns an ambient event's parameters into its layer payload (far, mid and near world layers
/// plus a lens layer) and writes the payload back as "ambient*" parameters, so preview, bake and
/// final render all read the same layer values.
/// </summary>
internal static class SceneDirectorAmbientLayerPayloadBuilder
{
    /// <summary>
    /// The event's own Intensity/Amount and Seed win; the given strength and seed are used only
    /// when the event has none.
    /// </summary>
    public static SceneDirectorAmbientLayerPayload Build(
        string? effectId,
        IReadOnlyDictionary<string, double>? numeric,
        string? materialProfileId,
        string? stylePresetId,
        string? variantId,
        double strength,
        double seed)
    {
        // Keys are matched with the caller's dictionary comparer; only a null dictionary gets the
        // case-insensitive empty one, which makes every value its default.
        numeric ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Intensity wins over Amount, which wins over Strength; the given strength counts only
        // when none of them holds a finite value.
        double resolvedStrength = Read01(numeric, Clamp01(strength), "Intensity", "Amount", "Strength");
        double density = Read01(numeric, 0.5, "Density", "Particles", "Crystals", "Shimmer", "Haze");
        double depth = Read01(numeric, 0.5, "Depth", "DepthLayering", "sdDepthAmount");
        double balance = Read01(numeric, 0.5, "LayerBalance");
        double foreground = Read01(numeric, 0.2, "Foreground");
        double speed = Read01(numeric, 0.35, "Speed", "WindSpeed");

        // Depth scales the far layer between 35% and 100% of density. With density 0.5, depth 0.5,
        // balance 0.5 and the 0.2 foreground default: far 0.3375, mid 0.3625, near 0.1.
        double far = Clamp01(density * (0.35 + depth * 0.65));
        double mid = Clamp01(density * (0.45 + balance * 0.55));
        double near = Clamp01(density * foreground);
        double lens = Read01(numeric, 0.1, "LensAmount", "Lens", "LensDust", "LensDebris", "sdLensAmount");
        // Seed, then sdMaterialSeed, then the given seed. Unlike every other value, the seed is
        // taken as stored and is not clamped to 0..1.
        double resolvedSeed = numeric.TryGetValue("Seed", out var s) ? s
            : numeric.TryGetValue("sdMaterialSeed", out var ms) ? ms
            : seed;

        var payload = new SceneDirectorAmbientLayerPayload
        {
            EffectId = effectId ?? string.Empty,
            MaterialProfileId = materialProfileId ?? string.Empty,
            StylePresetId = stylePresetId ?? string.Empty,
            VariantId = variantId ?? string.Empty,
            Strength = resolvedStrength,
            FarDensity = far,
            MidDensity = mid,
            NearDensity = near,
            LensDensity = lens,
            Direction01 = Read01(numeric, 0.5, "Direction", "sdDirection01", "direction"),
            WorldSpeed = speed,
            LensSpeed = Clamp01(speed * 0.5),
            TextureAmount = Read01(numeric, 0.5, "TextureAmount", "sdTextureAmount", "Texture"),
            DepthAmount = depth,
            LayerBalance = balance,
            CaptionSuppression = Read01(numeric, 0.5, "CaptionSafety", "CaptionSafe", "sdCaptionSuppression"),
            SubjectProtection = Read01(numeric, 0.5, "SubjectProtection", "ProtectSubject", "FaceProtection", "sdFaceProtection"),
            Turbulence = Read01(numeric, 0.5, "Turbulence"),
            ShadowAmount = Read01(numeric, 0.0, "ShadowAmount"),
            WorldDrift = Read01(numeric, 0.5, "Drift", "WorldDrift"),
            Seed = resolvedSeed
        };

        // The hash covers LayerModelVersion and every payload value, so changing any input or the
        // model version gives a new hash. A field added to the payload must be added here and to
        // the copy below.
        string hash = SceneDirectorAmbientPlanHash.Build(
            "AmbientLayerPayload",
            payload.LayerModelVersion,
            payload.EffectId,
            payload.MaterialProfileId,
            payload.StylePresetId,
            payload.VariantId,
            payload.Strength,
            payload.FarDensity,
            payload.MidDensity,
            payload.NearDensity,
            payload.LensDensity,
            payload.Direction01,
            payload.WorldSpeed,
            payload.LensSpeed,
            payload.TextureAmount,
            payload.DepthAmount,
            payload.LayerBalance,
            payload.CaptionSuppression,
            payload.SubjectProtection,
            payload.Turbulence,
            payload.ShadowAmount,
            payload.WorldDrift,
            payload.Seed);

        // The returned payload repeats every field with the hash added; a field missing here is
        // silently reset to its default.
        return new SceneDirectorAmbientLayerPayload
        {
            PayloadHash = hash,
            EffectId = payload.EffectId,
            MaterialProfileId = payload.MaterialProfileId,
            StylePresetId = payload.StylePresetId,
            VariantId = payload.VariantId,
            Strength = payload.Strength,
            FarDensity = payload.FarDensity,
            MidDensity = payload.MidDensity,
            NearDensity = payload.NearDensity,
            LensDensity = payload.LensDensity,
            Direction01 = payload.Direction01,
            WorldSpeed = payload.WorldSpeed,
            LensSpeed = payload.LensSpeed,
            TextureAmount = payload.TextureAmount,
            DepthAmount = payload.DepthAmount,
            LayerBalance = payload.LayerBalance,
            CaptionSuppression = payload.CaptionSuppression,
            SubjectProtection = payload.SubjectProtection,
            Turbulence = payload.Turbulence,
            ShadowAmount = payload.ShadowAmount,
            WorldDrift = payload.WorldDrift,
            Seed = payload.Seed
        };
    }

    public static void StampNumericParams(IDictionary<string, double>? values, SceneDirectorAmbientLayerPayload? payload)
    {
        if (values == null || payload == null)
        {
            return;
        }

        values["ambientStrength"] = payload.Strength;
        values["ambientFarDensity"] = payload.FarDensity;
        values["ambientMidDensity"] = payload.MidDensity;
        values["ambientNearDensity"] = payload.NearDensity;
        values["ambientLensDensity"] = payload.LensDensity;
        values["ambientDirection01"] = payload.Direction01;
        values["ambientWorldSpeed"] = payload.WorldSpeed;
        values["ambientLensSpeed"] = payload.LensSpeed;
        values["ambientTextureAmount"] = payload.TextureAmount;
        values["ambientDepthAmount"] = payload.DepthAmount;
        values["ambientLayerBalance"] = payload.LayerBalance;
        values["ambientCaptionSuppression"] = payload.CaptionSuppression;
        values["ambientSubjectProtection"] = payload.SubjectProtection;
        values["ambientTurbulence"] = payload.Turbulence;
        values["ambientShadowAmount"] = payload.ShadowAmount;
        values["ambientWorldDrift"] = payload.WorldDrift;
        values["ambientSeed"] = payload.Seed;
        values["ambientHasWorldLayer"] = payload.HasWorldLayer ? 1.0 : 0.0;
        values["ambientHasLensLayer"] = payload.HasLensLayer ? 1.0 : 0.0;
        // Both parameter names carry the same number.
        double hash = HashToDouble(payload.PayloadHash);
        values["ambientLayerPayloadHash"] = hash;
        values["sdAmbientLayerPayloadHash"] = hash;
    }

    public static void StampStringParams(IDictionary<string, string>? values, SceneDirectorAmbientLayerPayload? payload)
    {
        if (values == null || payload == null)
        {
            return;
        }

        values["AmbientLayerPayloadHash"] = payload.PayloadHash;
        values["AmbientLayerModel"] = payload.LayerModelVersion;
        values["sdMaterialProfileId"] = payload.MaterialProfileId;
        values["sdStylePresetId"] = payload.StylePresetId;
        values["sdVariantId"] = payload.VariantId;
    }

    /// <summary>
    /// The low 32 bits of the hex hash, so it fits a numeric parameter without losing precision.
    /// </summary>
    private static double HashToDouble(string? hash)
    {
        // Only the last 8 hex digits are read: a hash ending in "0000ffff" gives 65535. Blank,
        // shorter or non-hex hashes give 0.
        if (string.IsNullOrWhiteSpace(hash) || hash.Length < 8 ||
            !uint.TryParse(hash[^8..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint low))
        {
            return 0.0;
        }

        return low;
    }

    /// <summary>
    /// Keys are tried in order, and a non-finite value falls through to the next key rather than
    /// ending the search.
    /// </summary>
    private static double Read01(IReadOnlyDictionary<string, double> values, double fallback, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (values.TryGetValue(key, out var value) && double.IsFinite(value))
            {
                return Clamp01(value);
            }
        }

        return Clamp01(fallback);
    }

    /// <summary>
    /// NaN and infinities become 0, not the caller's fallback.
    /// </summary>
    private static double Clamp01(double value) => double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;
}

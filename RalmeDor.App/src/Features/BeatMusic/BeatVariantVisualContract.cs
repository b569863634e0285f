using System.Globalization;
using RalmeDor.App.Features.BeatMusic.BeatFxPro;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Visual contract of the four director variants: each variant keeps its own look (HYPE punches,
/// CLEAN keeps flashes low, GROOVE follows the body, DARK leans on shadows), stamped on chips,
/// beat events and the projected local events, and logged along the chain.
/// </summary>
internal static class BeatVariantVisualContract
{
    private static Serilog.ILogger Log => Serilog.Log.ForContext(typeof(BeatVariantVisualContract));

    /// <summary>Stamps a director chip with its variant look: capped intensity, bounded length and a contract tag.</summary>
    public static BeatMusicEffectChip StampChipStyle(
        BeatMusicEffectChip chip,
        string? variantName,
        string family,
        string target,
        bool combo,
        double durationSeconds,
        string salt)
    {
        var variant = BeatMusicVariantStrategy.Normalize(variantName ?? string.Empty);
        var ceiling = ResolveIntensityCeiling(variant) * (combo ? 1.08 : 1.0);
        // The chip may not run past the end of the short.
        var room = Math.Max(0.06, durationSeconds - Math.Max(0, chip.TimeSeconds));
        return chip with
        {
            Intensity = Math.Round(Math.Clamp(chip.Intensity, 0.05, ceiling), 3),
            DurationSeconds = Math.Round(Math.Clamp(chip.DurationSeconds, 0.06, room), 3),
            UserSourceVariant = string.IsNullOrWhiteSpace(chip.UserSourceVariant) ? variant : chip.UserSourceVariant,
            Reason = AppendTag(chip.Reason, $"VariantVisualContract variant={variant}; family={family}; target={target}; combo={combo}; salt={salt}")
        };
    }

    /// <summary>
    /// Holds a director variant event's amounts to its variant's look; user-placed events, and
    /// events the caller does not protect, keep what they have.
    /// </summary>
    public static BeatFxProEvent ApplyToEvent(BeatFxProEvent beatEvent, BeatMusicEffectChip chip, bool protectContract)
    {
        if (!protectContract || beatEvent.IsUserOwned)
        {
            return beatEvent;
        }

        return ApplyVariantLook(beatEvent, string.IsNullOrWhiteSpace(chip?.UserSourceVariant) ? beatEvent.VariantStyle : chip.UserSourceVariant);
    }

    private static BeatFxProEvent ApplyVariantLook(BeatFxProEvent beatEvent, string? style)
    {
        var variant = ResolveVariant(style);
        var flashCap = variant switch
        {
            "Variant B" => 0.22,
            "Variant D" => 0.30,
            _ => 0.60
        };
        var vignetteFloor = variant == "Variant D" ? 0.18 : 0.0;
        return beatEvent with
        {
            FlashAmount = Math.Clamp(beatEvent.FlashAmount, 0, flashCap),
            ChromaticAmount = Math.Clamp(beatEvent.ChromaticAmount, 0, variant == "Variant B" ? 0.12 : 0.60),
            VignettePulse = Math.Clamp(Math.Max(beatEvent.VignettePulse, vignetteFloor), 0, 1),
            ShakeAmount = Math.Clamp(beatEvent.ShakeAmount, 0, variant == "Variant B" ? 0.35 : 1.0)
        };
    }

    /// <summary>
    /// A pose glow placed by the director on a HYPE variant turns into a soft blob over the
    /// dancer, so it is dropped there.
    /// </summary>
    public static bool ShouldSuppressPoseGlowBlob(BeatFxProEvent beatEvent)
    {
        if (beatEvent is null || beatEvent.IsUserOwned)
        {
            return false;
        }

        var isPoseGlow = Contains(beatEvent.DisplayName, "Pose Glow") || Contains(beatEvent.EffectId, "PoseGlow") || Contains(beatEvent.Family, "PoseGlow");
        return isPoseGlow && ResolveVariant(beatEvent.VariantStyle) == "Variant A";
    }

    /// <summary>Writes the variant look onto a projected local event.</summary>
    public static void ApplyToLocalEvent(SceneDirectorLocalEffectEvent localEvent, BeatFxProEvent beatEvent, bool isDirectorSceneWideBeatFx)
    {
        if (localEvent is null || beatEvent is null)
        {
            return;
        }

        var contracted = ApplyVariantLook(beatEvent, beatEvent.VariantStyle);
        var variant = ResolveVariant(beatEvent.VariantStyle);
        localEvent.NumericParams["BeatFxFlash"] = contracted.FlashAmount;
        localEvent.NumericParams["BeatFxChromatic"] = contracted.ChromaticAmount;
        localEvent.NumericParams["BeatFxVignette"] = contracted.VignettePulse;
        localEvent.NumericParams["BeatFxShake"] = contracted.ShakeAmount;
        localEvent.NumericParams["BeatVariantSceneWide"] = isDirectorSceneWideBeatFx ? 1d : 0d;
        localEvent.StringParams["BeatVariantContract"] = variant;
    }

    public static void LogVisualRotationContract(
        IEnumerable<BeatFxProEvent> projectionEvents,
        IEnumerable<SceneDirectorLocalEffectEvent> localEvents,
        double durationSeconds)
    {
        var events = projectionEvents?.ToList() ?? new List<BeatFxProEvent>();
        var locals = localEvents?.ToList() ?? new List<SceneDirectorLocalEffectEvent>();
        var families = events.Select(x => x.Family).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The longest run of the same family back to back shows whether the rotation holds.
        var longestRun = 0;
        var run = 0;
        string? last = null;
        foreach (var family in events.OrderBy(x => x.PeakTimeSeconds).Select(x => x.Family))
        {
            run = string.Equals(family, last, StringComparison.OrdinalIgnoreCase) ? run + 1 : 1;
            longestRun = Math.Max(longestRun, run);
            last = family;
        }

        Log.Information(
            "[BEAT_VARIANT_VISUAL_ROTATION_CONTRACT] Events={Events} Locals={Locals} Families={Families} LongestSameFamilyRun={Run} PerSecond={PerSecond}",
            events.Count,
            locals.Count,
            string.Join(",", families),
            longestRun,
            (locals.Count / Math.Max(1, durationSeconds)).ToString("0.00", CultureInfo.InvariantCulture));
    }

    public static void LogFullChainTruthContract(
        IEnumerable<BeatFxProEvent> beatEvents,
        IEnumerable<BeatFxProEvent> projectionEvents,
        IEnumerable<SceneDirectorLocalEffectEvent> localEvents,
        double durationSeconds)
    {
        var built = beatEvents?.Count() ?? 0;
        var selected = projectionEvents?.Count() ?? 0;
        var locals = localEvents?.ToList() ?? new List<SceneDirectorLocalEffectEvent>();
        var outside = locals.Count(x => x.StartTimeSeconds < 0 || x.EndTimeSeconds > durationSeconds + 0.05);
        Log.Information(
            "[BEAT_VARIANT_FULL_CHAIN_TRUTH] Built={Built} Selected={Selected} Projected={Projected} DroppedBeforeProjection={Dropped} OutsideTimeline={Outside} Duration={Duration:0.000}",
            built,
            selected,
            locals.Count,
            Math.Max(0, selected - locals.Count),
            outside,
            durationSeconds);
    }

    /// <summary>
    /// A layer that the scene director put on a carrier as a visual: a "VS|SD." effect, or one
    /// flagged as visual owner or carrier bridge. Empty and pass-through layers never count.
    /// </summary>
    public static bool IsDirectorVisualLayer(VideoStoryEffectLayer? layer)
    {
        if (layer is null || string.IsNullOrWhiteSpace(layer.EffectId) || VideoStoryEffectCatalog.IsPassThrough(layer.EffectId))
        {
            return false;
        }

        return layer.EffectId.StartsWith("VS|SD.", StringComparison.OrdinalIgnoreCase)
            || (layer.EffectParams != null && layer.EffectParams.TryGetValue("sceneDirectorVisualOwner", out var owner) && owner >= 0.5)
            || (layer.EffectParams != null && layer.EffectParams.TryGetValue("sceneDirectorLayerCarrierBridge", out var bridge) && bridge >= 0.5);
    }

    /// <summary>
    /// Owner of a stack that mixes several director families: the neutral owner, so the carrier
    /// does not take the first layer's look while every layer still renders its own effect.
    /// Without a neutral owner the effect most layers share owns the stack.
    /// </summary>
    public static string? ResolveNeutralStackOwner(IReadOnlyList<VideoStoryEffectLayer> layers, string? neutralOwnerEffectId)
    {
        if (!string.IsNullOrWhiteSpace(neutralOwnerEffectId))
        {
            return neutralOwnerEffectId;
        }

        return layers?
            .Where(IsDirectorVisualLayer)
            .GroupBy(x => x.EffectId, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(x => x.Count())
            .Select(x => x.Key)
            .FirstOrDefault();
    }

    private static double ResolveIntensityCeiling(string variant) => variant switch
    {
        "Variant A" => 1.35,
        "Variant B" => 0.95,
        "Variant D" => 1.20,
        _ => 1.15
    };

    /// <summary>Accepts a variant name or its recipe (Hype, Glow, Bounce, Night).</summary>
    private static string ResolveVariant(string? style)
    {
        var value = style ?? string.Empty;
        if (value.StartsWith("Variant", StringComparison.OrdinalIgnoreCase)) return BeatMusicVariantStrategy.Normalize(value);
        if (value.Equals("Hype", StringComparison.OrdinalIgnoreCase)) return "Variant A";
        if (value.Equals("Glow", StringComparison.OrdinalIgnoreCase) || value.Equals("Clean", StringComparison.OrdinalIgnoreCase)) return "Variant B";
        if (value.Equals("Night", StringComparison.OrdinalIgnoreCase) || value.Equals("Dark", StringComparison.OrdinalIgnoreCase)) return "Variant D";
        return "Variant C";
    }

    private static bool Contains(string? value, string part) => value?.Contains(part, StringComparison.OrdinalIgnoreCase) == true;

    private static string AppendTag(string? source, string tag)
        => string.IsNullOrWhiteSpace(source) ? tag : $"{source.TrimEnd('.', ';', ' ')}; {tag}";
}

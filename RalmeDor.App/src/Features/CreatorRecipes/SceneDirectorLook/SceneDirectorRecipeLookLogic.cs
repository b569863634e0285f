using System.Globalization;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneUnderstanding.Semantic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneUnderstanding;
using RalmeDor.Core.Obdemex.Vision;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

/// <summary>
/// Reads the support values an effect can lean on at one region from that region's evidence
/// (falling back to the full frame), and scores how well they suit an effect's role.
/// </summary>
internal static class SceneDirectorRecipeSupportBridge
{
    public static SceneDirectorRecipeSupportMapSummary Resolve(
        VisualEvidenceMap? evidence,
        VisualEvidenceRegion? region,
        SceneDirectorRecipeEffectCapability? capability,
        SceneSemanticProbeResult? semantic)
    {
        // The region's own snapshot wins over the full frame when both exist.
        var frame = region?.Snapshot ?? evidence?.FullFrame;
        // Without real evidence the result is an empty summary, even if a region snapshot exists.
        if (frame == null || evidence?.HasRealEvidence != true)
        {
            return new SceneDirectorRecipeSupportMapSummary();
        }

        var structure = Clamp01(frame.EdgeEnergy * 0.58 + frame.DetailDensity * 0.42);
        var shadow = Clamp01(frame.DarkPocketScore);
        var material = Clamp01(frame.ColorEnergy * 0.52 + frame.DetailDensity * 0.48);
        var energy = Clamp01(frame.BrightLineScore * 0.60 + frame.FlowScore * 0.40);
        // Highlight risk pulls this down, and the clamp stops it at 0.
        var highlight = Clamp01(frame.BrightLineScore * 0.50 + frame.LumaRange * 0.50 - frame.HighlightRisk * 0.30);
        var depth = Clamp01(frame.LumaRange * 0.50 + frame.DarkPocketScore * 0.50);
        var atmosphere = Clamp01(frame.FlowScore * 0.50 + frame.DarkPocketScore * 0.30 + (1.0 - frame.DetailDensity) * 0.20);
        var maskRisk = Clamp01(frame.HighlightRisk * 0.60 + (1.0 - frame.MaskCoverage) * 0.40);
        // evidence is non-null here, since HasRealEvidence returned true above. A null region
        // falls back to the frame's own confidence.
        var regionConfidence = region?.Confidence ?? evidence.FullFrame.Confidence;
        // For example, region 0.8, frame 0.6 and semantic 0.5 give 0.48 + 0.18 + 0.05 = 0.71.
        var confidence = Clamp01(regionConfidence * 0.60 + evidence.FullFrame.Confidence * 0.30 + (semantic?.Confidence ?? 0.0) * 0.10);

        var drivers = new (string Name, double Value)[]
        {
            ("Structure", structure),
            ("ShadowAnchor", shadow),
            ("MaterialReaction", material),
            ("EnergyPath", energy),
            ("HighlightSeam", highlight),
            ("DepthRelief", depth),
            ("AtmosphereEmitter", atmosphere)
        };

        return new SceneDirectorRecipeSupportMapSummary
        {
            Confidence = confidence,
            PrimaryDriver = drivers.OrderByDescending(x => x.Value).First().Name,
            MaskVisibleRisk = maskRisk,
            Structure = structure,
            ShadowAnchor = shadow,
            MaterialReaction = material,
            EnergyPath = energy,
            HighlightSeam = highlight,
            DepthRelief = depth,
            AtmosphereEmitter = atmosphere
        };
    }

    /// <summary>
    /// 0..1: the support values the role needs, weighed by how far the maps can be trusted. No
    /// capability or no support gives 0.
    /// </summary>
    public static double ScoreRoleSupport(SceneDirectorRecipeEffectCapability? capability, SceneDirectorRecipeSupportMapSummary? support)
    {
        if (capability == null || support == null)
        {
            return 0.0;
        }

        var fit = capability.Role switch
        {
            SceneDirectorRecipeEffectRole.Energy => support.EnergyPath * 0.60 + support.HighlightSeam * 0.40,
            SceneDirectorRecipeEffectRole.LocalLight => support.MaterialReaction * 0.50 + support.HighlightSeam * 0.50,
            SceneDirectorRecipeEffectRole.Atmosphere => support.DepthRelief * 0.50 + support.ShadowAnchor * 0.50,
            SceneDirectorRecipeEffectRole.Dust => support.AtmosphereEmitter * 0.60 + support.Structure * 0.40,
            SceneDirectorRecipeEffectRole.Reveal => support.Structure * 0.50 + support.HighlightSeam * 0.50,
            SceneDirectorRecipeEffectRole.Attention => support.Structure * 0.40 + support.EnergyPath * 0.30 + (1.0 - support.MaskVisibleRisk) * 0.30,
            SceneDirectorRecipeEffectRole.Texture => support.MaterialReaction * 0.60 + support.Structure * 0.40,
            _ => 0.0
        };
        // Confidence scales the fit between half and full. For example, fit 0.6 at confidence 0.4
        // gives 0.6 x 0.7 = 0.42.
        return Clamp01(fit * (0.50 + support.Confidence * 0.50));
    }

    /// <summary>
    /// Math.Clamp passes NaN through unchanged, so NaN is mapped to 0 first.
    /// </summary>
    private static double Clamp01(double value)
        => double.IsNaN(value) ? 0.0 : Math.Clamp(value, 0.0, 1.0);
}

/// <summary>
/// Semantic scores for one node: the node's image and visual evidence, with the recipe key as
/// the text hint (its theme words such as "dark", "creature" or "space").
/// </summary>
internal sealed class SceneDirectorRecipeSemanticResolver
{
    private readonly LocalSemanticSceneProbe _probe = new();

    public SceneSemanticProbeResult Resolve(
        SceneDirectorBasePreviewNodeTiming node,
        int nodeIndex,
        VisualEvidenceMap? evidence,
        string? recipeKey)
    {
        // Underscores become spaces so a key like "dark_creature" reaches the probe as separate
        // words.
        var hint = (recipeKey ?? string.Empty).Replace('_', ' ');
        return _probe.AnalyzeStillImage(node?.SourcePath ?? string.Empty, nodeIndex, evidence, hint);
    }
}

/// <summary>
/// Plans how a recipe effect sits in its image: the shader application contract for the effect
/// and target, and the time range inside its node. Ambient effects fill the whole node.
/// </summary>
internal static class SceneDirectorEffectRecipePlanner
{
    public static SceneDirectorEffectLayerRecipe Plan(
        string recipeKey,
        SceneDirectorRecipeLookStrength strength,
        string effectId,
        SceneDirectorTargetKind targetKind,
        double x,
        double y,
        double width,
        double height,
        double radius,
        double nodeStartSeconds,
        double nodeEndSeconds,
        double startSeconds,
        double endSeconds,
        string? imageSourcePath)
    {
        var contract = SceneDirectorEffectApplicationContractResolver.Resolve(
            effectId ?? string.Empty,
            new Dictionary<string, double>(),
            (int)targetKind,
            (float)width,
            (float)height,
            (float)radius);
        // Ambient effects ignore the requested times and cover the whole node.
        var fullNode = SceneDirectorEffectIds.IsSceneDirectorAmbient(effectId);
        // nodeEnd is never below nodeStart, because Math.Clamp throws when min exceeds max.
        var nodeEnd = Math.Max(nodeStartSeconds, nodeEndSeconds);
        var start = fullNode ? nodeStartSeconds : Math.Clamp(startSeconds, nodeStartSeconds, nodeEnd);
        var end = fullNode ? nodeEnd : Math.Clamp(endSeconds, start, nodeEnd);
        // An empty range is widened to 50 ms, which can reach past the node end; a 2..2 node gives
        // 2..2.05.
        if (end <= start)
        {
            end = start + 0.05;
        }

        return new SceneDirectorEffectLayerRecipe
        {
            Region = string.Create(CultureInfo.InvariantCulture, $"{targetKind}:{x:0.000},{y:0.000},{width:0.000}x{height:0.000},r{radius:0.000}"),
            Features = $"{contract.IntegrationProfile}|{contract.SourceProfile}|{contract.RiskProfile}",
            Anchor = contract.AnchorMode,
            Intent = contract.Intent,
            IntegrationProfile = contract.IntegrationProfile,
            SourceProfile = contract.SourceProfile,
            RiskProfile = contract.RiskProfile,
            ApplicationMode = fullNode ? "FullFrameAtmosphere" : "TargetLocal",
            LayerPlan = $"{recipeKey}:{strength}:{contract.Intent}",
            PreferFullNodeDuration = fullNode,
            PlannedStartSeconds = start,
            PlannedEndSeconds = end,
            FeatureResponse = contract.FeatureResponse,
            LightInfluence = contract.LightInfluence,
            ShadowInfluence = contract.ShadowInfluence,
            AtmosphereInfluence = contract.AtmosphereInfluence,
            DistortionInfluence = contract.DistortionInfluence,
            HighlightTame = contract.HighlightTame,
            CaptionAvoidance = contract.CaptionAvoidance,
            LocalityLimit = contract.LocalityLimit,
            TemporalStability = contract.TemporalStability,
            SecondaryX = x,
            SecondaryY = y,
            ImageSourcePath = imageSourcePath ?? string.Empty
        };
    }
}

/// <summary>
/// Writes a planned layer onto its event under the sd* keys the shader contract resolver reads,
/// so the render applies the effect the way the recipe planned it.
/// </summary>
internal static class SceneDirectorEffectRecipeMarker
{
    public static void ApplyTo(SceneDirectorLocalEffectEvent local, SceneDirectorEffectLayerRecipe? layer)
    {
        if (local == null || layer == null)
        {
            return;
        }

        // Keys already on the event are overwritten. Enum values are stored as their integer
        // codes.
        var values = local.NumericParams;
        values["sdApplicationContractVersion"] = SceneDirectorEffectApplicationContract.CurrentVersion;
        values["sdApplicationIntent"] = (int)layer.Intent;
        values["sdAnchorMode"] = (int)layer.Anchor;
        values["sdIntegrationProfile"] = (int)layer.IntegrationProfile;
        values["sdSourceProfile"] = (int)layer.SourceProfile;
        values["sdRiskProfile"] = (int)layer.RiskProfile;
        values["sdFeatureResponse"] = layer.FeatureResponse;
        values["sdLightInfluence"] = layer.LightInfluence;
        values["sdShadowInfluence"] = layer.ShadowInfluence;
        values["sdAtmosphereInfluence"] = layer.AtmosphereInfluence;
        values["sdDistortionInfluence"] = layer.DistortionInfluence;
        values["sdHighlightTame"] = layer.HighlightTame;
        values["sdCaptionAvoidance"] = layer.CaptionAvoidance;
        values["sdLocalityLimit"] = layer.LocalityLimit;
        values["sdTemporalStability"] = layer.TemporalStability;
        values["sdRecipeSecondaryX"] = layer.SecondaryX;
        values["sdRecipeSecondaryY"] = layer.SecondaryY;
        values["sdRecipePlannedStartSeconds"] = layer.PlannedStartSeconds;
        values["sdRecipePlannedEndSeconds"] = layer.PlannedEndSeconds;
        local.StringParams["sdRecipeRegion"] = layer.Region ?? string.Empty;
        local.StringParams["sdRecipeFeatures"] = layer.Features ?? string.Empty;
        local.StringParams["sdRecipeApplicationMode"] = layer.ApplicationMode ?? string.Empty;
        local.StringParams["sdRecipeLayerPlan"] = layer.LayerPlan ?? string.Empty;
        // A blank path leaves any earlier sdRecipeImageSourcePath in place.
        if (!string.IsNullOrWhiteSpace(layer.ImageSourcePath))
        {
            local.StringParams["sdRecipeImageSourcePath"] = layer.ImageSourcePath;
        }
    }
}

/// <summary>
/// Gives a recipe effect the recipe theme's color style. An event whose style the creator chose
/// keeps it.
/// </summary>
internal static class SceneDirectorRecipeStyleResolver
{
    public static void ApplyTo(
        SceneDirectorLocalEffectEvent local,
        CreatorRecipeDefinition recipe,
        SceneDirectorRecipeLookOptions options,
        SceneDirectorRecipeLookComposer.RecipeEffectMoment moment)
    {
        if (local == null || recipe == null)
        {
            return;
        }

        // A value of 0.5 or more marks a creator-chosen style, which the recipe leaves untouched.
        if (local.NumericParams.TryGetValue("sdStyleUserOverride", out var userOverride) && userOverride >= 0.5)
        {
            return;
        }

        var preset = SceneDirectorProEffectStyleCatalog.ResolveById(ResolveStyleId(recipe.Key));
        // The default preset gets strength 0 whatever the look strength.
        var strength = preset.IsDefault
            ? 0.0
            : (options?.Strength ?? SceneDirectorRecipeLookStrength.Balanced) switch
            {
                SceneDirectorRecipeLookStrength.Subtle => 0.56,
                SceneDirectorRecipeLookStrength.Bold => 0.92,
                _ => 0.74
            };
        local.NumericParams["sdStyleContractVersion"] = 1d;
        local.NumericParams["sdStylePresetCode"] = preset.Code;
        local.NumericParams["sdStyleStrength"] = strength;
        // Writing 0 here lets a later recipe pass restyle the event.
        local.NumericParams["sdStyleUserOverride"] = 0d;
        local.NumericParams["sdStyleRecipeCanOverwrite"] = 1d;
        local.StringParams["StylePresetId"] = preset.Id;
        local.StringParams["StylePresetLabel"] = preset.Label;
        local.StringParams["PrimaryColor"] = preset.PrimaryHex;
        local.StringParams["SecondaryColor"] = preset.SecondaryHex;
        local.StringParams["GlowColor"] = preset.GlowHex;
    }

    /// <summary>
    /// The keyword groups and their order match ResolveRecipeFit; keep them in step so effects
    /// chosen for a theme get that theme's style.
    /// </summary>
    private static string ResolveStyleId(string recipeKey)
    {
        var key = (recipeKey ?? string.Empty).Trim().ToLowerInvariant();
        if (key.Contains("dark") || key.Contains("creature")) return "void";
        if (key.Contains("top5") || key.Contains("comparison")) return "electricblue";
        if (key.Contains("history")) return "ember";
        if (key.Contains("science") || key.Contains("space")) return "plasma";
        return "story";
    }
}

/// <summary>
/// Turns a placed recipe effect into its HeroFX render job (material, style, variant, maps and
/// quality tier) and stamps the job onto the event.
/// </summary>
internal static class RecipeEffectJobResolver
{
    public static HeroFxEffectJob Resolve(
        CreatorRecipeDefinition recipe,
        SceneDirectorRecipeLookOptions options,
        SceneDirectorRecipeLookComposer.RecipeEffectMoment moment,
        SceneDirectorLocalEffectEvent local)
    {
        var effectId = local?.EffectId ?? moment?.EffectId ?? string.Empty;
        var family = HeroFxGraphV2Definitions.ResolveFamily(effectId);
        var contract = HeroFxProContractCatalog.Resolve(effectId, family);
        var intensity = Math.Clamp(moment?.Intensity ?? 0.0, 0.0, 1.0);
        // For example, intensity 0.7 is a Build beat; 0.85 and up is Peak, and below 0.55 is
        // Breath.
        var beatRole = intensity >= 0.85 ? "Peak" : intensity >= 0.55 ? "Build" : "Breath";
        var tier = (options?.Strength ?? SceneDirectorRecipeLookStrength.Balanced) switch
        {
            SceneDirectorRecipeLookStrength.Subtle => "RecipeSubtle",
            SceneDirectorRecipeLookStrength.Bold => "RecipeStrong",
            _ => "RecipeBalanced"
        };
        var density = new VisualDensityBudget { BeatRole = beatRole, QualityTier = tier };
        var material = AntiRepetitionMaterialPlanner.Resolve(recipe?.Key ?? string.Empty, moment!, contract, density);
        var maps = contract.NeedsSupportMaps ? new[] { "luma", "edge", "depth", "mask" } : Array.Empty<string>();
        var atlases = contract.NeedsTextureAtlas ? new[] { material.MaterialAtlasId } : Array.Empty<string>();
        // The moment's times win over the event's. A missing end falls back to start, which gives
        // zero duration.
        var start = moment?.StartSeconds ?? local?.StartTimeSeconds ?? 0.0;
        var end = moment?.EndSeconds ?? local?.EndTimeSeconds ?? start;

        HeroFxEffectJob Build(string planHash) => new()
        {
            JobId = $"{local?.EventId:N}:{material.AntiRepeatKey}",
            RecipeKey = recipe?.Key ?? string.Empty,
            EventId = local?.EventId ?? Guid.Empty,
            EffectId = effectId,
            EffectFamilyId = contract.Family.ToString(),
            EffectRole = (moment?.LayerRecipe?.IntegrationProfile ?? SceneDirectorEffectIntegrationProfile.LocalLight).ToString(),
            BeatRole = beatRole,
            BeatIntensity = intensity,
            TargetHash = string.Create(CultureInfo.InvariantCulture, $"{moment?.TargetKind}:{moment?.X ?? 0.5:0.000},{moment?.Y ?? 0.5:0.000},{moment?.Radius ?? 0.0:0.000}"),
            StartSeconds = start,
            EndSeconds = end,
            DurationSeconds = Math.Max(0.0, end - start),
            StylePresetId = material.StylePresetId,
            VariantId = material.VariantId,
            MaterialProfileId = material.MaterialProfileId,
            RequiredMaps = maps,
            RequiredAtlases = atlases,
            QualityTier = tier,
            VisualDensityBudget = intensity,
            PlanHash = planHash
        };

        // The hash is computed over the job with an empty PlanHash, then the job is rebuilt to
        // carry it, so the hash never covers itself.
        return Build(HeroFxEffectJob.BuildStableHash(Build(string.Empty)));
    }

    public static void Stamp(SceneDirectorLocalEffectEvent local, HeroFxEffectJob job)
    {
        if (local == null || job == null)
        {
            return;
        }

        local.StringParams["sdHeroFxJobId"] = job.JobId;
        local.StringParams["sdHeroFxJobHash"] = job.PlanHash;
        local.StringParams["sdHeroFxQualityTier"] = job.QualityTier;
        local.StringParams["sdHeroFxBeatRole"] = job.BeatRole;
        local.StringParams["sdMaterialProfileId"] = job.MaterialProfileId;
        local.StringParams["sdStylePresetId"] = job.StylePresetId;
        local.StringParams["sdVariantId"] = job.VariantId;
        // Map and atlas lists are stored comma-joined; an empty list gives an empty string.
        local.StringParams["sdRequiredMaps"] = string.Join(",", job.RequiredMaps);
        local.StringParams["sdRequiredAtlases"] = string.Join(",", job.RequiredAtlases);
    }
}

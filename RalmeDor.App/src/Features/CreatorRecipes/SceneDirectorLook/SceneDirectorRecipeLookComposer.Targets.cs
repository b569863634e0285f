using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Vision;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

public sealed partial class SceneDirectorRecipeLookComposer
{
    /// <summary>
    /// Places a capability on a region: the region's centre, kept off the frame edge, with a
    /// size that grows with the capability's spread and the support confidence. Hero nodes get a
    /// slightly larger target.
    /// </summary>
    private static (SceneDirectorTargetKind TargetKind, double X, double Y, double Width, double Height, double Radius, SceneDirectorRecipeSmartTargetShape SmartShapeKind, string SmartShapeIntent) ResolveTarget(
        SceneDirectorRecipeEffectCapability capability,
        VisualEvidenceRegion region,
        VisualEvidenceSnapshot full,
        bool isHeroNode,
        SceneDirectorRecipeSupportMapSummary support,
        double semanticScore)
    {
        // A null region places the target at the frame centre. The 0.08..0.92 clamp keeps the
        // centre off the edges.
        var x = Clamp(region?.CenterX ?? 0.5, 0.08, 0.92);
        var y = Clamp(region?.CenterY ?? 0.5, 0.08, 0.92);
        // For example, spread 0.4, confidence 0.5 on a hero node gives 1 + 0.20 + 0.05 + 0.10 =
        // 1.35. A default 0.28-wide region then becomes 0.378 wide.
        var grow = 1.0 + capability.BaseSpread * 0.50 + (support?.Confidence ?? 0.0) * 0.10 + (isHeroNode ? 0.10 : 0.0);
        var width = Clamp((region?.Width ?? 0.28) * grow, 0.10, 0.80);
        var height = Clamp((region?.Height ?? 0.26) * grow, 0.10, 0.80);
        // The radius is half the larger side, kept within 0.06..0.45 even when width and height
        // hit their 0.80 cap.
        var radius = Clamp(Math.Max(width, height) * 0.5, 0.06, 0.45);
        var shape = capability.Role switch
        {
            SceneDirectorRecipeEffectRole.Energy => SceneDirectorRecipeSmartTargetShape.EnergyPath,
            SceneDirectorRecipeEffectRole.LocalLight => SceneDirectorRecipeSmartTargetShape.HighlightZone,
            SceneDirectorRecipeEffectRole.Atmosphere => SceneDirectorRecipeSmartTargetShape.AuraZone,
            SceneDirectorRecipeEffectRole.Dust => SceneDirectorRecipeSmartTargetShape.SoftBlob,
            SceneDirectorRecipeEffectRole.Texture => SceneDirectorRecipeSmartTargetShape.SoftBlob,
            _ => SceneDirectorRecipeSmartTargetShape.SoftEllipse
        };
        // Invariant culture keeps the decimal point fixed in the intent text.
        var intent = string.Create(
            CultureInfo.InvariantCulture,
            $"{capability.Role} on {region?.Kind ?? VisualEvidenceRegionKind.Unknown} via {support?.PrimaryDriver ?? "None"} (semantic {semanticScore:0.00}, frame {full?.Confidence ?? 0.0:0.00})");
        return (capability.TargetKind, x, y, width, height, radius, shape, intent);
    }

    /// <summary>
    /// A large target on a still region reads as a stuck overlay: risk rises with the covered
    /// area above 6% of the frame and falls with the region's motion.
    /// </summary>
    private static double EstimateStaticSizeRisk(double width, double height, double radius, VisualEvidenceRegion region)
    {
        // The area is the larger of the rectangle and the circle. With 0.4 x 0.4 and r 0.2, the
        // rectangle's 0.16 beats the circle's 0.126.
        var area = Math.Max(width * height, Math.PI * radius * radius);
        var motion = region?.Snapshot?.FlowScore ?? 0.0;
        // Continuing that example: (0.16 - 0.06) / 0.30 = 0.333, and motion 0.5 multiplies by 0.8
        // to give 0.267. Areas of 0.36 and up saturate, and full motion removes at most 40% of the
        // risk.
        return Clamp01((area - 0.06) / 0.30) * (1.0 - Clamp01(motion) * 0.40);
    }

    private static string BuildRecipeDecisionKey(
        string recipeKey,
        int nodeIndex,
        SceneDirectorRecipeEffectCapability capability,
        VisualEvidenceRegion region,
        SceneDirectorRecipeSupportMapSummary support,
        string semanticKey)
    {
        // Invariant formatting and fixed fallbacks ("None", "none", 0.5) make equal decisions
        // produce equal keys.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{recipeKey}|node{nodeIndex}|{capability?.ToyId}|{region?.Kind}@{region?.CenterX ?? 0.5:0.00},{region?.CenterY ?? 0.5:0.00}|{support?.PrimaryDriver ?? "None"}|{(string.IsNullOrWhiteSpace(semanticKey) ? "none" : semanticKey)}");
    }

    /// <summary>
    /// The candidate a node gets when nothing scored: a reveal on the payoff node, else an
    /// attention effect, placed on the fallback region at its base values.
    /// </summary>
    private static SceneDirectorRecipeEffectCandidate CreateSafeFallbackCandidate(
        IReadOnlyList<SceneDirectorRecipeEffectCapability> capabilities,
        SceneDirectorBasePreviewNodeTiming node,
        int nodeIndex,
        bool isHeroNode,
        VisualEvidenceMap evidence)
    {
        var preferredRole = isHeroNode ? SceneDirectorRecipeEffectRole.Reveal : SceneDirectorRecipeEffectRole.Attention;
        // Requires at least one capability: First() throws on an empty list.
        var capability = capabilities.FirstOrDefault(x => x.Role == preferredRole) ?? capabilities.First();
        var region = CreateFallbackRegion(evidence, isHeroNode);
        var full = evidence?.FullFrame ?? VisualEvidenceSnapshot.Empty("MissingVisualEvidence");
        // Passing no support makes ResolveTarget use confidence 0 and driver "None".
        var (targetKind, x, y, width, height, radius, shape, intent) = ResolveTarget(capability, region, full, isHeroNode, null!, 0.0);
        return new SceneDirectorRecipeEffectCandidate
        {
            Capability = capability,
            NodeIndex = nodeIndex,
            MediaUnitId = node.Token,
            ImageSourcePath = node.SourcePath,
            NodeStartSeconds = node.StartSeconds,
            NodeEndSeconds = node.EndSeconds,
            NodeDurationSeconds = Math.Max(0.20, node.DurationSeconds),
            NodePhase = ResolveNodePhase(capability.Role, SceneDirectorRecipeLookStrength.Balanced, isHeroNode),
            TargetKind = targetKind,
            X = x,
            Y = y,
            Width = width,
            Height = height,
            Radius = radius,
            Intensity = capability.BaseIntensity,
            Spread = capability.BaseSpread,
            DurationSeconds = capability.BaseDurationSeconds,
            Score = 0.20,
            NoveltyScore = 1.0,
            SafetyScore = 1.0,
            IsHeroAnchor = isHeroNode,
            EvidenceKind = region.Kind,
            SmartShapeKind = shape,
            SmartShapeIntent = intent,
            TimingRole = isHeroNode ? "Payoff" : "Support",
            RecipeDecisionKey = $"fallback|node{nodeIndex}|{capability.ToyId}",
            Reason = $"No image region stood out, so the recipe keeps a safe {capability.Label} on this node."
        };
    }

    private static bool IsRegionUsefulForRole(VisualEvidenceRegionKind kind, SceneDirectorRecipeEffectRole role)
    {
        return role switch
        {
            SceneDirectorRecipeEffectRole.Energy => kind is VisualEvidenceRegionKind.BrightLine or VisualEvidenceRegionKind.EdgeFlow or VisualEvidenceRegionKind.AnalysisBrightRegion or VisualEvidenceRegionKind.AnalysisActionRegion or VisualEvidenceRegionKind.ActionOrGesture,
            SceneDirectorRecipeEffectRole.LocalLight => kind is VisualEvidenceRegionKind.BrightLine or VisualEvidenceRegionKind.AnalysisBrightRegion or VisualEvidenceRegionKind.AnalysisEdgeRegion or VisualEvidenceRegionKind.FeatureCluster,
            SceneDirectorRecipeEffectRole.Atmosphere => kind is VisualEvidenceRegionKind.DarkPocket or VisualEvidenceRegionKind.AnalysisDarkPocket or VisualEvidenceRegionKind.SoftMood or VisualEvidenceRegionKind.NegativeSpace,
            SceneDirectorRecipeEffectRole.Dust => kind is VisualEvidenceRegionKind.AnalysisActionRegion or VisualEvidenceRegionKind.ActionOrGesture or VisualEvidenceRegionKind.Texture or VisualEvidenceRegionKind.DarkPocket,
            SceneDirectorRecipeEffectRole.Reveal => kind is VisualEvidenceRegionKind.PrimarySubject or VisualEvidenceRegionKind.PayoffCandidate or VisualEvidenceRegionKind.PayoffSubject or VisualEvidenceRegionKind.AnalysisPayoffRegion or VisualEvidenceRegionKind.Subject or VisualEvidenceRegionKind.HeroPoint or VisualEvidenceRegionKind.Face,
            SceneDirectorRecipeEffectRole.Attention => kind is VisualEvidenceRegionKind.AnalysisAttentionRegion or VisualEvidenceRegionKind.PrimarySubject or VisualEvidenceRegionKind.Subject or VisualEvidenceRegionKind.EyeOrGazePoint or VisualEvidenceRegionKind.HeroPoint,
            SceneDirectorRecipeEffectRole.Texture => kind is VisualEvidenceRegionKind.Texture or VisualEvidenceRegionKind.FeatureCluster or VisualEvidenceRegionKind.EdgeFlow,
            _ => false
        };
    }

    /// <summary>
    /// 0..1: a region the role is made for scores 0.62 plus the frame measurement the role
    /// feeds on; any other region only that measurement, at a third of its weight.
    /// </summary>
    private static double ScoreRoleRegionFit(SceneDirectorRecipeEffectRole role, VisualEvidenceRegionKind kind, VisualEvidenceSnapshot full)
    {
        // A null frame is scored against an empty snapshot instead of throwing.
        full ??= VisualEvidenceSnapshot.Empty("MissingVisualEvidence");
        var measurement = role switch
        {
            SceneDirectorRecipeEffectRole.Energy => full.BrightLineScore * 0.50 + full.FlowScore * 0.50,
            SceneDirectorRecipeEffectRole.LocalLight => full.BrightLineScore * 0.40 + full.ColorEnergy * 0.30 + full.EdgeEnergy * 0.30,
            SceneDirectorRecipeEffectRole.Atmosphere => full.DarkPocketScore * 0.60 + full.LumaRange * 0.40,
            SceneDirectorRecipeEffectRole.Dust => full.DetailDensity * 0.50 + full.FlowScore * 0.50,
            SceneDirectorRecipeEffectRole.Reveal => full.FeatureSupport * 0.60 + full.LumaRange * 0.40,
            SceneDirectorRecipeEffectRole.Attention => full.FeatureSupport * 0.50 + full.EdgeEnergy * 0.50,
            SceneDirectorRecipeEffectRole.Texture => full.DetailDensity * 0.60 + full.EdgeEnergy * 0.40,
            _ => 0.0
        };
        // A role's own region scores at least 0.62, while any other region scores at most 0.127.
        // With measurement 0.5 these are 0.81 and 0.063.
        return IsRegionUsefulForRole(kind, role)
            ? Clamp01(0.62 + measurement * 0.38)
            : Clamp01(measurement * 0.38 / 3.0);
    }

    /// <summary>
    /// How well an effect suits the recipe's theme, from 0.40 (off theme) to 0.85; Bold adds a
    /// little to energy effects and Subtle to atmosphere and attention.
    /// </summary>
    private static double ResolveRecipeFit(string recipeKey, SceneDirectorRecipeEffectCapability capability, SceneDirectorRecipeLookStrength strength)
    {
        var key = (recipeKey ?? string.Empty).Trim().ToLowerInvariant();
        var role = capability.Role;
        var family = capability.Family;
        // The first matching keyword group decides the theme, so a key holding both "dark" and
        // "history" is judged as dark. Keys with no theme word favour reveal and attention.
        var onTheme =
            (key.Contains("dark") || key.Contains("creature")) ? family == SceneDirectorRecipeEffectFamily.Depth || role is SceneDirectorRecipeEffectRole.Atmosphere or SceneDirectorRecipeEffectRole.LocalLight :
            (key.Contains("top5") || key.Contains("comparison")) ? family == SceneDirectorRecipeEffectFamily.Focus || role == SceneDirectorRecipeEffectRole.Energy :
            key.Contains("history") ? role is SceneDirectorRecipeEffectRole.Dust or SceneDirectorRecipeEffectRole.Reveal :
            (key.Contains("science") || key.Contains("space")) ? role is SceneDirectorRecipeEffectRole.Attention or SceneDirectorRecipeEffectRole.Energy or SceneDirectorRecipeEffectRole.Reveal :
            role is SceneDirectorRecipeEffectRole.Reveal or SceneDirectorRecipeEffectRole.Attention;
        // On-theme effects score 0.78 or 0.85 with the bonus, and off-theme ones 0.40 or 0.47.
        var fit = onTheme ? 0.78 : 0.40;
        // Bold looks at the effect family, while Subtle looks at the role; either bonus applies
        // whether or not the effect is on theme.
        if (strength == SceneDirectorRecipeLookStrength.Bold && family == SceneDirectorRecipeEffectFamily.Energy)
        {
            fit += 0.07;
        }
        else if (strength == SceneDirectorRecipeLookStrength.Subtle && role is SceneDirectorRecipeEffectRole.Atmosphere or SceneDirectorRecipeEffectRole.Attention)
        {
            fit += 0.07;
        }

        return Clamp01(fit);
    }
}

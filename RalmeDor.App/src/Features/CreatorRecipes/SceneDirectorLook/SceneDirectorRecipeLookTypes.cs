using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.Vision;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

/// <summary>
/// One effect a recipe may place, with its base values and the weights that score image evidence
/// for it. The catalog shifts the weights per recipe theme and strength.
/// </summary>
internal sealed class SceneDirectorRecipeEffectCapability
{
    public string ToyId { get; init; } = string.Empty;
    public string EffectId { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string ReasonVerb { get; init; } = string.Empty;
    public SceneDirectorRecipeEffectRole Role { get; init; }
    public SceneDirectorRecipeEffectFamily Family { get; init; }
    public SceneDirectorTargetKind TargetKind { get; init; }
    public IReadOnlyList<VisualEvidenceRegionKind> PreferredRegions { get; init; } = Array.Empty<VisualEvidenceRegionKind>();
    public double BaseIntensity { get; init; }
    public double BaseSpread { get; init; }
    public double BaseDurationSeconds { get; init; }
    /// <summary>
    /// The weights have setters while the base values are init-only. A weight can therefore be
    /// changed after creation, and every candidate holding the same instance sees the change.
    /// </summary>
    public double BrightLineWeight { get; set; }
    public double EdgeWeight { get; set; }
    public double FlowWeight { get; set; }
    public double DetailWeight { get; set; }
    public double ActionWeight { get; set; }
    public double DarkPocketWeight { get; set; }
    public double PayoffWeight { get; set; }
    public double SafeSpaceWeight { get; set; }
}

/// <summary>
/// A capability placed on one story node: where, how strong, how well it scored and why.
/// </summary>
internal sealed class SceneDirectorRecipeEffectCandidate
{
    /// <summary>
    /// The default is a fresh empty capability, so a candidate never holds a null capability unless
    /// one is assigned.
    /// </summary>
    public SceneDirectorRecipeEffectCapability Capability { get; set; } = new();
    public int NodeIndex { get; set; }
    public string MediaUnitId { get; set; } = string.Empty;
    public string ImageSourcePath { get; set; } = string.Empty;
    public double NodeStartSeconds { get; set; }
    public double NodeEndSeconds { get; set; }
    public double NodeDurationSeconds { get; set; }
    public double NodePhase { get; set; }
    public string TimingRole { get; set; } = string.Empty;
    public SceneDirectorTargetKind TargetKind { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Radius { get; set; }
    public double Intensity { get; set; }
    public double Spread { get; set; }
    public double DurationSeconds { get; set; }
    public double Score { get; set; }
    public double VisualScore { get; set; }
    public double RecipeFitScore { get; set; }
    public double NoveltyScore { get; set; }
    public double SafetyScore { get; set; }
    public bool IsHeroAnchor { get; set; }
    public bool IsDeadZoneSupport { get; set; }
    public bool IsSemanticPrimary { get; set; }
    public bool IsSemanticSupport { get; set; }
    public string SemanticKey { get; set; } = string.Empty;
    public string SemanticBundle { get; set; } = string.Empty;
    public double SemanticScore { get; set; }
    public VisualEvidenceRegionKind EvidenceKind { get; set; }
    public string EvidenceSummary { get; set; } = string.Empty;
    public SceneDirectorRecipeSupportMapSummary Support { get; set; } = new();
    public double StaticSizeRisk { get; set; }
    public SceneDirectorRecipeSmartTargetShape SmartShapeKind { get; set; }
    public string SmartShapeIntent { get; set; } = string.Empty;
    public double StoryRelevanceScore { get; set; }
    public double SubjectAttachmentScore { get; set; }
    public double DeadZoneRisk { get; set; }
    public string TargetExplain { get; set; } = string.Empty;
    public string RelevanceExplain { get; set; } = string.Empty;
    public string RecipeDecisionKey { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Placement limits and scoring shifts per look strength: Subtle places fewer, softer and
/// shorter effects, Bold more, stronger and longer ones.
/// </summary>
internal sealed class SceneDirectorRecipeStrengthBudget
{
    public double MinimumScore { get; init; }
    public int MaxEventsPerNode { get; init; }
    public int MaxSameFamilyEvents { get; init; }
    public int MaxSameEffectEvents { get; init; }
    public int MaxPowerSurgeEvents { get; init; }
    public double CooldownPenalty { get; init; }
    public double FamilyCooldownPenalty { get; init; }
    public double SameNodePenalty { get; init; }
    public double PayoffBoost { get; init; }
    public double ActionBias { get; init; }
    public double MinimumBundleScore { get; init; }
    public bool AllowSupportLayerOnPayoff { get; init; }
    public double StaticTargetSizeRiskThreshold { get; init; }
    public double DeadZoneFillThreshold { get; init; }
    /// <summary>
    /// Both scales default to 1.0, so a budget built without them leaves durations and intensities
    /// unchanged.
    /// </summary>
    public double DurationScale { get; init; } = 1.0;
    public double IntensityScale { get; init; } = 1.0;

    /// <summary>
    /// Any value other than Subtle or Bold, including an undefined enum value, gets the middle
    /// budget. Across the three tiers, MinimumScore and the penalties fall as strength rises, while
    /// the caps and boosts rise.
    /// </summary>
    public static SceneDirectorRecipeStrengthBudget Resolve(SceneDirectorRecipeLookStrength strength)
        => strength switch
        {
            SceneDirectorRecipeLookStrength.Subtle => new()
            {
                MinimumScore = 0.46,
                MaxEventsPerNode = 1,
                MaxSameFamilyEvents = 2,
                MaxSameEffectEvents = 1,
                MaxPowerSurgeEvents = 1,
                CooldownPenalty = 0.18,
                FamilyCooldownPenalty = 0.10,
                SameNodePenalty = 0.16,
                PayoffBoost = 0.06,
                ActionBias = 0.02,
                MinimumBundleScore = 0.70,
                AllowSupportLayerOnPayoff = false,
                StaticTargetSizeRiskThreshold = 0.52,
                DeadZoneFillThreshold = 0.30,
                DurationScale = 0.94,
                IntensityScale = 0.92
            },
            SceneDirectorRecipeLookStrength.Bold => new()
            {
                MinimumScore = 0.30,
                MaxEventsPerNode = 3,
                MaxSameFamilyEvents = 5,
                MaxSameEffectEvents = 3,
                MaxPowerSurgeEvents = 3,
                CooldownPenalty = 0.08,
                FamilyCooldownPenalty = 0.04,
                SameNodePenalty = 0.06,
                PayoffBoost = 0.14,
                ActionBias = 0.10,
                MinimumBundleScore = 0.48,
                AllowSupportLayerOnPayoff = true,
                StaticTargetSizeRiskThreshold = 0.68,
                DeadZoneFillThreshold = 0.46,
                DurationScale = 1.06,
                IntensityScale = 1.06
            },
            _ => new()
            {
                MinimumScore = 0.38,
                MaxEventsPerNode = 2,
                MaxSameFamilyEvents = 3,
                MaxSameEffectEvents = 2,
                MaxPowerSurgeEvents = 2,
                CooldownPenalty = 0.12,
                FamilyCooldownPenalty = 0.07,
                SameNodePenalty = 0.10,
                PayoffBoost = 0.10,
                ActionBias = 0.06,
                MinimumBundleScore = 0.58,
                AllowSupportLayerOnPayoff = true,
                StaticTargetSizeRiskThreshold = 0.60,
                DeadZoneFillThreshold = 0.38,
                DurationScale = 1.0,
                IntensityScale = 1.0
            },
        };
}

/// <summary>
/// Short-form pacing per look strength, with the frame scores the pacing rules read: focus
/// clarity, action evidence and dead zones (flat, empty frames).
/// </summary>
internal sealed class SceneDirectorRecipeShortsEnergyBudget
{
    public double RetentionPressure { get; init; }
    public double TransitionAggression { get; init; }
    public double FocusClarityFloor { get; init; }
    public double PayoffSpikeBoost { get; init; }
    public double DeadZoneBoost { get; init; }
    public double ActionEvidenceBoost { get; init; }

    /// <summary>
    /// Any strength other than Subtle or Bold falls through to the middle pacing values, the same
    /// as in the placement budget.
    /// </summary>
    public static SceneDirectorRecipeShortsEnergyBudget Resolve(SceneDirectorRecipeLookStrength strength)
        => strength switch
        {
            SceneDirectorRecipeLookStrength.Subtle => new()
            {
                RetentionPressure = 0.30, TransitionAggression = 0.20, FocusClarityFloor = 0.34,
                PayoffSpikeBoost = 0.04, DeadZoneBoost = 0.06, ActionEvidenceBoost = 0.04
            },
            SceneDirectorRecipeLookStrength.Bold => new()
            {
                RetentionPressure = 0.78, TransitionAggression = 0.72, FocusClarityFloor = 0.24,
                PayoffSpikeBoost = 0.12, DeadZoneBoost = 0.14, ActionEvidenceBoost = 0.12
            },
            _ => new()
            {
                RetentionPressure = 0.52, TransitionAggression = 0.44, FocusClarityFloor = 0.30,
                PayoffSpikeBoost = 0.08, DeadZoneBoost = 0.10, ActionEvidenceBoost = 0.08
            },
        };

    /// <summary>
    /// How clearly one region stands out: contrast, edges and usable features, less blown highlights.
    /// </summary>
    public double ScoreFocusClarity(VisualEvidenceSnapshot? frame)
    {
        if (frame == null) return 0.0;
        // The positive weights sum to 1.0 and the highlight penalty comes off the top. A frame
        // maxed on every input scores 1.0 - 0.18 = 0.82, so full clarity needs low highlight risk.
        return Clamp01(frame.LumaRange * 0.34 + frame.EdgeEnergy * 0.26 + frame.FeatureSupport * 0.24 + frame.Confidence * 0.16 - frame.HighlightRisk * 0.18);
    }

    /// <summary>
    /// How much movement the frame suggests: flow, bright lines, edges and color energy.
    /// </summary>
    public double ScoreActionEvidence(VisualEvidenceSnapshot? frame)
    {
        if (frame == null) return 0.0;
        // The weights sum to 1.0. Flow carries the most, so a frame with flow alone at 1.0 scores
        // 0.40.
        return Clamp01(frame.FlowScore * 0.40 + frame.BrightLineScore * 0.22 + frame.EdgeEnergy * 0.20 + frame.ColorEnergy * 0.18);
    }

    /// <summary>
    /// How empty the frame is: little detail, edges, contrast or flow.
    /// </summary>
    public double ScoreDeadZone(VisualEvidenceSnapshot? frame)
    {
        // A missing frame counts as fully dead (1.0), while the other two scores treat it as 0.
        // Absent evidence therefore reads as empty space that may need filling, not as a clear or
        // active frame.
        if (frame == null) return 1.0;
        // The weights sum to 1.0, so a frame at 0.5 on all four inputs scores exactly 0.5. Only a
        // frame maxed on all four reaches 0.
        return Clamp01(1.0 - (frame.DetailDensity * 0.32 + frame.EdgeEnergy * 0.26 + frame.LumaRange * 0.22 + frame.FlowScore * 0.20));
    }

    /// <summary>
    /// The NaN check is needed because Math.Clamp returns NaN unchanged, and a NaN score would fail
    /// every threshold comparison downstream.
    /// </summary>
    private static double Clamp01(double value)
        => double.IsNaN(value) ? 0.0 : Math.Clamp(value, 0.0, 1.0);
}

/// <summary>
/// What the image's support maps offer an effect at one region, each value in 0..1.
/// </summary>
internal sealed class SceneDirectorRecipeSupportMapSummary
{
    public double Confidence { get; init; }
    /// <summary>
    /// The default is the text "None", not an empty string, so log lines always show a driver name.
    /// </summary>
    public string PrimaryDriver { get; init; } = "None";
    public double MaskVisibleRisk { get; init; }
    public double Structure { get; init; }
    public double ShadowAnchor { get; init; }
    public double MaterialReaction { get; init; }
    public double EnergyPath { get; init; }
    public double HighlightSeam { get; init; }
    public double DepthRelief { get; init; }
    public double AtmosphereEmitter { get; init; }

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator, so the log line reads the same under
    /// any user locale.
    /// </summary>
    public string ToLogString()
        => string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"driver={PrimaryDriver}; conf={Confidence:0.00}; mask={MaskVisibleRisk:0.00}; structure={Structure:0.00}; shadow={ShadowAnchor:0.00}; material={MaterialReaction:0.00}; energy={EnergyPath:0.00}; highlight={HighlightSeam:0.00}; depth={DepthRelief:0.00}; atmosphere={AtmosphereEmitter:0.00}");
}

/// <summary>
/// The feel of a recipe's look: its mood, how the payoff lands, and how many effects and
/// transitions it places per story.
/// </summary>
internal sealed class SceneDirectorRecipeLookProfile
{
    public string Mood { get; init; } = string.Empty;
    public string PayoffBehavior { get; init; } = string.Empty;
    /// <summary>
    /// These defaults equal the Clean fallback profile's values.
    /// </summary>
    public double EffectsPerNode { get; init; } = 1.0;
    public double TransitionShare { get; init; } = 0.6;

    public static SceneDirectorRecipeLookProfile Resolve(string recipeKey)
    {
        // A null key is read as empty and matching ignores case and surrounding spaces. An empty
        // or unmatched key gets the Clean profile.
        var key = (recipeKey ?? string.Empty).Trim().ToLowerInvariant();
        // The checks are plain substring matches and the first match wins, so a key holding both
        // "dark" and "history" gets the Tense profile. Reordering these branches changes which
        // look such keys receive.
        if (key.Contains("dark") || key.Contains("creature"))
        {
            return new() { Mood = "Tense", PayoffBehavior = "SlowReveal", EffectsPerNode = 1.0, TransitionShare = 0.5 };
        }

        if (key.Contains("top5") || key.Contains("comparison"))
        {
            return new() { Mood = "Punchy", PayoffBehavior = "RankHit", EffectsPerNode = 1.3, TransitionShare = 1.0 };
        }

        if (key.Contains("history"))
        {
            return new() { Mood = "Documentary", PayoffBehavior = "DetailReveal", EffectsPerNode = 0.8, TransitionShare = 0.5 };
        }

        if (key.Contains("science") || key.Contains("space"))
        {
            return new() { Mood = "Wonder", PayoffBehavior = "GlowReveal", EffectsPerNode = 1.0, TransitionShare = 0.6 };
        }

        return new() { Mood = "Clean", PayoffBehavior = "FocusReveal", EffectsPerNode = 1.0, TransitionShare = 0.6 };
    }

    /// <summary>
    /// At least one effect for any story with nodes; Subtle places fewer, Bold more.
    /// </summary>
    public int ResolveEffectCount(SceneDirectorRecipeLookStrength strength, int nodeCount)
    {
        // An empty or negative node count returns 0 before the at-least-one floor below can apply.
        if (nodeCount <= 0) return 0;
        var scale = strength switch
        {
            SceneDirectorRecipeLookStrength.Subtle => 0.6,
            SceneDirectorRecipeLookStrength.Bold => 1.6,
            _ => 1.0
        };
        // Away-from-zero rounding sends a .5 product up, e.g. 5 nodes × 1.0 × 0.5 would give 3,
        // not banker's 2. With Max(1), any story that has nodes gets at least one effect, e.g. 2
        // nodes × 0.8 History × 0.6 Subtle = 0.96 → 1. Likewise 5 nodes × 1.3 Punchy × 0.6 = 3.9 →
        // 4.
        return Math.Max(1, (int)Math.Round(nodeCount * EffectsPerNode * scale, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Never more transitions than there are boundaries.
    /// </summary>
    public int ResolveTransitionCount(SceneDirectorRecipeLookStrength strength, int boundaryCount)
    {
        // No boundaries means no transitions, and this return also keeps the clamp below from
        // throwing.
        if (boundaryCount <= 0) return 0;
        var scale = strength switch
        {
            SceneDirectorRecipeLookStrength.Subtle => 0.5,
            SceneDirectorRecipeLookStrength.Bold => 1.5,
            _ => 1.0
        };
        var count = (int)Math.Round(boundaryCount * TransitionShare * scale, MidpointRounding.AwayFromZero);
        // The guard above is also required here: Math.Clamp throws when the minimum exceeds the
        // maximum, so boundaryCount must be at least 1. The floor of 1 keeps at least one
        // transition, e.g. 1 boundary × 0.5 share × 0.5 Subtle = 0.25 rounds to 0 and becomes 1.
        // The cap trims excess, e.g. 4 boundaries × 1.0 × 1.5 Bold = 6 becomes 4.
        return Math.Clamp(count, 1, boundaryCount);
    }

    public string BuildCreatorLine(SceneDirectorRecipeLookStrength strength)
        => $"{Mood} mood, {PayoffBehavior} payoff, {strength} strength.";
}

public sealed class SceneDirectorRecipeLookResult
{
    public bool Ok { get; set; }
    public string RecipeKey { get; set; } = string.Empty;
    public string RecipeTitle { get; set; } = string.Empty;
    public SceneDirectorBaseMotionMode BaseMotionMode { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public int AddedEffects { get; set; }
    public int AddedTransitions { get; set; }
    public int RemovedRecipeEvents { get; set; }
    public int ManualEventsProtected { get; set; }
    public int SkippedConflicts { get; set; }
    public DateTime AppliedUtc { get; set; }

    /// <summary>
    /// The message goes into both Summary and Message, and a null message becomes empty rather than
    /// null.
    /// </summary>
    public static SceneDirectorRecipeLookResult Fail(string message)
        => new() { Ok = false, Summary = message ?? string.Empty, Message = message ?? string.Empty };
}

/// <summary>
/// How one recipe effect sits in the image: its application contract, the planned time range
/// and the recipe's decision notes.
/// </summary>
internal sealed class SceneDirectorEffectLayerRecipe
{
    public string Region { get; init; } = string.Empty;
    public string Features { get; init; } = string.Empty;
    public SceneDirectorEffectAnchorMode Anchor { get; init; }
    public SceneDirectorEffectApplicationIntent Intent { get; init; }
    public SceneDirectorEffectIntegrationProfile IntegrationProfile { get; init; }
    public SceneDirectorEffectSourceProfile SourceProfile { get; init; }
    public SceneDirectorEffectRiskProfile RiskProfile { get; init; }
    public string ApplicationMode { get; init; } = string.Empty;
    public string LayerPlan { get; init; } = string.Empty;
    public bool PreferFullNodeDuration { get; init; }
    public double PlannedStartSeconds { get; init; }
    public double PlannedEndSeconds { get; init; }
    public double FeatureResponse { get; init; }
    public double LightInfluence { get; init; }
    public double ShadowInfluence { get; init; }
    public double AtmosphereInfluence { get; init; }
    public double DistortionInfluence { get; init; }
    public double HighlightTame { get; init; }
    public double CaptionAvoidance { get; init; }
    public double LocalityLimit { get; init; }
    public double TemporalStability { get; init; }
    public double SecondaryX { get; init; }
    public double SecondaryY { get; init; }
    public string ImageSourcePath { get; init; } = string.Empty;
    public string RecipeDecisionKey { get; set; } = string.Empty;
    public string RecipeSupportMapSummary { get; set; } = string.Empty;
    public string RecipeEvidenceSummary { get; set; } = string.Empty;
    public string RecipeSemanticBundle { get; set; } = string.Empty;
    public SceneDirectorRecipeSmartTargetShape RecipeSmartShapeKind { get; set; }
    public string RecipeSmartShapeIntent { get; set; } = string.Empty;
    public double RecipeCandidateScore { get; set; }
    public double RecipeStaticSizeRisk { get; set; }
    public double RecipeSemanticScore { get; set; }
}

/// <summary>
/// How busy a moment may look: the beat role it plays and the quality tier it renders at.
/// </summary>
internal sealed class VisualDensityBudget
{
    public string BeatRole { get; init; } = string.Empty;
    public string QualityTier { get; init; } = string.Empty;
}

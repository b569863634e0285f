using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Vision;
using Serilog;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

public sealed partial class SceneDirectorRecipeLookComposer
{
    /// <summary>
    /// Builds the transition range for one boundary slot in three steps. It takes the larger of the
    /// slot's own length and the preferred duration times an effect scale. It clamps that by
    /// strength and passes the result to ResolveBoundaryLockedRecipeTransitionRange, which builds
    /// the returned range. Example: slot 0.4s, spec duration 0, base 1.4, scale 1.5 gives max(0.4,
    /// 2.1) = 2.1. Bold keeps 2.1, while Balanced clamps it to 1.72.
    /// </summary>
    private static DynamicTransitionRange ResolveStableDynamicTransitionRange(
        SceneDirectorBoundarySlot raw,
        RecipeTransitionSpec spec,
        SceneDirectorRecipeLookStrength strength,
        double evidenceScore,
        SceneDirectorRecipeShortsEnergyBudget shorts,
        double baseDuration,
        double totalDurationSeconds)
    {
        // The 0.18 floor keeps a zero-length or inverted slot positive, so it never pulls the
        // duration below that.
        var natural = Math.Max(0.18, raw.EndSeconds - raw.StartSeconds);
        // A spec duration of zero or less means the spec sets none, so the caller's base duration
        // is used.
        var preferred = spec.DurationSeconds > 0
            ? spec.DurationSeconds
            : baseDuration;

        // Lower bound per strength. Any value other than Subtle or Bold, including Balanced, gets
        // 1.18.
        var minimum = strength switch
        {
            SceneDirectorRecipeLookStrength.Subtle => 0.82,
            SceneDirectorRecipeLookStrength.Bold => 1.28,
            _ => 1.18
        };

        // The scale depends on strength, evidence score and the shorts energy budget, so stronger
        // evidence can lengthen the transition beyond the preferred value.
        var effectScale = ResolveDynamicTransitionDurationScale(
            strength,
            evidenceScore,
            shorts);

        // Clamp is called as (value, low, high). Only Bold may reach 2.18; every other strength
        // caps at 1.72. Subtle's 0.82 floor lets it stay shorter than the other strengths.
        var dynamicDuration = Clamp(
            Math.Max(natural, preferred * effectScale),
            minimum,
            strength == SceneDirectorRecipeLookStrength.Bold ? 2.18 : 1.72);

        return ResolveBoundaryLockedRecipeTransitionRange(
            raw,
            dynamicDuration,
            strength,
            evidenceScore,
            totalDurationSeconds);
    }
    /// <summary>
    /// The transition starts at the primary feature line's start when that line's confidence is
    /// above 0.24 (strictly). Otherwise it starts at the recommended anchor, and with no evidence
    /// at all at the caller's fallback. The result is always clamped to 0..1.
    /// </summary>
    private static double ResolveTransitionStartX(VisualEvidenceMap evidence, double fallback)
    {
        var line = evidence?.PrimaryFeatureLine;
        if (line != null && line.Confidence > 0.24)
            return Clamp01(line.StartX);

        return Clamp01(evidence?.RecommendedAnchorX ?? fallback);
    }

    /// <summary>
    /// Mirrors ResolveTransitionStartX for Y. Keep the 0.24 threshold the same in both, or the
    /// start point would mix a line end with an anchor.
    /// </summary>
    private static double ResolveTransitionStartY(VisualEvidenceMap evidence, double fallback)
    {
        var line = evidence?.PrimaryFeatureLine;
        if (line != null && line.Confidence > 0.24)
            return Clamp01(line.StartY);

        return Clamp01(evidence?.RecommendedAnchorY ?? fallback);
    }

    /// <summary>
    /// The end point prefers the best payoff-subject region's center, then the primary region's
    /// center, then the recommended anchor, then the fallback. A transition therefore moves from
    /// the feature line toward the payoff subject when both exist.
    /// </summary>
    private static double ResolveTransitionEndX(VisualEvidenceMap evidence, double fallback)
    {
        return Clamp01(evidence?.Best(VisualEvidenceRegionKind.PayoffSubject)?.CenterX
                       ?? evidence?.PrimaryRegion?.CenterX
                       ?? evidence?.RecommendedAnchorX
                       ?? fallback);
    }

    /// <summary>
    /// Same fallback chain as ResolveTransitionEndX, applied to Y.
    /// </summary>
    private static double ResolveTransitionEndY(VisualEvidenceMap evidence, double fallback)
    {
        return Clamp01(evidence?.Best(VisualEvidenceRegionKind.PayoffSubject)?.CenterY
                       ?? evidence?.PrimaryRegion?.CenterY
                       ?? evidence?.RecommendedAnchorY
                       ?? fallback);
    }

    /// <summary>
    /// Makes a 0.28 by 0.26 region at the recommended anchor, or at 0.5 and a kind-specific Y, for
    /// use when no measured region exists. With real image analysis its confidence is max(0.16,
    /// confidence times 0.52): 0.6 gives 0.312, and 0.2 gives 0.104, raised to 0.16. Without real
    /// analysis it is a flat 0.12.
    /// </summary>
    private static VisualEvidenceRegion CreateFallbackRegion(VisualEvidenceMap evidence, bool isPayoffNode)
    {
        // An empty snapshot stands in for missing evidence, so the reads of RealImageAnalysis and
        // Confidence below never touch null.
        var full = evidence?.FullFrame ?? VisualEvidenceSnapshot.Empty("MissingVisualEvidence");
        var anchorX = evidence?.RecommendedAnchorX ?? 0.5;
        // With no anchor, payoff nodes sit slightly lower at 0.54 than other nodes at 0.48.
        var anchorY = evidence?.RecommendedAnchorY ?? (isPayoffNode ? 0.54 : 0.48);
        return VisualEvidenceRegion.Create(
            isPayoffNode ? VisualEvidenceRegionKind.PayoffSubject : VisualEvidenceRegionKind.PrimarySubject,
            anchorX,
            anchorY,
            0.28,
            0.26,
            full.RealImageAnalysis ? Math.Max(0.16, full.Confidence * 0.52) : 0.12,
            full,
            full.RealImageAnalysis ? "Fallback visual anchor" : "Legacy fallback anchor");
    }

    /// <summary>
    /// Returns a phase value for a node. Payoff nodes get 0.58, or 0.68 for Reveal. Because that
    /// check runs first, payoff placement wins over the Bold focus rule. Bold Attention and
    /// LocalLight nodes get 0.42. Other roles take their own value, and any unlisted role gets
    /// 0.50.
    /// </summary>
    private static double ResolveNodePhase(SceneDirectorRecipeEffectRole role, SceneDirectorRecipeLookStrength strength, bool isPayoffNode)
    {
        if (isPayoffNode)
            return role == SceneDirectorRecipeEffectRole.Reveal ? 0.68 : 0.58;

        var focusPriority = strength == SceneDirectorRecipeLookStrength.Bold
                           && (role == SceneDirectorRecipeEffectRole.Attention || role == SceneDirectorRecipeEffectRole.LocalLight);
        if (focusPriority) return 0.42;

        return role switch
        {
            SceneDirectorRecipeEffectRole.Attention => 0.32,
            SceneDirectorRecipeEffectRole.Atmosphere => 0.38,
            SceneDirectorRecipeEffectRole.Dust => 0.44,
            SceneDirectorRecipeEffectRole.Reveal => 0.62,
            _ => 0.50
        };
    }

    /// <summary>
    /// Formats one compact line of the full-frame scores with two decimals, for example "real
    /// PrimarySubject c=0.62 edge=…". The region must be non-null because its Kind is read
    /// directly.
    /// </summary>
    private static string BuildEvidenceSummary(VisualEvidenceMap evidence, VisualEvidenceRegion region)
    {
        var full = evidence?.FullFrame ?? VisualEvidenceSnapshot.Empty("MissingVisualEvidence");
        var mode = full.RealImageAnalysis ? "real" : "fallback";
        return $"{mode} {region.Kind} c={full.Confidence:0.00} edge={full.EdgeEnergy:0.00} line={full.BrightLineScore:0.00} dark={full.DarkPocketScore:0.00} flow={full.FlowScore:0.00}";
    }

    /// <summary>
    /// Builds a readable sentence from the capability's Label and ReasonVerb. ReasonVerb is placed
    /// right after "this … region", so it must read as a verb phrase there.
    /// </summary>
    private static string BuildDynamicReason(
        SceneDirectorRecipeEffectCapability capability,
        VisualEvidenceRegion region,
        VisualEvidenceSnapshot full,
        SceneDirectorRecipeLookStrength strength,
        bool isPayoffNode)
    {
        var mode = strength switch
        {
            SceneDirectorRecipeLookStrength.Bold => "Strong Shorts mode allows controlled action here.",
            SceneDirectorRecipeLookStrength.Subtle => "Subtle mode keeps this accent clean.",
            _ => "Balanced mode keeps the effect readable."
        };
        // The leading space lets this sentence attach directly after the mode sentence; non-payoff
        // nodes add nothing.
        var payoff = isPayoffNode ? " This is treated as a payoff beat." : string.Empty;
        return $"Dynamic recipe chose {capability.Label} because this {region.Kind} region {capability.ReasonVerb}. {mode}{payoff}";
    }

    /// <summary>
    /// Exactly four roles count as dead-zone fill: Atmosphere, Dust, LocalLight and Reveal.
    /// Attention and any other role return false.
    /// </summary>
    private static bool IsDeadZoneFillRole(SceneDirectorRecipeEffectRole role)
    {
        return role == SceneDirectorRecipeEffectRole.Atmosphere
            || role == SceneDirectorRecipeEffectRole.Dust
            || role == SceneDirectorRecipeEffectRole.LocalLight
            || role == SceneDirectorRecipeEffectRole.Reveal;
    }

    /// <summary>
    /// A null candidate passes a null capability, which yields false instead of throwing.
    /// </summary>
    private static bool IsPowerSurge(SceneDirectorRecipeEffectCandidate candidate)
    {
        return IsPowerSurgeRole(candidate?.Capability);
    }

    /// <summary>
    /// Matches on ToyId alone, ignoring case, so "powersurge" also counts. A null capability is
    /// false.
    /// </summary>
    private static bool IsPowerSurgeRole(SceneDirectorRecipeEffectCapability capability)
    {
        return capability != null && string.Equals(capability.ToyId, "PowerSurge", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Plain Euclidean distance; for example (0,0) to (0.3,0.4) is 0.5.
    /// </summary>
    private static double Distance(double ax, double ay, double bx, double by)
    {
        var dx = ax - bx;
        var dy = ay - by;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static void LogNodeHeroEvidence(
        CreatorRecipeDefinition recipe,
        SceneDirectorRecipeLookOptions options,
        int nodeIndex,
        VisualEvidenceMap evidence)
    {
        var hero = ResolveHeroRegion(evidence, nodeIndex >= 0);
        var full = evidence?.FullFrame ?? VisualEvidenceSnapshot.Empty("MissingVisualEvidence");
        Log.Information(
            "[RECIPE_DYNAMIC_NODE_HERO] Recipe={Recipe} Strength={Strength} Node={Node} Hero={Hero} Real={Real} Confidence={Confidence:F3} Edge={Edge:F3} BrightLine={BrightLine:F3} Dark={Dark:F3} Flow={Flow:F3} Anchor=({X:F3},{Y:F3})",
            recipe?.Key ?? "<none>",
            options?.Strength.ToString() ?? "<none>",
            nodeIndex,
            hero?.Kind.ToString() ?? "<none>",
            full.RealImageAnalysis,
            full.Confidence,
            full.EdgeEnergy,
            full.BrightLineScore,
            full.DarkPocketScore,
            full.FlowScore,
            hero?.CenterX ?? evidence?.RecommendedAnchorX ?? 0.5,
            hero?.CenterY ?? evidence?.RecommendedAnchorY ?? 0.5);
    }

    /// <summary>
    /// Writes at Debug level so each rejected candidate can be traced without flooding Information
    /// logs. Every nullable argument has a text fallback, so logging never throws on missing data.
    /// </summary>
    private static void LogRejectedCandidate(
        string recipeKey,
        SceneDirectorRecipeLookStrength strength,
        int nodeIndex,
        SceneDirectorRecipeEffectCapability capability,
        VisualEvidenceRegion region,
        double score,
        string reason)
    {
        Log.Debug(
            "[RECIPE_EFFECT_REJECTED] Recipe={Recipe} Strength={Strength} Node={Node} Effect={Effect} Family={Family} Evidence={Evidence} Score={Score:F3} Reason={Reason}",
            recipeKey ?? "<none>",
            strength,
            nodeIndex,
            capability?.ToyId ?? "<none>",
            capability?.Family.ToString() ?? "<none>",
            region?.Kind.ToString() ?? "<none>",
            score,
            reason ?? "Rejected");
    }

    /// <summary>
    /// Returns without doing anything if the event, recipe or moment is null. Options are passed on
    /// unchecked.
    /// </summary>
    private static void ApplyRecipeEffectJobV2(
        SceneDirectorLocalEffectEvent local,
        CreatorRecipeDefinition recipe,
        SceneDirectorRecipeLookOptions options,
        RecipeEffectMoment moment)
    {
        if (local == null || recipe == null || moment == null) return;

        // Resolve must run before Stamp, because the job it builds is what gets written onto the
        // local event and logged below.
        var job = RecipeEffectJobResolver.Resolve(recipe, options, moment, local);
        RecipeEffectJobResolver.Stamp(local, job);

        Log.Information(
            "[RECIPE_EFFECT_JOB_RESOLVED] Recipe={Recipe} EventId={EventId} Effect={Effect} Family={Family} Role={Role} Beat={Beat} Material={Material} Maps={Maps} Atlases={Atlases} Quality={Quality} Hash={Hash}",
            recipe.Key,
            local.EventId,
            job.EffectId,
            job.EffectFamilyId,
            job.EffectRole,
            job.BeatRole,
            job.MaterialProfileId,
            string.Join(",", job.RequiredMaps ?? Array.Empty<string>()),
            string.Join(",", job.RequiredAtlases ?? Array.Empty<string>()),
            job.QualityTier,
            job.PlanHash);
    }

    /// <summary>
    /// Fixed effect specs per recipe. The key is trimmed and lowercased, so " Top5_Countdown "
    /// matches top5_countdown, and a null key falls to the default list. Each named recipe lists
    /// four specs and the default lists three. The same toy may appear twice in one list with
    /// different labels, as AttentionSweep does in top5_countdown. Each call builds a new sequence.
    /// </summary>
    private static IEnumerable<RecipeEffectSpec> ResolveEffectPlan(string recipeKey, SceneDirectorRecipeLookStrength strength)
    {
        var normalized = (recipeKey ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "dark_mystery_fact" =>
            [
                Effect("OminousPulse", "VS|SD.Local.OminousPulse", "Tension pulse", "Adds pressure before the viewer gets the answer.", 0.32d, SceneDirectorTargetKind.Range, 0.50d, 0.48d, 0d, 0d, 0.42d, 0.72d, 0.46d, 1.20d),
                Effect("UnstableLight", "VS|SD.Local.UnstableLight", "Unstable clue light", "Makes the clue feel alive without covering the whole frame.", 0.55d, SceneDirectorTargetKind.Item, 0.54d, 0.38d, 0.34d, 0.28d, 0d, 0.55d, 0.28d, 1.00d),
                Effect("RevealPulse", "VS|SD.Local.RevealPulse", "Final reveal pulse", "Marks the answer beat and keeps the payoff readable.", 0.68d, SceneDirectorTargetKind.Range, 0.50d, 0.58d, 0d, 0d, 0.34d, 0.78d, 0.34d, 1.12d),
                Effect("BeatHold", "VS|SD.Beat.Hold", "Cold stop beat", "Adds a short freeze-feel accent without adding automatic atmosphere.", 0.42d, SceneDirectorTargetKind.Item, 0.50d, 0.54d, 0.42d, 0.34d, 0d, 0.66d, 0.30d, 0.42d)
            ],
            "top5_countdown" =>
            [
                Effect("AttentionSweep", "VS|SD.Local.AttentionSweep", "Entry focus sweep", "Pulls the eye to each ranked item.", 0.34d, SceneDirectorTargetKind.Item, 0.50d, 0.48d, 0.46d, 0.32d, 0d, 0.62d, 0.32d, 0.82d),
                Effect("AttentionSweep", "VS|SD.Local.AttentionSweep", "Countdown clarity sweep", "Keeps the list rhythm easy to follow.", 0.50d, SceneDirectorTargetKind.Item, 0.50d, 0.50d, 0.48d, 0.34d, 0d, 0.60d, 0.30d, 0.78d),
                Effect("RevealPulse", "VS|SD.Local.RevealPulse", "Number one punch", "Gives the strongest entry a clean visual payoff.", 0.66d, SceneDirectorTargetKind.Range, 0.50d, 0.52d, 0d, 0d, 0.32d, 0.74d, 0.30d, 0.90d),
                Effect("PowerSurge", "VS|SD.Local.PowerSurge", "Final impact spark", "Adds one stronger accent without flooding the list.", 0.58d, SceneDirectorTargetKind.Range, 0.50d, 0.52d, 0d, 0d, 0.30d, 0.70d, 0.28d, 0.70d)
            ],
            "history_reveal" =>
            [
                Effect("BeatPunch", "VS|SD.Beat.Punch", "Archive impact beat", "Adds a short punch when the evidence lands without adding atmosphere.", 0.30d, SceneDirectorTargetKind.Item, 0.50d, 0.52d, 0.42d, 0.32d, 0d, 0.68d, 0.30d, 0.36d),
                Effect("AttentionSweep", "VS|SD.Local.AttentionSweep", "Proof focus", "Guides the viewer to the object or scale clue.", 0.48d, SceneDirectorTargetKind.Item, 0.50d, 0.48d, 0.42d, 0.30d, 0d, 0.54d, 0.28d, 0.86d),
                Effect("RevealPulse", "VS|SD.Local.RevealPulse", "Historical reveal", "Marks the surprising scale or consequence.", 0.66d, SceneDirectorTargetKind.Range, 0.50d, 0.52d, 0d, 0d, 0.34d, 0.68d, 0.30d, 0.98d),
                Effect("BeatPull", "VS|SD.Beat.Pull", "Evidence pull", "Pulls the eye back to the proof point without adding atmosphere.", 0.42d, SceneDirectorTargetKind.Item, 0.50d, 0.56d, 0.42d, 0.32d, 0d, 0.62d, 0.30d, 0.36d)
            ],
            "creature_lore" =>
            [
                Effect("OminousPulse", "VS|SD.Local.OminousPulse", "Threat pulse", "Builds danger before the full creature is shown.", 0.30d, SceneDirectorTargetKind.Range, 0.52d, 0.48d, 0d, 0d, 0.44d, 0.76d, 0.46d, 1.18d),
                Effect("UnstableLight", "VS|SD.Local.UnstableLight", "Silhouette flicker", "Makes the creature trace feel alive and uncertain.", 0.50d, SceneDirectorTargetKind.Item, 0.50d, 0.42d, 0.46d, 0.30d, 0d, 0.58d, 0.32d, 0.98d),
                Effect("RevealPulse", "VS|SD.Local.RevealPulse", "Creature reveal", "Focuses the eye on the final reveal instead of washing out the frame.", 0.70d, SceneDirectorTargetKind.Range, 0.50d, 0.50d, 0d, 0d, 0.38d, 0.82d, 0.36d, 1.16d),
                Effect("OminousPulse", "VS|SD.Local.OminousPulse", "Aftershock pressure", "Adds a final threat beat after the reveal.", 0.55d, SceneDirectorTargetKind.Range, 0.50d, 0.54d, 0d, 0d, 0.40d, 0.68d, 0.42d, 1.02d)
            ],
            "science_space_fact" =>
            [
                Effect("AttentionSweep", "VS|SD.Local.AttentionSweep", "Scale focus", "Highlights the part that explains the scale.", 0.34d, SceneDirectorTargetKind.Item, 0.50d, 0.48d, 0.48d, 0.30d, 0d, 0.54d, 0.28d, 0.82d),
                Effect("RevealPulse", "VS|SD.Local.RevealPulse", "Wonder pulse", "Gives the big idea a clean moment without making it horror-like.", 0.58d, SceneDirectorTargetKind.Range, 0.50d, 0.50d, 0d, 0d, 0.34d, 0.62d, 0.30d, 0.88d),
                Effect("BeatBlur", "VS|SD.Beat.Blur", "Scale blur beat", "Adds a quick motion blur hit for the scale moment without adding atmosphere.", 0.44d, SceneDirectorTargetKind.Item, 0.50d, 0.50d, 0.42d, 0.32d, 0d, 0.58d, 0.30d, 0.32d),
                Effect("AttentionSweep", "VS|SD.Local.AttentionSweep", "Final explanation focus", "Keeps the last fact readable instead of just flashy.", 0.62d, SceneDirectorTargetKind.Item, 0.50d, 0.50d, 0.42d, 0.30d, 0d, 0.56d, 0.28d, 0.82d)
            ],
            "epic_comparison" =>
            [
                Effect("AttentionSweep", "VS|SD.Local.AttentionSweep", "Comparison focus", "Makes the compared object readable before impact.", 0.32d, SceneDirectorTargetKind.Item, 0.50d, 0.50d, 0.48d, 0.34d, 0d, 0.60d, 0.30d, 0.84d),
                Effect("PowerSurge", "VS|SD.Local.PowerSurge", "Scale impact", "Adds energy where the bigger or stronger item appears.", 0.54d, SceneDirectorTargetKind.Range, 0.50d, 0.50d, 0d, 0d, 0.34d, 0.76d, 0.32d, 0.82d),
                Effect("RevealPulse", "VS|SD.Local.RevealPulse", "Winner reveal", "Makes the final winner/payoff land clearly.", 0.70d, SceneDirectorTargetKind.Range, 0.50d, 0.52d, 0d, 0d, 0.36d, 0.82d, 0.34d, 1.02d),
                Effect("BeatFlash", "VS|SD.Beat.Flash", "Scale flash", "Adds a quick beat flash around the bigger impact shot without adding atmosphere.", 0.42d, SceneDirectorTargetKind.Item, 0.50d, 0.48d, 0.42d, 0.32d, 0d, 0.70d, 0.30d, 0.28d)
            ],
            _ =>
            [
                Effect("AttentionSweep", "VS|SD.Local.AttentionSweep", "Focus sweep", "Guides the viewer to the important part of the shot.", 0.34d, SceneDirectorTargetKind.Item, 0.50d, 0.50d, 0.46d, 0.32d, 0d, 0.56d, 0.30d, 0.86d),
                Effect("RevealPulse", "VS|SD.Local.RevealPulse", "Payoff pulse", "Marks the final beat clearly.", 0.66d, SceneDirectorTargetKind.Range, 0.50d, 0.52d, 0d, 0d, 0.34d, 0.70d, 0.30d, 0.98d),
                Effect("BeatPull", "VS|SD.Beat.Pull", "Focus pull beat", "Adds a short attention pull without adding automatic atmosphere.", 0.44d, SceneDirectorTargetKind.Item, 0.50d, 0.54d, 0.42d, 0.32d, 0d, 0.60d, 0.30d, 0.34d)
            ]
        };
    }

    /// <summary>
    /// Fixed transition specs per recipe, keyed and normalized exactly like ResolveEffectPlan. A
    /// recipe key added in only one of the two tables gets its own specs there and the default list
    /// in the other. dark_mystery_fact, history_reveal, creature_lore and the default list have
    /// three entries; the others have four.
    /// </summary>
    private static IEnumerable<RecipeTransitionSpec> ResolveTransitionPlan(string recipeKey, SceneDirectorRecipeLookStrength strength)
    {
        var normalized = (recipeKey ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "dark_mystery_fact" =>
            [
                Transition("VS|Transition.SD.Gate", "Narrow mystery gate", "gate-in", "center-in", "narrow", 0.50d, 0.12d, 0.50d, 0.88d, 90d, 1.00d, 1.46d, 0.18d),
                Transition("VS|Transition.SD.DiagonalTear", "Cold diagonal tear", "diagonal-tear", "upper-right", "slash", 0.08d, 0.18d, 0.92d, 0.82d, 42d, 0.98d, 1.34d, 0.16d),
                Transition("VS|Transition.SD.Gate", "Answer gate", "gate-out", "vertical-squeeze", "reveal", 0.50d, 0.92d, 0.50d, 0.08d, -90d, 1.06d, 1.58d, 0.18d)
            ],
            "top5_countdown" =>
            [
                Transition("VS|Transition.SD.ForwardPush", "Forward count push", "push-right", "right", "count", 0.08d, 0.50d, 0.92d, 0.50d, 0d, 0.92d, 0.98d, 0.14d),
                Transition("VS|Transition.SD.ForwardPush", "Upward ranking push", "push-up", "up", "count", 0.50d, 0.88d, 0.50d, 0.12d, -90d, 0.88d, 0.92d, 0.14d),
                Transition("VS|Transition.SD.ForwardPush", "Reverse count push", "push-left", "left", "count", 0.92d, 0.50d, 0.08d, 0.50d, 180d, 0.90d, 0.98d, 0.14d),
                Transition("VS|Transition.SD.Gate", "Number one gate", "gate-in", "center", "payoff", 0.12d, 0.50d, 0.88d, 0.50d, 0d, 1.02d, 1.14d, 0.16d)
            ],
            "history_reveal" =>
            [
                Transition("VS|Transition.SD.Gate", "Archive gate", "gate-in", "vertical", "archive", 0.50d, 0.10d, 0.50d, 0.90d, 90d, 0.86d, 1.22d, 0.16d),
                Transition("VS|Transition.SD.ForwardPush", "Evidence push", "push-right", "right", "proof", 0.10d, 0.50d, 0.90d, 0.50d, 0d, 0.82d, 1.04d, 0.14d),
                Transition("VS|Transition.SD.DiagonalTear", "Historical tear", "diagonal-tear", "lower-left", "aged", 0.12d, 0.82d, 0.88d, 0.18d, -42d, 0.90d, 1.24d, 0.16d)
            ],
            "creature_lore" =>
            [
                Transition("VS|Transition.SD.DiagonalTear", "Claw tear", "diagonal-tear", "upper-left", "claw", 0.88d, 0.16d, 0.10d, 0.84d, 138d, 1.05d, 1.38d, 0.16d),
                Transition("VS|Transition.SD.Gate", "Shadow gate", "gate-in", "center-in", "threat", 0.50d, 0.92d, 0.50d, 0.08d, -90d, 1.00d, 1.42d, 0.18d),
                Transition("VS|Transition.SD.DiagonalTear", "Reveal tear", "diagonal-tear", "lower-right", "reveal", 0.10d, 0.84d, 0.90d, 0.16d, -38d, 1.12d, 1.54d, 0.18d)
            ],
            "science_space_fact" =>
            [
                Transition("VS|Transition.SD.ForwardPush", "Orbit push", "orbit-push", "arc-right", "orbit", 0.18d, 0.72d, 0.84d, 0.28d, -32d, 0.82d, 1.02d, 0.14d),
                Transition("VS|Transition.SD.Gate", "Scale gate", "scale-gate", "vertical-open", "clean", 0.50d, 0.90d, 0.50d, 0.10d, -90d, 0.86d, 1.18d, 0.16d),
                Transition("VS|Transition.SD.DiagonalTear", "Comet diagonal", "comet-tear", "upper-right", "surprise", 0.08d, 0.20d, 0.92d, 0.80d, 40d, 0.90d, 1.20d, 0.16d),
                Transition("VS|Transition.SD.ForwardPush", "Reverse orbit push", "orbit-push-left", "arc-left", "orbit", 0.82d, 0.28d, 0.18d, 0.72d, 148d, 0.84d, 1.02d, 0.14d)
            ],
            "epic_comparison" =>
            [
                Transition("VS|Transition.SD.ForwardPush", "Impact push", "impact-push", "right", "versus", 0.10d, 0.50d, 0.90d, 0.50d, 0d, 1.00d, 0.98d, 0.14d),
                Transition("VS|Transition.SD.DiagonalTear", "Contrast tear", "diagonal-tear", "upper-right", "contrast", 0.08d, 0.18d, 0.92d, 0.82d, 42d, 1.04d, 1.14d, 0.16d),
                Transition("VS|Transition.SD.Gate", "Winner gate", "winner-gate", "center", "payoff", 0.50d, 0.88d, 0.50d, 0.12d, -90d, 1.10d, 1.20d, 0.16d),
                Transition("VS|Transition.SD.ForwardPush", "Final push", "final-push", "left", "payoff", 0.90d, 0.50d, 0.10d, 0.50d, 180d, 1.02d, 1.02d, 0.14d)
            ],
            _ =>
            [
                Transition("VS|Transition.SD.ForwardPush", "Clean push", "push-right", "right", "clean", 0.10d, 0.50d, 0.90d, 0.50d, 0d, 0.90d, 1.02d, 0.14d),
                Transition("VS|Transition.SD.Gate", "Clean gate", "gate-in", "center", "clean", 0.50d, 0.90d, 0.50d, 0.10d, -90d, 0.90d, 1.18d, 0.16d),
                Transition("VS|Transition.SD.DiagonalTear", "Clean diagonal", "diagonal-tear", "upper-right", "clean", 0.08d, 0.18d, 0.92d, 0.82d, 42d, 0.90d, 1.12d, 0.16d)
            ]
        };
    }

    /// <summary>
    /// Takes the longer of the recipe's two beat transition durations, scales it by strength and
    /// clamps it. With beats 0.9 and 1.3 the base is 1.3: Subtle gives 0.936, Bold 1.365 and
    /// Balanced 1.144. The recipe must be non-null because its fields are read directly.
    /// </summary>
    private static double ResolveTransitionDuration(CreatorRecipeDefinition recipe, SceneDirectorRecipeLookStrength strength)
    {
        var baseDuration = Math.Max(recipe.Beat1TransitionDurationSec, recipe.Beat2TransitionDurationSec);
        // Bases of 0.05 or less count as unset and become 1.12. Subtle then gives 0.8064, Bold
        // 1.176 and Balanced 0.9856.
        if (baseDuration <= 0.05) baseDuration = 1.12;
        return strength switch
        {
            SceneDirectorRecipeLookStrength.Subtle => Clamp(baseDuration * 0.72d, 0.52d, 1.12d),
            SceneDirectorRecipeLookStrength.Bold => Clamp(baseDuration * 1.05d, 0.80d, 1.72d),
            _ => Clamp(baseDuration * 0.88d, 0.66d, 1.38d)
        };
    }
}

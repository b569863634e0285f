/*
 * Picks one scene theme for a three-image hook sequence and turns it into a plan that gives phases
 * A, B and C owner tags, pressures and effect IDs. Build replaces null inputs with defaults and
 * joins the story text into one lowercase string. It scores nine themes from keyword hits, image
 * descriptors, heuristics and an optional scene pack, ranks them, and may boost the pack's own
 * theme when pack confidence is at least 0.72. It then builds a base plan, overlays the pack's
 * role tags, and fills the arc, summary and diagnostic fields. ApplyToContract and ApplyToPlan
 * take a plan returned by Build and copy it into a contract or hook plan, doing nothing unless the
 * plan is marked available.
 */
using Serilog;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.HookEngine.Filmic;

namespace RalmeDor.Core.Obdemex.SceneUnderstanding;

public sealed partial class SceneUnderstandingController
{
    /// <summary>
    /// One logger shared by every instance, tagged with this controller type as its source context.
    /// </summary>
    private static readonly ILogger Log = Serilog.Log.ForContext<SceneUnderstandingController>();

    /// <summary>
    /// Ranks themes once, may re-rank after a scene pack override, and builds the plan from the
    /// final first and second themes. The scores, confidence and ocean-threat values used in the
    /// plan and its summaries are the values left after any override. Calling the Apply methods
    /// before this has produced a plan leaves nothing to copy.
    /// </summary>
    public SceneUnderstandingPlan Build(
        HookEngineContext context,
        HookNarrativeDescriptor narrative,
        HookScoreSet scores,
        HookImageDescriptor image1,
        HookImageDescriptor image2,
        HookImageDescriptor image3,
        HookSceneHeuristicSet heuristics1,
        HookSceneHeuristicSet heuristics2,
        HookSceneHeuristicSet heuristics3,
        HookSceneFocusProfile focus,
        HookActionContract contract,
        ScenePackUnderstanding? scenePack)
    {
        // Later steps read properties on these objects without null checks, so each missing input
        // becomes an empty default. contract and scenePack stay null: BuildText reads contract
        // through null-conditional access, and a null scenePack means "no pack" everywhere below.
        context ??= new HookEngineContext();
        narrative ??= new HookNarrativeDescriptor();
        scores ??= new HookScoreSet();
        image1 ??= new HookImageDescriptor();
        image2 ??= new HookImageDescriptor();
        image3 ??= new HookImageDescriptor();
        heuristics1 ??= new HookSceneHeuristicSet();
        heuristics2 ??= new HookSceneHeuristicSet();
        heuristics3 ??= new HookSceneHeuristicSet();
        focus ??= new HookSceneFocusProfile();

        // A new bootstrapper is created on each call. Its status is only logged and stored in
        // ModelsSummary, and it does not change how themes are scored.
        SceneUnderstandingModelBootstrapper bootstrapper = new();
        SceneModelBootstrapStatus modelStatus = bootstrapper.EnsureAssetsPresent();
        Log.Information("[SCENE_MODEL_STATUS] {Summary}", modelStatus);

        // Every keyword check below runs against this single lowercase string, so a keyword counts
        // if it appears anywhere in the hook line, story, narrative fields or contract reading.
        string text = BuildText(context, narrative, contract);
        // The narrative segment list is passed empty. The out score feeds the OceanThreat base
        // score and is reported later in the pack summary.
        bool oceanThreat = HookOceanThreatAnalyzer.IsOceanThreatContext(
            context,
            narrative,
            Array.Empty<HookNarrativeSegment>(),
            focus,
            image1,
            image2,
            image3,
            heuristics1,
            heuristics2,
            heuristics3,
            out double oceanThreatScore);
        // This call passes scenePack, so it uses the overload that adds pack boosts and does not
        // clamp scores to 0..1.
        Dictionary<SceneUnderstandingTheme, double> themeScores = BuildThemeScores(
            text,
            narrative,
            scores,
            image1,
            image2,
            image3,
            heuristics1,
            heuristics2,
            heuristics3,
            focus,
            scenePack,
            oceanThreat,
            oceanThreatScore);
        // OrderByDescending is a stable sort, so themes with equal scores keep the order in which
        // the dictionary lists them.
        List<KeyValuePair<SceneUnderstandingTheme, double>> ranked = themeScores
            .OrderByDescending(x => x.Value)
            .ToList();
        // With fewer than two ranked entries, the missing slots fall back to Unknown and a score
        // of 0.
        SceneUnderstandingTheme first = ranked.Count > 0 ? ranked[0].Key : SceneUnderstandingTheme.Unknown;
        SceneUnderstandingTheme second = ranked.Count > 1 ? ranked[1].Key : SceneUnderstandingTheme.Unknown;
        double topScore = ranked.Count > 0 ? ranked[0].Value : 0d;
        double runnerUp = ranked.Count > 1 ? ranked[1].Value : 0d;
        // Confidence is held in 0.42..1. A top score of 0.30 becomes 0.42, and a boosted score of
        // 1.35 becomes 1.
        double confidence = Math.Max(0.42d, Math.Min(1d, topScore));

        // The pack can override the ranking only when its confidence is at least 0.72 and its
        // mapped theme differs from the current winner. A pack theme that already won needs no
        // extra boost.
        if (scenePack is not null && scenePack.Confidence >= 0.72d)
        {
            SceneUnderstandingTheme packTheme = MapTheme(scenePack.PrimaryTheme);
            if (packTheme != SceneUnderstandingTheme.Unknown && packTheme != first)
            {
                // With pack confidence 0.80 the boost is 0.74 + 0.176 = 0.916, and fire or
                // creature themes get 0.10 more, giving 1.016. This is added on top of the pack
                // boost already applied inside BuildThemeScores.
                double boost = 0.74d + (scenePack.Confidence * 0.22d);
                if (packTheme == SceneUnderstandingTheme.InfernalFire || packTheme == SceneUnderstandingTheme.CreatureDominance)
                {
                    boost += 0.10d;
                }

                BoostTheme(themeScores, packTheme, boost);
                // A confident fire reading cancels a weak ocean threat, meaning one scored below
                // 0.78. For example, an ocean threat score of 0.60 drops to 0.38, and the
                // OceanThreat theme is capped at 0.34 + 0.38 × 0.20 = 0.416. The indexer read is
                // safe because BuildThemeScores always inserts the OceanThreat key.
                if (packTheme == SceneUnderstandingTheme.InfernalFire && oceanThreat && oceanThreatScore < 0.78d)
                {
                    oceanThreat = false;
                    oceanThreatScore = Math.Min(oceanThreatScore, 0.38d);
                    themeScores[SceneUnderstandingTheme.OceanThreat] = Math.Min(themeScores[SceneUnderstandingTheme.OceanThreat], 0.34d + (oceanThreatScore * 0.20d));
                }
                // Ranking runs again after the boost, so the pack theme usually moves up, but a
                // theme with a higher score can still stay first.
                ranked = themeScores
                    .OrderByDescending(x => x.Value)
                    .ToList();
                first = ranked.Count > 0 ? ranked[0].Key : SceneUnderstandingTheme.Unknown;
                second = ranked.Count > 1 ? ranked[1].Key : SceneUnderstandingTheme.Unknown;
                topScore = ranked.Count > 0 ? ranked[0].Value : 0d;
                runnerUp = ranked.Count > 1 ? ranked[1].Value : 0d;
                // Confidence can only rise here. It keeps the earlier value when the new top score
                // is lower.
                confidence = Math.Max(confidence, Math.Min(1d, topScore));
            }
        }

        // CreateBasePlan adds 0.12 × pack confidence to this confidence and clamps the result
        // again.
        SceneUnderstandingPlan plan = CreateBasePlan(first, second, confidence, scenePack);
        // The pack's role tags must overlay the base plan after it exists. They replace the theme
        // defaults only where the pack provides a tag.
        ApplyScenePackRolePlan(plan, scenePack);
        plan.ControllerVersion = "SceneController.v2-owner";
        // The same 0.72 gate as above. This time it adjusts only the strategy family, and it does
        // so even when the pack theme did not end up first.
        if (scenePack is not null && scenePack.Confidence >= 0.72d)
        {
            SceneUnderstandingTheme packTheme = MapTheme(scenePack.PrimaryTheme);
            if (packTheme == SceneUnderstandingTheme.InfernalFire)
            {
                // A confident fire pack always forces slow transformation dread, whatever theme
                // ranked first.
                plan.PreferredStrategyFamily = HookStrategyFamily.SlowTransformationDread;
            }
            else if (packTheme == SceneUnderstandingTheme.CreatureDominance && plan.PreferredStrategyFamily == HookStrategyFamily.EnvironmentalOmen)
            {
                // A confident creature pack replaces the strategy only when it is the
                // environmental omen default, so other families that were already chosen stay as
                // they are.
                plan.PreferredStrategyFamily = HookStrategyFamily.PredatorApproach;
            }
        }
        // Both Apply methods return early when IsAvailable is false. OwnerLocked follows the same
        // flag.
        plan.IsAvailable = first != SceneUnderstandingTheme.Unknown;
        plan.OwnerLocked = plan.IsAvailable;
        plan.ModelsSummary = modelStatus.ToString();
        // The pack-aware overload is used. It falls back to image and heuristic figures when the
        // pack is null or has no frames.
        plan.DetectionSummary = BuildDetectionSummary(
            image1,
            image2,
            image3,
            heuristics1,
            heuristics2,
            heuristics3,
            focus,
            scenePack);
        // The summary receives the post-override ranking values and ocean-threat state, not the
        // first-pass ones.
        plan.ScenePackSummary = BuildScenePackSummary(scenePack, first, second, topScore, runnerUp, focus, oceanThreat, oceanThreatScore);
        plan.SequenceNodeCount = context.ResolvedNodeCount;
        // BuildSceneArcPlan may return null. The three lines below then fall back to Unknown and
        // empty strings.
        plan.SceneArcPlan = BuildSceneArcPlan(context, plan, narrative, scores, focus, scenePack);
        plan.ArcType = plan.SceneArcPlan?.ArcType ?? SceneArcType.Unknown;
        plan.ArcSummary = plan.SceneArcPlan?.BuildCompactSummary() ?? string.Empty;
        // Only the first three image-delta summaries are joined, with a bullet separator, to keep
        // the text short.
        plan.DeltaSummary = plan.SceneArcPlan is null
            ? string.Empty
            : string.Join(" • ", plan.SceneArcPlan.ImageDeltas.Take(3).Select(x => x.Summary));
        // Called only after the theme, strategy, phases and summaries above are set.
        plan.Summary = plan.BuildCompactSummary();
        // Pack and detection summaries are always added. Arc and delta lines are added only when
        // they are non-blank. The input text goes last, cut to 220 characters.
        plan.Diagnostics.Add(plan.ScenePackSummary);
        plan.Diagnostics.Add(plan.DetectionSummary);
        if (!string.IsNullOrWhiteSpace(plan.ArcSummary))
        {
            plan.Diagnostics.Add(plan.ArcSummary);
        }
        if (!string.IsNullOrWhiteSpace(plan.DeltaSummary))
        {
            plan.Diagnostics.Add($"Delta={plan.DeltaSummary}");
        }
        plan.Diagnostics.Add($"Text={Trim(text, 220)}");
        // Logs the final theme, strategy and the primary owner of each phase as one structured
        // event for this card.
        Log.Information(
            "[SCENE_OWNER_LOCK] Card={CardId} Theme={Theme} Strategy={Strategy} A={SceneA} B={SceneB} C={SceneC} Confidence={Confidence:F2}",
            context.CardId,
            plan.PrimaryTheme,
            plan.PreferredStrategyFamily,
            plan.SceneA.PrimaryOwnerTag,
            plan.SceneB.PrimaryOwnerTag,
            plan.SceneC.PrimaryOwnerTag,
            plan.Confidence);
        return plan;
    }

    /// <summary>
    /// Merges a plan into an action contract so the contract's primary strategy and scene reading
    /// follow the plan. Existing confidence and decisiveness values are only ever raised, and
    /// existing text is kept after the plan's text.
    /// </summary>
    public void ApplyToContract(SceneUnderstandingPlan plan, HookActionContract contract)
    {
        if (plan is null || contract is null || !plan.IsAvailable)
        {
            return;
        }

        contract.SceneUnderstandingPlan = plan;
        contract.PrimaryFamily = plan.PreferredStrategyFamily;
        // Confidence is capped at 0.98 but never lowered. With a plan confidence of 1.0 and a
        // contract confidence of 0.6, the result is 0.98.
        contract.Confidence = Math.Max(contract.Confidence, Math.Min(0.98d, plan.Confidence));
        // Decisiveness is 0.70 + 0.20 × plan confidence. A plan confidence of 0.90 gives 0.88, and
        // the value is capped at 0.98.
        contract.Decisiveness = Math.Max(contract.Decisiveness, Math.Min(0.98d, 0.70d + (plan.Confidence * 0.20d)));
        // The plan's theme summary goes first, and any existing reading is kept after a pipe
        // separator.
        contract.PrimarySceneReading = string.IsNullOrWhiteSpace(contract.PrimarySceneReading)
            ? plan.ThemeSummary
            : $"{plan.ThemeSummary} | {contract.PrimarySceneReading}";
        contract.Summary = string.IsNullOrWhiteSpace(contract.Summary)
            ? plan.Summary
            : $"{plan.Summary} | {contract.Summary}";

        // The preferred family's hypothesis is marked primary with a score of at least 0.96. Other
        // hypotheses keep whatever IsPrimary flag they already had.
        EnsureHypothesis(contract, plan.PreferredStrategyFamily, Math.Max(0.96d, plan.Confidence), "Scene controller owner lock", $"Scene pack controller selected {plan.PrimaryTheme}.");
        // Each alternative is skipped when it equals the preferred family, so the primary
        // hypothesis is not downgraded to an alternative.
        AddAlternativeHypothesis(contract, plan, HookStrategyFamily.PresenceBehindSubject, 0.54d, "Presence-led handoff remains available when image C carries creature dominance.");
        AddAlternativeHypothesis(contract, plan, HookStrategyFamily.PayoffProtection, 0.52d, "Payoff lock remains available for the final ownership handoff.");
        contract.ForbiddenInterpretations.Add("Scene controller locked the owner chain. Downstream systems may execute, not reinterpret the theme.");
        // Removes blank entries, drops case-insensitive duplicates and keeps the first six. The
        // lock line was appended last, so it survives only when fewer than six distinct entries
        // come before it.
        contract.ForbiddenInterpretations = contract.ForbiddenInterpretations
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(6)
            .ToList();
    }

    /// <summary>
    /// Copies the plan's arc, effect IDs and explanations into a hook plan. A beat effect is kept
    /// unless the plan has a non-blank replacement for it.
    /// </summary>
    public void ApplyToPlan(SceneUnderstandingPlan plan, HookPlan hookPlan)
    {
        if (plan is null || hookPlan is null || !plan.IsAvailable)
        {
            return;
        }

        hookPlan.SceneUnderstandingPlan = plan;
        hookPlan.SceneArcPlan = plan.SceneArcPlan;
        hookPlan.StrategyFamilyLabel = plan.PreferredStrategyFamily.ToString();
        hookPlan.PreHookEffectId = plan.PreHookEffectId;
        hookPlan.Transition12EffectId = plan.Transition12EffectId;
        hookPlan.Transition23EffectId = plan.Transition23EffectId;
        // A blank plan accent leaves the hook plan's existing beat effect in place. Beat 3 takes
        // the plan's payoff effect.
        hookPlan.Beat1EffectId = string.IsNullOrWhiteSpace(plan.Beat1AccentEffectId) ? hookPlan.Beat1EffectId : plan.Beat1AccentEffectId;
        hookPlan.Beat2EffectId = string.IsNullOrWhiteSpace(plan.Beat2AccentEffectId) ? hookPlan.Beat2EffectId : plan.Beat2AccentEffectId;
        hookPlan.Beat3EffectId = string.IsNullOrWhiteSpace(plan.PayoffEffectId) ? hookPlan.Beat3EffectId : plan.PayoffEffectId;
        // The motion effect is chosen from phase A's primary owner. Tags that are not in the table
        // keep the hook plan's current motion effect.
        hookPlan.MotionEffectId = ResolveLegacyMotionEffectId(plan.SceneA.PrimaryOwnerTag, hookPlan.MotionEffectId);
        hookPlan.TargetWishSummary = string.IsNullOrWhiteSpace(hookPlan.TargetWishSummary)
            ? plan.ThemeSummary
            : $"{plan.ThemeSummary} | {hookPlan.TargetWishSummary}";
        hookPlan.ActionContractSummary = string.IsNullOrWhiteSpace(hookPlan.ActionContractSummary)
            ? plan.Summary
            : $"{plan.Summary} | {hookPlan.ActionContractSummary}";
        // Inserting at 0, 1 and then 2 puts the scene explanation lines at the front in that
        // order. Index 2 is valid because the two inserts before it always add two entries.
        hookPlan.WhyThisSuggestion.Insert(0, $"Scene controller locked theme {plan.PrimaryTheme}.");
        hookPlan.WhyThisSuggestion.Insert(1, $"Owner chain: A={plan.SceneA.PrimaryOwnerTag}, B={plan.SceneB.PrimaryOwnerTag}, C={plan.SceneC.PrimaryOwnerTag}.");
        if (plan.SceneArcPlan is not null)
        {
            // The arc summary is appended after the plan and contract summaries set above.
            hookPlan.ActionContractSummary = string.IsNullOrWhiteSpace(hookPlan.ActionContractSummary)
                ? $"Arc={plan.SceneArcPlan.BuildCompactSummary()}"
                : $"{hookPlan.ActionContractSummary} | Arc={plan.SceneArcPlan.BuildCompactSummary()}";
            hookPlan.WhyThisSuggestion.Insert(2, $"Scene arc: {plan.SceneArcPlan.BuildCompactSummary()}");
        }
        // After blank lines are removed, only the first eight explanations are kept, so older
        // entries at the end may be dropped.
        hookPlan.WhyThisSuggestion = hookPlan.WhyThisSuggestion
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Take(8)
            .ToList();
    }

    /// <summary>
    /// Joins the hook line, story, narrative fields and contract text with spaces, skipping null
    /// and blank parts, then lowercases the result with invariant culture.
    /// </summary>
    private static string BuildText(HookEngineContext context, HookNarrativeDescriptor narrative, HookActionContract contract)
    {
        return string.Join(" ", new[]
        {
            context?.HookLineText,
            context?.FullStoryText,
            narrative?.PrimarySubject,
            narrative?.PrimaryAction,
            narrative?.PrimaryObject,
            narrative?.NarrativeEventsSummary,
            contract?.PrimarySceneReading,
            contract?.Summary
        }.Where(x => !string.IsNullOrWhiteSpace(x))).ToLowerInvariant();
    }

    /// <summary>
    /// Counts how many distinct keywords appear in the text, not how many times they occur.
    /// Matching is a case-insensitive substring search, so "burn" also matches inside "burning".
    /// For "the burning sea", "burn" and "burning" give 2 hits for the fire list.
    /// </summary>
    private static int CountKeywords(string text, params string[] keywords)
    {
        // Blank text, or a null or empty keyword array, gives 0. Blank keywords inside the array
        // are skipped.
        if (string.IsNullOrWhiteSpace(text) || keywords is null || keywords.Length == 0)
        {
            return 0;
        }

        int count = 0;
        for (int i = 0; i < keywords.Length; i++)
        {
            string keyword = keywords[i];
            if (string.IsNullOrWhiteSpace(keyword))
            {
                continue;
            }

            if (text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Maps phase A's owner tag to a motion effect ID. Known tags get a fixed effect. Any other tag
    /// keeps the fallback, or gets the anchor-flow effect when the fallback is blank.
    /// </summary>
    private static string ResolveLegacyMotionEffectId(string? ownerTag, string? fallback)
    {
        return ownerTag switch
        {
            "FireHeat" => "VS|ShadowDelay",
            "TechWake" => "VS|Motion.CineAnchorFlow",
            "CreatureCorruption" => "VS|Motion.CinePayoffLock",
            "SacredCosmic" => "VS|Motion.CinePayoffLock",
            "ShadowPresence" => "VS|Motion.CineAnchorFlow",
            "ReflectionSurface" => "VS|Motion.CineAnchorFlow",
            "DustBattlefield" => "VS|Motion.CineAnchorFlow",
            "ArcaneForce" => "VS|Motion.CineAnchorFlow",
            _ => string.IsNullOrWhiteSpace(fallback) ? "VS|Motion.CineAnchorFlow" : fallback!
        };
    }

    /// <summary>
    /// Cuts value to max characters and appends an ellipsis, so a cut result is max + 1 characters
    /// long. Null becomes empty, and whitespace-only text is returned unchanged.
    /// </summary>
    private static string Trim(string value, int max)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length <= max)
        {
            return value ?? string.Empty;
        }

        return value.Substring(0, max) + "…";
    }

    /// <summary>
    /// Holds a value in 0..1. For example, 1.3 becomes 1 and -0.2 becomes 0.
    /// </summary>
    private static double Clamp01(double value)
    {
        return Math.Max(0d, Math.Min(1d, value));
    }

    /// <summary>
    /// Scores the nine themes as weighted sums of keyword hits and image, heuristic and focus
    /// signals, each clamped to 0..1. It takes no scene pack. With an ocean threat score of 0.5,
    /// the ocean base is 0.62 + 0.14 = 0.76, and three keyword hits add 0.165 before any image
    /// terms.
    /// </summary>
    private static Dictionary<SceneUnderstandingTheme, double> BuildThemeScores(
        string text,
        HookNarrativeDescriptor narrative,
        HookScoreSet scores,
        HookImageDescriptor image1,
        HookImageDescriptor image2,
        HookImageDescriptor image3,
        HookSceneHeuristicSet heuristics1,
        HookSceneHeuristicSet heuristics2,
        HookSceneHeuristicSet heuristics3,
        HookSceneFocusProfile focus,
        bool oceanThreat,
        double oceanThreatScore)
    {
        // The ocean-threat flag alone adds at least 0.62, so a detected threat outweighs several
        // keyword hits for any other theme.
        double oceanScore = (oceanThreat ? 0.62d + (oceanThreatScore * 0.28d) : 0d)
            + CountKeywords(text, "ocean", "water", "sea", "deep", "hull", "ship", "waves", "beneath", "below", "kraken", "tentacle", "abyss", "submerged") * 0.055d
            + (image1.ReflectionOpportunity * 0.12d)
            + (image2.ReflectionOpportunity * 0.08d)
            + (image1.LeakSurface * 0.10d)
            + (image2.LeakSurface * 0.08d)
            + (focus.DepthPriority * 0.10d)
            + (heuristics1.ReflectionBandScore * 0.06d);

        double fireScore = CountKeywords(text, "fire", "flame", "burn", "burning", "inferno", "lava", "embers", "ember", "hell", "molten", "scorched", "ignite") * 0.07d
            + (narrative.ShockScore * 0.08d)
            + (scores.HorrorScore * 0.05d)
            + (image3.Contrast * 0.06d)
            + (image3.DarkEdgeCoverage * 0.04d);

        double creatureScore = CountKeywords(text, "monster", "creature", "beast", "jaw", "teeth", "eyes", "fins", "horn", "mutation", "mutated", "tentacle", "presence", "watcher", "shadow mass") * 0.072d
            + (narrative.HorrorScore * 0.10d)
            + (scores.ShockScore * 0.06d)
            + (image3.FacePresenceProxy * 0.10d)
            + (image3.EyeFocusProxy * 0.06d);

        double arcaneScore = CountKeywords(text, "magic", "arcane", "rune", "runes", "ritual", "portal", "sigil", "spell", "sorcery", "summon", "mana", "enchanted") * 0.08d
            + (narrative.SurrealScore * 0.08d)
            + (focus.ReflectionPriority * 0.05d)
            + (focus.DepthPriority * 0.03d);

        double sacredScore = CountKeywords(text, "sacred", "holy", "divine", "celestial", "cosmic", "halo", "angel", "altar", "artifact", "relic", "prophecy", "heaven", "star", "stars") * 0.078d
            + (narrative.DiscoveryScore * 0.06d)
            + (heuristics3.BrightHotspotScore * 0.10d);

        double techScore = CountKeywords(text, "tech", "system", "reactor", "terminal", "machine", "robot", "android", "cyber", "core", "signal", "scanner", "mech", "wake") * 0.082d
            + (heuristics1.ControlPanelScore * 0.14d)
            + (heuristics2.ControlPanelScore * 0.08d)
            + (heuristics1.DominantLightSourceScore * 0.08d);

        double corridorScore = CountKeywords(text, "corridor", "hallway", "hall", "door", "window", "threshold", "behind", "watcher", "lurking", "haunted", "footsteps") * 0.074d
            + (heuristics1.EnclosureScore * 0.10d)
            + (heuristics1.EdgeDarknessScore * 0.10d)
            + (focus.ThresholdPriority * 0.08d);

        double reflectionScore = CountKeywords(text, "reflection", "mirror", "visor", "glass", "chrome", "double", "breach", "puddle", "shimmer") * 0.078d
            + (image1.ReflectionOpportunity * 0.12d)
            + (image2.ReflectionOpportunity * 0.10d)
            + (heuristics1.ReflectionBandScore * 0.10d);

        double dustScore = CountKeywords(text, "dust", "sand", "storm", "fog", "mist", "smoke", "ruins", "wasteland", "battlefield", "debris", "ash") * 0.078d
            + (heuristics1.EdgeDarknessScore * 0.08d)
            + (heuristics2.EnclosureScore * 0.04d)
            + (focus.DepthPriority * 0.05d);

        // Every theme key is present, so callers can use the indexer on any theme without
        // TryGetValue.
        return new Dictionary<SceneUnderstandingTheme, double>
        {
            [SceneUnderstandingTheme.OceanThreat] = Clamp01(oceanScore),
            [SceneUnderstandingTheme.InfernalFire] = Clamp01(fireScore),
            [SceneUnderstandingTheme.CreatureDominance] = Clamp01(creatureScore),
            [SceneUnderstandingTheme.ArcaneRitual] = Clamp01(arcaneScore),
            [SceneUnderstandingTheme.SacredCosmic] = Clamp01(sacredScore),
            [SceneUnderstandingTheme.TechWake] = Clamp01(techScore),
            [SceneUnderstandingTheme.CorridorWatcher] = Clamp01(corridorScore),
            [SceneUnderstandingTheme.ReflectionBreach] = Clamp01(reflectionScore),
            [SceneUnderstandingTheme.DustWasteland] = Clamp01(dustScore)
        };
    }

    /// <summary>
    /// Builds a plan from a fixed template for each primary theme. Each template sets a strategy
    /// family, the owners, pressure and notes for all three phases, and the beat and payoff
    /// effects. It then adjusts two secondary tags based on score thresholds.
    /// </summary>
    private static SceneUnderstandingPlan CreatePlan(
        SceneUnderstandingTheme primaryTheme,
        SceneUnderstandingTheme secondaryTheme,
        double confidence,
        string text,
        HookSceneFocusProfile focus,
        HookImageDescriptor image1,
        HookImageDescriptor image2,
        HookImageDescriptor image3,
        HookScoreSet scores,
        bool oceanThreat,
        double oceanThreatScore)
    {
        SceneUnderstandingPlan plan = new()
        {
            PrimaryTheme = primaryTheme,
            Confidence = confidence,
            ThemeSummary = $"Primary={primaryTheme}; Secondary={secondaryTheme}; Focus={focus.FocusMode}; OceanThreat={oceanThreat} {oceanThreatScore:0.00}"
        };

        // Pressure rises from phase A to phase C in every template, for example 0.56, 0.78 and
        // 1.00 for the ocean theme, so the payoff always carries the most pressure.
        switch (primaryTheme)
        {
            case SceneUnderstandingTheme.OceanThreat:
                plan.PreferredStrategyFamily = HookStrategyFamily.EnvironmentalOmen;
                ConfigurePhase(plan.SceneA, "ReflectionSurface", "ShadowPresence", 0.56d, "Open on water/reflection pressure, not generic dust.");
                ConfigurePhase(plan.SceneB, "ShadowPresence", "ReflectionSurface", 0.78d, "Escalate into under-surface dread before the creature commits.");
                ConfigurePhase(plan.SceneC, "CreatureCorruption", "ShadowPresence", 1.00d, "Payoff must finally expose creature ownership.");
                plan.Beat1AccentEffectId = "VS|Motion.CineAnchorFlow";
                plan.Beat2AccentEffectId = "VS|Motion.CineAnchorFlow";
                plan.PayoffEffectId = "VS|Payoff.PresenceShock";
                break;
            case SceneUnderstandingTheme.InfernalFire:
                plan.PreferredStrategyFamily = HookStrategyFamily.SlowTransformationDread;
                ConfigurePhase(plan.SceneA, "FireHeat", "DustBattlefield", 0.58d, "Start with heat and ember pressure, not generic shadow drift.");
                ConfigurePhase(plan.SceneB, "FireHeat", "CreatureCorruption", 0.82d, "Build must carry burning transformation pressure.");
                ConfigurePhase(plan.SceneC, "CreatureCorruption", "FireHeat", 1.00d, "Payoff exposes the transformed dominant form.");
                plan.Beat1AccentEffectId = "VS|ShadowDelay";
                plan.Beat2AccentEffectId = "VS|ShadowDelay";
                plan.PayoffEffectId = "VS|Motion.CinePayoffLock";
                break;
            case SceneUnderstandingTheme.ArcaneRitual:
                plan.PreferredStrategyFamily = HookStrategyFamily.SlowTransformationDread;
                ConfigurePhase(plan.SceneA, "ArcaneForce", "ReflectionSurface", 0.52d, "Start with readable ritual force, not corridor fallback.");
                ConfigurePhase(plan.SceneB, "ArcaneForce", "SacredCosmic", 0.76d, "Build layers ritual charge into visible escalation.");
                ConfigurePhase(plan.SceneC, "SacredCosmic", "ArcaneForce", 0.94d, "Payoff locks the awakened magical dominance.");
                plan.Beat1AccentEffectId = "VS|Motion.CineAnchorFlow";
                plan.Beat2AccentEffectId = "VS|Motion.CineAnchorFlow";
                plan.PayoffEffectId = "VS|Motion.CinePayoffLock";
                break;
            case SceneUnderstandingTheme.SacredCosmic:
                plan.PreferredStrategyFamily = HookStrategyFamily.PayoffProtection;
                ConfigurePhase(plan.SceneA, "SacredCosmic", "ArcaneForce", 0.50d, "Open on mythic presence instead of a generic shadow read.");
                ConfigurePhase(plan.SceneB, "SacredCosmic", "ReflectionSurface", 0.72d, "Escalate with larger cosmic pressure, not random local wobble.");
                ConfigurePhase(plan.SceneC, "SacredCosmic", "TechWake", 0.92d, "Payoff becomes a locked revelation.");
                plan.Beat1AccentEffectId = "VS|Motion.CineAnchorFlow";
                plan.Beat2AccentEffectId = "VS|Motion.CineAnchorFlow";
                plan.PayoffEffectId = "VS|Motion.CinePayoffLock";
                break;
            case SceneUnderstandingTheme.TechWake:
                plan.PreferredStrategyFamily = HookStrategyFamily.ThresholdLightTension;
                ConfigurePhase(plan.SceneA, "TechWake", "ReflectionSurface", 0.48d, "Start with system wake language and readable machine light.");
                ConfigurePhase(plan.SceneB, "TechWake", "SacredCosmic", 0.74d, "Escalation should feel like activation pressure, not dust fallback.");
                ConfigurePhase(plan.SceneC, "SacredCosmic", "TechWake", 0.90d, "Payoff locks the awakened system reveal.");
                plan.Beat1AccentEffectId = "VS|Motion.CineAnchorFlow";
                plan.Beat2AccentEffectId = "VS|Motion.CineAnchorFlow";
                plan.PayoffEffectId = "VS|Motion.CinePayoffLock";
                break;
            case SceneUnderstandingTheme.CorridorWatcher:
                plan.PreferredStrategyFamily = HookStrategyFamily.PresenceBehindSubject;
                ConfigurePhase(plan.SceneA, "ShadowPresence", "ReflectionSurface", 0.52d, "Open on lurking corridor pressure with real edge ownership.");
                ConfigurePhase(plan.SceneB, "ShadowPresence", "CreatureCorruption", 0.78d, "Build lets the watcher pressure become personal.");
                ConfigurePhase(plan.SceneC, "CreatureCorruption", "ShadowPresence", 0.96d, "Payoff finally commits the hidden presence.");
                plan.Beat1AccentEffectId = "VS|Motion.CineAnchorFlow";
                plan.Beat2AccentEffectId = "VS|Motion.CineAnchorFlow";
                plan.PayoffEffectId = "VS|Payoff.PresenceShock";
                break;
            case SceneUnderstandingTheme.ReflectionBreach:
                plan.PreferredStrategyFamily = HookStrategyFamily.ReflectionMismatch;
                ConfigurePhase(plan.SceneA, "ReflectionSurface", "ShadowPresence", 0.50d, "Open on mismatch and reflective instability.");
                ConfigurePhase(plan.SceneB, "ReflectionSurface", "CreatureCorruption", 0.74d, "Build turns reflective drift into breach pressure.");
                ConfigurePhase(plan.SceneC, "CreatureCorruption", "ReflectionSurface", 0.94d, "Payoff exposes what the reflection was hiding.");
                plan.Beat1AccentEffectId = "VS|Motion.CineAnchorFlow";
                plan.Beat2AccentEffectId = "VS|Motion.CineAnchorFlow";
                plan.PayoffEffectId = "VS|Payoff.PresenceShock";
                break;
            case SceneUnderstandingTheme.DustWasteland:
                plan.PreferredStrategyFamily = HookStrategyFamily.EnvironmentalOmen;
                ConfigurePhase(plan.SceneA, "DustBattlefield", "ShadowPresence", 0.50d, "Start with atmosphere ownership instead of generic anchor fallback.");
                ConfigurePhase(plan.SceneB, "DustBattlefield", "FireHeat", 0.72d, "Build carries particulate pressure into visible escalation.");
                ConfigurePhase(plan.SceneC, "FireHeat", "CreatureCorruption", 0.9d, "Payoff commits the destination ignition or entity reveal.");
                plan.Beat1AccentEffectId = "VS|Motion.CineAnchorFlow";
                plan.Beat2AccentEffectId = "VS|Motion.CineAnchorFlow";
                plan.PayoffEffectId = "VS|Motion.CinePayoffLock";
                break;
            case SceneUnderstandingTheme.CreatureDominance:
                plan.PreferredStrategyFamily = HookStrategyFamily.PredatorApproach;
                ConfigurePhase(plan.SceneA, "ShadowPresence", "CreatureCorruption", 0.54d, "Open on presence pressure with creature promise already seeded.");
                ConfigurePhase(plan.SceneB, "CreatureCorruption", "ShadowPresence", 0.80d, "Build must show the entity taking over frame ownership.");
                ConfigurePhase(plan.SceneC, "CreatureCorruption", "FireHeat", 0.98d, "Payoff commits the entity with a hard readable lock.");
                plan.Beat1AccentEffectId = "VS|Motion.CineAnchorFlow";
                plan.Beat2AccentEffectId = "VS|Motion.CinePayoffLock";
                plan.PayoffEffectId = "VS|Payoff.PresenceShock";
                break;
            // Unknown, and any theme without its own case, gets an environment-led template.
            default:
                plan.PreferredStrategyFamily = HookStrategyFamily.EnvironmentalOmen;
                ConfigurePhase(plan.SceneA, "ShadowPresence", "ReflectionSurface", 0.50d, "Default environment-led opening.");
                ConfigurePhase(plan.SceneB, "DustBattlefield", "ShadowPresence", 0.70d, "Default build pressure.");
                ConfigurePhase(plan.SceneC, "CreatureCorruption", "ShadowPresence", 0.88d, "Default payoff owner.");
                plan.Beat1AccentEffectId = "VS|Motion.CineAnchorFlow";
                plan.Beat2AccentEffectId = "VS|Motion.CineAnchorFlow";
                plan.PayoffEffectId = "VS|Motion.CinePayoffLock";
                break;
        }

        // A strong reflection opportunity above 0.62 adds a reflection secondary owner to phase A,
        // unless reflection is already the primary owner there.
        if (scores.ReflectionOpportunityScore > 0.62d && plan.SceneA.PrimaryOwnerTag != "ReflectionSurface")
        {
            plan.SceneA.SecondaryOwnerTag = "ReflectionSurface";
        }

        // A horror score above 0.56 makes creature corruption the secondary owner of phase C,
        // unless it is already the primary owner.
        if (scores.HorrorScore > 0.56d && plan.SceneC.PrimaryOwnerTag != "CreatureCorruption")
        {
            plan.SceneC.SecondaryOwnerTag = "CreatureCorruption";
        }

        return plan;
    }

    /// <summary>
    /// Marks the hypothesis for a family as primary and creates it if it is missing. On an existing
    /// hypothesis, the score is only raised, non-blank text is kept, and any rejection reason is
    /// cleared. Only the first hypothesis with a matching family is touched.
    /// </summary>
    private static void EnsureHypothesis(HookActionContract contract, HookStrategyFamily family, double score, string summary, string why)
    {
        HookHypothesis? existing = contract.Hypotheses.FirstOrDefault(x => x.Family == family);
        if (existing is null)
        {
            contract.Hypotheses.Add(new HookHypothesis
            {
                Family = family,
                Score = score,
                IsPrimary = true,
                Summary = summary,
                Why = why,
                LegacyHookLabel = family.ToString()
            });
            return;
        }

        existing.Score = Math.Max(existing.Score, score);
        existing.IsPrimary = true;
        existing.Summary = string.IsNullOrWhiteSpace(existing.Summary) ? summary : existing.Summary;
        existing.Why = string.IsNullOrWhiteSpace(existing.Why) ? why : existing.Why;
        existing.RejectedReason = string.Empty;
    }

    /// <summary>
    /// Adds or raises a non-primary hypothesis. The score is max(baseScore, 0.62 × confidence),
    /// capped at 0.90. Confidence 0.95 gives 0.589 against a base of 0.54, so 0.589 is used. An
    /// existing score is never lowered, and its other fields are left unchanged.
    /// </summary>
    private static void AddAlternativeHypothesis(HookActionContract contract, SceneUnderstandingPlan plan, HookStrategyFamily family, double baseScore, string why)
    {
        if (family == plan.PreferredStrategyFamily)
        {
            return;
        }

        HookHypothesis? existing = contract.Hypotheses.FirstOrDefault(x => x.Family == family);
        double candidateScore = Math.Min(0.90d, Math.Max(baseScore, plan.Confidence * 0.62d));
        if (existing is null)
        {
            contract.Hypotheses.Add(new HookHypothesis
            {
                Family = family,
                Score = candidateScore,
                IsPrimary = false,
                Summary = why,
                Why = why,
                LegacyHookLabel = family.ToString()
            });
            return;
        }

        existing.Score = Math.Max(existing.Score, candidateScore);
    }

    /// <summary>
    /// Sets the owner tags, pressure and notes of a phase as given, without clamping. Role and
    /// carrier tags and owner confidence are left unchanged.
    /// </summary>
    private static void ConfigurePhase(SceneUnderstandingPhasePlan phase, string primaryOwner, string secondaryOwner, double pressure, string notes)
    {
        phase.PrimaryOwnerTag = primaryOwner;
        phase.SecondaryOwnerTag = secondaryOwner;
        phase.Pressure = pressure;
        phase.Notes = notes;
    }

    /// <summary>
    /// Reports image and heuristic figures only, with two decimals each. It takes no scene pack.
    /// </summary>
    private static string BuildDetectionSummary(
        HookImageDescriptor image1,
        HookImageDescriptor image2,
        HookImageDescriptor image3,
        HookSceneHeuristicSet heuristics1,
        HookSceneHeuristicSet heuristics2,
        HookSceneHeuristicSet heuristics3,
        HookSceneFocusProfile focus)
    {
        return $"I1 depth={image1.DepthOpportunity:0.00} reflect={image1.ReflectionOpportunity:0.00} face={image1.FacePresenceProxy:0.00}; "
            + $"I2 depth={image2.DepthOpportunity:0.00} reflect={image2.ReflectionOpportunity:0.00}; "
            + $"I3 face={image3.FacePresenceProxy:0.00} eye={image3.EyeFocusProxy:0.00}; "
            + $"H1 enclosure={heuristics1.EnclosureScore:0.00} edge={heuristics1.EdgeDarknessScore:0.00} reflection={heuristics1.ReflectionBandScore:0.00}; "
            + $"H2 door={heuristics2.DoorFrameScore:0.00}; H3 light={heuristics3.DominantLightSourceScore:0.00}; "
            + $"Focus={focus.FocusMode} {focus.FocusStrength:0.00}";
    }

    /// <summary>
    /// Scores themes with lighter weights than the clamped overload and adds scene pack evidence.
    /// Scores are not clamped, so they can exceed 1 and still be ranked as they are. With pack
    /// confidence 0.5, the primary theme gains 0.36 and the secondary 0.19. With confidence 0.2,
    /// the floors give 0.252 and 0.095.
    /// </summary>
    private static Dictionary<SceneUnderstandingTheme, double> BuildThemeScores(
        string text,
        HookNarrativeDescriptor narrative,
        HookScoreSet scores,
        HookImageDescriptor image1,
        HookImageDescriptor image2,
        HookImageDescriptor image3,
        HookSceneHeuristicSet heuristics1,
        HookSceneHeuristicSet heuristics2,
        HookSceneHeuristicSet heuristics3,
        HookSceneFocusProfile focus,
        ScenePackUnderstanding? scenePack,
        bool oceanThreat,
        double oceanThreatScore)
    {
        Dictionary<SceneUnderstandingTheme, double> themeScores = new()
        {
            [SceneUnderstandingTheme.OceanThreat] = (oceanThreat ? 0.62d + (oceanThreatScore * 0.24d) : 0d) + CountKeywords(text, "ocean", "water", "sea", "ship", "hull", "kraken", "abyss") * 0.05d + image1.ReflectionOpportunity * 0.08d + heuristics1.ReflectionBandScore * 0.08d,
            [SceneUnderstandingTheme.InfernalFire] = CountKeywords(text, "fire", "flame", "hell", "ember", "inferno", "burn") * 0.06d + image3.Contrast * 0.05d + image3.DarkEdgeCoverage * 0.04d,
            [SceneUnderstandingTheme.CreatureDominance] = CountKeywords(text, "monster", "creature", "beast", "watcher", "teeth", "eyes", "presence") * 0.06d + narrative.HorrorScore * 0.08d + image3.FacePresenceProxy * 0.08d,
            [SceneUnderstandingTheme.ArcaneRitual] = CountKeywords(text, "magic", "arcane", "ritual", "rune", "portal") * 0.06d + heuristics2.DominantLightSourceScore * 0.06d,
            [SceneUnderstandingTheme.SacredCosmic] = CountKeywords(text, "sacred", "divine", "celestial", "halo", "artifact") * 0.06d + image2.Contrast * 0.05d,
            [SceneUnderstandingTheme.TechWake] = CountKeywords(text, "system", "signal", "reactor", "machine", "visor", "tech") * 0.06d + heuristics3.ControlPanelScore * 0.07d,
            [SceneUnderstandingTheme.CorridorWatcher] = CountKeywords(text, "corridor", "hallway", "door", "threshold") * 0.06d + heuristics1.CenterVerticalPortalScore * 0.06d + heuristics2.DoorFrameScore * 0.05d,
            [SceneUnderstandingTheme.ReflectionBreach] = CountKeywords(text, "reflection", "mirror", "glass", "visor") * 0.06d + image1.ReflectionOpportunity * 0.08d + image2.ReflectionOpportunity * 0.04d,
            [SceneUnderstandingTheme.DustWasteland] = CountKeywords(text, "dust", "ash", "battlefield", "wasteland", "smoke") * 0.06d + focus.DepthPriority * 0.05d
        };

        // When the primary and secondary pack themes map to the same theme, both boosts add up.
        // Unknown mappings are skipped by BoostTheme.
        if (scenePack is not null)
        {
            BoostTheme(themeScores, MapTheme(scenePack.PrimaryTheme), 0.72d * Math.Max(0.35d, scenePack.Confidence));
            BoostTheme(themeScores, MapTheme(scenePack.SecondaryTheme), 0.38d * Math.Max(0.25d, scenePack.Confidence));
            // Creature dominance gains up to 0.18 from the pack's monster payoff likelihood, even
            // when neither pack theme is a creature theme.
            themeScores[SceneUnderstandingTheme.CreatureDominance] += scenePack.PayoffMonsterLikelihood * 0.18d;
            // A missing evidence hint adds nothing, so only hints the pack actually reported move
            // these scores.
            themeScores[SceneUnderstandingTheme.CorridorWatcher] += scenePack.EvidenceHints.TryGetValue("scene.threshold", out double threshold) ? threshold * 0.14d : 0d;
            themeScores[SceneUnderstandingTheme.ReflectionBreach] += scenePack.EvidenceHints.TryGetValue("scene.reflection", out double reflection) ? reflection * 0.14d : 0d;
            themeScores[SceneUnderstandingTheme.OceanThreat] += scenePack.EvidenceHints.TryGetValue("scene.water", out double water) ? water * 0.16d : 0d;
            themeScores[SceneUnderstandingTheme.InfernalFire] += scenePack.EvidenceHints.TryGetValue("scene.light", out double light) ? light * 0.10d : 0d;
            // A subject-led pack gives tech wake a flat 0.04.
            themeScores[SceneUnderstandingTheme.TechWake] += scenePack.DriverMode == SceneDriverMode.SubjectLed ? 0.04d : 0d;
        }

        return themeScores;
    }

    /// <summary>
    /// Without a pack, reports the two ranked themes with their scores, the focus and the
    /// ocean-threat state. With a pack, reports the pack's own themes, driver, arc, media kind and
    /// strength figures instead.
    /// </summary>
    private static string BuildScenePackSummary(
        ScenePackUnderstanding? scenePack,
        SceneUnderstandingTheme primary,
        SceneUnderstandingTheme secondary,
        double best,
        double runnerUp,
        HookSceneFocusProfile focus,
        bool oceanThreat,
        double oceanThreatScore)
    {
        if (scenePack is null)
        {
            return $"Theme1={primary} {best:0.00}; Theme2={secondary} {runnerUp:0.00}; Focus={focus.FocusMode} {focus.FocusStrength:0.00}; OceanThreat={oceanThreat} {oceanThreatScore:0.00}";
        }

        // Video is reported when there is at least one video frame and no more still frames than
        // video frames. For example, 3 video and 3 still gives VideoClip, and 0 and 0 gives
        // StillImage.
        string mediaKind = scenePack.VideoFrameCount > 0 && scenePack.VideoFrameCount >= scenePack.StillFrameCount
            ? RalmeDor.Core.Obdemex.Models.VideoStory.StoryMediaSourceType.VideoClip.ToString()
            : RalmeDor.Core.Obdemex.Models.VideoStory.StoryMediaSourceType.StillImage.ToString();

        return $"PackTheme={scenePack.PrimaryTheme}/{scenePack.SecondaryTheme}; Driver={scenePack.DriverMode}; Arc={scenePack.ArcKind}; Media={mediaKind}; Video={scenePack.VideoFrameCount}; Still={scenePack.StillFrameCount}; Rep={scenePack.RepresentativeFrameCount}; Continuity={scenePack.ContinuityStrength:0.00}; Escalation={scenePack.EscalationStrength:0.00}; PayoffShift={scenePack.PayoffShiftStrength:0.00}";
    }

    /// <summary>
    /// Converts a pack theme kind to a controller theme. Monster and Corruption both become
    /// creature dominance. Any unlisted kind becomes Unknown, which BoostTheme ignores. No kind in
    /// this switch maps to DustWasteland.
    /// </summary>
    private static SceneUnderstandingTheme MapTheme(SceneThemeKind theme)
    {
        return theme switch
        {
            SceneThemeKind.Ocean => SceneUnderstandingTheme.OceanThreat,
            SceneThemeKind.Fire => SceneUnderstandingTheme.InfernalFire,
            SceneThemeKind.Monster or SceneThemeKind.Corruption => SceneUnderstandingTheme.CreatureDominance,
            SceneThemeKind.Tech => SceneUnderstandingTheme.TechWake,
            SceneThemeKind.Reflection => SceneUnderstandingTheme.ReflectionBreach,
            SceneThemeKind.Corridor => SceneUnderstandingTheme.CorridorWatcher,
            SceneThemeKind.Arcane => SceneUnderstandingTheme.ArcaneRitual,
            SceneThemeKind.Sacred => SceneUnderstandingTheme.SacredCosmic,
            _ => SceneUnderstandingTheme.Unknown
        };
    }

    /// <summary>
    /// Picks the owner tag for a region role under a theme. For example, infernal fire gives
    /// creature corruption for threat and payoff roles and fire heat for every other role. Unknown
    /// themes use shadow presence for the subject and dust for everything else.
    /// </summary>
    private static string DefaultOwnerTagForTheme(SceneUnderstandingTheme theme, SceneRegionRoleKind role)
    {
        return theme switch
        {
            SceneUnderstandingTheme.OceanThreat => role switch
            {
                SceneRegionRoleKind.Subject => "ReflectionSurface",
                SceneRegionRoleKind.Threat => "ShadowPresence",
                SceneRegionRoleKind.Payoff => "CreatureCorruption",
                _ => "ReflectionSurface"
            },
            SceneUnderstandingTheme.InfernalFire => role == SceneRegionRoleKind.Threat || role == SceneRegionRoleKind.Payoff ? "CreatureCorruption" : "FireHeat",
            SceneUnderstandingTheme.CreatureDominance => role == SceneRegionRoleKind.Subject ? "ShadowPresence" : "CreatureCorruption",
            SceneUnderstandingTheme.TechWake => role == SceneRegionRoleKind.Threat ? "ShadowPresence" : "TechWake",
            SceneUnderstandingTheme.CorridorWatcher => role == SceneRegionRoleKind.Payoff ? "CreatureCorruption" : "ShadowPresence",
            SceneUnderstandingTheme.ReflectionBreach => role == SceneRegionRoleKind.Threat || role == SceneRegionRoleKind.Payoff ? "CreatureCorruption" : "ReflectionSurface",
            SceneUnderstandingTheme.ArcaneRitual => role == SceneRegionRoleKind.Payoff ? "SacredCosmic" : "ArcaneForce",
            SceneUnderstandingTheme.SacredCosmic => role == SceneRegionRoleKind.Threat ? "ArcaneForce" : "SacredCosmic",
            SceneUnderstandingTheme.DustWasteland => role == SceneRegionRoleKind.Payoff ? "FireHeat" : "DustBattlefield",
            _ => role == SceneRegionRoleKind.Subject ? "ShadowPresence" : "DustBattlefield"
        };
    }

    /// <summary>
    /// Sets every field of a phase. Pressure and owner confidence are clamped to 0..1, so values
    /// raised from pack data above 1 are stored as 1.
    /// </summary>
    private static void ConfigurePhase(
        SceneUnderstandingPhasePlan phase,
        string primaryOwner,
        string secondaryOwner,
        string roleTag,
        string pressureCarrier,
        double pressure,
        double ownerConfidence,
        string notes)
    {
        phase.PrimaryOwnerTag = primaryOwner;
        phase.SecondaryOwnerTag = secondaryOwner;
        phase.RoleTag = roleTag;
        phase.PressureCarrierTag = pressureCarrier;
        phase.Pressure = Math.Clamp(pressure, 0d, 1d);
        phase.OwnerConfidence = Math.Clamp(ownerConfidence, 0d, 1d);
        phase.Notes = notes;
    }

    /// <summary>
    /// Builds the theme-default plan that pack data is laid over. Confidence gains 0.12 × pack
    /// confidence and is clamped: 0.80 with a pack at 0.90 gives 0.908. The strategy comes from the
    /// primary theme. In this mapping, tech wake uses reality break.
    /// </summary>
    private static SceneUnderstandingPlan CreateBasePlan(SceneUnderstandingTheme primary, SceneUnderstandingTheme secondary, double confidence, ScenePackUnderstanding? scenePack)
    {
        SceneUnderstandingPlan plan = new()
        {
            PrimaryTheme = primary,
            Confidence = Math.Clamp(confidence + ((scenePack?.Confidence ?? 0d) * 0.12d), 0d, 1d),
            ThemeSummary = $"Primary={primary}; Secondary={secondary}; PackTheme={scenePack?.PrimaryTheme}/{scenePack?.SecondaryTheme}",
            PreferredStrategyFamily = primary switch
            {
                SceneUnderstandingTheme.OceanThreat => HookStrategyFamily.EnvironmentalOmen,
                SceneUnderstandingTheme.InfernalFire => HookStrategyFamily.SlowTransformationDread,
                SceneUnderstandingTheme.CreatureDominance => HookStrategyFamily.PredatorApproach,
                SceneUnderstandingTheme.ArcaneRitual => HookStrategyFamily.SlowTransformationDread,
                SceneUnderstandingTheme.SacredCosmic => HookStrategyFamily.PayoffProtection,
                SceneUnderstandingTheme.TechWake => HookStrategyFamily.RealityBreak,
                SceneUnderstandingTheme.CorridorWatcher => HookStrategyFamily.PresenceBehindSubject,
                SceneUnderstandingTheme.ReflectionBreach => HookStrategyFamily.ReflectionMismatch,
                SceneUnderstandingTheme.DustWasteland => HookStrategyFamily.EnvironmentalOmen,
                _ => HookStrategyFamily.EnvironmentalOmen
            }
        };

        // Phase A uses subject and environment roles of the primary theme, with pressure 0.48 and
        // owner confidence 0.62. Its pressure carrier matches its primary owner.
        ConfigurePhase(plan.SceneA, DefaultOwnerTagForTheme(primary, SceneRegionRoleKind.Subject), DefaultOwnerTagForTheme(primary, SceneRegionRoleKind.Environment), "Subject / Setup", DefaultOwnerTagForTheme(primary, SceneRegionRoleKind.Subject), 0.48d, 0.62d, "Pack-aware opening owner.");
        // Phase B takes its reveal owner from the secondary theme when one is known, and otherwise
        // from the primary theme. Its threat tags always come from the primary theme.
        ConfigurePhase(plan.SceneB, DefaultOwnerTagForTheme(secondary != SceneUnderstandingTheme.Unknown ? secondary : primary, SceneRegionRoleKind.Reveal), DefaultOwnerTagForTheme(primary, SceneRegionRoleKind.Threat), "Reveal / Build", DefaultOwnerTagForTheme(primary, SceneRegionRoleKind.Threat), 0.72d, 0.70d, "Pack-aware escalation owner.");
        ConfigurePhase(plan.SceneC, DefaultOwnerTagForTheme(primary, SceneRegionRoleKind.Payoff), DefaultOwnerTagForTheme(primary, SceneRegionRoleKind.Threat), "Payoff", DefaultOwnerTagForTheme(primary, SceneRegionRoleKind.Payoff), 0.92d, 0.82d, "Pack-aware payoff owner.");
        plan.PreHookEffectId = "VS|Motion.CineHookPulse";
        plan.Transition12EffectId = "VS|Transition.CineThreeStageGate";
        plan.Transition23EffectId = "VS|Transition.CineThreeStageGate";
        plan.Beat1AccentEffectId = "VS|Motion.CineAnchorFlow";
        plan.Beat2AccentEffectId = "VS|Motion.CineHookPulse";
        // Creature, corridor and reflection themes end on the presence-shock payoff. All other
        // themes use the payoff lock.
        plan.PayoffEffectId = primary == SceneUnderstandingTheme.CreatureDominance || primary == SceneUnderstandingTheme.CorridorWatcher || primary == SceneUnderstandingTheme.ReflectionBreach
            ? "VS|Payoff.PresenceShock"
            : "VS|Motion.CinePayoffLock";
        return plan;
    }

    /// <summary>
    /// Lays pack role tags over the base phases. A non-blank pack tag replaces the default, while
    /// pressures and owner confidences can only rise. With pack confidence 0.8, phase confidences
    /// become max(0.62, 0.704) = 0.704, max(0.70, 0.72) = 0.72 and max(0.82, 0.752) = 0.82.
    /// </summary>
    private static void ApplyScenePackRolePlan(SceneUnderstandingPlan plan, ScenePackUnderstanding? scenePack)
    {
        if (plan is null || scenePack is null)
        {
            return;
        }

        // Phase A's pressure can be raised by the first frame's subject-zone confidence. A pack
        // with no frames contributes 0.
        ConfigurePhase(
            plan.SceneA,
            Pick(scenePack.PrimarySubjectOwnerTag, plan.SceneA.PrimaryOwnerTag),
            Pick(scenePack.PrimaryThreatOwnerTag, plan.SceneA.SecondaryOwnerTag),
            scenePack.DriverMode == SceneDriverMode.SubjectLed ? "Subject" : "Environment",
            Pick(scenePack.PrimarySubjectOwnerTag, plan.SceneA.PressureCarrierTag),
            Math.Max(plan.SceneA.Pressure, scenePack.Frames.FirstOrDefault()?.Grounding.SubjectZoneConfidence ?? 0d),
            Math.Max(plan.SceneA.OwnerConfidence, scenePack.Confidence * 0.88d),
            "Scene pack opening owner.");
        // Phase B and phase C use the pack's escalation and payoff-shift strengths as their
        // pressure floors. The threat owner fills every secondary tag when the pack provides one.
        ConfigurePhase(
            plan.SceneB,
            Pick(scenePack.PrimaryRevealOwnerTag, plan.SceneB.PrimaryOwnerTag),
            Pick(scenePack.PrimaryThreatOwnerTag, plan.SceneB.SecondaryOwnerTag),
            "Reveal",
            Pick(scenePack.PrimaryThreatOwnerTag, plan.SceneB.PressureCarrierTag),
            Math.Max(plan.SceneB.Pressure, scenePack.EscalationStrength),
            Math.Max(plan.SceneB.OwnerConfidence, scenePack.Confidence * 0.90d),
            "Scene pack reveal owner.");
        ConfigurePhase(
            plan.SceneC,
            Pick(scenePack.PrimaryPayoffOwnerTag, plan.SceneC.PrimaryOwnerTag),
            Pick(scenePack.PrimaryThreatOwnerTag, plan.SceneC.SecondaryOwnerTag),
            "Payoff",
            Pick(scenePack.PrimaryPayoffOwnerTag, plan.SceneC.PressureCarrierTag),
            Math.Max(plan.SceneC.Pressure, scenePack.PayoffShiftStrength),
            Math.Max(plan.SceneC.OwnerConfidence, scenePack.Confidence * 0.94d),
            "Scene pack payoff owner.");

        // A threshold hint above 0.44 sets both transitions to the three-stage gate effect.
        if (scenePack.EvidenceHints.TryGetValue("scene.threshold", out double threshold) && threshold > 0.44d)
        {
            plan.Transition12EffectId = "VS|Transition.CineThreeStageGate";
            plan.Transition23EffectId = "VS|Transition.CineThreeStageGate";
        }

        // A monster payoff likelihood above 0.56 forces the presence-shock payoff, whatever the
        // theme chose.
        if (scenePack.PayoffMonsterLikelihood > 0.56d)
        {
            plan.PayoffEffectId = "VS|Payoff.PresenceShock";
        }
    }

    /// <summary>
    /// With pack frames present, reports frame counts and averages of the grounding confidences
    /// across all frames. The frame-count check comes first because Average throws on an empty
    /// sequence.
    /// </summary>
    private static string BuildDetectionSummary(
        HookImageDescriptor image1,
        HookImageDescriptor image2,
        HookImageDescriptor image3,
        HookSceneHeuristicSet heuristics1,
        HookSceneHeuristicSet heuristics2,
        HookSceneHeuristicSet heuristics3,
        HookSceneFocusProfile focus,
        ScenePackUnderstanding? scenePack)
    {
        if (scenePack is null || scenePack.Frames.Count == 0)
        {
            return $"I1 depth={image1.DepthOpportunity:0.00} reflect={image1.ReflectionOpportunity:0.00} face={image1.FacePresenceProxy:0.00}; "
                + $"I2 door={heuristics2.DoorFrameScore:0.00}; I3 face={image3.FacePresenceProxy:0.00}; Focus={focus.FocusMode} {focus.FocusStrength:0.00}";
        }

        int videoCount = scenePack.VideoFrameCount;
        int imageCount = scenePack.StillFrameCount;
        double subject = scenePack.Frames.Average(x => x.Grounding.SubjectZoneConfidence);
        double threat = scenePack.Frames.Average(x => x.Grounding.ThreatRegionConfidence);
        double reveal = scenePack.Frames.Average(x => x.Grounding.RevealZoneConfidence);
        double threshold = scenePack.Frames.Average(x => x.Grounding.ThresholdZoneConfidence);
        double face = scenePack.Frames.Average(x => x.Grounding.FaceConfidence);
        return $"Pack frames={scenePack.Frames.Count}; video={videoCount}; still={imageCount}; rep={scenePack.RepresentativeFrameCount}; skipped={scenePack.SkippedFrameCount}; subject={subject:0.00}; threat={threat:0.00}; reveal={reveal:0.00}; threshold={threshold:0.00}; face={face:0.00}";
    }

    /// <summary>
    /// Adds a positive amount to a theme's score and starts from 0 when the key is missing. Unknown
    /// themes and zero or negative amounts leave the scores unchanged.
    /// </summary>
    private static void BoostTheme(Dictionary<SceneUnderstandingTheme, double> scores, SceneUnderstandingTheme theme, double amount)
    {
        if (theme == SceneUnderstandingTheme.Unknown || amount <= 0d)
        {
            return;
        }

        scores.TryGetValue(theme, out double current);
        scores[theme] = current + amount;
    }

    /// <summary>
    /// Returns preferred unless it is null, empty or whitespace, and otherwise returns fallback,
    /// which may itself be null.
    /// </summary>
    private static string Pick(string? preferred, string? fallback)
    {
        return !string.IsNullOrWhiteSpace(preferred) ? preferred! : fallback!;
    }
}

/*
 * Turns one effect plan and its evidence values into an ordered list of render passes, then
 * records hashes and marker values that describe the result. Build clears the plan's passes, takes
 * an evidence snapshot, and derives a tier value and an intensity multiplier from the recipe
 * strength, map confidence and job support. It then hands off to one builder per effect family.
 * Each builder appends passes through Add, and several stop after a single safe-fallback pass when
 * their evidence flag is false. FinalizePlan must run after every Add, because it folds the
 * finished pass list into completeness flags and hashes. WriteResolverProof then copies those
 * results back into the caller's value dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector
{
    /// <summary>
    /// Stateless. Every result is written into the plan passed in and, when present, into the value
    /// dictionary.
    /// </summary>
    internal static class HeroFxGraphV2EvidenceDrivenPlanner
    {
        /// <summary>
        /// A null plan returns at once, and the value dictionary is left untouched. A null value
        /// dictionary still reaches the snapshot constructor, but WriteResolverProof skips writing
        /// to it.
        /// </summary>
        public static void Build(HeroFxGraphV2ResolvedPlan plan, Dictionary<string, double> values, double recipeStrength, HeroFxGraphV2IntentProfile intent, double jobSupport)
        {
            if (plan == null)
            {
                return;
            }

            // Passes are appended, never replaced, so without this clear a rebuild would stack new
            // passes on old ones and every later hash and count would include the stale entries.
            plan.Passes.Clear();
            var evidence = new HeroFxGraphV2CoreEvidenceSnapshot(values, plan);
            // A three-step tier: 1.5 or more gives 1.0, at least 0.5 gives 0.65, and anything
            // lower gives 0.35. For example, 0.8 gives 0.65. NaN fails both comparisons and also
            // lands on 0.35. Builders scale their main pass weight by this tier.
            double strong = recipeStrength >= 1.5 ? 1.0 : recipeStrength >= 0.5 ? 0.65 : 0.35;
            double mapConfidence = plan.Maps.FusionConfidence;
            // Example: recipe strength 1.0, fusion confidence 0.5 and job support 0.5 give 1.02 +
            // 0.10 + 0.08 + 0.06 = 1.26, which is inside the [0.84, 1.50] band. The lower bound is
            // reached only by negative inputs.
            double boost = Clamp(1.02 + recipeStrength * 0.10 + mapConfidence * 0.16 + jobSupport * 0.12, 0.84, 1.50);
            plan.EvidenceDriven = true;
            plan.PlannerName = "HeroFxGraphV2.EvidenceDrivenPlannerV2";
            plan.CoreEvidenceHash = evidence.CoreEvidenceHash;
            // Strength, support and both map scores are formatted to four decimals with the
            // invariant culture, so the hash is the same on any locale, and inputs that differ
            // only past the fourth decimal hash alike. Mask visible risk enters only this hash,
            // not any pass weight.
            plan.GraphResolverInputHash = HeroFxGraphV2CoreEvidenceSnapshot.StableHash(string.Join("|", "resolver-input-v2", plan.EffectId, ((int)plan.Family).ToString(CultureInfo.InvariantCulture), recipeStrength.ToString("0.0000", CultureInfo.InvariantCulture), jobSupport.ToString("0.0000", CultureInfo.InvariantCulture), evidence.CoreEvidenceHash.ToString("0", CultureInfo.InvariantCulture), plan.Maps.FusionConfidence.ToString("0.0000", CultureInfo.InvariantCulture), plan.Maps.MaskVisibleRisk.ToString("0.0000", CultureInfo.InvariantCulture)));

            // Each named family has its own builder. Any other value gets one conservative final
            // pass. That pass is not flagged as a safe fallback, so its TargetScope check still
            // counts toward plan completeness.
            switch (plan.Family)
            {
                case HeroFxGraphV2EffectFamily.PowerSurge:
                    BuildPowerSurge(plan, evidence, boost, strong);
                    break;
                case HeroFxGraphV2EffectFamily.UnstableLight:
                    BuildUnstableLight(plan, evidence, boost, strong);
                    break;
                case HeroFxGraphV2EffectFamily.OminousPulse:
                    BuildOminousPulse(plan, evidence, boost, strong);
                    break;
                case HeroFxGraphV2EffectFamily.RevealPulse:
                    BuildRevealPulse(plan, evidence, boost, strong);
                    break;
                case HeroFxGraphV2EffectFamily.AttentionSweep:
                    BuildAttentionSweep(plan, evidence, boost, strong);
                    break;
                case HeroFxGraphV2EffectFamily.DustBurst:
                    BuildDustBurst(plan, evidence, boost, strong);
                    break;
                default:
                    Add(plan, HeroFxGraphV2PassRole.FinalUnifier, 0, 1, boost * 0.2, 0.20, 0.08, 0.10, 0.08, 0.08, "Unknown HeroFX family: conservative final pass only", false, new[] { HeroFxGraphV2PassEvidenceKind.TargetScope }, new[] { HeroFxGraphV2PassOutputKind.FinalComposite }, Array.Empty<HeroFxGraphV2PassRole>(), evidence);
                    break;
            }

            // Must follow the switch. It reads the complete pass list, and WriteResolverProof
            // reads the hashes it sets.
            FinalizePlan(plan, evidence);
            WriteResolverProof(values, plan, evidence);
        }

        /// <summary>
        /// Always starts with an anchor pass. Without an energy path it adds only a tiny spark pass
        /// that depends on the anchor, and stops. Otherwise it chains anchor to flow to core energy
        /// to final unifier, with a material pass added only when usable material exists.
        /// </summary>
        private static void BuildPowerSurge(HeroFxGraphV2ResolvedPlan plan, HeroFxGraphV2CoreEvidenceSnapshot e, double boost, double strong)
        {
            Add(plan, HeroFxGraphV2PassRole.Anchor, 0, 1, boost * 0.46, 0.72, 0.18, 0.18, 0.22, 0.03, "PowerSurge: seed anchor locked to authored target and route candidates", false, new[] { HeroFxGraphV2PassEvidenceKind.TargetScope }, new[] { HeroFxGraphV2PassOutputKind.AnchorField }, Array.Empty<HeroFxGraphV2PassRole>(), e);
            if (!e.HasWeakEnergyPath)
            {
                Add(plan, HeroFxGraphV2PassRole.CoreEnergy, 0.10, 0.72, boost * 0.24, 0.12, 0.22, 0.05, 0.06, 0.02, "PowerSurge safe fallback: no energy route, tiny spark only", true, new[] { HeroFxGraphV2PassEvidenceKind.TargetScope }, new[] { HeroFxGraphV2PassOutputKind.TinySpark }, new[] { HeroFxGraphV2PassRole.Anchor }, e);
                return;
            }
            // The flow weight grows with the tier. For example, with boost 1.26 and tier 1.0 the
            // raw weight is 1.26 × 0.90 = 1.134, which Add keeps because it is below 1.55.
            Add(plan, HeroFxGraphV2PassRole.Flow, 0.04, 0.78, boost * (0.72 + strong * 0.18), 0.30, 1.0, 0.10, 0.14, 0.04, "PowerSurge: crawl only along ActiveArc route evidence", false, new[] { HeroFxGraphV2PassEvidenceKind.EnergyRoute, HeroFxGraphV2PassEvidenceKind.ActiveArc }, new[] { HeroFxGraphV2PassOutputKind.EnergyArcField }, new[] { HeroFxGraphV2PassRole.Anchor }, e);
            Add(plan, HeroFxGraphV2PassRole.CoreEnergy, 0.16, 0.86, boost * (0.64 + strong * 0.20), 0.24, 0.92, 0.12, 0.18, 0.04, "PowerSurge: branch peaks from ActiveArc list, no mask flash", false, new[] { HeroFxGraphV2PassEvidenceKind.ActiveArc }, new[] { HeroFxGraphV2PassOutputKind.EnergyArcField }, new[] { HeroFxGraphV2PassRole.Flow }, e);
            // The final unifier depends on core energy, not on this pass, so the dependency chain
            // is the same whether or not the material pass is added.
            if (e.HasUsableMaterial)
            {
                Add(plan, HeroFxGraphV2PassRole.MaterialReaction, 0.08, 0.92, boost * 0.38, 0.22, 0.22, 0.08, 0.74, 0.03, "PowerSurge: material spill only on proven MaterialCluster/Glint evidence", false, new[] { HeroFxGraphV2PassEvidenceKind.MaterialCluster }, new[] { HeroFxGraphV2PassOutputKind.MaterialGlintField }, new[] { HeroFxGraphV2PassRole.CoreEnergy }, e);
            }
            Add(plan, HeroFxGraphV2PassRole.FinalUnifier, 0, 1, boost * 0.18, 0.20, 0.26, 0.10, 0.12, 0.02, "PowerSurge: route-only final unifier", false, new[] { HeroFxGraphV2PassEvidenceKind.ActiveArc }, new[] { HeroFxGraphV2PassOutputKind.FinalComposite }, new[] { HeroFxGraphV2PassRole.CoreEnergy }, e);
        }

        /// <summary>
        /// Anchor first. Without usable material, only a tiny glint pass is added and the builder
        /// stops. Otherwise a full-material glint pass, a bounded core-energy pass and a final
        /// unifier follow, each depending on the one before.
        /// </summary>
        private static void BuildUnstableLight(HeroFxGraphV2ResolvedPlan plan, HeroFxGraphV2CoreEvidenceSnapshot e, double boost, double strong)
        {
            Add(plan, HeroFxGraphV2PassRole.Anchor, 0, 1, boost * 0.36, 0.44, 0.05, 0.10, 0.60, 0.02, "UnstableLight: material anchor from authored scope", false, new[] { HeroFxGraphV2PassEvidenceKind.TargetScope }, new[] { HeroFxGraphV2PassOutputKind.AnchorField }, Array.Empty<HeroFxGraphV2PassRole>(), e);
            if (!e.HasUsableMaterial)
            {
                Add(plan, HeroFxGraphV2PassRole.MaterialReaction, 0.10, 0.80, boost * 0.22, 0.10, 0.02, 0.04, 0.26, 0.01, "UnstableLight safe fallback: no material cluster, tiny glint only", true, new[] { HeroFxGraphV2PassEvidenceKind.TargetScope }, new[] { HeroFxGraphV2PassOutputKind.TinyGlint }, new[] { HeroFxGraphV2PassRole.Anchor }, e);
                return;
            }
            Add(plan, HeroFxGraphV2PassRole.MaterialReaction, 0.0, 0.92, boost * (0.56 + strong * 0.12), 0.20, 0.05, 0.06, 1.0, 0.02, "UnstableLight: ActiveGlints only, no ROI wash", false, new[] { HeroFxGraphV2PassEvidenceKind.MaterialCluster, HeroFxGraphV2PassEvidenceKind.ActiveGlint }, new[] { HeroFxGraphV2PassOutputKind.MaterialGlintField }, new[] { HeroFxGraphV2PassRole.Anchor }, e);
            Add(plan, HeroFxGraphV2PassRole.CoreEnergy, 0.16, 0.74, boost * 0.28, 0.12, 0.08, 0.06, 0.72, 0.02, "UnstableLight: bounded overload peaks on ActiveGlints", false, new[] { HeroFxGraphV2PassEvidenceKind.ActiveGlint }, new[] { HeroFxGraphV2PassOutputKind.MaterialGlintField }, new[] { HeroFxGraphV2PassRole.MaterialReaction }, e);
            Add(plan, HeroFxGraphV2PassRole.FinalUnifier, 0, 1, boost * 0.14, 0.12, 0.04, 0.08, 0.42, 0.01, "UnstableLight: micro-glint final unifier", false, new[] { HeroFxGraphV2PassEvidenceKind.ActiveGlint }, new[] { HeroFxGraphV2PassOutputKind.FinalComposite }, new[] { HeroFxGraphV2PassRole.CoreEnergy }, e);
        }

        /// <summary>
        /// No evidence flag is checked here, so all three passes are always added. If the snapshot
        /// reports DepthGraph evidence missing, the depth pass is not a safe fallback, so its check
        /// fails and the plan is marked incomplete instead of degraded.
        /// </summary>
        private static void BuildOminousPulse(HeroFxGraphV2ResolvedPlan plan, HeroFxGraphV2CoreEvidenceSnapshot e, double boost, double strong)
        {
            Add(plan, HeroFxGraphV2PassRole.Anchor, 0, 1, boost * 0.40, 0.52, 0.08, 0.74, 0.12, 0.14, "OminousPulse: pressure anchor", false, new[] { HeroFxGraphV2PassEvidenceKind.TargetScope }, new[] { HeroFxGraphV2PassOutputKind.AnchorField }, Array.Empty<HeroFxGraphV2PassRole>(), e);
            Add(plan, HeroFxGraphV2PassRole.DepthContact, 0.04, 0.92, boost * (0.52 + strong * 0.12), 0.24, 0.18, 1.0, 0.08, 0.22, "OminousPulse: pressure depth wave", false, new[] { HeroFxGraphV2PassEvidenceKind.DepthGraph }, new[] { HeroFxGraphV2PassOutputKind.PressureWaveField }, new[] { HeroFxGraphV2PassRole.Anchor }, e);
            Add(plan, HeroFxGraphV2PassRole.FinalUnifier, 0, 1, boost * 0.22, 0.20, 0.18, 0.62, 0.08, 0.18, "OminousPulse: dark pressure composite", false, new[] { HeroFxGraphV2PassEvidenceKind.TargetScope }, new[] { HeroFxGraphV2PassOutputKind.FinalComposite }, new[] { HeroFxGraphV2PassRole.DepthContact }, e);
        }

        /// <summary>
        /// The fallback is a lone final unifier with no anchor and no dependencies, starting at
        /// 0.08 of the timeline. The full path chains anchor, reveal front and afterglow, all of
        /// which require RevealStructure evidence.
        /// </summary>
        private static void BuildRevealPulse(HeroFxGraphV2ResolvedPlan plan, HeroFxGraphV2CoreEvidenceSnapshot e, double boost, double strong)
        {
            if (!e.HasRevealStructure)
            {
                Add(plan, HeroFxGraphV2PassRole.FinalUnifier, 0.08, 0.82, boost * 0.18, 0.24, 0.04, 0.10, 0.12, 0.02, "RevealPulse safe fallback: no reveal structure", true, new[] { HeroFxGraphV2PassEvidenceKind.TargetScope }, new[] { HeroFxGraphV2PassOutputKind.FinalComposite }, Array.Empty<HeroFxGraphV2PassRole>(), e);
                return;
            }
            Add(plan, HeroFxGraphV2PassRole.Anchor, 0, 1, boost * 0.32, 0.66, 0.08, 0.18, 0.18, 0.02, "RevealPulse: structure anchor", false, new[] { HeroFxGraphV2PassEvidenceKind.RevealStructure }, new[] { HeroFxGraphV2PassOutputKind.AnchorField }, Array.Empty<HeroFxGraphV2PassRole>(), e);
            Add(plan, HeroFxGraphV2PassRole.Flow, 0.04, 0.86, boost * (0.46 + strong * 0.12), 0.86, 0.42, 0.24, 0.22, 0.03, "RevealPulse: reveal front over StructureMap", false, new[] { HeroFxGraphV2PassEvidenceKind.RevealStructure }, new[] { HeroFxGraphV2PassOutputKind.RevealFrontField }, new[] { HeroFxGraphV2PassRole.Anchor }, e);
            Add(plan, HeroFxGraphV2PassRole.FinalUnifier, 0.10, 1.0, boost * 0.18, 0.46, 0.16, 0.16, 0.14, 0.02, "RevealPulse: afterglow composite", false, new[] { HeroFxGraphV2PassEvidenceKind.RevealStructure }, new[] { HeroFxGraphV2PassOutputKind.FinalComposite }, new[] { HeroFxGraphV2PassRole.Flow }, e);
        }

        /// <summary>
        /// Neither path has an anchor. With a gaze path, the flow pass has no dependencies and the
        /// final pass depends on it. Without one, a single faint final pass ends at 0.76.
        /// </summary>
        private static void BuildAttentionSweep(HeroFxGraphV2ResolvedPlan plan, HeroFxGraphV2CoreEvidenceSnapshot e, double boost, double strong)
        {
            if (!e.HasGazePath)
            {
                Add(plan, HeroFxGraphV2PassRole.FinalUnifier, 0, 0.76, boost * 0.12, 0.22, 0.04, 0.18, 0.08, 0.01, "AttentionSweep safe fallback: no gaze path, subtle focus only", true, new[] { HeroFxGraphV2PassEvidenceKind.TargetScope }, new[] { HeroFxGraphV2PassOutputKind.FinalComposite }, Array.Empty<HeroFxGraphV2PassRole>(), e);
                return;
            }
            Add(plan, HeroFxGraphV2PassRole.Flow, 0, 0.82, boost * 0.26, 0.42, 0.62, 0.22, 0.10, 0.01, "AttentionSweep: gaze path focus guide", false, new[] { HeroFxGraphV2PassEvidenceKind.GazePath }, new[] { HeroFxGraphV2PassOutputKind.GazeGuideField }, Array.Empty<HeroFxGraphV2PassRole>(), e);
            Add(plan, HeroFxGraphV2PassRole.FinalUnifier, 0, 1, boost * 0.12, 0.30, 0.20, 0.26, 0.08, 0.01, "AttentionSweep: invisible-director final focus", false, new[] { HeroFxGraphV2PassEvidenceKind.GazePath }, new[] { HeroFxGraphV2PassOutputKind.FinalComposite }, new[] { HeroFxGraphV2PassRole.Flow }, e);
        }

        /// <summary>
        /// With contact emitters, a short contact kick over the first 52% of the timeline comes
        /// first, without dependencies. The dust pass depends on it, and the decay unifier depends
        /// on the dust pass.
        /// </summary>
        private static void BuildDustBurst(HeroFxGraphV2ResolvedPlan plan, HeroFxGraphV2CoreEvidenceSnapshot e, double boost, double strong)
        {
            if (!e.HasContactEmitters)
            {
                Add(plan, HeroFxGraphV2PassRole.Atmosphere, 0, 0.74, boost * 0.14, 0.10, 0.06, 0.22, 0.04, 0.22, "DustBurst safe fallback: no contact emitter, tiny dust mote only", true, new[] { HeroFxGraphV2PassEvidenceKind.TargetScope }, new[] { HeroFxGraphV2PassOutputKind.ContactDustEmitterField }, Array.Empty<HeroFxGraphV2PassRole>(), e);
                return;
            }
            Add(plan, HeroFxGraphV2PassRole.DepthContact, 0.0, 0.52, boost * 0.30, 0.18, 0.14, 0.76, 0.04, 0.42, "DustBurst: contact plane kick", false, new[] { HeroFxGraphV2PassEvidenceKind.ContactEmitter }, new[] { HeroFxGraphV2PassOutputKind.DepthContactField }, Array.Empty<HeroFxGraphV2PassRole>(), e);
            Add(plan, HeroFxGraphV2PassRole.Atmosphere, 0.04, 1.0, boost * (0.34 + strong * 0.08), 0.14, 0.20, 0.44, 0.04, 1.0, "DustBurst: foreground dust emitted from contact evidence", false, new[] { HeroFxGraphV2PassEvidenceKind.ContactEmitter }, new[] { HeroFxGraphV2PassOutputKind.ContactDustEmitterField }, new[] { HeroFxGraphV2PassRole.DepthContact }, e);
            Add(plan, HeroFxGraphV2PassRole.FinalUnifier, 0, 1, boost * 0.12, 0.08, 0.08, 0.24, 0.02, 0.38, "DustBurst: dust decay unifier", false, new[] { HeroFxGraphV2PassEvidenceKind.ContactEmitter }, new[] { HeroFxGraphV2PassOutputKind.FinalComposite }, new[] { HeroFxGraphV2PassRole.Atmosphere }, e);
        }

        /// <summary>
        /// Builds one pass and appends it to the plan, so the order of calls is the pass order that
        /// all plan-level hashes see.
        /// </summary>
        private static void Add(HeroFxGraphV2ResolvedPlan plan, HeroFxGraphV2PassRole role, double start, double end, double weight, double feature, double flow, double depth, double material, double atmosphere, string note, bool safeFallback, IEnumerable<HeroFxGraphV2PassEvidenceKind> requiredEvidence, IEnumerable<HeroFxGraphV2PassOutputKind> outputs, IEnumerable<HeroFxGraphV2PassRole> dependsOn, HeroFxGraphV2CoreEvidenceSnapshot evidence)
        {
            // Start is clamped to [0, 1]. End is raised to at least start + 0.001, so a reversed
            // range of start 0.9 and end 0.5 becomes 0.9 to 0.901, and a start of 1 yields an end
            // of 1.001. Intensity is held to [0.05, 1.55]. The visibility boost depends only on
            // plan map scores, so it is the same for every pass of a plan: fusion 0.5 and map 0.5
            // give 1.17. The visibility floor uses the raw, unclamped weight arguments. For
            // example, the PowerSurge anchor with a plan floor of 0.3 gives 0.3 × (0.78 + 0.1152 +
            // 0.0288 + 0.0252 + 0.0264 + 0.0024) = 0.3 × 0.978 = 0.2934.
            var pass = new HeroFxGraphV2PassPlan
            {
                Role = role,
                StartNormalized = Clamp(start, 0, 1),
                EndNormalized = Math.Max(Clamp(end, 0, 1), Clamp(start, 0, 1) + 0.001),
                IntensityWeight = Clamp(weight, 0.05, 1.55),
                FeatureWeight = Clamp01(feature),
                FlowWeight = Clamp01(flow),
                DepthWeight = Clamp01(depth),
                MaterialWeight = Clamp01(material),
                AtmosphereWeight = Clamp01(atmosphere),
                VisibilityBoost = Clamp(1.02 + plan.Maps.FusionConfidence * 0.200 + plan.Maps.MapConfidence * 0.10, 0.88, 1.36),
                VisibilityFloor = Clamp(plan.Visibility.Floor * (0.78 + feature * 0.16 + flow * 0.16 + depth * 0.14 + material * 0.12 + atmosphere * 0.08), 0.08, 0.58),
                Note = note,
                PlannerName = "EvidenceDrivenPlannerV2",
                IsSafeFallback = safeFallback
            };
            // Null sequences are treated as empty. Items are copied in the given order, and that
            // order feeds the hashes below.
            foreach (var e in requiredEvidence ?? Array.Empty<HeroFxGraphV2PassEvidenceKind>())
            {
                pass.RequiredEvidence.Add(e);
            }
            foreach (var o in outputs ?? Array.Empty<HeroFxGraphV2PassOutputKind>())
            {
                pass.ProducedOutputs.Add(o);
            }
            foreach (var d in dependsOn ?? Array.Empty<HeroFxGraphV2PassRole>())
            {
                pass.DependsOn.Add(d);
            }
            // The failure reason is kept even for a safe fallback, but the fallback flag forces
            // the pass to count as satisfied. The reason still changes the evidence hash.
            pass.EvidenceFailureReason = evidence.MissingReason(pass.RequiredEvidence);
            pass.RequiredEvidenceSatisfied = string.IsNullOrWhiteSpace(pass.EvidenceFailureReason) || safeFallback;
            // Only the evidence hash mixes in the snapshot, so the output and dependency hashes
            // stay equal across inputs for passes with the same role and lists.
            pass.EvidenceHash = HeroFxGraphV2CoreEvidenceSnapshot.StableHash(role.ToString() + "|ev|" + string.Join(",", pass.RequiredEvidence) + "|" + evidence.CoreEvidenceHash.ToString("0", CultureInfo.InvariantCulture) + "|" + pass.EvidenceFailureReason);
            pass.OutputContractHash = HeroFxGraphV2CoreEvidenceSnapshot.StableHash(role.ToString() + "|out|" + string.Join(",", pass.ProducedOutputs));
            pass.DependencyHash = HeroFxGraphV2CoreEvidenceSnapshot.StableHash(role.ToString() + "|dep|" + string.Join(",", pass.DependsOn));
            plan.Passes.Add(pass);
        }

        /// <summary>
        /// Runs once per build, after the family builder has finished.
        /// </summary>
        private static void FinalizePlan(HeroFxGraphV2ResolvedPlan plan, HeroFxGraphV2CoreEvidenceSnapshot evidence)
        {
            // All returns true on an empty list, so a plan with no passes counts as complete.
            plan.PassEvidenceComplete = plan.Passes.All(x => x.RequiredEvidenceSatisfied);
            // Lists each unsatisfied pass as "Role:reason", joined with semicolons, in pass order.
            plan.PassEvidenceFailureReason = plan.PassEvidenceComplete ? string.Empty : string.Join(";", plan.Passes.Where(x => !x.RequiredEvidenceSatisfied).Select(x => x.Role + ":" + x.EvidenceFailureReason));
            // Covers role, timing, intensity and per-pass hashes, but not the feature, flow,
            // depth, material, atmosphere or visibility values. Changing only those leaves this
            // hash unchanged.
            plan.PassPlanHash = HeroFxGraphV2CoreEvidenceSnapshot.StableHash(string.Join("|", plan.Passes.Select(p => string.Join(",", (int)p.Role, p.StartNormalized.ToString("0.0000", CultureInfo.InvariantCulture), p.EndNormalized.ToString("0.0000", CultureInfo.InvariantCulture), p.IntensityWeight.ToString("0.0000", CultureInfo.InvariantCulture), p.EvidenceHash.ToString("0", CultureInfo.InvariantCulture), p.OutputContractHash.ToString("0", CultureInfo.InvariantCulture)))));
            plan.PassDependencyHash = HeroFxGraphV2CoreEvidenceSnapshot.StableHash(string.Join("|", plan.Passes.Select(p => p.DependencyHash.ToString("0", CultureInfo.InvariantCulture))));
            plan.PassOutputContractHash = HeroFxGraphV2CoreEvidenceSnapshot.StableHash(string.Join("|", plan.Passes.Select(p => p.OutputContractHash.ToString("0", CultureInfo.InvariantCulture))));
        }

        /// <summary>
        /// Overwrites any existing entries under these keys. Nothing is written when the dictionary
        /// is null.
        /// </summary>
        private static void WriteResolverProof(Dictionary<string, double> values, HeroFxGraphV2ResolvedPlan plan, HeroFxGraphV2CoreEvidenceSnapshot evidence)
        {
            if (values == null)
            {
                return;
            }
            values["sdHeroFxGraphResolverV2"] = 2;
            values["sdHeroFxEvidenceDrivenResolver"] = 1;
            // The family's planner code, from PlannerCode.
            values["sdHeroFxGraphPlannerCode"] = PlannerCode(plan.Family);
            values["sdHeroFxGraphResolverInputHash"] = plan.GraphResolverInputHash;
            values["sdHeroFxCoreEvidenceHash"] = evidence.CoreEvidenceHash;
            values["sdHeroFxPassPlanHash"] = plan.PassPlanHash;
            values["sdHeroFxPassDependencyHash"] = plan.PassDependencyHash;
            values["sdHeroFxPassOutputContractHash"] = plan.PassOutputContractHash;
            values["sdHeroFxPassEvidenceComplete"] = plan.PassEvidenceComplete ? 1 : 0;
            // A complete plan hashes the empty string here.
            values["sdHeroFxPassEvidenceFailureHash"] = HeroFxGraphV2CoreEvidenceSnapshot.StableHash(plan.PassEvidenceFailureReason ?? string.Empty);
            values["sdHeroFxPassSafeFallbackCount"] = plan.Passes.Count(p => p.IsSafeFallback);
            // Counts each output kind once. The full PowerSurge path with material yields anchor,
            // energy arc, material glint and final composite, which is 4, even though two passes
            // produce energy arcs.
            values["sdHeroFxPassOutputContractCount"] = plan.Passes.SelectMany(p => p.ProducedOutputs).Distinct().Count();
            // The full PowerSurge path with material sums 0 + 1 + 1 + 1 + 1 = 4 dependency links.
            values["sdHeroFxPassDependencyCount"] = plan.Passes.Sum(p => p.DependsOn.Count);
            // These flags depend only on the family. At most one of them is 1, and OminousPulse or
            // an unknown family leaves all of them at 0.
            values["sdHeroFxPowerSurgeFlowRequiresRoute"] = plan.Family == HeroFxGraphV2EffectFamily.PowerSurge ? 1 : 0;
            values["sdHeroFxUnstableLightMaterialRequiresGlints"] = plan.Family == HeroFxGraphV2EffectFamily.UnstableLight ? 1 : 0;
            values["sdHeroFxDustRequiresContactEmitters"] = plan.Family == HeroFxGraphV2EffectFamily.DustBurst ? 1 : 0;
            values["sdHeroFxAttentionRequiresGazePath"] = plan.Family == HeroFxGraphV2EffectFamily.AttentionSweep ? 1 : 0;
            values["sdHeroFxRevealRequiresStructure"] = plan.Family == HeroFxGraphV2EffectFamily.RevealPulse ? 1 : 0;
        }

        /// <summary>
        /// Each named family maps to a distinct code from 1001 to 1006, and any other value maps to
        /// 1099.
        /// </summary>
        private static double PlannerCode(HeroFxGraphV2EffectFamily family)
        {
            switch (family)
            {
                case HeroFxGraphV2EffectFamily.PowerSurge: return 1001;
                case HeroFxGraphV2EffectFamily.UnstableLight: return 1002;
                case HeroFxGraphV2EffectFamily.OminousPulse: return 1003;
                case HeroFxGraphV2EffectFamily.RevealPulse: return 1004;
                case HeroFxGraphV2EffectFamily.AttentionSweep: return 1005;
                case HeroFxGraphV2EffectFamily.DustBurst: return 1006;
                default: return 1099;
            }
        }

        private static double Clamp01(double value) { return Clamp(value, 0, 1); }
        /// <summary>
        /// NaN fails both comparisons and is returned unchanged, so a NaN input is not pulled into
        /// the range.
        /// </summary>
        private static double Clamp(double value, double min, double max) { return value < min ? min : value > max ? max : value; }
    }
}

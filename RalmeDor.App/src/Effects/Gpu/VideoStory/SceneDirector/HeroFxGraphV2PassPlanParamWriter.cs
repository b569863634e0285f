/*
 * Turns a resolved pass plan and its individual passes into numeric entries in a shared
 * string-to-double parameter map, so that the plan's state can be read as plain numbers.
 * WritePlanProof records plan-wide hashes, flags and aggregate counts taken over all passes.
 * WritePassProof records one pass's hashes, flags, bit masks and per-kind booleans. Several keys
 * are used by both methods (dependency hash, evidence failure hash, dependency count and output
 * contract count), so whichever method runs last on the same map decides those values. Booleans
 * are stored as 1.0 or 0.0, and text reasons are folded to numbers through a case-insensitive
 * hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector
{
    internal static class HeroFxGraphV2PassPlanParamWriter
    {
        /// <summary>
        /// Writes plan-level values into the map in place and overwrites any existing entries. The
        /// three constant 1.0 flags at the end are written on every call that gets past the null
        /// check.
        /// </summary>
        public static void WritePlanProof(Dictionary<string, double> values, HeroFxGraphV2ResolvedPlan plan)
        {
            // If either argument is null, the map is left untouched rather than partly written.
            if (values == null || plan == null) return;
            values["sdHeroFxGraphResolverV2"] = 2.0;
            values["sdHeroFxEvidenceDrivenResolver"] = plan.EvidenceDriven ? 1.0 : 0.0;
            values["sdHeroFxGraphResolverInputHash"] = plan.GraphResolverInputHash;
            values["sdHeroFxCoreEvidenceHash"] = plan.CoreEvidenceHash;
            values["sdHeroFxPassPlanHash"] = plan.PassPlanHash;
            values["sdHeroFxPassDependencyHash"] = plan.PassDependencyHash;
            values["sdHeroFxPassOutputContractHash"] = plan.PassOutputContractHash;
            values["sdHeroFxPassEvidenceComplete"] = plan.PassEvidenceComplete ? 1.0 : 0.0;
            // A null failure reason is hashed as an empty string, so a plan with no reason and a
            // plan with an empty reason get the same number.
            values["sdHeroFxPassEvidenceFailureHash"] = StableHash(plan.PassEvidenceFailureReason ?? string.Empty);
            // This counts the passes marked as safe fallbacks. An empty pass list gives 0.
            values["sdHeroFxPassSafeFallbackCount"] = plan.Passes.Count(x => x.IsSafeFallback);
            // Sums the dependency list lengths over all passes, so a dependency shared by two
            // passes is counted twice.
            values["sdHeroFxPassDependencyCount"] = plan.Passes.Sum(x => x.DependsOn.Count);
            // Unlike the dependency sum, outputs are de-duplicated across passes. Two passes that
            // both produce the same output kind count once.
            values["sdHeroFxPassOutputContractCount"] = plan.Passes.SelectMany(x => x.ProducedOutputs).Distinct().Count();
            values["sdHeroFxPassLevelDiagnosticReady"] = 1.0;
            values["sdHeroFxBuilderMustNotReinterpretPassPlan"] = 1.0;
            values["sdHeroFxGraphLevelParityRequired"] = 1.0;
        }

        /// <summary>
        /// Writes one pass's values. It takes the plan only for the null check. Its keys overlap
        /// with WritePlanProof, so calling it after WritePlanProof replaces the plan-wide
        /// dependency hash, failure hash and counts with this pass's values.
        /// </summary>
        public static void WritePassProof(Dictionary<string, double> values, HeroFxGraphV2ResolvedPlan plan, HeroFxGraphV2PassPlan pass)
        {
            if (values == null || plan == null || pass == null) return;
            values["sdHeroFxPassPlannerV2"] = 1.0;
            values["sdHeroFxPassEvidenceHash"] = pass.EvidenceHash;
            values["sdHeroFxPassOutputHash"] = pass.OutputContractHash;
            values["sdHeroFxPassDependencyHash"] = pass.DependencyHash;
            values["sdHeroFxPassEvidenceSatisfied"] = pass.RequiredEvidenceSatisfied ? 1.0 : 0.0;
            // Always the complement of the satisfied flag, so exactly one of the two keys is 1.0.
            values["sdHeroFxPassEvidenceMissing"] = pass.RequiredEvidenceSatisfied ? 0.0 : 1.0;
            values["sdHeroFxPassEvidenceFailureHash"] = StableHash(pass.EvidenceFailureReason ?? string.Empty);
            values["sdHeroFxPassSafeFallback"] = pass.IsSafeFallback ? 1.0 : 0.0;
            // Encodes each list as a sum of powers of two by enum ordinal. For example, evidence
            // ordinals 0 and 3 give 1 + 8 = 9.
            values["sdHeroFxPassRequiredEvidenceMask"] = BuildEvidenceMask(pass.RequiredEvidence);
            values["sdHeroFxPassOutputMask"] = BuildOutputMask(pass.ProducedOutputs);
            values["sdHeroFxPassDependencyMask"] = BuildDependencyMask(pass.DependsOn);
            values["sdHeroFxPassDependencyCount"] = pass.DependsOn.Count;
            values["sdHeroFxPassOutputContractCount"] = pass.ProducedOutputs.Count;
            values["sdHeroFxPassRequiresEnergyRoute"] = pass.RequiredEvidence.Contains(HeroFxGraphV2PassEvidenceKind.EnergyRoute) ? 1.0 : 0.0;
            values["sdHeroFxPassRequiresActiveArc"] = pass.RequiredEvidence.Contains(HeroFxGraphV2PassEvidenceKind.ActiveArc) ? 1.0 : 0.0;
            values["sdHeroFxPassRequiresMaterialCluster"] = pass.RequiredEvidence.Contains(HeroFxGraphV2PassEvidenceKind.MaterialCluster) ? 1.0 : 0.0;
            values["sdHeroFxPassRequiresActiveGlint"] = pass.RequiredEvidence.Contains(HeroFxGraphV2PassEvidenceKind.ActiveGlint) ? 1.0 : 0.0;
            values["sdHeroFxPassRequiresContactEmitter"] = pass.RequiredEvidence.Contains(HeroFxGraphV2PassEvidenceKind.ContactEmitter) ? 1.0 : 0.0;
            values["sdHeroFxPassRequiresGazePath"] = pass.RequiredEvidence.Contains(HeroFxGraphV2PassEvidenceKind.GazePath) ? 1.0 : 0.0;
            values["sdHeroFxPassRequiresRevealStructure"] = pass.RequiredEvidence.Contains(HeroFxGraphV2PassEvidenceKind.RevealStructure) ? 1.0 : 0.0;
            values["sdHeroFxPassProducesEnergyArc"] = pass.ProducedOutputs.Contains(HeroFxGraphV2PassOutputKind.EnergyArcField) ? 1.0 : 0.0;
            values["sdHeroFxPassProducesMaterialGlint"] = pass.ProducedOutputs.Contains(HeroFxGraphV2PassOutputKind.MaterialGlintField) ? 1.0 : 0.0;
            values["sdHeroFxPassProducesContactDust"] = pass.ProducedOutputs.Contains(HeroFxGraphV2PassOutputKind.ContactDustEmitterField) ? 1.0 : 0.0;
            values["sdHeroFxPassProducesGazeGuide"] = pass.ProducedOutputs.Contains(HeroFxGraphV2PassOutputKind.GazeGuideField) ? 1.0 : 0.0;
            values["sdHeroFxPassProducesRevealFront"] = pass.ProducedOutputs.Contains(HeroFxGraphV2PassOutputKind.RevealFrontField) ? 1.0 : 0.0;
        }

        /// <summary>
        /// Adds 2^ordinal for each entry, and negative ordinals count as ordinal 0. A repeated
        /// entry is added again rather than OR-ed, and a null sequence gives 0. Results are exact
        /// in a double while the sum stays below 2^53.
        /// </summary>
        private static double BuildEvidenceMask(IEnumerable<HeroFxGraphV2PassEvidenceKind> values)
        {
            double mask = 0;
            foreach (var value in values ?? Array.Empty<HeroFxGraphV2PassEvidenceKind>()) mask += Math.Pow(2, Math.Max(0, (int)value));
            return mask;
        }

        private static double BuildOutputMask(IEnumerable<HeroFxGraphV2PassOutputKind> values)
        {
            double mask = 0;
            foreach (var value in values ?? Array.Empty<HeroFxGraphV2PassOutputKind>()) mask += Math.Pow(2, Math.Max(0, (int)value));
            return mask;
        }

        private static double BuildDependencyMask(IEnumerable<HeroFxGraphV2PassRole> values)
        {
            double mask = 0;
            foreach (var value in values ?? Array.Empty<HeroFxGraphV2PassRole>()) mask += Math.Pow(2, Math.Max(0, (int)value));
            return mask;
        }

        /// <summary>
        /// Hashes the text 32 bits at a time in FNV-1a form. Each character is upper-cased first,
        /// so "Missing" and "MISSING" hash alike. The unsigned result is widened to double, which
        /// holds it exactly. Null or empty input returns the starting constant unchanged.
        /// </summary>
        private static double StableHash(string text)
        {
            uint hash = 2166136261;
            if (!string.IsNullOrEmpty(text))
            {
                foreach (char ch in text)
                {
                    // XOR comes before multiply for each character. The uint multiply wraps modulo
                    // 2^32 in the default unchecked context instead of throwing.
                    hash ^= char.ToUpperInvariant(ch);
                    hash *= 16777619;
                }
            }
            return hash;
        }
    }
}

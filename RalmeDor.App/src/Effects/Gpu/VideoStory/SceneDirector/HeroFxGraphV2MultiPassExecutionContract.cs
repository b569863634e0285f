/*
 * Turns a resolved multi-pass effect plan into numeric proof entries in a string-to-double
 * dictionary, and checks that plan, or proof rows already written, for a final composer, satisfied
 * dependencies, satisfied evidence and an output surface on every pass. BuildProducts walks the
 * passes in order and makes one product record per pass, with a surface kind and two hashes.
 * Validate and the Build*Hash helpers then reduce that list to pass/fail and aggregate hashes.
 * WritePlanProof writes plan-wide keys and WritePassProof writes per-pass keys;
 * WriteLayerExecutionProof calls both, in that order, before copying the aggregate hashes into
 * runtime keys. ValidateRuntimePlans repeats the checks using only the per-pass keys stored in
 * each layer's dictionary.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Stateless: every method rebuilds the product list from the plan, so results depend only on the
/// plan's passes, their order and the dictionary passed in.
/// </summary>
internal static class HeroFxGraphV2MultiPassExecutionContract
{
    /// <summary>
    /// Writes nothing when either argument is null; otherwise it overwrites the plan-level keys and
    /// leaves unrelated keys alone.
    /// </summary>
    public static void WritePlanProof(Dictionary<string, double>? values, HeroFxGraphV2ResolvedPlan? plan)
    {
        if (values == null || plan == null)
        {
            return;
        }

        // Products are built once and shared by validation and all four hashes, so every written
        // value describes the same pass list.
        var products = BuildProducts(plan);
        var validation = Validate(plan, products);
        double sequence = BuildSequenceHash(plan, products);
        double output = BuildOutputHash(products);
        double dependency = BuildDependencyHash(products);
        double finalComposer = BuildFinalComposerHash(plan, products);

        values["sdHeroFxMultiPassContractV2"] = 1d;
        values["sdHeroFxMultiPassExecutionLevel"] = 2d;
        values["sdHeroFxSemanticMultiPass"] = 1d;
        values["sdHeroFxMultiPassSurfaceChainRequired"] = 1d;
        values["sdHeroFxMultiPassFallbackNotTrusted"] = 1d;
        values["sdHeroFxMultiPassPassCount"] = plan.Passes.Count;
        values["sdHeroFxMultiPassProductCount"] = products.Count;
        values["sdHeroFxMultiPassSequenceHash"] = sequence;
        values["sdHeroFxMultiPassOutputSurfaceHash"] = output;
        values["sdHeroFxMultiPassDependencyHash"] = dependency;
        values["sdHeroFxMultiPassFinalComposerHash"] = finalComposer;
        values["sdHeroFxMultiPassValidationPassed"] = validation.Passed ? 1d : 0d;
        // The reason text is stored as its hash, because the dictionary only holds doubles.
        values["sdHeroFxMultiPassValidationReasonHash"] = HeroFxGraphV2MultiPassHash.StableHash(validation.Reason);

        // Read keeps a preview or final hash that is already present and finite, and falls back to
        // this plan's hash only when the key is missing or not finite; the match flags below
        // therefore compare whatever values those keys end up holding.
        values["sdHeroFxPreviewPassSequenceHash"] = Read(values, "sdHeroFxPreviewPassSequenceHash", sequence);
        values["sdHeroFxFinalPassSequenceHash"] = Read(values, "sdHeroFxFinalPassSequenceHash", sequence);
        values["sdHeroFxPreviewOutputSurfaceHash"] = Read(values, "sdHeroFxPreviewOutputSurfaceHash", output);
        values["sdHeroFxFinalOutputSurfaceHash"] = Read(values, "sdHeroFxFinalOutputSurfaceHash", output);
        values["sdHeroFxPreviewFinalPassSequenceMatched"] = Nearly(values["sdHeroFxPreviewPassSequenceHash"], values["sdHeroFxFinalPassSequenceHash"]) ? 1d : 0d;
        values["sdHeroFxPreviewFinalOutputSurfaceMatched"] = Nearly(values["sdHeroFxPreviewOutputSurfaceHash"], values["sdHeroFxFinalOutputSurfaceHash"]) ? 1d : 0d;

        values["sdHeroFxPassOutputDiagnosticsRequired"] = 1d;
        values["sdHeroFxPassOutputDebugExportRequiredOnFail"] = 1d;
        values["sdHeroFxFinalComposerRequired"] = 1d;
        // Set to 1 when at least one pass has the FinalUnifier role.
        values["sdHeroFxFinalComposerPresent"] = products.Any(p => p.FinalComposer) ? 1d : 0d;
        values["sdHeroFxGpuCompositeContractV2"] = 1d;
        values["sdHeroFxDepthOccludedCompositeReady"] = 1d;
        values["sdHeroFxRouteOnlyCompositeReady"] = 1d;
        values["sdHeroFxDustForegroundCompositeReady"] = 1d;
        values["sdHeroFxFocusPullCompositeReady"] = 1d;

        // These two trust flags are written only when validation failed.
        if (!validation.Passed)
        {
            values["sdHeroFxMultiPassNotTrusted"] = 1d;
            values["sdHeroFxMultiPassGateFail"] = 1d;
        }
    }

    /// <summary>
    /// Writes nothing when any argument is null; the per-pass keys share one namespace, so a later
    /// call for another pass overwrites them.
    /// </summary>
    public static void WritePassProof(Dictionary<string, double>? values, HeroFxGraphV2ResolvedPlan? plan, HeroFxGraphV2PassPlan? pass)
    {
        if (values == null || plan == null || pass == null)
        {
            return;
        }

        int index = System.Math.Max(0, plan.Passes.IndexOf(pass));
        var products = BuildProducts(plan);
        var product = products.FirstOrDefault(p => p.PassIndex == index);
        // When no product matches the index, the surface kind and both hashes fall back to values
        // mapped or stored directly on the pass.
        var output = product?.SurfaceKind ?? MapPrimaryOutput(pass);
        double hash = product?.OutputContractHash ?? pass.OutputContractHash;
        double dependency = product?.DependencyHash ?? pass.DependencyHash;

        values["sdHeroFxMultiPassPassIndex"] = index;
        values["sdHeroFxMultiPassRole"] = (int)pass.Role;
        values["sdHeroFxMultiPassOutputKind"] = (int)output;
        values["sdHeroFxMultiPassPassOutputHash"] = hash;
        values["sdHeroFxMultiPassPassDependencyHash"] = dependency;
        // A missing product counts as satisfied, so this flag is 0 only when the matching product
        // reports an unmet dependency.
        values["sdHeroFxMultiPassDependencySatisfied"] = product == null || product.DependencySatisfied ? 1d : 0d;
        values["sdHeroFxMultiPassEvidenceSatisfied"] = pass.RequiredEvidenceSatisfied ? 1d : 0d;
        values["sdHeroFxMultiPassFinalComposerPass"] = pass.Role == HeroFxGraphV2PassRole.FinalUnifier ? 1d : 0d;
        values["sdHeroFxMultiPassRequiredSurfaceOutput"] = 1d;
        values["sdHeroFxMultiPassOutputSemantic"] = 1d;
        values["sdHeroFxMultiPassDebugExportOnFail"] = 1d;
    }

    /// <summary>
    /// passIndex is the caller's own index and is stored as given; it is not compared with the plan
    /// index that WritePassProof records.
    /// </summary>
    public static void WriteLayerExecutionProof(Dictionary<string, double>? values, HeroFxGraphV2ResolvedPlan? plan, HeroFxGraphV2PassPlan? pass, int passIndex)
    {
        if (values == null || plan == null || pass == null)
        {
            return;
        }

        // The plan proof must run before the runtime keys below are copied, because they read the
        // sequence, output and dependency hashes it just wrote.
        WritePlanProof(values, plan);
        WritePassProof(values, plan, pass);
        values["sdHeroFxRuntimePassIndex"] = passIndex;
        values["sdHeroFxRuntimePassSequenceHash"] = Read(values, "sdHeroFxMultiPassSequenceHash");
        values["sdHeroFxRuntimePassOutputSurfaceHash"] = Read(values, "sdHeroFxMultiPassOutputSurfaceHash");
        values["sdHeroFxRuntimePassDependencyHash"] = Read(values, "sdHeroFxMultiPassDependencyHash");
        values["sdHeroFxRuntimeMustUseSurfaceChain"] = 1d;
        values["sdHeroFxRuntimeLegacyFallbackNotTrusted"] = 1d;
    }

    public static HeroFxGraphV2MultiPassValidation Validate(HeroFxGraphV2ResolvedPlan plan)
    {
        return Validate(plan, BuildProducts(plan));
    }

    /// <summary>
    /// Only dictionaries with a non-null value and a contract flag of at least 0.5 take part; null
    /// entries and rows without the flag are ignored.
    /// </summary>
    public static HeroFxGraphV2MultiPassValidation ValidateRuntimePlans(IEnumerable<Dictionary<string, double>>? layerParams)
    {
        var rows = (layerParams ?? System.Array.Empty<Dictionary<string, double>>())
            .Where(x => x != null && Read(x, "sdHeroFxMultiPassContractV2") >= 0.5)
            .ToList();
        // With no qualifying rows the result passes, with all hashes zero, instead of failing.
        if (rows.Count == 0)
        {
            return new HeroFxGraphV2MultiPassValidation(true, "NoHeroFxMultiPassPlans", 0d, 0d, 0d);
        }

        // The sequence hash joins four per-row fields (pass index, role, output kind, output
        // hash), each as a whole-number string, commas within a row and bars between rows, so the
        // row order changes the hash.
        double sequence = HeroFxGraphV2MultiPassHash.StableHash(string.Join("|", rows.Select(x =>
            string.Join(",", Read(x, "sdHeroFxMultiPassPassIndex").ToString("0", CultureInfo.InvariantCulture),
                Read(x, "sdHeroFxMultiPassRole").ToString("0", CultureInfo.InvariantCulture),
                Read(x, "sdHeroFxMultiPassOutputKind").ToString("0", CultureInfo.InvariantCulture),
                Read(x, "sdHeroFxMultiPassPassOutputHash").ToString("0", CultureInfo.InvariantCulture)))));
        double output = HeroFxGraphV2MultiPassHash.StableHash(string.Join("|", rows.Select(x => Read(x, "sdHeroFxMultiPassPassOutputHash").ToString("0", CultureInfo.InvariantCulture))));
        double dependency = HeroFxGraphV2MultiPassHash.StableHash(string.Join("|", rows.Select(x => Read(x, "sdHeroFxMultiPassPassDependencyHash").ToString("0", CultureInfo.InvariantCulture))));
        bool hasComposer = rows.Any(x => Read(x, "sdHeroFxMultiPassFinalComposerPass") >= 0.5);
        // A row missing these keys reads as 1 and counts as satisfied; a missing output kind or
        // output hash, by contrast, reads as 0 and counts as broken.
        bool dependencyBroken = rows.Any(x => Read(x, "sdHeroFxMultiPassDependencySatisfied", 1d) < 0.5);
        bool evidenceBroken = rows.Any(x => Read(x, "sdHeroFxMultiPassEvidenceSatisfied", 1d) < 0.5);
        bool outputBroken = rows.Any(x => Read(x, "sdHeroFxMultiPassOutputKind") <= 0d || Read(x, "sdHeroFxMultiPassPassOutputHash") <= 0d);
        // Reasons are checked in the same precedence as the private Validate: composer, then
        // dependency, then evidence, then output surface; only the first failure is reported.
        string reason = !hasComposer ? "MissingFinalComposer" : dependencyBroken ? "DependencyNotSatisfied" : evidenceBroken ? "EvidenceNotSatisfied" : outputBroken ? "MissingOutputSurfaceContract" : "Pass";
        return new HeroFxGraphV2MultiPassValidation(reason == "Pass", reason, sequence, output, dependency);
    }

    /// <summary>
    /// A null plan yields an empty list; otherwise there is exactly one product per pass, in pass
    /// order, with PassIndex equal to its position.
    /// </summary>
    public static List<HeroFxGraphV2MultiPassProduct> BuildProducts(HeroFxGraphV2ResolvedPlan? plan)
    {
        var products = new List<HeroFxGraphV2MultiPassProduct>();
        if (plan == null)
        {
            return products;
        }

        // Holds the roles of passes already visited, so a dependency counts only when an earlier
        // pass in the list has that role.
        var produced = new HashSet<HeroFxGraphV2PassRole>();
        for (int i = 0; i < plan.Passes.Count; i++)
        {
            var pass = plan.Passes[i];
            // Example: passes [Anchor, Flow depending on Anchor] give Flow a satisfied dependency,
            // while [Flow, Anchor] mark Flow unsatisfied because the set is still empty at index
            // 0.
            bool dependencySatisfied = pass.DependsOn.Count == 0 || pass.DependsOn.All(produced.Contains);
            var output = MapPrimaryOutput(pass);
            // The output hash mixes a fixed tag, the plan family, the pass position, role, mapped
            // surface kind and the pass's own output and evidence hashes written as whole numbers,
            // so moving a pass to a different index changes its hash even if nothing else changes.
            double outputHash = HeroFxGraphV2MultiPassHash.StableHash(string.Join("|", "surface-product-v2", ((int)plan.Family).ToString(CultureInfo.InvariantCulture), i.ToString(CultureInfo.InvariantCulture), ((int)pass.Role).ToString(CultureInfo.InvariantCulture), ((int)output).ToString(CultureInfo.InvariantCulture), pass.OutputContractHash.ToString("0", CultureInfo.InvariantCulture), pass.EvidenceHash.ToString("0", CultureInfo.InvariantCulture)));
            // The dependency hash includes the ok/missing verdict, so the same dependency list
            // hashes differently depending on whether earlier passes provided it.
            double dependencyHash = HeroFxGraphV2MultiPassHash.StableHash(string.Join("|", "surface-deps-v2", ((int)pass.Role).ToString(CultureInfo.InvariantCulture), string.Join(",", pass.DependsOn.Select(x => ((int)x).ToString(CultureInfo.InvariantCulture))), dependencySatisfied ? "ok" : "missing"));
            products.Add(new HeroFxGraphV2MultiPassProduct
            {
                PassIndex = i,
                Role = pass.Role,
                SurfaceKind = output,
                OutputContractHash = outputHash,
                DependencyHash = dependencyHash,
                DependencySatisfied = dependencySatisfied,
                RequiredEvidenceSatisfied = pass.RequiredEvidenceSatisfied,
                FinalComposer = pass.Role == HeroFxGraphV2PassRole.FinalUnifier,
                Note = pass.Note ?? string.Empty
            });
            // The role is recorded only after this pass is checked, so a pass cannot satisfy a
            // dependency on its own role.
            produced.Add(pass.Role);
        }

        return products;
    }

    /// <summary>
    /// Declared outputs win over the role: only the first entry of ProducedOutputs is used, and the
    /// role-based mapping applies only when that list is empty.
    /// </summary>
    public static HeroFxGraphV2MultiPassSurfaceKind MapPrimaryOutput(HeroFxGraphV2PassPlan pass)
    {
        if (pass == null)
        {
            return HeroFxGraphV2MultiPassSurfaceKind.None;
        }
        if (pass.ProducedOutputs.Count > 0)
        {
            return MapOutput(pass.ProducedOutputs[0]);
        }
        // For CoreEnergy and MaterialReaction, IsSafeFallback selects the SafeFallback surface
        // kinds; roles not listed here map to None, which later fails the output-surface check.
        return pass.Role switch
        {
            HeroFxGraphV2PassRole.Anchor => HeroFxGraphV2MultiPassSurfaceKind.AnchorField,
            HeroFxGraphV2PassRole.Flow => HeroFxGraphV2MultiPassSurfaceKind.EnergyArcField,
            HeroFxGraphV2PassRole.CoreEnergy => pass.IsSafeFallback ? HeroFxGraphV2MultiPassSurfaceKind.SafeFallbackEnergyField : HeroFxGraphV2MultiPassSurfaceKind.CoreEnergyField,
            HeroFxGraphV2PassRole.MaterialReaction => pass.IsSafeFallback ? HeroFxGraphV2MultiPassSurfaceKind.SafeFallbackReactionField : HeroFxGraphV2MultiPassSurfaceKind.MaterialGlintField,
            HeroFxGraphV2PassRole.DepthContact => HeroFxGraphV2MultiPassSurfaceKind.DepthContactField,
            HeroFxGraphV2PassRole.Atmosphere => HeroFxGraphV2MultiPassSurfaceKind.AtmosphereField,
            HeroFxGraphV2PassRole.FinalUnifier => HeroFxGraphV2MultiPassSurfaceKind.FinalComposite,
            _ => HeroFxGraphV2MultiPassSurfaceKind.None
        };
    }

    /// <summary>
    /// One-to-one mapping between identically named members of the two enums; any other value maps
    /// to None.
    /// </summary>
    private static HeroFxGraphV2MultiPassSurfaceKind MapOutput(HeroFxGraphV2PassOutputKind output)
    {
        return output switch
        {
            HeroFxGraphV2PassOutputKind.AnchorField => HeroFxGraphV2MultiPassSurfaceKind.AnchorField,
            HeroFxGraphV2PassOutputKind.EnergyArcField => HeroFxGraphV2MultiPassSurfaceKind.EnergyArcField,
            HeroFxGraphV2PassOutputKind.MaterialGlintField => HeroFxGraphV2MultiPassSurfaceKind.MaterialGlintField,
            HeroFxGraphV2PassOutputKind.DepthContactField => HeroFxGraphV2MultiPassSurfaceKind.DepthContactField,
            HeroFxGraphV2PassOutputKind.PressureWaveField => HeroFxGraphV2MultiPassSurfaceKind.PressureWaveField,
            HeroFxGraphV2PassOutputKind.ContactDustEmitterField => HeroFxGraphV2MultiPassSurfaceKind.ContactDustEmitterField,
            HeroFxGraphV2PassOutputKind.GazeGuideField => HeroFxGraphV2MultiPassSurfaceKind.GazeGuideField,
            HeroFxGraphV2PassOutputKind.RevealFrontField => HeroFxGraphV2MultiPassSurfaceKind.RevealFrontField,
            HeroFxGraphV2PassOutputKind.AtmosphereField => HeroFxGraphV2MultiPassSurfaceKind.AtmosphereField,
            HeroFxGraphV2PassOutputKind.FinalComposite => HeroFxGraphV2MultiPassSurfaceKind.FinalComposite,
            HeroFxGraphV2PassOutputKind.TinySpark => HeroFxGraphV2MultiPassSurfaceKind.TinySpark,
            HeroFxGraphV2PassOutputKind.TinyGlint => HeroFxGraphV2MultiPassSurfaceKind.TinyGlint,
            _ => HeroFxGraphV2MultiPassSurfaceKind.None
        };
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins; the two early exits return zero
    /// hashes, while every later result carries the real hashes.
    /// </summary>
    private static HeroFxGraphV2MultiPassValidation Validate(HeroFxGraphV2ResolvedPlan? plan, IReadOnlyList<HeroFxGraphV2MultiPassProduct> products)
    {
        if (plan == null)
        {
            return new HeroFxGraphV2MultiPassValidation(false, "MissingPlan", 0d, 0d, 0d);
        }
        if (plan.Passes.Count == 0)
        {
            return new HeroFxGraphV2MultiPassValidation(false, "NoPasses", 0d, 0d, 0d);
        }
        if (!products.Any(p => p.FinalComposer))
        {
            return new HeroFxGraphV2MultiPassValidation(false, "MissingFinalComposer", BuildSequenceHash(plan, products), BuildOutputHash(products), BuildDependencyHash(products));
        }
        if (products.Any(p => !p.DependencySatisfied))
        {
            return new HeroFxGraphV2MultiPassValidation(false, "DependencyNotSatisfied", BuildSequenceHash(plan, products), BuildOutputHash(products), BuildDependencyHash(products));
        }
        if (products.Any(p => !p.RequiredEvidenceSatisfied))
        {
            return new HeroFxGraphV2MultiPassValidation(false, "EvidenceNotSatisfied", BuildSequenceHash(plan, products), BuildOutputHash(products), BuildDependencyHash(products));
        }
        // A product fails here when its surface kind is None or its output hash is not above zero.
        if (products.Any(p => p.SurfaceKind == HeroFxGraphV2MultiPassSurfaceKind.None || p.OutputContractHash <= 0d))
        {
            return new HeroFxGraphV2MultiPassValidation(false, "MissingOutputSurfaceContract", BuildSequenceHash(plan, products), BuildOutputHash(products), BuildDependencyHash(products));
        }

        return new HeroFxGraphV2MultiPassValidation(true, "Pass", BuildSequenceHash(plan, products), BuildOutputHash(products), BuildDependencyHash(products));
    }

    private static double BuildSequenceHash(HeroFxGraphV2ResolvedPlan? plan, IReadOnlyList<HeroFxGraphV2MultiPassProduct> products)
        => HeroFxGraphV2MultiPassHash.StableHash(string.Join("|", products.Select(p => string.Join(",", p.PassIndex.ToString(CultureInfo.InvariantCulture), ((int)p.Role).ToString(CultureInfo.InvariantCulture), ((int)p.SurfaceKind).ToString(CultureInfo.InvariantCulture), p.OutputContractHash.ToString("0", CultureInfo.InvariantCulture), p.DependencyHash.ToString("0", CultureInfo.InvariantCulture)))));

    private static double BuildOutputHash(IReadOnlyList<HeroFxGraphV2MultiPassProduct> products)
        => HeroFxGraphV2MultiPassHash.StableHash(string.Join("|", products.Select(p => p.OutputContractHash.ToString("0", CultureInfo.InvariantCulture))));

    private static double BuildDependencyHash(IReadOnlyList<HeroFxGraphV2MultiPassProduct> products)
        => HeroFxGraphV2MultiPassHash.StableHash(string.Join("|", products.Select(p => p.DependencyHash.ToString("0", CultureInfo.InvariantCulture))));

    /// <summary>
    /// Combines the plan family, or Unknown when the plan is null, with the aggregate output hash
    /// and a composer/missing marker, so this hash also changes when the composer disappears.
    /// </summary>
    private static double BuildFinalComposerHash(HeroFxGraphV2ResolvedPlan plan, IReadOnlyList<HeroFxGraphV2MultiPassProduct> products)
        => HeroFxGraphV2MultiPassHash.StableHash(string.Join("|", "final-composer-v2", ((int)(plan?.Family ?? HeroFxGraphV2EffectFamily.Unknown)).ToString(CultureInfo.InvariantCulture),
            BuildOutputHash(products).ToString("0", CultureInfo.InvariantCulture), products.Any(p => p.FinalComposer) ? "composer" : "missing"));

    /// <summary>
    /// The hashes being compared are whole numbers below 2^32, so a tolerance under 0.5 makes this
    /// an equality test that allows small drift, for example 12345 and 12345.4 match while 12345
    /// and 12346 do not.
    /// </summary>
    private static bool Nearly(double a, double b) => System.Math.Abs(a - b) < 0.5d;

    /// <summary>
    /// A null dictionary, a missing key, NaN or an infinity all yield the fallback.
    /// </summary>
    private static double Read(Dictionary<string, double>? values, string key, double fallback = 0d)
        => values != null && values.TryGetValue(key, out var value) && double.IsFinite(value) ? value : fallback;
}

/// <summary>
/// Immutable result of a validation: pass/fail, a reason and the three aggregate hashes.
/// </summary>
internal readonly struct HeroFxGraphV2MultiPassValidation
{
    public HeroFxGraphV2MultiPassValidation(bool passed, string reason, double sequenceHash, double outputHash, double dependencyHash)
    {
        Passed = passed;
        // A blank reason is replaced with "Pass" or "UnknownFail" depending on passed, so Reason
        // is never null or blank.
        Reason = string.IsNullOrWhiteSpace(reason) ? (passed ? "Pass" : "UnknownFail") : reason;
        SequenceHash = sequenceHash;
        OutputHash = outputHash;
        DependencyHash = dependencyHash;
    }

    public bool Passed { get; }
    public string Reason { get; }
    public double SequenceHash { get; }
    public double OutputHash { get; }
    public double DependencyHash { get; }
}

/// <summary>
/// One record per pass, made only by BuildProducts; values are set through init and do not change
/// afterwards.
/// </summary>
internal sealed class HeroFxGraphV2MultiPassProduct
{
    public int PassIndex { get; init; }
    public HeroFxGraphV2PassRole Role { get; init; }
    public HeroFxGraphV2MultiPassSurfaceKind SurfaceKind { get; init; }
    public double OutputContractHash { get; init; }
    public double DependencyHash { get; init; }
    public bool DependencySatisfied { get; init; }
    public bool RequiredEvidenceSatisfied { get; init; }
    public bool FinalComposer { get; init; }
    /// <summary>
    /// Defaults to empty, and BuildProducts also replaces a null pass note with empty.
    /// </summary>
    public string Note { get; init; } = string.Empty;
}

internal static class HeroFxGraphV2MultiPassHash
{
    /// <summary>
    /// Null and empty input skip the loop and return the starting value; every other string gives a
    /// 32-bit unsigned result, returned as a double that holds it exactly.
    /// </summary>
    public static double StableHash(string? text)
    {
        // Unchecked lets the multiply wrap around modulo 2^32 instead of throwing on overflow.
        unchecked
        {
            uint hash = 2166136261u;
            if (!string.IsNullOrEmpty(text))
            {
                foreach (char c in text)
                {
                    // Each character is uppercased with invariant culture before mixing, so "Pass"
                    // and "PASS" hash the same.
                    hash ^= char.ToUpperInvariant(c);
                    hash *= 16777619u;
                }
            }
            return hash;
        }
    }

    /// <summary>
    /// Rounds to a whole number and writes it without separators in invariant culture, matching the
    /// "0" format used for hashes throughout this class.
    /// </summary>
    public static string F(double value) => value.ToString("0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Comma-joins the values' default string forms; a null sequence gives an empty string.
    /// </summary>
    public static string Join<T>(IEnumerable<T>? values) => string.Join(",", values ?? System.Array.Empty<T>());
}

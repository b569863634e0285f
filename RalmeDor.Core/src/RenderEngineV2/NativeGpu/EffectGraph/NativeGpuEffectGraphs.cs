/*
 * Decides whether a render job may use the native GPU main path with a multi-pass effect graph,
 * and sketches that graph. The inspector scans the job's slides by case-insensitive effect id
 * substrings and stack payloads to produce an input summary with an estimated pass count, which
 * the Ready factory turns into planned graph, pass, temporal, mask and blend counts. The validator
 * rejects a null job or executor, a job without EnableNativeGpuEffectGraphV2 and an executor that
 * is not an effect graph provider, then downgrades any provider report whose feature set is
 * incomplete. The planner walks the same slides, resolving each effect id the same way the
 * inspector does, and emits ordered mask, primary, temporal and composite passes with GPU-resident
 * resource bindings. Each BuildSummary flattens its object into one semicolon-separated diagnostic
 * line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.EffectGraph
{
    /// <summary>
    /// Result of a contract check: whether the effect graph is needed, whether it is present,
    /// whether the native main path may run, why, and the planned resource counts. Instances come
    /// from the three static factories or from a provider, and Evaluate may later clear the
    /// availability flags.
    /// </summary>
    public sealed class NativeGpuEffectGraphContractReport
    {
        public string ContractVersion { get; set; } = "NativeGpuEffectGraphContract.V2";

        public bool ContractRequired { get; set; }

        public bool ContractAvailable { get; set; }

        public bool CanRunNativeMain { get; set; }

        public string Reason { get; set; } = string.Empty;

        public NativeGpuEffectGraphFeatureSet Features { get; set; } = new NativeGpuEffectGraphFeatureSet();

        public NativeGpuEffectGraphInputSummary Input { get; set; } = new NativeGpuEffectGraphInputSummary();

        public int PlannedGraphs { get; set; }

        public int PlannedPasses { get; set; }

        /// <summary>
        /// Defaults to 6; the Ready factory leaves it unchanged.
        /// </summary>
        public int MaxPassesPerFrame { get; set; } = 6;

        public int PlannedTemporalBuffers { get; set; }

        public int PlannedMaskInputs { get; set; }

        public int PlannedBlendStages { get; set; }

        /// <summary>
        /// Defaults to true; no factory here changes it.
        /// </summary>
        public bool CpuRgbaMidPathForbidden { get; set; } = true;

        public bool CurrentRendererFallbackAllowed { get; set; } = true;

        /// <summary>
        /// Stays null unless a caller assigns it; BuildSummary then prints "none" for the graph
        /// section.
        /// </summary>
        public NativeGpuEffectGraphContract? GraphContract { get; set; }

        public List<string> Notes { get; } = new List<string>();

        public List<string> Errors { get; } = new List<string>();

        /// <summary>
        /// Builds a blocking report with the flags required, not available and cannot run. A blank
        /// reason gets the default text, and any other reason is trimmed. Features keeps its
        /// default, all-false set, so Evaluate also treats such a report as incomplete.
        /// </summary>
        public static NativeGpuEffectGraphContractReport Missing(string reason)
        {
            return new NativeGpuEffectGraphContractReport
            {
                ContractRequired = true,
                ContractAvailable = false,
                CanRunNativeMain = false,
                Reason = string.IsNullOrWhiteSpace(reason)
                    ? "Native GPU Effect Graph contract is missing."
                    : reason.Trim()
            };
        }

        /// <summary>
        /// Builds a passing report for a job that needs no graph. It is marked available and
        /// runnable and given the full feature set, so Evaluate's completeness check leaves it
        /// unchanged.
        /// </summary>
        public static NativeGpuEffectGraphContractReport NotRequired(string reason)
        {
            return new NativeGpuEffectGraphContractReport
            {
                ContractRequired = false,
                ContractAvailable = true,
                CanRunNativeMain = true,
                Reason = string.IsNullOrWhiteSpace(reason)
                    ? "No graph-capable effects were detected."
                    : reason.Trim(),
                Features = NativeGpuEffectGraphFeatureSet.CategoryDReady()
            };
        }

        public static NativeGpuEffectGraphContractReport Ready(string reason, NativeGpuEffectGraphInputSummary input)
        {
            // Every count comes from the input summary, and a null input counts as zero. For
            // example, with 3 graphable effects, 2 beat candidates, 1 stack payload and 12
            // estimated passes: graphs=3, passes=12, temporal=2+3/2=3 (integer division),
            // masks=3+1=4, blendStages=12. ContractRequired is true only when a non-null input
            // reports graphable effects or stack payloads.
            return new NativeGpuEffectGraphContractReport
            {
                ContractRequired = input?.RequiresEffectGraph == true,
                ContractAvailable = true,
                CanRunNativeMain = true,
                Reason = string.IsNullOrWhiteSpace(reason)
                    ? "Native GPU Effect Graph V2 is ready."
                    : reason.Trim(),
                Features = NativeGpuEffectGraphFeatureSet.CategoryDReady(),
                Input = input ?? new NativeGpuEffectGraphInputSummary(),
                PlannedGraphs = Math.Max(0, input?.GraphableEffects ?? 0),
                PlannedPasses = Math.Max(0, input?.EstimatedPasses ?? 0),
                PlannedTemporalBuffers = Math.Max(0, (input?.BeatHeroFxCandidates ?? 0) + (input?.GraphableEffects ?? 0) / 2),
                PlannedMaskInputs = Math.Max(0, (input?.GraphableEffects ?? 0) + (input?.EffectStackPayloads ?? 0)),
                PlannedBlendStages = Math.Max(0, input?.EstimatedPasses ?? 0)
            };
        }

        /// <summary>
        /// Blank notes are dropped and the rest are stored trimmed, so Notes never holds empty
        /// entries.
        /// </summary>
        public void AddNote(string note)
        {
            if (!string.IsNullOrWhiteSpace(note))
            {
                Notes.Add(note.Trim());
            }
        }

        /// <summary>
        /// Follows the same rule as AddNote: blank errors are ignored and the rest are trimmed
        /// before they are stored.
        /// </summary>
        public void AddError(string error)
        {
            if (!string.IsNullOrWhiteSpace(error))
            {
                Errors.Add(error.Trim());
            }
        }

        /// <summary>
        /// Builds one diagnostic line. The leading READY or MISSING word follows CanRunNativeMain
        /// alone, not ContractAvailable. The features, input and graph sections come from their own
        /// BuildSummary methods.
        /// </summary>
        public string BuildSummary()
        {
            string ready = CanRunNativeMain ? "READY" : "MISSING";
            string required = ContractRequired ? "required" : "not-required";
            // GraphContract may be null, so its summary is only requested when it is present.
            string graph = GraphContract == null ? "none" : GraphContract.BuildSummary();
            return $"{ready}; {required}; available={ContractAvailable}; " +
                   $"graphs={PlannedGraphs}; passes={PlannedPasses}; " +
                   $"temporal={PlannedTemporalBuffers}; masks={PlannedMaskInputs}; " +
                   $"blendStages={PlannedBlendStages}; noCpuRgbaMidPath={CpuRgbaMidPathForbidden}; " +
                   $"features=[{Features.BuildSummary()}]; input=[{Input.BuildSummary()}]; graph=[{graph}]; reason={Reason}";
        }
    }

    /// <summary>
    /// Entry point that decides whether an executor may run a job with the effect graph. It returns
    /// either a Missing report for a failed precondition or the provider's own report.
    /// </summary>
    public static class NativeGpuEffectGraphContractValidator
    {
        /// <summary>
        /// The checks run in a fixed order (null job, null executor, the output-settings flag, then
        /// the provider interface), and the first one that fails supplies the reason. The provider
        /// is only consulted after all four pass.
        /// </summary>
        public static NativeGpuEffectGraphContractReport Evaluate(RenderJob job, INativeGpuPipelineExecutor executor)
        {
            if (job == null)
            {
                return NativeGpuEffectGraphContractReport.Missing("RenderJob is null.");
            }

            if (executor == null)
            {
                return NativeGpuEffectGraphContractReport.Missing("Native GPU executor is null.");
            }

            // A null OutputSettings counts the same as a disabled flag, so the job is blocked.
            if (job.OutputSettings?.EnableNativeGpuEffectGraphV2 != true)
            {
                return NativeGpuEffectGraphContractReport.Missing("EnableNativeGpuEffectGraphV2 is false.");
            }

            // The executor must also implement the provider interface; the pattern match both
            // tests for it and binds the provider. Its Name appears in the reason so the blocking
            // executor can be identified.
            if (executor is not INativeGpuEffectGraphProvider provider)
            {
                return NativeGpuEffectGraphContractReport.Missing(
                    "Executor '" + executor.Name + "' does not implement INativeGpuEffectGraphProvider.");
            }

            // A provider that returns null is turned into a Missing report, so the code below
            // never has to handle null.
            NativeGpuEffectGraphContractReport report = provider.EvaluateEffectGraphContract(job)
                ?? NativeGpuEffectGraphContractReport.Missing("Effect graph provider returned no report.");

            // Whatever the provider claimed, an incomplete feature set forces both availability
            // flags to false. This gate depends only on the nine feature flags, not on the planned
            // counts.
            if (!report.Features.IsCompleteForCategoryD)
            {
                report.ContractAvailable = false;
                report.CanRunNativeMain = false;
                // A reason the provider already gave is kept, and the generic text is used only
                // when it is blank.
                if (string.IsNullOrWhiteSpace(report.Reason))
                {
                    report.Reason = "Native GPU Effect Graph V2 feature set is incomplete for Category D.";
                }
            }

            return report;
        }
    }

    /// <summary>
    /// Category D feature flags. NativeMain graph execution is ready only when
    /// every flag below is satisfied. This prevents surface-only declarations
    /// from being confused with complete multi-pass effect graph support.
    /// </summary>
    public sealed class NativeGpuEffectGraphFeatureSet
    {
        /// <summary>
        /// Each flag is one capability that IsCompleteForCategoryD requires. All nine default to
        /// false, so a new instance is incomplete until every flag is set.
        /// </summary>
        public bool MultiPassLayers { get; set; }

        public bool SurfaceChainOnly { get; set; }

        public bool TemporalBuffers { get; set; }

        public bool MotionTrailHistory { get; set; }

        public bool MaskInputs { get; set; }

        public bool BlendModes { get; set; }

        public bool GpuCostBudget { get; set; }

        public bool NoCpuRgbaMidPath { get; set; }

        public bool PreviewFinalParityReady { get; set; }

        /// <summary>
        /// A logical AND of all nine flags, so a single false flag makes the set incomplete and
        /// Evaluate blocks the report.
        /// </summary>
        public bool IsCompleteForCategoryD =>
            MultiPassLayers &&
            SurfaceChainOnly &&
            TemporalBuffers &&
            MotionTrailHistory &&
            MaskInputs &&
            BlendModes &&
            GpuCostBudget &&
            NoCpuRgbaMidPath &&
            PreviewFinalParityReady;

        public string BuildSummary()
        {
            return $"MultiPass={MultiPassLayers}; SurfaceChainOnly={SurfaceChainOnly}; " +
                   $"Temporal={TemporalBuffers}; MotionTrail={MotionTrailHistory}; " +
                   $"Masks={MaskInputs}; BlendModes={BlendModes}; Budget={GpuCostBudget}; " +
                   $"NoCpuRgbaMidPath={NoCpuRgbaMidPath}; PreviewFinalParity={PreviewFinalParityReady}";
        }

        /// <summary>
        /// Returns a set with all nine flags true; the NotRequired and Ready factories use it.
        /// </summary>
        public static NativeGpuEffectGraphFeatureSet CategoryDReady()
        {
            return new NativeGpuEffectGraphFeatureSet
            {
                MultiPassLayers = true,
                SurfaceChainOnly = true,
                TemporalBuffers = true,
                MotionTrailHistory = true,
                MaskInputs = true,
                BlendModes = true,
                GpuCostBudget = true,
                NoCpuRgbaMidPath = true,
                PreviewFinalParityReady = true
            };
        }
    }

    /// <summary>
    /// Cheap effect/HeroFX input inspection used to decide whether NativeMain
    /// should be blocked until a multi-pass effect graph contract exists.
    /// </summary>
    public static class NativeGpuEffectGraphInputInspector
    {
        /// <summary>
        /// Counts slides by effect category in one pass over the job. It returns a zeroed summary
        /// when the job, its slide list or the list's entries are absent.
        /// </summary>
        public static NativeGpuEffectGraphInputSummary Describe(RenderJob job)
        {
            var summary = new NativeGpuEffectGraphInputSummary();
            // A null job, a null slide list and an empty slide list all return the zeroed summary,
            // so RequiresEffectGraph is false for them.
            if (job?.Slides == null || job.Slides.Count == 0)
            {
                return summary;
            }

            // Slides is taken before null entries are filtered out, so it counts null slides while
            // the category counters do not.
            summary.Slides = job.Slides.Count;
            foreach (SlideRenderInfo slide in job.Slides.Where(x => x != null))
            {
                // An explicit EffectId is trimmed and used first. Only when it is blank does the
                // code fall back to CardEffectType's string form, and an empty string when that is
                // null too. The planner resolves ids with the same expression, so both see the
                // same id for a slide.
                string effectId = string.IsNullOrWhiteSpace(slide.EffectId)
                    ? (slide.CardEffectType?.ToString() ?? string.Empty)
                    : slide.EffectId.Trim();
                bool hasStack = !string.IsNullOrWhiteSpace(slide.EffectStackPayloadJson);
                // A stack payload makes the slide graphable even when its id matches nothing, for
                // example a blank id with JSON present.
                bool graphable = IsGraphableEffect(effectId) || hasStack;
                // A slide counts as effect-bearing when it has any non-blank id, even one such as
                // "none" that is not graphable.
                if (!string.IsNullOrWhiteSpace(effectId) || hasStack)
                {
                    summary.EffectBearingSlides++;
                }

                if (hasStack)
                {
                    summary.EffectStackPayloads++;
                }

                if (graphable)
                {
                    summary.GraphableEffects++;
                }

                if (IsBeatHeroFx(effectId))
                {
                    summary.BeatHeroFxCandidates++;
                }

                if (IsSceneDirectorEffect(effectId))
                {
                    summary.SceneDirectorCandidates++;
                }

                if (IsAmbientEffect(effectId))
                {
                    summary.AmbientCandidates++;
                }
            }

            // Weights are 3 per graphable effect, 2 per stack, and 1 per beat or ambient
            // candidate; scene-director candidates add nothing. For example, one slide
            // "BeatColorTrail" with no stack is graphable and a beat candidate, so 1*3 + 0 + 1 + 0
            // = 4 passes. The Math.Max clamp keeps the result at zero or above.
            summary.EstimatedPasses = Math.Max(
                0,
                summary.GraphableEffects * 3 +
                summary.EffectStackPayloads * 2 +
                summary.BeatHeroFxCandidates +
                summary.AmbientCandidates);
            return summary;
        }

        /// <summary>
        /// Public so that the planner applies the same graphable test. The match is a
        /// case-insensitive substring test on the trimmed id, and a blank id is never graphable.
        /// </summary>
        public static bool IsGraphableEffect(string effectId)
        {
            if (string.IsNullOrWhiteSpace(effectId))
            {
                return false;
            }

            string id = effectId.Trim();
            // These three ids are excluded by exact match, ignoring case; a longer id that
            // contains one of them is not excluded.
            if (id.Equals("none", StringComparison.OrdinalIgnoreCase) ||
                id.Equals("gpu", StringComparison.OrdinalIgnoreCase) ||
                id.Equals("default", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Any one substring is enough. "VS|SD." is matched literally, pipe and dot included.
            // The list differs from the category helpers below: for example, "Wind" is counted as
            // ambient there but does not make an id graphable here.
            return id.IndexOf("Beat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   id.IndexOf("HeroFx", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   id.IndexOf("ColorTrail", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   id.IndexOf("Trail", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   id.IndexOf("VS|SD.", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   id.IndexOf("Ambient", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   id.IndexOf("Local.", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   id.IndexOf("PowerSurge", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   id.IndexOf("UnstableLight", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   id.IndexOf("Dust", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   id.IndexOf("Frost", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   id.IndexOf("Heat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   id.IndexOf("Haze", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   id.IndexOf("Shock", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   id.IndexOf("Orbit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   id.IndexOf("Spark", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   id.IndexOf("Glow", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Beat candidate test. It feeds BeatHeroFxCandidates and, through that, the estimated pass
        /// count and the planned temporal buffers.
        /// </summary>
        private static bool IsBeatHeroFx(string effectId)
        {
            return !string.IsNullOrWhiteSpace(effectId) &&
                   (effectId.IndexOf("Beat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    effectId.IndexOf("ColorTrail", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    effectId.IndexOf("StepSpark", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    effectId.IndexOf("ArmSwipe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    effectId.IndexOf("Orbit", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Scene-director candidate test. Its count is only reported; it does not feed the pass
        /// estimate.
        /// </summary>
        private static bool IsSceneDirectorEffect(string effectId)
        {
            return !string.IsNullOrWhiteSpace(effectId) &&
                   (effectId.IndexOf("VS|SD.", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    effectId.IndexOf("PowerSurge", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    effectId.IndexOf("UnstableLight", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Ambient candidate test. It adds one estimated pass per match.
        /// </summary>
        private static bool IsAmbientEffect(string effectId)
        {
            return !string.IsNullOrWhiteSpace(effectId) &&
                   (effectId.IndexOf("Ambient", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    effectId.IndexOf("Frost", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    effectId.IndexOf("Heat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    effectId.IndexOf("Haze", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    effectId.IndexOf("Wind", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    effectId.IndexOf("Dust", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    /// <summary>
    /// Per-job counters filled in by the inspector. The Ready factory copies them into a report and
    /// derives the planned counts from them.
    /// </summary>
    public sealed class NativeGpuEffectGraphInputSummary
    {
        public int Slides { get; set; }

        public int EffectBearingSlides { get; set; }

        public int GraphableEffects { get; set; }

        public int EffectStackPayloads { get; set; }

        public int BeatHeroFxCandidates { get; set; }

        public int SceneDirectorCandidates { get; set; }

        public int AmbientCandidates { get; set; }

        public int EstimatedPasses { get; set; }

        /// <summary>
        /// Either a graphable effect or any stack payload means the job needs the graph. The Ready
        /// factory uses this to set ContractRequired.
        /// </summary>
        public bool RequiresEffectGraph => GraphableEffects > 0 || EffectStackPayloads > 0;

        public string BuildSummary()
        {
            return $"slides={Slides}; effectSlides={EffectBearingSlides}; graphable={GraphableEffects}; " +
                   $"stacks={EffectStackPayloads}; beatHeroFx={BeatHeroFxCandidates}; " +
                   $"sceneDirector={SceneDirectorCandidates}; ambient={AmbientCandidates}; " +
                   $"estimatedPasses={EstimatedPasses}";
        }
    }

    /// <summary>
    /// One step of the planned graph. The planner gives it its kernel, role, blend mode, cost and
    /// resource bindings, and SequenceIndex orders it across the whole job.
    /// </summary>
    public sealed class NativeGpuEffectGraphPass
    {
        public string PassId { get; set; } = string.Empty;

        public string SourceEffectId { get; set; } = string.Empty;

        public string KernelId { get; set; } = string.Empty;

        public NativeGpuEffectGraphPassRole Role { get; set; }

        /// <summary>
        /// Defaults to IntegratedComposite, the mode the planner gives primary passes; the planner
        /// sets a mode explicitly for every pass.
        /// </summary>
        public NativeGpuEffectGraphBlendMode BlendMode { get; set; } =
            NativeGpuEffectGraphBlendMode.IntegratedComposite;

        /// <summary>
        /// A job-wide counter, not a per-slide one, so passes from later slides continue the
        /// numbering.
        /// </summary>
        public int SequenceIndex { get; set; }

        /// <summary>
        /// Defaults to 1. The planner's costs are 1 for mask, 3 for primary, 4 for temporal and 2
        /// for composite.
        /// </summary>
        public int EstimatedCostUnits { get; set; } = 1;

        public bool RequiresSurfaceChain { get; set; } = true;

        public bool RequiresMaskInput { get; set; }

        public bool RequiresTemporalHistory { get; set; }

        public bool RequiresMotionHistory { get; set; }

        /// <summary>
        /// False for every pass the planner creates. A true value makes IsValidForCategoryD fail.
        /// </summary>
        public bool AllowsCpuRgbaMidPath { get; set; }

        public List<NativeGpuEffectGraphResourceBinding> Resources { get; } =
            new List<NativeGpuEffectGraphResourceBinding>();

        /// <summary>
        /// A pass is valid only if it uses the surface chain, forbids the CPU RGBA mid path, and
        /// has non-blank PassId and KernelId. Create sets all four, so planner passes satisfy it.
        /// </summary>
        public bool IsValidForCategoryD()
        {
            return RequiresSurfaceChain &&
                   !AllowsCpuRgbaMidPath &&
                   !string.IsNullOrWhiteSpace(PassId) &&
                   !string.IsNullOrWhiteSpace(KernelId);
        }

        public string BuildSummary()
        {
            return $"{SequenceIndex}:{Role}:{SourceEffectId}:{KernelId}; " +
                   $"blend={BlendMode}; mask={RequiresMaskInput}; temporal={RequiresTemporalHistory}; " +
                   $"motion={RequiresMotionHistory}; cost={EstimatedCostUnits}; " +
                   $"noCpuMidPath={!AllowsCpuRgbaMidPath}";
        }
    }

    /// <summary>
    /// Turns a job's slides into the ordered pass list of an effect graph contract. It uses the
    /// inspector's graphable test, so the same slides are skipped by both.
    /// </summary>
    public static class NativeGpuEffectGraphPlanner
    {
        /// <summary>
        /// A null or empty job gives an empty contract. Otherwise each graphable or stack-bearing
        /// slide adds a mask and a primary pass, plus a temporal and a composite pass when the id
        /// or a stack calls for them.
        /// </summary>
        public static NativeGpuEffectGraphContract Build(RenderJob job)
        {
            var contract = new NativeGpuEffectGraphContract();
            if (job?.Slides == null || job.Slides.Count == 0)
            {
                return contract;
            }

            // Shared across slides, so PassIds and SequenceIndex values are unique and increasing
            // within the contract.
            int sequenceIndex = 0;
            foreach (SlideRenderInfo slide in job.Slides.Where(x => x != null))
            {
                string effectId = string.IsNullOrWhiteSpace(slide.EffectId)
                    ? (slide.CardEffectType?.ToString() ?? string.Empty)
                    : slide.EffectId.Trim();
                bool hasStack = !string.IsNullOrWhiteSpace(slide.EffectStackPayloadJson);
                // Slides with neither a graphable id nor a stack payload contribute no passes and
                // consume no sequence numbers.
                if (!NativeGpuEffectGraphInputInspector.IsGraphableEffect(effectId) && !hasStack)
                {
                    continue;
                }

                // The mask pass always comes first and the primary pass second. The post-increment
                // hands out the current index and then advances it.
                AddMaskPass(contract, effectId, sequenceIndex++);
                AddPrimaryPass(contract, effectId, sequenceIndex++);

                // A stack payload forces the temporal pass even when the id is blank, and
                // therefore does not match any substring. For example, "BeatColorTrail" gets
                // passes 0 mask, 1 primary, 2 temporal and 3 composite, leaving the index at 4.
                if (IsTemporalCandidate(effectId) || hasStack)
                {
                    AddTemporalPass(contract, effectId, sequenceIndex++);
                }

                if (IsCompositeCandidate(effectId) || hasStack)
                {
                    AddCompositePass(contract, effectId, sequenceIndex++);
                }

                // The limit is checked only after a slide's passes have been added, so a slide is
                // never split. The last slide can therefore push the count past the limit by up to
                // three passes: with a limit of 6, two four-pass slides yield 8 passes.
                if (sequenceIndex >= contract.MaxPassesPerFrame)
                {
                    break;
                }
            }

            return contract;
        }

        /// <summary>
        /// Adds a mask pass with cost 1. It requires a mask texture, and binds a motion anchor
        /// field that is marked optional.
        /// </summary>
        private static void AddMaskPass(NativeGpuEffectGraphContract contract, string effectId, int index)
        {
            var pass = Create(effectId, index, NativeGpuEffectGraphPassRole.Mask,
                "Native.Graph.MaskField", NativeGpuEffectGraphBlendMode.AlphaComposite, 1);
            pass.RequiresMaskInput = true;
            pass.Resources.Add(Resource(NativeGpuEffectGraphResourceKind.MaskTexture, "support-mask"));
            // Optional binding (required: false), unlike the mask texture.
            pass.Resources.Add(Resource(NativeGpuEffectGraphResourceKind.MotionVectorField,
                "motion-anchor-field", required: false));
            contract.Passes.Add(pass);
        }

        /// <summary>
        /// Adds the primary pass, which reads the source surface, writes the effect surface and
        /// binds effect parameters. The composite pass reads that same effect surface.
        /// </summary>
        private static void AddPrimaryPass(NativeGpuEffectGraphContract contract, string effectId, int index)
        {
            // The kernel comes from ResolveKernel, so the primary pass is the only one whose
            // kernel depends on the effect id.
            var pass = Create(effectId, index, NativeGpuEffectGraphPassRole.PrimaryEffect,
                ResolveKernel(effectId), NativeGpuEffectGraphBlendMode.IntegratedComposite, 3);
            pass.RequiresMaskInput = true;
            pass.Resources.Add(Resource(NativeGpuEffectGraphResourceKind.SurfaceInput, "source-surface"));
            pass.Resources.Add(Resource(NativeGpuEffectGraphResourceKind.SurfaceOutput, "effect-surface"));
            pass.Resources.Add(Resource(NativeGpuEffectGraphResourceKind.ConstantBuffer, "effect-params"));
            contract.Passes.Add(pass);
        }

        /// <summary>
        /// Adds the temporal pass with cost 4, the highest cost. It binds the history surface and
        /// motion trail field and sets all three history and mask requirement flags.
        /// </summary>
        private static void AddTemporalPass(NativeGpuEffectGraphContract contract, string effectId, int index)
        {
            var pass = Create(effectId, index, NativeGpuEffectGraphPassRole.TemporalTrail,
                "Native.Graph.TemporalBlend", NativeGpuEffectGraphBlendMode.Additive, 4);
            pass.RequiresTemporalHistory = true;
            pass.RequiresMotionHistory = true;
            pass.RequiresMaskInput = true;
            pass.Resources.Add(Resource(NativeGpuEffectGraphResourceKind.TemporalHistory, "history-surface"));
            pass.Resources.Add(Resource(NativeGpuEffectGraphResourceKind.MotionVectorField, "motion-trail-field"));
            contract.Passes.Add(pass);
        }

        /// <summary>
        /// Adds the composite pass with cost 2. It reads the effect surface written by the primary
        /// pass, writes the composited surface, and binds an optional material atlas.
        /// </summary>
        private static void AddCompositePass(NativeGpuEffectGraphContract contract, string effectId, int index)
        {
            var pass = Create(effectId, index, NativeGpuEffectGraphPassRole.Composite,
                "Native.Graph.LayerComposite", NativeGpuEffectGraphBlendMode.SoftLight, 2);
            pass.RequiresMaskInput = true;
            pass.Resources.Add(Resource(NativeGpuEffectGraphResourceKind.SurfaceInput, "effect-surface"));
            pass.Resources.Add(Resource(NativeGpuEffectGraphResourceKind.SurfaceOutput, "composited-surface"));
            pass.Resources.Add(Resource(NativeGpuEffectGraphResourceKind.MaterialAtlas,
                "hero-fx-material-atlas", required: false));
            contract.Passes.Add(pass);
        }

        /// <summary>
        /// Common constructor for all four pass kinds. It sets the surface chain requirement and
        /// forbids the CPU RGBA mid path, so every pass it creates passes IsValidForCategoryD.
        /// </summary>
        private static NativeGpuEffectGraphPass Create(
            string effectId,
            int index,
            NativeGpuEffectGraphPassRole role,
            string kernel,
            NativeGpuEffectGraphBlendMode blend,
            int cost)
        {
            // PassId pads the index to two digits and appends the role, for example index 3 with
            // role Composite gives "native-d-03-Composite". A blank effect id, as on stack-only
            // slides, is recorded as "EffectStack".
            return new NativeGpuEffectGraphPass
            {
                PassId = $"native-d-{index:D2}-{role}",
                SourceEffectId = string.IsNullOrWhiteSpace(effectId) ? "EffectStack" : effectId,
                KernelId = kernel,
                Role = role,
                BlendMode = blend,
                SequenceIndex = index,
                EstimatedCostUnits = cost,
                RequiresSurfaceChain = true,
                AllowsCpuRgbaMidPath = false
            };
        }

        /// <summary>
        /// Creates a binding that is GPU-resident and does not allow CPU readback; only the
        /// required flag varies, and it defaults to true.
        /// </summary>
        private static NativeGpuEffectGraphResourceBinding Resource(
            NativeGpuEffectGraphResourceKind kind,
            string name,
            bool required = true)
        {
            return new NativeGpuEffectGraphResourceBinding
            {
                Kind = kind,
                Name = name,
                Required = required,
                GpuResident = true,
                AllowsCpuReadback = false
            };
        }

        /// <summary>
        /// Returns the kernel of the first substring that matches, in the order written, so the
        /// order decides overlaps. For example, "BeatOrbitSpark" matches Spark before Orbit and
        /// gets the step-spark kernel. An empty id matches nothing and falls through to the
        /// attention-sweep kernel.
        /// </summary>
        private static string ResolveKernel(string effectId)
        {
            // Checked before the generic Beat fallback, so "BeatColorTrail" gets the color-trail
            // kernel rather than the flash kernel.
            if (effectId.IndexOf("ColorTrail", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "VS.SD.BeatColorTrailPro.ps";
            }

            if (effectId.IndexOf("Spark", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "VS.SD.BeatStepSpark.ps";
            }

            if (effectId.IndexOf("Orbit", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "VS.SD.BeatCoreOrbit.ps";
            }

            if (effectId.IndexOf("ArmSwipe", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "VS.SD.BeatArmSwipe.ps";
            }

            if (effectId.IndexOf("Frost", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "VS.SD.FrostLens.ps";
            }

            if (effectId.IndexOf("Heat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                effectId.IndexOf("Haze", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "VS.SD.HeatHaze.ps";
            }

            if (effectId.IndexOf("Dust", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "VS.SD.DustBurst.ps";
            }

            if (effectId.IndexOf("PowerSurge", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "VS.SD.PowerSurge.ps";
            }

            if (effectId.IndexOf("UnstableLight", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "VS.SD.UnstableLight.ps";
            }

            // After all specific checks fail, an id containing Beat gets the flash kernel, and any
            // other id, including an empty one, gets the sweep kernel.
            return effectId.IndexOf("Beat", StringComparison.OrdinalIgnoreCase) >= 0
                ? "VS.SD.BeatFlash.ps"
                : "VS.SD.AttentionSweep.ps";
        }

        /// <summary>
        /// Decides whether a slide gets the temporal pass. "Echo" and "Swipe" appear here but not
        /// in the graphable test, so they only matter for ids that are already graphable or slides
        /// that carry a stack.
        /// </summary>
        private static bool IsTemporalCandidate(string effectId)
        {
            return effectId.IndexOf("Trail", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   effectId.IndexOf("Echo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   effectId.IndexOf("Swipe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   effectId.IndexOf("Spark", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   effectId.IndexOf("Orbit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   effectId.IndexOf("Beat", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Decides whether a slide gets the composite pass. "VS|SD." is matched literally, the same
        /// way as in the inspector's graphable test.
        /// </summary>
        private static bool IsCompositeCandidate(string effectId)
        {
            return effectId.IndexOf("HeroFx", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   effectId.IndexOf("Beat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   effectId.IndexOf("Ambient", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   effectId.IndexOf("VS|SD.", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// One named resource attached to a pass. The planner always creates bindings that are
    /// GPU-resident with CPU readback disabled, and marks some of them optional.
    /// </summary>
    public sealed class NativeGpuEffectGraphResourceBinding
    {
        public string Name { get; set; } = string.Empty;

        public NativeGpuEffectGraphResourceKind Kind { get; set; }

        public bool Required { get; set; } = true;

        public bool GpuResident { get; set; } = true;

        /// <summary>
        /// Defaults to false, and the planner's Resource helper also sets it false.
        /// </summary>
        public bool AllowsCpuReadback { get; set; }

        public string BuildSummary()
        {
            return $"{Kind}:{Name}; required={Required}; gpuResident={GpuResident}; " +
                   $"allowsCpuReadback={AllowsCpuReadback}";
        }
    }
}

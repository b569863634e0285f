/*
 * Scans a render job's slides for effect keywords, counts HeroFX, MotionFX and related candidates,
 * and turns those counts into a per-frame GPU work and cost estimate that a contract report
 * carries. NativeGpuHeroFxProInputInspector.Describe fills a NativeGpuHeroFxProInputSummary. The
 * report's Missing, NotRequired and Ready factories wrap that summary, and Block, AddNote and
 * AddError adjust a report afterwards. The feature set is a group of flags that the NotRequired
 * and Ready factories set all true. Each type exposes mutable setters and a BuildSummary method
 * that renders its state as one line of text.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.NativeGpu.BeatCard;
using RalmeDor.Core.RenderEngineV2.NativeGpu.StoryVideo;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.HeroFx
{
    /// <summary>
    /// Per-submit HeroFX Pro contract result. When native main requires this contract, every resolved HeroFX/MotionFX
    /// form must be executable by native GPU temporal trails, particle/ribbon emitters, motion anchors, masks, and
    /// quality control.
    /// </summary>
    public sealed class NativeGpuHeroFxProContractReport
    {
        /// <summary>
        /// Entries are added only through AddNote and AddError, which trim them and drop blank
        /// ones; Notes and Errors expose the lists read-only.
        /// </summary>
        private readonly List<string> _notes = new();
        private readonly List<string> _errors = new();

        public string ContractVersion { get; set; } = "NativeGpuHeroFxProContract.H1";
        public bool ContractRequired { get; set; }
        public bool ContractAvailable { get; set; }
        public bool CanRunNativeMain { get; set; }
        public bool TemporalTrailRuntimeReady { get; set; }
        public bool ParticleRibbonRuntimeReady { get; set; }
        public bool MotionAnchorBindingReady { get; set; }
        public bool MaskedLocalityReady { get; set; }
        public bool RecipeBindingReady { get; set; }
        public bool BeatLabTargetBindingReady { get; set; }
        public bool QualityPresetReady { get; set; }
        public bool GpuCostBudgetReady { get; set; }
        public bool UserOwnedHeroFxPreserved { get; set; }
        public bool PreviewFinalParityReady { get; set; }
        public bool NoCpuRgbaMidPath { get; set; }
        public bool MaterialAssetsReady { get; set; }
        public bool ShaderSetReady { get; set; }
        public int PlannedHeroFx { get; set; }
        public int PlannedMotionFx { get; set; }
        public int PlannedHeroPasses { get; set; }
        public int PlannedTemporalBuffers { get; set; }
        public int PlannedMaskInputs { get; set; }
        public int PlannedParticleEmitters { get; set; }
        public int PlannedRibbonSegments { get; set; }
        public int EstimatedGpuCostUnitsPerFrame { get; set; }
        /// <summary>
        /// The default limit is 180 cost units; Ready replaces it with the caller's limit, raised
        /// to at least 1.
        /// </summary>
        public int MaxGpuCostUnitsPerFrame { get; set; } = 180;
        public string QualityPreset { get; set; } = "Auto";
        public string ContractSource { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public IReadOnlyList<string> Notes => _notes;
        public IReadOnlyList<string> Errors => _errors;
        public NativeGpuHeroFxProFeatureSet Features { get; set; } = new();
        public NativeGpuHeroFxProInputSummary Input { get; set; } = new();

        /// <summary>
        /// Builds the report for a job that cannot be checked: required, unavailable and not
        /// runnable, with every readiness flag, planned count and feature left at its default false
        /// or zero. A blank reason becomes the default text; any other reason is trimmed.
        /// </summary>
        public static NativeGpuHeroFxProContractReport Missing(string reason)
        {
            return new NativeGpuHeroFxProContractReport
            {
                ContractRequired = true,
                ContractAvailable = false,
                CanRunNativeMain = false,
                Reason = string.IsNullOrWhiteSpace(reason) ? "Native HeroFX Pro contract is missing." : reason.Trim()
            };
        }

        /// <summary>
        /// Builds a runnable report for jobs with no HeroFX work: marked not required but
        /// available, with all eleven feature flags set. A null input becomes an empty summary, and
        /// the readiness flags and planned counts stay false and zero.
        /// </summary>
        public static NativeGpuHeroFxProContractReport NotRequired(string reason, NativeGpuHeroFxProInputSummary? input = null)
        {
            return new NativeGpuHeroFxProContractReport
            {
                ContractRequired = false,
                ContractAvailable = true,
                CanRunNativeMain = true,
                Reason = string.IsNullOrWhiteSpace(reason) ? "This render job does not require HeroFX Pro." : reason.Trim(),
                Features = NativeGpuHeroFxProFeatureSet.CategoryHReady(),
                Input = input ?? new NativeGpuHeroFxProInputSummary()
            };
        }

        /// <summary>
        /// Copies the inspector's plan into a runnable report with every readiness flag set except
        /// two derived ones. GpuCostBudgetReady compares the estimate with the limit raised to at
        /// least 1: an estimate of 79 against 180 gives true, 200 gives false, and a limit of 0 or
        /// below becomes 1. PreviewFinalParityReady is true when the job has an output path or
        /// BeatCard is required. CanRunNativeMain is set true whatever the derived flags are, and
        /// ContractRequired comes from the input.
        /// </summary>
        public static NativeGpuHeroFxProContractReport Ready(string reason, NativeGpuHeroFxProInputSummary input, int maxCostUnitsPerFrame)
        {
            // A null input is replaced with an empty summary so the property reads below cannot
            // throw; the report then holds zero counts and keeps that new summary as Input.
            input ??= new NativeGpuHeroFxProInputSummary();
            return new NativeGpuHeroFxProContractReport
            {
                ContractRequired = input.ContractRequired,
                ContractAvailable = true,
                CanRunNativeMain = true,
                TemporalTrailRuntimeReady = true,
                ParticleRibbonRuntimeReady = true,
                MotionAnchorBindingReady = true,
                MaskedLocalityReady = true,
                RecipeBindingReady = true,
                BeatLabTargetBindingReady = true,
                QualityPresetReady = true,
                GpuCostBudgetReady = input.EstimatedGpuCostUnitsPerFrame <= Math.Max(1, maxCostUnitsPerFrame),
                UserOwnedHeroFxPreserved = true,
                PreviewFinalParityReady = input.HasOutputTarget || input.BeatCardRequired,
                NoCpuRgbaMidPath = true,
                MaterialAssetsReady = true,
                ShaderSetReady = true,
                PlannedHeroFx = input.HeroFxCandidates,
                PlannedMotionFx = input.MotionFxCandidates,
                PlannedHeroPasses = input.PlannedHeroPasses,
                PlannedTemporalBuffers = input.PlannedTemporalBuffers,
                PlannedMaskInputs = input.PlannedMaskInputs,
                PlannedParticleEmitters = input.PlannedParticleEmitters,
                PlannedRibbonSegments = input.PlannedRibbonSegments,
                EstimatedGpuCostUnitsPerFrame = input.EstimatedGpuCostUnitsPerFrame,
                MaxGpuCostUnitsPerFrame = Math.Max(1, maxCostUnitsPerFrame),
                QualityPreset = input.QualityPreset,
                ContractSource = input.ContractSource,
                Reason = string.IsNullOrWhiteSpace(reason) ? "Native HeroFX Pro contract is ready." : reason.Trim(),
                Features = NativeGpuHeroFxProFeatureSet.CategoryHReady(),
                Input = input
            };
        }

        /// <summary>
        /// Ignores null or whitespace and stores the trimmed text, so Notes never holds blank
        /// entries.
        /// </summary>
        public void AddNote(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                _notes.Add(value.Trim());
            }
        }

        /// <summary>
        /// Uses the same filtering as AddNote. Block sends its reason through here, so every
        /// blocked report records at least one error.
        /// </summary>
        public void AddError(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                _errors.Add(value.Trim());
            }
        }

        /// <summary>
        /// Makes the report non-runnable and records the reason as both Reason and an error.
        /// ContractAvailable stays true only if it was already true and the given reason is
        /// non-blank, and this decides the BuildSummary status. Blocking a Ready report with "over
        /// budget" reads BLOCKED. Blocking it with an empty reason clears ContractAvailable, stores
        /// the default text and reads MISSING.
        /// </summary>
        public void Block(string reason)
        {
            ContractAvailable = ContractAvailable && !string.IsNullOrWhiteSpace(reason);
            CanRunNativeMain = false;
            Reason = string.IsNullOrWhiteSpace(reason) ? "Native HeroFX Pro contract is blocked." : reason.Trim();
            AddError(Reason);
        }

        public string BuildSummary()
        {
            // Checks the status in order: runnable gives READY, then available but not runnable
            // gives BLOCKED, and anything else gives MISSING.
            string status = CanRunNativeMain ? "READY" : ContractAvailable ? "BLOCKED" : "MISSING";
            // Only the first three errors appear, joined with " | ", and the rest stay in Errors.
            // With no errors the suffix is empty.
            string errors = _errors.Count == 0 ? string.Empty : " Errors=" + string.Join(" | ", _errors.Take(3));
            return $"{status}; Required={ContractRequired}; Source={ContractSource}; HeroFx={PlannedHeroFx}; MotionFx={PlannedMotionFx}; Passes={PlannedHeroPasses}; TemporalBuffers={PlannedTemporalBuffers}; Masks={PlannedMaskInputs}; Emitters={PlannedParticleEmitters}; RibbonSegments={PlannedRibbonSegments}; Cost={EstimatedGpuCostUnitsPerFrame}/{MaxGpuCostUnitsPerFrame}; Quality={QualityPreset}; Trails={TemporalTrailRuntimeReady}; ParticleRibbon={ParticleRibbonRuntimeReady}; Anchors={MotionAnchorBindingReady}; Masked={MaskedLocalityReady}; Recipe={RecipeBindingReady}; BeatTargets={BeatLabTargetBindingReady}; UserOwned={UserOwnedHeroFxPreserved}; Parity={PreviewFinalParityReady}; Assets={MaterialAssetsReady}; Shaders={ShaderSetReady}; NoCpuRgbaMidPath={NoCpuRgbaMidPath}; Features=[{Features.BuildSummary()}]; Input=[{Input.BuildSummary()}]; Reason={Reason}{errors}";
        }
    }


    /// <summary>
    /// Abstract HeroFX Pro feature facts kept separate from renderer provider implementations.
    /// </summary>
    public sealed class NativeGpuHeroFxProFeatureSet
    {
        public bool TemporalTrails { get; set; }
        public bool ParticleRibbons { get; set; }
        public bool MotionAnchors { get; set; }
        public bool MaskedLocality { get; set; }
        public bool RecipeBinding { get; set; }
        public bool BeatLabTargetBinding { get; set; }
        public bool QualityPresets { get; set; }
        public bool GpuCostBudget { get; set; }
        public bool UserOwnedPreservation { get; set; }
        public bool PreviewFinalParity { get; set; }
        public bool NoCpuRgbaMidPath { get; set; }

        /// <summary>
        /// True only when all eleven flags are set, as CategoryHReady produces; a default instance
        /// gives false.
        /// </summary>
        public bool IsCompleteForCategoryH => TemporalTrails && ParticleRibbons && MotionAnchors && MaskedLocality &&
                                              RecipeBinding && BeatLabTargetBinding && QualityPresets && GpuCostBudget &&
                                              UserOwnedPreservation && PreviewFinalParity && NoCpuRgbaMidPath;

        public string BuildSummary()
        {
            return $"TemporalTrails={TemporalTrails}; ParticleRibbons={ParticleRibbons}; MotionAnchors={MotionAnchors}; Masks={MaskedLocality}; RecipeBinding={RecipeBinding}; BeatLabTargets={BeatLabTargetBinding}; Quality={QualityPresets}; Budget={GpuCostBudget}; UserOwned={UserOwnedPreservation}; Parity={PreviewFinalParity}; NoCpuRgbaMidPath={NoCpuRgbaMidPath}";
        }

        /// <summary>
        /// Returns a new instance on each call, so a report that edits its Features does not affect
        /// other reports.
        /// </summary>
        public static NativeGpuHeroFxProFeatureSet CategoryHReady()
        {
            return new NativeGpuHeroFxProFeatureSet
            {
                TemporalTrails = true,
                ParticleRibbons = true,
                MotionAnchors = true,
                MaskedLocality = true,
                RecipeBinding = true,
                BeatLabTargetBinding = true,
                QualityPresets = true,
                GpuCostBudget = true,
                UserOwnedPreservation = true,
                PreviewFinalParity = true,
                NoCpuRgbaMidPath = true
            };
        }
    }

    /// <summary>
    /// Inspects resolved render-job payloads for HeroFX/MotionFX and plans the per-frame native HeroFX Pro work
    /// that the typed submit contract has to satisfy.
    /// </summary>
    public static class NativeGpuHeroFxProInputInspector
    {
        /// <summary>
        /// A null job returns an empty summary with ContractRequired false and an empty
        /// ContractSource, unlike the "NoHeroFx" source given to jobs whose slides match nothing.
        /// Otherwise each non-null slide is tested once by each classifier, and the BeatCard
        /// contract's plans raise the counts as floors. The per-frame estimate, quality preset and
        /// source are filled in only when a trigger counter is positive.
        /// </summary>
        public static NativeGpuHeroFxProInputSummary Describe(RenderJob? job)
        {
            NativeGpuHeroFxProInputSummary summary = new NativeGpuHeroFxProInputSummary();
            if (job == null)
            {
                return summary;
            }

            // HasOutputTarget later feeds PreviewFinalParityReady in Ready. BeatCardRequired and
            // StoryVideoRequired decide both the segmented divisor and ContractSource. Each
            // required flag is true when the job flag is set or the job's contract exists and is
            // marked required; a null contract counts as not required.
            summary.HasOutputTarget = !string.IsNullOrWhiteSpace(job.OutputSettings?.OutputPath);
            summary.BeatCardRequired = job.NativeGpuBeatCardMainPathRequired || job.NativeGpuBeatCardMainPathContract?.ContractRequired == true;
            summary.StoryVideoRequired = job.NativeGpuStoryVideoAdoptionRequired || job.NativeGpuStoryVideoAdoptionContract?.ContractRequired == true;

            if (job.Slides != null)
            {
                // Slides also counts null entries, while the loop skips them, so
                // EffectBearingSlides never exceeds Slides.
                summary.Slides = job.Slides.Count;
                foreach (var slide in job.Slides.Where(x => x != null))
                {
                    // Negative durations add zero. The total must exceed 0.25 seconds before the
                    // segmented divisor applies.
                    summary.PlannedDurationSeconds += Math.Max(0, slide.DurationSeconds);
                    string effectId = ResolveEffectId(slide);
                    string payload = slide.EffectStackPayloadJson ?? string.Empty;
                    // The search text joins the effect id, the raw payload JSON and the parameter
                    // keys, but not the parameter values. Each classifier below is a separate
                    // case-insensitive substring test on it, so one slide can raise many counters,
                    // each by at most one. A slide whose id is "ColorTrail" raises HeroFx,
                    // MotionFx through "Trail", TemporalTrail, Ribbon and ColorTrail.
                    string search = string.Join(" ", effectId, payload);
                    if (slide.EffectParams != null && slide.EffectParams.Count > 0)
                    {
                        search += " " + string.Join(" ", slide.EffectParams.Keys);
                    }
                    // A slide counts as effect-bearing only through its id or payload. Parameter
                    // keys alone do not make it one, though they can still raise the classifier
                    // counters.
                    if (!string.IsNullOrWhiteSpace(effectId) || !string.IsNullOrWhiteSpace(payload))
                    {
                        summary.EffectBearingSlides++;
                    }
                    if (!string.IsNullOrWhiteSpace(payload))
                    {
                        summary.EffectStackPayloads++;
                    }

                    if (IsHeroFx(search))
                    {
                        summary.HeroFxCandidates++;
                    }
                    if (IsMotionFx(search))
                    {
                        summary.MotionFxCandidates++;
                    }
                    if (IsTemporalTrail(search))
                    {
                        summary.TemporalTrailCandidates++;
                    }
                    if (IsRibbon(search))
                    {
                        summary.RibbonCandidates++;
                    }
                    if (IsParticle(search))
                    {
                        summary.ParticleCandidates++;
                    }
                    if (HasAnchorBinding(search))
                    {
                        summary.AnchorBoundEffects++;
                    }
                    if (RequiresMask(search))
                    {
                        summary.MaskRequiredEffects++;
                    }
                    if (IsRecipeBound(search))
                    {
                        summary.RecipeBoundEffects++;
                    }
                    if (IsBeatLabTargetBound(search))
                    {
                        summary.BeatLabTargetBindings++;
                    }
                    if (IsUserOwned(search))
                    {
                        summary.UserOwnedEffects++;
                    }
                    if (Contains(search, "ColorTrail"))
                    {
                        summary.ColorTrailCandidates++;
                    }
                    if (Contains(search, "Shockwave", "BassSlam", "ImpactRipple", "Ripple"))
                    {
                        summary.ShockwaveCandidates++;
                    }
                    if (Contains(search, "Orbit"))
                    {
                        summary.OrbitCandidates++;
                    }
                    // "Step" or "Spark" alone is enough here, and "Spark" also raises
                    // ParticleCandidates above.
                    if (Contains(search, "StepSpark", "Step", "Spark"))
                    {
                        summary.StepSparkCandidates++;
                    }
                    if (Contains(search, "BodyGlow", "PoseGlow", "GlowPulse"))
                    {
                        summary.BodyGlowCandidates++;
                    }
                }
            }

            // The BeatCard contract's planned HeroFX and target counts act as floors: they replace
            // the slide-derived counts only when larger, and a null contract adds zero.
            int beatCardPlannedHeroFx = job.NativeGpuBeatCardMainPathContract?.PlannedHeroFx ?? 0;
            int beatCardPlannedTargets = job.NativeGpuBeatCardMainPathContract?.PlannedTargetBindings ?? 0;
            if (beatCardPlannedHeroFx > summary.HeroFxCandidates)
            {
                summary.HeroFxCandidates = beatCardPlannedHeroFx;
            }
            if (beatCardPlannedTargets > summary.BeatLabTargetBindings)
            {
                summary.BeatLabTargetBindings = beatCardPlannedTargets;
            }
            // Applies only when no slide matched a user-ownership token; if any slide did, the
            // slide count stands. Example: two planned BeatCard effects and no user tokens in the
            // slides give UserOwnedEffects 2.
            if (beatCardPlannedHeroFx > 0 && summary.UserOwnedEffects == 0)
            {
                // The BeatCard main-path planner already requires a concrete applied HeroFX/BeatLab target, so the
                // render-job contract should not lose that user decision just because the slide metadata is terse.
                summary.UserOwnedEffects = beatCardPlannedHeroFx;
            }

            // Only these ten counters trigger the contract; anchor, mask, recipe, BeatLab target
            // and user-ownership matches alone do not. A positive BeatCard planned HeroFX count
            // triggers it through the floor applied above.
            summary.ContractRequired = summary.HeroFxCandidates > 0 ||
                                       summary.MotionFxCandidates > 0 ||
                                       summary.TemporalTrailCandidates > 0 ||
                                       summary.RibbonCandidates > 0 ||
                                       summary.ParticleCandidates > 0 ||
                                       summary.ColorTrailCandidates > 0 ||
                                       summary.ShockwaveCandidates > 0 ||
                                       summary.OrbitCandidates > 0 ||
                                       summary.StepSparkCandidates > 0 ||
                                       summary.BodyGlowCandidates > 0;
            // Jobs without a trigger return with source "NoHeroFx", zero planned work and cost,
            // and QualityPreset left at "Auto".
            if (!summary.ContractRequired)
            {
                summary.ContractSource = "NoHeroFx";
                return summary;
            }

            // Every planned field and the cost come from the same estimate, so they describe the
            // same frame.
            PerFrameBudgetEstimate estimate = BuildPerFrameBudgetEstimate(summary);
            summary.PlannedHeroPasses = estimate.HeroPasses;
            summary.PlannedTemporalBuffers = estimate.TemporalBuffers;
            summary.PlannedMaskInputs = estimate.MaskInputs;
            summary.PlannedParticleEmitters = estimate.ParticleEmitters;
            summary.PlannedRibbonSegments = estimate.RibbonSegments;
            summary.EstimatedGpuCostUnitsPerFrame = estimate.CostUnitsPerFrame;
            summary.QualityPreset = ResolveQualityPreset(job);
            // Source precedence is BeatCard, then StoryVideo, then plain render-job effects.
            summary.ContractSource = summary.BeatCardRequired ? "BeatCard" : summary.StoryVideoRequired ? "StoryVideo" : "RenderJobEffects";
            return summary;
        }


        /// <summary>
        /// Returns all zeros when the summary is null or not required. Describe calls this only
        /// after ContractRequired is true, so that path acts as a guard.
        /// </summary>
        private static PerFrameBudgetEstimate BuildPerFrameBudgetEstimate(NativeGpuHeroFxProInputSummary summary)
        {
            if (summary == null || !summary.ContractRequired)
            {
                return new PerFrameBudgetEstimate(0, 0, 0, 0, 0, 0);
            }

            // Long/full-song render jobs can carry one normalized effect payload per musical section.  The native GPU
            // contract must prove per-frame executability, not the total sum across every section; otherwise a
            // sectioned 180s MV/BeatCard/StoryVideo render would be rejected by the same total-effect count that a
            // 30-60s short can safely satisfy on one frame.  We therefore model the number of HeroFX/MotionFX layers
            // that are active at the same audio timestamp.
            int segmentedDivisorForPerFrameContract = ResolveSegmentedTimelineDivisor(summary);
            // Each count is divided by the divisor and capped at 3 concurrent layers, or at 2 for
            // color trails, shockwaves and step sparks. With a divisor of 1 the raw totals pass
            // through with no cap.
            int heroPasses = ScaleToPerFrame(summary.HeroFxCandidates, segmentedDivisorForPerFrameContract, maxConcurrent: 3);
            int motionPasses = ScaleToPerFrame(summary.MotionFxCandidates, segmentedDivisorForPerFrameContract, maxConcurrent: 3);
            int stackPayloads = ScaleToPerFrame(summary.EffectStackPayloads, segmentedDivisorForPerFrameContract, maxConcurrent: 3);
            int temporalBuffers = ScaleToPerFrame(summary.TemporalTrailCandidates, segmentedDivisorForPerFrameContract, maxConcurrent: 3);
            int ribbonSegments = ScaleToPerFrame(summary.RibbonCandidates, segmentedDivisorForPerFrameContract, maxConcurrent: 3);
            int particleEmitters = ScaleToPerFrame(summary.ParticleCandidates, segmentedDivisorForPerFrameContract, maxConcurrent: 3);
            int anchors = ScaleToPerFrame(summary.AnchorBoundEffects, segmentedDivisorForPerFrameContract, maxConcurrent: 3);
            int maskInputs = ScaleToPerFrame(summary.MaskRequiredEffects, segmentedDivisorForPerFrameContract, maxConcurrent: 3);
            int beatTargets = ScaleToPerFrame(summary.BeatLabTargetBindings, segmentedDivisorForPerFrameContract, maxConcurrent: 3);
            int colorTrails = ScaleToPerFrame(summary.ColorTrailCandidates, segmentedDivisorForPerFrameContract, maxConcurrent: 2);
            int shockwaves = ScaleToPerFrame(summary.ShockwaveCandidates, segmentedDivisorForPerFrameContract, maxConcurrent: 2);
            int stepSparks = ScaleToPerFrame(summary.StepSparkCandidates, segmentedDivisorForPerFrameContract, maxConcurrent: 2);

            // Weights the scaled counts into resources. HeroFX counts three times and MotionFX
            // twice toward hero passes, and ribbon segments are 24 per ribbon, 32 per color trail
            // and 12 per motion pass. Hero passes, temporal buffers and mask inputs are kept at 1
            // or more, while particle emitters and ribbon segments may be 0.
            int perFrameHeroPasses = Math.Max(1, (heroPasses * 3) + (motionPasses * 2) + stackPayloads + particleEmitters + ribbonSegments);
            int perFrameTemporalBuffers = Math.Max(1, temporalBuffers + ribbonSegments + colorTrails + motionPasses);
            int perFrameMaskInputs = Math.Max(1, maskInputs + anchors + beatTargets);
            int perFrameParticleEmitters = Math.Max(0, particleEmitters + stepSparks + shockwaves);
            int perFrameRibbonSegments = Math.Max(0, ribbonSegments * 24 + colorTrails * 32 + motionPasses * 12);
            // Worked example with divisor 1 and one slide whose id is "ColorTrail": hero passes
            // 3+2+1 = 6, temporal buffers 1+1+1+1 = 4, mask inputs 1, emitters 0 and ribbon
            // segments 24+32+12 = 68. The cost is then 48+20+0+8+3 = 79, under the default limit
            // of 180. The ribbon term uses integer division, so fewer than 8 segments add nothing.
            int perFrameCost = Math.Max(1,
                (perFrameHeroPasses * 8) +
                (perFrameTemporalBuffers * 5) +
                (perFrameParticleEmitters * 7) +
                (perFrameRibbonSegments / 8) +
                (perFrameMaskInputs * 3));
            return new PerFrameBudgetEstimate(perFrameHeroPasses, perFrameTemporalBuffers, perFrameMaskInputs, perFrameParticleEmitters, perFrameRibbonSegments, perFrameCost);
        }

        /// <summary>
        /// Returns 1, meaning no division, unless the job is a BeatCard or StoryVideo render with
        /// more than one slide, more than one effect-bearing slide and more than 0.25 seconds of
        /// duration. In that case it returns the effect-bearing slide count, or the slide count
        /// when that is smaller. Example: a 60-second BeatCard job with 10 slides, 6 of them
        /// effect-bearing, gives 6, so 12 HeroFX candidates become ceil(12/6) = 2 per frame.
        /// </summary>
        private static int ResolveSegmentedTimelineDivisor(NativeGpuHeroFxProInputSummary summary)
        {
            // Zero counts are raised to 1 here and then fail the greater-than-1 tests, so empty
            // jobs are never divided.
            int slides = Math.Max(1, summary.Slides);
            int effectSlides = Math.Max(1, summary.EffectBearingSlides);
            bool longOrSegmentedVideo = (summary.BeatCardRequired || summary.StoryVideoRequired) &&
                                        slides > 1 &&
                                        effectSlides > 1 &&
                                        summary.PlannedDurationSeconds > 0.25d;
            if (!longOrSegmentedVideo)
            {
                return 1;
            }

            // Prefer effect-bearing slide count for HeroFX accumulation, but retain Slides when it is smaller/safer.
            if (Math.Max(summary.HeroFxCandidates, Math.Max(summary.MotionFxCandidates, summary.ColorTrailCandidates)) >= effectSlides)
            {
                return effectSlides;
            }
            return Math.Max(1, Math.Min(effectSlides, slides));
        }

        /// <summary>
        /// Turns a whole-job total into concurrent layers per frame. Zero or negative totals give
        /// 0, and a divisor of 1 or less returns the total unchanged. Otherwise the ceiling of
        /// total over divisor is clamped between 1 and maxConcurrent: 7 over 3 gives 3, 20 over 6
        /// gives 4 capped to 3, and 1 over 6 still gives 1, so a non-zero total never scales to
        /// zero.
        /// </summary>
        private static int ScaleToPerFrame(int total, int divisor, int maxConcurrent)
        {
            if (total <= 0)
            {
                return 0;
            }
            if (divisor <= 1)
            {
                return total;
            }
            int scaled = (int)Math.Ceiling(total / (double)Math.Max(1, divisor));
            return Math.Max(1, Math.Min(Math.Max(1, maxConcurrent), scaled));
        }

        /// <summary>
        /// Prefers the trimmed EffectId and falls back to the card effect type's text, or to empty
        /// when both are absent.
        /// </summary>
        private static string ResolveEffectId(SlideRenderInfo slide)
        {
            if (!string.IsNullOrWhiteSpace(slide.EffectId))
            {
                return slide.EffectId.Trim();
            }
            return slide.CardEffectType?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// A blank or missing video preset becomes "Auto"; any other preset is trimmed.
        /// </summary>
        private static string ResolveQualityPreset(RenderJob job)
        {
            string? preset = job.OutputSettings?.VideoPreset;
            return string.IsNullOrWhiteSpace(preset) ? "Auto" : preset.Trim();
        }

        /// <summary>
        /// The classifiers are plain token lists passed to Contains, so they also match tokens
        /// inside longer words. For example, "Echo" in IsMotionFx and "Area" in HasAnchorBinding
        /// hit any identifier that contains them. Changing a list changes which counters, and so
        /// which per-frame estimates, a slide feeds.
        /// </summary>
        private static bool IsHeroFx(string value)
        {
            return Contains(value, "HeroFx", "HeroFX", "ColorTrail", "Shockwave", "BassSlam", "EnergyOrbit", "StepSpark",
                "ArmSwipe", "BodyGlow", "BeatFlash", "NeonTrace", "ImpactRipple", "MotionSmear", "EchoTrail",
                "PowerSurge", "UnstableLight");
        }

        private static bool IsMotionFx(string value)
        {
            return Contains(value, "MotionFx", "MotionFX", "Trail", "Ribbon", "Smear", "Echo", "Swipe", "Orbit", "Pose", "TargetTrack");
        }

        private static bool IsTemporalTrail(string value)
        {
            return Contains(value, "Trail", "Ribbon", "Smear", "Echo", "Temporal", "ColorTrail", "HipTrail", "ArmSwipe");
        }

        private static bool IsRibbon(string value)
        {
            return Contains(value, "Ribbon", "ColorTrail", "HipTrail", "EnergyRibbon", "SwipeTrail", "NeonTrace");
        }

        private static bool IsParticle(string value)
        {
            return Contains(value, "Particle", "Spark", "Debris", "Dust", "Emitter", "Impact", "Contact");
        }

        private static bool HasAnchorBinding(string value)
        {
            return Contains(value, "Anchor", "Target", "Core", "Hand", "Foot", "Feet", "Head", "Face", "Pose", "WholeBody", "Background", "Tap", "Area");
        }

        private static bool RequiresMask(string value)
        {
            // "SD." includes the dot, so it matches those letters only when followed by a period.
            return Contains(value, "Mask", "Local", "Target", "Area", "Core", "Hand", "Feet", "WholeBody", "Background", "SceneDirector", "SD.");
        }

        private static bool IsRecipeBound(string value)
        {
            return Contains(value, "Recipe", "Look", "Variant", "Clean", "Hype", "Drop", "Glow", "BeatLab", "SceneDirector");
        }

        private static bool IsBeatLabTargetBound(string value)
        {
            return Contains(value, "BeatLab", "Target", "Core", "Hand", "Feet", "Head", "Face", "WholeBody", "Background", "Tap", "Area");
        }

        private static bool IsUserOwned(string value)
        {
            return Contains(value, "User", "Applied", "BeatLab", "HeroEffect", "HeroFx", "Favorite", "Selected");
        }

        /// <summary>
        /// Returns at the first matching token, ignoring case; a blank value matches nothing and
        /// blank tokens are skipped. Because case is ignored, "HeroFx" and "HeroFX" match the same
        /// text.
        /// </summary>
        private static bool Contains(string value, params string[] tokens)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            foreach (string token in tokens)
            {
                if (!string.IsNullOrWhiteSpace(token) && value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Holds the six per-frame outputs, which cannot change after construction, and Describe
        /// copies them into the summary's planned fields.
        /// </summary>
        private readonly struct PerFrameBudgetEstimate
        {
            public PerFrameBudgetEstimate(int heroPasses, int temporalBuffers, int maskInputs, int particleEmitters, int ribbonSegments, int costUnitsPerFrame)
            {
                HeroPasses = heroPasses;
                TemporalBuffers = temporalBuffers;
                MaskInputs = maskInputs;
                ParticleEmitters = particleEmitters;
                RibbonSegments = ribbonSegments;
                CostUnitsPerFrame = costUnitsPerFrame;
            }

            public int HeroPasses { get; }
            public int TemporalBuffers { get; }
            public int MaskInputs { get; }
            public int ParticleEmitters { get; }
            public int RibbonSegments { get; }
            public int CostUnitsPerFrame { get; }
        }
    }

    /// <summary>
    /// Holds the counts that Describe fills for one job. The candidate and binding counters count
    /// matching slides, each slide adding at most one per counter before the BeatCard floors. The
    /// Planned fields and EstimatedGpuCostUnitsPerFrame are per-frame figures from the budget
    /// estimate and stay zero when no contract is required. Ready copies the planned figures,
    /// quality preset and source into the report.
    /// </summary>
    public sealed class NativeGpuHeroFxProInputSummary
    {
        public int Slides { get; set; }
        public int EffectBearingSlides { get; set; }
        public int EffectStackPayloads { get; set; }
        public int HeroFxCandidates { get; set; }
        public int MotionFxCandidates { get; set; }
        public int TemporalTrailCandidates { get; set; }
        public int RibbonCandidates { get; set; }
        public int ParticleCandidates { get; set; }
        public int AnchorBoundEffects { get; set; }
        public int MaskRequiredEffects { get; set; }
        public int RecipeBoundEffects { get; set; }
        public int BeatLabTargetBindings { get; set; }
        public int UserOwnedEffects { get; set; }
        public int ColorTrailCandidates { get; set; }
        public int ShockwaveCandidates { get; set; }
        public int OrbitCandidates { get; set; }
        public int StepSparkCandidates { get; set; }
        public int BodyGlowCandidates { get; set; }
        public int PlannedHeroPasses { get; set; }
        public int PlannedTemporalBuffers { get; set; }
        public int PlannedMaskInputs { get; set; }
        public int PlannedParticleEmitters { get; set; }
        public int PlannedRibbonSegments { get; set; }
        public int EstimatedGpuCostUnitsPerFrame { get; set; }
        public double PlannedDurationSeconds { get; set; }
        public bool ContractRequired { get; set; }
        public bool HasOutputTarget { get; set; }
        public bool BeatCardRequired { get; set; }
        public bool StoryVideoRequired { get; set; }
        public string QualityPreset { get; set; } = "Auto";
        public string ContractSource { get; set; } = string.Empty;

        /// <summary>
        /// Prints the duration with up to three decimals. The required flags are not part of this
        /// text.
        /// </summary>
        public string BuildSummary()
        {
            return $"slides={Slides}; effectSlides={EffectBearingSlides}; stacks={EffectStackPayloads}; heroFx={HeroFxCandidates}; motionFx={MotionFxCandidates}; temporal={TemporalTrailCandidates}; ribbons={RibbonCandidates}; particles={ParticleCandidates}; anchors={AnchorBoundEffects}; masks={MaskRequiredEffects}; recipes={RecipeBoundEffects}; beatTargets={BeatLabTargetBindings}; userOwned={UserOwnedEffects}; colorTrail={ColorTrailCandidates}; shock={ShockwaveCandidates}; orbit={OrbitCandidates}; stepSpark={StepSparkCandidates}; bodyGlow={BodyGlowCandidates}; passes={PlannedHeroPasses}; temporalBuffers={PlannedTemporalBuffers}; maskInputs={PlannedMaskInputs}; emitters={PlannedParticleEmitters}; ribbonSegments={PlannedRibbonSegments}; cost={EstimatedGpuCostUnitsPerFrame}; duration={PlannedDurationSeconds:0.###}; quality={QualityPreset}; source={ContractSource}; output={HasOutputTarget}";
        }
    }
}

/*
 * Holds one record of timing values, identifiers, measured and estimated numbers, hash values and
 * flags, stored as plain get/set properties. The type has no methods, validation or derived
 * values, so the code that fills it decides every value and whether the values agree with each
 * other. Every string starts as an empty string, every double at zero and every bool at false, so
 * an unset property reads as one of those defaults rather than null.
 */
namespace RalmeDor.Core.RenderEngineV2.Gpu
{
    /// <summary>
    /// The type is sealed but mutable: any holder can change any property after creation, and no
    /// property is tied to another.
    /// </summary>
    public sealed class SceneDirectorLocalEffectDiagnosticRecord
    {
        /// <summary>
        /// SlideIndex is not range-checked, so a negative index is stored as given.
        /// </summary>
        public int SlideIndex { get; set; }
        /// <summary>
        /// The time fields are independent of each other. DurationSeconds is not computed from
        /// StartSeconds and EndSeconds, and nothing enforces End after Start or any agreement
        /// between the local and global spans. A writer that changes one must update the others
        /// itself.
        /// </summary>
        public double StartSeconds { get; set; }
        public double EndSeconds { get; set; }
        public double DurationSeconds { get; set; }
        public double GlobalStartSeconds { get; set; }
        public double GlobalEndSeconds { get; set; }

        /// <summary>
        /// Identifier strings default to empty rather than null, so an unset identifier cannot be
        /// told apart from one explicitly set to empty.
        /// </summary>
        public string SlideId { get; set; } = string.Empty;
        public string SegmentId { get; set; } = string.Empty;
        public string OwnerEffectId { get; set; } = string.Empty;
        /// <summary>
        /// Weight, intensity, spread and estimate values have no bounds here. For example, a
        /// percent above 100 or a negative delta is kept unchanged.
        /// </summary>
        public double IntensityWeight { get; set; }
        public double FinalIntensity { get; set; }
        public double Spread { get; set; }
        public double VisibilityBoost { get; set; }
        public double VisibilityFloor { get; set; }
        public double EstimatedAverageDelta { get; set; }
        public double EstimatedMaxDelta { get; set; }
        public double EstimatedAffectedPixelsPercent { get; set; }
        /// <summary>
        /// These flags are stored, not derived: VisuallyWeak, for instance, is not computed from
        /// the estimated delta fields above.
        /// </summary>
        public bool VisuallyWeak { get; set; }
        public bool CleanZoneTrimmed { get; set; }
        public bool RuntimeRoiLayer { get; set; }
        public bool RealImageProbe { get; set; }
        public bool FallbackProbe { get; set; }
        public bool ProbeFailed { get; set; }
        public string EffectId { get; set; } = string.Empty;
        public string Strength { get; set; } = string.Empty;
        public string RecipeKey { get; set; } = string.Empty;
        public bool UserOwned { get; set; }
        public string Notes { get; set; } = string.Empty;
        public string SceneDirectorEventId { get; set; } = string.Empty;
        public string SceneDirectorTargetId { get; set; } = string.Empty;
        public string SceneDirectorTargetHash { get; set; } = string.Empty;
        public string SceneDirectorScopeHash { get; set; } = string.Empty;
        public string SceneDirectorVisibleInfluenceHash { get; set; } = string.Empty;
        public bool PointSeedOnly { get; set; }
        public bool TargetHashMatched { get; set; }
        public string TargetScopeState { get; set; } = string.Empty;
        public bool CacheEligible { get; set; }
        public bool RecipeCanOverwrite { get; set; }
        public string FinalProofStage { get; set; } = string.Empty;
        public bool VisualEvidenceInvalidated { get; set; }
        /// <summary>
        /// Hash values are held as double, not as integer or string, so comparing two of them for
        /// equality depends on how the producer converted them.
        /// </summary>
        public double AuthoringPlanHash { get; set; }
        public double PreviewPlanHash { get; set; }
        public double FinalPlanHash { get; set; }
        /// <summary>
        /// PreviewFinalPlanMatched is its own settable flag and is not recomputed from
        /// PreviewPlanHash and FinalPlanHash. The flag and the two hashes can disagree if only one
        /// side is updated.
        /// </summary>
        public bool PreviewFinalPlanMatched { get; set; }
        public bool UserAuthorityViolation { get; set; }
        public bool UserCleanZonePreserved { get; set; }
        public string TransitionCleanZoneState { get; set; } = string.Empty;
        public string DiagnosticGateState { get; set; } = string.Empty;
        public string TargetProofState { get; set; } = string.Empty;
        public string ImageFusionState { get; set; } = string.Empty;
        /// <summary>
        /// Support values are plain doubles, and this type applies no range limit or normalization
        /// to them.
        /// </summary>
        public double SupportStructureField { get; set; }
        public double SupportDepthField { get; set; }
        public double SupportMaterialField { get; set; }
        public double SupportEnergyPathField { get; set; }
        public double SupportLightReactionField { get; set; }
        public double SupportAtmosphereField { get; set; }
        public double SupportTemporalField { get; set; }
        public double SupportImageFusion { get; set; }
        public double SupportMaskSuppression { get; set; }
        public double SupportLayerSeparation { get; set; }
        public bool VideoStabilityRisk { get; set; }
        public bool MaskVisibleRisk { get; set; }
        public bool LowStructureSupport { get; set; }
        public bool MissingFinalProof { get; set; }
        public double AuthoringActualPlanHash { get; set; }
        public double PreviewActualPlanHash { get; set; }
        public double FinalActualPlanHash { get; set; }
        public double AuthoringEventSetHash { get; set; }
        public double PreviewEventSetHash { get; set; }
        public double FinalEventSetHash { get; set; }
        public double AuthoringLayerSetHash { get; set; }
        public double PreviewLayerSetHash { get; set; }
        public double FinalLayerSetHash { get; set; }
        public double PreviewSupportBundleHash { get; set; }
        public double FinalSupportBundleHash { get; set; }
        public bool PreviewProofAvailable { get; set; }
        public bool FinalProofAvailable { get; set; }
        /// <summary>
        /// These matched flags sit beside the hash pairs they name but are set independently of
        /// them.
        /// </summary>
        public bool SupportBundleMatched { get; set; }
        public bool PreviewFinalEventSetMatched { get; set; }
        public bool PreviewFinalLayerSetMatched { get; set; }
        public double StructureMapHash { get; set; }
        public double EnergyRouteHash { get; set; }
        public double EnergyPathGraphHash { get; set; }
        public double ActiveArcHash { get; set; }
        public double MaterialReactionGraphHash { get; set; }
        public double MaterialClusterHash { get; set; }
        public double ActiveGlintHash { get; set; }
        public double MaterialClassHash { get; set; }
        public double DepthReliefGraphHash { get; set; }
        public double DepthLayerHash { get; set; }
        public double DepthContactPlaneHash { get; set; }
        public double DepthOcclusionHash { get; set; }
        public double ContactEmitterHash { get; set; }
        public double GazePathHash { get; set; }
        public double MultiPassSequenceHash { get; set; }
        public double MultiPassOutputSurfaceHash { get; set; }
        public double MultiPassDependencyHash { get; set; }
        public double MultiPassFinalComposerHash { get; set; }
        public bool MultiPassNotTrusted { get; set; }
        public double TemporalSnapshotHash { get; set; }
        public double TemporalSupportBundleHash { get; set; }
        public double TemporalRouteHash { get; set; }
        public double TemporalMaterialHash { get; set; }
        public double TemporalDepthHash { get; set; }
        public double TemporalEmitterHash { get; set; }
        public double TemporalGazeHash { get; set; }
        public bool TemporalContinuityTrusted { get; set; }
        public bool TemporalTinySafeOutput { get; set; }
        public bool TemporalReacquire { get; set; }
        /// <summary>
        /// The real pixel delta values have no link to the estimated ones above. EstimatedDeltaOnly
        /// is likewise a stored flag and is not derived from RealPixelDeltaReady.
        /// </summary>
        public bool RealPixelDeltaReady { get; set; }
        public bool RealPixelDeltaMeaningful { get; set; }
        public double RealAveragePixelDelta { get; set; }
        public double RealMaxPixelDelta { get; set; }
        public double RealAffectedPixelsPercent { get; set; }
        /// <summary>
        /// The frame count is typed double, so fractional values are accepted.
        /// </summary>
        public double RealPixelDeltaFrameCount { get; set; }
        public bool EstimatedDeltaOnly { get; set; }
        public bool AmbientSegmentBakeTruth { get; set; }
        public bool AmbientStrictBakedOutputUsed { get; set; }
        public bool AmbientProofSummaryAvailable { get; set; }
        public bool AmbientSourceFrameReady { get; set; }
        public bool AmbientBakedFrameReady { get; set; }
        public bool AmbientDeltaFrameReady { get; set; }
        public bool AmbientMaterialBindingCriticalReady { get; set; }
        public bool AmbientDepthSampled { get; set; }
        public bool AmbientSupportSampled { get; set; }
        public bool AmbientAtlasSampled { get; set; }
        public bool AmbientProtectionSampled { get; set; }
        public double AmbientPreviewFinalProofHash { get; set; }
        public double AmbientMaterialBindingProofHash { get; set; }
        /// <summary>
        /// Path strings are stored as given, with no existence check, normalization or trimming
        /// here, and they default to empty.
        /// </summary>
        public string AmbientBakedOutputPath { get; set; } = string.Empty;
        public string AmbientProofSummaryPath { get; set; } = string.Empty;
        public string AmbientSourceFramePath { get; set; } = string.Empty;
        public string AmbientBakedFramePath { get; set; } = string.Empty;
        public string AmbientDeltaFramePath { get; set; } = string.Empty;
        /// <summary>
        /// Each of these flags is independent, so several can be true at once.
        /// </summary>
        public bool PowerSurgeMissingCrawl { get; set; }
        public bool PowerSurgeRouteOnlyViolation { get; set; }
        public bool UnstableLightMissingMaterialReaction { get; set; }
        public bool UnstableLightAreaWashRisk { get; set; }
        public bool RevealPulseMissingRevealFront { get; set; }
        public bool DustBurstMissingContactEmitter { get; set; }
        public bool AttentionSweepMissingGazePath { get; set; }
        public bool OminousPulseMissingPressureDepth { get; set; }
        /// <summary>
        /// Job state, failure codes and reasons are free text; this type enforces no fixed set of
        /// values.
        /// </summary>
        public string JobDiagnosticState { get; set; } = string.Empty;
        public string JobFailureCode { get; set; } = string.Empty;
        public string JobFailureReason { get; set; } = string.Empty;
        public string ActionableRecommendation { get; set; } = string.Empty;
        /// <summary>
        /// Frame positions are doubles rather than integers, and FailTimeSeconds is not computed
        /// from them.
        /// </summary>
        public double FirstFailFrame { get; set; }
        public double WorstFailFrame { get; set; }
        public string FirstFailureCode { get; set; } = string.Empty;
        public string FailWindow { get; set; } = string.Empty;
        public double FailTimeSeconds { get; set; }
        /// <summary>
        /// ForensicDebugPackageKind is neither cleared nor checked when
        /// ForensicDebugExportRecommended is false.
        /// </summary>
        public bool ForensicDebugExportRecommended { get; set; }
        public string ForensicDebugPackageKind { get; set; } = string.Empty;
    }
}

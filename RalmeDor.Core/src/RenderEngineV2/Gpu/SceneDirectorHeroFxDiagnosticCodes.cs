
/*
 * Diagnostic code strings grouped by a category segment (AUTH, PARITY, SCOPE, PIXEL, POWER-ROUTE
 * and others) with a numbered suffix. Since they are const, each value is copied into any assembly
 * that uses it at compile time, so changing a string means rebuilding those assemblies.
 */
namespace RalmeDor.Core.RenderEngineV2.Gpu;

public static class SceneDirectorHeroFxDiagnosticCodes
{
    /// <summary>
    /// Codes are plain strings, so a duplicate value still compiles without error; check for
    /// clashes by hand when adding one.
    /// </summary>
    public const string AuthMissingUserEvent = "SDX-AUTH-001";
    public const string AuthMissingUserTarget = "SDX-AUTH-002";
    public const string AuthTargetHashMismatch = "SDX-AUTH-003";
    public const string AuthMutatedAfterAuthoring = "SDX-AUTH-004";
    /// <summary>
    /// PARITY codes run 001 to 006 without gaps; a new one would take 007.
    /// </summary>
    public const string ParityPreviewMissing = "SDX-PARITY-001";
    public const string ParityFinalMissing = "SDX-PARITY-002";
    public const string ParityPlanMismatch = "SDX-PARITY-003";
    public const string ParitySupportMismatch = "SDX-PARITY-004";
    public const string ParityEventSetMismatch = "SDX-PARITY-005";
    public const string ParityLayerSetMismatch = "SDX-PARITY-006";
    public const string ScopeMaskVisibleRisk = "SDX-SCOPE-003";
    public const string RealDeltaMissing = "SDX-PIXEL-001";
    public const string RealDeltaWeak = "SDX-PIXEL-002";
    public const string PowerRouteMissing = "SDX-POWER-ROUTE-001";
    public const string PowerRouteOnlyViolation = "SDX-POWER-ROUTE-002";
    /// <summary>
    /// The MAT codes differ in both middle segment and suffix: GLINT 002, WASH 003.
    /// </summary>
    public const string MaterialGlintsMissing = "SDX-MAT-GLINT-002";
    public const string MaterialAreaWash = "SDX-MAT-WASH-003";
    public const string RevealFrontMissing = "SDX-REVEAL-FRONT-001";
    public const string DustContactMissing = "SDX-DUST-CONTACT-001";
    public const string AttentionGazeMissing = "SDX-GAZE-PATH-001";
    public const string OminousPressureMissing = "SDX-PULSE-DEPTH-001";
    public const string MultiPassNotTrusted = "SDX-MPASS-OUTPUT-004";
    public const string TemporalContinuityRisk = "SDX-TEMPORAL-001";
    public const string RuntimeProbeFailed = "SDX-RUNTIME-001";
    public const string RuntimeFallbackProbe = "SDX-RUNTIME-002";
    public const string AmbientTextureWeak = "SDX-AMBIENT-TEXTURE-001";
    public const string AmbientDepthWeak = "SDX-AMBIENT-DEPTH-001";
    public const string AmbientLensWeak = "SDX-AMBIENT-LENS-001";
    public const string AmbientWorldWeak = "SDX-AMBIENT-WORLD-001";
    /// <summary>
    /// The AMBIENT codes each carry suffix 001 and are told apart by their middle segment.
    /// </summary>
    public const string AmbientPreviewFinalMismatch = "SDX-AMBIENT-PARITY-001";
    public const string AmbientPerformanceRisk = "SDX-AMBIENT-PERF-001";
    public const string AmbientRealPixelMissing = "SDX-AMBIENT-REALPIXEL-001";
    public const string AmbientSegmentBakeMissing = "SDX-AMBIENT-SEGBAKE-001";
    public const string AmbientMaterialBindingMissing = "SDX-AMBIENT-MATERIALBINDING-001";
    public const string AmbientProofFrameMissing = "SDX-AMBIENT-PROOF-FRAME-001";
    public const string AmbientEstimatedOnly = "SDX-AMBIENT-ESTIMATED-ONLY-001";
}

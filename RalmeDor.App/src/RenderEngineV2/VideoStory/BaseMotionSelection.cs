/*
 * Holds the outcome of one base-motion selection as an immutable bundle: the chosen primary and
 * secondary families in both basis and legacy form, per-theme fit scores, winner and runner-up
 * scores with confidence, and flags for which biases, fallback or suppression applied. Every value
 * is set once through an object initializer, and Summary renders them into one log line.
 */
namespace RalmeDor.App.RenderEngineV2.VideoStory;

/// <summary>
/// Compact final-choice bundle for one BG base-motion selection pass.
/// </summary>
public sealed class BaseMotionSelection {
    public BaseMotionFamily PrimaryFamily { get; init; }
    public BaseMotionFamily SecondaryFamily { get; init; }
    public BaseMotionFamily PrimaryLegacyFamily { get; init; }
    public BaseMotionFamily SecondaryLegacyFamily { get; init; }
    public double DepthFit { get; init; }
    public double PressureFit { get; init; }
    public double FocusFit { get; init; }
    public double FireHeatFit { get; init; }
    public double ArcaneForceFit { get; init; }
    public double ShadowPresenceFit { get; init; }
    public double ReflectionSurfaceFit { get; init; }
    public double DustBattlefieldFit { get; init; }
    public double CreatureCorruptionFit { get; init; }
    public double SacredCosmicFit { get; init; }
    public double TechWakeFit { get; init; }
    public double WinnerScore { get; init; }
    public double RunnerUpScore { get; init; }
    /// <summary>
    /// Stored as supplied; nothing in this class derives it from WinnerScore and RunnerUpScore or
    /// keeps the three consistent.
    /// </summary>
    public double WinnerDelta { get; init; }
    public double Confidence { get; init; }
    public bool UsedHookBias { get; init; }
    public bool UsedGmadBias { get; init; }
    public bool UsedCreatorBias { get; init; }
    public bool IsFallbackToExisting { get; init; }
    public bool IsOwnerSuppressed { get; init; }
    /// <summary>
    /// Rebuilt on every read as semicolon-separated Key=Value pairs, with doubles rounded to two
    /// decimals (0.456 prints as 0.46); of the eleven fit values, only Depth, Pressure and Focus
    /// appear.
    /// </summary>
    public string Summary => $"BasisPrimary={PrimaryFamily}; BasisSecondary={SecondaryFamily}; LegacyPrimary={PrimaryLegacyFamily}; LegacySecondary={SecondaryLegacyFamily}; Effect={EffectId}; " +
                             $"Winner={WinnerScore:F2}; RunnerUp={RunnerUpScore:F2}; Delta={WinnerDelta:F2}; Confidence={Confidence:F2}; " +
                             $"Depth={DepthFit:F2}; Pressure={PressureFit:F2}; Focus={FocusFit:F2}; Intensity={Intensity:F2}; " +
                             $"HookBias={UsedHookBias}; GmadBias={UsedGmadBias}; CreatorBias={UsedCreatorBias}; " +
                             $"Fallback={IsFallbackToExisting}; OwnerSuppressed={IsOwnerSuppressed}; Reason={Reason}; Signals={SignalSummary}; BasisScores={BasisTelemetry}";
    /// <summary>
    /// Used when the initializer omits these; the string members start non-null and Intensity
    /// starts at 1.
    /// </summary>
    public string EffectId { get; init; } = "VS|Motion.CineAnchorFlow";
    public double Intensity { get; init; } = 1d;
    public string Reason { get; init; } = string.Empty;
    public string BasisTelemetry { get; init; } = string.Empty;
    public string SignalSummary { get; init; } = string.Empty;
}

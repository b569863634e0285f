/*
 * Holds every tunable of one scene-director transition and copies it into a renderer parameter
 * dictionary and a string metadata dictionary. ApplyTo writes each property under several keys:
 * the fc-prefixed names, the generic ParamA–ParamP slots, and stage and sceneArc aliases. It also
 * derives a few combined intensities, floors and drifts from the properties. The property defaults
 * describe a Gate-family transition moving left to right. The builder normally overwrites them
 * before ApplyTo or ApplyMetadata is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RalmeDor.App.RenderEngineV2.VideoStory.Transitions;

/// <summary>
/// A mutable bag of values with no validation of its own, so whatever ranges the properties hold
/// come from whoever fills them, usually the builder's clamps.
/// </summary>
internal sealed class SceneDirectorFirstClassTransitionSpec
{
    public SceneDirectorFirstClassTransitionFamily Family { get; set; } = SceneDirectorFirstClassTransitionFamily.Gate;
    /// <summary>
    /// The default token is the bare enum name "Gate", while the builder writes "FocusGate",
    /// "EnergyTear" or "CinematicPush", so a spec built by hand carries a different token in its
    /// metadata.
    /// </summary>
    public string FamilyToken { get; set; } = nameof(SceneDirectorFirstClassTransitionFamily.Gate);
    public string EffectId { get; set; } = string.Empty;
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public double DurationSeconds { get; set; }
    public double DirectionX { get; set; } = 1.0;
    public double DirectionY { get; set; }
    /// <summary>
    /// The anchor and target defaults (0.18, 0.5) → (0.82, 0.5) match the builder's rightward
    /// fallback anchors, and the unit direction (1, 0) agrees with them.
    /// </summary>
    public double AnchorX { get; set; } = 0.18;
    public double AnchorY { get; set; } = 0.5;
    public double TargetX { get; set; } = 0.82;
    public double TargetY { get; set; } = 0.5;
    public double GestureMagnitude { get; set; }
    public double GestureAngleDegrees { get; set; }
    public double EdgeBias { get; set; }
    public double Intensity { get; set; } = 1.0;

    public double SeamWidth { get; set; } = 0.34;
    public double SeamSoftness { get; set; } = 0.34;
    public double SeamEnergy { get; set; } = 0.54;
    public double SourceExitPressure { get; set; } = 0.28;
    public double TargetEntryPull { get; set; } = 0.30;
    public double TargetPreviewStrength { get; set; } = 0.36;
    public double GateDelay { get; set; } = 0.06;
    public double GateIntensity { get; set; } = 1.18;
    public double DominanceClamp { get; set; } = 0.96;
    public double MotionBlurStrength { get; set; } = 0.16;
    public double EdgeShadowStrength { get; set; } = 0.20;
    public double LumaMatchStrength { get; set; } = 0.78;
    public double ChromaticEdgeStrength { get; set; } = 0.04;
    public double VignetteStrength { get; set; } = 0.10;
    public double TargetRevealDelay { get; set; } = 0.06;
    public double TargetRevealGamma { get; set; } = 1.08;
    public double CommitLockStrength { get; set; } = 1.0;
    public double PreviewParity { get; set; } = 1.0;
    /// <summary>
    /// Eight hex digits filled in by the builder after all other values are final; it stays empty
    /// on a spec created directly.
    /// </summary>
    public string SpecHash { get; set; } = string.Empty;

    /// <summary>
    /// Overwrites keys in the caller's dictionary and leaves unrelated keys alone. A null
    /// dictionary is ignored, and calling it twice writes the same values, except that the two
    /// max-based keys only ever grow.
    /// </summary>
    public void ApplyTo(Dictionary<string, double> values, bool preview)
    {
        if (values == null)
        {
            return;
        }

        values["firstClassTransitionActive"] = 1.0;
        values["fcTransitionActive"] = 1.0;
        // The enum is written as its underlying numeric value, so readers of fcTransitionFamily
        // depend on the enum's member order.
        values["fcTransitionFamily"] = (double)Family;
        values["fcTransitionPreviewParity"] = PreviewParity;
        // Only this flag reflects the preview argument; all other values come from the spec
        // itself, which the builder has already tuned for preview.
        values["fcTransitionPreviewMode"] = preview ? 1.0 : 0.0;

        values["fcDirectionX"] = DirectionX;
        values["fcDirectionY"] = DirectionY;
        values["fcAnchorX"] = AnchorX;
        values["fcAnchorY"] = AnchorY;
        values["fcTargetX"] = TargetX;
        values["fcTargetY"] = TargetY;
        values["fcGestureMagnitude"] = GestureMagnitude;
        values["fcGestureAngleDegrees"] = GestureAngleDegrees;
        values["fcGestureEdgeBias"] = EdgeBias;
        values["fcSourceExitPressure"] = SourceExitPressure;
        values["fcTargetEntryPull"] = TargetEntryPull;
        values["fcSeamWidth"] = SeamWidth;
        values["fcSeamSoftness"] = SeamSoftness;
        values["fcSeamEnergy"] = SeamEnergy;
        values["fcMotionBlur"] = MotionBlurStrength;
        values["fcEdgeShadow"] = EdgeShadowStrength;
        values["fcLumaMatch"] = LumaMatchStrength;
        values["fcChromaticEdge"] = ChromaticEdgeStrength;
        values["fcVignette"] = VignetteStrength;
        values["fcCommitLock"] = CommitLockStrength;
        values["fcTargetPreview"] = TargetPreviewStrength;
        values["fcTargetRevealDelay"] = TargetRevealDelay;
        values["fcTargetRevealGamma"] = TargetRevealGamma;
        values["fcGateDelay"] = GateDelay;
        values["fcGateIntensity"] = GateIntensity;
        values["fcDominanceClamp"] = DominanceClamp;
        values["fcDurationSeconds"] = DurationSeconds;

        // These sixteen slots follow the order listed in the contract string that ApplyMetadata
        // writes, so any reordering here must be mirrored there.
        values["ParamA"] = SeamWidth;
        values["ParamB"] = TargetPreviewStrength;
        values["ParamC"] = GateDelay;
        values["ParamD"] = GateIntensity;
        values["ParamE"] = DominanceClamp;
        values["ParamF"] = AnchorX;
        values["ParamG"] = AnchorY;
        values["ParamH"] = SourceExitPressure;
        values["ParamI"] = TargetX;
        values["ParamJ"] = TargetY;
        values["ParamK"] = MotionBlurStrength;
        values["ParamL"] = EdgeShadowStrength;
        values["ParamM"] = LumaMatchStrength;
        values["ParamN"] = ChromaticEdgeStrength;
        values["ParamO"] = TargetRevealDelay;
        values["ParamP"] = TargetRevealGamma;

        // The same values appear again under older generic names. The center keys take the anchor,
        // while targetSecondary takes the anchor and targetMotionCenter takes the target.
        values["anchorX"] = AnchorX;
        values["anchorY"] = AnchorY;
        values["secondaryX"] = TargetX;
        values["secondaryY"] = TargetY;
        values["centerX"] = AnchorX;
        values["centerY"] = AnchorY;
        values["targetMotionCenterX"] = TargetX;
        values["targetMotionCenterY"] = TargetY;
        values["targetSecondaryX"] = AnchorX;
        values["targetSecondaryY"] = AnchorY;
        values["targetRevealDelay"] = TargetRevealDelay;
        values["targetRevealGamma"] = TargetRevealGamma;
        values["transitionDominanceClamp"] = DominanceClamp;
        values["transitionHardCommitLock"] = CommitLockStrength;
        values["stageCommitLock"] = CommitLockStrength;
        values["filmicReadableFinalLock"] = CommitLockStrength;
        values["crackWidth"] = SeamWidth;
        values["stageTargetPreview"] = TargetPreviewStrength;
        values["stageGateDelay"] = GateDelay;
        values["stageGateIntensity"] = GateIntensity;
        // With the defaults (pressure 0.28, energy 0.54) this gives 0.96 + 0.252 + 0.0972 =
        // 1.3092, which lies inside the 0.72–1.74 clamp.
        values["stagePressureIntensity"] = Math.Clamp(0.96 + SourceExitPressure * 0.90 + SeamEnergy * 0.18, 0.72, 1.74);
        // Defaults give 0.92 + 0.24 + 0.054 = 1.214, and commit bias below gives 0.70 + 0.96 ×
        // 0.18 = 0.8728.
        values["stageCommitIntensity"] = Math.Clamp(0.92 + CommitLockStrength * 0.24 + SeamEnergy * 0.10, 0.72, 1.48);
        values["stageCommitBias"] = Math.Clamp(0.70 + DominanceClamp * 0.18, 0.66, 0.90);
        values["stagePressurePulse"] = SourceExitPressure;
        values["sceneArcTransitionPreviewCap"] = TargetPreviewStrength;
        values["sceneArcTransitionGateDelay"] = GateDelay;
        values["sceneArcTransitionGateIntensity"] = GateIntensity;
        // These read back keys written a few lines above, so the stage intensities must be
        // assigned first or the indexer would throw KeyNotFoundException.
        values["sceneArcTransitionPressureIntensity"] = values["stagePressureIntensity"];
        values["sceneArcTransitionCommitIntensity"] = values["stageCommitIntensity"];
        values["sceneArcTransitionCommitBias"] = values["stageCommitBias"];
        values["transitionFirstClassContract"] = 1.0;
        // Keeps any larger boost already in the dictionary and lifts a missing, smaller or
        // non-finite one to 1.0.
        values["sceneDirectorTransitionQualityBoost"] = Math.Max(Read(values, "sceneDirectorTransitionQualityBoost", 1.0), 1.0);
        values["sceneDirectorTransitionReadableGate"] = 1.0;
        // The floor is 1.10 + SeamEnergy × 0.08, for example 1.1432 with the default energy, and a
        // higher existing value is kept.
        values["sceneDirectorTransitionContrastBoost"] = Math.Max(
            Read(values, "sceneDirectorTransitionContrastBoost", 1.0),
            1.10 + SeamEnergy * 0.08);
        values["sceneDirectorTransitionReadableGateFloor"] = 1.0;
        values["fcReadableGateFloor"] = Family == SceneDirectorFirstClassTransitionFamily.Gate ? 0.72 : 0.56;
        // For Gate with the default preview 0.36, the result is max(0.34, 0.2232) = 0.34. Other
        // families get max(0.22, 0.1728) = 0.22.
        values["fcMinimumTargetPresence"] = Family == SceneDirectorFirstClassTransitionFamily.Gate
            ? Math.Max(0.34, TargetPreviewStrength * 0.62)
            : Math.Max(0.22, TargetPreviewStrength * 0.48);

        // The three shares sum to 1.0. Families other than Gate leave any share keys already in
        // the dictionary unchanged.
        if (Family == SceneDirectorFirstClassTransitionFamily.Gate)
        {
            values["stagePressureShare"] = 0.18;
            values["stageGateShare"] = 0.54;
            values["stageCommitShare"] = 0.28;
            values["sceneArcTransitionPressureShare"] = 0.18;
            values["sceneArcTransitionGateShare"] = 0.54;
            values["sceneArcTransitionCommitShare"] = 0.28;
        }

        // Horizontal travel scaled by exit pressure: the defaults give 0.64 × (0.26 + 0.0672) ≈
        // 0.209. destDrift uses vertical travel instead, which is 0 for a level move and is
        // clamped up to 0.02.
        values["sourceDrift"] = Math.Clamp(Math.Abs(TargetX - AnchorX) * (0.26 + SourceExitPressure * 0.24), 0.02, 0.34);
        values["destDrift"] = Math.Clamp(Math.Abs(TargetY - AnchorY) * (0.26 + TargetEntryPull * 0.24), 0.02, 0.34);
    }

    /// <summary>
    /// Overwrites five string keys; a null dictionary is ignored.
    /// </summary>
    public void ApplyMetadata(Dictionary<string, string> metadata)
    {
        if (metadata == null)
        {
            return;
        }

        metadata["FirstClassTransition"] = "true";
        metadata["FirstClassTransitionFamily"] = FamilyToken;
        metadata["FirstClassTransitionSpecHash"] = SpecHash ?? string.Empty;
        // Invariant culture keeps the decimal point a dot, so the comma separating the two
        // components stays unambiguous, for example "1.000,0.000".
        metadata["FirstClassTransitionDirection"] = DirectionX.ToString("0.000", CultureInfo.InvariantCulture) + "," + DirectionY.ToString("0.000", CultureInfo.InvariantCulture);
        metadata["FirstClassTransitionContract"] = "ParamA-P: seam/preview/delay/intensity/commit/anchors/motion/edge/luma/chroma/reveal";
    }

    /// <summary>
    /// A missing key, a null dictionary or a NaN or infinite stored value all return the fallback.
    /// </summary>
    private static double Read(Dictionary<string, double>? values, string key, double fallback)
    {
        return values != null && values.TryGetValue(key, out var value) && double.IsFinite(value)
            ? value
            : fallback;
    }
}

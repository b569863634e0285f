/*
 * Holds the fixed list of beat effect definitions and the lookups over it. All keeps a set order,
 * and its first entry is the fallback for every blank or unmatched lookup. Two case-insensitive id
 * sets sort effect ids into legacy wrappers and verified first-class effects; together they cover
 * each entry of All exactly once. Resolve matches a normalized name, id or legacy alias, while
 * ResolveByEffectId tries an exact id first. The capability queries hand the id to EffectRegistry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Effects;

namespace RalmeDor.App.Features.BeatMusic.Brain;

internal static class BeatMusicBeatEffectCatalog
{
    /// <summary>
    /// Order matters: Resolve returns the first entry whose fields match, and All[0] ("Beat Punch")
    /// is the default for anything unresolved. Several entries share one shader file.
    /// </summary>
    public static readonly IReadOnlyList<BeatEffectDefinition> All = new[]
    {
        new BeatEffectDefinition("Beat Punch", "VS|SD.Beat.Punch", "LegacyImpactAlias", "VS.SD.BeatImpactFlashPro.ps", "#FFB45E", 0.34, 0.00f),
        new BeatEffectDefinition("Impact Flash", "VS|SD.Beat.ImpactFlash", "Flash", "VS.SD.BeatImpactFlashPro.ps", "#FFE17A", 0.28, 0.40f),
        new BeatEffectDefinition("Bass Blur", "VS|SD.Beat.BassBlur", "LegacyWarpAlias", "VS.SD.BeatBassWarpPro.ps", "#A76BFF", 0.50, 0.63f),
        new BeatEffectDefinition("Pullback", "VS|SD.Beat.Pullback", "LegacyCameraAlias", "VS.SD.BeatLensPushPro.ps", "#FF76C8", 0.56, 1.00f),
        new BeatEffectDefinition("Freeze Hit", "VS|SD.Beat.FreezeHit", "LegacyImpactAlias", "VS.SD.BeatImpactFlashPro.ps", "#77F0B7", 0.34, 0.80f),
        new BeatEffectDefinition("Drop Slam", "VS|SD.Beat.DropSlam", "Impact", "VS.SD.BeatDropSlamPro.ps", "#FF7A37", 0.52, 0.00f),
        new BeatEffectDefinition("Camera Snap", "VS|SD.Beat.CameraSnap", "LegacyCameraAlias", "VS.SD.BeatLensPushPro.ps", "#79B8FF", 0.32, 0.20f),
        new BeatEffectDefinition("Beat Zoom", "VS|SD.Beat.BeatZoom", "Camera", "VS.SD.BeatLensPushPro.ps", "#6FEFFF", 0.44, 0.92f),
        new BeatEffectDefinition("Bass Warp", "VS|SD.Beat.BassWarp", "Warp", "VS.SD.BeatBassWarpPro.ps", "#B96BFF", 0.52, 0.72f),
        new BeatEffectDefinition("Echo Trail", "VS|SD.Beat.EchoTrail", "Trail", "VS.SD.BeatDirectionalSmearPro.ps", "#8CF6FF", 0.62, 0.74f),
        new BeatEffectDefinition("Neon Trace", "VS|SD.Beat.NeonTrace", "Neon", "VS.SD.BeatNeonTracePro.ps", "#50FFCA", 0.50, 0.82f),
        new BeatEffectDefinition("Chromatic Split", "VS|SD.Beat.ChromaticSplit", "Glitch", "VS.SD.BeatChromaticSplitPro.ps", "#FF5DF6", 0.34, 0.84f),
        new BeatEffectDefinition("Glitch Tear", "VS|SD.Beat.GlitchTear", "Glitch", "VS.SD.BeatChromaticSplitPro.ps", "#55E8FF", 0.28, 0.86f),
        new BeatEffectDefinition("Frame Chop", "VS|SD.Beat.FrameChop", "LegacyImpactAlias", "VS.SD.BeatImpactFlashPro.ps", "#E7FF76", 0.26, 0.80f),
        new BeatEffectDefinition("Color Pulse", "VS|SD.Beat.ColorPulse", "LegacyColorAlias", "VS.SD.BeatImpactFlashPro.ps", "#FF7BD5", 0.38, 0.40f),
        new BeatEffectDefinition("Vignette Slam", "VS|SD.Beat.VignetteSlam", "Shadow", "VS.SD.BeatVignetteSlamPro.ps", "#B079FF", 0.48, 0.80f),
        new BeatEffectDefinition("Lens Push", "VS|SD.Beat.LensPush", "Camera", "VS.SD.BeatLensPushPro.ps", "#73D7FF", 0.42, 0.92f),
        new BeatEffectDefinition("Directional Smear", "VS|SD.Beat.DirectionalSmear", "Motion", "VS.SD.BeatDirectionalSmearPro.ps", "#7DA7FF", 0.46, 0.74f),
        new BeatEffectDefinition("Shadow Pop", "VS|SD.Beat.ShadowPop", "Shadow", "VS.SD.BeatShadowPopPro.ps", "#9D77FF", 0.42, 0.88f),
        new BeatEffectDefinition("Scene Pop", "VS|SD.Beat.ScenePop", "Reveal", "VS.SD.BeatImpactFlashPro.ps", "#FFFFFF", 0.34, 0.00f),
        new BeatEffectDefinition("Color Trail Pro", "VS|SD.Beat.ColorTrailPro", "DanceColorTrailPro", "VS.SD.BeatColorTrailPro.ps", "#FF4FD8", 0.78, 0.92f),
        new BeatEffectDefinition("Hip Color Trail", "VS|SD.Beat.HipColorTrail", "DanceHipTrail", "VS.SD.BeatHipTrail.ps", "#FF4FD8", 0.52, 0.54f),
        new BeatEffectDefinition("Core Orbit Glow", "VS|SD.Beat.CoreOrbitGlow", "DanceCoreOrbit", "VS.SD.BeatCoreOrbit.ps", "#8CF6FF", 0.62, 0.60f),
        new BeatEffectDefinition("Foot Step Spark", "VS|SD.Beat.FootStepSpark", "DanceStepSpark", "VS.SD.BeatStepSpark.ps", "#7BFF8A", 0.28, 0.66f),
        new BeatEffectDefinition("Arm Swipe Trail", "VS|SD.Beat.ArmSwipeTrail", "DanceArmSwipe", "VS.SD.BeatArmSwipe.ps", "#77A8FF", 0.52, 0.72f),
        new BeatEffectDefinition("Body Bounce Slam", "VS|SD.Beat.BodyBounceSlam", "DanceBodyBounce", "VS.SD.BeatBodyBounce.ps", "#FFB44A", 0.36, 0.78f),
        new BeatEffectDefinition("Clean Pose Glow", "VS|SD.Beat.CleanPoseGlow", "DancePoseGlow", "VS.SD.BeatPoseGlow.ps", "#F9F7FF", 0.40, 0.84f)
    };

    /// <summary>
    /// Also lists ids that have no entry in All (Shake, Flash, Blur, Hold, Pull). For those, this
    /// check returns true while IsBeatPackEffectId returns false.
    /// </summary>
    private static readonly HashSet<string> LegacyCommonWrapperEffectIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "VS|SD.Beat.Punch",
        "VS|SD.Beat.Shake",
        "VS|SD.Beat.Flash",
        "VS|SD.Beat.Blur",
        "VS|SD.Beat.Hold",
        "VS|SD.Beat.Pull",
        "VS|SD.Beat.Pullback",
        "VS|SD.Beat.FreezeHit",
        "VS|SD.Beat.CameraSnap",
        "VS|SD.Beat.FrameChop",
        "VS|SD.Beat.ColorPulse"
    };

    /// <summary>
    /// Holds the 21 entries of All that are not in the legacy set.
    /// </summary>
    private static readonly HashSet<string> VerifiedFirstClassEffectIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "VS|SD.Beat.ImpactFlash",
        "VS|SD.Beat.BassBlur",
        "VS|SD.Beat.DropSlam",
        "VS|SD.Beat.BeatZoom",
        "VS|SD.Beat.BassWarp",
        "VS|SD.Beat.EchoTrail",
        "VS|SD.Beat.NeonTrace",
        "VS|SD.Beat.ChromaticSplit",
        "VS|SD.Beat.GlitchTear",
        "VS|SD.Beat.VignetteSlam",
        "VS|SD.Beat.LensPush",
        "VS|SD.Beat.DirectionalSmear",
        "VS|SD.Beat.ShadowPop",
        "VS|SD.Beat.ScenePop",
        "VS|SD.Beat.ColorTrailPro",
        "VS|SD.Beat.HipColorTrail",
        "VS|SD.Beat.CoreOrbitGlow",
        "VS|SD.Beat.FootStepSpark",
        "VS|SD.Beat.ArmSwipeTrail",
        "VS|SD.Beat.BodyBounceSlam",
        "VS|SD.Beat.CleanPoseGlow"
    };

    /// <summary>
    /// Blank ids always report false; otherwise membership ignores case but is not normalized.
    /// </summary>
    public static bool IsLegacyCommonWrapperEffectId(string effectId)
        => !string.IsNullOrWhiteSpace(effectId) && LegacyCommonWrapperEffectIds.Contains(effectId);

    public static bool IsVerifiedFirstClassEffectId(string effectId)
        => !string.IsNullOrWhiteSpace(effectId) && VerifiedFirstClassEffectIds.Contains(effectId);

    /// <summary>
    /// Blank or unmatched input silently yields All[0]. Because the key and each candidate field
    /// are normalized, "beat-zoom", "Beat Zoom" and "VS|SD.Beat.BeatZoom" all find Beat Zoom.
    /// </summary>
    public static BeatEffectDefinition Resolve(string nameOrId)
    {
        if (string.IsNullOrWhiteSpace(nameOrId))
        {
            return All[0];
        }

        var key = Normalize(nameOrId);
        return All.FirstOrDefault(x =>
            Normalize(x.Name) == key ||
            Normalize(x.EffectId) == key ||
            Normalize(x.LegacyAlias) == key)
            ?? All[0];
    }

    /// <summary>
    /// An exact id, ignoring case, wins first; otherwise the input goes through Resolve, so display
    /// names and aliases also work here.
    /// </summary>
    public static BeatEffectDefinition ResolveByEffectId(string effectId)
    {
        if (string.IsNullOrWhiteSpace(effectId))
        {
            return All[0];
        }

        return All.FirstOrDefault(x => string.Equals(x.EffectId, effectId, StringComparison.OrdinalIgnoreCase))
            ?? Resolve(effectId);
    }

    /// <summary>
    /// Builds a new array on each access. It drops the names hidden by IsHiddenForEASelection and
    /// any legacy wrapper ids, which leaves 14 of the 27 entries in catalog order.
    /// </summary>
    public static IReadOnlyList<BeatEffectDefinition> EffectsForSelection =>
        All
            .Where(x => !IsHiddenForEASelection(x.Name))
            .Where(x => !IsLegacyCommonWrapperEffectId(x.EffectId))
            .ToArray();

    /// <summary>
    /// Needs an exact id match ignoring case, with none of Resolve's normalization, so "Beat Zoom"
    /// or "beatzoom" return false.
    /// </summary>
    public static bool IsBeatPackEffectId(string effectId)
    {
        return !string.IsNullOrWhiteSpace(effectId) &&
               All.Any(x => string.Equals(x.EffectId, effectId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A blank id is replaced by the default entry's id, "VS|SD.Beat.Punch". Any other id reaches
    /// the registry unchanged, even one not in this catalog.
    /// </summary>
    public static EffectCapabilityProfile GetCapabilityProfile(string effectId)
    {
        return EffectRegistry.GetEffectKeyCapabilityProfile(string.IsNullOrWhiteSpace(effectId) ? Resolve(effectId).EffectId : effectId);
    }

    public static bool WantsAudioTiming(string effectId)
        => GetCapabilityProfile(effectId).AllowsAudioTiming;

    /// <summary>
    /// Compares display names exactly and with case, so "beat punch" is not hidden.
    /// </summary>
    private static bool IsHiddenForEASelection(string name)
        => name is
            "Color Trail Pro" or
            "Hip Color Trail" or
            "Arm Swipe Trail" or
            "Chromatic Split" or
            "Echo Trail" or
            "Neon Trace" or
            "Beat Punch" or
            "Freeze Hit" or
            "Frame Chop" or
            "Pullback" or
            "Camera Snap" or
            "Color Pulse" or
            "Glitch Tear";

    /// <summary>
    /// Trims, removes the "VS|SD.Beat." prefix wherever it appears, ignoring case, strips spaces,
    /// hyphens and underscores, then lowercases: "VS|SD.Beat.Glitch_Tear" becomes "glitchtear". A
    /// null value throws, and Resolve checks for blanks before calling it.
    /// </summary>
    public static string Normalize(string value)
        => value.Trim()
            .Replace("VS|SD.Beat.", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("-", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("_", string.Empty, StringComparison.OrdinalIgnoreCase)
            .ToLowerInvariant();
}

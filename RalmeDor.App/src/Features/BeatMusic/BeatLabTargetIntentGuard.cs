/*
 * Decides which body anchor a beat-lab visual effect may attach to, and explains the decision.
 * Each public method normalizes the free-form target text and folds the effect name and id into a
 * single key, which is compared case-insensitively against substring families: foot spark, arm
 * swipe, core orbit, bass warp and impact flash. TryAcceptExplicitTarget can refuse a choice,
 * while TryRepairCommittedTarget never refuses and instead rewrites incompatible values. The
 * remaining predicates reuse the same key to classify effects as music pulses, move accents or
 * duplicate-prone repeats. The class keeps no state between calls.
 */
using System;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatLabTargetIntentGuard
{
    /// <summary>
    /// Vets a target the user picked. The first matching effect family decides, so the order of the
    /// checks matters. An effect that matches no family keeps its normalized target and returns
    /// true. When the result is false, safeTarget still holds the family's fallback, so a caller
    /// can apply it directly.
    /// </summary>
    public static bool TryAcceptExplicitTarget(string effectName, string effectId, string requestedTarget, out string safeTarget, out string reason)
    {
        string target = NormalizeTarget(requestedTarget);
        string effect = NormalizeEffect(effectName, effectId);

        safeTarget = target;
        reason = "Compatible";

        if (IsFootSpark(effect))
        {
            return AcceptOnly(target, IsFeetTarget, "Feet", "Foot Step Spark is a step-contact FX. Use Feet/Step, not hands/head.", out safeTarget, out reason);
        }

        if (IsArmSwipe(effect))
        {
            return AcceptOnly(target, t => t is "LeftHand" or "RightHand" or "Swipe" or "WholeBody", "Swipe", "Arm Swipe Trail needs a hand/swipe anchor.", out safeTarget, out reason);
        }

        if (IsCoreOrbit(effect))
        {
            return AcceptOnly(target, t => t is "Core" or "WholeBody", "Core", "Core Orbit Glow is a core/body FX and should not follow limbs.", out safeTarget, out reason);
        }

        if (IsBassWarp(effect))
        {
            return AcceptOnly(target, t => t is "WholeBody" or "Core" or "Background", "WholeBody", "Bass Warp is a whole-body/music pulse FX. It should not be stored on hands/feet/head.", out safeTarget, out reason);
        }

        // Impact Flash accepts most anchors, but Tap, DrawArea, LeftFoot, RightFoot and
        // unrecognized text are rejected and fall back to WholeBody.
        if (IsImpactFlash(effect))
        {
            return AcceptOnly(target, t => t is "Head" or "Core" or "Feet" or "WholeBody" or "RightHand" or "LeftHand" or "Swipe" or "Background", "WholeBody", "Impact Flash is a pulse FX. Auto resolves to WholeBody unless a local target is compatible.", out safeTarget, out reason);
        }

        return true;
    }

    /// <summary>
    /// Cleans a stored target without ever refusing it, so the result is always true. An
    /// incompatible target is overwritten with the family default and a reason that says it was
    /// repaired. Unlike the explicit path, an Impact Flash target is never repaired here; it is
    /// only resolved when it is Auto.
    /// </summary>
    public static bool TryRepairCommittedTarget(string effectName, string effectId, string requestedTarget, out string safeTarget, out string reason)
    {
        string target = NormalizeTarget(requestedTarget);
        string effect = NormalizeEffect(effectName, effectId);
        safeTarget = target;
        reason = "Compatible";

        if (IsFootSpark(effect) && !IsFeetTarget(target))
        {
            safeTarget = "Feet";
            reason = "Repaired polluted UI target: Foot Step Spark must stay on Feet/Step.";
            return true;
        }

        // This check and the two after it list Auto as acceptable, so an Auto target reaches the
        // resolution block below and keeps the reason "Compatible".
        if (IsArmSwipe(effect) && target is not ("LeftHand" or "RightHand" or "Swipe" or "WholeBody" or "Auto"))
        {
            safeTarget = "Swipe";
            reason = "Repaired polluted UI target: Arm Swipe Trail needs hand/swipe.";
            return true;
        }

        if (IsCoreOrbit(effect) && target is not ("Core" or "WholeBody" or "Auto"))
        {
            safeTarget = "Core";
            reason = "Repaired polluted UI target: Core Orbit Glow needs core/body.";
            return true;
        }

        if (IsBassWarp(effect) && target is not ("WholeBody" or "Core" or "Background" or "Auto"))
        {
            safeTarget = "WholeBody";
            reason = "Repaired polluted UI target: Bass Warp is a whole-body/music pulse FX.";
            return true;
        }

        // Auto on an effect outside every family stays "Auto".
        if (target == "Auto")
        {
            if (IsFootSpark(effect)) safeTarget = "Feet";
            else if (IsArmSwipe(effect)) safeTarget = "Swipe";
            else if (IsCoreOrbit(effect)) safeTarget = "Core";
            else if (IsBassWarp(effect) || IsImpactFlash(effect)) safeTarget = "WholeBody";
        }

        return true;
    }

    public static bool RequiresTrueMoveAccent(string effectName, string effectId)
    {
        string key = NormalizeEffect(effectName, effectId);
        // Music pulses are excluded first, so "VignetteSlam" returns false even though it contains
        // "slam".
        if (IsMusicPulse(key)) return false;
        return IsFootSpark(key)
            || IsArmSwipe(key)
            || IsCoreOrbit(key)
            || key.Contains("pullback", StringComparison.OrdinalIgnoreCase)
            || key.Contains("recoil", StringComparison.OrdinalIgnoreCase)
            || key.Contains("bodybounceslam", StringComparison.OrdinalIgnoreCase)
            || key.Contains("shockwave", StringComparison.OrdinalIgnoreCase)
            || key.Contains("slam", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsMusicPulseEffect(string effectName, string effectId)
    {
        return IsMusicPulse(NormalizeEffect(effectName, effectId));
    }

    public static bool IsImpactFlashEffect(string effectName, string effectId)
    {
        return IsImpactFlash(NormalizeEffect(effectName, effectId));
    }

    public static bool IsDuplicateProneRepeatEffect(string effectName, string effectId)
    {
        string key = NormalizeEffect(effectName, effectId);
        return IsFootSpark(key) || IsArmSwipe(key) || IsCoreOrbit(key);
    }

    /// <summary>
    /// Shared accept rule. Auto resolves to autoTarget and succeeds, and an allowed target is kept.
    /// Anything else is replaced by autoTarget, paired with rejectReason, and returns false.
    /// </summary>
    private static bool AcceptOnly(string target, Func<string, bool> isAllowed, string autoTarget, string rejectReason, out string safeTarget, out string reason)
    {
        if (target == "Auto")
        {
            safeTarget = autoTarget;
            reason = "Auto resolved to semantic target.";
            return true;
        }

        if (isAllowed(target))
        {
            // "Step" is reported as "Feet", so stored targets use one name for the step anchor.
            safeTarget = target is "Step" ? "Feet" : target;
            reason = "Compatible";
            return true;
        }

        safeTarget = autoTarget;
        reason = rejectReason;
        return false;
    }

    private static bool IsFootSpark(string key) =>
        key.Contains("footstepspark", StringComparison.OrdinalIgnoreCase)
        || key.Contains("stepspark", StringComparison.OrdinalIgnoreCase)
        || key.Contains("sdbeatfootstepspark", StringComparison.OrdinalIgnoreCase);

    private static bool IsArmSwipe(string key) =>
        key.Contains("armswipetrail", StringComparison.OrdinalIgnoreCase)
        || key.Contains("sdbeatarmswipetrail", StringComparison.OrdinalIgnoreCase);

    private static bool IsCoreOrbit(string key) =>
        key.Contains("coreorbitglow", StringComparison.OrdinalIgnoreCase)
        || key.Contains("sdbeatcoreorbitglow", StringComparison.OrdinalIgnoreCase);

    private static bool IsBassWarp(string key) =>
        key.Contains("basswarp", StringComparison.OrdinalIgnoreCase)
        || key.Contains("sdbeatbasswarp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike the other tests, "flash" must be the entire key. A key that merely contains it counts
    /// only if it also contains "impactflash" or "beatflash".
    /// </summary>
    private static bool IsImpactFlash(string key) =>
        key.Contains("impactflash", StringComparison.OrdinalIgnoreCase)
        || key.Contains("beatflash", StringComparison.OrdinalIgnoreCase)
        || key.Equals("flash", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Bass warp and impact flash count as music pulses, alongside beat zoom, color pulse and
    /// vignette slam.
    /// </summary>
    private static bool IsMusicPulse(string key) =>
        IsBassWarp(key)
        || IsImpactFlash(key)
        || key.Contains("beatzoom", StringComparison.OrdinalIgnoreCase)
        || key.Contains("colorpulse", StringComparison.OrdinalIgnoreCase)
        || key.Contains("vignetteslam", StringComparison.OrdinalIgnoreCase);

    private static bool IsFeetTarget(string target) =>
        target is "Feet" or "LeftFoot" or "RightFoot" or "Step";

    /// <summary>
    /// Maps free text to a canonical anchor by case-insensitive substring, and the first rule that
    /// matches wins. Specific names are therefore tested before generic ones: "LeftArmUpper"
    /// becomes "LeftHand", while "Arm" alone becomes "Swipe". Null, empty or whitespace text gives
    /// "Auto", and text that matches nothing is returned trimmed but otherwise unchanged.
    /// </summary>
    private static string NormalizeTarget(string? target)
    {
        string text = (target ?? string.Empty).Trim();
        if (text.Length == 0) return "Auto";
        if (Has(text, "LeftHand", "LeftArm")) return "LeftHand";
        if (Has(text, "RightHand", "RightArm")) return "RightHand";
        if (Has(text, "LeftFoot")) return "LeftFoot";
        if (Has(text, "RightFoot")) return "RightFoot";
        // Any text containing "Step" becomes "Feet" here.
        if (Has(text, "Feet", "Foot", "Step")) return "Feet";
        if (Has(text, "Swipe", "Hand", "Arm")) return "Swipe";
        if (Has(text, "Head", "Face")) return "Head";
        // Because Body is tested before Core, "CoreBody" resolves to "WholeBody".
        if (Has(text, "WholeBody", "Body", "Subject", "Performer")) return "WholeBody";
        if (Has(text, "Background", "BG")) return "Background";
        if (Has(text, "Tap")) return "Tap";
        if (Has(text, "DrawArea", "Area")) return "DrawArea";
        if (Has(text, "Core", "Belly", "Hip", "Torso")) return "Core";
        if (Has(text, "Auto")) return "Auto";
        return text;
    }

    /// <summary>
    /// Builds the effect key as name, "|", id. It then strips "VS|", "SD.Beat.", spaces, hyphens
    /// and underscores, ignoring case, and treats a null part as empty. For example, name "Foot
    /// Step Spark" with id "SD.Beat.Foot_Step_Spark" gives "FootStepSpark|FootStepSpark".
    /// </summary>
    private static string NormalizeEffect(string? effectName, string? effectId)
    {
        return ((effectName ?? string.Empty) + "|" + (effectId ?? string.Empty))
            .Replace("VS|", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("SD.Beat.", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("-", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("_", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim();
    }

    /// <summary>
    /// True when any token occurs in text, ignoring case; with no tokens it returns false.
    /// </summary>
    private static bool Has(string text, params string[] tokens)
    {
        foreach (string token in tokens)
        {
            if (text.Contains(token, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}

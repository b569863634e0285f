/*
 * Builds a BeatLabEffectIntentContract from a chip by reading key=value tokens out of its
 * semicolon-separated Reason text. When a token is absent, it falls back to the chip's own fields
 * and then to fixed defaults, and it normalizes every value by keyword matching. ApplyToChip works
 * in the other direction: it re-normalizes a contract, writes it into a copy of the chip and
 * rebuilds Reason through ParseReason and FormatReason, so the tokens match the fields.
 * Normalization relies on case-insensitive substring tests in Has, so the order of the checks in
 * each Normalize method decides which label wins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic.BeatFxPro;

/// <summary>
/// Normalizes the exact Beat Lab Hero Effect intent that a user selected.
///
/// The Beat Lab UI is the source of truth.  Body Region and Effect Duration must never
/// silently decide a different anchor.  The planner may add composition/support layers,
/// but the primary chip is always retargeted to the user intent here.
/// </summary>
internal static class BeatLabEffectIntentContractResolver
{
    /// <summary>
    /// The Normalize methods return these exact scope and trigger spellings.
    /// </summary>
    public const string ScopeLocal = "Local";
    public const string ScopeWholeBody = "WholeBody";
    public const string ScopeFullScene = "FullScene";
    public const string ScopeSmart = "Smart";

    public const string TriggerBeatAndMotion = "BeatAndMotion";
    public const string TriggerMotionEndPunch = "MotionEndPunch";
    public const string TriggerPeakOnly = "PeakOnly";

    /// <summary>
    /// Tokens in Reason take precedence over chip fields, and chip fields take precedence over
    /// defaults. ExtractToken returns an empty string, not null, for a token that is present with
    /// no value, so such a token stops the fallback chain; NormalizeAnchor then yields Auto and
    /// NormalizeRenderScope yields Smart. ExtractToken matches case-insensitive substrings, so
    /// "Scope=" would also find the value inside "RenderScope="; the longer tokens come first in
    /// each chain.
    /// </summary>
    public static BeatLabEffectIntentContract Resolve(
        BeatMusicEffectChip? chip,
        string? uiDurationMode = null)
    {
        var reason = chip?.Reason ?? string.Empty;

        var anchor = NormalizeAnchor(
            ExtractToken(reason, "AnchorTarget=")
            ?? ExtractToken(reason, "Target=")
            ?? ExtractToken(reason, "BoundPart=")
            ?? chip?.DanceTargetRegion
            ?? chip?.MatchedRole
            ?? "Auto");

        var renderScope = NormalizeRenderScope(
            ExtractToken(reason, "RenderScope=")
            ?? ExtractToken(reason, "Scope=")
            ?? chip?.BeatLabRenderScope
            ?? uiDurationMode
            ?? ScopeSmart);

        var triggerMode = NormalizeTriggerMode(
            ExtractToken(reason, "TriggerMode=")
            ?? chip?.BeatLabTriggerMode
            ?? TriggerBeatAndMotion);

        // An explicit MotionRequired token wins when it reads as true/yes/1 or false/no/0.
        // Otherwise motion is required if the chip flags it or the trigger is BeatAndMotion.
        var motionRequired = ResolveBool(
            ExtractToken(reason, "MotionRequired="),
            chip?.BeatLabMotionRequired == true || triggerMode.Equals(TriggerBeatAndMotion, StringComparison.OrdinalIgnoreCase));

        var cooldown = ResolveCooldownSeconds(
            ExtractToken(reason, "Cooldown="),
            chip?.BeatLabCooldownSeconds ?? 0,
            chip?.EffectId,
            chip?.Name);

        // Without a UserStrength token, the label comes from Intensity: 1.70 or more is High and
        // 0.90 or less is Low. The default intensity of 1.0 gives Mid.
        var strength = ExtractToken(reason, "UserStrength=") ?? ResolveStrengthLabel(chip?.Intensity ?? 1.0);
        strength = NormalizeStrengthLabel(strength);

        return new BeatLabEffectIntentContract(
            anchor,
            renderScope,
            triggerMode,
            motionRequired,
            cooldown,
            strength);
    }

    /// <summary>
    /// A null chip is returned unchanged. The cooldown is passed as invariant text, so
    /// ResolveCooldownSeconds parses it and clamps it to 0..4. The anchor also overwrites
    /// DanceTargetRegion and MatchedRole, and the copy is marked as user-owned and locked.
    /// </summary>
    public static BeatMusicEffectChip ApplyToChip(
        BeatMusicEffectChip chip,
        BeatLabEffectIntentContract contract)
    {
        if (chip is null)
            return chip!;

        var anchor = NormalizeAnchor(contract.AnchorTarget);
        var scope = NormalizeRenderScope(contract.RenderScope);
        var trigger = NormalizeTriggerMode(contract.TriggerMode);
        var cooldown = ResolveCooldownSeconds(
            contract.CooldownSeconds.ToString(CultureInfo.InvariantCulture),
            contract.CooldownSeconds,
            chip.EffectId,
            chip.Name);
        var strength = NormalizeStrengthLabel(contract.UserStrengthLabel);

        var reason = ApplyToReason(
            chip.Reason,
            anchor,
            scope,
            trigger,
            contract.MotionRequired,
            cooldown,
            strength);

        return chip with
        {
            BeatLabAnchorTarget = anchor,
            BeatLabRenderScope = scope,
            BeatLabTriggerMode = trigger,
            BeatLabMotionRequired = contract.MotionRequired,
            BeatLabCooldownSeconds = cooldown,
            Reason = reason,
            // Compatibility fields for the existing synthesizer/HUD.
            DanceTargetRegion = anchor,
            MatchedRole = anchor,
            IsUserOwned = true,
            UserLocked = true
        };
    }

    /// <summary>
    /// Overwrites the intent keys on top of the tokens Reason already had and leaves other keys,
    /// such as X and Y, in place. Cooldown is clamped to 0..4 and written with at most three
    /// decimals, so 5 becomes "4" and 0.62 stays "0.62".
    /// </summary>
    public static string ApplyToReason(
        string? reason,
        string anchorTarget,
        string renderScope,
        string triggerMode,
        bool motionRequired,
        double cooldownSeconds,
        string strengthLabel)
    {
        var tokens = ParseReason(reason);
        var anchor = NormalizeAnchor(anchorTarget);

        tokens["Target"] = anchor;
        tokens["AnchorTarget"] = anchor;
        tokens["BoundPart"] = anchor;
        tokens["RenderScope"] = NormalizeRenderScope(renderScope);
        tokens["TriggerMode"] = NormalizeTriggerMode(triggerMode);
        tokens["MotionRequired"] = motionRequired ? "true" : "false";
        tokens["Cooldown"] = Math.Clamp(cooldownSeconds, 0, 4).ToString("0.###", CultureInfo.InvariantCulture);
        tokens["UserStrength"] = NormalizeStrengthLabel(strengthLabel);

        return FormatReason(tokens);
    }

    /// <summary>
    /// Checks run top to bottom on substrings, so specific names must come before general ones.
    /// "LeftArmUp" becomes LeftHand, and "HandClap" becomes Clap because Clap is tested before
    /// Hand. Whole-scene words collapse to WholeBody. Blank input gives Auto, and text that matches
    /// nothing is returned trimmed but otherwise unchanged; for example, "Shoulder" stays
    /// "Shoulder".
    /// </summary>
    public static string NormalizeAnchor(string? value)
    {
        var raw = (value ?? string.Empty).Trim();
        if (raw.Length == 0)
            return "Auto";

        if (Has(raw, ScopeFullScene, "FullScreen", "FullFrame", "WholeScene", ScopeWholeBody, "Subject", "Performer"))
            return ScopeWholeBody;

        if (Has(raw, "LeftHand", "LeftArm")) return "LeftHand";
        if (Has(raw, "RightHand", "RightArm")) return "RightHand";
        if (Has(raw, "Clap")) return "Clap";
        if (Has(raw, "Hand", "Arm", "Swipe")) return "Swipe";
        if (Has(raw, "LeftFoot")) return "LeftFoot";
        if (Has(raw, "RightFoot")) return "RightFoot";
        if (Has(raw, "Feet", "Foot", "Step", "Stomp", "Shuffle")) return "Feet";
        if (Has(raw, "Head", "Face")) return "Head";
        if (Has(raw, "Background", "SafeNegativeSpace")) return "Background";
        if (Has(raw, "Tap", "ManualTap")) return "Tap";
        if (Has(raw, "DrawArea", "ManualArea", "Area")) return "DrawArea";
        if (Has(raw, "Core", "Belly", "Hip", "Hips", "Torso", "Body")) return "Core";
        if (Has(raw, "Auto")) return "Auto";

        return raw;
    }

    /// <summary>
    /// Blank and unrecognized values both give Smart, so the result is always one of the four scope
    /// constants. Any text containing "Clip" counts as FullScene, and FullScene words are tested
    /// before WholeBody words.
    /// </summary>
    public static string NormalizeRenderScope(string? value)
    {
        var raw = (value ?? string.Empty).Trim();
        if (raw.Length == 0)
            return ScopeSmart;

        if (Has(raw, ScopeFullScene, "FullScreen", "FullFrame", "WholeScene", "FullClip", "WholeClip", "Clip"))
            return ScopeFullScene;

        if (Has(raw, ScopeWholeBody, "Subject", "Performer"))
            return ScopeWholeBody;

        if (Has(raw, ScopeLocal, "Region", "TargetOnly"))
            return ScopeLocal;

        if (Has(raw, ScopeSmart, "Auto"))
            return ScopeSmart;

        return ScopeSmart;
    }

    /// <summary>
    /// Blank or unknown text falls back to BeatAndMotion, so the result is always one of the three
    /// trigger constants.
    /// </summary>
    public static string NormalizeTriggerMode(string? value)
    {
        var raw = (value ?? string.Empty).Trim();

        if (raw.Equals(TriggerMotionEndPunch, StringComparison.OrdinalIgnoreCase) ||
            Has(raw, "EndPunch", "MotionEnd"))
            return TriggerMotionEndPunch;

        if (raw.Equals(TriggerPeakOnly, StringComparison.OrdinalIgnoreCase) ||
            Has(raw, TriggerPeakOnly, "MotionPeak"))
            return TriggerPeakOnly;

        return TriggerBeatAndMotion;
    }

    /// <summary>
    /// Only the first word is compared, after splitting on separators that include spaces and
    /// dropping a trailing period; "Strong punch" gives High. If that word is not a known label,
    /// whole reason strings such as "Boost; UserStrength=High." are still recognized. Anything
    /// else, including blank input, gives Mid.
    /// </summary>
    public static string NormalizeStrengthLabel(string? value)
    {
        var raw = (value ?? string.Empty).Trim();
        if (raw.Length == 0)
            return "Mid";

        var first = raw.Split(new[] { ';', ',', '\r', '\n', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?.Trim().TrimEnd('.') ?? string.Empty;

        if (first.Equals("Low", StringComparison.OrdinalIgnoreCase) ||
            first.Equals("Calm", StringComparison.OrdinalIgnoreCase) ||
            first.Equals("Clean", StringComparison.OrdinalIgnoreCase))
            return "Low";
        if (first.Equals("High", StringComparison.OrdinalIgnoreCase) ||
            first.Equals("Strong", StringComparison.OrdinalIgnoreCase) ||
            first.Equals("Hype", StringComparison.OrdinalIgnoreCase))
            return "High";
        if (first.Equals("Mid", StringComparison.OrdinalIgnoreCase) ||
            first.Equals("Medium", StringComparison.OrdinalIgnoreCase) ||
            first.Equals("Balanced", StringComparison.OrdinalIgnoreCase))
            return "Mid";

        // Support legacy/compact Reason text emitted by earlier UI glue.
        if (raw.Contains("UserStrength=High", StringComparison.OrdinalIgnoreCase)) return "High";
        if (raw.Contains("UserStrength=Low", StringComparison.OrdinalIgnoreCase)) return "Low";
        return "Mid";
    }

    /// <summary>
    /// Multiplier per label: Low 0.78, Mid 1.22, High 2.24. Any unrecognized label normalizes to
    /// Mid first.
    /// </summary>
    public static double StrengthValue(string? label) =>
        NormalizeStrengthLabel(label) switch
        {
            "Low" => 0.78,
            "High" => 2.24,
            _ => 1.22
        };

    /// <summary>
    /// Ordinal tier per label (0, 1 or 2), with the same fallback to Mid.
    /// </summary>
    public static double StrengthTier(string? label) =>
        NormalizeStrengthLabel(label) switch
        {
            "Low" => 0,
            "High" => 2,
            _ => 1
        };

    public static string ScopeFromBeatLabDurationMode(string? mode)
    {
        return NormalizeRenderScope(mode);
    }

    /// <summary>
    /// Returns the text after the first case-insensitive match of token, up to the next semicolon,
    /// comma, CR, LF or tab, trimmed and without a trailing period. It returns null if text or
    /// token is blank or the token is absent. Spaces do not end a value. "Boost; Cooldown=0.5."
    /// with "Cooldown=" gives "0.5", and because a comma ends the value, "Cooldown=0,5" gives "0".
    /// </summary>
    public static string? ExtractToken(string? text, string token)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(token))
            return null;
        var idx = text.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return null;
        var start = idx + token.Length;
        var end = text.IndexOfAny(new[] { ';', ',', '\r', '\n', '\t' }, start);
        if (end < 0) end = text.Length;
        return text[start..end].Trim().TrimEnd('.');
    }

    /// <summary>
    /// A parseable raw value wins and is clamped to 0..4. Otherwise a chip value above 0.05 is kept
    /// and clamped, so 0.05 or less counts as unset. Last comes a keyword lookup, in order, on the
    /// effect id and name joined by a space. "StepSlam" gets 0.62 because the impact keywords are
    /// tested first, and anything unmatched gets 0.52.
    /// </summary>
    private static double ResolveCooldownSeconds(string? raw, double current, string? effectId, string? name)
    {
        if (!string.IsNullOrWhiteSpace(raw) &&
            double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            return Math.Clamp(parsed, 0, 4);
        }

        if (current > 0.05)
            return Math.Clamp(current, 0, 4);

        var id = (effectId ?? string.Empty) + " " + (name ?? string.Empty);
        if (Has(id, "BodyBounce", "DropSlam", "Impact", "Slam")) return 0.62;
        if (Has(id, "Step", "Spark")) return 0.38;
        if (Has(id, "Trail", "Orbit", "Glow")) return 0.48;
        return 0.52;
    }

    private static string ResolveStrengthLabel(double intensity)
    {
        if (intensity >= 1.70) return "High";
        if (intensity <= 0.90) return "Low";
        return "Mid";
    }

    public static bool IsHighStrength(string? label) => NormalizeStrengthLabel(label).Equals("High", StringComparison.OrdinalIgnoreCase);
    public static bool IsLowStrength(string? label) => NormalizeStrengthLabel(label).Equals("Low", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank or unrecognized text returns the fallback instead of throwing.
    /// </summary>
    private static bool ResolveBool(string? value, bool fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;
        if (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("1", StringComparison.OrdinalIgnoreCase))
            return true;
        if (value.Equals("false", StringComparison.OrdinalIgnoreCase) || value.Equals("no", StringComparison.OrdinalIgnoreCase) || value.Equals("0", StringComparison.OrdinalIgnoreCase))
            return false;
        return fallback;
    }

    /// <summary>
    /// Splits on semicolons only. A segment with no '=', or one that starts with '=', becomes
    /// Summary if no Summary is set yet and is dropped otherwise. Keys are case-insensitive, and
    /// later duplicates overwrite earlier ones. Summary defaults to "Beat Lab Hero Effect", and
    /// UserPlaced is always set to true.
    /// </summary>
    private static Dictionary<string, string> ParseReason(string? reason)
    {
        var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var parts = (reason ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var rawPart in parts)
        {
            var part = rawPart.Trim().TrimEnd('.');
            var eq = part.IndexOf('=');
            if (eq <= 0)
            {
                if (!tokens.ContainsKey("Summary"))
                    tokens["Summary"] = part;
                continue;
            }

            tokens[part[..eq].Trim()] = part[(eq + 1)..].Trim();
        }

        if (!tokens.ContainsKey("Summary"))
            tokens["Summary"] = "Beat Lab Hero Effect";
        tokens["UserPlaced"] = "true";
        return tokens;
    }

    /// <summary>
    /// Emits Summary, then the fixed keys in their listed order, then every remaining key
    /// alphabetically, skipping blanks. The parts are joined by "; " and end with a period, for
    /// example "Beat Lab Hero Effect; Target=Head; AnchorTarget=Head; BoundPart=Head;
    /// RenderScope=Local; TriggerMode=PeakOnly; MotionRequired=false; Cooldown=0.5;
    /// UserPlaced=true; UserStrength=High.". ParseReason strips the trailing period, so it reads
    /// this text back into the same tokens.
    /// </summary>
    private static string FormatReason(Dictionary<string, string> tokens)
    {
        var ordered = new List<string>();

        if (tokens.TryGetValue("Summary", out var summary) && !string.IsNullOrWhiteSpace(summary))
            ordered.Add(summary.Trim().TrimEnd('.'));

        foreach (var key in new[] { "Target", "AnchorTarget", "BoundPart", "RenderScope", "TriggerMode", "MotionRequired", "Cooldown", "X", "Y", "UserPlaced", "UserDurationMode", "UserStrength" })
        {
            if (tokens.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                ordered.Add($"{key}={value.Trim().TrimEnd('.')}");
        }

        foreach (var kv in tokens.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (kv.Key.Equals("Summary", StringComparison.OrdinalIgnoreCase))
                continue;
            // Skips keys the fixed-order loop has already emitted.
            if (ordered.Any(x => x.StartsWith(kv.Key + "=", StringComparison.OrdinalIgnoreCase)))
                continue;
            if (!string.IsNullOrWhiteSpace(kv.Value))
                ordered.Add($"{kv.Key}={kv.Value.Trim().TrimEnd('.')}");
        }

        return string.Join("; ", ordered.Where(x => !string.IsNullOrWhiteSpace(x))) + ".";
    }

    /// <summary>
    /// Returns true when text contains any non-blank part, ignoring case. This substring test is
    /// why check order matters in the Normalize methods and in ResolveCooldownSeconds.
    /// </summary>
    private static bool Has(string text, params string[] parts)
    {
        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part))
                continue;
            if (text.Contains(part, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}

/*
 * Keeps hand-placed and variant AutoFX effect chips on a beat card's EffectChips list through
 * regeneration by marking them user-owned and merging them back in. Capture takes the protected
 * chips off a card and normalizes them. Restore and Merge drop any protected chips from a new
 * list, add back the captured ones not already present, and sort by time. ProtectBeatLabDraftStack
 * does the same marking in place on one list, and can also promote generated chips when the reason
 * names a variant handoff. Normalizing writes key=value tokens into Reason and an id prefix, which
 * the Is* checks read back, so a normalized chip is still recognized on later passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using Serilog;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicUserHeroEffectGuard
{
    /// <summary>
    /// A null card or null chip list gives an empty list. Every returned chip has gone through
    /// NormalizeProtected, so each has a placement id that Merge can match on.
    /// </summary>
    public static IReadOnlyList<BeatMusicEffectChip> Capture(BeatMusicCardData data)
    {
        return (data?.EffectChips ?? new List<BeatMusicEffectChip>())
            .Where(IsProtectedBeatLabStackFx)
            .Select(NormalizeProtected)
            .ToList();
    }

    public static void Restore(BeatMusicCardData data, IReadOnlyList<BeatMusicEffectChip> protectedUserEffects, string reason)
    {
        if (data is null) return;
        // Replaces the list with a new one rather than editing it, so any caller still holding the
        // old list keeps the old contents.
        data.EffectChips = Merge(data.EffectChips, protectedUserEffects, reason).ToList();
    }

    public static IReadOnlyList<BeatMusicEffectChip> Merge(IEnumerable<BeatMusicEffectChip>? generated, IReadOnlyList<BeatMusicEffectChip> protectedUserEffects, string reason)
    {
        // Protected chips in the generated list are removed first, so only the captured copies
        // come back and a regenerated protected chip cannot sit next to its captured original.
        var merged = (generated ?? Enumerable.Empty<BeatMusicEffectChip>())
            .Where(x => !IsProtectedBeatLabStackFx(x))
            .ToList();

        var preserved = 0;
        foreach (var userEffect in protectedUserEffects ?? Array.Empty<BeatMusicEffectChip>())
        {
            var normalized = Normalize(userEffect);
            // Normalized chips always carry a placement id, so this match is by id,
            // case-insensitive. It also skips a second captured chip with the same id as an
            // earlier one.
            if (!merged.Any(x => SameUserEffect(x, normalized)))
            {
                merged.Add(normalized);
                preserved++;
            }
        }
        if (preserved > 0)
            Log.Information("[BEAT_USER_HEROFX_PRESERVED] Count={Count} Reason={Reason}", preserved, reason ?? string.Empty);
        // At equal times, user-owned chips sort before generated ones because true sorts above
        // false when descending, and then names decide. Example: two chips at 1.5 s, one
        // user-owned, put the user-owned one first.
        return merged
            .OrderBy(x => x.TimeSeconds)
            .ThenByDescending(x => IsUserOwned(x))
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Normalizes first so the result is user-owned with a placement id. An existing
    /// UserPlacedAtUtc is kept, so marking a chip again does not move its placement time.
    /// </summary>
    public static BeatMusicEffectChip MarkUserOwned(BeatMusicEffectChip chip, string selectedVariant, string selectedPreviewPath)
    {
        var normalized = Normalize(chip);
        return normalized with
        {
            UserSourceVariant = selectedVariant ?? string.Empty,
            UserSourcePreviewPath = selectedPreviewPath ?? string.Empty,
            UserPlacedAtUtc = normalized.UserPlacedAtUtc ?? DateTime.UtcNow
        };
    }

    public static int ProtectBeatLabDraftStack(BeatMusicCardData? data, string reason)
    {
        // Returns 0 and leaves the list unchanged when the card, the list or its contents are
        // empty.
        if (data?.EffectChips is null || data.EffectChips.Count == 0) return 0;
        var importedGenerated = 0;
        var protectedCount = 0;
        var merged = new List<BeatMusicEffectChip>();
        // Decided once from the reason text, so one call either promotes every matching generated
        // chip or none of them.
        var promoteGeneratedAutoFx = ShouldPromoteGeneratedAutoFx(reason);
        foreach (var chip in data.EffectChips)
        {
            // Null and suppressed chips are skipped and so are absent from the list written back
            // below.
            if (chip is null || chip.EffectSuppressed) continue;
            var next = chip;
            if (IsVariantAutoFx(chip))
            {
                // A chip counts as newly imported only if it was not already user-owned with a
                // placement id. Reruns on an already protected stack therefore return 0 for those
                // chips.
                var alreadyEditable = IsUserOwned(chip) && !string.IsNullOrWhiteSpace(chip.UserPlacementId);
                next = NormalizeProtected(chip);
                protectedCount++;
                if (!alreadyEditable)
                    importedGenerated++;
            }
            else if (IsUserOwned(chip))
            {
                next = Normalize(AtomizeTargetContract(chip));
                protectedCount++;
            }
            else if (promoteGeneratedAutoFx && IsBeatLabGeneratedFxCandidate(chip))
            {
                next = NormalizeImportedGeneratedAutoFx(chip);
                protectedCount++;
                importedGenerated++;
            }
            // The first chip wins. Plain generated chips without placement ids are compared by
            // effect, region, a 20 ms time window and direction, so near-copies of them are also
            // collapsed here.
            if (!merged.Any(x => SameUserEffect(x, next)))
                merged.Add(next);
        }
        data.EffectChips = merged
            .OrderBy(x => x.TimeSeconds)
            .ThenByDescending(x => IsProtectedBeatLabStackFx(x))
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (importedGenerated > 0 || protectedCount > 0)
            Log.Information("[BEAT_LAB_DRAFT_STACK_TRUTH] Reason={Reason} ConvertedGenerated={Converted} Protected={Protected} Total={Total}",
                reason ?? string.Empty,
                importedGenerated,
                protectedCount,
                data.EffectChips.Count);
        // The return value counts only chips converted from generated to editable, not the total
        // that were protected.
        return importedGenerated;
    }

    /// <summary>
    /// Checks for substrings, case-insensitive. For example, a reason such as "VariantEntry:Open"
    /// turns promotion on.
    /// </summary>
    private static bool ShouldPromoteGeneratedAutoFx(string reason)
    {
        var text = reason ?? string.Empty;
        return text.Contains("VariantEntry", StringComparison.OrdinalIgnoreCase)
            || text.Contains("ExplicitAutoFxHandoff", StringComparison.OrdinalIgnoreCase)
            || text.Contains("SelectedVariantManifest", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for user-owned chips that carry no variant AutoFX markers.
    /// </summary>
    public static bool IsManualUserFx(BeatMusicEffectChip? chip)
    {
        return chip is not null && IsUserOwned(chip) && !IsVariantAutoFx(chip);
    }


    /// <summary>
    /// Editable covers both manual user chips and variant AutoFX chips, whether or not the latter
    /// are marked user-owned yet.
    /// </summary>
    public static bool IsEditableBeatLabFx(BeatMusicEffectChip? chip)
    {
        return IsManualUserFx(chip) || IsVariantAutoFx(chip);
    }

    /// <summary>
    /// User-owned and variant AutoFX chips are excluded, so a chip is promoted at most once. After
    /// that, its tokens and "autofx_" id make IsVariantAutoFx true.
    /// </summary>
    public static bool IsBeatLabGeneratedFxCandidate(BeatMusicEffectChip? chip)
    {
        if (chip is null || chip.EffectSuppressed || IsUserOwned(chip) || IsVariantAutoFx(chip)) return false;
        // Several fields are joined into one string, so a marker in any of them, including the
        // name, makes the chip a candidate.
        var text = $"{chip.EffectId} {chip.Name} {chip.MatchedBeatKind} {chip.Reason} {chip.EffectFitReason}";
        return text.Contains("VS|SD.Beat", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Beat FX Pack", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Hero Dance", StringComparison.OrdinalIgnoreCase)
            || text.Contains("DanceBodyBounce", StringComparison.OrdinalIgnoreCase)
            || text.Contains("DanceCoreOrbit", StringComparison.OrdinalIgnoreCase)
            || text.Contains("HeroFX", StringComparison.OrdinalIgnoreCase)
            || text.Contains("BeatLab", StringComparison.OrdinalIgnoreCase);
    }

    public static BeatMusicEffectChip NormalizeImportedGeneratedAutoFx(BeatMusicEffectChip chip)
    {
        // DanceTargetRegion takes precedence over MatchedRole, and MatchedRole over
        // BeatLabAnchorTarget. The first non-blank value decides.
        var target = NormalizeTarget(chip.DanceTargetRegion, chip.MatchedRole, chip.BeatLabAnchorTarget);
        // The hash covers the Reason as it was before the tokens below are added. An id that is
        // already set is kept, so later normalizing passes do not rename the chip.
        var placementId = string.IsNullOrWhiteSpace(chip.UserPlacementId)
            ? "autofx_" + StableHash($"{chip.EffectId}|{chip.Name}|{chip.TimeSeconds:0.000}|{chip.DurationSeconds:0.000}|{target}|{chip.DanceDirectionX:0.000}|{chip.DanceDirectionY:0.000}|{chip.Reason}").ToString("x8")
            : chip.UserPlacementId;
        var reason = EnsureToken(chip.Reason, "Origin", "VariantAutoFx");
        reason = EnsureToken(reason, "ImportedForBeatLab", "true");
        reason = EnsureToken(reason, "Removable", "true");
        reason = EnsureToken(reason, "Target", target);
        reason = EnsureToken(reason, "AnchorTarget", target);
        reason = EnsureToken(reason, "BoundPart", NormalizeBoundPart(target));
        reason = EnsureToken(reason, "UserPlaced", "true");
        // Unlike NormalizeProtected, this also fills UserSourceVariant and uses its own default
        // fit text. The target and token handling is the same.
        return chip with
        {
            IsUserOwned = true,
            UserLocked = true,
            UserPlacementId = placementId,
            UserSourceVariant = string.IsNullOrWhiteSpace(chip.UserSourceVariant) ? "VariantAutoFx" : chip.UserSourceVariant,
            MatchedBeatKind = string.IsNullOrWhiteSpace(chip.MatchedBeatKind) ? "Beat Lab AutoFX" : chip.MatchedBeatKind,
            MatchedRole = target,
            DanceTargetRegion = target,
            BeatLabAnchorTarget = string.IsNullOrWhiteSpace(chip.BeatLabAnchorTarget) ? target : chip.BeatLabAnchorTarget,
            EffectFitReason = string.IsNullOrWhiteSpace(chip.EffectFitReason)
                ? "Generated 4-Variant AutoFX promoted to editable Beat Lab stack layer."
                : chip.EffectFitReason,
            Reason = reason
        };
    }

    public static bool IsVariantAutoFx(BeatMusicEffectChip? chip)
    {
        if (chip is null) return false;
        // Placement id and source variant are part of the searched text, so the "autofx_" ids and
        // the "VariantAutoFx" source set by the normalizers keep the chip recognized.
        var text = $"{chip.MatchedBeatKind} {chip.Reason} {chip.EffectFitReason} {chip.UserPlacementId} {chip.UserSourceVariant}";
        return text.Contains("Origin=VariantAutoFx", StringComparison.OrdinalIgnoreCase)
            || text.Contains("VariantAutoFx", StringComparison.OrdinalIgnoreCase)
            || text.Contains("ImportedForBeatLab=true", StringComparison.OrdinalIgnoreCase)
            || text.Contains("AutoFxManifest=true", StringComparison.OrdinalIgnoreCase)
            || text.Contains("LookDeckReadableFx", StringComparison.OrdinalIgnoreCase)
            || text.Contains("LookDeckReadablePreview", StringComparison.OrdinalIgnoreCase)
            || text.Contains("RemovableInBeatLab=true", StringComparison.OrdinalIgnoreCase)
            || (chip.UserPlacementId ?? string.Empty).StartsWith("autofx_", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsProtectedBeatLabStackFx(BeatMusicEffectChip? chip)
    {
        // Protected has the same meaning as editable: a manual user chip or a variant AutoFX chip.
        return IsEditableBeatLabFx(chip);
    }

    public static BeatMusicEffectChip NormalizeProtected(BeatMusicEffectChip chip)
    {
        // Non-AutoFX chips get the plain user normalization, with a "userfx_" id.
        if (!IsVariantAutoFx(chip)) return Normalize(chip);
        var target = NormalizeTarget(chip.DanceTargetRegion, chip.MatchedRole, chip.BeatLabAnchorTarget);
        var placementId = string.IsNullOrWhiteSpace(chip.UserPlacementId)
            ? "autofx_" + StableHash($"{chip.EffectId}|{chip.Name}|{chip.TimeSeconds:0.000}|{chip.DurationSeconds:0.000}|{target}|{chip.DanceDirectionX:0.000}|{chip.DanceDirectionY:0.000}|{chip.Reason}").ToString("x8")
            : chip.UserPlacementId;
        // An existing fit reason is kept. Only a blank one gets the handoff text.
        var fitReason = string.IsNullOrWhiteSpace(chip.EffectFitReason) ? "Variant AutoFX handoff · protected editable Beat Lab layer." : chip.EffectFitReason;
        var reason = EnsureToken(chip.Reason, "Origin", "VariantAutoFx");
        reason = EnsureToken(reason, "ImportedForBeatLab", "true");
        reason = EnsureToken(reason, "Removable", "true");
        reason = EnsureToken(reason, "Target", target);
        reason = EnsureToken(reason, "AnchorTarget", target);
        reason = EnsureToken(reason, "BoundPart", NormalizeBoundPart(target));
        reason = EnsureToken(reason, "UserPlaced", "true");
        return chip with
        {
            IsUserOwned = true,
            UserLocked = true,
            UserPlacementId = placementId,
            MatchedBeatKind = string.IsNullOrWhiteSpace(chip.MatchedBeatKind) ? "Beat Lab AutoFX" : chip.MatchedBeatKind,
            MatchedRole = target,
            DanceTargetRegion = target,
            BeatLabAnchorTarget = string.IsNullOrWhiteSpace(chip.BeatLabAnchorTarget) ? target : chip.BeatLabAnchorTarget,
            Reason = reason,
            EffectFitReason = fitReason
        };
    }

    /// <summary>
    /// Any one of these is enough: either flag, the "Beat Lab Hero" kind, or a UserPlaced=true
    /// token. Normalize sets both flags and that token, so its output always passes.
    /// </summary>
    public static bool IsUserOwned(BeatMusicEffectChip? chip)
    {
        if (chip is null) return false;
        if (chip.IsUserOwned || chip.UserLocked) return true;
        if (string.Equals(chip.MatchedBeatKind, "Beat Lab Hero", StringComparison.OrdinalIgnoreCase)) return true;
        return (chip.Reason ?? string.Empty).Contains("UserPlaced=true", StringComparison.OrdinalIgnoreCase);
    }

    public static BeatMusicEffectChip Normalize(BeatMusicEffectChip chip)
    {
        // Atomizes before building the id, so BuildPlacementId hashes the canonical
        // DanceTargetRegion rather than the raw one.
        var semanticChip = AtomizeTargetContract(chip);
        var placementId = string.IsNullOrWhiteSpace(semanticChip.UserPlacementId) ? BuildPlacementId(semanticChip) : semanticChip.UserPlacementId;
        var target = NormalizeTarget(semanticChip.DanceTargetRegion, semanticChip.MatchedRole, semanticChip.BeatLabAnchorTarget);
        var reason = EnsureUserPlacedReason(semanticChip.Reason);
        reason = EnsureToken(reason, "Target", target);
        reason = EnsureToken(reason, "AnchorTarget", target);
        reason = EnsureToken(reason, "BoundPart", NormalizeBoundPart(target));
        return semanticChip with
        {
            IsUserOwned = true,
            UserLocked = true,
            UserPlacementId = placementId,
            MatchedBeatKind = string.IsNullOrWhiteSpace(semanticChip.MatchedBeatKind) ? "Beat Lab Hero" : semanticChip.MatchedBeatKind,
            MatchedRole = target,
            DanceTargetRegion = target,
            BeatLabAnchorTarget = string.IsNullOrWhiteSpace(semanticChip.BeatLabAnchorTarget) ? target : semanticChip.BeatLabAnchorTarget,
            EffectFitReason = string.IsNullOrWhiteSpace(semanticChip.EffectFitReason) ? "User-selected Beat Lab Hero Effect" : semanticChip.EffectFitReason,
            Reason = reason
        };
    }

    private static string EnsureUserPlacedReason(string? reason)
    {
        // Example: a blank reason becomes "Beat Lab Hero Effect; UserPlaced=true.". EnsureToken
        // later rewrites it into "; "-joined tokens ending in ";".
        var text = string.IsNullOrWhiteSpace(reason) ? "Beat Lab Hero Effect." : reason.Trim();
        return text.Contains("UserPlaced=true", StringComparison.OrdinalIgnoreCase)
            ? text
            : text.TrimEnd('.') + "; UserPlaced=true.";
    }

    /// <summary>
    /// Placement ids take precedence. If either side has one, both must match, so a chip with an id
    /// never matches a chip without one.
    /// </summary>
    private static bool SameUserEffect(BeatMusicEffectChip left, BeatMusicEffectChip right)
    {
        var leftId = left.UserPlacementId ?? string.Empty;
        var rightId = right.UserPlacementId ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(leftId) || !string.IsNullOrWhiteSpace(rightId))
            return string.Equals(leftId, rightId, StringComparison.OrdinalIgnoreCase);
        // The fallback needs the same effect and region, times within 0.020 s and both direction
        // parts within 0.02. Example: 2.000 s and 2.015 s match, but 2.000 s and 2.025 s do not.
        return string.Equals(left.EffectId, right.EffectId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.DanceTargetRegion, right.DanceTargetRegion, StringComparison.OrdinalIgnoreCase)
            && Math.Abs(left.TimeSeconds - right.TimeSeconds) < 0.020
            && Math.Abs(left.DanceDirectionX - right.DanceDirectionX) < 0.02
            && Math.Abs(left.DanceDirectionY - right.DanceDirectionY) < 0.02;
    }

    /// <summary>
    /// All three target fields and the tokens end up on one canonical target, except that a
    /// non-blank BeatLabAnchorTarget keeps its raw value in the field while its token holds the
    /// canonical one.
    /// </summary>
    public static BeatMusicEffectChip AtomizeTargetContract(BeatMusicEffectChip chip)
    {
        var target = NormalizeTarget(chip.DanceTargetRegion, chip.MatchedRole, chip.BeatLabAnchorTarget);
        var reason = EnsureToken(chip.Reason, "Target", target);
        reason = EnsureToken(reason, "AnchorTarget", target);
        reason = EnsureToken(reason, "BoundPart", NormalizeBoundPart(target));
        return chip with
        {
            MatchedRole = target,
            DanceTargetRegion = target,
            BeatLabAnchorTarget = string.IsNullOrWhiteSpace(chip.BeatLabAnchorTarget) ? target : chip.BeatLabAnchorTarget,
            Reason = reason
        };
    }

    /// <summary>
    /// Only the first non-blank value is looked at. If it matches no rule, it is returned trimmed
    /// as it is, and "Core" is returned only when every value is blank.
    /// </summary>
    private static string NormalizeTarget(params string?[] values)
    {
        foreach (var raw in values)
        {
            var value = (raw ?? string.Empty).Trim();
            if (value.Length == 0) continue;
            // Atom-aware: do not collapse head/hand/foot targets into Core.
            if (Has(value, "FullScene", "FullScreen", "WholeBody", "Subject", "Performer")) return "WholeBody";
            if (Has(value, "LeftHand", "LeftArm")) return "LeftHand";
            if (Has(value, "RightHand", "RightArm")) return "RightHand";
            if (Has(value, "LeftFoot")) return "LeftFoot";
            if (Has(value, "RightFoot")) return "RightFoot";
            if (Has(value, "Feet", "Foot", "Step", "Stomp", "Shuffle")) return "Feet";
            if (Has(value, "Head", "Face")) return "Head";
            if (Has(value, "Core", "Belly", "Hip", "Hips", "Torso", "Body")) return "Core";
            if (Has(value, "Background")) return "Background";
            if (Has(value, "Tap")) return "Tap";
            if (Has(value, "DrawArea", "Area")) return "DrawArea";
            if (Has(value, "Hand", "Arm", "Swipe")) return "Swipe";
            return value;
        }

        return "Core";
    }

    /// <summary>
    /// Returns the same canonical value as NormalizeTarget for this one value.
    /// </summary>
    private static string NormalizeBoundPart(string? value)
    {
        var target = NormalizeTarget(value);
        if (target.Equals("Tap", StringComparison.OrdinalIgnoreCase)
            || target.Equals("DrawArea", StringComparison.OrdinalIgnoreCase))
            return target;
        return target;
    }

    /// <summary>
    /// Example: ("Hit.; target=Core", "Target", "Head") gives "Hit; Target=Head;". Every token
    /// starting with key= is replaced, and trailing periods are stripped from each token.
    /// </summary>
    private static string EnsureToken(string? reason, string key, string value)
    {
        var text = (reason ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text)) return key + "=" + value + ";";
        var tokens = text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var prefix = key + "=";
        var replaced = false;
        for (var i = 0; i < tokens.Count; i++)
        {
            // StartsWith on "key=" means key "Target" does not rewrite an "AnchorTarget=" token.
            if (tokens[i].StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                tokens[i] = prefix + value;
                replaced = true;
            }
        }
        // The token is added only when the key is missing, so calling this again with the same key
        // and value leaves the text unchanged.
        if (!replaced) tokens.Add(prefix + value);
        return string.Join("; ", tokens.Select(x => x.Trim().TrimEnd('.')).Where(x => x.Length > 0)) + ";";
    }

    private static bool Has(string text, params string[] parts)
        => parts.Any(part => !string.IsNullOrWhiteSpace(part) && text.Contains(part, StringComparison.OrdinalIgnoreCase));

    private static string BuildPlacementId(BeatMusicEffectChip chip)
    {
        // Time, duration and direction are fixed to three decimals, so values that differ only
        // beyond that give the same id.
        var raw = $"{chip.EffectId}|{chip.TimeSeconds:0.000}|{chip.DurationSeconds:0.000}|{chip.DanceTargetRegion}|{chip.DanceDirectionX:0.000}|{chip.DanceDirectionY:0.000}|{chip.Name}";
        return "userfx_" + StableHash(raw).ToString("x8");
    }

    /// <summary>
    /// FNV-1a over the UTF-16 characters, so the result is the same on every run, unlike
    /// string.GetHashCode.
    /// </summary>
    private static int StableHash(string value)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (var ch in value ?? string.Empty)
                hash = (hash ^ ch) * 16777619;
            // Masking off the sign bit keeps the value non-negative, so "x8" formats it as at most
            // eight hex digits, zero-padded.
            return (int)(hash & int.MaxValue);
        }
    }
}

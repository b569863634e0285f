/*
 * Turns the user-placed hero effect chips in Data.EffectChips into an on-screen control layer, and
 * lets the user delete, replace, re-strength or re-target them. RefreshBeatLabControlLayer filters
 * the chips to user hero chips and may write repaired targets back into the list. It then groups
 * the chips into stacks by target and rounded position and fills BeatLabAppliedHeroEffects, from
 * which the preview markers are derived. Each edit method finds chips by placement key, rewrites
 * them in place, marks the draft as changed, sets the summary texts, notifies bindings, and ends
 * by calling RefreshBeatLabControlLayer so the visible layer matches the edited list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using RalmeDor.App.Features.BeatMusic.BeatFxPro;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

public sealed partial class BeatMusicCardViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Rebuilds the layer from scratch on each call. It is not read-only: a chip whose target the
    /// guard repairs is replaced inside Data.EffectChips before its row is built.
    /// </summary>
    public void RefreshBeatLabControlLayer()
    {
        Data.EnsureBeatLabHeroEffectDefaults();
        // A null list becomes empty here so the loop below can index it.
        Data.EffectChips ??= new List<BeatMusicEffectChip>();
        BeatMusicUserHeroEffectGuard.ProtectBeatLabDraftStack(Data, nameof(RefreshBeatLabControlLayer));
        // Cleared first so repeated refreshes do not pile up duplicate entries.
        BeatLabAppliedHeroEffects.Clear();

        var rows = new List<BeatLabControlRow>();
        for (var index = 0; index < Data.EffectChips.Count; index++)
        {
            var rawChip = Data.EffectChips[index];
            // Chips that fail IsUserHeroChip never appear in the layer or the markers.
            if (!IsUserHeroChip(rawChip))
                continue;

            // Variant auto-FX chips are read through their protected normalization; that copy is
            // stored back only if a repair happens below.
            var chip = BeatMusicUserHeroEffectGuard.IsVariantAutoFx(rawChip)
                ? BeatMusicUserHeroEffectGuard.NormalizeProtected(rawChip)
                : rawChip;
            var contract = BeatLabEffectIntentContractResolver.Resolve(chip, Data.BeatLabHeroEffectDurationMode);
            // Canonicalizes the contract's anchor, so aliases such as "Face" become "Head" and any
            // unknown value becomes "Auto".
            var requestedTarget = NormalizeTargetId(contract.AnchorTarget);
            var appliedTarget = requestedTarget;
            // A repair counts only when the guard succeeds and returns a target that differs
            // ignoring case; otherwise the row keeps the requested target.
            if (BeatLabTargetIntentGuard.TryRepairCommittedTarget(chip.Name, chip.EffectId, requestedTarget, out var repairedTarget, out var repairReason)
                && !string.Equals(repairedTarget, requestedTarget, StringComparison.OrdinalIgnoreCase))
            {
                appliedTarget = repairedTarget;
                // The point is resolved at the chip's own time, not the live preview time, so the
                // stored direction matches the moment the effect fires.
                var (pointX, pointY) = ResolveTargetPointAt(appliedTarget, chip.TimeSeconds);
                var repairedContract = contract with { AnchorTarget = appliedTarget };
                var repaired = BeatLabEffectIntentContractResolver.ApplyToChip(chip, repairedContract) with
                {
                    DanceDirectionX = Clamp01(pointX),
                    DanceDirectionY = Clamp01(pointY),
                    EffectFitReason = "UI target intent repair: " + repairReason,
                    UserSourceVariant = Data.SelectedVariant,
                    UserSourcePreviewPath = Data.LastPreviewPath
                };
                // The repaired chip keeps the same normalization path as its source: protected for
                // variant auto-FX, plain for the rest.
                Data.EffectChips[index] = BeatMusicUserHeroEffectGuard.IsVariantAutoFx(chip)
                    ? BeatMusicUserHeroEffectGuard.NormalizeProtected(repaired)
                    : BeatMusicUserHeroEffectGuard.Normalize(repaired);
                // Re-read from the list so the row and its placement key use the stored,
                // normalized chip, whose direction has just changed.
                chip = Data.EffectChips[index];
                Serilog.Log.Information(
                    "[BEAT_LAB_TARGET_INTENT_REPAIRED] PlacementId={PlacementId} Effect={Effect} Requested={Requested} Applied={Applied} Reason={Reason}",
                    BuildPlacementKey(chip), chip.EffectId, requestedTarget, appliedTarget, repairReason);
            }

            // TargetId records the target actually applied, which can differ from the contract's
            // anchor after a repair.
            rows.Add(new BeatLabControlRow
            {
                Chip = chip,
                PlacementId = BuildPlacementKey(chip),
                TargetId = appliedTarget,
                StrengthLabel = BeatLabEffectIntentContractResolver.NormalizeStrengthLabel(contract.UserStrengthLabel),
                TargetX = Clamp01(chip.DanceDirectionX),
                TargetY = Clamp01(chip.DanceDirectionY),
                OriginLabel = ResolveFxOriginLabel(chip),
                IsVariantAutoFx = IsVariantAutoFxChip(chip)
            });
        }

        // Rows are sorted by time, then case-insensitively by name, before grouping. GroupBy keeps
        // that order inside each group, so the stack index follows playback order. Chips on the
        // same target whose X and Y round to the same two decimals share a stack at any time. For
        // example, Head at (0.503, 0.30) and Head at (0.498, 0.30) both give "Head|0.50|0.30".
        foreach (var group in rows
                     .OrderBy(x => x.Chip.TimeSeconds)
                     .ThenBy(x => x.Chip.Name, StringComparer.OrdinalIgnoreCase)
                     .GroupBy(BuildStackGroupKey))
        {
            var stack = group.ToList();
            var stackCount = Math.Max(1, stack.Count);
            for (var stackIndex = 0; stackIndex < stack.Count; stackIndex++)
            {
                var row = stack[stackIndex];
                // StackIndex is 1-based. A blank accent falls back to a fixed cyan hex.
                BeatLabAppliedHeroEffects.Add(new BeatLabAppliedHeroEffectItem
                {
                    PlacementId = row.PlacementId,
                    EffectName = row.Chip.Name,
                    EffectId = row.Chip.EffectId,
                    TargetId = row.TargetId,
                    TargetLabel = ResolveTargetLabel(row.TargetId),
                    AccentHex = string.IsNullOrWhiteSpace(row.Chip.AccentHex) ? "#8CF6FF" : row.Chip.AccentHex,
                    TimeSeconds = row.Chip.TimeSeconds,
                    Intensity = row.Chip.Intensity,
                    UserStrengthLabel = row.StrengthLabel,
                    TargetX = row.TargetX,
                    TargetY = row.TargetY,
                    StackIndex = stackIndex + 1,
                    StackCount = stackCount,
                    OriginLabel = row.OriginLabel,
                    IsVariantAutoFx = row.IsVariantAutoFx
                });
            }
        }

        // Markers are rebuilt from the freshly filled applied list, so this order must hold, and
        // notifications go out only once both collections are complete.
        SyncBeatLabSelectedFxAfterRefresh();
        RebuildBeatLabPreviewMarkers();
        NotifyBeatLabControlLayerChanged();
    }

    /// <summary>
    /// Removes every chip that shares the placement key, which covers stacked copies. It returns
    /// false without side effects beyond the guard call when nothing matches.
    /// </summary>
    public bool DeleteBeatLabHeroEffect(string placementId)
    {
        Data.EffectChips ??= new List<BeatMusicEffectChip>();
        BeatMusicUserHeroEffectGuard.ProtectBeatLabDraftStack(Data, nameof(DeleteBeatLabHeroEffect));
        // Descending order lets RemoveAt run without shifting indices still to be removed. For
        // example, [2, 5] removes 5, then 2.
        var indices = FindUserHeroIndices(placementId).OrderByDescending(x => x).ToList();
        if (indices.Count == 0)
            return false;

        // Both the name and the auto-FX check are read before removal, since those chips are gone
        // afterwards.
        var effectName = Data.EffectChips[indices[0]].Name;
        var removedVariantAutoFx = indices.Any(index => BeatMusicUserHeroEffectGuard.IsVariantAutoFx(Data.EffectChips[index]));
        foreach (var index in indices)
            Data.EffectChips.RemoveAt(index);

        // Fires only when this delete removed the last variant auto-FX chip in the whole list. The
        // flags then record that the user cleared them and that none are expected.
        if (removedVariantAutoFx && !Data.EffectChips.Any(BeatMusicUserHeroEffectGuard.IsVariantAutoFx))
        {
            Data.BeatLabSelectedVariantAutoFxUserCleared = true;
            Data.BeatLabSelectedVariantAutoFxExpected = false;
            Data.BeatLabSelectedVariantAutoFxExpectedCount = 0;
            Serilog.Log.Information("[BEAT_LAB_AUTOFX_USER_CLEARED] PlacementId={PlacementId} Reason=AllVariantAutoFxRemovedByUser", placementId);
        }

        MarkBeatLabDraftChanged("Beat Lab mix changed after removing an FX. Rebuild preview before judging it.");
        Data.LastPreparedHandoffSummary = "Beat Lab Hero Effect removed. Render package will be rebuilt.";
        // The summary changes wording for one chip versus several stacked copies.
        Data.LastBeatLabHeroEffectSummary = indices.Count == 1
            ? "Removed " + effectName + "."
            : $"Removed {indices.Count} stacked copies of {effectName}.";
        Data.LastQuickFix = Data.LastBeatLabHeroEffectSummary;
        NotifyAll();
        NotifyFixDeckChanged();
        // Refresh runs last so the layer reflects the already-shortened list.
        RefreshBeatLabControlLayer();
        return true;
    }

    /// <summary>
    /// Unlike the other edits, only the first chip with the key is replaced. The new effect is the
    /// option matching the selected id, else the first option. With no options it returns false and
    /// the chip is untouched.
    /// </summary>
    public bool ReplaceBeatLabHeroEffect(string placementId)
    {
        InitializeBeatLabHeroEffects();
        Data.EffectChips ??= new List<BeatMusicEffectChip>();
        BeatMusicUserHeroEffectGuard.ProtectBeatLabDraftStack(Data, nameof(ReplaceBeatLabHeroEffect));
        var index = FindUserHeroIndex(placementId);
        if (index < 0)
            return false;

        var chip = Data.EffectChips[index];
        var option = BeatLabHeroEffects.FirstOrDefault(x => x.EffectId == Data.SelectedBeatLabHeroEffectId)
                     ?? BeatLabHeroEffects.FirstOrDefault();
        if (option == null)
            return false;

        // The contract comes from the old chip, so the target, scope, trigger, motion, cooldown
        // and strength carry over to the new effect.
        var contract = BeatLabEffectIntentContractResolver.Resolve(chip, Data.BeatLabHeroEffectDurationMode);
        var target = NormalizeTargetId(contract.AnchorTarget);
        var strength = contract.UserStrengthLabel;
        // Invariant culture keeps X and Y as dot-decimal with three places. The "UserPlaced=true"
        // marker is also one of the signals IsUserHeroChip accepts.
        var reason = BeatLabEffectIntentContractResolver.ApplyToReason(
            string.Format(
                CultureInfo.InvariantCulture,
                "Beat Lab Hero Effect replaced; Target={0}; X={1:0.000}; Y={2:0.000}; UserPlaced=true.",
                target,
                Clamp01(chip.DanceDirectionX),
                Clamp01(chip.DanceDirectionY)),
            target,
            contract.RenderScope,
            contract.TriggerMode,
            contract.MotionRequired,
            contract.CooldownSeconds,
            strength);

        // Intensity is re-derived from the carried strength label. The chip is marked user-owned
        // and locked with the "Beat Lab Hero" kind. An existing placement id is kept so UI handles
        // still point at this chip; otherwise the first 12 hex digits of a new Guid are used.
        var replaced = chip with
        {
            Name = option.EffectChipName,
            EffectId = ResolveEffectId(option.EffectChipName),
            DurationSeconds = option.DurationSeconds,
            Intensity = ResolveBeatLabStrengthValue(strength),
            AccentHex = option.AccentHex,
            MatchedBeatKind = "Beat Lab Hero",
            MatchedRole = target,
            Reason = reason,
            BeatLabAnchorTarget = target,
            BeatLabRenderScope = contract.RenderScope,
            BeatLabTriggerMode = contract.TriggerMode,
            BeatLabMotionRequired = contract.MotionRequired,
            BeatLabCooldownSeconds = contract.CooldownSeconds,
            EffectFitFamily = ResolveEffectFamily(option.EffectChipName),
            EffectFitReason = "User-replaced Beat Lab Hero Effect",
            DanceTargetRegion = target,
            IsUserOwned = true,
            UserLocked = true,
            UserPlacementId = string.IsNullOrWhiteSpace(chip.UserPlacementId)
                ? Guid.NewGuid().ToString("N").Substring(0, 12)
                : chip.UserPlacementId,
            UserSourceVariant = Data.SelectedVariant,
            UserSourcePreviewPath = Data.LastPreviewPath,
            UserPlacedAtUtc = DateTime.UtcNow
        };
        Data.EffectChips[index] = replaced;

        MarkBeatLabDraftChanged("Beat Lab mix changed after replacing an FX. Rebuild preview before judging it.");
        Data.LastPreparedHandoffSummary = "Beat Lab Hero Effect replaced. Render package will be rebuilt.";
        Data.LastBeatLabHeroEffectSummary = $"Replaced with {option.Label} on {ResolveTargetLabel(target)} · {strength}.";
        Data.LastQuickFix = Data.LastBeatLabHeroEffectSummary;
        NotifyAll();
        NotifyFixDeckChanged();
        RefreshBeatLabControlLayer();
        return true;
    }

    /// <summary>
    /// Applies one normalized strength to every chip with the placement key, so all stacked copies
    /// change together.
    /// </summary>
    public bool SetBeatLabHeroEffectStrength(string placementId, string strength)
    {
        Data.EffectChips ??= new List<BeatMusicEffectChip>();
        BeatMusicUserHeroEffectGuard.ProtectBeatLabDraftStack(Data, nameof(SetBeatLabHeroEffectStrength));
        var indices = FindUserHeroIndices(placementId).ToList();
        if (indices.Count == 0)
            return false;

        var label = BeatLabEffectIntentContractResolver.NormalizeStrengthLabel(strength);
        var value = BeatLabEffectIntentContractResolver.StrengthValue(label);
        var tier = BeatLabEffectIntentContractResolver.StrengthTier(label);
        var effectName = Data.EffectChips[indices[0]].Name;
        foreach (var index in indices)
        {
            var chip = Data.EffectChips[index];
            // The label is put into the contract before ApplyToChip so the chip's contract fields
            // and Intensity agree.
            var contract = BeatLabEffectIntentContractResolver.Resolve(chip, Data.BeatLabHeroEffectDurationMode) with { UserStrengthLabel = label };
            Data.EffectChips[index] = BeatLabEffectIntentContractResolver.ApplyToChip(chip, contract) with
            {
                Intensity = value,
                MatchConfidence = Math.Max(chip.MatchConfidence, 0.95),
                EffectFitScore = Math.Max(chip.EffectFitScore, 1d),
                EffectSceneSupportScore = Math.Max(chip.EffectSceneSupportScore, 1d),
                EffectFitReason = "User strength: " + label,
                UserPlacementId = string.IsNullOrWhiteSpace(chip.UserPlacementId)
                    ? Guid.NewGuid().ToString("N").Substring(0, 12)
                    : chip.UserPlacementId,
                UserSourceVariant = Data.SelectedVariant,
                UserSourcePreviewPath = Data.LastPreviewPath
            };
        }

        // The log keeps the raw requested text next to the normalized label, so mismatched input
        // can be seen.
        RuntimeLog.Information(
            "[BEAT_LAB_HERO_STRENGTH_SELECTED] PlacementId={PlacementId} Requested={Requested} Applied={Applied} Value={Value:F3} Tier={Tier:F1} Affected={Affected}",
            placementId, strength, label, value, tier, indices.Count);
        MarkBeatLabDraftChanged("Beat Lab mix changed after strength edit. Rebuild preview before judging it.");
        Data.LastPreparedHandoffSummary = "Beat Lab Hero Effect strength changed. Render package will be rebuilt.";
        Data.LastBeatLabHeroEffectSummary = indices.Count == 1
            ? effectName + " strength set to " + label + "."
            : $"{indices.Count} stacked FX set to {label}.";
        Data.LastQuickFix = Data.LastBeatLabHeroEffectSummary;
        NotifyAll();
        NotifyFixDeckChanged();
        RefreshBeatLabControlLayer();
        return true;
    }

    /// <summary>
    /// Convenience overload for callers that do not show the result message.
    /// </summary>
    public bool MoveBeatLabHeroEffectTarget(string placementId, string targetId)
        => MoveBeatLabHeroEffectTarget(placementId, targetId, out _);

    /// <summary>
    /// The message is set on every path: a prompt when nothing is selected, the block reason when
    /// the target is refused, and the summary on success.
    /// </summary>
    public bool MoveBeatLabHeroEffectTarget(string placementId, string targetId, out string message)
    {
        message = string.Empty;
        Data.EffectChips ??= new List<BeatMusicEffectChip>();
        BeatMusicUserHeroEffectGuard.ProtectBeatLabDraftStack(Data, nameof(MoveBeatLabHeroEffectTarget));
        var indices = FindUserHeroIndices(placementId).ToList();
        if (indices.Count == 0)
        {
            message = "Select an active FX bubble first.";
            return false;
        }

        // The input is first mapped to a canonical id, then passed through the resolver's anchor
        // normalization.
        var requested = BeatLabEffectIntentContractResolver.NormalizeAnchor(NormalizeTargetId(targetId));
        var first = Data.EffectChips[indices[0]];
        // Only the first chip is checked against the guard. The target it returns, which may
        // differ from the request, is used for every stacked copy.
        if (!BeatLabTargetIntentGuard.TryAcceptExplicitTarget(first.Name, first.EffectId, requested, out var target, out var blockReason))
        {
            message = $"{first.Name} cannot use {ResolveTargetLabel(requested)}. {blockReason}";
            RuntimeLog.Information(
                "[BEAT_LAB_TARGET_INTENT_BLOCKED] PlacementId={PlacementId} Effect={Effect} Requested={Requested} Reason={Reason}",
                placementId, first.EffectId, requested, blockReason);
            return false;
        }

        var timeSeconds = first.TimeSeconds;
        // One point, taken at the first chip's time, is shared by all copies so they stay in a
        // single stack after the move.
        var (pointX, pointY) = ResolveTargetPointAt(target, timeSeconds);
        var effectName = first.Name;
        foreach (var index in indices)
        {
            var chip = Data.EffectChips[index];
            var contract = BeatLabEffectIntentContractResolver.Resolve(chip, Data.BeatLabHeroEffectDurationMode) with { AnchorTarget = target };
            var moved = BeatLabEffectIntentContractResolver.ApplyToChip(chip, contract) with
            {
                DanceDirectionX = Clamp01(pointX),
                DanceDirectionY = Clamp01(pointY),
                UserPlacementId = string.IsNullOrWhiteSpace(chip.UserPlacementId)
                    ? Guid.NewGuid().ToString("N").Substring(0, 12)
                    : chip.UserPlacementId,
                UserSourceVariant = Data.SelectedVariant,
                UserSourcePreviewPath = Data.LastPreviewPath,
                EffectFitReason = "Beat Lab target explicitly moved to " + target,
                UserPlacedAtUtc = chip.UserPlacedAtUtc ?? DateTime.UtcNow
            };
            Data.EffectChips[index] = BeatMusicUserHeroEffectGuard.IsVariantAutoFx(chip)
                ? BeatMusicUserHeroEffectGuard.NormalizeProtected(moved)
                : BeatMusicUserHeroEffectGuard.Normalize(moved);
        }

        RuntimeLog.Information(
            "[BEAT_LAB_HERO_TARGET_MOVED] PlacementId={PlacementId} Requested={Requested} Target={Target} X={X:F3} Y={Y:F3} Affected={Affected} Mode=ExplicitCtrl",
            placementId, requested, target, pointX, pointY, indices.Count);
        // Unlike the other edits, this asks for Show Mix rather than a preview rebuild.
        MarkBeatLabDraftChanged("Beat Lab mix changed after explicit target edit. Press Show Mix to preview.");
        Data.LastPreparedHandoffSummary = "Beat Lab Hero Effect target changed. Draft is waiting for Show Mix.";
        Data.LastBeatLabHeroEffectSummary = indices.Count == 1
            ? effectName + " moved to " + ResolveTargetLabel(target) + ". Press Show Mix to preview."
            : $"{indices.Count} stacked FX moved to {ResolveTargetLabel(target)}. Press Show Mix to preview.";
        Data.LastQuickFix = Data.LastBeatLabHeroEffectSummary;
        message = Data.LastBeatLabHeroEffectSummary;
        NotifyAll();
        NotifyFixDeckChanged();
        RefreshBeatLabControlLayer();
        return true;
    }

    /// <summary>
    /// Markers are built only for applied entries that are not variant auto-FX. Stacked entries are
    /// spread along a diagonal so they do not overlap.
    /// </summary>
    private void RebuildBeatLabPreviewMarkers()
    {
        BeatLabPreviewMarkers.Clear();
        foreach (var item in BeatLabAppliedHeroEffects)
        {
            if (item.IsVariantAutoFx)
                continue;

            var (pointX, pointY) = ResolveMarkerPoint(item.TargetId, item.TargetX, item.TargetY);
            // The offset centres the stack on the target point. With StackCount 3, indexes 1, 2
            // and 3 get -0.026, 0 and +0.026. Y moves the opposite way by 0.72 of that, so index 1
            // lands at X-0.026 and Y+0.01872.
            var offset = item.StackCount <= 1 ? 0d : (item.StackIndex - (item.StackCount + 1) * 0.5) * 0.026;
            BeatLabPreviewMarkers.Add(new BeatLabPreviewMarkerItem
            {
                PlacementId = item.PlacementId,
                Label = item.EffectName,
                ShortLabel = item.StackCount <= 1
                    ? ShortMarkerLabel(item.TargetId)
                    : $"{ShortMarkerLabel(item.TargetId)}{item.StackIndex}",
                AccentHex = item.AccentHex,
                StrengthLabel = item.StrengthLabel,
                StackIndex = item.StackIndex,
                StackCount = item.StackCount,
                X = Clamp01(pointX + offset),
                Y = Clamp01(pointY - offset * 0.72)
            });
        }
    }

    /// <summary>
    /// Returns the first matching index, or -1; enumeration stops after the first hit.
    /// </summary>
    private int FindUserHeroIndex(string placementId)
    {
        foreach (var index in FindUserHeroIndices(placementId))
            return index;

        return -1;
    }

    /// <summary>
    /// A lazy iterator that reads Data.EffectChips as it is enumerated. Callers materialize it with
    /// ToList before they mutate the list. A blank id yields nothing, and the key comparison is
    /// case-sensitive.
    /// </summary>
    private IEnumerable<int> FindUserHeroIndices(string placementId)
    {
        if (string.IsNullOrWhiteSpace(placementId))
            yield break;

        for (var index = 0; index < Data.EffectChips.Count; index++)
        {
            var chip = Data.EffectChips[index];
            if (IsUserHeroChip(chip) && string.Equals(BuildPlacementKey(chip), placementId, StringComparison.Ordinal))
                yield return index;
        }
    }

    /// <summary>
    /// Treats a chip as user hero when it is owned, locked, or has a placement id; when it is a
    /// variant auto-FX chip; or when its kind or reason carries the Beat Lab Hero markers. Null is
    /// never a hero chip.
    /// </summary>
    private static bool IsUserHeroChip(BeatMusicEffectChip chip)
    {
        if (chip == null)
            return false;

        if (chip.IsUserOwned || chip.UserLocked || !string.IsNullOrWhiteSpace(chip.UserPlacementId))
            return true;

        if (BeatMusicUserHeroEffectGuard.IsVariantAutoFx(chip))
            return true;

        return string.Equals(chip.MatchedBeatKind, "Beat Lab Hero", StringComparison.OrdinalIgnoreCase)
               || chip.Reason.Contains("UserPlaced=true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers the explicit placement id. Otherwise it builds a composite of effect id, time,
    /// region (DanceTargetRegion or else MatchedRole) and direction at three decimals. That
    /// fallback key changes whenever the time, region or direction changes, which is why the edit
    /// paths assign a stable UserPlacementId.
    /// </summary>
    private static string BuildPlacementKey(BeatMusicEffectChip chip)
    {
        if (!string.IsNullOrWhiteSpace(chip.UserPlacementId))
            return chip.UserPlacementId;

        var region = string.IsNullOrWhiteSpace(chip.DanceTargetRegion) ? chip.MatchedRole : chip.DanceTargetRegion;
        return $"{chip.EffectId}|{chip.TimeSeconds:0.000}|{region}|{chip.DanceDirectionX:0.000}|{chip.DanceDirectionY:0.000}";
    }

    /// <summary>
    /// Invariant culture with two decimals, so nearby points collapse into one stack key.
    /// </summary>
    private static string BuildStackGroupKey(BeatLabControlRow row)
        => string.Format(CultureInfo.InvariantCulture, "{0}|{1:0.00}|{2:0.00}", row.TargetId, row.TargetX, row.TargetY);

    /// <summary>
    /// Targets not listed here, such as LeftFoot, Clap or Auto, all show "FX".
    /// </summary>
    private static string ShortMarkerLabel(string target)
        => target switch
        {
            "Core" => "CORE",
            "Head" => "HEAD",
            "LeftHand" => "L",
            "RightHand" => "R",
            "Feet" => "FEET",
            "WholeBody" => "BODY",
            "Background" => "BG",
            "Tap" => "TAP",
            "DrawArea" => "AREA",
            _ => "FX"
        };

    /// <summary>
    /// Trimmed and case-insensitive, with null treated as empty. Any unrecognized text, including
    /// empty, becomes "Mid".
    /// </summary>
    private static string NormalizeBeatLabStrengthLabel(string strength)
        => (strength ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "low" or "calm" => "Low",
            "high" or "strong" => "High",
            _ => "Mid"
        };

    /// <summary>
    /// At or above 1.7 is High, at or below 0.9 is Low, and anything between is Mid. For example,
    /// 1.2 gives Mid and 0.9 gives Low.
    /// </summary>
    private static string ResolveBeatLabStrengthLabel(double intensity)
    {
        if (intensity >= 1.7)
            return "High";

        if (intensity <= 0.9)
            return "Low";

        return "Mid";
    }

    /// <summary>
    /// Delegates so that Replace and Strength edits share one label-to-value mapping.
    /// </summary>
    private static double ResolveBeatLabStrengthValue(string label)
        => BeatLabEffectIntentContractResolver.StrengthValue(label);

    /// <summary>
    /// Raises change notifications for both collections and every text or count derived from them,
    /// then for the inspector, so bindings refresh after a rebuild.
    /// </summary>
    private void NotifyBeatLabControlLayerChanged()
    {
        OnPropertyChanged(nameof(BeatLabAppliedHeroEffects));
        OnPropertyChanged(nameof(BeatLabPreviewMarkers));
        OnPropertyChanged(nameof(BeatLabAppliedEffectsSummary));
        OnPropertyChanged(nameof(BeatLabAppliedEffectsEmptyText));
        OnPropertyChanged(nameof(BeatLabDraftMixSummary));
        OnPropertyChanged(nameof(BeatLabAutoFxCount));
        OnPropertyChanged(nameof(BeatLabUserFxCount));
        OnPropertyChanged(nameof(BeatLabFxStackHeaderText));
        OnPropertyChanged(nameof(BeatLabFxStackSourceText));
        OnPropertyChanged(nameof(BeatLabMarkerScopeText));
        OnPropertyChanged(nameof(BeatLabTrackingStatusText));
        NotifyBeatLabInspectorChanged();
    }

    /// <summary>
    /// Fixed points in the 0..1 frame for each canonical target, with Head at a smaller Y than
    /// Feet. Any other id, including "Auto", falls to (0.5, 0.56).
    /// </summary>
    private static (double X, double Y) ResolveFallbackTargetPoint(string target)
        => target switch
        {
            "Core" => (0.5, 0.6),
            "Head" => (0.5, 0.3),
            "LeftHand" => (0.3, 0.42),
            "RightHand" => (0.7, 0.42),
            "LeftFoot" => (0.42, 0.86),
            "RightFoot" => (0.58, 0.86),
            "Feet" => (0.5, 0.86),
            "Step" => (0.5, 0.88),
            "Clap" => (0.5, 0.42),
            "Swipe" => (0.7, 0.42),
            "WholeBody" => (0.5, 0.52),
            "Background" => (0.84, 0.34),
            _ => (0.5, 0.56)
        };

    /// <summary>
    /// Uses the live preview time, unlike the refresh and move paths, which use the chip's own
    /// time.
    /// </summary>
    private (double X, double Y) ResolveTargetPoint(string target)
        => ResolveTargetPointAt(target, BeatLabLivePreviewTimeSeconds);

    /// <summary>
    /// Exact, case-sensitive match of known ids and aliases to canonical ids. Null and any unknown
    /// text become "Auto".
    /// </summary>
    private static string NormalizeTargetId(string target)
        => target switch
        {
            "Core" or "CoreHips" or "Belly" => "Core",
            "Head" or "Face" => "Head",
            "LeftHand" => "LeftHand",
            "RightHand" => "RightHand",
            "LeftFoot" => "LeftFoot",
            "RightFoot" => "RightFoot",
            "Feet" or "Steps" or "FeetCenter" => "Feet",
            "Clap" => "Clap",
            "Swipe" => "Swipe",
            "Step" => "Step",
            "WholeBody" or "FullFrame" => "WholeBody",
            "Background" => "Background",
            "ManualTap" or "Tap" => "Tap",
            "DrawArea" or "ManualArea" => "DrawArea",
            _ => "Auto"
        };
}

/*
 * Picks which of a card's effect chips get rendered within a clip duration. Each chip is first
 * passed through the hero-effect guard and normalized, and chips that are suppressed or fall
 * outside the render window are dropped. When the card looks like a Beat Lab overlay render and
 * has manual chips, auto and manual chips are deduplicated separately and stacked additively.
 * Otherwise protected, auto and regular chips are capped separately and then merged under a render
 * cap. Both caps come from the selected variant and the duration, and every path fills the out
 * report and logs its counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.App.Features.BeatMusic.BeatFxPro;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicSoloGateFilter
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(BeatMusicSoloGateFilter));

    /// <summary>
    /// The result is ordered by TimeSeconds, and the out report is assigned on both return paths; a
    /// null reason is recorded as an empty string.
    /// </summary>
    public static IReadOnlyList<BeatMusicEffectChip> SelectForRender(
        BeatMusicCardData data,
        double durationSeconds,
        string reason,
        out BeatMusicSoloGateReport report)
    {
        // The guard call runs before any chip is read, tagged with the caller's reason.
        BeatMusicUserHeroEffectGuard.ProtectBeatLabDraftStack(data, "SoloGateSelectForRender:" + (reason ?? string.Empty));
        // Duration is floored at half a second, so a zero or negative duration still gives a 0.5s
        // window.
        var duration = Math.Max(0.5, durationSeconds);
        // Null data yields an empty list. The auto-FX check comes first, so a chip that is both
        // auto and user-owned takes NormalizeProtected. The window test runs on the normalized
        // chip.
        var selected = (data?.EffectChips ?? new List<BeatMusicEffectChip>())
            .Where(x => x != null && !x.EffectSuppressed)
            .Select(x => BeatMusicUserHeroEffectGuard.IsVariantAutoFx(x)
                ? BeatMusicUserHeroEffectGuard.NormalizeProtected(x)
                : BeatMusicUserHeroEffectGuard.IsUserOwned(x)
                    ? BeatMusicUserHeroEffectGuard.Normalize(x)
                    : BeatMusicUserHeroEffectGuard.IsBeatLabGeneratedFxCandidate(x)
                        ? BeatMusicUserHeroEffectGuard.NormalizeImportedGeneratedAutoFx(x)
                        : x)
            .Where(x => OverlapsRenderWindow(x, duration))
            .ToList();

        // Beat Lab Show Mix renders the manual overlay stack additively on top of
        // the capped generated atmosphere, so manual FX are not hidden by it.
        if (IsBeatLabManualOverlayRender(data))
        {
            // The cap is computed from the selected count, so few inputs still get at least 40
            // slots.
            var autoFxCap = ResolveVariantAutoFxRenderCap(data, duration, selected.Count);
            // Chips are grouped by placement id, or by the auto-FX key when that id is blank,
            // compared case-insensitively. Each group keeps a locked chip first, then its earliest
            // one, and the earliest groups are taken up to the cap.
            var autoCandidates = selected
                .Where(x => BeatMusicUserHeroEffectGuard.IsVariantAutoFx(x) || IsVariantAutoFx(x))
                .GroupBy(x => string.IsNullOrWhiteSpace(x.UserPlacementId) ? BuildVariantAutoFxKey(x) : x.UserPlacementId, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.OrderByDescending(c => c.UserLocked).ThenBy(c => c.TimeSeconds).First())
                .OrderBy(x => x.TimeSeconds)
                .Take(autoFxCap)
                .ToList();

            // Manual overlay chips are deduplicated by placement id or fallback key the same way
            // and limited to the 12 earliest.
            var manualCandidates = selected
                .Where(IsManualBeatLabOverlayFx)
                .GroupBy(x => string.IsNullOrWhiteSpace(x.UserPlacementId) ? BuildFallbackKey(x) : x.UserPlacementId, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.OrderByDescending(c => c.UserLocked).ThenBy(c => c.TimeSeconds).First())
                .OrderBy(x => x.TimeSeconds)
                .Take(12)
                .ToList();

            // With no manual chips, this branch only logs a warning and falls through to the
            // general selection below, which sets the report.
            if (manualCandidates.Count > 0)
            {
                // For example, an auto cap of 40 gives max(36, 56) = 56, and an auto cap of 96
                // gives 112.
                var additiveCap = Math.Max(36, autoFxCap + 16);
                // The merge regroups by the fallback key, so an auto and a manual chip sharing a
                // key collapse to one, and the manual chip wins because true sorts first. At equal
                // times manual chips come first, before the cut to additiveCap.
                var additiveKept = autoCandidates
                    .Concat(manualCandidates)
                    .GroupBy(x => string.IsNullOrWhiteSpace(x.UserPlacementId) ? BuildFallbackKey(x) : x.UserPlacementId, StringComparer.OrdinalIgnoreCase)
                    .Select(x => x.OrderByDescending(IsManualBeatLabOverlayFx).ThenBy(c => c.TimeSeconds).First())
                    .OrderBy(x => x.TimeSeconds)
                    .ThenByDescending(IsManualBeatLabOverlayFx)
                    .Take(additiveCap)
                    .ToList();

                // Suppressed counts every selected chip not kept, floored at zero.
                var suppressedAdditive = Math.Max(0, selected.Count - additiveKept.Count);
                report = new BeatMusicSoloGateReport(true, selected.Count, manualCandidates.Count, autoCandidates.Count, additiveKept.Count, suppressedAdditive, reason ?? string.Empty);
                Log.Information(
                    "[BEAT_LAB_SHOW_MIX_ADDITIVE_FX_STACK] Reason={Reason} Input={Input} AutoKept={AutoKept} ManualKept={ManualKept} TotalKept={TotalKept} Suppressed={Suppressed} AutoCap={AutoCap} ManualCap=12 AdditiveCap={AdditiveCap}",
                    reason ?? string.Empty,
                    selected.Count,
                    autoCandidates.Count,
                    manualCandidates.Count,
                    additiveKept.Count,
                    suppressedAdditive,
                    autoFxCap,
                    additiveCap);
                return additiveKept;
            }

            // Control continues to the general selection, so the card still renders its normal
            // capped set.
            Log.Warning(
                "[BEAT_LAB_SHOW_MIX_ADDITIVE_FX_STACK_SKIPPED] Reason={Reason} Input={Input} AutoCandidate={AutoCandidate} ManualKept=0 KeepOriginalSelection=true",
                reason ?? string.Empty,
                selected.Count,
                autoCandidates.Count);
        }

        var autoRenderCap = ResolveVariantAutoFxRenderCap(data, duration, selected.Count);
        var renderCap = ResolveVariantRenderCap(data, duration, selected.Count);
        // Protected stack chips are deduplicated like the manual set, preferring locked and then
        // earlier chips, and are capped at the full render cap.
        var userPinnedSelected = selected
            .Where(BeatMusicUserHeroEffectGuard.IsProtectedBeatLabStackFx)
            .GroupBy(x => string.IsNullOrWhiteSpace(x.UserPlacementId) ? BuildFallbackKey(x) : x.UserPlacementId, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.OrderByDescending(c => c.UserLocked).ThenBy(c => c.TimeSeconds).First())
            .OrderBy(x => x.TimeSeconds)
            .Take(renderCap)
            .ToList();
        // Unprotected auto chips are not deduplicated here; the earliest ones are taken up to the
        // auto cap.
        var autoCandidatesBeforePreserved = selected
            .Where(x => !BeatMusicUserHeroEffectGuard.IsProtectedBeatLabStackFx(x) && (BeatMusicUserHeroEffectGuard.IsVariantAutoFx(x) || IsVariantAutoFx(x)))
            .OrderBy(x => x.TimeSeconds)
            .Take(autoRenderCap)
            .ToList();
        // Regular chips share a budget of 40 with the pinned ones; for example, 10 pinned chips
        // leave 30 regular slots, and 40 or more leave none.
        var regularSelected = selected
            .Where(x => !BeatMusicUserHeroEffectGuard.IsProtectedBeatLabStackFx(x) && !BeatMusicUserHeroEffectGuard.IsVariantAutoFx(x) && !IsVariantAutoFx(x))
            .OrderBy(x => x.TimeSeconds)
            .Take(Math.Max(0, 40 - userPinnedSelected.Count))
            .ToList();
        var capCandidates = autoCandidatesBeforePreserved
            .Concat(regularSelected)
            .ToList();
        // Merging sorts by time with protected chips first on ties, then cuts to renderCap. A late
        // pinned chip can therefore lose its slot to earlier auto or regular chips.
        var kept = userPinnedSelected
            .Concat(capCandidates)
            .OrderBy(x => x.TimeSeconds)
            .ThenByDescending(BeatMusicUserHeroEffectGuard.IsProtectedBeatLabStackFx)
            .Take(renderCap)
            .ToList();
        // This count uses only the guard's auto-FX test, not the local evidence test used for
        // selection.
        var requestedAuto = kept.Count(BeatMusicUserHeroEffectGuard.IsVariantAutoFx);
        var requestedUser = kept.Count(x => BeatMusicUserHeroEffectGuard.IsUserOwned(x) && !BeatMusicUserHeroEffectGuard.IsVariantAutoFx(x));
        var uniquePlacementIds = kept
            .Select(x => x.UserPlacementId)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        var suppressed = Math.Max(0, selected.Count - kept.Count);
        // The report marks the selection as changed only when at least one protected chip was
        // kept.
        var changed = userPinnedSelected.Count > 0;
        report = new BeatMusicSoloGateReport(
            changed,
            selected.Count,
            userPinnedSelected.Count,
            capCandidates.Count,
            kept.Count,
            suppressed,
            reason ?? string.Empty);
        Log.Information(
            "[BEAT_LAB_MULTI_STACK_INPUT] Reason={Reason} RequestedFx={RequestedFx} Auto={Auto} User={User} Generated={Generated} Duration={Duration:0.000}",
            reason ?? string.Empty,
            selected.Count,
            requestedAuto,
            requestedUser,
            capCandidates.Count,
            duration);
        Log.Information(
            "[BEAT_LAB_MULTI_STACK_RENDER_SELECTION] Reason={Reason} Kept={Kept} Suppressed={Suppressed} Auto={Auto} User={User} UniquePlacementIds={UniquePlacementIds} AutoCap={AutoCap} RenderCap={RenderCap}",
            reason ?? string.Empty,
            kept.Count,
            suppressed,
            requestedAuto,
            requestedUser,
            uniquePlacementIds,
            autoRenderCap,
            renderCap);
        // Pass holds when no kept chip has a placement id, or when every kept chip that has one
        // has a distinct id.
        Log.Information(
            "[BEAT_LAB_MULTI_INSTANCE_PROOF] Reason={Reason} UniquePlacementIds={UniquePlacementIds} SelectedFx={SelectedFx} Pass={Pass}",
            reason ?? string.Empty,
            uniquePlacementIds,
            kept.Count,
            uniquePlacementIds == 0 || uniquePlacementIds == kept.Count(x => !string.IsNullOrWhiteSpace(x.UserPlacementId)));
        return kept;
    }

    /// <summary>
    /// Variant A at 10s gives ceil(85) = 85, clamped up to 120; at 40s it gives 340, clamped down
    /// to 260. Unknown variants use 96. The result is min(requested, cap) raised to 40, so
    /// requested 5 with cap 96 gives 40, and requested 200 gives 96.
    /// </summary>
    private static int ResolveVariantAutoFxRenderCap(BeatMusicCardData? data, double duration, int requested)
    {
        var variant = BeatMusicVariantStrategy.Normalize(data?.SelectedVariant);
        var effectiveDuration = Math.Max(1.0, duration);
        var perSecondCap = variant switch
        {
            "Variant A" => Math.Clamp((int)Math.Ceiling(effectiveDuration * 8.5), 120, 260),
            "Variant C" => Math.Clamp((int)Math.Ceiling(effectiveDuration * 4.8), 72, 150),
            "Variant D" => Math.Clamp((int)Math.Ceiling(effectiveDuration * 4.2), 64, 130),
            "Variant B" => Math.Clamp((int)Math.Ceiling(effectiveDuration * 3.6), 56, 110),
            _ => 96
        };
        var cap = perSecondCap;
        return Math.Clamp(Math.Max(40, Math.Min(requested, cap)), 40, cap);
    }

    /// <summary>
    /// Adds 24 to the auto cap, keeping the result within 64 to 300; an auto cap of 40 gives 64,
    /// and 260 gives 284.
    /// </summary>
    private static int ResolveVariantRenderCap(BeatMusicCardData? data, double duration, int requested)
    {
        var autoCap = ResolveVariantAutoFxRenderCap(data, duration, requested);
        // Allow a manual reserve on top of the variant auto cap.
        var manualReserve = 24;
        return Math.Clamp(autoCap + manualReserve, 64, 300);
    }

    /// <summary>
    /// Builds a diagnostic report without filtering anything. Non-protected chips count as
    /// generated, rendered events count as user events when owned or placed, and the suppressed
    /// count is zero.
    /// </summary>
    public static BeatMusicSoloGateReport CreateReport(BeatMusicCardData? data, IReadOnlyList<BeatFxProEvent>? renderEvents)
    {
        var source = data?.EffectChips ?? new List<BeatMusicEffectChip>();
        var protectedCount = source.Count(BeatMusicUserHeroEffectGuard.IsProtectedBeatLabStackFx);
        var generatedCount = Math.Max(0, source.Count - protectedCount);
        var renderedUserCount = renderEvents?.Count(x => x.IsUserOwned || !string.IsNullOrWhiteSpace(x.UserPlacementId)) ?? 0;
        return new BeatMusicSoloGateReport(protectedCount > 0, source.Count, protectedCount, generatedCount, renderedUserCount, 0, "DiagnosticReport");
    }

    /// <summary>
    /// Returns true when the carrier lock is requested or held, or when the last handoff summary
    /// names one of three mix phrases, matched case-insensitively.
    /// </summary>
    private static bool IsBeatLabManualOverlayRender(BeatMusicCardData? data)
    {
        if (data is null) return false;
        if (BeatLabSelectedMixCarrierLock.IsFxOverlayLockRequested(data) || BeatLabSelectedMixCarrierLock.IsLocked(data)) return true;
        var handoff = data.LastPreparedHandoffSummary ?? string.Empty;
        return handoff.Contains("Beat Lab Show Mix", StringComparison.OrdinalIgnoreCase)
            || handoff.Contains("Selected Mix", StringComparison.OrdinalIgnoreCase)
            || handoff.Contains("Locked Carrier", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A manual overlay chip must be unsuppressed and user-owned, and it must not be auto FX by
    /// either the guard's test or the local evidence test.
    /// </summary>
    private static bool IsManualBeatLabOverlayFx(BeatMusicEffectChip chip)
    {
        if (chip is null || chip.EffectSuppressed) return false;
        if (!BeatMusicUserHeroEffectGuard.IsUserOwned(chip)) return false;
        if (BeatMusicUserHeroEffectGuard.IsVariantAutoFx(chip) || IsVariantAutoFx(chip)) return false;
        // Generated cards identified by the placement id prefix are not manual stickers.
        if ((chip.UserPlacementId ?? string.Empty).StartsWith("autofx_", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>
    /// Joins five text fields into one string and looks for any of the marker substrings, ignoring
    /// case. Failing that, it checks for the autofx_ placement prefix.
    /// </summary>
    private static bool IsVariantAutoFx(BeatMusicEffectChip chip)
    {
        if (chip is null) return false;
        var evidence = $"{chip.MatchedBeatKind} {chip.Reason} {chip.EffectFitReason} {chip.UserPlacementId} {chip.UserSourceVariant}";
        if (evidence.Contains("Origin=VariantAutoFx", StringComparison.OrdinalIgnoreCase)
            || evidence.Contains("VariantAutoFx", StringComparison.OrdinalIgnoreCase)
            || evidence.Contains("ImportedForBeatLab=true", StringComparison.OrdinalIgnoreCase)
            || evidence.Contains("AutoFxManifest=true", StringComparison.OrdinalIgnoreCase)
            || evidence.Contains("LookDeckReadableFx", StringComparison.OrdinalIgnoreCase)
            || evidence.Contains("LookDeckReadablePreview", StringComparison.OrdinalIgnoreCase)
            || evidence.Contains("RemovableInBeatLab=true", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return (chip.UserPlacementId ?? string.Empty).StartsWith("autofx_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Time and duration are formatted to three decimals, so chips differing by less than a
    /// millisecond share a key. The role falls back to MatchedRole when no dance target region is
    /// set.
    /// </summary>
    private static string BuildVariantAutoFxKey(BeatMusicEffectChip chip)
    {
        var role = string.IsNullOrWhiteSpace(chip.DanceTargetRegion) ? chip.MatchedRole : chip.DanceTargetRegion;
        return $"autofx|{chip.EffectId}|{chip.Name}|{chip.TimeSeconds:0.000}|{chip.DurationSeconds:0.000}|{role}|{chip.DanceDirectionX:0.000}|{chip.DanceDirectionY:0.000}";
    }

    /// <summary>
    /// Chip length is floored at 0.1s and a negative start counts as zero. For a 10s render, a chip
    /// starting at 12s is dropped, while one at -1s is kept from time zero.
    /// </summary>
    private static bool OverlapsRenderWindow(BeatMusicEffectChip chip, double durationSeconds)
    {
        var duration = Math.Max(0.1, chip.DurationSeconds);
        var start = Math.Max(0.0, chip.TimeSeconds);
        var end = start + duration;
        return start < Math.Max(0.5, durationSeconds) && end > -0.01;
    }

    /// <summary>
    /// Same fields as the auto-FX key but without its prefix, and it uses DanceTargetRegion as is,
    /// even when that is blank.
    /// </summary>
    private static string BuildFallbackKey(BeatMusicEffectChip chip)
        => $"{chip.EffectId}|{chip.Name}|{chip.TimeSeconds:0.000}|{chip.DurationSeconds:0.000}|{chip.DanceTargetRegion}|{chip.DanceDirectionX:0.000}|{chip.DanceDirectionY:0.000}";
}

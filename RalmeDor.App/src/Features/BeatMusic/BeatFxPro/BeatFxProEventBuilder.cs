/*
 * Turns a beat-music card's chosen effect chips into the timed BeatFxProEvent list that the
 * renderer consumes. Build runs a fixed pipeline. It takes the solo-gated selection, collapses
 * semantic duplicates, caps and orders the chips, expands manual user effects, collapses again
 * with time buckets, caps once more, and maps each chip to an event with its media slot and
 * profile. A separate repeat planner spreads a motion-bound user chip across beats, action peaks
 * and micro-steps inside media slots, then thins them with a cooldown. All members are static and
 * share no state; the steps are ordered so that each limit is computed from the list it caps.
 */
using RalmeDor.App.Features.BeatMusic.BeatFxPro;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using System.Linq;

namespace RalmeDor.App.Features.BeatMusic.BeatFxPro;

/// <summary>
/// Stateless builder; every helper derives its result only from its arguments and the card data
/// passed in.
/// </summary>
internal static class BeatFxProEventBuilder
{
    /// <summary>
    /// Returns events with manual user effects ranked ahead of everything else, then ordered by
    /// time, within the count limits. Every returned event spans more than 0.08 seconds. Also
    /// writes three proof log lines used to check placement counts and target agreement.
    /// </summary>
    public static IReadOnlyList<BeatFxProEvent> Build(
        BeatMusicCardData data,
        double durationSeconds)
    {
        // Defaults are filled before any read, so later helpers can dereference the card's
        // collections and settings.
        data.EnsureDefaults();

        // A zero, negative or very short render length is treated as 0.5 seconds, which keeps the
        // time window and the variant caps positive.
        var duration = Math.Max(0.5, durationSeconds);
        // Duplicates are collapsed before the selection limit is worked out, so removed repeats do
        // not use up slots under the cap.
        var selected = CollapseSemanticDuplicateManualFx(
            BeatMusicSoloGateFilter.SelectForRender(
                data,
                duration,
                "BeatFxProRenderBuild",
                out _),
            duration);
        // The limit is computed from the collapsed selection, because its auto and user counts
        // feed the cap.
        var selectionLimit = ResolveBeatContractSelectionLimit(data, selected, duration);
        var expanded = new List<BeatMusicEffectChip>();
        // Chips outside [0, duration) are dropped unless they are full-clip. Ordering by the
        // manual flag descending puts true first, so user placements survive the Take even when
        // auto chips outnumber the limit.
        foreach (var chip in selected
                     .Where(x => x.TimeSeconds >= 0.0 && x.TimeSeconds < duration || IsUserFullClip(x))
                     .OrderByDescending(BeatMusicUserHeroEffectGuard.IsManualUserFx)
                     .ThenBy(x => x.TimeSeconds)
                     .Take(selectionLimit))
        {
            // Color Trail stays a single chip; it is not expanded into repeated carriers.
            if (BeatMusicUserHeroEffectGuard.IsManualUserFx(chip) && !IsColorTrail(chip))
            {
                // A manual chip may become several chips here, for example repeated carriers. The
                // second collapse below removes any that land on the same target within the same
                // short time bucket.
                expanded.AddRange(BeatFxSmartPlacementPlanner.ExpandUserEffect(data, chip, duration));
            }
            else
            {
                expanded.Add(chip);
            }
        }

        // The expanded list is collapsed before its limit is computed, so the event cap counts
        // only the chips that will really be built.
        expanded = CollapseExpandedSemanticDuplicateEvents(expanded, duration).ToList();
        // The same cap rules apply as for selection, but with a floor of 64 instead of 40 when
        // auto chips exist.
        var eventLimit = ResolveBeatContractEventLimit(data, expanded, duration);
        // Re-sorts with manual user effects first, caps the list, builds an event per chip, then
        // discards events whose end is no more than 0.08 seconds after their start.
        var events = expanded
            .OrderByDescending(BeatMusicUserHeroEffectGuard.IsManualUserFx)
            .ThenBy(x => x.TimeSeconds)
            .Take(eventLimit)
            .Select(chip =>
            {
                // The slot is looked up from the original chip's peak time, while the event itself
                // is built from the atomized chip.
                var normalizedChip = BeatMusicUserHeroEffectGuard.AtomizeTargetContract(chip);
                var slot = ResolveSlotAt(data, ResolvePeakTime(chip, duration));
                return BuildEvent(data, normalizedChip, slot, duration);
            })
            .Where(x => x.EndTimeSeconds > x.StartTimeSeconds + 0.08)
            .ToList();

        // Logged before the proof counts; it writes nothing when the selection holds no variant
        // auto chips.
        LogBeatContractRenderTruth(data, selected, expanded, events, duration, selectionLimit, eventLimit);

        // Placement ids are counted case-insensitively and blank ids are ignored. Comparing before
        // and after therefore shows whether expansion or capping dropped a distinct user
        // placement.
        var requestedCount = selected.Count;
        var uniqueRequestedPlacementIds = selected
            .Select(x => x.UserPlacementId)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        var uniqueEventPlacementIds = events
            .Select(x => x.UserPlacementId)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        // Counts events whose target region and bound part both normalize to non-empty, different
        // parts. A bound part of WholeBody is never counted as a mismatch, whatever the region.
        var targetMismatchCount = events.Count(e =>
            !string.IsNullOrWhiteSpace(e.UserTargetRegion) &&
            !string.IsNullOrWhiteSpace(e.UserBoundPart) &&
            !string.Equals(NormalizeBoundPart(e.UserTargetRegion), NormalizeBoundPart(e.UserBoundPart), StringComparison.OrdinalIgnoreCase) &&
            !e.UserBoundPart.Equals("WholeBody", StringComparison.OrdinalIgnoreCase));

        // Pass needs at least as many events as selected chips and no target mismatches, so
        // expansion into more events still passes.
        Serilog.Log.Information(
            "[BEAT_LAB_MULTI_INSTANCE_PROOF] RequestedFx={RequestedFx} UniquePlacementIds={UniquePlacementIds} EmittedEvents={EmittedEvents} EmittedPlacementIds={EmittedPlacementIds} TargetMismatches={TargetMismatches} Pass={Pass}",
            requestedCount,
            uniqueRequestedPlacementIds,
            events.Count,
            uniqueEventPlacementIds,
            targetMismatchCount,
            events.Count >= requestedCount && targetMismatchCount == 0);
        Serilog.Log.Information(
            "[BEAT_LAB_TARGET_CONTRACT_PROOF] Events={Events} Mismatches={Mismatches} Pass={Pass}",
            events.Count,
            targetMismatchCount,
            targetMismatchCount == 0);
        return events;
    }

    /// <summary>
    /// With no variant auto chips the limit is a flat 40. Otherwise it is auto plus user count,
    /// raised to at least 40, then held at most the variant cap plus the user count. Example:
    /// Variant B at 10 s gives cap 56; 70 auto and 3 user give max(73, 40) = 73, clamped to 40..59,
    /// so 59.
    /// </summary>
    private static int ResolveBeatContractSelectionLimit(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicEffectChip> selected,
        double duration)
    {
        // A null list counts as empty, so a null selection takes the flat-40 path.
        var autoCount = (selected ?? Array.Empty<BeatMusicEffectChip>()).Count(BeatMusicUserHeroEffectGuard.IsVariantAutoFx);
        if (autoCount <= 0)
        {
            return 40;
        }

        var userCount = (selected ?? Array.Empty<BeatMusicEffectChip>()).Count(BeatMusicUserHeroEffectGuard.IsManualUserFx);
        var variantCap = ResolveVariantAutoFxHardCap(data?.SelectedVariant, duration);
        return ClampSafe(
            Math.Max(autoCount + userCount, 40),
            40,
            variantCap + userCount);
    }

    /// <summary>
    /// Mirrors the selection limit, with 64 as the value floor while the lower clamp bound stays
    /// 40. Example: Variant A at 20 s gives cap 170; 20 auto and 2 user give max(22, 64) = 64,
    /// which lies inside 40..172, so 64.
    /// </summary>
    private static int ResolveBeatContractEventLimit(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicEffectChip> expanded,
        double duration)
    {
        var autoCount = (expanded ?? Array.Empty<BeatMusicEffectChip>()).Count(BeatMusicUserHeroEffectGuard.IsVariantAutoFx);
        if (autoCount <= 0)
        {
            return 64;
        }

        var userCount = (expanded ?? Array.Empty<BeatMusicEffectChip>()).Count(BeatMusicUserHeroEffectGuard.IsManualUserFx);
        var variantCap = ResolveVariantAutoFxHardCap(data?.SelectedVariant, duration);
        return ClampSafe(
            Math.Max(autoCount + userCount, 64),
            40,
            variantCap + userCount);
    }

    /// <summary>
    /// When the cap falls below the minimum, the minimum is lowered to the cap, so Math.Clamp never
    /// throws and the result equals the cap. Example: ClampSafe(73, 40, 30) returns 30.
    /// </summary>
    private static int ClampSafe(int value, int min, int max)
    {
        if (max < min)
        {
            min = max;
        }

        return Math.Clamp(value, min, max);
    }

    /// <summary>
    /// Scales a per-second density by the clip length and clamps it to a per-variant band; the
    /// length counts as at least 1 second. Example: Variant A at 20 s gives ceil(170) = 170, inside
    /// 120..260, so 170. Any unrecognized variant, including an empty one, gets a fixed 96.
    /// </summary>
    private static int ResolveVariantAutoFxHardCap(string variantName, double duration)
    {
        var normalized = BeatMusicVariantStrategy.Normalize(variantName);
        // Variant is a hard render contract, not a best-effort style: keep enough auto density
        // to reach the final drop/recovery window while still avoiding an unlimited FX flood.
        var seconds = Math.Max(1.0, duration);
        return normalized switch
        {
            "Variant A" => Math.Clamp((int)Math.Ceiling(seconds * 8.5), 120, 260),
            "Variant C" => Math.Clamp((int)Math.Ceiling(seconds * 4.8), 72, 150),
            "Variant D" => Math.Clamp((int)Math.Ceiling(seconds * 4.2), 64, 130),
            "Variant B" => Math.Clamp((int)Math.Ceiling(seconds * 3.6), 56, 110),
            _ => 96,
        };
    }

    /// <summary>
    /// Writes a coverage check only when auto chips were selected. It uses the sorted event peaks
    /// to find the first and last peak, the number of peaks at or after 9 s, and the largest gap.
    /// </summary>
    private static void LogBeatContractRenderTruth(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicEffectChip> selected,
        IReadOnlyList<BeatMusicEffectChip> expanded,
        IReadOnlyList<BeatFxProEvent> events,
        double duration,
        int selectionLimit,
        int eventLimit)
    {
        var autoSelected = (selected ?? Array.Empty<BeatMusicEffectChip>()).Count(BeatMusicUserHeroEffectGuard.IsVariantAutoFx);
        if (autoSelected <= 0)
        {
            return;
        }

        // Peaks are sorted here so neighbouring differences give the gaps between consecutive
        // events.
        var peaks = (events ?? Array.Empty<BeatFxProEvent>())
            .Select(x => x.PeakTimeSeconds)
            .OrderBy(x => x)
            .ToList();
        var first = peaks.Count == 0 ? 0.0 : peaks[0];
        var last = peaks.Count == 0 ? 0.0 : peaks[^1];
        // The 9-second mark is a fixed absolute time, not a fraction of the duration.
        var after9 = peaks.Count(x => x >= 9.0);
        var maxGap = 0.0;
        for (var i = 1; i < peaks.Count; i++)
        {
            maxGap = Math.Max(maxGap, peaks[i] - peaks[i - 1]);
        }

        if (peaks.Count > 0)
        {
            // The lead-in before the first peak and the tail after the last peak also count as
            // gaps. Example: a 12 s clip with peaks 0.5, 2.0 and 11.0 has gaps 1.5 and 9.0, lead
            // 0.5 and tail 1.0, so maxGap is 9.0 and Pass is false. Pass also needs the last peak
            // within 1.25 s of the end.
            maxGap = Math.Max(maxGap, Math.Max(peaks[0], Math.Max(0.0, duration - peaks[^1])));
        }

        Serilog.Log.Information(
            "[BEAT_VARIANT_RENDER_BEAT_CONTRACT] Variant={Variant} Selected={Selected} AutoSelected={AutoSelected} Expanded={Expanded} Events={Events} SelectionLimit={SelectionLimit} EventLimit={EventLimit} First={First:0.000}s Last={Last:0.000}s After9={After9} MaxGap={MaxGap:0.000}s Pass={Pass}",
            data?.SelectedVariant ?? string.Empty,
            selected?.Count ?? 0,
            autoSelected,
            expanded?.Count ?? 0,
            events?.Count ?? 0,
            selectionLimit,
            eventLimit,
            first,
            last,
            after9,
            maxGap,
            last >= duration - 1.25 && after9 > 0 && maxGap <= 1.6);
    }

    /// <summary>
    /// Builds a single event from a chip. It resolves the profile and envelope, computes start,
    /// peak and end, derives the placement id, reason and intent contract, and hands the result to
    /// the variant visual contract along with the protect flag.
    /// </summary>
    public static BeatFxProEvent BuildEvent(
        BeatMusicCardData data,
        BeatMusicEffectChip chip,
        BeatMusicMediaSlot? slot,
        double renderDurationSeconds)
    {
        var profile = BeatFxProProfileLibrary.ResolveProfile(data, chip, slot);
        var envelope = BeatFxProEnvelope.Normalize(profile.Envelope);
        var autoVariantFx = BeatMusicUserHeroEffectGuard.IsVariantAutoFx(chip);
        // A chip counted as a variant auto effect is never treated as user-owned, even if the
        // owner check accepts it; such a chip gets the protected placement path instead.
        var userOwned = BeatMusicUserHeroEffectGuard.IsUserOwned(chip) && !autoVariantFx;
        var protectContract = autoVariantFx;
        var intentContract = BeatLabEffectIntentContractResolver.Resolve(
            chip,
            data.BeatLabHeroEffectDurationMode);
        // Only a user-owned Color Trail that is full-clip stretches across the whole render.
        var fullClip = userOwned && IsUserFullClip(chip) && IsColorTrail(chip);
        // A chip duration of 0.08 s or less is treated as unset, and the profile's duration is
        // used instead.
        var chipDuration = chip.DurationSeconds > 0.08 ? chip.DurationSeconds : profile.DurationSeconds;
        var displayDuration = Math.Max(0.16, userOwned ? chipDuration : profile.DurationSeconds);
        double start;
        double peak;
        double end;

        // Full-clip events run from 0 to the render end, at least 0.25 s. The peak stays at the
        // chip time, clamped into the render.
        if (fullClip)
        {
            start = 0.0;
            peak = Math.Clamp(chip.TimeSeconds, 0.0, Math.Max(0.1, renderDurationSeconds));
            end = Math.Max(0.25, renderDurationSeconds);
            displayDuration = Math.Max(0.25, end - start);
        }
        else
        {
            // The start leads the chip time by the envelope's anticipation share of the display
            // duration. Example: time 2.0, duration 0.5, ratio 0.2 gives start 1.9, peak 2.0 and,
            // with a 10 s render, end 2.4.
            start = Math.Max(0.0, chip.TimeSeconds - displayDuration * envelope.AnticipationRatio);
            peak = Math.Max(start, chip.TimeSeconds);
            // The end is always at least 0.1 s after the peak, even when that passes the render
            // end. Example: time 9.95 in a 10 s render gives end min(10.35, 10.05) = 10.05.
            end = Math.Min(Math.Max(peak + 0.1, start + displayDuration), Math.Max(peak + 0.1, renderDurationSeconds));
            displayDuration = Math.Max(0.1, end - start);
        }

        // User-owned chips use the guard's normalized placement id and protected auto chips use
        // the protected one. All other chips get an empty id, which switches the stable id to its
        // content-based form.
        var placementId = userOwned ? BeatMusicUserHeroEffectGuard.Normalize(chip).UserPlacementId : protectContract ? BeatMusicUserHeroEffectGuard.NormalizeProtected(chip).UserPlacementId : string.Empty;
        var reason = BeatLabEffectIntentContractResolver.ApplyToReason(
            BuildReason(profile.Reason, chip.Reason, userOwned, fullClip),
            intentContract.AnchorTarget,
            intentContract.RenderScope,
            intentContract.TriggerMode,
            intentContract.MotionRequired,
            intentContract.CooldownSeconds,
            intentContract.UserStrengthLabel);
        var userStrengthTier = BeatLabEffectIntentContractResolver.StrengthTier(intentContract.UserStrengthLabel);
        // The end is recomputed with the longer window. If clamping to the render still leaves
        // less than 0.38 s, the start is pulled back instead. Example: start 9.85, end 10.05 moves
        // the start to 9.67.
        if (userOwned && BeatLabTargetIntentGuard.IsImpactFlashEffect(chip.Name, chip.EffectId))
        {
            // IMPACT FLASH keeps a minimum window of 0.38s so it reads as an impact.
            displayDuration = Math.Max(displayDuration, 0.38);
            end = Math.Min(Math.Max(peak + 0.1, start + displayDuration), Math.Max(peak + 0.1, renderDurationSeconds));
            if (end - start < 0.38)
            {
                start = Math.Max(0.0, end - 0.38);
            }

            displayDuration = Math.Max(0.1, end - start);
            // Impact flashes never drop below strength tier 1.0, even when the user chose a low
            // label.
            userStrengthTier = Math.Max(userStrengthTier, 1.0);
        }
        // The id is taken from the unrounded times, while the event stores times rounded to
        // milliseconds.
        var stableId = BuildStableEventId(chip, start, peak, end, placementId);
        // Full-clip events cap the flash at 0.04, so a flash does not fill the whole render.
        // Region falls back from the chip's dance target to the slot role, then to the matched
        // role; source path prefers the slot's. User-owned events are marked projected, committed
        // and locked.
        return BeatVariantVisualContract.ApplyToEvent(new BeatFxProEvent(
            stableId,
            profile.Family,
            chip.EffectId,
            chip.Name,
            Math.Round(start, 3),
            Math.Round(peak, 3),
            Math.Round(end, 3),
            Math.Round(displayDuration, 3),
            string.IsNullOrWhiteSpace(chip.MatchedBeatKind) ? (userOwned ? "Beat Lab Hero" : "Beat") : chip.MatchedBeatKind,
            !string.IsNullOrWhiteSpace(chip.DanceTargetRegion) ? chip.DanceTargetRegion : (slot?.Role ?? chip.MatchedRole),
            slot?.Kind ?? "Media",
            string.IsNullOrWhiteSpace(chip.UserSourceVariant) ? data.SelectedStyle : chip.UserSourceVariant,
            chip.MatchConfidence,
            profile.Strength,
            envelope.PrePullAmount,
            envelope.SlamAmount,
            envelope.RecoilAmount,
            profile.ShakeAmount,
            profile.BlurAmount,
            fullClip ? Math.Min(profile.FlashAmount, 0.04) : profile.FlashAmount,
            profile.ChromaticAmount,
            profile.VignettePulse,
            profile.ContrastPop,
            profile.DirectionX,
            profile.DirectionY,
            envelope.AnticipationRatio,
            envelope.ImpactRatio,
            envelope.RecoveryRatio,
            envelope.ImpactSharpness,
            slot?.SourcePath ?? chip.MatchedSourcePath,
            reason)
        {
            Projected = userOwned,
            Committed = userOwned,
            RenderUptakePlanned = userOwned,
            BindingStatus = userOwned ? "PlannedForProjection" : "GeneratedPreviewFx",
            EffectFitScore = chip.EffectFitScore,
            EffectSceneSupportScore = chip.EffectSceneSupportScore,
            EffectQuotaPenalty = chip.EffectQuotaPenalty,
            EffectFitFamily = chip.EffectFitFamily,
            EffectFitReason = chip.EffectFitReason,
            IsUserOwned = userOwned,
            UserLocked = userOwned || chip.UserLocked,
            UserPlacementId = placementId,
            UserTargetRegion = intentContract.AnchorTarget,
            UserTargetX = chip.DanceDirectionX,
            UserTargetY = chip.DanceDirectionY,
            UserStrengthLabel = intentContract.UserStrengthLabel,
            UserStrengthTier = userStrengthTier,
            UserBoundPart = ResolveUserBoundPart(chip),
            UserAnchorTarget = intentContract.AnchorTarget,
            RenderScope = intentContract.RenderScope,
            TriggerMode = intentContract.TriggerMode,
            MotionRequired = intentContract.MotionRequired,
            CooldownSeconds = intentContract.CooldownSeconds
        }, chip, protectContract);
    }

    /// <summary>
    /// Picks the media slot whose inclusive [start, end] range holds the time, preferring the
    /// highest evidence score. Returns null when none covers it, and BuildEvent then falls back to
    /// chip fields and the kind "Media".
    /// </summary>
    private static BeatMusicMediaSlot? ResolveSlotAt(BeatMusicCardData data, double timeSeconds)
    {
        return data.MediaSlots
            .Where(x => timeSeconds >= x.StartSeconds && timeSeconds <= x.EndSeconds)
            .OrderByDescending(x => x.EvidenceScore)
            .FirstOrDefault();
    }

    /// <summary>
    /// Only full-clip Color Trail chips have their peak clamped into [0, duration]; every other
    /// chip keeps its raw time.
    /// </summary>
    private static double ResolvePeakTime(BeatMusicEffectChip chip, double duration)
    {
        if (!IsUserFullClip(chip) || !IsColorTrail(chip))
        {
            return chip.TimeSeconds;
        }

        return Math.Clamp(chip.TimeSeconds, 0.0, duration);
    }

    /// <summary>
    /// A chip counts as full-clip either from the reason token, matched case-insensitively, or from
    /// a duration of 3 seconds or more.
    /// </summary>
    private static bool IsUserFullClip(BeatMusicEffectChip chip)
    {
        return (chip.Reason ?? string.Empty).Contains("UserDurationMode=FullClip", StringComparison.OrdinalIgnoreCase) ||
               chip.DurationSeconds >= 3.0;
    }

    /// <summary>
    /// Matches either the effect id or the display name, case-insensitively, with the id spelled
    /// without a space and the name with one.
    /// </summary>
    private static bool IsColorTrail(BeatMusicEffectChip chip)
    {
        return (chip.EffectId ?? string.Empty).Contains("ColorTrail", StringComparison.OrdinalIgnoreCase) ||
               (chip.Name ?? string.Empty).Contains("Color Trail", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins the profile and chip reasons with a space, skipping blank ones. It then appends the
    /// user-placed and full-clip markers when they are missing. Example: "Hit." for a user-owned
    /// chip becomes "Hit; UserPlaced=true."
    /// </summary>
    private static string BuildReason(string profileReason, string chipReason, bool userOwned, bool fullClip)
    {
        var reason = string.Join(
            " ",
            new[] { profileReason, chipReason }.Where(x => !string.IsNullOrWhiteSpace(x)))
            .Trim();

        // Trailing periods are trimmed before each append, so markers join with "; " rather than
        // ". ;".
        if (userOwned && !reason.Contains("UserPlaced=true", StringComparison.OrdinalIgnoreCase))
        {
            reason = reason.TrimEnd('.') + "; UserPlaced=true.";
        }

        if (fullClip && !reason.Contains("UserDurationMode=FullClip", StringComparison.OrdinalIgnoreCase))
        {
            reason = reason.TrimEnd('.') + "; UserDurationMode=FullClip.";
        }

        return string.IsNullOrWhiteSpace(reason) ? "BeatFX Pro event." : reason;
    }

    /// <summary>
    /// Maps synonyms onto three labels; blank or unknown text, including null, becomes "Medium".
    /// </summary>
    private static string NormalizeStrengthLabel(string value)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Equals("Low", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("Calm", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("Clean", StringComparison.OrdinalIgnoreCase))
        {
            return "Low";
        }

        if (text.Equals("High", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("Strong", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("Hype", StringComparison.OrdinalIgnoreCase))
        {
            return "High";
        }

        return "Medium";
    }

    /// <summary>
    /// Turns a strength label into a tier: Low is 0, Medium 1 and High 2.
    /// </summary>
    private static double ResolveStrengthTier(string value)
    {
        var label = NormalizeStrengthLabel(value);
        if (label.Equals("Low", StringComparison.OrdinalIgnoreCase))
        {
            return 0.0;
        }

        if (label.Equals("High", StringComparison.OrdinalIgnoreCase))
        {
            return 2.0;
        }

        return 1.0;
    }

    /// <summary>
    /// A BoundPart= token in the reason overrides the chip's dance target region; both paths go
    /// through the same normalizer.
    /// </summary>
    private static string ResolveUserBoundPart(BeatMusicEffectChip chip)
    {
        var boundPart = ExtractToken(chip.Reason, "BoundPart=");
        if (!string.IsNullOrWhiteSpace(boundPart))
        {
            return NormalizeBoundPart(boundPart);
        }

        return NormalizeBoundPart(chip.DanceTargetRegion);
    }

    /// <summary>
    /// Returns the value after the first case-insensitive match of the token, up to the next
    /// separator or the end of the text. Example: "X; BoundPart=LeftHand; Y" gives "LeftHand".
    /// Blank input or a missing token gives an empty string.
    /// </summary>
    private static string ExtractToken(string text, string token)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(token))
        {
            return string.Empty;
        }

        var index = text.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return string.Empty;
        }

        var start = index + token.Length;
        // Semicolon, comma and whitespace all end the value, so a value with a space in it is cut
        // at the space.
        var end = text.IndexOfAny(new[] { ';', ',', ' ', '\r', '\n', '\t' }, start);
        if (end < 0)
        {
            end = text.Length;
        }

        return text[start..end].Trim();
    }

    /// <summary>
    /// Maps free text to a body-part name by substring tests in a fixed order, and the first match
    /// wins. Example: "LeftArm" gives LeftHand, a bare "Arm" gives Swipe, and "HeadStep" gives Feet
    /// because feet are tested before head. Unmatched text is returned trimmed but otherwise
    /// unchanged.
    /// </summary>
    private static string NormalizeBoundPart(string value)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return string.Empty;
        }

        // Whole-scene words come first, so text like "WholeBody" returns before the later "Body"
        // check could map it to Core.
        if (Has(text, "FullScene", "FullScreen", "FullFrame", "WholeScene", "WholeBody", "Subject", "Performer"))
        {
            return "WholeBody";
        }

        if (Has(text, "LeftHand", "LeftArm"))
        {
            return "LeftHand";
        }

        if (Has(text, "RightHand", "RightArm"))
        {
            return "RightHand";
        }

        // Side-specific hands and arms are tested above, so only unsided hand or arm text reaches
        // this branch.
        if (Has(text, "Hand", "Arm"))
        {
            return "Swipe";
        }

        if (Has(text, "LeftFoot"))
        {
            return "LeftFoot";
        }

        if (Has(text, "RightFoot"))
        {
            return "RightFoot";
        }

        if (Has(text, "Feet", "Foot", "Step", "Stomp", "Shuffle"))
        {
            return "Feet";
        }

        if (Has(text, "Clap"))
        {
            return "Clap";
        }

        if (Has(text, "Swipe"))
        {
            return "Swipe";
        }

        if (Has(text, "Head", "Face"))
        {
            return "Head";
        }

        if (Has(text, "Core", "Belly", "Hips", "Torso", "Body"))
        {
            return "Core";
        }

        if (Has(text, "Background"))
        {
            return "Background";
        }

        if (Has(text, "Tap"))
        {
            return "Tap";
        }

        if (Has(text, "DrawArea", "Area"))
        {
            return "DrawArea";
        }

        return text;
    }

    /// <summary>
    /// True when any part occurs in the text, case-insensitively. With no parts given it returns
    /// false.
    /// </summary>
    private static bool Has(string text, params string[] parts)
    {
        foreach (var part in parts)
        {
            if (text.Contains(part, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Derives a deterministic Guid from the MD5 hash of a text key, so identical inputs give the
    /// same event id on every build. The 16-byte hash fills the Guid exactly.
    /// </summary>
    private static Guid BuildStableEventId(
        BeatMusicEffectChip chip,
        double start,
        double peak,
        double end,
        string placementId)
    {
        // Without a placement id, the key includes effect, name, times, region and direction, so
        // distinct generated events differ. With one, the placement id plus effect and times
        // identify each repeat of a user placement.
        var raw = string.IsNullOrWhiteSpace(placementId)
            ? $"{chip.EffectId}|{chip.Name}|{start:0.000}|{peak:0.000}|{end:0.000}|{chip.DanceTargetRegion}|{chip.DanceDirectionX:0.000}|{chip.DanceDirectionY:0.000}"
            : $"{placementId}|{chip.EffectId}|{start:0.000}|{peak:0.000}|{end:0.000}";
        using var md5 = System.Security.Cryptography.MD5.Create();
        return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(raw)));
    }

    /// <summary>
    /// Spreads one user-owned, motion-bound chip into several timed copies over the media slots.
    /// Non-user, full-clip, Color Trail and non-BeatAndMotion chips are returned unchanged. Null
    /// data or a null chip yields nothing.
    /// </summary>
    private static IEnumerable<BeatMusicEffectChip> ExpandChipForBeatMotionRepeat(
        BeatMusicCardData data,
        BeatMusicEffectChip chip,
        double durationSeconds)
    {
        if (data is null || chip is null)
        {
            yield break;
        }

        var userOwned = BeatMusicUserHeroEffectGuard.IsUserOwned(chip);
        if (!userOwned || IsUserFullClip(chip) || IsColorTrail(chip))
        {
            yield return chip;
            yield break;
        }

        var intentContract = BeatLabEffectIntentContractResolver.Resolve(
            chip,
            data.BeatLabHeroEffectDurationMode);
        // Both conditions are needed: the contract must require motion and its trigger mode must
        // be BeatAndMotion; otherwise the chip passes through as placed.
        if (!intentContract.MotionRequired || !string.Equals(intentContract.TriggerMode, "BeatAndMotion", StringComparison.OrdinalIgnoreCase))
        {
            yield return chip;
            yield break;
        }

        // The threshold depends on the effect kind, and slots of 0.08 s or less are dropped before
        // any scoring.
        var minMotion = ResolveRepeatMotionThreshold(chip);
        var motionSlots = (data.MediaSlots ?? new List<BeatMusicMediaSlot>())
            .Where(x => x.EndSeconds > x.StartSeconds + 0.08)
            .OrderBy(x => x.StartSeconds)
            .ToList();
        if (motionSlots.Count == 0)
        {
            Serilog.Log.Information(
                "[BEAT_FX_REPEAT_TRIGGER_PLAN] Effect={Effect} PlacementId={PlacementId} CandidateCount=1 SelectedCount=1 Reason=NoMediaSlotsFallback",
                chip.EffectId,
                chip.UserPlacementId);
            yield return chip;
            yield break;
        }

        // Keeps at most the three strongest-motion slots, breaking ties by how near each slot's
        // midpoint lies to the chip time, then puts them back in time order.
        var candidateSlots = motionSlots
            .Where(x => Clamp01(x.ClipMotionIntensity) >= minMotion)
            .OrderByDescending(x => x.ClipMotionIntensity)
            .ThenBy(x => Math.Abs(Midpoint(x.StartSeconds, x.EndSeconds) - chip.TimeSeconds))
            .Take(3)
            .OrderBy(x => x.StartSeconds)
            .ToList();
        // When no slot reaches the threshold, the user's chip is kept once with raised scores
        // instead of being lost.
        if (candidateSlots.Count == 0)
        {
            if (userOwned)
            {
                Serilog.Log.Information(
                    "[BEAT_FX_REPEAT_TRIGGER_MANUAL_FALLBACK_V1] Effect={Effect} PlacementId={PlacementId} SelectedCount=1 Reason=NoSlotMeetsMotionThresholdManualUserFxPreserved",
                    chip.EffectId,
                    chip.UserPlacementId);
                yield return PreserveManualUserPlacement(chip, "NoSlotMeetsMotionThresholdManualUserFxPreserved");
                yield break;
            }

            Serilog.Log.Information(
                "[BEAT_FX_REPEAT_TRIGGER_PLAN] Effect={Effect} PlacementId={PlacementId} CandidateCount=0 SelectedCount=0 MinMotion={MinMotion:F3} Reason=NoSlotMeetsMotionThreshold",
                chip.EffectId,
                chip.UserPlacementId,
                minMotion);
            yield break;
        }

        var density = ResolveBeatLabDensity(data.BeatLabFxDensityMode);
        // The contract cooldown is used when above 0.05 s, otherwise a per-effect default, then
        // scaled by density and clamped to 0.18..1.40. Example: a slam's default 0.46 in Hyper
        // becomes 0.46 × 0.58 ≈ 0.267.
        var cooldown = Math.Clamp(
            (intentContract.CooldownSeconds > 0.05 ? intentContract.CooldownSeconds : ResolveDefaultRepeatCooldown(chip)) * density.CooldownScale,
            0.18,
            1.40);
        // Example: a 10 s clip at High gives 7, which a slam keeps at 7. Balanced scales it to
        // 7.84, rounded to 8, under cap 11; Hyper gives 11.76, rounded to 12, under cap 16.
        var maxCount = Math.Clamp(
            (int)Math.Round(ResolveRepeatMaxCount(durationSeconds, chip, intentContract.UserStrengthLabel) * density.MaxCountScale),
            1,
            density.MaxCountCap);
        var candidates = BuildBeatMotionCandidates(
            data,
            chip,
            candidateSlots,
            durationSeconds,
            minMotion,
            density);
        // Ranking by score first means the greedy cooldown pass keeps the strongest candidates;
        // the survivors are then put back in time order.
        var ordered = candidates.OrderByDescending(x => x.Score).ThenBy(x => x.TimeSeconds).ToList();
        var selected = SelectWithCooldown(ordered, cooldown, maxCount)
            .OrderBy(x => x.TimeSeconds)
            .ToList();
        if (selected.Count == 0)
        {
            if (userOwned)
            {
                Serilog.Log.Information(
                    "[BEAT_FX_REPEAT_TRIGGER_MANUAL_FALLBACK_V1] Effect={Effect} PlacementId={PlacementId} CandidateCount={CandidateCount} SelectedCount=1 Reason=NoBeatMotionCandidateAfterCooldownManualUserFxPreserved",
                    chip.EffectId,
                    chip.UserPlacementId,
                    ordered.Count);
                yield return PreserveManualUserPlacement(chip, "NoBeatMotionCandidateAfterCooldownManualUserFxPreserved");
                yield break;
            }

            Serilog.Log.Information(
                "[BEAT_FX_REPEAT_TRIGGER_PLAN] Effect={Effect} PlacementId={PlacementId} CandidateCount={CandidateCount} SelectedCount=0 Cooldown={Cooldown:F3} Reason=NoBeatMotionCandidateAfterCooldown",
                chip.EffectId,
                chip.UserPlacementId,
                ordered.Count,
                cooldown);
            yield break;
        }

        Serilog.Log.Information(
            "[BEAT_FX_REPEAT_TRIGGER_PLAN] Effect={Effect} PlacementId={PlacementId} CandidateCount={CandidateCount} SelectedCount={SelectedCount} Cooldown={Cooldown:F3} MinMotion={MinMotion:F3} Density={Density} Times={Times}",
            chip.EffectId,
            chip.UserPlacementId,
            ordered.Count,
            selected.Count,
            cooldown,
            minMotion,
            density.Mode,
            string.Join(",", selected.Select(x => x.TimeSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture))));

        // Each copy keeps the chip's other fields. The time is rounded to milliseconds, confidence
        // never drops below the candidate score clamped to 0..1, and the reason records ordinal,
        // count, time, score and origin.
        for (var i = 0; i < selected.Count; i++)
        {
            var candidate = selected[i];
            yield return chip with
            {
                TimeSeconds = Math.Round(candidate.TimeSeconds, 3),
                MatchedBeatKind = string.IsNullOrWhiteSpace(chip.MatchedBeatKind) ? "Beat+Motion" : chip.MatchedBeatKind,
                MatchConfidence = Math.Max(chip.MatchConfidence, Math.Clamp(candidate.Score, 0, 1)),
                Reason = AppendRepeatReason(chip.Reason, i, selected.Count, candidate)
            };
        }
    }

    /// <summary>
    /// Returns a copy with match, scene-support and fit scores raised to fixed floors, the beat
    /// kind filled if blank, and the preservation reason appended.
    /// </summary>
    private static BeatMusicEffectChip PreserveManualUserPlacement(BeatMusicEffectChip chip, string reason)
    {
        return chip with
        {
            MatchedBeatKind = string.IsNullOrWhiteSpace(chip.MatchedBeatKind) ? "Manual Beat Lab HeroFX" : chip.MatchedBeatKind,
            MatchConfidence = Math.Max(chip.MatchConfidence, 0.82),
            EffectSceneSupportScore = Math.Max(chip.EffectSceneSupportScore, 0.72),
            EffectFitScore = Math.Max(chip.EffectFitScore, 0.92),
            Reason = (chip.Reason ?? string.Empty).TrimEnd('.', ' ') + "; BeatFxManualUserPlacementPreserved=true; " + reason + "."
        };
    }

    /// <summary>
    /// Scores three kinds of candidate time per slot: beats inside the slot, the slot's action
    /// peak, and, when density allows, evenly spaced micro-steps. When none are found, a single
    /// fallback candidate per slot is added instead.
    /// </summary>
    private static IReadOnlyList<BeatFxRepeatCandidate> BuildBeatMotionCandidates(
        BeatMusicCardData data,
        BeatMusicEffectChip chip,
        IReadOnlyList<BeatMusicMediaSlot> motionSlots,
        double durationSeconds,
        double minMotion,
        BeatLabDensityProfile density)
    {
        var candidates = new List<BeatFxRepeatCandidate>();
        // Beat, drop and high-energy markers are merged into one sorted, de-duplicated timeline
        // limited to [0, duration].
        var beats = (data.BeatMarkers ?? new List<BeatMusicBeatMarker>())
            .Select(x => x.TimeSeconds)
            .Concat(data.BeatMarkersSeconds ?? new List<double>())
            .Concat(data.DropMarkersSeconds ?? new List<double>())
            .Concat(data.HighEnergyMarkersSeconds ?? new List<double>())
            .Where(x => x >= 0.0 && x <= durationSeconds)
            .Distinct()
            .OrderBy(x => x)
            .ToList();
        foreach (var slot in motionSlots)
        {
            var slotMotion = Clamp01(slot.ClipMotionIntensity);
            var slotStart = Math.Max(0.0, slot.StartSeconds);
            // The slot is trimmed to the render and given a span of at least 0.08 s before being
            // capped at the duration.
            var slotEnd = Math.Min(durationSeconds, Math.Max(slotStart + 0.08, slot.EndSeconds));
            var actionPeak = ResolveSlotActionPeakTimeline(slot);
            // Beats within 0.04 s of either slot edge are skipped.
            foreach (var beat in beats.Where(x => x >= slotStart + 0.04 && x <= slotEnd - 0.04))
            {
                var peakDistance = Math.Abs(beat - actionPeak);
                var peakAffinity = Math.Clamp(
                    1.0 - (peakDistance / Math.Max(0.18, slotEnd - slotStart)),
                    0.0,
                    1.0);
                // Motion weighs most. Example: motion 0.5, a beat 0.2 s from the peak in a 1.0 s
                // slot (affinity 0.8) and drop confidence 0.5 give 0.35 + 0.176 + 0.04 = 0.566.
                var score = Math.Clamp(slotMotion * 0.70 + peakAffinity * 0.22 + Clamp01(slot.ClipDropAlignmentConfidence) * 0.08, 0.0, 1.0);
                if (score >= Math.Max(minMotion, 0.08))
                {
                    candidates.Add(new BeatFxRepeatCandidate(
                        beat,
                        score,
                        $"Beat+Motion motion={slotMotion:0.000} peakDistance={peakDistance:0.000}"));
                }
            }

            // The action peak is added without a score threshold, provided it sits at least 0.04 s
            // inside both slot edges.
            if (actionPeak >= slotStart + 0.04 && actionPeak <= slotEnd - 0.04)
            {
                var peakScore = Math.Clamp(slotMotion * 0.86 + Clamp01(slot.ClipDropAlignmentConfidence) * 0.14, 0.0, 1.0);
                candidates.Add(new BeatFxRepeatCandidate(
                    actionPeak,
                    peakScore,
                    $"ActionPeak motion={slotMotion:0.000}"));
            }

            // Calm has a zero step, so it never produces micro-steps. Otherwise steps run from
            // 0.16 s after the slot start to 0.05 s before its end, with no score threshold.
            if (density.MicroStepSeconds > 0.0 &&
                slotMotion >= Math.Max(0.06, minMotion * 0.68))
            {
                var localStart = slotStart + 0.16;
                var localEnd = slotEnd - 0.05;
                for (var t = localStart; t <= localEnd; t += density.MicroStepSeconds)
                {
                    var peakDistance = Math.Abs(t - actionPeak);
                    var peakAffinity = Math.Clamp(
                        1.0 - (peakDistance / Math.Max(0.22, slotEnd - slotStart)),
                        0.0,
                        1.0);
                    var score = Math.Clamp(slotMotion * 0.58 + peakAffinity * 0.18 + density.MicroScoreBoost, 0.0, 1.0);
                    candidates.Add(new BeatFxRepeatCandidate(
                        Math.Round(t, 3),
                        score,
                        $"{density.Mode}MicroMotion motion={slotMotion:0.000}"));
                }
            }
        }

        // Used only when every slot gave nothing: one candidate per slot at the chip time, or at
        // the action peak when the time is not positive, kept 0.05 s inside the slot.
        if (candidates.Count == 0)
        {
            foreach (var slot in motionSlots)
            {
                var t = Math.Clamp(
                    chip.TimeSeconds > 0.0 ? chip.TimeSeconds : ResolveSlotActionPeakTimeline(slot),
                    slot.StartSeconds + 0.05,
                    Math.Min(durationSeconds, slot.EndSeconds - 0.05));
                var score = Clamp01(slot.ClipMotionIntensity);
                candidates.Add(new BeatFxRepeatCandidate(t, score, $"FallbackUserTime motion={score:0.000}"));
            }
        }

        return candidates;
    }

    /// <summary>
    /// Greedy pass in the given order. A candidate is skipped when it lies strictly closer than the
    /// cooldown to any already kept, and the pass stops at maxCount. Example: times 1.0, 1.2 and
    /// 1.5 with cooldown 0.3 keep 1.0 and 1.5.
    /// </summary>
    private static IReadOnlyList<BeatFxRepeatCandidate> SelectWithCooldown(
        IReadOnlyList<BeatFxRepeatCandidate> candidates,
        double cooldownSeconds,
        int maxCount)
    {
        var selected = new List<BeatFxRepeatCandidate>();
        foreach (var candidate in candidates)
        {
            if (selected.Count >= maxCount)
            {
                break;
            }

            if (selected.Any(x => Math.Abs(x.TimeSeconds - candidate.TimeSeconds) < cooldownSeconds))
            {
                continue;
            }

            selected.Add(candidate);
        }

        return selected;
    }

    /// <summary>
    /// Bundles the density settings: cooldown and count scales, a hard count cap, the micro-step
    /// spacing (0 disables micro-steps) and a score bonus for micro-steps.
    /// </summary>
    private sealed record BeatLabDensityProfile(
        string Mode,
        double CooldownScale,
        double MaxCountScale,
        int MaxCountCap,
        double MicroStepSeconds,
        double MicroScoreBoost);

    /// <summary>
    /// Exact, case-sensitive match. "Hype" shares the Hyper profile, and any other value, including
    /// null, gets Balanced.
    /// </summary>
    private static BeatLabDensityProfile ResolveBeatLabDensity(string mode)
    {
        return mode switch
        {
            "Calm" => new BeatLabDensityProfile("Calm", 1.22, 0.72, 7, 0.0, 0.0),
            "Hyper" or "Hype" => new BeatLabDensityProfile("Hyper", 0.58, 1.68, 16, 0.33, 0.18),
            _ => new BeatLabDensityProfile("Balanced", 0.86, 1.12, 11, 0.52, 0.08),
        };
    }

    /// <summary>
    /// Tests are ordered, so a chip matching several groups gets the first. The reason text is
    /// included here but left out of the default cooldown.
    /// </summary>
    private static double ResolveRepeatMotionThreshold(BeatMusicEffectChip chip)
    {
        var text = $"{chip.EffectId} {chip.Name} {chip.Reason}";
        if (Has(text, "BodyBounce", "DropSlam", "Slam"))
        {
            return 0.14;
        }

        if (Has(text, "Step", "Spark"))
        {
            return 0.10;
        }

        if (Has(text, "Trail", "Orbit", "Glow"))
        {
            return 0.08;
        }

        return 0.12;
    }

    private static double ResolveDefaultRepeatCooldown(BeatMusicEffectChip chip)
    {
        var text = $"{chip.EffectId} {chip.Name}";
        if (Has(text, "BodyBounce", "DropSlam", "Slam"))
        {
            return 0.46;
        }

        if (Has(text, "Step", "Spark"))
        {
            return 0.30;
        }

        if (Has(text, "Trail", "Orbit", "Glow"))
        {
            return 0.34;
        }

        return 0.40;
    }

    private static int ResolveRepeatMaxCount(double durationSeconds, BeatMusicEffectChip chip, string strengthLabel)
    {
        // A clip shorter than 8 s starts from 4, one shorter than 18 s from 6, and anything longer
        // from 8. Low subtracts 2 with a floor of 2; High adds 1 up to 10.
        var baseCount = durationSeconds < 8.0 ? 4 : durationSeconds < 18.0 ? 6 : 8;
        if (string.Equals(strengthLabel, "Low", StringComparison.OrdinalIgnoreCase))
        {
            baseCount = Math.Max(2, baseCount - 2);
        }
        else if (string.Equals(strengthLabel, "High", StringComparison.OrdinalIgnoreCase))
        {
            baseCount = Math.Min(10, baseCount + 1);
        }

        // Bounce and slam effects are held at 7 however long the clip or strong the label.
        if (Has(chip.EffectId + " " + chip.Name, "BodyBounce", "Slam"))
        {
            baseCount = Math.Min(baseCount, 7);
        }

        return baseCount;
    }

    /// <summary>
    /// An action peak inside the slot is treated as an absolute time. Failing that, a positive
    /// value no larger than the slot length plus 0.10 is read as an offset from the slot start;
    /// otherwise the midpoint is used. Example: slot 4.0–5.0 with peak 0.3 gives 4.3, and peak 6.0
    /// gives 4.5.
    /// </summary>
    private static double ResolveSlotActionPeakTimeline(BeatMusicMediaSlot slot)
    {
        var start = Math.Max(0.0, slot.StartSeconds);
        var end = Math.Max(start + 0.08, slot.EndSeconds);
        var candidate = Math.Max(0.0, slot.ClipActionPeakSeconds);
        if (candidate >= start && candidate <= end)
        {
            return candidate;
        }

        if (candidate > 0.0 && candidate <= (end - start) + 0.10)
        {
            return Math.Clamp(start + candidate, start, end);
        }

        return Midpoint(start, end);
    }

    /// <summary>
    /// Appends repeat-plan tokens after trimming trailing periods; a blank reason is replaced with
    /// a default sentence first.
    /// </summary>
    private static string AppendRepeatReason(
        string reason,
        int ordinal,
        int count,
        BeatFxRepeatCandidate candidate)
    {
        var clean = string.IsNullOrWhiteSpace(reason) ? "BeatFX Pro user repeat trigger." : reason.Trim();
        return clean.TrimEnd('.') +
               $"; BeatFxRepeatTriggerPlan=true; RepeatOrdinal={ordinal}; RepeatCount={count}; RepeatTriggerTime={candidate.TimeSeconds:0.000}; RepeatTriggerScore={candidate.Score:0.000}; RepeatReason={candidate.Reason}.";
    }

    /// <summary>
    /// An end before the start yields the start rather than a point outside the range.
    /// </summary>
    private static double Midpoint(double start, double end)
    {
        return start + Math.Max(0.0, end - start) * 0.5;
    }

    /// <summary>
    /// NaN and infinities become 0 before clamping, so bad motion data never ranks a slot.
    /// </summary>
    private static double Clamp01(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0.0;
        }

        return Math.Max(0.0, Math.Min(1.0, value));
    }

    private sealed record BeatFxRepeatCandidate(
        double TimeSeconds,
        double Score,
        string Reason);

    /// <summary>
    /// Collapse repeated manual Beat Lab placements that would render identical SemanticRepeatPulse /
    /// Move-Accent stamps into one anchor.
    /// </summary>
    private static IReadOnlyList<BeatMusicEffectChip> CollapseSemanticDuplicateManualFx(
        IReadOnlyList<BeatMusicEffectChip> selected,
        double duration)
    {
        // Null or single-item input is returned as is, with null becoming an empty array. Only
        // manual, non-Color-Trail, duplicate-prone chips take part; the first with a given key is
        // kept and later ones are dropped.
        if (selected is null || selected.Count <= 1)
        {
            return selected ?? Array.Empty<BeatMusicEffectChip>();
        }

        var result = new List<BeatMusicEffectChip>(selected.Count);
        var keptByKey = new Dictionary<string, BeatMusicEffectChip>(StringComparer.OrdinalIgnoreCase);
        var removed = 0;
        foreach (var chip in selected)
        {
            if (!BeatMusicUserHeroEffectGuard.IsManualUserFx(chip) ||
                IsColorTrail(chip) ||
                !BeatLabTargetIntentGuard.IsDuplicateProneRepeatEffect(chip.Name, chip.EffectId))
            {
                result.Add(chip);
                continue;
            }

            var semanticKey = BuildSemanticRepeatKey(chip);
            // A blank key is never recorded, so such chips are always kept.
            if (string.IsNullOrWhiteSpace(semanticKey) || !keptByKey.TryGetValue(semanticKey, out _))
            {
                if (!string.IsNullOrWhiteSpace(semanticKey))
                {
                    keptByKey[semanticKey] = chip;
                }

                result.Add(chip);
                continue;
            }

            removed++;
        }

        if (removed > 0)
        {
            Serilog.Log.Information(
                "[BEAT_LAB_DUPLICATE_REPEAT_COLLAPSED] Stage=SelectedManualFx Removed={Removed} Kept={Kept} Duration={Duration:0.000} Reason=SameEffectAndSemanticTargetWouldEmitIdenticalMoveAccentRepeats",
                removed,
                result.Count,
                duration);
        }

        return result;
    }

    /// <summary>
    /// Final semantic collapse after manual repeats have been expanded but before BeatFX events are
    /// constructed.  Same effect + same resolved semantic target + same short repeat window means the
    /// renderer would draw nearly identical Move/Accent carriers.  Keep the first such event and drop
    /// only the redundant ones.
    /// </summary>
    private static IReadOnlyList<BeatMusicEffectChip> CollapseExpandedSemanticDuplicateEvents(
        IReadOnlyList<BeatMusicEffectChip> expanded,
        double duration)
    {
        // The key adds a time bucket, so repeats of one placement at clearly different times
        // survive. Example: 1.10 and 1.12 s both round to bucket 20 and collapse, while 1.13 s
        // rounds to 21 and is kept.
        if (expanded is null || expanded.Count <= 1)
        {
            return expanded ?? Array.Empty<BeatMusicEffectChip>();
        }

        var result = new List<BeatMusicEffectChip>(expanded.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var removed = 0;
        foreach (var chip in expanded)
        {
            if (!BeatMusicUserHeroEffectGuard.IsManualUserFx(chip) ||
                IsColorTrail(chip) ||
                !BeatLabTargetIntentGuard.IsDuplicateProneRepeatEffect(chip.Name, chip.EffectId))
            {
                result.Add(chip);
                continue;
            }

            // Bucket times at 0.055 s so floating-point jitter from repeat planning cannot
            // defeat the guard.
            var key = BuildSemanticRepeatKey(chip) + "@" + Math.Round(chip.TimeSeconds / 0.055)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            // HashSet.Add returns false for a key already seen, so the first chip in list order
            // wins.
            if (seen.Add(key))
            {
                result.Add(chip);
            }
            else
            {
                removed++;
            }
        }

        if (removed > 0)
        {
            Serilog.Log.Information(
                "[BEAT_LAB_DUPLICATE_REPEAT_COLLAPSED] Stage=ExpandedEvents Removed={Removed} Kept={Kept} Duration={Duration:0.000} Reason=SameEffectSameTargetSameTimeBucket",
                removed,
                result.Count,
                duration);
        }

        return result;
    }


    /// <summary>
    /// Uses the chip's anchor target when set, else its dance region, and builds the key from the
    /// target the guard reports through its out parameter. The guard's return value is not checked.
    /// </summary>
    private static string BuildSemanticRepeatKey(BeatMusicEffectChip chip)
    {
        var target = string.IsNullOrWhiteSpace(chip.BeatLabAnchorTarget)
            ? chip.DanceTargetRegion
            : chip.BeatLabAnchorTarget;
        BeatLabTargetIntentGuard.TryRepairCommittedTarget(chip.Name, chip.EffectId, target, out var semanticTarget, out _);
        return NormalizeKey(chip.EffectId + "|" + chip.Name) + "|" + NormalizeKey(semanticTarget);
    }

    /// <summary>
    /// Strips the listed prefixes, spaces, hyphens and underscores, then lowercases. Example:
    /// "SD.Beat.Drop-Slam|Drop Slam" becomes "dropslam|dropslam", so spelling variants share a key.
    /// </summary>
    private static string NormalizeKey(string text)
    {
        return (text ?? string.Empty)
            .Replace("VS|", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("SD.Beat.", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("-", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("_", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim()
            .ToLowerInvariant();
    }
}

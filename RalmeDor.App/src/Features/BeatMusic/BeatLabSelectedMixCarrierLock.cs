/*
 * Finds the file of the user's selected music variant and pins it as the only clip on a
 * BeatMusicCardData, so later FX planning works over that file unchanged. Arm records the lock
 * fields (path, variant, duration, capture time) and sets BeatLabFxOverlayLockActive, which
 * IsFxOverlayLockRequested and IsLocked read later. TryApply, allowed only when a lock is
 * requested, rewrites the card's clips, images, media slots and target duration around one
 * locked-carrier slot. Both methods pick the file through ResolveSelectedMixPath's ranked
 * candidate list and use the same duration fallback and clamp. All state lives on the passed card
 * data, which is changed in place.
 */
using System.IO;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using Serilog;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Beat Lab may plan+render visual FX while the user is tweaking Show FX, but the baked mix/carrier must remain
/// exactly the user-selected music variant. This lock stops Beat Lab from replacing Variant 1/2/3 with internal
/// render proxies, collages, flow-cuts, retimings, or scene overlays during FxOverlay passes.
/// </summary>
internal static class BeatLabSelectedMixCarrierLock
{
    /// <summary>
    /// Both summaries written by Arm and TryApply start with this token, so once either has run
    /// IsFxOverlayLockRequested still finds it on later calls while a manual user FX chip is
    /// present.
    /// </summary>
    public const string SummaryToken = "BeatLabFxOverlayLock";

    /// <summary>
    /// True at once when the lock flag is set; otherwise it needs at least one manual user FX chip
    /// and a handoff summary naming either "Beat Lab Show Mix" or the token. Null data, null chips
    /// or no manual chip all give false.
    /// </summary>
    public static bool IsFxOverlayLockRequested(BeatMusicCardData data)
    {
        if (data is null) return false;
        if (data.BeatLabFxOverlayLockActive) return true;
        if (data.EffectChips is null || !data.EffectChips.Any(BeatMusicUserHeroEffectGuard.IsManualUserFx)) return false;
        var summary = data.LastPreparedHandoffSummary ?? string.Empty;
        return summary.Contains("Beat Lab Show Mix", StringComparison.OrdinalIgnoreCase)
               || summary.Contains(SummaryToken, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stricter than the flag alone: the recorded carrier must be non-blank and exist on disk, so a
    /// deleted carrier file reads as unlocked even while the flag stays true.
    /// </summary>
    public static bool IsLocked(BeatMusicCardData data)
        => data?.BeatLabFxOverlayLockActive == true
           && !string.IsNullOrWhiteSpace(data.BeatLabLockedCarrierPath)
           && File.Exists(data.BeatLabLockedCarrierPath);

    /// <summary>
    /// Returns false and changes nothing when no existing carrier file resolves; the lock fields
    /// are written only after a path is found.
    /// </summary>
    public static bool Arm(BeatMusicCardData data, string variantName)
    {
        if (data is null) return false;
        var carrierPath = ResolveSelectedMixPath(data, variantName);
        if (string.IsNullOrWhiteSpace(carrierPath) || !File.Exists(carrierPath))
        {
            Log.Warning("[BEAT_LAB_SELECTED_MIX_LOCK_ARM_FAIL] Variant={Variant} Reason=MissingCarrier LastPreview={LastPreview}",
                variantName ?? data.SelectedVariant,
                data.LastPreviewPath);
            return false;
        }

        // Reuses the stored duration only when it exceeds 0.25 s and belongs to the same path,
        // compared case-insensitively. Example: stored 12.0 for C:\a.mp4 with carrier c:\A.MP4
        // reuses 12.0; a different path goes to ResolveDurationSeconds.
        var duration = data.BeatLabLockedCarrierDurationSeconds > 0.25 && string.Equals(data.BeatLabLockedCarrierPath, carrierPath, StringComparison.OrdinalIgnoreCase)
            ? data.BeatLabLockedCarrierDurationSeconds
            : ResolveDurationSeconds(data, carrierPath);
        // A resolved duration of 0.25 s or less is replaced by the card's short duration, but
        // never below 1 s.
        if (duration <= 0.25) duration = Math.Max(1d, data.EffectiveShortDurationSeconds());
        // Read before the path field is overwritten, because the change test below compares the
        // old carrier with the new one.
        var previousCarrierPath = data.BeatLabLockedCarrierPath ?? string.Empty;
        var preservingFinalCarrier = IsFinalCarrierPath(data, carrierPath);
        data.BeatLabFxOverlayLockActive = true;
        var normalizedVariant = BeatMusicVariantStrategy.Normalize(string.IsNullOrWhiteSpace(variantName) ? data.SelectedVariant : variantName);
        data.BeatLabLockedCarrierPath = carrierPath;
        data.BeatLabLockedCarrierVariant = normalizedVariant;
        // Keeps the stored duration within 0.35 to 120 s; for example 150 becomes 120 and 0.3
        // becomes 0.35.
        data.BeatLabLockedCarrierDurationSeconds = Math.Clamp(duration, 0.35d, 120d);
        // When the lock moves to a different file that is not the final carrier itself, the
        // final-carrier path, summary and build time are cleared so they no longer feed
        // ResolveSelectedMixPath or IsAllowedCarrierCandidate. Re-arming the same path keeps them.
        if (!preservingFinalCarrier && !string.Equals(previousCarrierPath, carrierPath, StringComparison.OrdinalIgnoreCase))
        {
            data.BeatLabFinalCarrierPath = string.Empty;
            data.BeatLabFinalCarrierSourceSummary = string.Empty;
            data.BeatLabFinalCarrierBuiltAtUtc = null;
        }
        data.BeatLabLockedCarrierCapturedAtUtc = DateTime.UtcNow;
        data.LastPreparedHandoffSummary = "BeatLabFxOverlayLock: selected mix armed as immutable carrier; Beat Lab may plan FX only.";

        Log.Information("[BEAT_LAB_SELECTED_MIX_LOCK_ARMED] Locked=true Variant={Variant} Path={Path} Duration={Duration:0.000} Source=UserSelectedVariant",
            data.BeatLabLockedCarrierVariant,
            Path.GetFileName(carrierPath),
            data.BeatLabLockedCarrierDurationSeconds);
        return true;
    }

    public static bool TryApply(BeatMusicCardData data, string variantName)
    {
        // Unlike Arm, this does not write the lock fields; it rebuilds the card's media around the
        // carrier and only runs when a lock is requested.
        if (data is null || !IsFxOverlayLockRequested(data)) return false;
        var carrierPath = ResolveSelectedMixPath(data, variantName);
        if (string.IsNullOrWhiteSpace(carrierPath) || !File.Exists(carrierPath))
        {
            Log.Warning("[BEAT_LAB_SELECTED_MIX_LOCK_PROOF] Locked=false Variant={Variant} Reason=MissingSelectedPreview LastPreview={LastPreview}",
                variantName ?? data.SelectedVariant,
                data.LastPreviewPath);
            return false;
        }

        var duration = data.BeatLabLockedCarrierDurationSeconds > 0.25 && string.Equals(data.BeatLabLockedCarrierPath, carrierPath, StringComparison.OrdinalIgnoreCase)
            ? data.BeatLabLockedCarrierDurationSeconds
            : ResolveDurationSeconds(data, carrierPath);
        if (duration <= 0.25) duration = Math.Max(1d, data.EffectiveShortDurationSeconds());
        // Clamped here on every path, with the same 0.35 to 120 s range Arm uses.
        duration = Math.Clamp(duration, 0.35d, 120d);
        // Must run before MediaSlots is replaced below, since the evidence is read from the
        // current slots; afterwards the only slot would be the new carrier.
        var carrierEvidence = ResolveCarrierEvidence(data, duration);

        data.SelectedVariant = BeatMusicVariantStrategy.Normalize(string.IsNullOrWhiteSpace(variantName) ? data.SelectedVariant : variantName);
        data.TargetShortDurationSeconds = duration;
        // Keeps the segment start and moves its end so the music window equals the carrier
        // duration.
        data.MusicSegmentEndSeconds = data.MusicSegmentStartSeconds + duration;
        // The clip list becomes just the carrier and the image list is emptied, so nothing but the
        // selected file is left to cut from.
        data.ClipPaths = new List<string> { carrierPath };
        data.ImagePaths = new List<string>();
        // One slot spans 0 to the full duration, takes its anchor from the evidence, and marks
        // trim and loop safety as 1 and boring score as 0.
        data.MediaSlots = new List<BeatMusicMediaSlot>
        {
            new(
                "Selected Mix · Locked Carrier",
                "Clip",
                carrierPath,
                0d,
                duration,
                false,
                0d,
                "LockedCarrier",
                1d,
                "BeatLabFxOverlayLock: selected variant preview is immutable; Beat Lab plans FX events only.",
                carrierEvidence.AnchorX,
                carrierEvidence.AnchorY,
                0.12d)
            {
                ClipMotionIntensity = carrierEvidence.Motion,
                ClipActionPeakSeconds = carrierEvidence.PeakSeconds,
                ClipDropAlignmentConfidence = carrierEvidence.DropConfidence,
                ClipTrimSafetyScore = 1d,
                ClipLoopSafetyScore = 1d,
                SemanticKey = "BeatLabLockedVariant",
                SemanticBundle = "SelectedMixCarrier",
                SemanticImpactScore = carrierEvidence.DropConfidence,
                SemanticActionScore = carrierEvidence.Motion,
                SemanticSubjectScore = 0.88d,
                SemanticBoringScore = 0d,
                SemanticConfidence = 0.90d,
                SemanticModelBacked = true
            }
        };
        data.LastPreparedHandoffSummary = "BeatLabFxOverlayLock: selected mix locked as carrier; Beat Lab may plan FX only.";
        data.LastPreviewMessage = "Beat Lab Show Mix locked selected variant; only FX are planned.";

        Log.Information("[BEAT_LAB_SELECTED_MIX_LOCK_PROOF] Locked=true Variant={Variant} CarrierLabel=\"Selected Mix · Locked Carrier\" Path={Path} Duration={Duration:0.000} VideoRemixSuppressed=true FlowCutSuppressed=true RetimingSuppressed=true",
            data.SelectedVariant, Path.GetFileName(carrierPath), duration);
        Log.Information("[BEAT_LAB_VIDEO_REMIX_SUPPRESSED] Reason=BeatLabFxOverlayLock ApplyToData=false ApplyActiveCandidateToSlots=false ApplySceneWindows=false FlowCut=false VariantCut=false Retiming=false CarrierPath={Carrier}",
            Path.GetFileName(carrierPath));
        // Counts manual user FX chips for the log, giving 0 when the chip list is null.
        Log.Information("[BEAT_LAB_FX_ONLY_PLAN] CarrierLocked=true UserOwnedFx={UserFx} Duration={Duration:0.000} Owner=SceneDirectorFxOnly_RenderExecutes",
            data.EffectChips?.Count(BeatMusicUserHeroEffectGuard.IsManualUserFx) ?? 0,
            duration);
        return true;
    }

    /// <summary>
    /// Candidates are added in priority order: usable final carrier for the same recipe variant,
    /// Beat Lab's preview for that variant, the locked carrier when locked to that variant, the
    /// variant's preview state, the last preview, then clip paths and slot sources. Blanks are
    /// dropped, the rest trimmed and deduplicated case-insensitively keeping the first, and the
    /// first existing, allowed file wins; empty string when none.
    /// </summary>
    private static string ResolveSelectedMixPath(BeatMusicCardData data, string variantName)
    {
        // A blank requested variant falls back to the card's selected variant.
        var variant = BeatMusicVariantStrategy.Normalize(string.IsNullOrWhiteSpace(variantName) ? data.SelectedVariant : variantName);
        var sameVariant = string.Equals(BeatMusicVariantStrategy.Normalize(data.BeatLabSelectedVariantRecipe), variant, StringComparison.OrdinalIgnoreCase);
        var lockedSameVariant = data.BeatLabFxOverlayLockActive && string.Equals(BeatMusicVariantStrategy.Normalize(data.BeatLabLockedCarrierVariant), variant, StringComparison.OrdinalIgnoreCase);
        var candidates = new List<string?>();

        // Null entries hold each priority position and are removed by the blank filter below.
        candidates.Add(sameVariant && IsUsableFinalCarrier(data, data.BeatLabFinalCarrierPath) ? data.BeatLabFinalCarrierPath : null);
        candidates.Add(sameVariant ? data.BeatLabSelectedVariantPreviewPath : null);
        candidates.Add(lockedSameVariant ? data.BeatLabLockedCarrierPath : null);
        candidates.Add(data.VariantPreviewStates?.FirstOrDefault(x => string.Equals(x.Name, variant, StringComparison.OrdinalIgnoreCase))?.PreviewPath);

        // Skips the last preview when its file name matches Beat Lab output, so a render made on
        // top of the carrier is not chosen as the carrier.
        if (!LooksLikeBeatLabFxPreviewOutput(data.LastPreviewPath))
            candidates.Add(data.LastPreviewPath);
        candidates.AddRange(data.ClipPaths ?? new List<string>());
        candidates.AddRange(data.MediaSlots?.Select(x => x.SourcePath) ?? Enumerable.Empty<string>());

        var resolved = candidates
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(x => File.Exists(x) && IsAllowedCarrierCandidate(data, x)) ?? string.Empty;
        // When locked to another variant the locked path was left out above and a different file
        // is returned; this only logs that.
        if (!string.IsNullOrWhiteSpace(resolved) && data.BeatLabFxOverlayLockActive && !lockedSameVariant)
        {
            Log.Warning("[BEAT_LAB_LOCKED_CARRIER_VARIANT_MISMATCH_IGNORED] RequestedVariant={Variant} LockedVariant={LockedVariant} LockedCarrier={LockedCarrier} ResolvedCarrier={ResolvedCarrier} Reason=PreventVariantCrossTalk",
                variant,
                data.BeatLabLockedCarrierVariant,
                Path.GetFileName(data.BeatLabLockedCarrierPath ?? string.Empty),
                Path.GetFileName(resolved));
        }
        return resolved;
    }

    private static double ResolveDurationSeconds(BeatMusicCardData data, string carrierPath)
    {
        // A stored duration above 0.25 s is returned only when it belongs to this same path; Arm and
        // TryApply call this only after their own same-path check fails.
        if (data.BeatLabLockedCarrierDurationSeconds > 0.25 && string.Equals(data.BeatLabLockedCarrierPath, carrierPath, StringComparison.OrdinalIgnoreCase))
        {
            Log.Information(
                "[BEAT_LAB_SELECTED_MIX_LOCK_DURATION_GPU_SAFE_V1] Carrier={Carrier} Duration={Duration:0.000} Source=ExistingCarrierDuration PoseTrackBuild=false",
                Path.GetFileName(carrierPath),
                data.BeatLabLockedCarrierDurationSeconds);
            return data.BeatLabLockedCarrierDurationSeconds;
        }

        // Takes the longest span above 0.25 s among slots sourced from this path;
        // DefaultIfEmpty(0) keeps Max from throwing when none match, and null slots give 0.
        // Example: spans 2–10 and 0–0.2 give 8.
        var mediaDuration = data.MediaSlots?
                                .Where(x => string.Equals(x.SourcePath, carrierPath, StringComparison.OrdinalIgnoreCase))
                                .Select(x => x.EndSeconds - x.StartSeconds)
                                .Where(x => x > 0.25)
                                .DefaultIfEmpty(0d)
                                .Max() ?? 0d;
        if (mediaDuration > 0.25) return mediaDuration;

        // Returned without a range check; callers apply their own 0.25 s floor and clamp.
        return data.EffectiveShortDurationSeconds();
    }

    /// <summary>
    /// Uses the slot with the highest motion plus drop confidence plus evidence score, the first
    /// one winning ties. With no slots it uses defaults: peak from markers, drop confidence 0.78
    /// with drop markers or 0.42 without, motion 0.46, anchor 0.5/0.56.
    /// </summary>
    private static CarrierEvidence ResolveCarrierEvidence(BeatMusicCardData data, double duration)
    {
        var slot = (data.MediaSlots ?? new List<BeatMusicMediaSlot>())
            .OrderByDescending(x => x.ClipMotionIntensity + x.ClipDropAlignmentConfidence + x.EvidenceScore)
            .FirstOrDefault();
        var peak = slot?.ClipActionPeakSeconds ?? ResolvePeakFromMarkers(data, duration);
        var drop = slot?.ClipDropAlignmentConfidence ?? (data.DropMarkersSeconds.Count > 0 ? 0.78d : 0.42d);
        var motion = slot?.ClipMotionIntensity ?? 0.46d;
        var anchorX = slot?.AnchorX ?? 0.5d;
        var anchorY = slot?.AnchorY ?? 0.56d;
        // Scores are clamped to 0–1, the peak to 0 through max(0.1, duration), and anchors to
        // 0.05–0.95.
        return new CarrierEvidence(Math.Clamp(motion, 0d, 1d), Math.Clamp(peak, 0d, Math.Max(0.1d, duration)), Math.Clamp(drop, 0d, 1d), Math.Clamp(anchorX, 0.05d, 0.95d), Math.Clamp(anchorY, 0.05d, 0.95d));
    }

    private static double ResolvePeakFromMarkers(BeatMusicCardData data, double duration)
    {
        // Drop markers are preferred, with beat markers used only when there are no drop markers.
        var markers = data.DropMarkersSeconds?.Count > 0 ? data.DropMarkersSeconds : data.BeatMarkersSeconds;
        if (markers is null || markers.Count == 0) return duration * 0.42d;
        // Keeps markers inside 0..duration and picks the one nearest 42% of the duration. Example:
        // duration 10 gives target 4.2; with markers 3, 5 and 12, 12 is dropped, 3 is 1.2 away and
        // 5 is 0.8 away, so 5 is chosen.
        var candidates = markers.Where(x => x >= 0d && x <= duration).OrderBy(x => Math.Abs(x - duration * 0.42d)).ToList();
        return candidates.Count > 0 ? candidates[0] : duration * 0.42d;
    }

    private static bool IsUsableFinalCarrier(BeatMusicCardData data, string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        // A path named like a low-res proxy is rejected even when its source summary would pass.
        if (LooksLikeLowResPreviewProxy(path)) return false;
        var source = data.BeatLabFinalCarrierSourceSummary ?? string.Empty;
        // A final carrier counts only when its source summary names the CPU source-window build,
        // or names the native GPU build while OBVOVO_BEATLAB_NATIVE_CARRIER is exactly "1".
        // Any other summary, including empty, falls back to preview paths.
        return source.Contains("StableCpuSourceWindowsV3", StringComparison.OrdinalIgnoreCase)
               || (source.Contains("NativeGpuSurfaceCarrierV2", StringComparison.OrdinalIgnoreCase)
                   && string.Equals(Environment.GetEnvironmentVariable("OBVOVO_BEATLAB_NATIVE_CARRIER"), "1", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsAllowedCarrierCandidate(BeatMusicCardData data, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // A path equal to the final carrier is judged only by IsUsableFinalCarrier; any other path
        // is rejected when it lies in the final-carrier temp folder or its name marks a
        // selected-mix or locked-carrier output.
        if (IsFinalCarrierPath(data, path)) return IsUsableFinalCarrier(data, path);
        // Backslashes become slashes so the folder test also matches Windows paths.
        var normalized = path.Replace('\\', '/');
        var file = Path.GetFileName(normalized);
        if (normalized.Contains("/Temp/BeatMusicFinalCarrier/", StringComparison.OrdinalIgnoreCase)
            || file.Contains("Selected_Mix", StringComparison.OrdinalIgnoreCase)
            || file.Contains("Locked_Carrier", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Compares full paths case-insensitively, so relative and absolute forms of the same file
    /// match.
    /// </summary>
    private static bool IsFinalCarrierPath(BeatMusicCardData data, string path)
        => !string.IsNullOrWhiteSpace(path)
           && !string.IsNullOrWhiteSpace(data.BeatLabFinalCarrierPath)
           && string.Equals(Path.GetFullPath(path), Path.GetFullPath(data.BeatLabFinalCarrierPath!), StringComparison.OrdinalIgnoreCase);

    private static bool LooksLikeLowResPreviewProxy(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var normalized = path.Replace('\\', '/');
        var file = Path.GetFileName(normalized);
        // Rejects by folder name or by file-name parts, including the 270x480 and 540x960 size
        // markers.
        return normalized.Contains("/VariantOverlay/", StringComparison.OrdinalIgnoreCase)
               || file.Contains("Variant_", StringComparison.OrdinalIgnoreCase)
               || file.Contains("beat_lab_fastmix", StringComparison.OrdinalIgnoreCase)
               || file.Contains("beat_preview", StringComparison.OrdinalIgnoreCase)
               || file.Contains("270x480", StringComparison.OrdinalIgnoreCase)
               || file.Contains("540x960", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the file name only, not the folder, and counts fast-mix and beat-preview names as
    /// Beat Lab output, which IsAllowedCarrierCandidate does not.
    /// </summary>
    private static bool LooksLikeBeatLabFxPreviewOutput(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var file = Path.GetFileName(path);
        return file.Contains("beat_lab_fastmix", StringComparison.OrdinalIgnoreCase)
               || file.Contains("Selected_Mix", StringComparison.OrdinalIgnoreCase)
               || file.Contains("Locked_Carrier", StringComparison.OrdinalIgnoreCase)
               || file.Contains("beat_preview", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Values copied into the locked-carrier slot's anchor, motion, peak and drop fields by
    /// TryApply.
    /// </summary>
    private sealed record CarrierEvidence(double Motion, double PeakSeconds, double DropConfidence, double AnchorX, double AnchorY);
}

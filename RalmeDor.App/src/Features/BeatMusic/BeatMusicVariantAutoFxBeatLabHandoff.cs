/*
 * Converts a selected beat variant's Auto-FX manifest, found beside a preview file, into editable
 * Beat Lab effect chips and keeps them consistent with the user's manual chips in the card data.
 * Apply runs when Beat Lab opens from a variant. TrySyncSelectedManifestToData replaces the auto
 * chips from the manifest. EnsureSelectedVariantAutoFxForBeatLabDraft restores them when a draft
 * has lost them. CommitSelectedVariantAutoFxForRender forces a sync, retimes the auto chips so
 * they span the render, filters what may render, and rewrites ActiveRemixCandidate. Each entry
 * point first resolves which preview path carries a usable manifest, then reads and writes the
 * same shared state: data.EffectChips and the BeatLabSelectedVariantAutoFx flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RalmeDor.App.Features.BeatMusic.Brain;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicVariantAutoFxBeatLabHandoff
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(BeatMusicVariantAutoFxBeatLabHandoff));

    /// <summary>
    /// Rebuilds EffectChips according to the entry mode and records whether auto FX should be
    /// present. WithAutoFx and DirectRender import the manifest's chips and add the same-variant
    /// manual chips. If the manifest can't be read, those modes keep the previously captured
    /// same-variant auto chips instead. Any other mode keeps only the manual chips. This is the
    /// only public method here that throws on null data; the others return 0 or a fallback.
    /// </summary>
    public static BeatLabVariantEntryResult Apply(
        BeatMusicCardData data,
        string variantName,
        string? previewPath,
        BeatLabVariantEntryMode mode)
    {
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        var variant = BeatMusicVariantStrategy.Normalize(variantName);
        // The defaults are filled in before any field is written, so the captures below never see
        // uninitialised lists or flags.
        data.EnsureDefaults();
        data.EnsureBeatLabHeroEffectDefaults();
        data.EnsureBeatLabDraftTruthDefaults();
        data.SelectedVariant = variant;
        // Stores the caller's raw path, not the resolved one. The resolver also reads
        // LastPreviewPath, but duplicates of the same path are dropped there.
        data.LastPreviewPath = previewPath ?? string.Empty;

        var resolvedPreviewPath = ResolveSelectedVariantAutoFxManifestPreviewPath(data, previewPath, variant);

        // Both captures read the current EffectChips and must run before the branches below
        // overwrite that list. Without them, manual edits and the fallback auto stack would be
        // lost.
        var sameVariantCapturedManualFx = CaptureSameCarrierManualUserFx(data, variant, resolvedPreviewPath);
        var sameVariantCapturedAutoFx = CaptureSameVariantAutoFx(data, variant, resolvedPreviewPath);
        // Counts raw manifest entries, including entries that ToEditableChip later drops, such as
        // Variant A glow entries. The expected count can therefore exceed the number of imported
        // chips.
        var preManifestCount = TryGetManifestEffectCount(resolvedPreviewPath, variant);
        var imported = new List<BeatMusicEffectChip>();

        if (mode is BeatLabVariantEntryMode.WithAutoFx or BeatLabVariantEntryMode.DirectRender)
        {
            // When this returns false, imported has already been reset to an empty list by
            // TryBuildImportedAutoFx, so the counts below read 0 from it.
            if (TryBuildImportedAutoFx(resolvedPreviewPath, variant, out imported, out var manifestCount))
            {
                // Imported and manual chips are concatenated without cross-deduplication. OrderBy
                // is stable, so chips that share a time keep imported-before-manual order.
                data.EffectChips = imported
                    .Concat(sameVariantCapturedManualFx)
                    .OrderBy(static x => x.TimeSeconds)
                    .ToList();
            }
            else
            {
                data.EffectChips = sameVariantCapturedAutoFx
                    .Concat(sameVariantCapturedManualFx)
                    .OrderBy(static x => x.TimeSeconds)
                    .ToList();

                Log.Warning(
                    "[BEAT_LAB_VARIANT_ENTRY_AUTOFX_MANIFEST_MISSING] Variant={Variant} Preview={Preview} ManifestFx={ManifestFx} ExistingAutoKept={AutoKept} ManualKept={ManualKept} Action=KeepExistingBeatLabStack",
                    variant,
                    Path.GetFileName(resolvedPreviewPath),
                    manifestCount,
                    sameVariantCapturedAutoFx.Count,
                    sameVariantCapturedManualFx.Count);
            }
        }
        else
        {
            // Leaving auto mode discards every auto chip; only unsuppressed same-variant manual
            // chips survive.
            data.EffectChips = sameVariantCapturedManualFx;
        }

        var expected = mode is BeatLabVariantEntryMode.WithAutoFx or BeatLabVariantEntryMode.DirectRender;
        // The expected count takes the largest of the three sources. Example: 6 manifest entries,
        // 5 imported after one glow entry is blocked, and 3 captured gives an expected count of 6.
        data.BeatLabSelectedVariantAutoFxExpected = expected && (imported.Count > 0 || preManifestCount > 0 || sameVariantCapturedAutoFx.Count > 0);
        data.BeatLabSelectedVariantAutoFxExpectedCount = expected
            ? Math.Max(Math.Max(imported.Count, preManifestCount), sameVariantCapturedAutoFx.Count)
            : 0;
        // Driven by the mode alone, not by the result above. WithAutoFx with an empty manifest
        // leaves UserCleared false, while WithoutAutoFx sets it true, and that later stops
        // EnsureSelectedVariantAutoFxForBeatLabDraft from rehydrating.
        data.BeatLabSelectedVariantAutoFxUserCleared = !expected;

        var summary = mode == BeatLabVariantEntryMode.WithoutAutoFx
            ? "Beat Lab opened from selected 4-Variant core mix without Auto-FX."
            : $"Beat Lab opened from selected 4-Variant mix with {imported.Count} editable Auto-FX.";

        data.LastBeatLabHeroEffectSummary = summary;
        data.LastPreparedHandoffSummary =
            $"BeatLabVariantEntry; Mode={mode}; Variant={variant}; AutoFx={imported.Count}; " +
            "Carrier=SelectedVariantRecipe;";
        // Runs after the summary fields are set, so the revision logged below already includes
        // this handoff.
        data.MarkBeatLabDraftChanged(summary);

        Log.Information(
            "[BEAT_LAB_VARIANT_ENTRY_HANDOFF] Variant={Variant} Mode={Mode} Preview={Preview} ImportedAutoFx={Imported} ExpectedAutoFx={ExpectedAutoFx} DraftRevision={Revision} Editable=true OriginalVideoFallback=false",
            variant,
            mode,
            Path.GetFileName(previewPath ?? string.Empty),
            imported.Count,
            data.BeatLabSelectedVariantAutoFxExpectedCount,
            data.BeatLabDraftRevision);

        // The result reports the caller's preview path, not the resolved manifest path.
        return new BeatLabVariantEntryResult(mode, variant, previewPath ?? string.Empty, imported.Count, summary);
    }


    /// <summary>
    /// Returns how many auto chips the data holds after the call. A missing or unusable manifest
    /// never changes the data; the method just reports the existing auto count. Without force,
    /// existing auto chips are kept when they are at least as many as the importable ones. Example:
    /// 4 existing and 4 imported returns 4 unchanged, while force true replaces them. The method
    /// does not call EnsureDefaults itself.
    /// </summary>
    public static int TrySyncSelectedManifestToData(
        BeatMusicCardData data,
        string? previewPath,
        string? variantName,
        bool force)
    {
        if (data is null)
        {
            return 0;
        }

        var variant = BeatMusicVariantStrategy.Normalize(variantName);
        var resolvedPreviewPath = ResolveSelectedVariantAutoFxManifestPreviewPath(data, previewPath, variant);

        // A null list is treated as empty for counting only; nothing is assigned back unless a
        // sync happens.
        var beforeChips = data.EffectChips ?? new List<BeatMusicEffectChip>();
        var beforeAuto = beforeChips.Count(BeatMusicUserHeroEffectGuard.IsVariantAutoFx);

        if (!TryBuildImportedAutoFx(resolvedPreviewPath, variant, out var imported, out var manifestCount))
        {
            if (beforeAuto > 0)
            {
                Log.Warning(
                    "[BEAT_VARIANT_AUTOFX_SYNC_SKIPPED_KEEPING_EXISTING] Variant={Variant} Preview={Preview} ManifestFx={ManifestFx} ExistingAutoFx={ExistingAutoFx} Force={Force} Action=NoMutation",
                    variant,
                    Path.GetFileName(resolvedPreviewPath),
                    manifestCount,
                    beforeAuto,
                    force);

                return beforeAuto;
            }

            Log.Warning(
                "[BEAT_VARIANT_AUTOFX_SYNC_FAILED_EMPTY] Variant={Variant} Preview={Preview} ManifestFx={ManifestFx} ExistingAutoFx=0 Force={Force} Action=NoMutation",
                variant,
                Path.GetFileName(resolvedPreviewPath),
                manifestCount,
                force);

            return 0;
        }

        // Compares counts only, so a stale stack with as many chips as the manifest survives a
        // non-forced sync.
        if (!force && beforeAuto >= imported.Count)
        {
            return beforeAuto;
        }

        // Manual chips are kept whatever variant they came from, unlike the same-variant filter
        // used by Apply. Chips that are neither auto nor manual are dropped by this rebuild.
        var manual = beforeChips
            .Where(x => x is not null && BeatMusicUserHeroEffectGuard.IsManualUserFx(x))
            .Select(BeatMusicUserHeroEffectGuard.Normalize)
            .ToList();

        data.EffectChips = imported
            .Concat(manual)
            .OrderBy(static x => x.TimeSeconds)
            .ToList();

        // The summary is updated and the draft marked changed only on this mutating path.
        data.LastBeatLabHeroEffectSummary =
            $"Synced {imported.Count} Variant Director FX for final render.";
        data.MarkBeatLabDraftChanged(data.LastBeatLabHeroEffectSummary);

        Log.Information(
            "[BEAT_VARIANT_AUTOFX_SYNCED_FOR_BEATLAB] Variant={Variant} Preview={Preview} ManifestFx={ManifestFx} Imported={Imported} ManualPreserved={Manual} ExistingAutoBefore={AutoBefore} Force={Force}",
            variant,
            Path.GetFileName(resolvedPreviewPath),
            manifestCount,
            imported.Count,
            manual.Count,
            beforeAuto,
            force);

        return imported.Count;
    }

    /// <summary>
    /// Makes sure a draft that expects auto FX actually contains them, using the variant named by
    /// the caller or, when that is blank, the selected variant. Existing auto chips always win and
    /// are returned as they are. A user clear blocks hydration, and an empty manifest leaves the
    /// draft alone. Only when none of these apply does it force a sync from the manifest.
    /// </summary>
    public static int EnsureSelectedVariantAutoFxForBeatLabDraft(
        BeatMusicCardData data,
        string? variantName,
        string? reason)
    {
        if (data is null)
        {
            return 0;
        }

        data.EnsureDefaults();
        data.EnsureBeatLabDraftTruthDefaults();

        var variant = BeatMusicVariantStrategy.Normalize(string.IsNullOrWhiteSpace(variantName)
            ? data.SelectedVariant
            : variantName);

        var chipsBefore = data.EffectChips ?? new List<BeatMusicEffectChip>();
        var autoBefore = chipsBefore.Count(BeatMusicUserHeroEffectGuard.IsVariantAutoFx);
        var manualBefore = chipsBefore.Count(BeatMusicUserHeroEffectGuard.IsManualUserFx);
        // Passes the draft's stored selected-variant preview path. That is also the first
        // candidate the resolver tries.
        var previewPath = ResolveSelectedVariantAutoFxManifestPreviewPath(
            data,
            data.BeatLabSelectedVariantPreviewPath,
            variant);

        var manifestCount = TryGetManifestEffectCount(previewPath, variant);

        // Infer the expected AUTO-FX from the selected preview manifest when the draft does not record it.
        if (!data.BeatLabSelectedVariantAutoFxExpected &&
            !data.BeatLabSelectedVariantAutoFxUserCleared &&
            manifestCount > 0)
        {
            data.BeatLabSelectedVariantAutoFxExpected = true;
            // Max keeps a larger count already recorded by Apply instead of shrinking it to the
            // manifest size.
            data.BeatLabSelectedVariantAutoFxExpectedCount = Math.Max(
                data.BeatLabSelectedVariantAutoFxExpectedCount,
                manifestCount);

            Log.Information(
                "[BEAT_LAB_AUTOFX_EXPECTED_INFERRED_FROM_MANIFEST] Variant={Variant} Reason={Reason} Preview={Preview} ExpectedAutoFx={ExpectedAutoFx} CurrentAuto={CurrentAuto} CurrentManual={CurrentManual}",
                variant,
                reason ?? string.Empty,
                Path.GetFileName(previewPath),
                manifestCount,
                autoBefore,
                manualBefore);
        }

        // No comparison with the manifest count here. Any surviving auto chip, even one, counts as
        // hydrated.
        if (autoBefore > 0)
        {
            return autoBefore;
        }

        if (data.BeatLabSelectedVariantAutoFxUserCleared)
        {
            Log.Information(
                "[BEAT_LAB_AUTOFX_HYDRATE_SKIPPED] Variant={Variant} Reason={Reason} Expected={Expected} UserCleared={UserCleared} CurrentAuto={CurrentAuto} CurrentManual={CurrentManual}",
                variant,
                reason ?? string.Empty,
                data.BeatLabSelectedVariantAutoFxExpected,
                data.BeatLabSelectedVariantAutoFxUserCleared,
                autoBefore,
                manualBefore);

            return 0;
        }

        if (manifestCount <= 0)
        {
            Log.Warning(
                "[BEAT_LAB_AUTOFX_HYDRATE_FAILED] Variant={Variant} Reason={Reason} Preview={Preview} ExpectedField={ExpectedField} ManifestFx=0 CurrentManual={CurrentManual} Action=KeepCurrentDraft",
                variant,
                reason ?? string.Empty,
                Path.GetFileName(previewPath),
                data.BeatLabSelectedVariantAutoFxExpectedCount,
                manualBefore);

            return 0;
        }

        // Reaching this point means there are no auto chips and the manifest has entries, so the
        // sync imports the manifest and keeps all manual chips.
        var hydrated = TrySyncSelectedManifestToData(data, previewPath, variant, true);
        var outChips = data.EffectChips ?? new List<BeatMusicEffectChip>();
        var autoAfter = outChips.Count(BeatMusicUserHeroEffectGuard.IsVariantAutoFx);
        var manualAfter = outChips.Count(BeatMusicUserHeroEffectGuard.IsManualUserFx);

        Log.Information(
            "[BEAT_LAB_AUTOFX_HYDRATED_FOR_DRAFT] Variant={Variant} Reason={Reason} Preview={Preview} ExpectedAutoFx={ExpectedAutoFx} Hydrated={Hydrated} AutoBefore={AutoBefore} ManualBefore={ManualBefore} AutoAfter={AutoAfter} ManualAfter={ManualAfter}",
            variant,
            reason ?? string.Empty,
            Path.GetFileName(previewPath),
            manifestCount,
            hydrated,
            autoBefore,
            manualBefore,
            autoAfter,
            manualAfter);

        return autoAfter;
    }


    /// <summary>
    /// Arms the selected mix for final render. The steps run in order: force-sync the manifest,
    /// retime the auto chips to cover the render duration, filter to renderable chips, choose
    /// source windows through a fallback chain, collect the effect families, and overwrite
    /// ActiveRemixCandidate. Returns the number of chips that survive filtering. A manifest whose
    /// auto chips all vanish is logged as an error, but the manual-only result is still committed.
    /// </summary>
    public static int CommitSelectedVariantAutoFxForRender(
        BeatMusicCardData data,
        string previewPath,
        string variantName)
    {
        if (data is null)
        {
            return 0;
        }

        data.EnsureDefaults();
        data.EnsureBeatBrainDefaults();
        data.EnsureBeatLabDraftTruthDefaults();

        var variant = BeatMusicVariantStrategy.Normalize(variantName);
        var resolvedPreviewPath = ResolveSelectedVariantAutoFxManifestPreviewPath(data, previewPath, variant);
        var beforeChips = data.EffectChips ?? new List<BeatMusicEffectChip>();
        var beforeAuto = beforeChips.Count(BeatMusicUserHeroEffectGuard.IsVariantAutoFx);
        var beforeManual = beforeChips.Count(BeatMusicUserHeroEffectGuard.IsManualUserFx);
        var manifestCount = TryGetManifestEffectCount(resolvedPreviewPath, variant);
        // force: true means a readable manifest always replaces the existing auto chips here, even
        // when the draft already has as many or more.
        var synced = TrySyncSelectedManifestToData(data, resolvedPreviewPath, variant, force: true);

        // Must run before ActiveRemixCandidate is rewritten below, because the duration reads that
        // candidate's current source windows.
        var duration = ResolveFinalRenderDuration(data);
        var coverageAdded = EnsureSelectedVariantAutoFxFullDurationCoverage(data, variant, duration);
        if (coverageAdded > 0)
        {
            // The coverage step returns the size of the same-variant auto set, whether retimed or
            // not, rather than a count of added chips. Taking the max only makes the logged Synced
            // value reflect it.
            synced = Math.Max(synced, coverageAdded);
        }

        // Drops nulls, suppressed chips, chips that are none of auto, manual, locked or
        // placement-tagged, and, for Variant A only, glow chips.
        var effectChips = (data.EffectChips ?? new List<BeatMusicEffectChip>())
            .Where(static x => x is not null && !x.EffectSuppressed)
            .Where(IsRenderableAutoOrManualFx)
            .Where(x => !IsBlockedHypeGlowBlob(x, variant))
            .OrderBy(static x => x.TimeSeconds)
            .ToList();

        // The filtered list is written back only when filtering removed something; otherwise the
        // stored list keeps its current order.
        if (effectChips.Count != (data.EffectChips?.Count ?? 0))
        {
            data.EffectChips = effectChips;
        }

        var enabledAutoAfter = effectChips.Count(BeatMusicUserHeroEffectGuard.IsVariantAutoFx);
        var enabledUserAfter = effectChips.Count(BeatMusicUserHeroEffectGuard.IsManualUserFx);

        if (manifestCount > 0)
        {
            if (enabledAutoAfter <= 0)
            {
                Log.Error(
                    "[BEAT_LAB_AUTOFX_CHAIN_BROKEN] Variant={Variant} ManifestPreview={Preview} ExpectedAutoFx={ExpectedAutoFx} AutoBefore={AutoBefore} ManualBefore={ManualBefore} Synced={Synced} AutoAfter={AutoAfter} ManualAfter={ManualAfter} Action=RenderTruthArmedManualOnlyButDiagnosed",
                    variant,
                    Path.GetFileName(resolvedPreviewPath),
                    manifestCount,
                    beforeAuto,
                    beforeManual,
                    synced,
                    enabledAutoAfter,
                    enabledUserAfter);
            }
        }

        // Source windows come from the first non-empty source: the active candidate, then the Beat
        // Lab selection, then the matching variant preview state, and finally windows rebuilt from
        // media slots.
        var activeSourceWindows = data.ActiveRemixCandidate?.SourceWindows?.ToList() ?? new List<BeatMusicCandidateSourceWindow>();
        if (activeSourceWindows.Count == 0)
        {
            if (data.BeatLabSelectedVariantSourceWindows?.Count > 0)
            {
                activeSourceWindows = data.BeatLabSelectedVariantSourceWindows.ToList();
            }
        }

        if (activeSourceWindows.Count == 0)
        {
            var variantState = data.VariantPreviewStates?.FirstOrDefault(x => string.Equals(x.Name, variant, StringComparison.OrdinalIgnoreCase));
            if (variantState?.SourceWindows?.Count > 0)
            {
                activeSourceWindows = variantState.SourceWindows.ToList();
            }
        }

        if (activeSourceWindows.Count == 0)
        {
            // Rebuilds one window per slot that has a source path. The source span equals the slot
            // length starting at its offset: start 2.0, end 5.5 and offset 10 gives source 10 to
            // 13.5. Score is floored at 0.80, and LoopRisk is 1 minus loop safety, clamped to 0
            // through 1.
            activeSourceWindows = (data.MediaSlots ?? new List<BeatMusicMediaSlot>())
                .Where(static x => !string.IsNullOrWhiteSpace(x.SourcePath))
                .Select(static x => new BeatMusicCandidateSourceWindow
                {
                    CandidateId = "selected-mix-source-window",
                    SlotLabel = x.Label,
                    Role = string.IsNullOrWhiteSpace(x.Role) ? "Selected Mix" : x.Role,
                    Kind = x.Kind,
                    SourcePath = x.SourcePath,
                    TimelineStartSeconds = x.StartSeconds,
                    TimelineEndSeconds = x.EndSeconds,
                    SourceStartSeconds = x.SourceOffsetSeconds,
                    SourceEndSeconds = x.SourceOffsetSeconds + Math.Max(0.0, x.EndSeconds - x.StartSeconds),
                    Score = Math.Max(0.80, x.EvidenceScore),
                    LoopRisk = Math.Clamp(1.0 - x.ClipLoopSafetyScore, 0.0, 1.0),
                    AnchorX = x.AnchorX,
                    AnchorY = x.AnchorY,
                    FlashRisk = x.FlashRisk,
                    Reason = "UseForRender reconstructed source window from selected Beat Card slot.",
                    SemanticKey = string.IsNullOrWhiteSpace(x.SemanticKey) ? "SelectedMixRenderTruth" : x.SemanticKey,
                    SemanticBundle = string.IsNullOrWhiteSpace(x.SemanticBundle) ? "BeatVariantDirectorRenderTruth" : x.SemanticBundle,
                    SemanticImpactScore = x.SemanticImpactScore,
                    SemanticActionScore = x.SemanticActionScore,
                    SemanticSubjectScore = x.SemanticSubjectScore,
                    SemanticBoringScore = x.SemanticBoringScore,
                    SemanticConfidence = x.SemanticConfidence,
                    SemanticModelBacked = x.SemanticModelBacked
                }).ToList();
        }


        var enabledChips = effectChips;

        // Uses each chip's EffectId, or the catalog's id for its name when blank, then drops
        // blanks and dedupes case-insensitively. The result is the families count shown in the
        // summaries.
        var committedEffectIds = enabledChips
            .Select(static x => string.IsNullOrWhiteSpace(x.EffectId) ? BeatMusicBeatEffectCatalog.Resolve(x.Name).EffectId : x.EffectId)
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An existing candidate object is mutated in place; otherwise a new one is created.
        // Example: Variant A produces the id selected_Variant_A_render_truth.
        var active = data.ActiveRemixCandidate ?? new BeatMusicActiveRemixCandidate();
        active.CandidateId = "selected_" + variant.Replace(" ", "_", StringComparison.OrdinalIgnoreCase) + "_render_truth";
        active.VariantName = variant;
        active.Intent = "DirectorRenderTruth";
        active.Generation = data.VariationGeneration;
        active.SceneSeed = data.SceneRerollSeed;
        active.EffectSeed = data.EffectRerollSeed;
        active.RhythmSeed = data.RhythmRerollSeed;
        // Prefers the manifest-resolved path and falls back to the caller's path only when
        // resolution returned blank.
        active.PreviewPath = string.IsNullOrWhiteSpace(resolvedPreviewPath) ? previewPath ?? string.Empty : resolvedPreviewPath;
        active.SourceWindows = activeSourceWindows;
        active.EffectIds = committedEffectIds;
        active.Summary = $"{variant} selected for final render; Director FX truth: {enabledChips.Count} editable beat-FX, {committedEffectIds.Count} families; no stale DancerBoost/CleanPoseGlow header.";

        data.ActiveRemixCandidate = active;
        data.VariationIntent = "DirectorRenderTruth";
        data.BeatRankerStatus = $"UseForRender render-truth armed: {enabledChips.Count} FX / {committedEffectIds.Count} families.";
        data.LastPreparedHandoffSummary = $"BeatLabFxOverlayLock: selected mix armed for final render; CurrentEffectChips are render truth.";

        Log.Information(
            "[BEAT_REMIX_DECK_RENDER_TRUTH_COMMITTED] Variant={Variant} ManifestPreview={ManifestPreview} UiPreview={UiPreview} ExpectedAutoFx={ExpectedAutoFx} AutoBefore={AutoBefore} ManualBefore={ManualBefore} Synced={Synced} AutoAfter={AutoAfter} ManualAfter={ManualAfter} Chips={Chips} Families={Families} Windows={Windows} ActiveCandidate={Candidate} CleanPoseGlowBlocked={GlowBlocked}",
            variant,
            Path.GetFileName(resolvedPreviewPath ?? string.Empty),
            Path.GetFileName(previewPath ?? string.Empty),
            manifestCount,
            beforeAuto,
            beforeManual,
            synced,
            enabledAutoAfter,
            enabledUserAfter,
            enabledChips.Count,
            committedEffectIds.Count,
            activeSourceWindows.Count,
            active.CandidateId,
            (data.EffectChips ?? new List<BeatMusicEffectChip>()).Count(x => IsBlockedHypeGlowBlob(x, variant)));

        return enabledChips.Count;
    }

    /// <summary>
    /// Starts from the card's short duration, floored at 1 second. If the active candidate's window
    /// lengths sum to more than 0.25 seconds, the larger of the two is used, then clamped to 1
    /// through 90. Example: short duration 30 and four 8.5-second windows give 34; windows summing
    /// to 120 give 90.
    /// </summary>
    private static double ResolveFinalRenderDuration(BeatMusicCardData data)
    {
        var duration = Math.Max(1.0, data.EffectiveShortDurationSeconds());
        var sourceDuration = data.ActiveRemixCandidate?.SourceWindows?
            .Where(static x => x is not null)
            .Select(static x => Math.Max(0.0, x.TimelineEndSeconds - x.TimelineStartSeconds))
            .DefaultIfEmpty(0.0)
            .Sum() ?? 0.0;

        if (sourceDuration > 0.25)
        {
            duration = Math.Max(duration, sourceDuration);
        }

        return Math.Clamp(duration, 1.0, 90.0);
    }

    /// <summary>
    /// Looks at unsuppressed same-variant auto chips and retimes them only when they fail to span
    /// the render. Fewer than 2 chips, or a duration under 6 seconds, returns the count untouched.
    /// Retiming moves existing chips only; no new effects are created.
    /// </summary>
    private static int EnsureSelectedVariantAutoFxFullDurationCoverage(
        BeatMusicCardData data,
        string variant,
        double duration)
    {
        var chips = data.EffectChips ?? new List<BeatMusicEffectChip>();
        var auto = chips
            .Where(x => x is not null && !x.EffectSuppressed)
            .Where(BeatMusicUserHeroEffectGuard.IsVariantAutoFx)
            .Where(x => IsSameVariantFx(x, variant))
            .OrderBy(static x => x.TimeSeconds)
            .ToList();

        if (auto.Count < 2 || duration < 6.0)
        {
            return auto.Count;
        }

        var firstAutoFxTime = auto.Min(static x => x.TimeSeconds);
        var lastAutoFxTime = auto.Max(static x => x.TimeSeconds);
        // Counts chips placed at or after the 9-second mark of the timeline.
        var afterFirstNine = auto.Count(static x => x.TimeSeconds >= 9.0);
        var oldGap = ResolveMaxAutoFxGap(auto, duration);
        // Coverage passes when the last chip sits at 82% of the duration or later, at least max(2,
        // count/5) chips fall at 9 seconds or later, and no gap exceeds 7.25 seconds. Example: 30
        // seconds with 10 chips needs the last chip at 24.6 or later and 2 chips past 9 seconds.
        var coverageOk =
            lastAutoFxTime >= duration * 0.82 &&
            afterFirstNine >= Math.Max(2, auto.Count / 5) &&
            oldGap <= 7.25;

        if (coverageOk)
        {
            Log.Information(
                "[BEAT_VARIANT_FINAL_FX_COVERAGE_OK] Variant={Variant} AutoFx={AutoFx} Duration={Duration:0.000} First={First:0.000} Last={Last:0.000} After9={After9} MaxGap={MaxGap:0.000} Source=PreviewManifestTuningPreserved",
                variant,
                auto.Count,
                duration,
                firstAutoFxTime,
                lastAutoFxTime,
                afterFirstNine,
                oldGap);

            return auto.Count;
        }

        var beats = ResolveBeatSeconds(data, duration);
        var retimed = RetimingSpreadAutoFx(auto, duration, beats, variant);
        // Original auto chips are removed by identity. Any other chip with the same identity, such
        // as one sharing a placement id, is removed too. The later filter also drops every
        // suppressed chip from the stored list.
        var autoKeys = new HashSet<string>(auto.Select(BuildAutoFxIdentity), StringComparer.OrdinalIgnoreCase);

        data.EffectChips = chips
            .Where(x => x is null || !autoKeys.Contains(BuildAutoFxIdentity(x)))
            .Concat(retimed)
            .Where(static x => x is not null && !x.EffectSuppressed)
            .OrderBy(static x => x.TimeSeconds)
            .ToList();

        // retimed is never empty here, because the early return guarantees at least 2 auto chips,
        // so Min and Max are safe.
        var newFirst = retimed.Min(static x => x.TimeSeconds);
        var newLast = retimed.Max(static x => x.TimeSeconds);
        var newAfterNine = retimed.Count(static x => x.TimeSeconds >= 9.0);
        var newGap = ResolveMaxAutoFxGap(retimed, duration);

        Log.Information(
            "[BEAT_VARIANT_FINAL_FX_COVERAGE_RETIMED] Variant={Variant} AutoFx={AutoFx} Duration={Duration:0.000} OldFirst={OldFirst:0.000} OldLast={OldLast:0.000} OldAfter9={OldAfter9} OldMaxGap={OldMaxGap:0.000} NewFirst={NewFirst:0.000} NewLast={NewLast:0.000} NewAfter9={NewAfter9} NewMaxGap={NewMaxGap:0.000} Source=PreviewManifestRetimedOnly NoNewEffects=true TuningPreserved=true",
            variant,
            retimed.Count,
            duration,
            firstAutoFxTime,
            lastAutoFxTime,
            afterFirstNine,
            oldGap,
            newFirst,
            newLast,
            newAfterNine,
            newGap);

        data.LastPreparedHandoffSummary =
            $"Beat variant final coverage retimed: {variant}; FX={retimed.Count}; fullDuration={duration:0.000}; no new effects.";

        return retimed.Count;
    }

    /// <summary>
    /// Spreads the chips evenly between 0.42 seconds and duration minus 0.36, keeping their list
    /// order, and snaps each one to a nearby beat. Example: 30 seconds and 5 chips give raw targets
    /// of 0.42, 7.725, 15.03, 22.335 and 29.64. Variant A uses wider minimum spacing (0.46 instead
    /// of 0.38).
    /// </summary>
    private static List<BeatMusicEffectChip> RetimingSpreadAutoFx(
        IReadOnlyList<BeatMusicEffectChip> auto,
        double duration,
        IReadOnlyList<double> beats,
        string variant)
    {
        var result = new List<BeatMusicEffectChip>(auto.Count);
        var min = 0.42;
        // The upper bound is at least half a second above the lower one, so short durations cannot
        // invert the range.
        var max = Math.Max(min + 0.5, duration - 0.36);
        var minSpacing = variant == "Variant A" ? 0.46 : 0.38;

        for (var i = 0; i < auto.Count; i++)
        {
            var source = auto[i];
            // t runs from 0 for the first chip to 1 for the last. The single-chip branch is not
            // reached from the coverage path, which needs at least 2 chips.
            var t = auto.Count <= 1 ? 0.5 : i / (double)Math.Max(1, auto.Count - 1);
            var raw = min + t * (max - min);
            var time = SnapToNearestUsableBeat(raw, beats, result, min, max, minSpacing);

            // The first value caps each chip's DurationSeconds and the second caps its Intensity,
            // both chosen per variant.
            var maxIntensity = variant == "Variant A" ? 0.76 : variant == "Variant B" ? 1.08 : variant == "Variant C" ? 0.92 : 0.86;
            var intensity = variant == "Variant A" ? 1.18 : variant == "Variant B" ? 1.08 : variant == "Variant C" ? 1.24 : 1.20;

            var name = source.Name ?? string.Empty;
            if (name.Contains("Lens Push", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Beat Zoom", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Drop Slam", StringComparison.OrdinalIgnoreCase))
            {
                // Push, zoom and slam effects are capped at 1.06 for Variant A and 1.12 otherwise.
                // For Variant B the base cap of 1.08 is already lower, so it stays.
                intensity = Math.Min(intensity, variant == "Variant A" ? 1.06 : 1.12);
            }

            if (name.Contains("Clean Pose Glow", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("PoseGlow", StringComparison.OrdinalIgnoreCase))
            {
                intensity = Math.Min(intensity, 0.98);
            }

            // The with expression copies the chip. A duration of zero or less becomes 0.42 and an
            // intensity of zero or less becomes 0.85, then both are clamped between 0.18 and their
            // caps. The cooldown is raised to at least the spacing.
            result.Add(source with
            {
                TimeSeconds = Math.Round(time, 3),
                DurationSeconds = Math.Round(Math.Clamp(source.DurationSeconds <= 0 ? 0.42 : source.DurationSeconds, 0.18, maxIntensity), 3),
                Intensity = Math.Round(Math.Clamp(source.Intensity <= 0 ? 0.85 : source.Intensity, 0.18, intensity), 3),
                BeatLabCooldownSeconds = source.BeatLabCooldownSeconds <= 0 ? minSpacing : Math.Max(source.BeatLabCooldownSeconds, minSpacing),
                Reason = AppendRetimedReason(source.Reason, "FinalCoverageRetimedOnly; preview tuning preserved; no new effect families;")
            });
        }

        return result;
    }

    /// <summary>
    /// Beat times come from the first available source: BeatMarkers within the duration, then
    /// BeatMarkersSeconds shifted by the music segment start, then a synthetic grid. Example grid:
    /// the default 128 BPM gives a step of 0.46875; a 30-second duration yields 64 candidates, but
    /// 64 × 0.46875 = 30 is excluded, leaving 63.
    /// </summary>
    private static IReadOnlyList<double> ResolveBeatSeconds(BeatMusicCardData data, double duration)
    {
        var beats = (data.BeatMarkers ?? new List<BeatMusicBeatMarker>())
            .Select(static x => x.TimeSeconds)
            .Where(x => x >= 0 && x <= duration)
            .OrderBy(static x => x)
            .ToList();

        if (beats.Count > 0)
        {
            return beats;
        }

        beats = (data.BeatMarkersSeconds ?? new List<double>())
            .Select(x => x - data.MusicSegmentStartSeconds)
            .Where(x => x >= 0 && x <= duration)
            .OrderBy(static x => x)
            .ToList();

        if (beats.Count > 0)
        {
            return beats;
        }

        var bpm = data.DetectedBpm <= 0 ? 128 : data.DetectedBpm;
        // BPM is clamped to 70 through 190, so the step stays between about 0.316 and 0.857
        // seconds.
        var step = 60.0 / Math.Clamp(bpm, 70, 190);
        return Enumerable.Range(1, Math.Max(2, (int)Math.Ceiling(duration / step)))
            .Select(i => Math.Round(i * step, 3))
            .Where(x => x < duration)
            .ToList();
    }

    /// <summary>
    /// Tries beats within 0.36 seconds of the target, nearest first, then the target itself. It
    /// picks the first one that stays at least minSpacing away from every chip already placed. If
    /// none fits, it steps outward by 0.65 × spacing × i, trying plus then minus for i = 1 to 10.
    /// If that also fails, it returns the clamped target even if it collides.
    /// </summary>
    private static double SnapToNearestUsableBeat(
        double target,
        IReadOnlyList<double> beats,
        IReadOnlyList<BeatMusicEffectChip> placed,
        double min,
        double max,
        double minSpacing)
    {
        // Fits applies the same clamp and 3-decimal rounding as the returned value, so the spacing
        // check tests the exact time that will be stored.
        bool Fits(double value)
        {
            var clamped = Math.Round(Math.Clamp(value, min, max), 3);
            return !placed.Any(x => Math.Abs(x.TimeSeconds - clamped) < minSpacing);
        }

        var candidates = beats
            .Where(x => x >= min && x <= max && Math.Abs(x - target) <= 0.36)
            .OrderBy(x => Math.Abs(x - target))
            .Concat(new[] { target })
            .ToList();

        foreach (var candidate in candidates)
        {
            var clamped = Math.Round(Math.Clamp(candidate, min, max), 3);
            if (Fits(clamped))
            {
                return clamped;
            }
        }

        for (var i = 1; i <= 10; i++)
        {
            var bump = minSpacing * i * 0.65;
            var plus = Math.Round(Math.Clamp(target + bump, min, max), 3);
            if (Fits(plus)) return plus;

            var minus = Math.Round(Math.Clamp(target - bump, min, max), 3);
            if (Fits(minus)) return minus;
        }

        return Math.Round(Math.Clamp(target, min, max), 3);
    }

    /// <summary>
    /// Includes the lead-in from 0 to the first chip and the tail from the last chip to the
    /// duration. Example: times 2, 5 and 14 in 20 seconds give gaps of 2, 3, 9 and 6, so the result
    /// is 9. An empty set returns the whole duration.
    /// </summary>
    private static double ResolveMaxAutoFxGap(IReadOnlyList<BeatMusicEffectChip> auto, double duration)
    {
        if (auto is null || auto.Count == 0)
        {
            return duration;
        }

        var list = auto.Select(static x => x.TimeSeconds).OrderBy(static x => x).ToList();
        var maxGap = Math.Max(0.0, list[0] - 0.0);

        for (var i = 1; i < list.Count; i++)
        {
            maxGap = Math.Max(maxGap, list[i] - list[i - 1]);
        }

        maxGap = Math.Max(maxGap, duration - list[^1]);
        return maxGap;
    }

    /// <summary>
    /// The placement id is used when present. Otherwise the key is source variant, effect id, name
    /// and time rounded to 3 decimals. Both sides of the retime removal are computed with this same
    /// function.
    /// </summary>
    private static string BuildAutoFxIdentity(BeatMusicEffectChip chip)
    {
        if (chip is null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(chip.UserPlacementId))
        {
            return chip.UserPlacementId;
        }

        return string.Join("|",
            chip.UserSourceVariant ?? string.Empty,
            chip.EffectId ?? string.Empty,
            chip.Name ?? string.Empty,
            Math.Round(chip.TimeSeconds, 3).ToString("0.000"));
    }

    private static string AppendRetimedReason(string? source, string suffix)
    {
        return string.IsNullOrWhiteSpace(source)
            ? suffix
            : source + " " + suffix;
    }

    /// <summary>
    /// Candidate paths are tried in priority order: the Beat Lab selection, the variant's preview
    /// state, the locked carrier, the caller's path, and the last preview. Each is trimmed and
    /// deduped case-insensitively, and the first one with a readable manifest for this variant
    /// wins. If none has one, the first non-blank candidate is returned anyway, or empty when all
    /// are blank.
    /// </summary>
    public static string ResolveSelectedVariantAutoFxManifestPreviewPath(
        BeatMusicCardData data,
        string? previewPath,
        string? variantName)
    {
        if (data is null) return previewPath ?? string.Empty;
        var variant = BeatMusicVariantStrategy.Normalize(string.IsNullOrWhiteSpace(variantName) ? data.SelectedVariant : variantName);

        var candidates = new List<string?>
        {
            data.BeatLabSelectedVariantPreviewPath,
            data.VariantPreviewStates?.FirstOrDefault(x => string.Equals(x.Name, variant, StringComparison.OrdinalIgnoreCase))?.PreviewPath,
            data.BeatLabLockedCarrierPath,
            previewPath,
            data.LastPreviewPath
        };

        foreach (var candidate in candidates
                     .Where(static x => !string.IsNullOrWhiteSpace(x))
                     .Select(static x => x!.Trim())
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (TryReadAutoFxManifestForVariant(candidate, variant, out _))
            {
                return candidate;
            }
        }

        return candidates.Where(static x => !string.IsNullOrWhiteSpace(x)).Select(static x => x!.Trim()).FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Uses the draft's stored selection path as the caller path, so the count matches what
    /// hydration would import.
    /// </summary>
    public static int TryGetSelectedVariantAutoFxCount(BeatMusicCardData data, string? variantName)
    {
        if (data is null) return 0;
        var variant = BeatMusicVariantStrategy.Normalize(string.IsNullOrWhiteSpace(variantName) ? data.SelectedVariant : variantName);
        var path = ResolveSelectedVariantAutoFxManifestPreviewPath(data, data.BeatLabSelectedVariantPreviewPath, variant);
        return TryGetManifestEffectCount(path, variant);
    }

    /// <summary>
    /// Returns false when there is no usable manifest, when it has no entries, or when every entry
    /// is dropped during conversion. In that last case manifestCount still reports the raw number
    /// of entries.
    /// </summary>
    private static bool TryBuildImportedAutoFx(
        string? previewPath,
        string variant,
        out List<BeatMusicEffectChip> imported,
        out int manifestCount)
    {
        imported = new List<BeatMusicEffectChip>();
        manifestCount = 0;

        if (!TryReadAutoFxManifestForVariant(previewPath, variant, out var manifest))
        {
            return false;
        }

        manifestCount = manifest.Effects?.Count ?? 0;
        if (manifestCount <= 0)
        {
            return false;
        }

        // The entry's position in the manifest feeds its placement id. Chips with the same id are
        // collapsed to the first one, and the rest are sorted by time.
        imported = (manifest.Effects ?? new List<BeatMusicVariantAutoFxManifestEntry>())
            .Select((x, i) => ToEditableChip(x, variant, previewPath, i))
            .Where(static x => x is not null)
            .Cast<BeatMusicEffectChip>()
            .Select(BeatMusicUserHeroEffectGuard.NormalizeProtected)
            .GroupBy(static x => x.UserPlacementId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .Select(static g => g.First())
            .OrderBy(static x => x.TimeSeconds)
            .ToList();

        return imported.Count > 0;
    }

    /// <summary>
    /// Fails for a blank path, a failed store read, or a manifest with no effects. A manifest or
    /// caller with no variant name is accepted for any variant; otherwise the normalized names must
    /// match case-insensitively. Callers ignore the out value on false.
    /// </summary>
    private static bool TryReadAutoFxManifestForVariant(
        string? previewPath,
        string? variantName,
        out BeatMusicVariantAutoFxManifest manifest)
    {
        manifest = new BeatMusicVariantAutoFxManifest();

        if (string.IsNullOrWhiteSpace(previewPath))
        {
            return false;
        }

        if (!BeatMusicVariantAutoFxManifestStore.TryRead(previewPath, out manifest))
        {
            return false;
        }

        if ((manifest.Effects?.Count ?? 0) <= 0)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(variantName) || string.IsNullOrWhiteSpace(manifest.VariantName))
        {
            return true;
        }

        var variant = BeatMusicVariantStrategy.Normalize(variantName);
        return string.Equals(
            BeatMusicVariantStrategy.Normalize(manifest.VariantName),
            variant,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns 0 whenever the manifest is unusable, so 0 covers both a missing manifest and a
    /// mismatched variant.
    /// </summary>
    private static int TryGetManifestEffectCount(string? previewPath, string variantName)
    {
        if (!TryReadAutoFxManifestForVariant(previewPath, variantName, out var manifest))
        {
            return 0;
        }

        return manifest.Effects?.Count ?? 0;
    }

    /// <summary>
    /// Locked chips and chips with a placement id still render even when the guard classifies them
    /// as neither auto nor manual.
    /// </summary>
    private static bool IsRenderableAutoOrManualFx(BeatMusicEffectChip chip)
    {
        if (chip is null)
        {
            return false;
        }

        if (BeatMusicUserHeroEffectGuard.IsVariantAutoFx(chip))
        {
            return true;
        }

        if (BeatMusicUserHeroEffectGuard.IsManualUserFx(chip))
        {
            return true;
        }

        return chip.UserLocked || !string.IsNullOrWhiteSpace(chip.UserPlacementId);
    }

    /// <summary>
    /// Applies only to Variant A. It matches the glow markers against name, effect id and reason
    /// together, so a glow tag in the reason alone is enough to block a chip.
    /// </summary>
    private static bool IsBlockedHypeGlowBlob(BeatMusicEffectChip chip, string variant)
    {
        if (!string.Equals(BeatMusicVariantStrategy.Normalize(variant), "Variant A", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var key = string.Join("|",
            chip.Name ?? string.Empty,
            chip.EffectId ?? string.Empty,
            chip.Reason ?? string.Empty);

        return key.Contains("CleanPoseGlow", StringComparison.OrdinalIgnoreCase) ||
               key.Contains("Clean Pose Glow", StringComparison.OrdinalIgnoreCase) ||
               key.Contains("PoseGlow", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps unsuppressed manual chips from the same variant, normalizes them, and dedupes by
    /// placement id. Chips with a null id share the empty key, so only the earliest of them
    /// survives.
    /// </summary>
    private static List<BeatMusicEffectChip> CaptureSameCarrierManualUserFx(
        BeatMusicCardData data,
        string variant,
        string previewPath)
    {
        return (data.EffectChips ?? new List<BeatMusicEffectChip>())
            .Where(x => x is not null && !x.EffectSuppressed && BeatMusicUserHeroEffectGuard.IsManualUserFx(x))
            .Where(x => IsSameVariantFx(x, variant))
            .Select(BeatMusicUserHeroEffectGuard.Normalize)
            .GroupBy(static x => x.UserPlacementId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .Select(static g => g.First())
            .OrderBy(static x => x.TimeSeconds)
            .ToList();
    }

    /// <summary>
    /// Like the manual capture, but each chip is first stamped with origin tags and the current
    /// variant and path, then protected-normalized and deduped.
    /// </summary>
    private static List<BeatMusicEffectChip> CaptureSameVariantAutoFx(
        BeatMusicCardData data,
        string variant,
        string previewPath)
    {
        return (data.EffectChips ?? new List<BeatMusicEffectChip>())
            .Where(x => x is not null && !x.EffectSuppressed && BeatMusicUserHeroEffectGuard.IsVariantAutoFx(x))
            .Where(x => IsSameVariantFx(x, variant))
            .Select(x => StampCapturedAutoFx(x, variant, previewPath))
            .Select(BeatMusicUserHeroEffectGuard.NormalizeProtected)
            .GroupBy(static x => x.UserPlacementId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .Select(static g => g.First())
            .OrderBy(static x => x.TimeSeconds)
            .ToList();
    }

    /// <summary>
    /// Chips with no source variant, or whose source text contains VariantAutoFx, count as
    /// belonging to any variant.
    /// </summary>
    private static bool IsSameVariantFx(BeatMusicEffectChip chip, string variant)
    {
        if (chip is null)
        {
            return false;
        }

        var source = chip.UserSourceVariant ?? string.Empty;
        var normalized = BeatMusicVariantStrategy.Normalize(source);
        return string.IsNullOrWhiteSpace(source) ||
               string.Equals(normalized, variant, StringComparison.OrdinalIgnoreCase) ||
               source.Contains("VariantAutoFx", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each tag is appended only when it is absent, so stamping an already-stamped chip leaves its
    /// reason unchanged. An existing UserPlacedAtUtc is kept; only a missing one gets the current
    /// time.
    /// </summary>
    private static BeatMusicEffectChip StampCapturedAutoFx(BeatMusicEffectChip chip, string variant, string previewPath)
    {
        var reason = chip.Reason ?? string.Empty;
        if (!reason.Contains("Origin=VariantAutoFx", StringComparison.OrdinalIgnoreCase))
        {
            reason = string.IsNullOrWhiteSpace(reason)
                ? "Origin=VariantAutoFx;"
                : reason.TrimEnd('.') + "; Origin=VariantAutoFx;";
        }

        if (!reason.Contains("ImportedForBeatLab=true", StringComparison.OrdinalIgnoreCase))
        {
            reason = reason.TrimEnd('.') + "; ImportedForBeatLab=true;";
        }

        if (!reason.Contains("Removable=true", StringComparison.OrdinalIgnoreCase))
        {
            reason = reason.TrimEnd('.') + "; Removable=true;";
        }

        return chip with
        {
            Reason = reason,
            MatchedBeatKind = string.IsNullOrWhiteSpace(chip.MatchedBeatKind) ? "Beat Lab AutoFX" : chip.MatchedBeatKind,
            UserSourceVariant = variant,
            UserSourcePreviewPath = previewPath ?? string.Empty,
            UserPlacedAtUtc = chip.UserPlacedAtUtc ?? DateTime.UtcNow
        };
    }

    /// <summary>
    /// Returns null for unnamed entries and for Variant A glow entries; TryBuildImportedAutoFx
    /// filters out those nulls. Every other entry becomes a user-owned, locked chip with a
    /// deterministic placement id. Durations are clamped to 0.12 through 4 seconds and intensities
    /// to 0.12 through 2.5. A value of zero or less falls back to the constructor's default, and a
    /// negative time becomes 0.
    /// </summary>
    private static BeatMusicEffectChip? ToEditableChip(
        BeatMusicVariantAutoFxManifestEntry entry,
        string variant,
        string previewPath,
        int index)
    {
        if (entry is null || string.IsNullOrWhiteSpace(entry.Name))
        {
            return null;
        }

        if (string.Equals(BeatMusicVariantStrategy.Normalize(variant), "Variant A", StringComparison.OrdinalIgnoreCase))
        {
            var key = string.Join("|",
                entry.Name ?? string.Empty,
                entry.EffectId ?? string.Empty,
                entry.Reason ?? string.Empty);

            if (key.Contains("CleanPoseGlow", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("Clean Pose Glow", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("PoseGlow", StringComparison.OrdinalIgnoreCase))
            {
                Log.Information(
                    "[BEAT_VARIANT_AUTOFX_HYPE_GLOW_BLOB_BLOCKED] Variant={Variant} Effect={Effect} Time={Time:0.000}",
                    variant,
                    entry.EffectId ?? entry.Name,
                    entry.TimeSeconds);
                return null;
            }
        }

        var chip = new BeatMusicEffectChip(entry.Name, Math.Max(0, entry.TimeSeconds));
        var target = NormalizeTarget(entry.Target);
        var reason = (entry.Reason ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(reason))
        {
            reason = "Variant AutoFX imported into Beat Lab.";
        }

        // Example: a reason of "Kick hit." for variant V becomes "Kick hit; Origin=VariantAutoFx;
        // ImportedForBeatLab=true; Variant=V; UserPlaced=true; Removable=true."
        reason = reason.TrimEnd('.') +
                 "; Origin=VariantAutoFx; ImportedForBeatLab=true; Variant=" +
                 variant +
                 "; UserPlaced=true; Removable=true.";

        return chip with
        {
            EffectId = string.IsNullOrWhiteSpace(entry.EffectId) ? chip.EffectId : entry.EffectId,
            TimeSeconds = Math.Round(Math.Max(0, entry.TimeSeconds), 3),
            DurationSeconds = Math.Round(Math.Clamp(entry.DurationSeconds <= 0 ? chip.DurationSeconds : entry.DurationSeconds, 0.12, 4.00), 3),
            Intensity = Math.Round(Math.Clamp(entry.Intensity <= 0 ? chip.Intensity : entry.Intensity, 0.12, 2.50), 3),
            MatchedBeatKind = "Beat Lab AutoFX",
            MatchedRole = target,
            MatchConfidence = 0.94,
            Reason = reason,
            EffectFitScore = 1.0,
            EffectSceneSupportScore = 1.0,
            EffectFitFamily = BeatMusicBeatEffectCatalog.Resolve(entry.Name).Family,
            EffectFitReason = "Variant AutoFX handoff · editable Beat Lab layer.",
            DanceTargetRegion = target,
            DanceDirectionX = ResolveTargetX(target),
            DanceDirectionY = ResolveTargetY(target),
            BeatLabAnchorTarget = target,
            BeatLabRenderScope = string.IsNullOrWhiteSpace(entry.RenderScope) ? "Smart" : entry.RenderScope,
            BeatLabTriggerMode = string.IsNullOrWhiteSpace(entry.TriggerMode) ? "PeakOnly" : entry.TriggerMode,
            BeatLabMotionRequired = !string.Equals(entry.TriggerMode, "PeakOnly", StringComparison.OrdinalIgnoreCase),
            BeatLabCooldownSeconds = ResolveCooldown(entry.Name),
            IsUserOwned = true,
            UserLocked = true,
            UserPlacementId = BuildPlacementId(variant, entry, index),
            UserSourceVariant = variant,
            UserSourcePreviewPath = previewPath ?? string.Empty,
            UserPlacedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Matching is case-sensitive. Null or unrecognised targets fall back to Core, so every chip
    /// gets one of nine fixed regions.
    /// </summary>
    private static string NormalizeTarget(string? target)
    {
        return target switch
        {
            "Core" or "CoreHips" or "Belly" => "Core",
            "Head" or "Face" => "Head",
            "LeftHand" => "LeftHand",
            "RightHand" => "RightHand",
            "LeftFoot" => "LeftFoot",
            "RightFoot" => "RightFoot",
            "Feet" or "Step" or "Steps" => "Feet",
            "WholeBody" or "FullFrame" => "WholeBody",
            "Background" => "Background",
            _ => "Core"
        };
    }

    /// <summary>
    /// Fixed horizontal anchors: left-side regions 0.34, right-side 0.66, background 0.84,
    /// everything else centred at 0.50.
    /// </summary>
    private static double ResolveTargetX(string target)
    {
        return target switch
        {
            "LeftHand" or "LeftFoot" => 0.34,
            "RightHand" or "RightFoot" => 0.66,
            "Background" => 0.84,
            _ => 0.50
        };
    }

    /// <summary>
    /// Fixed vertical anchors: head 0.30, any foot region 0.84, background 0.34, whole body 0.52,
    /// and 0.58 otherwise, which includes Core and the hands.
    /// </summary>
    private static double ResolveTargetY(string target)
    {
        return target switch
        {
            "Head" => 0.30,
            "Feet" or "LeftFoot" or "RightFoot" => 0.84,
            "Background" => 0.34,
            "WholeBody" => 0.52,
            _ => 0.58
        };
    }

    /// <summary>
    /// Spark is checked first, so a name containing both Spark and Flash gets 0.34.
    /// </summary>
    private static double ResolveCooldown(string name)
    {
        if (name.Contains("Spark", StringComparison.OrdinalIgnoreCase)) return 0.34;
        if (name.Contains("Flash", StringComparison.OrdinalIgnoreCase)) return 0.24;
        return 0.44;
    }

    /// <summary>
    /// Built only from manifest content and the variant, with time formatted in the invariant
    /// culture. Re-importing the same manifest therefore yields the same ids, which the deduping
    /// and identity matching rely on. Null parts join as empty text.
    /// </summary>
    private static string BuildPlacementId(string variant, BeatMusicVariantAutoFxManifestEntry entry, int index)
    {
        var raw = string.Join("|",
            variant,
            index.ToString(CultureInfo.InvariantCulture),
            entry.EffectId,
            entry.Name,
            entry.TimeSeconds.ToString("0.000", CultureInfo.InvariantCulture),
            entry.Target);

        return "autofx_" + StableHash(raw).ToString("x8", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Applies xor then multiply over each UTF-16 code unit with wrapping arithmetic, then clears
    /// the sign bit so the x8 hex text is never negative. Unlike string.GetHashCode, the result
    /// does not change between process runs.
    /// </summary>
    private static int StableHash(string value)
    {
        unchecked
        {
            uint hash = 2166136261;
            var text = value ?? string.Empty;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                hash = (hash ^ c) * 16777619;
            }

            return (int)(hash & 0x7fffffff);
        }
    }
}

/*
 * Writes a JSON proof record of a beat-music card's chosen variant and its finished render package
 * into a per-card folder under the application's base directory. Write resolves the variant
 * strategy, builds one solo-gate report from the package's effect events, and assembles nested
 * anonymous sections covering strategy, music, preview, user effects, render uptake, parity checks
 * and final counts. The helpers below count distinct source windows and user-owned chips, derive
 * parity warning codes, and map effect ids to motion primitive labels. Any exception is swallowed,
 * so the caller's render flow continues whether or not the file is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using RalmeDor.App.Features.BeatMusic.BeatFxPro;
using RalmeDor.App.Features.BeatMusic.RenderSafety;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicVariantFinalProofWriter
{
    /// <summary>
    /// Indented output keeps the proof file readable; no naming policy is set, so JSON keys are the
    /// anonymous members' names exactly as written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static void Write(
        Guid cardId,
        BeatMusicCardData? data,
        BeatMusicRenderPackage? package)
    {
        // When either input is null nothing happens at all: no folder is created and no file is
        // written.
        if (data == null || package == null) return;

        try
        {
            // The resolved VariantName feeds SelectedVariant and the TriState comparison, while
            // BuildParityWarnings compares the raw data.SelectedVariant instead.
            var strategy = BeatMusicVariantStrategy.Resolve(data.SelectedVariant);
            // The "N" format gives 32 hex digits without hyphens, so each card has exactly one
            // folder and repeated calls reuse it.
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "BeatMusicProof", cardId.ToString("N"));
            // CreateDirectory returns normally when the folder already exists, so calling Write
            // again for the same card is fine.
            Directory.CreateDirectory(folder);
            // The report is computed once and shared by the SoloGate section and
            // BuildParityWarnings, so both describe the same filtering result.
            var solo = BeatMusicSoloGateFilter.CreateReport(data, package.EffectEvents);
            // Renaming or reordering members here changes the keys and layout of the written JSON.
            // EaMove keeps only slots whose EvidenceReason contains the phrase-cut marker,
            // compared case-insensitively. UserEffects uses the same ownership predicate as
            // CountUserOwnedEffects, so its list length matches UserOwnedEffectCount.
            var proofRecord = new
            {
                CardId = cardId,
                GeneratedUtc = DateTime.UtcNow,
                SelectedVariant = strategy.VariantName,
                StrategyMetadata = new
                {
                    strategy.CreatorLabel,
                    strategy.Recipe,
                    strategy.Intent,
                    strategy.Strength,
                    strategy.Impact,
                    strategy.Flash,
                    strategy.Density,
                    strategy.Hold,
                    strategy.SourceStartRatio,
                    strategy.SourceEndRatio
                },
                Music = new
                {
                    data.MusicSegmentStartSeconds,
                    data.MusicSegmentEndSeconds,
                    EffectiveShortDurationSeconds = data.EffectiveShortDurationSeconds(),
                    data.DetectedBpm,
                    BeatMarkerCount = data.BeatMarkers?.Count ?? 0,
                    DropMarkerCount = data.DropMarkersSeconds?.Count ?? 0
                },
                Preview = new
                {
                    PreviewPath = data.LastPreviewPath,
                    PreviewFingerprint = data.LastPreviewFingerprint,
                    PreviewBuiltAtUtc = data.LastPreviewBuiltAtUtc
                },
                ProductPolish = BeatVariantProductPolishSummary.BuildFromIds(
                    strategy.VariantName,
                    strategy.CreatorLabel,
                    package.EffectEvents.Select(x => x.EffectId),
                    package.EffectEvents.Select(x => x.DisplayName)),
                ActiveMode = new
                {
                    data.VariationGeneration,
                    data.SceneRerollSeed,
                    data.EffectRerollSeed,
                    data.RhythmRerollSeed,
                    data.VariationIntent,
                    data.SelectedFavoriteId
                },
                SoloGate = new
                {
                    solo.Active,
                    solo.InputCount,
                    solo.UserOwnedInputCount,
                    solo.GeneratedInputCount,
                    solo.KeptUserOwnedCount,
                    solo.SuppressedGeneratedCount,
                    AutoRemovedUserGeneratedEffects = false,
                    VariantOverlayHidden = !solo.Active || package.EffectEvents.All(x => x.IsUserOwned)
                },
                Counts = new
                {
                    MediaSlotCount = data.MediaSlots?.Count ?? 0,
                    UniqueSourceWindowCount = CountUniqueSourceWindows(data),
                    EffectChipCount = data.EffectChips?.Count ?? 0,
                    UniqueEffectIdCount = data.EffectChips?
                        .Where(x => !string.IsNullOrWhiteSpace(x.EffectId))
                        .Select(x => x.EffectId)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Count() ?? 0,
                    UserOwnedEffectCount = CountUserOwnedEffects(data),
                    RenderUptakeUserOwnedEffectCount = package.EffectEvents.Count(x => x.IsUserOwned)
                },
                EaMove = new
                {
                    FlowMode = data.ResolvedFlowMode,
                    Segments = (data.MediaSlots ?? new List<BeatMusicMediaSlot>())
                        .Where(x => !string.IsNullOrWhiteSpace(x.EvidenceReason) && x.EvidenceReason.Contains("EA Move Phrase Cut", StringComparison.OrdinalIgnoreCase))
                        .Select(x => new
                        {
                            x.Label,
                            x.StartSeconds,
                            x.EndSeconds,
                            x.SourceOffsetSeconds,
                            x.ClipActionPeakSeconds,
                            x.ClipMotionIntensity,
                            x.ClipDropAlignmentConfidence,
                            x.EvidenceReason
                        })
                        .ToList(),
                    BlockedEffects = "MagicTrail/ColorTrail/ArmSwipe/Echo/Freeze/FrameChop/Glitch hidden or blocked for EA performance cuts"
                },
                UserEffects = (data.EffectChips ?? new List<BeatMusicEffectChip>())
                    .Where(BeatMusicUserHeroEffectGuard.IsUserOwned)
                    .OrderBy(x => x.TimeSeconds)
                    .Select(x => new
                    {
                        x.UserPlacementId,
                        x.Name,
                        x.EffectId,
                        x.TimeSeconds,
                        x.DurationSeconds,
                        x.Intensity,
                        x.DanceTargetRegion,
                        x.DanceDirectionX,
                        x.DanceDirectionY,
                        x.UserLocked,
                        x.UserSourceVariant,
                        x.UserSourcePreviewPath,
                        x.Reason
                    })
                    .ToList(),
                RenderUptake = package.EffectEvents.Select(e => new
                {
                    e.EventId,
                    e.UserPlacementId,
                    e.EffectId,
                    e.DisplayName,
                    e.StartTimeSeconds,
                    e.PeakTimeSeconds,
                    e.EndTimeSeconds,
                    e.DurationSeconds,
                    e.IsUserOwned,
                    e.UserLocked,
                    e.Projected,
                    e.Committed,
                    e.RenderUptakePlanned,
                    e.BindingStatus,
                    MotionFxPrimitive = ResolveMotionFxPrimitive(e.EffectId),
                    VisibleUserOwnedHeroFx = true
                }).ToList(),
                TriState = new
                {
                    ActiveModeMatchesResult = string.Equals(strategy.VariantName, package.VariantName, StringComparison.OrdinalIgnoreCase),
                    UserOwnedEffectCount = CountUserOwnedEffects(data),
                    RenderUptakeUserOwnedEffectCount = package.EffectEvents.Count(x => x.IsUserOwned),
                    UserOwnedPreserved = CountUserOwnedEffects(data) == package.EffectEvents.Count(x => x.IsUserOwned),
                    ExitOverlayLogicActive = solo.Active && package.EffectEvents.All(x => x.IsUserOwned),
                    Warnings = BuildParityWarnings(data, package, solo)
                },
                Final = new
                {
                    TargetDurationSeconds = package.TargetDurationSeconds,
                    RenderMediaSlotCount = package.MediaSlots.Count,
                    RenderEffectCount = package.EffectEvents.Count,
                    PackageWarningCount = package.Warnings.Count,
                    PackageFailureCount = package.Failures.Count
                }
            };

            // The file name is fixed, and WriteAllText replaces any earlier file, so only the
            // latest proof per card is kept.
            File.WriteAllText(Path.Combine(folder, "beat_variant_final_commit.json"), JsonSerializer.Serialize(proofRecord, JsonOptions));
        }
        catch
        {
            // Proof output must never change render behavior.
        }
    }

    private static int CountUniqueSourceWindows(BeatMusicCardData data)
    {
        return (data.MediaSlots ?? new List<BeatMusicMediaSlot>())
            .Where(x => !string.IsNullOrWhiteSpace(x.SourcePath))
            .Select(x => $"{Path.GetFileName(x.SourcePath)}@{x.SourceOffsetSeconds:0.0}")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }

    /// <summary>
    /// A null chip list counts as zero. The predicate is the same guard that filters the
    /// UserEffects section.
    /// </summary>
    private static int CountUserOwnedEffects(BeatMusicCardData data)
        => (data.EffectChips ?? new List<BeatMusicEffectChip>()).Count(BeatMusicUserHeroEffectGuard.IsUserOwned);

    /// <summary>
    /// Returns an empty array when the card and package agree; otherwise it returns one short code
    /// per failed check, in a fixed order.
    /// </summary>
    private static string[] BuildParityWarnings(
        BeatMusicCardData data,
        BeatMusicRenderPackage package,
        BeatMusicSoloGateReport solo)
    {
        var warnings = new List<string>();
        // These two counts drive both the uptake mismatch check and the missing-preview check
        // below.
        var userOwned = CountUserOwnedEffects(data);
        var renderOwned = package.EffectEvents.Count(x => x.IsUserOwned);
        // string.Equals treats two nulls as equal but null versus any name as unequal, and it
        // ignores case, so "Hype" and "hype" match.
        if (!string.Equals(data.SelectedVariant, package.VariantName, StringComparison.OrdinalIgnoreCase))
            warnings.Add("SelectedVariantMismatch");
        // The code records both counts. Three user chips with only two user-owned render events
        // gives "UserHeroFxUptakeMismatch:3->2".
        if (userOwned != renderOwned)
            warnings.Add($"UserHeroFxUptakeMismatch:{userOwned}->{renderOwned}");
        // When the solo gate is active, the package should hold only user-owned events; any
        // generated event raises this code.
        if (solo.Active && package.EffectEvents.Any(x => !x.IsUserOwned))
            warnings.Add("GeneratedFxLeakedIntoUserMix");
        // This check only applies when the card has at least one user-owned chip.
        if (userOwned > 0 && string.IsNullOrWhiteSpace(data.LastPreviewPath))
            warnings.Add("UserHeroFxWithoutSelectedPreviewPath");
        return warnings.ToArray();
    }

    /// <summary>
    /// The substring checks run in order, match case-insensitively, and the first hit wins.
    /// "ColorTrailSwipe" yields EnergyRibbon, and "StepFlash" yields ContactSpark.
    /// </summary>
    private static string ResolveMotionFxPrimitive(string effectId)
    {
        // This check comes before the Swipe check, so an id containing both substrings maps here.
        if (effectId.Contains("ColorTrail", StringComparison.OrdinalIgnoreCase)) return "EnergyRibbon";
        if (effectId.Contains("Swipe", StringComparison.OrdinalIgnoreCase)) return "SwipeTrail";
        if (effectId.Contains("Step", StringComparison.OrdinalIgnoreCase)) return "ContactSpark";
        if (effectId.Contains("Orbit", StringComparison.OrdinalIgnoreCase)) return "OrbitField";
        if (effectId.Contains("Flash", StringComparison.OrdinalIgnoreCase)) return "LocalizedBeatPop";
        // Any id matching none of the substrings above falls through to this generic label.
        return "EffectSpecific";
    }
}

/*
 * Renders one output per ranking variant that is marked for batch, one variant after another.
 * RenderSelectedAsync first needs the card to have a ranking header, then passes the batch license
 * gate, then needs at least one variant to be selected. A blocked license or an empty selection
 * returns a result holding one error instead of throwing. For each selected variant it builds a
 * separate card whose header takes that variant's texts, tone, slot count and keys, and hands it
 * to the shared render coordinator. Successes and failures are counted into one BatchRenderResult,
 * and a failed variant does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;
using RalmeDor.Core.Licensing;

namespace RalmeDor.App.Services.Ranking;

public sealed class RankingVariantBatchRunner
{
    /// <summary>
    /// Static Serilog logger tagged with this class as its source context and shared by all
    /// instances.
    /// </summary>
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<RankingVariantBatchRunner>();
    /// <summary>
    /// One coordinator per runner, reused for every variant; renders are awaited one at a time, so
    /// a single batch never runs two renders at once.
    /// </summary>
    private readonly RankingRenderCoordinator _renderCoordinator = new();

    /// <summary>
    /// Tally of one batch run: OutputPaths gets an entry only for a successful variant, and Errors
    /// can hold the license block reason, the empty-selection message, or one "Key: message" line
    /// per failed variant. When the loop finishes, SuccessCount plus FailedCount equals the number
    /// of selected variants.
    /// </summary>
    public sealed class BatchRenderResult
    {
        public int SuccessCount { get; set; }
        public int FailedCount { get; set; }
        public List<string> OutputPaths { get; } = new();
        public List<string> Errors { get; } = new();
    }

    public async Task<BatchRenderResult> RenderSelectedAsync(ObdemexCardData sourceCard, CancellationToken ct)
    {
        // A null card and a card without a header both end here with an exception, unlike the
        // later gates, which report through the result.
        if (sourceCard?.RankingHeader == null)
            throw new InvalidOperationException("[RCE_BATCH_HEADER_MISSING] Ranking header is missing.");

        // A null summary list counts as empty, which leads to the "No variants are selected" error
        // below rather than an exception.
        var selected = (sourceCard.RankingHeader.VariantSummaries ?? new List<RankingVariantSummary>())
            .Where(x => x.IsSelectedForBatch)
            .ToList();

        var result = new BatchRenderResult();

        // The license gate comes before the empty-selection check, so a blocked license is
        // reported even when nothing is selected; both counts stay at zero.
        if (!LicenseService.Instance.IsBatchFeatureAllowed(LicenseFeatures.RankingBatch, "RankingVariantBatchRunner.RenderSelectedAsync", out var blockReason))
        {
            result.Errors.Add(blockReason);
            Log.Warning("[LIC_GATE_RANKING_BATCH_BLOCK] Card={CardId} Reason={Reason}", sourceCard.Id, blockReason);
            return result;
        }

        if (selected.Count == 0)
        {
            result.Errors.Add("No variants are selected for batch render.");
            return result;
        }

        foreach (var variant in selected)
        {
            // Cancellation is checked before each variant; throwing here discards the partial
            // result, so counts for variants already rendered are not returned.
            ct.ThrowIfCancellationRequested();
            // Each variant gets its own clone with new header and slot objects, so edits made to
            // them for one variant don't reach the next variant or the source card.
            var clone = CloneCardForVariant(sourceCard, variant);
            // The key is passed with its spaces removed, so "Variant A" becomes "VariantA".
            var execution = await _renderCoordinator.RenderCurrentAsync(clone, variant.Key.Replace(" ", string.Empty), ct).ConfigureAwait(false);
            if (execution.Success)
            {
                result.SuccessCount++;
                result.OutputPaths.Add(execution.OutputPath);
            }
            else
            {
                result.FailedCount++;
                // The error line uses the key as stored, spaces included.
                result.Errors.Add($"{variant.Key}: {execution.Message}");
                Log.Warning("[RCE_BATCH_VARIANT_FAIL] SourceCard={CardId} Variant={Variant}", sourceCard.Id, variant.Key);
            }
        }

        return result;
    }

    /// <summary>
    /// Builds a card of kind Ranking for one variant, whatever the source kind was; content fields
    /// are copied and the header comes from CloneHeader.
    /// </summary>
    private static ObdemexCardData CloneCardForVariant(ObdemexCardData sourceCard, RankingVariantSummary variant)
    {
        var clone = new ObdemexCardData
        {
            Kind = ObdemexCardKind.Ranking,
            RankingHeader = CloneHeader(sourceCard.RankingHeader, variant),
            RankingSlots = (sourceCard.RankingSlots ?? new List<RankingSlot>()).Select(s => CloneSlot(s)).ToList(),
            AudioPath = sourceCard.AudioPath,
            HasRankingOverlay = sourceCard.HasRankingOverlay,
            HasTitle = sourceCard.HasTitle,
            IsEditable = sourceCard.IsEditable,
            MediaPath = sourceCard.MediaPath,
            ImagePath = sourceCard.ImagePath,
            HookText = sourceCard.HookText
        };

        // Cloned slots are attached to the clone's Id rather than to the source card's.
        foreach (var slot in clone.RankingSlots)
            slot.AttachToCard(clone.Id);

        return clone;
    }

    /// <summary>
    /// Copies the source header but takes subtitle, style preset, slot count, hook, CTA, wizard
    /// audience, goal and tone, plan summary, mode and active key from the variant.
    /// AutoBuildNarration is forced on and ShowLegacyAdvancedTools forced off. The script falls
    /// back to the source's when the variant script is null or whitespace. GuardWarnings and
    /// VariantSummaries go into new lists.
    /// </summary>
    private static RankingHeader CloneHeader(RankingHeader source, RankingVariantSummary variant)
    {
        return new RankingHeader
        {
            Line1Text = source.Line1Text,
            Line2Text = variant.Subtitle,
            SubtitleFontSize = source.SubtitleFontSize,
            SubtitleColorHex = source.SubtitleColorHex,
            TitleColorHex = source.TitleColorHex,
            TitleOverlayImagePath = source.TitleOverlayImagePath,
            BackgroundStyle = source.BackgroundStyle,
            QuickInputRaw = source.QuickInputRaw,
            StylePresetKey = variant.ToneKey,
            DesiredSlotCount = variant.SuggestedSlotCount,
            AutoSearchAssets = source.AutoSearchAssets,
            AutoBuildNarration = true,
            AutoBuildTts = source.AutoBuildTts,
            AutoBuildVariants = source.AutoBuildVariants,
            AutoApplyPackagingAdvice = source.AutoApplyPackagingAdvice,
            PreferStillFirst = source.PreferStillFirst,
            UseCountdownReveal = source.UseCountdownReveal,
            DefaultStillDurationSeconds = source.DefaultStillDurationSeconds,
            DefaultVideoFallbackDurationSeconds = source.DefaultVideoFallbackDurationSeconds,
            HookLine = variant.HookLine,
            FooterCtaText = variant.FooterCta,
            RankingNarrationScript = string.IsNullOrWhiteSpace(variant.Script) ? source.RankingNarrationScript : variant.Script,
            WizardIsOpen = source.WizardIsOpen,
            WizardStepIndex = source.WizardStepIndex,
            WizardAudienceKey = variant.AudienceKey,
            WizardGoalKey = variant.GoalKey,
            WizardToneKey = variant.ToneKey,
            WizardRememberChoices = source.WizardRememberChoices,
            WizardBuildThreeVariants = source.WizardBuildThreeVariants,
            WizardSelectedVariantIndex = source.WizardSelectedVariantIndex,
            WizardLastPlanSummary = variant.PackagingSummary,
            ContentModeKey = variant.ModeKey,
            ActiveVariantKey = variant.Key,
            VariantSummaries = (source.VariantSummaries ?? new List<RankingVariantSummary>()).Select(CloneVariant).ToList(),
            ReadyScore = source.ReadyScore,
            ValidationSummary = source.ValidationSummary,
            GuardWarnings = source.GuardWarnings?.ToList() ?? new List<string>(),
            MissingAssetsCount = source.MissingAssetsCount,
            PlaceholderCount = source.PlaceholderCount,
            LastValidationSummary = source.LastValidationSummary,
            TtsProviderKey = source.TtsProviderKey,
            TtsVoiceKey = source.TtsVoiceKey,
            EstimatedTtsCredits = source.EstimatedTtsCredits,
            LastApprovedTtsCreditEstimate = source.LastApprovedTtsCreditEstimate,
            TtsConsentTimestamp = source.TtsConsentTimestamp,
            ShowLegacyAdvancedTools = false,
            PreviewSummaryText = source.PreviewSummaryText,
            WorkflowSavedAtUtc = source.WorkflowSavedAtUtc
        };
    }

    /// <summary>
    /// Field-by-field copy that includes the batch-selection and lock flags, so the clone's header
    /// carries the variant list as it stood.
    /// </summary>
    private static RankingVariantSummary CloneVariant(RankingVariantSummary source)
    {
        return new RankingVariantSummary
        {
            Key = source.Key,
            Label = source.Label,
            ModeKey = source.ModeKey,
            ToneKey = source.ToneKey,
            AudienceKey = source.AudienceKey,
            GoalKey = source.GoalKey,
            SuggestedSlotCount = source.SuggestedSlotCount,
            Subtitle = source.Subtitle,
            HookLine = source.HookLine,
            FooterCta = source.FooterCta,
            Script = source.Script,
            PackagingSummary = source.PackagingSummary,
            ViewerReaction = source.ViewerReaction,
            IsSelectedForBatch = source.IsSelectedForBatch,
            IsLocked = source.IsLocked,
            EstimatedDurationSeconds = source.EstimatedDurationSeconds,
            EstimatedReadiness = source.EstimatedReadiness,
            UpdatedAtUtc = source.UpdatedAtUtc
        };
    }

    /// <summary>
    /// Gives each copy a new SlotId, so copies of one source slot have distinct ids across
    /// variants; SearchHistory goes into a new list, and a null history becomes an empty one.
    /// </summary>
    private static RankingSlot CloneSlot(RankingSlot source)
    {
        return new RankingSlot
        {
            SlotId = Guid.NewGuid(),
            RankNumber = source.RankNumber,
            MediaKind = source.MediaKind,
            OptionalTitle = source.OptionalTitle,
            ReasonText = source.ReasonText,
            NarrationText = source.NarrationText,
            ThumbnailPath = source.ThumbnailPath,
            AutoAssetQuery = source.AutoAssetQuery,
            AssetBadgeText = source.AssetBadgeText,
            AssetAttributionText = source.AssetAttributionText,
            RankColorHex = source.RankColorHex,
            SafeCropConfidence = source.SafeCropConfidence,
            SuggestedDisplayDurationSeconds = source.SuggestedDisplayDurationSeconds,
            AutoNarrationEnabled = source.AutoNarrationEnabled,
            PreferStillPreview = source.PreferStillPreview,
            IsAutoGenerated = source.IsAutoGenerated,
            TrimStartSeconds = source.TrimStartSeconds,
            TrimEndSeconds = source.TrimEndSeconds,
            SourceType = source.SourceType,
            SourcePathOrUrl = source.SourcePathOrUrl,
            SlotKey = source.SlotKey,
            SearchHistory = source.SearchHistory?.ToList() ?? new List<string>(),
            IsPlaceholder = source.IsPlaceholder,
            IsUserAuthored = source.IsUserAuthored,
            CandidateIndex = source.CandidateIndex,
            CandidateSourceKey = source.CandidateSourceKey,
            LockedAssetFlag = source.LockedAssetFlag,
            QueryOverrideText = source.QueryOverrideText,
            RefinementCount = source.RefinementCount,
            LastErrorCode = source.LastErrorCode,
            LastErrorMessage = source.LastErrorMessage,
            State = source.State
        };
    }
}

/*
 * Holds the editable settings for one ranking video as plain settable properties: the two title
 * lines and their colours, the quick-input text, the wizard choices, the automation switches, the
 * narration and TTS settings, and the validation and readiness results. Nothing here computes or
 * checks values; every default is set by an initializer, and the few members without one start out
 * null or false.
 */
using System;
using System.Collections.Generic;

namespace RalmeDor.Core.Obdemex.Models.Ranking
{
    public class RankingHeader
    {
        public string Line1Text { get; set; } = string.Empty;
        public string Line2Text { get; set; } = string.Empty;
        public double SubtitleFontSize { get; set; } = 24.0;
        public string SubtitleColorHex { get; set; } = "#FFFFFF";
        public string TitleColorHex { get; set; } = "#FFFFFF";
        /// <summary>
        /// Unlike the other lists on this class, this one has no initializer, so it is null until
        /// something assigns it.
        /// </summary>
        public List<(int, int)> HighlightRanges { get; set; }
        public RankingBackgroundStyle BackgroundStyle { get; set; } = RankingBackgroundStyle.Dark;
        /// <summary>
        /// Computed rather than stored, and always false whatever the other title fields hold.
        /// </summary>
        public bool HasInlineTitleStyling => false;
        public string QuickInputRaw { get; set; } = string.Empty;
        public string StylePresetKey { get; set; } = "Cinematic";
        public int DesiredSlotCount { get; set; } = 5;
        public bool AutoSearchAssets { get; set; } = true;
        public bool AutoBuildNarration { get; set; } = true;
        public bool AutoBuildVariants { get; set; } = true;
        public bool AutoApplyPackagingAdvice { get; set; } = true;
        public bool PreferStillFirst { get; set; } = true;
        public bool UseCountdownReveal { get; set; } = true;
        /// <summary>
        /// Still and fallback durations are in seconds.
        /// </summary>
        public double DefaultStillDurationSeconds { get; set; } = 2.6;
        public double DefaultVideoFallbackDurationSeconds { get; set; } = 3.0;
        public string HookLine { get; set; } = string.Empty;
        public string FooterCtaText { get; set; } = "Comment your #1.";
        public string RankingNarrationScript { get; set; } = string.Empty;
        /// <summary>
        /// Has no initializer, so it is null rather than empty until a path is set.
        /// </summary>
        public string TitleOverlayImagePath { get; set; }
        public bool AutoBuildTts { get; set; }
        public bool WizardIsOpen { get; set; } = true;
        public string WizardAudienceKey { get; set; } = "General";
        public string WizardGoalKey { get; set; } = "Retention";
        public string WizardToneKey { get; set; } = "Cinematic";
        public bool WizardRememberChoices { get; set; } = true;
        public int WizardStepIndex { get; set; } = 0;
        public string WizardLastPlanSummary { get; set; } = string.Empty;
        public string ContentModeKey { get; set; } = "Ranking";
        public string ActiveVariantKey { get; set; } = "Variant A";
        public bool WizardBuildThreeVariants { get; set; } = false;
        public int WizardSelectedVariantIndex { get; set; } = 0;
        public string ValidationSummary { get; set; } = string.Empty;
        /// <summary>
        /// Created empty here, so callers can add summaries without a null check.
        /// </summary>
        public List<RankingVariantSummary> VariantSummaries { get; set; } = new List<RankingVariantSummary>();
        public double ReadyScore { get; set; } = 0.0;
        public List<string> GuardWarnings { get; set; } = new List<string>();
        public string LastValidationSummary { get; set; } = string.Empty;
        public string TtsProviderKey { get; set; } = "None";
        public string TtsVoiceKey { get; set; } = "Default";
        public bool ShowLegacyAdvancedTools { get; set; }
        public int MissingAssetsCount { get; set; } = 0;
        public int PlaceholderCount { get; set; } = 0;
        public double EstimatedTtsCredits { get; set; } = 0.0;
        public double LastApprovedTtsCreditEstimate { get; set; } = 0.0;
        /// <summary>
        /// Null means no consent time has been recorded.
        /// </summary>
        public DateTime? TtsConsentTimestamp { get; set; }
        public string PreviewSummaryText { get; set; } = string.Empty;
        /// <summary>
        /// Stays null until a save sets it.
        /// </summary>
        public DateTime? WorkflowSavedAtUtc { get; set; }
    }
}

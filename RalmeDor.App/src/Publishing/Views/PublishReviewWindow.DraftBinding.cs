/*
 * Binds one PublishDraft to the review window's controls, in both directions. The constructor
 * stores the draft and builds the upload services. The load handler fills the controls from the
 * draft while _suppressUiEvents is set, refreshes connection state, saves the draft, starts a
 * muted preview and prepares the cover board. It then clears the flag and recomputes derived UI.
 * SyncDraftFromUi reads the controls back into the draft, and the close handler calls it before a
 * final save. If the draft cannot be read, placeholder text is shown instead, and TikTok
 * publishing is forced off and hidden after every hydrate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RalmeDor.App.Publishing.Layout;
using RalmeDor.App.Publishing.Models;
using RalmeDor.App.Publishing.Services;
using Serilog;

namespace RalmeDor.App.Publishing.Views;

public partial class PublishReviewWindow : Window
{
    /// <summary>
    /// One instance of each service per window, created by field initializers before the
    /// constructor body runs.
    /// </summary>
    private readonly PublishReviewLayoutStore _layoutStore = new();
    private readonly PublishCoordinator _coordinator = new();
    private readonly PublishPackExportService _exportService = new();
    private readonly YouTubeConnectionService _connectionService = new();
    private readonly TikTokConnectionService _tikTokConnectionService = new();

    public PublishReviewWindow(PublishDraft draft)
    {
        // Set before InitializeComponent so the flag is already on if controls raise change events
        // while XAML values are applied.
        _suppressUiEvents = true;
        // A null draft throws here, before any control is built.
        Draft = draft ?? throw new ArgumentNullException(nameof(draft));
        InitializeComponent();
        // Field initializers have already run, so each upload service receives this window's own
        // connection service instance.
        _uploadService = new YouTubeUploadService(_connectionService);
        _tikTokUploadService = new TikTokUploadService(_tikTokConnectionService);
        Loaded += OnWindowLoaded;
        Closed += OnWindowClosed;
    }

    /// <summary>
    /// As an async void event handler it catches every failure itself and reports it in a message
    /// box rather than letting it escape. The order matters: the controls are filled first, so the
    /// connection refresh, the save and the preview all see a hydrated window.
    /// </summary>
    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _suppressUiEvents = true;
            HydrateDraftUi();
            // ConfigureAwait(true) resumes on the UI thread, which every later step needs because
            // it touches controls.
            await RefreshConnectionUiAsync().ConfigureAwait(true);
            await _coordinator.SaveLastDraftAsync(Draft).ConfigureAwait(true);
            StartPreview();
            await EnsureThumbnailBattleBoardAsync("PublishReviewLoaded").ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[PUBLISH_REVIEW_LOAD_FAIL]");
            System.Windows.MessageBox.Show(this, "Publish Review could not be opened cleanly. Try again or export a support bundle for Discord.", "Publish Review");
        }
        finally
        {
            // Runs even when loading failed, so the window never stays with events suppressed, and
            // UpdateDerivedUi runs once after everything above.
            _suppressUiEvents = false;
            UpdateDerivedUi();
        }
    }

    /// <summary>
    /// Copies the controls into the draft and starts the save without awaiting it, so a failing
    /// save is not observed here. The empty catch keeps any error during close from propagating.
    /// </summary>
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        try
        {
            SyncDraftFromUi();
            _ = _coordinator.SaveLastDraftAsync(Draft);
            PreviewPlayer.Stop();
            PreviewPlayer.Source = null;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Callers treat null as "no draft" and take a fallback path. If reading Draft throws, that is
    /// logged as a warning rather than propagated.
    /// </summary>
    private PublishDraft? TryGetDraft()
    {
        try
        {
            return Draft;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PUBLISH_REVIEW_DRAFT_ACCESS_FAIL]");
            return null;
        }
    }

    /// <summary>
    /// Puts every review panel into a neutral placeholder state. Returns early if TxtCaptionStatus
    /// is null, and ends by re-evaluating the upload buttons against this empty state.
    /// </summary>
    private void ShowDraftMissingState()
    {
        if (TxtCaptionStatus is null)
        {
            return;
        }

        TxtCaptionStatus.Text = "Publish review not ready";
        TxtCaptionStatus.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFF2B8"));
        TxtCaptionDetail.Text = "Post details were not loaded yet.";
        TxtCaptionLanguage.Text = "Language: —";
        TxtTemplateState.Text = "Story Short";
        TxtScheduleSuggestion.Text = "Schedule suggestion unavailable";
        TxtTitleHealth.Text = "Post details are not ready yet.";
        TxtTitleHealth.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFCC7A"));
        TxtThumbnailStatus.Text = "No cover selected yet.";
        TxtFirstImpressionHint.Text = "Post details are not loaded yet.";
        TxtReadySummary.Text = "Review data is incomplete.";
        if (TxtUploadMockTitle is not null) TxtUploadMockTitle.Text = "Add title in Details";
        if (TxtUploadMockMeta is not null) TxtUploadMockMeta.Text = "YouTube Shorts • not uploaded";
        if (TxtUploadMockDescription is not null) TxtUploadMockDescription.Text = "Description preview appears here.";
        if (TxtUploadMockTags is not null) TxtUploadMockTags.Text = "Tags: add tags before upload";
        if (TxtReadyScoreValue is not null) TxtReadyScoreValue.Text = "0";
        if (TxtReadyScoreLabel is not null) TxtReadyScoreLabel.Text = "Post details missing";
        if (TxtUploadModeHint is not null) TxtUploadModeHint.Text = "Upload cannot be evaluated yet.";
        LstChecklist.ItemsSource = Array.Empty<string>();
        if (TxtUploadPackStatus is not null) TxtUploadPackStatus.Text = "Post Kit waits for a completed render.";
        if (TxtUploadPackPath is not null) TxtUploadPackPath.Text = "No Post Kit yet.";
        ImgThumbnailCandidate.Source = null;
        TxtThumbnailFallback.Visibility = Visibility.Visible;
        UpdateUploadButtonsState();
    }

    /// <summary>
    /// Copies every draft field into its control; with no draft it shows the placeholder state
    /// instead.
    /// </summary>
    private void HydrateDraftUi()
    {
        var draft = TryGetDraft();
        if (draft is null)
        {
            ShowDraftMissingState();
            return;
        }

        TxtVideoPath.Text = draft.OutputVideoPath;
        TxtTitle.Text = draft.SelectedTitle;
        TxtDescription.Text = draft.SelectedDescription;
        TxtTags.Text = string.Join(", ", draft.SuggestedTags);
        ApplyTitleButtons(draft.SuggestedTitles);
        LstWarnings.ItemsSource = draft.Warnings.ToList();
        SelectComboByTag(CboLanguage, draft.SelectedLanguage, 0);
        SelectComboByTag(CboVisibility, draft.SelectedVisibility, 0);
        // The category, playlist and related-video combos are reset with empty option lists. If no
        // item carries the requested category tag, SelectComboByTag falls back to index 0.
        PopulateCategoryCombo(Array.Empty<YouTubeCategoryOption>());
        PopulatePlaylistCombo(Array.Empty<YouTubePlaylistOption>());
        PopulateRelatedVideoCombo(Array.Empty<YouTubeVideoOption>());
        SelectComboByTag(CboCategory, string.IsNullOrWhiteSpace(draft.SelectedCategoryId) ? "24" : draft.SelectedCategoryId, 0);
        ChkMadeForKids.IsChecked = draft.SelectedAudienceIsMadeForKids;
        ChkUploadCaptions.IsChecked = draft.UploadCaptions;
        ChkContainsSyntheticMedia.IsChecked = draft.ContainsSyntheticMedia;
        ChkPaidProductPlacement.IsChecked = draft.HasPaidProductPlacement;
        ChkAllowEmbedding.IsChecked = draft.AllowEmbedding;
        ChkPublicStatsViewable.IsChecked = draft.PublicStatsViewable;
        ChkUploadCaptions.IsChecked = draft.UploadCaptions;
        // Schedule precedence: an explicit schedule checks the box; a suggested time only
        // pre-fills the picker; otherwise today at 18:30 is used. For example, 16:30 UTC in a zone
        // two hours ahead shows as 18:30.
        if (draft.ScheduledPublishAtUtc.HasValue)
        {
            var local = draft.ScheduledPublishAtUtc.Value.ToLocalTime();
            ChkSchedule.IsChecked = true;
            DpSchedule.SelectedDate = local.Date;
            TxtScheduleTime.Text = local.ToString("HH:mm");
        }
        else if (draft.SuggestedPublishAtUtc.HasValue)
        {
            var local = draft.SuggestedPublishAtUtc.Value.ToLocalTime();
            DpSchedule.SelectedDate = local.Date;
            TxtScheduleTime.Text = local.ToString("HH:mm");
            ChkSchedule.IsChecked = false;
        }
        else
        {
            DpSchedule.SelectedDate = DateTime.Now.Date;
            TxtScheduleTime.Text = "18:30";
            ChkSchedule.IsChecked = false;
        }

        TxtTemplateState.Text = string.IsNullOrWhiteSpace(draft.TemplateDisplayName) ? "Story Short" : draft.TemplateDisplayName;
        // DateTime.MinValue marks a draft that has never been reviewed.
        TxtDraftState.Text = draft.LastReviewUtc > DateTime.MinValue ? $"Last saved {draft.LastReviewUtc.ToLocalTime():dd MMM HH:mm}" : "Not saved yet";
        TxtPublishTarget.Text = "YouTube / MP4 Export";
        if (ChkTargetYouTube is not null) ChkTargetYouTube.IsChecked = draft.UploadToYouTube;
        if (ChkTargetTikTok is not null) ChkTargetTikTok.IsChecked = false;
        if (TxtTikTokCaption is not null) TxtTikTokCaption.Text = string.IsNullOrWhiteSpace(draft.TikTok.Caption) ? PlatformMetadataFormatter.BuildTikTokCaption(draft) : draft.TikTok.Caption;
        if (CboTikTokPrivacy is not null) SelectComboByTag(CboTikTokPrivacy, draft.TikTok.PrivacyLevel, 0);
        // The draft stores Disable flags, so each checkbox is the inverse: checked means the
        // feature is allowed.
        if (ChkTikTokComments is not null) ChkTikTokComments.IsChecked = !draft.TikTok.DisableComment;
        if (ChkTikTokDuet is not null) ChkTikTokDuet.IsChecked = !draft.TikTok.DisableDuet;
        if (ChkTikTokStitch is not null) ChkTikTokStitch.IsChecked = !draft.TikTok.DisableStitch;
        if (ChkTikTokAiGenerated is not null) ChkTikTokAiGenerated.IsChecked = draft.TikTok.IsAiGenerated;
        TxtScheduleSuggestion.Text = BuildScheduleSuggestionLabel();
        SetUploadVisualState(0, string.IsNullOrWhiteSpace(draft.LastUploadSummary) ? "Ready to upload" : draft.LastUploadSummary, 0);
        TxtUploadError.Text = draft.LastUploadError ?? string.Empty;
        TxtUploadError.Visibility = string.IsNullOrWhiteSpace(draft.LastUploadError) ? Visibility.Collapsed : Visibility.Visible;
        // The date and time inputs are editable only while scheduling is on.
        SetScheduleControlsEnabled(ChkSchedule.IsChecked == true);
        ApplyTemplateVisualState(draft.TemplateKey);
        // Runs after the TikTok fields above, so its values win: the TikTok caption ends empty and
        // the TikTok target is unchecked and disabled.
        ApplyEarlyAccessPublishSurface();
        LoadThumbnailPreview();
        UpdateUploadPackUi();
    }

    /// <summary>
    /// Clears both TikTok account flags, unchecks and disables the TikTok target, collapses its
    /// panels and shows a notice that it is hidden. Every control is null-checked first.
    /// </summary>
    private void ApplyEarlyAccessPublishSurface()
    {
        _hasConnectedTikTokAccount = false;
        _hasStoredTikTokAccount = false;

        if (ChkTargetTikTok is not null)
        {
            ChkTargetTikTok.IsChecked = false;
            ChkTargetTikTok.IsEnabled = false;
        }

        if (TikTokConnectionPanel is not null)
        {
            TikTokConnectionPanel.Visibility = Visibility.Collapsed;
        }

        if (TikTokOptionsPanel is not null)
        {
            TikTokOptionsPanel.Visibility = Visibility.Collapsed;
        }

        if (TxtTikTokCaption is not null)
        {
            TxtTikTokCaption.Text = string.Empty;
        }

        if (TxtTikTokState is not null)
        {
            TxtTikTokState.Text = "Coming later";
        }

        if (TxtTikTokHint is not null)
        {
            TxtTikTokHint.Text = "TikTok publishing is hidden in this Early Access build.";
        }
    }

    /// <summary>
    /// Selects the first ComboBoxItem whose Tag text equals the tag, ignoring case. A null tag
    /// matches an item with no Tag. Items that are not ComboBoxItem are skipped, and fallbackIndex
    /// is used when nothing matches.
    /// </summary>
    private static void SelectComboByTag(ComboBox? combo, string? tag, int fallbackIndex)
    {
        if (combo is null)
        {
            return;
        }

        foreach (var item in combo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }

        combo.SelectedIndex = fallbackIndex;
    }

    /// <summary>
    /// Prefers the selected ComboBoxItem's Tag, then SelectedValue, then the fallback. Data-bound
    /// items that are not ComboBoxItem resolve through SelectedValue only.
    /// </summary>
    private static string ResolveComboTag(ComboBox? combo, string fallback)
    {
        if (combo?.SelectedItem is ComboBoxItem item)
        {
            return item.Tag?.ToString() ?? combo.SelectedValue?.ToString() ?? fallback;
        }

        return combo?.SelectedValue?.ToString() ?? fallback;
    }

    /// <summary>
    /// Only a selected ComboBoxItem yields content; any other selection, or none, returns the
    /// fallback.
    /// </summary>
    private static string ResolveComboContent(ComboBox? combo, string fallback)
    {
        if (combo?.SelectedItem is ComboBoxItem item)
        {
            return item.Content?.ToString() ?? fallback;
        }

        return fallback;
    }

    /// <summary>
    /// Fills up to three suggestion buttons; any slot beyond the list gets null and is disabled.
    /// </summary>
    private void ApplyTitleButtons(IReadOnlyList<string> titles)
    {
        ApplyTitleButton(BtnTitle1, titles.Count > 0 ? titles[0] : null);
        ApplyTitleButton(BtnTitle2, titles.Count > 1 ? titles[1] : null);
        ApplyTitleButton(BtnTitle3, titles.Count > 2 ? titles[2] : null);
    }

    /// <summary>
    /// Tag keeps the raw title, or an empty string, for the click handler. A blank title shows a
    /// placeholder label and disables the button.
    /// </summary>
    private static void ApplyTitleButton(System.Windows.Controls.Button button, string? title)
    {
        button.Content = string.IsNullOrWhiteSpace(title) ? "Suggestion unavailable" : title;
        button.Tag = title ?? string.Empty;
        button.IsEnabled = !string.IsNullOrWhiteSpace(title);
    }

    /// <summary>
    /// Plays the rendered video muted. A missing draft or missing file shows the fallback text
    /// instead of the player.
    /// </summary>
    private void StartPreview()
    {
        var draft = TryGetDraft();
        if (draft is null)
        {
            TxtPreviewFallback.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            // File.Exists returns false for a null or empty path, so those cases also reach the
            // fallback without throwing.
            if (!File.Exists(draft.OutputVideoPath))
            {
                TxtPreviewFallback.Visibility = Visibility.Visible;
                return;
            }

            // UriKind.Absolute throws for a relative path; the catch below logs it and shows the
            // fallback.
            PreviewPlayer.Source = new Uri(draft.OutputVideoPath, UriKind.Absolute);
            PreviewPlayer.Volume = 0;
            PreviewPlayer.Play();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PUBLISH_PREVIEW_START_FAIL] Path={Path}", draft.OutputVideoPath);
            TxtPreviewFallback.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Skipped until the window has loaded, so controls are never read before hydration has filled
    /// them. Empty selections fall back to en, private, category 24 and Entertainment.
    /// </summary>
    private void SyncDraftFromUi()
    {
        var draft = TryGetDraft();
        if (!IsLoaded || draft is null)
        {
            return;
        }

        var language = ResolveComboTag(CboLanguage, "en").Trim();
        var visibility = ResolveComboTag(CboVisibility, "private").Trim();
        var categoryId = ResolveComboTag(CboCategory, "24");
        var categoryLabel = ResolveComboContent(CboCategory, "Entertainment");
        var playlistId = ResolveComboTag(CboPlaylist, string.Empty);
        var playlistTitle = ResolveComboContent(CboPlaylist, string.Empty);
        var relatedVideoId = ResolveComboTag(CboRelatedVideo, string.Empty);
        var relatedVideoTitle = ResolveComboContent(CboRelatedVideo, string.Empty);
        draft.SelectedTitle = TxtTitle?.Text?.Trim() ?? string.Empty;
        draft.SelectedDescription = TxtDescription?.Text?.Trim() ?? string.Empty;
        draft.SuggestedTags = SplitTags(TxtTags?.Text);
        draft.SelectedLanguage = language;
        // The audio language always follows the chosen metadata language.
        draft.SelectedAudioLanguage = language;
        draft.SelectedVisibility = visibility;
        draft.SelectedCategoryId = string.IsNullOrWhiteSpace(categoryId) ? "24" : categoryId.Trim();
        draft.SelectedCategoryLabel = string.IsNullOrWhiteSpace(categoryLabel) ? "Entertainment" : categoryLabel.Trim();
        draft.SelectedPlaylistId = playlistId.Trim();
        // The playlist and related-video titles are blanked whenever their id is empty, so a title
        // is never stored without an id.
        draft.SelectedPlaylistTitle = string.IsNullOrWhiteSpace(playlistId) ? string.Empty : playlistTitle.Trim();
        draft.SelectedRelatedVideoId = relatedVideoId.Trim();
        draft.SelectedRelatedVideoTitle = string.IsNullOrWhiteSpace(relatedVideoId) ? string.Empty : relatedVideoTitle.Trim();
        draft.SelectedAudienceIsMadeForKids = ChkMadeForKids is not null && ChkMadeForKids.IsChecked == true;
        draft.UploadCaptions = ChkUploadCaptions is not null && ChkUploadCaptions.IsChecked == true;
        draft.ContainsSyntheticMedia = ChkContainsSyntheticMedia is not null && ChkContainsSyntheticMedia.IsChecked == true;
        draft.HasPaidProductPlacement = ChkPaidProductPlacement is not null && ChkPaidProductPlacement.IsChecked == true;
        draft.AllowEmbedding = ChkAllowEmbedding is not null && ChkAllowEmbedding.IsChecked == true;
        draft.PublicStatsViewable = ChkPublicStatsViewable is not null && ChkPublicStatsViewable.IsChecked == true;
        draft.UploadToYouTube = ChkTargetYouTube is not null && ChkTargetYouTube.IsChecked == true;
        // TikTok upload is always turned off here, whatever the controls show.
        draft.UploadToTikTok = false;
        draft.TikTok.Caption = TxtTikTokCaption?.Text?.Trim() ?? string.Empty;
        // The fallback applies only when nothing is selected; it keeps the draft's current
        // privacy, or SELF_ONLY if that is null.
        draft.TikTok.PrivacyLevel = ResolveComboTag(CboTikTokPrivacy, draft.TikTok.PrivacyLevel ?? "SELF_ONLY").Trim();
        // A missing or unchecked box yields Disable = true, so TikTok features default to off.
        draft.TikTok.DisableComment = !(ChkTikTokComments is not null && ChkTikTokComments.IsChecked == true);
        draft.TikTok.DisableDuet = !(ChkTikTokDuet is not null && ChkTikTokDuet.IsChecked == true);
        draft.TikTok.DisableStitch = !(ChkTikTokStitch is not null && ChkTikTokStitch.IsChecked == true);
        draft.TikTok.IsAiGenerated = ChkTikTokAiGenerated is not null && ChkTikTokAiGenerated.IsChecked == true;
        draft.ScheduledPublishAtUtc = ResolveScheduledUtc();
        draft.TemplateDisplayName = ResolveTemplateDisplayName(draft.TemplateKey);
        // Stamps the review time that HydrateDraftUi later shows as "Last saved".
        draft.LastReviewUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Splits on commas, trims, drops blanks and keeps the first spelling of case-insensitive
    /// duplicates, up to 15 tags. For example, "Fun, fun, ,Travel" becomes Fun and Travel.
    /// </summary>
    private List<string> SplitTags(string? raw)
    {
        return (raw ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(15)
            .ToList();
    }

    /// <summary>
    /// Returns null unless scheduling is checked and a date is picked. An unparsable time becomes
    /// 18:30. ToUniversalTime treats the combined value as local time unless its Kind is Utc.
    /// </summary>
    private DateTime? ResolveScheduledUtc()
    {
        if (ChkSchedule is null || ChkSchedule.IsChecked != true || DpSchedule?.SelectedDate is null)
        {
            return null;
        }

        var timeText = TxtScheduleTime?.Text?.Trim() ?? string.Empty;
        // A bare number such as "7" is read as an hour of the day; anything else goes through
        // TimeSpan.TryParse with the invariant culture, which accepts "18:30".
        TimeSpan time;
        // NumberStyles.None accepts digits only, so " 7" or "-1" go on to TimeSpan.TryParse
        // instead.
        if (int.TryParse(timeText, NumberStyles.None, CultureInfo.InvariantCulture, out var hour))
        {
            // Values over 23 roll into the next day: "25" adds 25 hours, giving 01:00 on the
            // following date.
            time = TimeSpan.FromHours(hour);
        }
        else if (!TimeSpan.TryParse(timeText, CultureInfo.InvariantCulture, out time))
        {
            time = new TimeSpan(18, 30, 0);
        }

        var local = DpSchedule.SelectedDate.Value.Date.Add(time);
        return local.ToUniversalTime();
    }

    /// <summary>
    /// Enables or disables the date picker and time box together.
    /// </summary>
    private void SetScheduleControlsEnabled(bool enabled)
    {
        if (DpSchedule is not null)
        {
            DpSchedule.IsEnabled = enabled;
        }

        if (TxtScheduleTime is not null)
        {
            TxtScheduleTime.IsEnabled = enabled;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RalmeDor.App.Features.Output.ResultReview;
using RalmeDor.App.Publishing.Models;
using RalmeDor.App.Publishing.Services;
using RalmeDor.Core.Licensing;
#if OBVOVO_HAS_YOUTUBE
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.YouTube.v3;
using Google.Apis.YouTube.v3.Data;
#endif

namespace RalmeDor.App.Publishing.Views
{
    public partial class PublishReviewWindow : Window
    {
        private void LoadThumbnailPreview()
            {
            var draft = TryGetDraft();
            if (draft is null)
            {
                ImgThumbnailCandidate.Source = null;
                TxtThumbnailFallback.Visibility = Visibility.Visible;
                return;
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(draft.ThumbnailPath) && File.Exists(draft.ThumbnailPath))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(draft.ThumbnailPath, UriKind.Absolute);
                    bitmap.EndInit();
                    ImgThumbnailCandidate.Source = bitmap;
                    TxtThumbnailFallback.Visibility = Visibility.Collapsed;
                    return;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[PUBLISH_THUMBNAIL_PREVIEW_FAIL] Path={Path}", draft.ThumbnailPath);
            }

            ImgThumbnailCandidate.Source = null;
            TxtThumbnailFallback.Visibility = Visibility.Visible;
        }

        private void UpdateDerivedUi()
            {
            var draft = TryGetDraft();
            if (draft is null)
            {
                ShowDraftMissingState();
                return;
            }

            UpdateCaptionStatus();
            UpdateFirstImpression();
            UpdateChecklist();
            UpdateUploadPackUi();
            UpdatePlatformPostPreview();
            UpdateUploadButtonsState();
            TxtTemplateState.Text = ResolveTemplateDisplayName(draft.TemplateKey);
            TxtScheduleSuggestion.Text = BuildScheduleSuggestionLabel();
        }

        private PublishPreflightResult EvaluatePreflight(bool scheduleMode = false)
        {
            var draft = TryGetDraft();
            var options = new PublishPreflightOptions
            {
                WantsYouTube = ChkTargetYouTube?.IsChecked == true,
                WantsTikTok = false,
                ScheduleMode = scheduleMode || ChkSchedule?.IsChecked == true,
                HasConnectedYouTubeChannel = _hasConnectedYouTubeChannel,
                HasConnectedTikTokAccount = _hasConnectedTikTokAccount
            };

            var result = PublishPreflightService.Validate(draft, options);
            _lastPreflightResult = result;
            return result;
        }

        private void UpdateUploadButtonsState()
            {
            var preflight = EvaluatePreflight();
            var targetYouTube = ChkTargetYouTube?.IsChecked == true;
            var targetTikTok = false;
            var uploadAllowed = LicenseService.Instance.IsFeatureAllowed(LicenseFeatures.Upload, out var uploadBlockedReason);
            var canUpload = !_isUploadBusy && preflight.CanUpload && uploadAllowed;
            var canScheduleNative = false;

            BtnConnectYouTube.Visibility = _hasStoredYouTubeChannel ? Visibility.Collapsed : Visibility.Visible;
            BtnAddYouTubeChannel.Visibility = _hasStoredYouTubeChannel ? Visibility.Visible : Visibility.Collapsed;
            BtnRefreshYouTube.Visibility = Visibility.Collapsed;
            BtnOpenYouTubeStudio.Visibility = Visibility.Collapsed;
            BtnGooglePermissions.Visibility = Visibility.Collapsed;
            BtnRevokeYouTube.Visibility = Visibility.Collapsed;

            BtnConnectYouTube.IsEnabled = !_isUploadBusy;
            BtnAddYouTubeChannel.IsEnabled = !_isUploadBusy;
            BtnRefreshYouTube.IsEnabled = !_isUploadBusy && _hasStoredYouTubeChannel;
            BtnOpenYouTubeStudio.IsEnabled = !_isUploadBusy && _hasStoredYouTubeChannel;
            BtnGooglePermissions.IsEnabled = !_isUploadBusy;
            BtnRevokeYouTube.IsEnabled = !_isUploadBusy && _hasStoredYouTubeChannel;
            CboYouTubeChannels.IsEnabled = !_isUploadBusy && _hasStoredYouTubeChannel;
            CboCategory.IsEnabled = !_isUploadBusy && targetYouTube;
            CboPlaylist.IsEnabled = !_isUploadBusy && targetYouTube;
            CboRelatedVideo.IsEnabled = !_isUploadBusy && targetYouTube;
            ChkContainsSyntheticMedia.IsEnabled = !_isUploadBusy;
            ChkPaidProductPlacement.IsEnabled = !_isUploadBusy;
            ChkAllowEmbedding.IsEnabled = !_isUploadBusy && targetYouTube;
            ChkPublicStatsViewable.IsEnabled = !_isUploadBusy && targetYouTube;

            BtnConnectTikTok.IsEnabled = false;
            BtnDisconnectTikTok.IsEnabled = false;
            BtnRefreshTikTok.IsEnabled = false;
            CboTikTokPrivacy.IsEnabled = false;
            TxtTikTokCaption.IsEnabled = false;
            ChkTikTokComments.IsEnabled = false;
            ChkTikTokDuet.IsEnabled = false;
            ChkTikTokStitch.IsEnabled = false;
            ChkTikTokAiGenerated.IsEnabled = false;

            BtnUploadNow.IsEnabled = canUpload;
            BtnScheduleUpload.IsEnabled = canUpload && canScheduleNative;

            var detail = uploadAllowed
                ? preflight.CanUpload
                    ? "Ready to upload to the selected platforms."
                    : preflight.FirstBlockingMessage + (string.IsNullOrWhiteSpace(preflight.FirstFix) ? string.Empty : " Next: " + preflight.FirstFix)
                : uploadBlockedReason;

            BtnAddYouTubeChannel.ToolTip = "Choose or connect another YouTube channel.";
            CboYouTubeChannels.ToolTip = _hasStoredYouTubeChannel ? "Choose which YouTube channel should receive uploads." : "No connected YouTube channel yet.";
            BtnRefreshYouTube.ToolTip = "Check whether YouTube is ready.";
            BtnOpenYouTubeStudio.ToolTip = "Open YouTube Studio.";
            BtnGooglePermissions.ToolTip = "Open Google access management.";
            BtnRevokeYouTube.ToolTip = "Remove Google access for the selected channel.";
            BtnConnectTikTok.ToolTip = "TikTok publishing is coming later.";
            BtnDisconnectTikTok.ToolTip = "Remove saved TikTok access from this PC.";
            BtnRefreshTikTok.ToolTip = "Refresh TikTok privacy options and account status.";
            BtnUploadNow.Content = targetYouTube && targetTikTok
                ? "⇧  Upload to YouTube + TikTok"
                : targetTikTok
                    ? "⇧  Upload to TikTok"
                    : "⇧  Upload to YouTube";
            BtnUploadNow.ToolTip = detail;
            BtnScheduleUpload.ToolTip = targetTikTok
                ? "TikTok scheduling is not part of V1. Disable TikTok or use Upload Now."
                : detail;
            if (BtnPublishPack is not null)
            {
                BtnPublishPack.Content = "Save Post Kit";
                BtnPublishPack.ToolTip = "Create a backup folder with the video, thumbnail, caption, and Publish Queue package.";
            }
            if (BtnCreatePublishPack is not null)
            {
                BtnCreatePublishPack.Content = "Save Post Kit";
                BtnCreatePublishPack.ToolTip = "Create a backup folder with the video, thumbnail, caption, and Publish Queue package.";
            }
        }

        private void SetUploadVisualState(double percent, string stage, int activeStep)
            {
            if (!Dispatcher.CheckAccess())
            {
                try
                {
                    if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                    {
                        _ = Dispatcher.BeginInvoke(new Action(() => SetUploadVisualState(percent, stage, activeStep)));
                    }
                }
                catch (InvalidOperationException ex)
                {
                    Serilog.Log.Debug(ex, "[PUBLISH_REVIEW_UPLOAD_UI_DISPATCH_SKIP]");
                }
                return;
            }

            var clamped = Math.Max(0, Math.Min(100, percent));
            if (UploadProgress is not null)
            {
                UploadProgress.Value = clamped;
            }

            if (TxtUploadPercent is not null)
            {
                TxtUploadPercent.Text = $"{clamped:0}%";
            }

            if (TxtUploadProgress is not null)
            {
                TxtUploadProgress.Text = string.IsNullOrWhiteSpace(stage) ? "Ready to upload" : stage;
            }

            ApplyUploadStep(TxtUploadStagePreparing, activeStep == 0, activeStep > 0);
            ApplyUploadStep(TxtUploadStageUploading, activeStep == 1, activeStep > 1);
            ApplyUploadStep(TxtUploadStageProcessing, activeStep == 2, activeStep > 2);
            ApplyUploadStep(TxtUploadStageFinalizing, activeStep == 3, activeStep > 3);
        }

        private static void ApplyUploadStep(TextBlock? block, bool active, bool complete)
            {
            if (block is null)
            {
                return;
            }

            var text = block.Text ?? string.Empty;
            if (text.Length > 0)
            {
                var stripped = text.Substring(1).TrimStart();
                block.Text = complete ? "✓  " + stripped : active ? "●  " + stripped : "○  " + stripped;
            }

            block.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(complete ? "#8DF8A7" : active ? "#FFFFFF" : "#78859F"));
            block.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
        }

        private int ResolveUploadStep(double percent, string stage)
            {
            var value = stage ?? string.Empty;
            if (value.Contains("processing", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            if (value.Contains("final", StringComparison.OrdinalIgnoreCase) || value.Contains("complete", StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }

            if (value.Contains("upload", StringComparison.OrdinalIgnoreCase) || percent > 0)
            {
                return 1;
            }

            return 0;
        }

        private void UpdateCaptionStatus()
            {
            var draft = TryGetDraft();
            if (draft is null)
            {
                TxtCaptionStatus.Text = "Captions unavailable";
                TxtCaptionStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF2B8"));
                TxtCaptionDetail.Text = "Post details are not loaded yet.";
                TxtCaptionLanguage.Text = "Language: —";
                return;
            }

            var hasSrt = !string.IsNullOrWhiteSpace(draft.CaptionsPath) && File.Exists(draft.CaptionsPath);
            var hasVtt = !string.IsNullOrWhiteSpace(draft.VttCaptionsPath) && File.Exists(draft.VttCaptionsPath);
            if (hasSrt || hasVtt)
            {
                TxtCaptionStatus.Text = hasSrt && hasVtt
                    ? "Captions ready: SRT + VTT found"
                    : hasSrt ? "Captions ready: SRT found" : "Captions ready: VTT found";
                TxtCaptionStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8EF0A6"));
            }
            else
            {
                TxtCaptionStatus.Text = "Captions missing";
                TxtCaptionStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFB26E"));
            }

            TxtCaptionDetail.Text = BuildCaptionDetail(hasSrt, hasVtt);
            TxtCaptionLanguage.Text = "Language: " + ((CboLanguage.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "English");
        }

        private string BuildCaptionDetail(bool hasSrt, bool hasVtt)
            {
            var draft = TryGetDraft();
            if (draft is null)
            {
                return "Post details are not loaded yet.";
            }

            if (hasSrt && hasVtt)
            {
                return "SRT: " + draft.CaptionsPath + "\nVTT: " + draft.VttCaptionsPath;
            }

            if (hasSrt)
            {
                return "SRT file will be uploaded automatically.\n" + draft.CaptionsPath;
            }

            if (hasVtt)
            {
                return "VTT file will be uploaded automatically.\n" + draft.VttCaptionsPath;
            }

            return "No caption file was found next to the rendered video. Upload can continue, but readability and retention usually suffer without captions.";
        }

        private void UpdateFirstImpression()
            {
            var draft = TryGetDraft();
            if (draft is null)
            {
                TxtTitleHealth.Text = "Post details are not ready yet.";
                TxtTitleHealth.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFCC7A"));
                TxtThumbnailStatus.Text = "No cover selected yet.";
                TxtFirstImpressionHint.Text = "Post details are not loaded yet.";
                return;
            }

            var title = TxtTitle.Text?.Trim() ?? string.Empty;
            var titleLength = title.Length;
            var hasThumbnail = !string.IsNullOrWhiteSpace(draft.ThumbnailPath) && File.Exists(draft.ThumbnailPath);

            if (titleLength < 24)
            {
                TxtTitleHealth.Text = "Title is short. It may be too vague for stop-scroll impact.";
            }
            else if (titleLength <= 78)
            {
                TxtTitleHealth.Text = "Title length looks strong for a Short. Clear enough to scan fast.";
            }
            else
            {
                TxtTitleHealth.Text = "Title is getting long. Tighten the hook so it reads instantly on mobile.";
            }

            TxtTitleHealth.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(titleLength is >= 24 and <= 78 ? "#8EF0A6" : "#FFCC7A"));
            TxtThumbnailStatus.Text = hasThumbnail
                ? "Cover selected: " + (draft.ThumbnailSourceLabel ?? "Selected image")
                : "No cover selected yet.";
            TxtFirstImpressionHint.Text = hasThumbnail
                ? "Use the title and cover together to promise the payoff quickly."
                : "Pick a cover before posting. Creators usually regret this step when they skip it.";
        }

        private void UpdateChecklist()
            {
            var draft = TryGetDraft();
            if (draft is null)
            {
                LstChecklist.ItemsSource = new[]
                {
                    "⚠ Post details missing"
                };
                TxtReadySummary.Text = "Review data is incomplete.";
                return;
            }

            var preflight = EvaluatePreflight();
            LstChecklist.ItemsSource = preflight.Issues
                .Select(static x => x.ToChecklistLine())
                .ToList();

            var score = PostReadinessScoreService.Evaluate(draft, new PostReadinessScoreOptions
            {
                WantsYouTube = ChkTargetYouTube?.IsChecked == true,
                WantsTikTok = false,
                HasConnectedYouTubeChannel = _hasConnectedYouTubeChannel,
                HasConnectedTikTokAccount = _hasConnectedTikTokAccount,
                HasBeforeComparison = false
            });

            if (TxtReadyScoreValue is not null)
            {
                TxtReadyScoreValue.Text = score.Score.ToString(CultureInfo.InvariantCulture);
            }

            if (TxtReadyScoreLabel is not null)
            {
                TxtReadyScoreLabel.Text = score.Grade;
            }

            if (TxtUploadModeHint is not null)
            {
                TxtUploadModeHint.Text = score.UploadSummary;
            }

            if (!preflight.CanUpload)
            {
                TxtReadySummary.Text = string.IsNullOrWhiteSpace(preflight.FirstFix)
                    ? score.Summary + " " + preflight.FirstBlockingMessage
                    : score.Summary + " " + preflight.FirstBlockingMessage + " Next: " + preflight.FirstFix;
                return;
            }

            TxtReadySummary.Text = score.Summary;
        }

        private void UpdatePlatformPostPreview()
            {
            try
            {
                var title = (TxtTitle?.Text ?? Draft.SelectedTitle ?? string.Empty).Trim();
                var description = (TxtDescription?.Text ?? Draft.SelectedDescription ?? string.Empty).Trim();
                var tags = (TxtTags?.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(tags) && Draft.SuggestedTags.Count > 0)
                {
                    tags = string.Join(", ", Draft.SuggestedTags);
                }

                var visibility = (CboVisibility?.SelectedItem as ComboBoxItem)?.Content?.ToString()
                    ?? Draft.SelectedVisibility
                    ?? "Private";
                var hasThumbnail = !string.IsNullOrWhiteSpace(Draft.ThumbnailPath) && File.Exists(Draft.ThumbnailPath);
                var hasPack = !string.IsNullOrWhiteSpace(Draft.LastPublishPackRoot) && Directory.Exists(Draft.LastPublishPackRoot);

                if (TxtUploadMockTitle is not null)
                {
                    TxtUploadMockTitle.Text = string.IsNullOrWhiteSpace(title) ? "Add title in Details" : title;
                }

                if (TxtUploadMockMeta is not null)
                {
                    TxtUploadMockMeta.Text = "YouTube Shorts • " + visibility + " • " + (hasPack ? "Post Kit ready" : "not uploaded yet");
                }

                if (TxtUploadMockDescription is not null)
                {
                    TxtUploadMockDescription.Text = string.IsNullOrWhiteSpace(description)
                        ? "Add one clear description sentence before upload."
                        : description;
                }

                if (TxtUploadMockTags is not null)
                {
                    TxtUploadMockTags.Text = string.IsNullOrWhiteSpace(tags)
                        ? "Tags: add tags before upload"
                        : "Tags: " + tags;
                }

                if (TxtFirstImpressionHint is not null && !hasThumbnail)
                {
                    TxtFirstImpressionHint.Text = "Pick a cover in the Cover tab so the post preview is not just the video frame.";
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "[PUBLISH_POST_PREVIEW_BIND_SKIP]");
            }
        }

        private string BuildScheduleSuggestionLabel()
            {
            var suggestionEngine = new PublishSuggestionEngine();
            var suggestion = suggestionEngine.BuildPublishSuggestion();
            return "Suggested release: " + suggestion.DisplayTimeLabel + " • " + suggestion.Reason;
        }

        private static string ResolveTemplateDisplayName(string templateKey)
            {
            return templateKey switch
            {
                "fact" => "Fact Short",
                "ranking" => "Ranking Short",
                _ => "Story Short"
            };
        }

        private void ApplyTemplateVisualState(string key)
            {
            ApplyTemplateButtonState(BtnTemplateStory, string.Equals(key, "story", StringComparison.OrdinalIgnoreCase));
            ApplyTemplateButtonState(BtnTemplateFact, string.Equals(key, "fact", StringComparison.OrdinalIgnoreCase));
            ApplyTemplateButtonState(BtnTemplateRanking, string.Equals(key, "ranking", StringComparison.OrdinalIgnoreCase));
        }

        private static void ApplyTemplateButtonState(Button button, bool active)
            {
            button.Opacity = active ? 1.0 : 0.78;
            button.FontWeight = active ? FontWeights.Bold : FontWeights.Normal;
        }

        private void ApplyTemplate(string key)
            {
            var draft = TryGetDraft();
            if (draft is null)
            {
                return;
            }

            draft.TemplateKey = key;
            draft.TemplateDisplayName = ResolveTemplateDisplayName(key);
            ApplyTemplateVisualState(key);

            var tags = SplitTags(TxtTags.Text);
            switch (key)
            {
                case "fact":
                    EnsureTag(tags, "facts");
                    EnsureTag(tags, "didyouknow");
                    EnsureTag(tags, "learnonshorts");
                    EnsureDescriptionLine("Quick fact short made with Obvovo.");
                    break;
                case "ranking":
                    EnsureTag(tags, "ranking");
                    EnsureTag(tags, "toplist");
                    EnsureTag(tags, "shorts");
                    EnsureDescriptionLine("Fast ranking short made with Obvovo.");
                    break;
                default:
                    EnsureTag(tags, "story");
                    EnsureTag(tags, "cinematic");
                    EnsureTag(tags, "viralshorts");
                    EnsureDescriptionLine("Short cinematic story made with Obvovo.");
                    break;
            }

            TxtTags.Text = string.Join(", ", tags);
            TxtTemplateState.Text = draft.TemplateDisplayName;
            TxtDraftState.Text = "Style applied: " + draft.TemplateDisplayName;
            SyncDraftFromUi();
            UpdateDerivedUi();
            TriggerAutosave();
        }

        private void EnsureDescriptionLine(string line)
            {
            var text = TxtDescription.Text?.Trim() ?? string.Empty;
            if (!text.Contains(line, StringComparison.OrdinalIgnoreCase))
            {
                TxtDescription.Text = string.IsNullOrWhiteSpace(text)
                    ? line
                    : text + Environment.NewLine + Environment.NewLine + line;
            }
        }

        private static void EnsureTag(List<string> tags, string tag)
            {
            if (!tags.Any(x => string.Equals(x, tag, StringComparison.OrdinalIgnoreCase)))
            {
                tags.Add(tag);
            }
        }

        private void OnPreviewMediaOpened(object sender, RoutedEventArgs e)
            {
            TxtPreviewFallback.Visibility = Visibility.Collapsed;
        }

        private void OnPreviewMediaFailed(object sender, ExceptionRoutedEventArgs e)
            {
            TxtPreviewFallback.Visibility = Visibility.Visible;
        }

        private void OnUseTitleSuggestionClick(object sender, RoutedEventArgs e)
            {
            if (sender is Button button && button.Tag is string suggestion && !string.IsNullOrWhiteSpace(suggestion))
            {
                TxtTitle.Text = suggestion;
                SyncDraftFromUi();
                UpdateDerivedUi();
                TriggerAutosave();
            }
        }

        private void OnTemplateClick(object sender, RoutedEventArgs e)
            {
            if (sender is Button button && button.Tag is string key && !string.IsNullOrWhiteSpace(key))
            {
                ApplyTemplate(key);
            }
        }

        private void OnOpenThumbnailClick(object sender, RoutedEventArgs e)
            {
            var draft = TryGetDraft();
            if (draft is null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(draft.ThumbnailPath))
            {
                TryRevealInExplorer(draft.ThumbnailPath);
            }
        }

        private void OnPickThumbnailClick(object sender, RoutedEventArgs e)
            {
            var draft = TryGetDraft();
            if (draft is null)
            {
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Image files (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp|All files (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false,
                Title = "Choose cover image"
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            draft.ThumbnailPath = dialog.FileName;
            draft.ThumbnailSourceLabel = "Your chosen image";
            LoadThumbnailPreview();
            SyncDraftFromUi();
            UpdateDerivedUi();
            TriggerAutosave();
        }

        private void OnEditorTextChanged(object sender, TextChangedEventArgs e)
            {
            if (_suppressUiEvents)
            {
                return;
            }

            SyncDraftFromUi();
            UpdateDerivedUi();
            TriggerAutosave();
        }
    }
}

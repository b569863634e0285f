using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using RalmeDor.App.Publishing.Models;
using RalmeDor.App.Publishing.Services;
using Serilog;

namespace RalmeDor.App.Publishing.Views;

public partial class PublishReviewWindow : Window
{
    private const string YouTubeStudioUrl = "https://studio.youtube.com/";
    private const string GooglePermissionsUrl = "https://myaccount.google.com/permissions";

    /// <summary>
    /// Optional extra Post Kit buttons; the window's markup has none, so both stay null.
    /// </summary>
    private Button? BtnPublishPack;
    private Button? BtnCreatePublishPack;

    public PublishDraft Draft { get; private set; }

    /// <summary>
    /// The step shown is derived from the percent and the stage text.
    /// </summary>
    private void SetUploadVisualState(double percent, string stage)
        => SetUploadVisualState(percent, stage, ResolveUploadStep(percent, stage));

    // --- YouTube connection ---

    /// <summary>
    /// Reads the saved channels and checks the active one; the combos are refilled for the result.
    /// </summary>
    private async Task RefreshConnectionUiAsync()
    {
        // ConfigureAwait(true) keeps each continuation on the UI thread, which the control updates
        // that follow need.
        var channel = await _connectionService.CheckConnectionHealthAsync(CancellationToken.None).ConfigureAwait(true);
        var channels = await _connectionService.GetStoredChannelsAsync().ConfigureAwait(true);
        ApplyConnectionUi(channel!, channels);
        // Categories and playlists belong to the active channel, so they are reloaded after every
        // connection change.
        await RefreshYouTubePublishOptionsAsync().ConfigureAwait(true);
        UpdateDerivedUi();
    }

    private void ApplyTikTokConnectionUi(TikTokConnection connection)
    {
        _hasConnectedTikTokAccount = connection.ConnectionHealthState == ConnectionHealthState.Connected;
        // Any state but Disconnected counts as stored, so an account can be stored while not
        // connected.
        _hasStoredTikTokAccount = connection.ConnectionHealthState != ConnectionHealthState.Disconnected;
        TxtTikTokState.Text = _hasConnectedTikTokAccount
            ? (string.IsNullOrWhiteSpace(connection.DisplayName) ? "Connected to TikTok" : connection.DisplayName)
            : "Not connected";
        TxtTikTokHint.Text = connection.LastHealthMessage;
    }

    private void PopulateYouTubeChannelList(IReadOnlyList<ConnectedChannel> channels, string? activeProfileId)
    {
        // The previous flag is restored rather than cleared, so a caller that already suppresses
        // events keeps doing so. Clearing and selecting items raises SelectionChanged, which would
        // otherwise switch the active profile.
        var wasSuppressed = _suppressUiEvents;
        _suppressUiEvents = true;
        try
        {
            CboYouTubeChannels.Items.Clear();
            foreach (var channel in channels)
            {
                var item = new ComboBoxItem
                {
                    Tag = channel.ProfileId,
                    Content = string.IsNullOrWhiteSpace(channel.ChannelTitle) ? "YouTube channel" : channel.ChannelTitle
                };
                CboYouTubeChannels.Items.Add(item);
                // The profile id is matched ordinally. When none matches, no channel is selected.
                if (string.Equals(channel.ProfileId, activeProfileId, StringComparison.Ordinal))
                    CboYouTubeChannels.SelectedItem = item;
            }
            TxtActiveUploadChannelLabel.Text = channels.Count > 1 ? "Upload channel" : "Channel";
        }
        finally
        {
            _suppressUiEvents = wasSuppressed;
        }
    }

    private static string BuildStorageMessage(ConnectedChannel channel)
    {
        var expiry = channel.LocalSessionExpiresUtc.HasValue
            ? " Local access ends " + channel.LocalSessionExpiresUtc.Value.ToLocalTime().ToString("dd MMM yyyy") + "."
            : string.Empty;
        return "Access is saved on this PC, encrypted for your Windows account. Your Google password is never stored." + expiry;
    }

    private static string BuildHealthMessage(ConnectedChannel channel, string fallback)
        => string.IsNullOrWhiteSpace(channel.LastHealthMessage) ? fallback : channel.LastHealthMessage;

    private async Task ConnectYouTubeAsync()
    {
        // Without a Google client configuration, only the notice is shown and the busy state is
        // never set.
        if (!_connectionService.HasGoogleClientConfig())
        {
            MessageBox.Show(this, YouTubeTesterGateNotice, "YouTube upload access", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // The busy state is set inside the try so the finally clears it on success and failure
            // alike.
            SetBusyState(true);
            SetUploadVisualState(0, "Finish the Google sign-in in your browser…");
            var channel = await _connectionService.ConnectAsync(CancellationToken.None).ConfigureAwait(true);
            await RefreshConnectionUiAsync().ConfigureAwait(true);
            SetUploadVisualState(0, "Connected to " + channel.ChannelTitle + ".");
            TxtUploadError.Text = string.Empty;
            TxtUploadError.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PUBLISH_REVIEW_YT_CONNECT_FAIL]");
            TxtUploadError.Text = "YouTube could not be connected: " + ex.Message;
            TxtUploadError.Visibility = Visibility.Visible;
            SetUploadVisualState(0, "YouTube is not connected.");
        }
        finally
        {
            SetBusyState(false);
        }
    }

    private async void OnConnectYouTubeClick(object sender, RoutedEventArgs e)
        => await ConnectYouTubeAsync().ConfigureAwait(true);

    /// <summary>
    /// Adding a channel runs the same sign-in flow as the first connection.
    /// </summary>
    private async void OnAddYouTubeChannelClick(object sender, RoutedEventArgs e)
        => await ConnectYouTubeAsync().ConfigureAwait(true);

    private async void OnRefreshYouTubeClick(object sender, RoutedEventArgs e)
    {
        try
        {
            SetBusyState(true);
            await RefreshConnectionUiAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PUBLISH_REVIEW_YT_REFRESH_FAIL]");
        }
        finally
        {
            SetBusyState(false);
        }
    }

    private async void OnDisconnectChannelClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await _connectionService.DisconnectAsync().ConfigureAwait(true);
            await RefreshConnectionUiAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            TxtUploadError.Text = "YouTube could not be disconnected: " + ex.Message;
            TxtUploadError.Visibility = Visibility.Visible;
        }
    }

    private async void OnRevokeYouTubeClick(object sender, RoutedEventArgs e)
    {
        var answer = MessageBox.Show(this,
            "Remove Google access for the selected channel? You will need to sign in again before the next upload.",
            "Remove Google access",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        // Cancel or closing the box leaves the connection as it is.
        if (answer != MessageBoxResult.OK)
            return;

        try
        {
            SetBusyState(true);
            await _connectionService.RevokeActiveConnectionAsync(CancellationToken.None).ConfigureAwait(true);
            await RefreshConnectionUiAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            TxtUploadError.Text = ex.Message;
            TxtUploadError.Visibility = Visibility.Visible;
        }
        finally
        {
            SetBusyState(false);
        }
    }

    private async void OnYouTubeChannelSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Refills done while events are suppressed do not switch the profile. Neither do items
        // without a non-blank string tag.
        if (_suppressUiEvents || CboYouTubeChannels.SelectedItem is not ComboBoxItem { Tag: string profileId } || string.IsNullOrWhiteSpace(profileId))
            return;

        try
        {
            SetBusyState(true);
            await _connectionService.SetActiveProfileAsync(profileId, CancellationToken.None).ConfigureAwait(true);
            await RefreshConnectionUiAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PUBLISH_REVIEW_YT_PROFILE_SWITCH_FAIL] ProfileId={ProfileId}", profileId);
        }
        finally
        {
            SetBusyState(false);
        }
    }

    // --- YouTube options ---

    /// <summary>
    /// With no categories loaded, the draft's own category is the only entry, so the choice is kept.
    /// </summary>
    private void PopulateCategoryCombo(IReadOnlyList<YouTubeCategoryOption> categories)
    {
        var draft = TryGetDraft();
        var items = categories.Select(x => (x.Id, x.Title)).ToList();
        // With no categories loaded, the draft's category becomes the only entry. When the draft
        // has none, "24" Entertainment is used.
        if (items.Count == 0)
        {
            items.Add(string.IsNullOrWhiteSpace(draft?.SelectedCategoryId)
                ? ("24", "Entertainment")
                : (draft!.SelectedCategoryId, string.IsNullOrWhiteSpace(draft.SelectedCategoryLabel) ? draft.SelectedCategoryId : draft.SelectedCategoryLabel));
        }
        PopulateCombo(CboCategory, items, string.IsNullOrWhiteSpace(draft?.SelectedCategoryId) ? "24" : draft!.SelectedCategoryId);
    }

    private void PopulatePlaylistCombo(IReadOnlyList<YouTubePlaylistOption> playlists)
    {
        // The empty id marks "No playlist", and the upload skips the playlist step for a blank id.
        var items = new List<(string, string)> { (string.Empty, "No playlist") };
        items.AddRange(playlists.Select(x => (x.Id, x.Title)));
        PopulateCombo(CboPlaylist, items, TryGetDraft()?.SelectedPlaylistId);
    }

    private void PopulateRelatedVideoCombo(IReadOnlyList<YouTubeVideoOption> videos)
    {
        var items = new List<(string, string)> { (string.Empty, "No related video") };
        items.AddRange(videos.Select(x => (x.Id, x.Title)));
        PopulateCombo(CboRelatedVideo, items, TryGetDraft()?.SelectedRelatedVideoId);
    }

    private void PopulateCombo(ComboBox combo, IReadOnlyList<(string Id, string Title)> items, string? selectedId)
    {
        var wasSuppressed = _suppressUiEvents;
        _suppressUiEvents = true;
        try
        {
            combo.Items.Clear();
            foreach (var (id, title) in items)
                combo.Items.Add(new ComboBoxItem { Tag = id, Content = title });
            // A null selected id becomes empty, which matches the leading "No ..." entry in the
            // playlist and related-video combos.
            SelectComboByTag(combo, selectedId ?? string.Empty, 0);
        }
        finally
        {
            _suppressUiEvents = wasSuppressed;
        }
    }

    // --- Post Kit ---

    private void UpdateUploadPackUi()
    {
        var draft = TryGetDraft();
        var root = draft?.LastPublishPackRoot;
        var hasPack = !string.IsNullOrWhiteSpace(root) && Directory.Exists(root);
        var hasVideo = draft is not null && File.Exists(draft.OutputVideoPath);

        BtnOpenUploadPack.IsEnabled = hasPack;
        BtnOpenThumbnailFolder.IsEnabled = hasPack;
        BtnOpenVideoFile.IsEnabled = hasVideo;
        BtnOpenVideoFolder.IsEnabled = hasVideo;

        if (!hasPack)
        {
            TxtUploadPackStatus.Text = hasVideo ? "No Post Kit saved yet." : "Post Kit waits for a completed render.";
            TxtUploadPackPath.Text = "No Post Kit yet.";
            TxtPackMetricVideo.Text = hasVideo ? "Video ✓" : "Video –";
            TxtPackMetricCaptions.Text = "Captions –";
            TxtPackMetricThumbnail.Text = "Covers 0";
            TxtPackMetricFiles.Text = "Files 0";
            return;
        }

        // All files under the pack are listed on every call. A file counts as a cover when its
        // path contains "thumbnail_candidates" anywhere, ignoring case.
        var files = Directory.EnumerateFiles(root!, "*", SearchOption.AllDirectories).ToList();
        var covers = files.Count(f => f.Contains("thumbnail_candidates", StringComparison.OrdinalIgnoreCase));
        // The packed video and caption files are looked up by these fixed names at the pack root
        // only.
        var hasPackedVideo = File.Exists(Path.Combine(root!, "final_youtube_shorts.mp4"));
        var hasCaptions = File.Exists(Path.Combine(root!, "captions_en.srt")) || File.Exists(Path.Combine(root!, "captions_en.vtt"));

        var created = draft!.LastPublishPackCreatedUtc.HasValue
            ? " (" + draft.LastPublishPackCreatedUtc.Value.ToLocalTime().ToString("dd MMM HH:mm") + ")"
            : string.Empty;
        TxtUploadPackStatus.Text = "Post Kit ready" + created;
        TxtUploadPackPath.Text = root;
        TxtPackMetricVideo.Text = hasPackedVideo ? "Video ✓" : "Video –";
        TxtPackMetricCaptions.Text = hasCaptions ? "Captions ✓" : "Captions –";
        TxtPackMetricThumbnail.Text = "Covers " + covers;
        TxtPackMetricFiles.Text = "Files " + files.Count;
    }

    /// <summary>
    /// Lists the cover candidates of the last Post Kit, with the chosen cover first.
    /// </summary>
    private Task EnsureThumbnailBattleBoardAsync(string reason)
    {
        // This is a re-entry guard. The flag is reset in finally, so a failed build does not block
        // later ones.
        if (_thumbnailBattleAutoBuildRunning)
            return Task.CompletedTask;
        _thumbnailBattleAutoBuildRunning = true;
        try
        {
            var draft = TryGetDraft();
            var paths = new List<string>();
            // The chosen cover goes first. Distinct keeps the first occurrence, so the chosen
            // cover stays in front when the folder holds it too.
            if (!string.IsNullOrWhiteSpace(draft?.ThumbnailPath) && File.Exists(draft.ThumbnailPath))
                paths.Add(draft.ThumbnailPath);
            var folder = string.IsNullOrWhiteSpace(draft?.LastPublishPackRoot)
                ? null
                : Path.Combine(draft.LastPublishPackRoot, "thumbnail_candidates");
            if (folder is not null && Directory.Exists(folder))
            {
                // Only .png, .jpg and .jpeg files are taken, in any case, sorted by full path
                // ignoring case.
                paths.AddRange(Directory.EnumerateFiles(folder)
                    .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg")
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
            }

            var items = paths
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(BuildCandidateItem)
                .ToList();
            ThumbnailCandidateItems.ItemsSource = items;
            TxtThumbnailBrowserStatus.Text = items.Count == 0
                ? "No cover candidates yet. Save a Post Kit to pull stills from the video, or choose an image."
                : $"{items.Count} cover candidate(s).";
            Log.Debug("[PUBLISH_REVIEW_THUMB_BOARD] Reason={Reason} Count={Count}", reason, items.Count);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PUBLISH_REVIEW_THUMB_BOARD_FAIL] Reason={Reason}", reason);
        }
        finally
        {
            _thumbnailBattleAutoBuildRunning = false;
        }
        return Task.CompletedTask;
    }

    private static ThumbnailCandidateViewItem BuildCandidateItem(string path)
    {
        var size = new FileInfo(path).Length;
        // The quality label only compares the file size with the preflight limit. The file itself
        // is not changed here.
        var item = new ThumbnailCandidateViewItem
        {
            Path = path,
            Label = Path.GetFileNameWithoutExtension(path),
            SizeLabel = PublishPreflightService.FormatBytes(size),
            QualityLabel = size <= PublishPreflightService.SafeYouTubeThumbnailBytes ? "Upload-ready" : "Will be compressed",
            QualityHint = path
        };
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the image fully during EndInit, so the file is not held open. A decode
            // failure is caught below and leaves the item without a preview.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Decoding at 240 pixels wide keeps each preview small in memory.
            bitmap.DecodePixelWidth = 240;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            // Once frozen, the bitmap can be read from any thread and can no longer be changed.
            bitmap.Freeze();
            item.Preview = bitmap;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[PUBLISH_REVIEW_THUMB_PREVIEW_FAIL] Path={Path}", path);
        }
        return item;
    }

    private void OnOpenUploadPackClick(object sender, RoutedEventArgs e)
    {
        var root = TryGetDraft()?.LastPublishPackRoot;
        if (!string.IsNullOrWhiteSpace(root))
            TryOpenFolder(root);
    }

    private void OnOpenThumbnailFolderClick(object sender, RoutedEventArgs e)
    {
        var draft = TryGetDraft();
        if (draft is null) return;
        var folder = string.IsNullOrWhiteSpace(draft.LastPublishPackRoot)
            ? null
            : Path.Combine(draft.LastPublishPackRoot, "thumbnail_candidates");
        // Without a candidates folder, the chosen cover is revealed instead.
        if (folder is not null && Directory.Exists(folder))
            TryOpenFolder(folder);
        else if (!string.IsNullOrWhiteSpace(draft.ThumbnailPath))
            TryRevealInExplorer(draft.ThumbnailPath);
    }

    private void OnOpenRecommendedThumbnailClick(object sender, RoutedEventArgs e)
    {
        var draft = TryGetDraft();
        if (draft is null) return;
        // The first file named thumbnail_frame with any extension in the pack root is used.
        var packCover = string.IsNullOrWhiteSpace(draft.LastPublishPackRoot) || !Directory.Exists(draft.LastPublishPackRoot)
            ? null
            : Directory.EnumerateFiles(draft.LastPublishPackRoot, "thumbnail_frame.*").FirstOrDefault();
        // The draft's own cover wins over the pack cover.
        var path = !string.IsNullOrWhiteSpace(draft.ThumbnailPath) && File.Exists(draft.ThumbnailPath) ? draft.ThumbnailPath : packCover;
        if (!string.IsNullOrWhiteSpace(path))
            TryRevealInExplorer(path);
    }

    private void OnOpenVideoFileClick(object sender, RoutedEventArgs e)
    {
        var path = TryGetDraft()?.OutputVideoPath;
        if (!string.IsNullOrWhiteSpace(path))
            TryRevealInExplorer(path);
    }

    private void OnOpenVideoFolderClick(object sender, RoutedEventArgs e)
    {
        var path = TryGetDraft()?.OutputVideoPath;
        if (string.IsNullOrWhiteSpace(path)) return;
        // GetFullPath resolves a relative path against the working directory, so a folder is still
        // found.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrWhiteSpace(folder))
            TryOpenFolder(folder);
    }

    private static void TryOpenFolder(string path)
    {
        try
        {
            // Only existing folders are opened.
            if (!Directory.Exists(path))
                return;
            // The path is quoted so a folder with spaces stays one argument.
            _ = Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{path}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[PUBLISH_REVIEW_OPEN_FOLDER_FAIL] Path={Path}", path);
        }
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the shell open the URL with the default handler. Without it,
            // .NET tries to start the URL as a program.
            _ = Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[PUBLISH_REVIEW_OPEN_URL_FAIL] Url={Url}", url);
        }
    }

    private void OnOpenYouTubeStudioClick(object sender, RoutedEventArgs e) => OpenUrl(YouTubeStudioUrl);

    private void OnOpenGooglePermissionsClick(object sender, RoutedEventArgs e) => OpenUrl(GooglePermissionsUrl);

    private void OnOpenYouTubeTesterDiscordClick(object sender, RoutedEventArgs e) => OpenUrl(YouTubeTesterDiscordInviteUrl);

    // --- Captions ---

    private async void OnReburnCaptionsClick(object sender, RoutedEventArgs e)
    {
        var draft = TryGetDraft();
        if (draft is null) return;
        // The button stays disabled while the reburn runs and is re-enabled in finally on every
        // path.
        BtnReburnCaptions.IsEnabled = false;
        TxtCaptionStatus.Text = "Re-burning captions...";
        try
        {
            // A missing SRT path is passed as empty. The card's story captions are passed when the
            // card is found, and null otherwise.
            var ok = await new RalmeDor.App.Features.Captions.CaptionReburnService()
                .ReburnAsync(draft.OutputVideoPath, draft.CaptionsPath ?? string.Empty,
                    RalmeDor.Core.Obdemex.Storage.GlobalCardStorage.Get(draft.CardId)?.VideoStory?.Captions);
            TxtCaptionStatus.Text = ok ? "Captions re-burned into the video." : "Captions could not be re-burned.";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PUBLISH_REVIEW_REBURN_FAIL] Video={Video}", draft.OutputVideoPath);
            TxtCaptionStatus.Text = "Captions could not be re-burned: " + ex.Message;
        }
        finally
        {
            BtnReburnCaptions.IsEnabled = true;
        }
    }

    // --- Copy-ready text ---

    private void CopyDraftText(Func<PublishDraft, string> build, string what)
    {
        var draft = TryGetDraft();
        if (draft is null) return;
        // Edits still in the UI are written to the draft first, so the copied text matches what is
        // shown.
        SyncDraftFromUi();
        try
        {
            // Errors from building the text or from the clipboard, which another process may hold,
            // are shown in the badge instead of thrown.
            Clipboard.SetText(build(draft));
            TxtCopyFeedback.Text = what + " copied";
            CopyFeedbackBadge.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PUBLISH_REVIEW_COPY_FAIL] What={What}", what);
            TxtCopyFeedback.Text = what + " could not be copied";
            CopyFeedbackBadge.Visibility = Visibility.Visible;
        }
    }

    private void OnCopyTitleClick(object sender, RoutedEventArgs e)
        => CopyDraftText(d => PublishPackTextBuilder.BuildTitleOptions(d).First(), "Title");

    private void OnCopyDescriptionClick(object sender, RoutedEventArgs e)
        => CopyDraftText(PublishPackTextBuilder.BuildDescription, "Description");

    private void OnCopyTagsClick(object sender, RoutedEventArgs e)
        => CopyDraftText(d => string.Join(", ", PublishPackTextBuilder.BuildTags(d)), "Tags");

    private void OnCopyHashtagsClick(object sender, RoutedEventArgs e)
        => CopyDraftText(PublishPackTextBuilder.BuildHashtags, "Hashtags");

    private void OnCopyYouTubeFieldsClick(object sender, RoutedEventArgs e)
        => CopyDraftText(PublishPackTextBuilder.BuildYouTubeFields, "YouTube fields");

    private void OnCopyDiscordPromoClick(object sender, RoutedEventArgs e)
        => CopyDraftText(PublishPackTextBuilder.BuildDiscordPromo, "Discord promo");
}

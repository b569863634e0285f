/*
 * Code-behind for the publish review window: it saves and exports the post draft, starts direct or
 * scheduled uploads, and offers a local Post Kit when YouTube access is the only thing blocking an
 * upload. The handlers first copy the form into the draft with SyncDraftFromUi, then call the
 * export service or coordinator, then refresh the status and error text. YouTube and TikTok
 * connection checks set the connected and stored flags, fill the channel text and option lists,
 * and finish with UpdateDerivedUi. SetBusyState locks the form while a long operation runs.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using RalmeDor.App.Publishing.Models;
using RalmeDor.App.Publishing.Services;

namespace RalmeDor.App.Publishing.Views;

public partial class PublishReviewWindow : Window
{
    private const string YouTubeTesterDiscordInviteUrl = "https://discord.example/invite";
    /// <summary>
    /// Fixed notice explaining that direct YouTube upload needs an approved Google address and that
    /// manual posting with the Post Kit remains available.
    /// </summary>
    private const string YouTubeTesterGateNotice = "Direct YouTube upload needs approved access first.\n\nBefore Google sign-in works, your Google/Gmail address must be enabled for RalmeDor upload access.\n\nJoin the RalmeDor Discord and send the Google/Gmail address you want to upload with. You can still post manually with your Post Kit.";
    private bool _isApplyingPublishLayout;
    private bool _isCustomizeLayoutMode;
    private string? _draggingLayoutCardKey;
    private Point _dragStartPoint;
    private PublishLayoutResizeMode _resizeMode = PublishLayoutResizeMode.None;
    private string? _resizingLayoutCardKey;
    private Point _resizeStartPoint;
    private double _resizeStartLeftColumnWidth;
    private double _resizeStartRowHeight;
    private double _resizeStartPartnerRowHeight;
    private const double LayoutEdgeGripSize = 16.0;
    private bool _thumbnailBattleAutoBuildRunning;
    private bool _thumbnailFinisherRunning;
    private int _thumbnailFinisherRerollSeed;
    private readonly YouTubeUploadService _uploadService;
    private readonly TikTokUploadService _tikTokUploadService;
    /// <summary>
    /// Connected means the channel check reported Connected; stored is wider and is also true for
    /// expired, invalid or errored channels that still carry ids, as ApplyConnectionUi derives
    /// both.
    /// </summary>
    private bool _hasConnectedYouTubeChannel;
    private bool _hasStoredYouTubeChannel;
    private bool _hasConnectedTikTokAccount;
    private bool _hasStoredTikTokAccount;
    /// <summary>
    /// Written only by SetBusyState, so it tracks whether the form is currently locked.
    /// </summary>
    private bool _isUploadBusy;
    private bool _suppressUiEvents;
    private PublishPreflightResult? _lastPreflightResult;

    private async void OnSaveDraftClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The draft is rebuilt from the controls first, so unsaved edits in the form are part
            // of what gets saved.
            SyncDraftFromUi();
            // ConfigureAwait(true) resumes on the WPF dispatcher thread, which the following
            // control updates require.
            await _coordinator.SaveLastDraftAsync(Draft).ConfigureAwait(true);
            // Local time in a short day-month-time format, for example "Saved 04 Mar 14:05".
            TxtDraftState.Text = $"Saved {DateTime.Now:dd MMM HH:mm}";
            SetUploadVisualState(0, "Post draft saved locally.");
            TxtUploadError.Text = string.Empty;
            TxtUploadError.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[PUBLISH_REVIEW_SAVE_DRAFT_FAIL]");
            TxtUploadError.Text = "Post draft could not be saved. Try again or export a support bundle for Discord.";
            TxtUploadError.Visibility = Visibility.Visible;
        }
    }

    private async void OnExportPublishPackClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The license check runs before any work, so a locked feature never exports anything;
            // the service supplies the reason text that is shown.
            if (!RalmeDor.Core.Licensing.LicenseService.Instance.IsFeatureAllowed(RalmeDor.Core.Licensing.LicenseFeatures.PostTiming, out string denyReason))
            {
                TxtUploadError.Text = denyReason;
                TxtUploadError.Visibility = Visibility.Visible;
                SetUploadVisualState(0, "Post Kit locked by license.");
                return;
            }

            SyncDraftFromUi();
            var pack = await _exportService.ExportAsync(Draft, CancellationToken.None).ConfigureAwait(true);
            // The draft is saved only after the export succeeds; if ExportAsync throws, the catch
            // block runs and nothing is saved.
            await _coordinator.SaveLastDraftAsync(Draft).ConfigureAwait(true);
            UpdateUploadPackUi();
            SetUploadVisualState(0, "Post Kit ready.");
            TxtUploadError.Text = string.Empty;
            TxtUploadError.Visibility = Visibility.Collapsed;
            // Opens the pack's root folder, whereas the manual fallback opens its CreatorPack
            // subfolder.
            TryOpenFolder(pack.RootPath);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[PUBLISH_REVIEW_EXPORT_FAIL]");
            TxtUploadError.Text = "Post Kit could not be prepared. Check that the final video still exists and try again.";
            TxtUploadError.Visibility = Visibility.Visible;
            SetUploadVisualState(0, "Post Kit needs another try.");
            // The pack UI is refreshed on failure too, so it reflects whatever the failed export
            // left behind.
            UpdateUploadPackUi();
        }
    }

    private async void OnUploadNowClick(object sender, RoutedEventArgs e)
    {
        // The flag tells the shared upload flow whether the upload is scheduled; Upload now passes
        // false and Schedule passes true.
        await RunUploadFlowAsync(false).ConfigureAwait(true);
    }

    private async void OnScheduleUploadClick(object sender, RoutedEventArgs e)
    {
        await RunUploadFlowAsync(true).ConfigureAwait(true);
    }

    /// <summary>
    /// Decides whether a failed preflight should switch to a local Post Kit. Example: YouTube only,
    /// with the single blocker "YouTube not connected", returns true; adding a missing-title
    /// blocker makes it false.
    /// </summary>
    private static bool CanOfferManualUploadFallback(PublishPreflightResult preflight, bool wantsYouTube, bool wantsTikTok)
    {
        // The fallback only covers a YouTube-only target; any selection that includes TikTok, or
        // leaves out YouTube, gets no fallback.
        if (!wantsYouTube || wantsTikTok)
        {
            return false;
        }

        var blockers = preflight.BlockingIssues.ToList();
        // With no blockers, direct upload can proceed, so no fallback is offered.
        if (blockers.Count == 0)
        {
            return false;
        }

        return blockers.All(issue => IsConnectionOnlyBlocker(issue));
    }

    /// <summary>
    /// Classifies a blocker by a case-insensitive substring match on its message; a null issue or
    /// message becomes an empty string and counts as not connection-only.
    /// </summary>
    private static bool IsConnectionOnlyBlocker(PublishPreflightIssue issue)
    {
        var message = issue?.Message ?? string.Empty;
        return message.Contains("not connected", StringComparison.OrdinalIgnoreCase)
            || message.Contains("EA tester mode", StringComparison.OrdinalIgnoreCase);
    }

    private async Task PrepareManualUploadFallbackAsync()
    {
        try
        {
            // Locks the form before exporting so the draft cannot change while the pack is
            // written; the finally block always unlocks it.
            SetBusyState(true);
            SetUploadVisualState(0, "YouTube is not connected. Preparing your Post Kit…");

            // Same sequence as the Export button (sync, export, save, refresh), but without the
            // license check.
            SyncDraftFromUi();
            var pack = await _exportService.ExportAsync(Draft, CancellationToken.None).ConfigureAwait(true);
            await _coordinator.SaveLastDraftAsync(Draft).ConfigureAwait(true);
            UpdateUploadPackUi();
            TxtUploadError.Text = string.Empty;
            TxtUploadError.Visibility = Visibility.Collapsed;

            TxtPostUploadSummary.Text = "Manual posting ready.\n✓ Post Kit prepared\n✓ Copy-ready text prepared\n✓ Cover options prepared when available\nNext: open YouTube Studio and upload your video.";
            SetUploadVisualState(0, "Manual posting ready: Post Kit prepared.");
            // Opens the CreatorPack subfolder of the exported pack, where the files for manual
            // posting are expected.
            TryOpenFolder(Path.Combine(pack.RootPath, "CreatorPack"));
            MessageBox.Show(
                this,
                "YouTube is not connected yet. Obvovo prepared a local Post Kit instead. Use the video, cover, captions and copy-ready text for manual posting.",
                "Post Kit ready",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception fallbackEx)
        {
            Serilog.Log.Warning(fallbackEx, "[PUBLISH_REVIEW_MANUAL_FALLBACK_FAIL]");
            TxtUploadError.Text = "YouTube is not connected, and the Post Kit could not be prepared. Check that the final video still exists.";
            TxtUploadError.Visibility = Visibility.Visible;
            SetUploadVisualState(0, "Post Kit could not be prepared.");
        }
        finally
        {
            SetBusyState(false);
            // Runs after the busy flag is cleared, so the upload buttons are re-evaluated in the
            // unlocked state.
            UpdateUploadButtonsState();
        }
    }

    private void SetBusyState(bool isBusy)
    {
        // The flag is set before any control changes, so UpdateUploadButtonsState at the end sees
        // the new state.
        _isUploadBusy = isBusy;
        BtnTitle1.IsEnabled = !isBusy;
        BtnTitle2.IsEnabled = !isBusy;
        BtnTitle3.IsEnabled = !isBusy;
        BtnTemplateStory.IsEnabled = !isBusy;
        BtnTemplateFact.IsEnabled = !isBusy;
        BtnTemplateRanking.IsEnabled = !isBusy;
        TxtTitle.IsEnabled = !isBusy;
        TxtDescription.IsEnabled = !isBusy;
        TxtTags.IsEnabled = !isBusy;
        CboVisibility.IsEnabled = !isBusy;
        CboLanguage.IsEnabled = !isBusy;
        // YouTube-only options also require the YouTube target to be checked, so unchecking it
        // keeps them disabled even when the form is idle.
        CboCategory.IsEnabled = !isBusy && (ChkTargetYouTube.IsChecked ?? false);
        CboPlaylist.IsEnabled = !isBusy && (ChkTargetYouTube.IsChecked ?? false);
        CboRelatedVideo.IsEnabled = !isBusy && (ChkTargetYouTube.IsChecked ?? false);
        ChkMadeForKids.IsEnabled = !isBusy;
        ChkUploadCaptions.IsEnabled = !isBusy;
        ChkContainsSyntheticMedia.IsEnabled = !isBusy;
        ChkPaidProductPlacement.IsEnabled = !isBusy;
        ChkAllowEmbedding.IsEnabled = !isBusy && (ChkTargetYouTube.IsChecked ?? false);
        ChkPublicStatsViewable.IsEnabled = !isBusy && (ChkTargetYouTube.IsChecked ?? false);
        ChkTargetYouTube.IsEnabled = !isBusy;
        // The TikTok target and its settings stay disabled whether or not the form is busy.
        ChkTargetTikTok.IsEnabled = false;
        TxtTikTokCaption.IsEnabled = false;
        CboTikTokPrivacy.IsEnabled = false;
        ChkTikTokComments.IsEnabled = false;
        ChkTikTokDuet.IsEnabled = false;
        ChkTikTokStitch.IsEnabled = false;
        ChkTikTokAiGenerated.IsEnabled = false;
        ChkSchedule.IsEnabled = !isBusy;
        // Schedule date and time are editable only when scheduling is checked and the form is
        // idle.
        DpSchedule.IsEnabled = !isBusy && (ChkSchedule.IsChecked ?? false);
        TxtScheduleTime.IsEnabled = !isBusy && (ChkSchedule.IsChecked ?? false);
        UpdateUploadButtonsState();
    }

    private static void TryRevealInExplorer(string path)
    {
        try
        {
            // Only an existing file is revealed, because Explorer's /select needs a real path; a
            // missing file does nothing.
            if (!File.Exists(path))
            {
                return;
            }

            _ = Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{path}\"",
                UseShellExecute = true
            });
        }
        catch
        {
            // Best effort only
        }
    }

    private void ApplyConnectionUi(ConnectedChannel channel, IReadOnlyList<ConnectedChannel>? channels = null)
    {
        var resolvedChannels = channels ?? BuildSingleChannelList(channel);
        // Example: an Expired channel with a ChannelId but no channel list counts as stored (true)
        // and not connected (false), so the UI can tell "reconnect" apart from "never connected".
        _hasStoredYouTubeChannel = resolvedChannels.Count > 0 || channel.ConnectionHealthState != ConnectionHealthState.Disconnected || !string.IsNullOrWhiteSpace(channel.ChannelId) || !string.IsNullOrWhiteSpace(channel.CredentialStoreKey);
        _hasConnectedYouTubeChannel = channel.ConnectionHealthState == ConnectionHealthState.Connected;
        PopulateYouTubeChannelList(resolvedChannels, channel.ProfileId);

        // Each health state sets all four status texts; any state not listed, including
        // Disconnected, falls to the default text about account approval and manual posting.
        switch (channel.ConnectionHealthState)
        {
            case ConnectionHealthState.Connected:
                TxtChannelState.Text = string.IsNullOrWhiteSpace(channel.ChannelTitle) ? "Connected to YouTube" : channel.ChannelTitle;
                TxtChannelHint.Text = "Ready to upload. Obvovo will use this channel for the next upload.";
                TxtChannelPermissions.Text = "Approved in Google: upload access.";
                TxtChannelStorage.Text = BuildStorageMessage(channel);
                break;
            case ConnectionHealthState.Expired:
                TxtChannelState.Text = "Reconnect YouTube";
                TxtChannelHint.Text = BuildHealthMessage(channel, "Please reconnect YouTube. Local access is refreshed every 30 days.");
                TxtChannelPermissions.Text = "Upload is paused until you approve access again.";
                TxtChannelStorage.Text = "Stored access expired. Your Google password was never stored.";
                break;
            case ConnectionHealthState.Invalid:
                TxtChannelState.Text = "YouTube needs attention";
                TxtChannelHint.Text = BuildHealthMessage(channel, "Reconnect YouTube and approve upload access.");
                TxtChannelPermissions.Text = "Upload is paused until YouTube access is approved.";
                TxtChannelStorage.Text = BuildStorageMessage(channel);
                break;
            case ConnectionHealthState.Error:
                TxtChannelState.Text = "YouTube check failed";
                TxtChannelHint.Text = BuildHealthMessage(channel, "Could not check YouTube right now. Try again in a moment.");
                TxtChannelPermissions.Text = "Upload is paused until the connection check succeeds.";
                TxtChannelStorage.Text = BuildStorageMessage(channel);
                break;
            default:
                TxtChannelState.Text = "Not connected";
                TxtChannelHint.Text = "Direct YouTube upload needs your Google account approved first. Join Discord and send the Gmail address you want to use.";
                TxtChannelPermissions.Text = "Google will ask for upload access after your account is approved.";
                TxtChannelStorage.Text = "No YouTube connection saved yet. You can still post manually with your Post Kit.";
                break;
        }

        // The disconnect button is hidden in every state this method handles.
        BtnDisconnectChannel.Visibility = Visibility.Collapsed;
        // Runs last, after both flags and the channel list are set, so derived UI reads the new
        // connection state.
        UpdateDerivedUi();
    }

    private static IReadOnlyList<ConnectedChannel> BuildSingleChannelList(ConnectedChannel channel)
    {
        if (channel is null)
            return Array.Empty<ConnectedChannel>();
        // A channel with neither a profile id nor a channel id cannot be picked, so it yields an
        // empty list rather than a blank entry.
        if (string.IsNullOrWhiteSpace(channel.ProfileId) && string.IsNullOrWhiteSpace(channel.ChannelId))
            return Array.Empty<ConnectedChannel>();
        return new[] { channel };
    }

    private async Task RefreshYouTubePublishOptionsAsync()
    {
        try
        {
            // Without a live connection the three pickers are emptied and no YouTube request is
            // made.
            if (!_hasConnectedYouTubeChannel)
            {
                PopulateCategoryCombo(Array.Empty<YouTubeCategoryOption>());
                PopulatePlaylistCombo(Array.Empty<YouTubePlaylistOption>());
                PopulateRelatedVideoCombo(Array.Empty<YouTubeVideoOption>());
                return;
            }

            var options = await _uploadService.LoadPublishOptionsAsync(CancellationToken.None).ConfigureAwait(true);
            PopulateCategoryCombo(options.Categories);
            PopulatePlaylistCombo(options.Playlists);
            PopulateRelatedVideoCombo(options.RelatedVideoCandidates);
            if (!string.IsNullOrWhiteSpace(options.StatusMessage))
            {
                // A non-empty status message from the options load replaces the channel hint
                // written by ApplyConnectionUi.
                TxtChannelHint.Text = options.StatusMessage;
            }
        }
        catch (Exception ex)
        {
            // Load failures are logged, not shown; the pickers are emptied so stale options from
            // an earlier channel cannot be selected.
            Serilog.Log.Warning(ex, "[PUBLISH_REVIEW_YT_OPTIONS_FAIL]");
            PopulateCategoryCombo(Array.Empty<YouTubeCategoryOption>());
            PopulatePlaylistCombo(Array.Empty<YouTubePlaylistOption>());
            PopulateRelatedVideoCombo(Array.Empty<YouTubeVideoOption>());
        }
    }

    // --- TikTok connection (its controls stay hidden while ApplyEarlyAccessPublishSurface hides them) ---

    private async void OnConnectTikTokClick(object sender, RoutedEventArgs e)
    {
        var connection = await RefreshTikTokConnectionAsync().ConfigureAwait(true);
        // A message is shown only when the check returned a connection that is not Connected; a
        // failed check returns null and shows nothing.
        if (connection is not null && connection.ConnectionHealthState != ConnectionHealthState.Connected)
        {
            MessageBox.Show(this, connection.LastHealthMessage, "TikTok", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void OnRefreshTikTokClick(object sender, RoutedEventArgs e)
        => await RefreshTikTokConnectionAsync().ConfigureAwait(true);

    /// <summary>
    /// The connection service keeps no TikTok access on this PC, so disconnecting only reads its state again.
    /// </summary>
    private async void OnDisconnectTikTokClick(object sender, RoutedEventArgs e)
        => await RefreshTikTokConnectionAsync().ConfigureAwait(true);

    private async Task<TikTokConnection?> RefreshTikTokConnectionAsync()
    {
        try
        {
            // The health check is the only source of TikTok state here; Connect, Refresh and
            // Disconnect all go through this method.
            var connection = await _tikTokConnectionService.CheckConnectionHealthAsync(CancellationToken.None).ConfigureAwait(true);
            ApplyTikTokConnectionUi(connection);
            UpdateDerivedUi();
            return connection;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[PUBLISH_REVIEW_TIKTOK_CHECK_FAIL]");
            // Null tells callers the check itself failed, as opposed to returning a connection
            // that is simply not Connected; the UI is left as it was.
            return null;
        }
    }
}

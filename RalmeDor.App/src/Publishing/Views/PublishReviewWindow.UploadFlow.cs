/*
 * Runs the publish step of the review window in order: a license gate, a sync of the draft from
 * the form, a preflight validation, a chain of target and file checks, a live connection check,
 * then the upload with its progress shown on the window's progress display. Each blocking outcome
 * sets the error text, resets the progress display to zero with a reason, refreshes the buttons
 * and shows a message box before returning. The draft is saved before the upload starts, after it
 * finishes, and again in the outer finally, so its state is persisted whether the flow completes,
 * stops early or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalmeDor.App.Publishing.Models;
using RalmeDor.App.Publishing.Services;
using RalmeDor.Core.Licensing;
using MessageBox = System.Windows.MessageBox;

namespace RalmeDor.App.Publishing.Views;

public partial class PublishReviewWindow : Window
{
	/// <summary>
	/// None is 0, so a default value of this type means no resize mode.
	/// </summary>
	private enum PublishLayoutResizeMode
	{
		None = 0,
		MainColumns = 1,
		CardHeight = 2
	}

	/// <summary>
	/// scheduleMode ticks the schedule checkbox before the draft is read from the form, so the
	/// draft and the preflight both see a scheduled request; every path ends in the finally that
	/// clears busy state and saves the draft.
	/// </summary>
	private async Task RunUploadFlowAsync(bool scheduleMode)
	{
		// The outer try exists for its finally: SetBusyState(false) and the save run after early
		// returns as well as after the catch below has recorded an error.
		try
		{
			try
			{
				string licenseMessage;
				// The license check runs before any UI sync, so a locked feature leaves the draft
				// and checkboxes untouched and shows the message returned by the license service.
				if (!LicenseService.Instance.IsFeatureAllowed(LicenseFeatures.YouTubeUpload, out licenseMessage))
				{
					this.TxtUploadError.Text = licenseMessage;
					this.TxtUploadError.Visibility = Visibility.Visible;
					this.SetUploadVisualState(0.0, "Upload locked by license.");
					this.UpdateUploadButtonsState();
					MessageBox.Show(this, licenseMessage, "License required", MessageBoxButton.OK, MessageBoxImage.Information);
					return;
				}

				bool wantsYouTube;
				if (scheduleMode)
				{
					// Set before SyncDraftFromUi so the synced draft carries the schedule choice.
					this.ChkSchedule.IsChecked = true;
				}
				this.SyncDraftFromUi();
				bool wantsTikTok;
				// A null YouTube checkbox counts as not wanted.
				wantsYouTube = this.ChkTargetYouTube?.IsChecked ?? false;
				// TikTok is set to not wanted and its checkbox is cleared, so in this flow only
				// YouTube can be a target and the later TikTok checks see false.
				wantsTikTok = false;
				if (this.ChkTargetTikTok != null)
				{
					this.ChkTargetTikTok.IsChecked = false;
				}
				PublishPreflightResult preflight = PublishPreflightService.Validate(
					this.Draft,
					new PublishPreflightOptions
					{
						WantsYouTube = wantsYouTube,
						WantsTikTok = wantsTikTok,
						HasConnectedYouTubeChannel = this._hasConnectedYouTubeChannel,
						HasConnectedTikTokAccount = this._hasConnectedTikTokAccount,
						ScheduleMode = scheduleMode
					});
				if (!preflight.CanUpload)
				{
					// When preflight fails but a manual route applies, the flow prepares that
					// fallback instead of showing the blocking message.
					if (PublishReviewWindow.CanOfferManualUploadFallback(preflight, wantsYouTube, wantsTikTok))
					{
						await this.PrepareManualUploadFallbackAsync().ConfigureAwait(true);
						return;
					}
					string message = preflight.FirstBlockingMessage;
					string fix = preflight.FirstFix;
					// The fix hint is appended only when present, e.g. message "Title missing"
					// with fix "Add a title" becomes "Title missing\n\nFix: Add a title".
					string displayMessage = string.IsNullOrWhiteSpace(fix) ? message : message + "\n\nFix: " + fix;
					this.TxtUploadError.Text = displayMessage;
					this.TxtUploadError.Visibility = Visibility.Visible;
					this.SetUploadVisualState(0.0, "Upload blocked: " + message);
					this.UpdateUploadButtonsState();
					MessageBox.Show(this, displayMessage, "Ready check needs attention", MessageBoxButton.OK, MessageBoxImage.Exclamation);
					return;
				}
				// These checks run only after preflight passed and stop at the first failing case,
				// in this order: no target, YouTube not connected, TikTok not connected, scheduled
				// TikTok, missing rendered file.
				if (!wantsYouTube && !wantsTikTok)
				{
					this.TxtUploadError.Text = "Choose at least one upload target before publishing.";
					this.TxtUploadError.Visibility = Visibility.Visible;
					this.SetUploadVisualState(0.0, "Upload blocked: no target selected.");
					this.UpdateUploadButtonsState();
					MessageBox.Show(this, "Choose at least one upload target before publishing.", "No upload target selected", MessageBoxButton.OK, MessageBoxImage.Information);
				}
				else if (wantsYouTube && !this._hasConnectedYouTubeChannel)
				{
					this.TxtUploadError.Text = "Direct YouTube upload needs approved access first. Join the RalmeDor Discord and send the Google/Gmail address you want to upload with. You can still post manually with your Post Kit.";
					this.TxtUploadError.Visibility = Visibility.Visible;
					this.SetUploadVisualState(0.0, "Upload blocked: YouTube is not connected.");
					this.UpdateUploadButtonsState();
					MessageBox.Show(this, "Direct YouTube upload needs approved access first. Join the RalmeDor Discord and send the Google/Gmail address you want to upload with. You can still post manually with your Post Kit.", "YouTube not connected", MessageBoxButton.OK, MessageBoxImage.Information);
				}
				else if (wantsTikTok && !this._hasConnectedTikTokAccount)
				{
					this.TxtUploadError.Text = "Connect TikTok before uploading. Obvovo will open TikTok only after you approve the login.";
					this.TxtUploadError.Visibility = Visibility.Visible;
					this.SetUploadVisualState(0.0, "Upload blocked: TikTok is not connected.");
					this.UpdateUploadButtonsState();
					MessageBox.Show(this, "Connect TikTok before uploading. Obvovo will open TikTok only after you approve the login.", "TikTok not connected", MessageBoxButton.OK, MessageBoxImage.Information);
				}
				else if (scheduleMode && wantsTikTok)
				{
					this.TxtUploadError.Text = "TikTok scheduling is not part of this V1 upload flow. Disable TikTok or use Upload Now.";
					this.TxtUploadError.Visibility = Visibility.Visible;
					this.SetUploadVisualState(0.0, "Upload blocked: TikTok scheduling is not available.");
					this.UpdateUploadButtonsState();
					MessageBox.Show(this, "TikTok scheduling is not part of this V1 upload flow. Disable TikTok or use Upload Now.", "TikTok scheduling unavailable", MessageBoxButton.OK, MessageBoxImage.Information);
				}
				else if (string.IsNullOrWhiteSpace(this.Draft.OutputVideoPath) || !File.Exists(this.Draft.OutputVideoPath))
				{
					this.TxtUploadError.Text = "Rendered video file is missing. Render the final MP4 before uploading to YouTube.";
					this.TxtUploadError.Visibility = Visibility.Visible;
					this.SetUploadVisualState(0.0, "Upload blocked: rendered video missing.");
					this.UpdateUploadButtonsState();
					MessageBox.Show(this, "Rendered video file is missing. Render the final MP4 before uploading to YouTube.", "Rendered video missing", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				}
				else
				{
					// Synced again and saved before entering busy state so the persisted draft
					// matches the form at upload time.
					this.SyncDraftFromUi();
					await this._coordinator.SaveLastDraftAsync(this.Draft).ConfigureAwait(true);
					this.SetBusyState(true);
					this.TxtUploadError.Text = string.Empty;
					this.TxtUploadError.Visibility = Visibility.Collapsed;
					this.SetUploadVisualState(0.0, "Checking selected platforms…");
					if (wantsYouTube)
					{
						// A live health check rather than the cached _hasConnectedYouTubeChannel
						// flag; its result also refreshes the connection UI before the decision is
						// made.
						ConnectedChannel connectionResult = await this._connectionService.CheckConnectionHealthAsync(CancellationToken.None).ConfigureAwait(true);
						this.ApplyConnectionUi(connectionResult, null);
						if (connectionResult.ConnectionHealthState != ConnectionHealthState.Connected)
						{
							// Falls back to a generic message when the service returns no health
							// text.
							string healthMessage = string.IsNullOrWhiteSpace(connectionResult.LastHealthMessage) ? "YouTube connection is not ready. Refresh or reconnect before uploading." : connectionResult.LastHealthMessage;
							this.TxtUploadError.Text = healthMessage;
							this.TxtUploadError.Visibility = Visibility.Visible;
							this.SetUploadVisualState(0.0, "Upload blocked: YouTube connection check failed.");
							this.UpdateUploadButtonsState();
							MessageBox.Show(this, healthMessage, "YouTube connection not ready", MessageBoxButton.OK, MessageBoxImage.Exclamation);
							return;
						}
					}
					if (wantsTikTok)
					{
						TikTokConnection tikTokHealth = await this._tikTokConnectionService.CheckConnectionHealthAsync(CancellationToken.None).ConfigureAwait(true);
						this.ApplyTikTokConnectionUi(tikTokHealth);
						if (tikTokHealth.ConnectionHealthState != ConnectionHealthState.Connected)
						{
							string tikTokMessage = string.IsNullOrWhiteSpace(tikTokHealth.LastHealthMessage) ? "TikTok connection is not ready. Refresh or reconnect before uploading." : tikTokHealth.LastHealthMessage;
							this.TxtUploadError.Text = tikTokMessage;
							this.TxtUploadError.Visibility = Visibility.Visible;
							this.SetUploadVisualState(0.0, "Upload blocked: TikTok connection check failed.");
							this.UpdateUploadButtonsState();
							MessageBox.Show(this, tikTokMessage, "TikTok connection not ready", MessageBoxButton.OK, MessageBoxImage.Exclamation);
							return;
						}
					}
					this.SetUploadVisualState(0.0, scheduleMode ? "Preparing scheduled upload…" : "Preparing upload…");
					// Results are collected per target so the summary can list each one.
					List<PublishResult> uploadResults = new List<PublishResult>();
					if (wantsYouTube)
					{
						PublishResult uploadResult = await this._uploadService.UploadDraftAsync(this.Draft, delegate(PublishProgressInfo info)
						{
							// YouTube progress fills the first half of the bar: a Progress01 of
							// 0.4 gives 20, and the clamp keeps the value within 0 to 100.
							double percent = Math.Max(0.0, Math.Min(100.0, info.Progress01 * 50.0));
							this.SetUploadVisualState(percent, "YouTube: " + info.Stage, this.ResolveUploadStep(percent, info.Stage));
						}, CancellationToken.None).ConfigureAwait(true);
						uploadResults.Add(uploadResult);
					}
					if (wantsTikTok)
					{
						PublishResult uploadResult = await this._tikTokUploadService.UploadDraftAsync(this.Draft, delegate(PublishProgressInfo info)
						{
							double start = wantsYouTube ? 55.0 : 0.0;
							double span = wantsYouTube ? 45.0 : 100.0;
							double percent = start + (Math.Max(0.0, Math.Min(100.0, info.Progress01)) / 100.0 * span);
							this.SetUploadVisualState(percent, "TikTok: " + info.Stage, this.ResolveUploadStep(percent, info.Stage));
						}, CancellationToken.None).ConfigureAwait(true);
						uploadResults.Add(uploadResult);
					}
					// Saved after the uploads so any fields the upload services set on the draft
					// are persisted.
					await this._coordinator.SaveLastDraftAsync(this.Draft).ConfigureAwait(true);
					string summary = "Upload complete ✅";
					// Each result adds its URL when present, cover, captions, playlist and
					// visibility lines, plus a next-step line when StudioTask is set.
					foreach (PublishResult result in uploadResults)
					{
						if (!string.IsNullOrWhiteSpace(result.FinalUrl))
						{
							summary = summary + "\n\nVideo: " + result.FinalUrl;
						}
						summary += (result.ThumbnailUploaded ? "\n✓ Cover uploaded" : "\n• Cover not uploaded / skipped");
						summary += (result.CaptionsUploaded ? "\n✓ Captions uploaded" : "\n• Captions not uploaded / skipped");
						// A missing playlist title falls back to the word "added".
						summary += (result.PlaylistAdded ? ("\n✓ Playlist: " + (result.PlaylistTitle ?? "added")) : "\n• Playlist skipped");
						summary = summary + "\n✓ Visibility: " + result.FinalVisibility;
						if (!string.IsNullOrWhiteSpace(result.StudioTask))
						{
							summary = summary + "\nNext step: " + result.StudioTask;
						}
					}
					// Step 3 is passed explicitly for the finished state.
					this.SetUploadVisualState(100.0, "Upload finished.", 3);
					this.TxtPostUploadSummary.Text = summary;
					// Warnings from all results are flattened, blanks dropped and duplicates
					// removed.
					List<string> warnings = uploadResults.SelectMany((PublishResult r) => r.Warnings)
						.Where((string w) => !string.IsNullOrWhiteSpace(w))
						.Distinct().ToList<string>();
					// Warnings are appended after TxtPostUploadSummary was assigned, so they
					// appear only in the message box.
					if (warnings.Count > 0)
					{
						summary = summary + "\n\nWarnings:\n- " + string.Join("\n- ", warnings);
					}
					// The draft-state label changes only when the draft has a successful upload
					// time, shown in local time; otherwise it keeps its current text.
					this.TxtDraftState.Text = ((!this.Draft.LastSuccessfulUploadUtc.HasValue) ? this.TxtDraftState.Text : ("Last upload " + this.Draft.LastSuccessfulUploadUtc.Value.ToLocalTime().ToString("dd MMM HH:mm")));
					MessageBox.Show(this, summary, scheduleMode ? "Scheduled upload ready" : "Upload complete", MessageBoxButton.OK, MessageBoxImage.Asterisk);
				}
			}
			catch (Exception ex)
			{
				// The error is stored on the draft so the save in the finally persists it.
				this.Draft.LastUploadError = ex.Message;
				this.TxtUploadError.Text = ex.Message;
				this.TxtUploadError.Visibility = Visibility.Visible;
				this.TxtPostUploadSummary.Text = "Upload failed: " + ex.Message;
				// Keeps the bar at its current value, or 0 when there is no progress control, so
				// the user can see how far the upload got.
				this.SetUploadVisualState(this.UploadProgress?.Value ?? 0.0, scheduleMode ? "Scheduled upload failed." : "Upload failed.");
				Serilog.Log.Error(ex, "[PUBLISH_REVIEW_UPLOAD_FAIL]");
				MessageBox.Show(this, ex.Message, "Upload failed", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
		}
		finally
		{
			this.SetBusyState(false);
			await this._coordinator.SaveLastDraftAsync(this.Draft).ConfigureAwait(true);
		}
	}
}

/*
 * Waits, then clears temporary preview status on the stage, and re-auditions the selected event to
 * refresh the rendered preview under the chosen quality profile. Each delay helper catches every
 * exception, so a failed or interrupted clear never reaches the caller. Two of the helpers leave
 * the status alone while a base motion preview refresh is running. ConfigureAwait(true) resumes on
 * the captured context before the stage is touched.
 */
using RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorWindow
{
    private sealed partial record PendingRecipeLookApply
    {
        /// <summary>
        /// Seeded from the primary constructor parameter of the same name, while init still allows
        /// a with-expression to replace it.
        /// </summary>
        public bool FillEmptySpotsOnly { get; init; } = FillEmptySpotsOnly;
        public bool StartedFromOffer { get; init; } = StartedFromOffer;
        public DateTime QueuedUtc { get; init; } = QueuedUtc;
    }

    /// <summary>
    /// Snapshot of events and base motion settings for one recipe key, strength and timing stamp;
    /// Events is a list held by reference, so later changes to it show through the entry.
    /// </summary>
    private sealed record RecipeLookSessionCacheEntry(
        string RecipeKey,
        SceneDirectorRecipeLookStrength Strength,
        string TimingStamp,
        List<SceneDirectorEventBase> Events,
        SceneDirectorBaseMotionMode BaseMotionMode,
        bool BaseMotionFinalRenderEnabled,
        DateTime CapturedUtc);

    private async Task ClearAtmosphereStatusAfterDelayAsync(int delayMilliseconds, string? reason)
    {
        try
        {
            // The delay is floored at 600 ms: a request for 250 waits 600, and a negative value
            // also becomes 600 instead of reaching Task.Delay.
            await Task.Delay(Math.Max(600, delayMilliseconds)).ConfigureAwait(true);
            StageControl?.ClearBackgroundPreviewStatus();
        }
        catch (Exception ex)
        {
            LookAuditionApplyLog.Debug(
                ex,
                "[SD_ATMOSPHERE_STATUS_CLEAR_SKIPPED] CardId={CardId} Reason={Reason}",
                _cardId,
                reason ?? "Atmosphere status clear");
        }
    }

    private async Task ClearBackgroundPreviewStatusAfterDelayAsync(int delayMs)
    {
        try
        {
            await Task.Delay(Math.Max(200, delayMs)).ConfigureAwait(true);
            // Skipped while a base motion refresh is active, so its status stays visible.
            if (!_baseMotionPreviewRefreshActive)
            {
                StageControl?.ClearBackgroundPreviewStatus();
            }
        }
        catch
        {
        }
    }

    private async Task ClearBaseMotionRefreshStatusAfterDelayAsync(int delayMs)
    {
        try
        {
            await Task.Delay(Math.Max(200, delayMs)).ConfigureAwait(true);
            if (!_baseMotionPreviewRefreshActive)
            {
                UpdateBaseMotionRefreshStatusPill(string.Empty, false);
                StageControl?.ClearBackgroundPreviewStatus();
            }
        }
        catch
        {
        }
    }

    private async Task ProbeActiveEventForPreviewQualityAsync(bool force, string? reason)
    {
        try
        {
            // Unless forced, the probe runs only under the Quality profile.
            if (!force && _selectedPreviewQualityProfile != SceneDirectorPreviewQualityProfileKind.Quality)
            {
                return;
            }

            var selection = _sessionController.SessionState.Selection;
            if (!selection.HasEventSelection || !selection.SelectedEventId.HasValue)
            {
                return;
            }

            var selectedEvent = _sessionController.FindVisibleEvent(selection.SelectedEventId.Value);
            if (selectedEvent == null)
            {
                return;
            }

            Log.Information(
                "[SD_PREVIEW_QUALITY_ACTIVE_EVENT_PROBE_REQUESTED] CardId={CardId} EventId={EventId} Profile={Profile} Reason={Reason}",
                _cardId,
                selectedEvent.EventId,
                SceneDirectorPreviewQualityProfile.Resolve(_selectedPreviewQualityProfile).UserLabel,
                reason ?? string.Empty);

            // The audition is awaited first so the layer refresh reflects its result.
            await _previewCoordinator.StartEventAuditionAsync(selectedEvent).ConfigureAwait(true);
            StageControl?.RefreshRenderedPreviewLayerForCurrentState("Preview quality probe refreshed.");
        }
        catch (Exception ex)
        {
            Log.Debug(
                ex,
                "[SD_PREVIEW_QUALITY_ACTIVE_EVENT_PROBE_FAIL] CardId={CardId} Reason={Reason}",
                _cardId,
                reason ?? string.Empty);
        }
    }
}

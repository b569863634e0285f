/*
 * Routes editor control changes into one sequence: copy the UI values into the draft, refresh the
 * dependent UI, then start an autosave. While _suppressUiEvents is set, these steps are skipped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalmeDor.App.Publishing.Models;
using RalmeDor.App.Publishing.Services;

namespace RalmeDor.App.Publishing.Views;

public partial class PublishReviewWindow : Window
{
    // --- Event Handlers ---
    private void OnEditorSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // When suppression is on, the change is ignored: no sync, no refresh, no save.
        if (_suppressUiEvents) return;
        SyncDraftFromUi();
        UpdateDerivedUi();
        TriggerAutosave();
    }

    private void OnEditorCheckedChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressUiEvents) return;
        SyncDraftFromUi();
        UpdateDerivedUi();
        TriggerAutosave();
    }

    private void OnEditorSelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressUiEvents) return;
        SyncDraftFromUi();
        UpdateDerivedUi();
        TriggerAutosave();
    }

    private void OnScheduleCheckedChanged(object sender, RoutedEventArgs e)
    {
        // This runs before the suppression check, so the schedule controls follow the checkbox
        // even during suppressed updates.
        SetScheduleControlsEnabled(ChkSchedule.IsChecked == true);
        if (!_suppressUiEvents)
        {
            SyncDraftFromUi();
            UpdateDerivedUi();
            TriggerAutosave();
        }
    }

    /// <summary>
    /// Handlers start this without awaiting it, and save failures are logged rather than rethrown.
    /// </summary>
    private async void TriggerAutosave()
    {
        if (TryGetDraft() == null) return; // Don't save if draft is in an invalid state

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the TxtDraftState update below
            // needs.
            await _coordinator.SaveLastDraftAsync(Draft).ConfigureAwait(true);
            TxtDraftState.Text = $"Autosaved {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[PUBLISH_REVIEW_AUTOSAVE_FAIL]");
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

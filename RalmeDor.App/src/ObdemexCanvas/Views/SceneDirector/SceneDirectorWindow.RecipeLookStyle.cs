using Microsoft.Win32;
using Serilog;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using RalmeDor.App.Features.CreatorRecipes;
using RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;
using ObdemexCardData = RalmeDor.Core.Obdemex.Models.ObdemexCardData;
using CoreSceneDirectorModels = RalmeDor.Core.Obdemex.Models.SceneDirector;
using WpfMessageBox = System.Windows.MessageBox;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorWindow
{
    /// <summary>
    /// True when the story has a hook engine with an applied plan, at least one suggestion or a
    /// recorded last run. A null engine or a null suggestion list counts as no signal.
    /// </summary>
    private bool HasHookPlanSignal()
    {
        var hookEngine = _story.HookEngine;
        return hookEngine is not null &&
               (hookEngine.AppliedPlan is not null ||
                (hookEngine.Suggestions?.Count ?? 0) > 0 ||
                hookEngine.LastRunUtc is not null);
    }

    /// <summary>
    /// A missing merge result is treated as zero hook suggestions.
    /// </summary>
    private bool HasHookSuggestions()
    {
        return (_sessionController.SessionState.MergeResult?.HookSuggestionCount ?? 0) > 0;
    }

    /// <summary>
    /// Checks both the session's projected plan and the plan stored on the story, so user visuals
    /// count as committed if either source reports at least one user event.
    /// </summary>
    private bool HasCommittedUserVisuals()
    {
        return (_sessionController.SessionState.ProjectedPlan?.UserEventCount ?? 0) > 0 ||
               (_story.SceneDirectorProjectedPlan?.UserEventCount ?? 0) > 0;
    }

    /// <summary>
    /// Pending when the session state is dirty or the active timeline reports unsaved changes. With
    /// no active timeline, only the dirty flag matters.
    /// </summary>
    private bool HasPendingApply()
    {
        return _sessionController.SessionState.IsDirty ||
               (_sessionController.ActiveTimeline?.HasUnsavedChanges ?? false);
    }

    /// <summary>
    /// True when the render override is on or committed user visuals exist, even if nothing was
    /// applied in this close.
    /// </summary>
    private bool BuildPassiveCloseDialogResult()
    {
        return _story.SceneDirectorRenderOverrideEnabled || HasCommittedUserVisuals();
    }

    /// <summary>
    /// Branches are ordered: a missing preview surface wins over errors, errors over pending apply,
    /// and pending apply over committed visuals. For example, a session with errors and pending
    /// changes reports the blocked render gate, not the apply message. BuildReadyDetail uses the
    /// same order, so the two lines pair up.
    /// </summary>
    private string BuildReadySummary()
    {
        var summary = _diagnosticsService.Build(_sessionController);
        if (!summary.HasPreviewSurface)
        {
            return "No preview surface exists yet.";
        }

        if (summary.HasErrors)
        {
            return "Render gate is blocked until the current Scene Director drift is cleared.";
        }

        if (summary.HasPendingApply)
        {
            return "Changes are waiting to be applied.";
        }

        if (HasCommittedUserVisuals())
        {
            return "Scene Director choices are ready for render.";
        }

        // This last branch uses the diagnostics summary's hook plan flag plus the merge result
        // count, not HasHookPlanSignal.
        return !summary.HasHookPlan && !HasHookSuggestions()
            ? "No story suggestions exist yet."
            : "The shot is ready for manual directing.";
    }

    /// <summary>
    /// Longer companion text for BuildReadySummary, with the same branch order. In the last case it
    /// falls back to the diagnostics summary's own Detail text.
    /// </summary>
    private string BuildReadyDetail()
    {
        var summary = _diagnosticsService.Build(_sessionController);
        if (!summary.HasPreviewSurface)
        {
            return "Load a preview surface to place targets on a real image or video. The Scene Director can stay in manual mode, but the stage needs media before you can direct on top of it.";
        }

        if (summary.HasErrors)
        {
            return $"The current visual truth is not stable yet. Gate flags: {summary.GateFlags}. Resolve parity, validation, or render drift before treating this pass as final.";
        }

        if (summary.HasPendingApply)
        {
            return "Your local choices exist in the timeline, but the render still needs an apply pass before those choices become the committed visual truth.";
        }

        if (HasCommittedUserVisuals())
        {
            return "The committed Scene Director projection is present. You can keep refining, or close safely and return later.";
        }

        return !summary.HasHookPlan && !HasHookSuggestions()
            ? "No Hook suggestions are available yet. You can stay in manual mode and build the scene yourself. That path remains valid."
            : summary.Detail;
    }

    /// <summary>
    /// Returns early when ReadySummaryText is null. The other named text and button elements below
    /// are written without their own null checks. A non-blank transientMessage replaces the
    /// diagnostics detail in the compatibility hint.
    /// </summary>
    private void RefreshReadinessCards(string transientMessage)
    {
        if (ReadySummaryText == null)
        {
            return;
        }

        var state = _sessionController.SessionState;
        var mergeResult = state.MergeResult;
        // Prefers the session's projected plan and falls back to the one stored on the story, so
        // event counts can still show before the session projects its own plan.
        var projected = state.ProjectedPlan ?? _story.SceneDirectorProjectedPlan;
        var hookSuggestionCount = mergeResult?.HookSuggestionCount ?? 0;
        var helperSuggestionCount = state.TargetSuggestions.Count;
        var overlayMode = _sessionController.GetOverlayVisibilitySummary();
        var helperVisible = state.DetectionSuggestionsVisible;
        var hasPreviewSurface = HasPreviewSurface();
        var hasHookPlan = HasHookPlanSignal();
        var hasPendingApply = HasPendingApply();
        // Built once here and reused for every card below, although BuildReadySummary and
        // BuildReadyDetail each build their own summary.
        var diagnostics = _diagnosticsService.Build(_sessionController);
        var eventValidation = _eventValidationService.Build(_sessionController.ActiveTimeline);
        // Suggestions count as available when either a hook plan signal exists or the merge result
        // reports hook suggestions.
        var hasAnySuggestionSurface = hasHookPlan || hookSuggestionCount > 0;

        ReadySummaryText.Text = BuildReadySummary();
        ReadyDetailText.Text = BuildReadyDetail();
        OwnerStateText.Text = _hintService.BuildOwnerHint(diagnostics);
        // Priority is pending apply first, then a blocked gate, then the validation result. A
        // valid timeline with nothing pending reports that closing is safe.
        CloseSafetyText.Text = hasPendingApply
            ? "Close safety: if you close now, choose Apply to keep this visual state, Discard to restore the last committed state, or Cancel to keep editing."
            : diagnostics.HasErrors
                ? $"Close safety: release gate is still blocked. {diagnostics.GateFlags}."
                : eventValidation.IsValid
                    ? "Close safety: the current timeline already matches the last committed snapshot, so closing is safe."
                    : $"Close safety: validation still sees {eventValidation.ErrorCount} error(s) and {eventValidation.WarningCount} warning(s).";

        // Disabled once a preview surface exists, and the label switches to the ready wording at
        // the same time.
        CreatePreviewNowButton.IsEnabled = !hasPreviewSurface;
        CreatePreviewNowButton.Content = hasPreviewSurface ? "Preview surface ready" : "Load preview surface";

        CreateSuggestionsButton.IsEnabled = hasAnySuggestionSurface && !state.SuggestionsVisible;
        CreateSuggestionsButton.Content = hasAnySuggestionSurface ? "Show story suggestions" : "No story suggestions yet";

        // Manual mode stays enabled while suggestions are visible, while hook suggestions exist,
        // or while no preview surface is loaded.
        WorkManuallyButton.IsEnabled = state.SuggestionsVisible || hookSuggestionCount > 0 || !hasPreviewSurface;
        HelperSuggestionsButton.Content = helperVisible ? "Hide helper targets" : "Show helper targets";
        OverlayModeButton.Content = $"Overlay: {overlayMode}";
        SuggestionsToggleButton.Content = state.SuggestionsVisible ? "Hide suggestions" : "Show suggestions";
        WaveStatusText.Text = diagnostics.Headline;

        // Without a hook plan signal, the card shows only helper target info. Otherwise it adds
        // visibility, hook count and conflict count, and a missing merge result shows as zero
        // conflicts.
        HookStateText.Text = !hasHookPlan
            ? $"No story suggestions exist yet. Helper targets {helperSuggestionCount} {(helperVisible ? "on" : "off")}. Use manual mode or ask the Hook engine for ideas."
            : $"Story suggestions: {(state.SuggestionsVisible ? "visible" : "hidden")} · {hookSuggestionCount} hook suggestion(s) · {mergeResult?.ConflictCount ?? 0} conflict(s) · Helper targets {helperSuggestionCount} {(helperVisible ? "on" : "off")}";
        // With the render override off, hook visuals are still live, so the card shows compare and
        // overlay state. With it on, the card splits render events into user and hook counts.
        ProjectionStateText.Text = !_story.SceneDirectorRenderOverrideEnabled
            ? $"Render handoff: Hook visuals still active until apply · {projected?.RenderEventCount ?? 0} projected event(s) · Compare {(state.IsCompareMode ? "on" : "off")} · Overlay {overlayMode} · {diagnostics.GateFlags}"
            : $"Render handoff: Scene Director visuals committed · {projected?.RenderEventCount ?? 0} render event(s) · {projected?.UserEventCount ?? 0} manual/user · {projected?.HookEventCount ?? 0} hook structure · {diagnostics.GateFlags}";

        CompatibilityHintText.Text = !string.IsNullOrWhiteSpace(transientMessage)
            ? transientMessage
            : diagnostics.Detail;
    }

    /// <summary>
    /// Refreshes the check marks first so the flyout shows the current strength. It then hides the
    /// offer, the look panel and the base motion flyout before toggling, so a second click closes
    /// it.
    /// </summary>
    private void OnToggleRecipeLookStrengthFlyoutClick(object sender, RoutedEventArgs e)
    {
        if (RecipeLookStrengthFlyout == null)
        {
            return;
        }

        UpdateRecipeLookStrengthFlyoutVisuals();
        HideCreatorRecipeLookOffer(false);
        SetCreatorRecipeLookPanelVisible(false);
        if (BaseMotionFlyout != null)
        {
            BaseMotionFlyout.IsOpen = false;
        }

        RecipeLookStrengthFlyout.IsOpen = !RecipeLookStrengthFlyout.IsOpen;
    }

    private void OnRecipeLookStrengthFlyoutOpened(object sender, EventArgs e)
    {
        UpdateRecipeLookStrengthFlyoutVisuals();
        UpdateShellStatus("Choose how strong the recipe-made layer should feel. Manual edits stay protected.");
    }

    /// <summary>
    /// Refreshes the main button label in case the strength changed while the flyout was open.
    /// </summary>
    private void OnRecipeLookStrengthFlyoutClosed(object sender, EventArgs e)
    {
        UpdateRecipeLookStrengthButton();
    }

    /// <summary>
    /// The clicked element's Tag names the strength. A rebuild is tried only when the value
    /// actually changed. It receives the previous strength so the old auto events are cached under
    /// the old key. When no rebuild happens, the look UI is refreshed directly.
    /// </summary>
    private void OnSelectRecipeLookStrengthClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        var previousStrength = _selectedRecipeLookStrength;
        _selectedRecipeLookStrength = ParseRecipeLookStrengthTag(element.Tag);
        UpdateRecipeLookStrengthButton();
        UpdateRecipeLookStrengthFlyoutVisuals();
        // Short-circuit: reselecting the same strength never calls
        // RebuildActiveRecipeLookAfterStrengthChange.
        var rebuilt = previousStrength != _selectedRecipeLookStrength &&
            RebuildActiveRecipeLookAfterStrengthChange(previousStrength);
        if (!rebuilt)
        {
            UpdateCreatorRecipeLookUi(true);
        }

        if (RecipeLookStrengthFlyout != null)
        {
            RecipeLookStrengthFlyout.IsOpen = false;
        }

        UpdateShellStatus(rebuilt
            ? $"{BuildRecipeLookStrengthStatus(_selectedRecipeLookStrength)} Recipe timeline was rebuilt immediately."
            : BuildRecipeLookStrengthStatus(_selectedRecipeLookStrength));
    }

    private void UpdateRecipeLookStrengthButton()
    {
        if (RecipeLookStrengthButton == null)
        {
            return;
        }

        RecipeLookStrengthButton.Content = $"Strength: {BuildRecipeLookStrengthButtonLabel(_selectedRecipeLookStrength)}";
        RecipeLookStrengthButton.ToolTip = "Controls how strongly Obvovo places its recipe-made effects and transitions. Manual edits stay safe.";
    }

    /// <summary>
    /// Marks as selected only the option whose strength equals the current one, reusing the base
    /// motion option styling helper.
    /// </summary>
    private void UpdateRecipeLookStrengthFlyoutVisuals()
    {
        ApplyBaseMotionOptionVisual(
            RecipeLookStrengthSubtleOption,
            RecipeLookStrengthSubtleCheck,
            _selectedRecipeLookStrength == SceneDirectorRecipeLookStrength.Subtle);
        ApplyBaseMotionOptionVisual(
            RecipeLookStrengthBalancedOption,
            RecipeLookStrengthBalancedCheck,
            _selectedRecipeLookStrength == SceneDirectorRecipeLookStrength.Balanced);
        ApplyBaseMotionOptionVisual(
            RecipeLookStrengthBoldOption,
            RecipeLookStrengthBoldCheck,
            _selectedRecipeLookStrength == SceneDirectorRecipeLookStrength.Bold);
    }

    /// <summary>
    /// Any tag other than exactly "Subtle" or "Bold" maps to Balanced, including null, an unknown
    /// string or different casing.
    /// </summary>
    private static SceneDirectorRecipeLookStrength ParseRecipeLookStrengthTag(object tag)
    {
        return tag?.ToString() switch
        {
            "Subtle" => SceneDirectorRecipeLookStrength.Subtle,
            "Bold" => SceneDirectorRecipeLookStrength.Bold,
            _ => SceneDirectorRecipeLookStrength.Balanced
        };
    }

    /// <summary>
    /// Balanced and any unmatched value share the default label.
    /// </summary>
    private static string BuildRecipeLookStrengthButtonLabel(SceneDirectorRecipeLookStrength strength)
    {
        return strength switch
        {
            SceneDirectorRecipeLookStrength.Subtle => "Subtle",
            SceneDirectorRecipeLookStrength.Bold => "Bold",
            _ => "Balanced · Default"
        };
    }

    /// <summary>
    /// Balanced is also the fallback for any value not matched above.
    /// </summary>
    private static string BuildRecipeLookStrengthStatus(SceneDirectorRecipeLookStrength strength)
    {
        return strength switch
        {
            SceneDirectorRecipeLookStrength.Subtle => "Recipe strength set to Subtle. Obvovo will place fewer, softer recipe moves.",
            SceneDirectorRecipeLookStrength.Bold => "Recipe strength set to Bold. Obvovo will make the recipe layer more energetic around payoff moments.",
            _ => "Recipe strength set to Balanced. Good default for most Shorts."
        };
    }

    /// <summary>
    /// The suppress flag is held for the whole update so that setting ItemsSource and SelectedValue
    /// does not run OnRecipeLookStyleSelectionChanged and start a style switch. The finally block
    /// clears it even if the registry throws.
    /// </summary>
    private void PopulateRecipeLookStyleSelector(string activeKey)
    {
        if (RecipeLookStyleComboBox == null)
        {
            return;
        }

        try
        {
            _suppressRecipeLookStyleSelection = true;
            var recipes = _creatorRecipeRegistry.GetAll().ToList();
            if (!ReferenceEquals(RecipeLookStyleComboBox.ItemsSource, recipes))
            {
                RecipeLookStyleComboBox.ItemsSource = recipes;
            }

            if (RecipeLookStyleCardsItems != null && !ReferenceEquals(RecipeLookStyleCardsItems.ItemsSource, recipes))
            {
                RecipeLookStyleCardsItems.ItemsSource = recipes;
            }
            // A null key is passed as an empty string.
            RecipeLookStyleComboBox.SelectedValue = activeKey ?? string.Empty;
        }
        finally
        {
            _suppressRecipeLookStyleSelection = false;
        }
    }

    /// <summary>
    /// Ignores changes raised during repopulation, as well as blank or non-string selections. The
    /// key is trimmed before switching.
    /// </summary>
    private void OnRecipeLookStyleSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressRecipeLookStyleSelection)
        {
            return;
        }

        if (RecipeLookStyleComboBox?.SelectedValue is not string key || string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        SwitchRecipeLookStyleFromSceneDirector(key.Trim());
    }

    /// <summary>
    /// Each card's Tag carries the recipe key. Blank or non-string tags are ignored.
    /// </summary>
    private void OnRecipeLookStyleCardApplyClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.Tag is not string key ||
            string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        SwitchRecipeLookStyleFromSceneDirector(key.Trim());
    }

    /// <summary>
    /// Steps run in order: resolve the recipe, require an active timeline, cache the outgoing
    /// recipe's auto events, write the new key to card metadata, clear the session dismissal flag,
    /// then apply. An unknown key leaves metadata and timeline untouched. A timeline that is not
    /// yet open still gets the key saved to metadata but is not applied. Exceptions are logged and
    /// shown in the shell status instead of being thrown.
    /// </summary>
    private void SwitchRecipeLookStyleFromSceneDirector(string newRecipeKey)
    {
        try
        {
            var definition = _creatorRecipeRegistry.Resolve(newRecipeKey);
            if (definition == null)
            {
                UpdateShellStatus("Recipe could not be found.");
                UpdateCreatorRecipeLookUi(true);
                return;
            }

            var timeline = _sessionController.ActiveTimeline;
            if (timeline == null)
            {
                SelectRecipeLookStyleKey(definition.Key);
                UpdateCreatorRecipeLookUi(true);
                UpdateShellStatus("Scene Director is still opening. Try again in a moment.");
                return;
            }

            var activeDefinition = ResolveActiveCreatorRecipe();
            // Caching is skipped when the same recipe is chosen again (keys compared ignoring
            // case), so reapplying the current style does not overwrite its cache entry.
            if (activeDefinition != null && !string.Equals(activeDefinition.Key, definition.Key, StringComparison.OrdinalIgnoreCase))
            {
                SaveRecipeLookSessionCache(activeDefinition.Key, _selectedRecipeLookStrength, timeline);
            }

            SelectRecipeLookStyleKey(definition.Key);
            _recipeLookDismissedThisSession = false;
            HideCreatorRecipeLookOffer(false);
            UpdateCreatorRecipeLookUi(true);
            // Applies by calling the apply button's handler directly with a fresh event args
            // object.
            OnApplyRecipeLookClick(this, new RoutedEventArgs());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CREATOR_RECIPE_SD_STYLE_SWITCH_FAIL] CardId={CardId} Recipe={Recipe}", _cardId, newRecipeKey);
            UpdateShellStatus("Recipe style switch failed. Existing manual edits were not intentionally changed.");
        }
    }

    /// <summary>
    /// Creates the metadata dictionary with a case-insensitive comparer if it is missing. It then
    /// writes the key under both metadata names and stamps the edit time in UTC.
    /// </summary>
    private void SelectRecipeLookStyleKey(string recipeKey)
    {
        _card.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _card.Metadata["creatorRecipeKey"] = recipeKey;
        _card.Metadata["sceneDirectorActiveRecipeLookKey"] = recipeKey;
        _card.LastEditedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns false when there is no active recipe, no timeline, or no non-user recipe events to
    /// replace, so the caller refreshes the UI itself. Otherwise the current auto events are cached
    /// under the previous strength before the apply runs with the new one.
    /// </summary>
    private bool RebuildActiveRecipeLookAfterStrengthChange(SceneDirectorRecipeLookStrength previousStrength)
    {
        var activeDefinition = ResolveActiveCreatorRecipe();
        var timeline = _sessionController.ActiveTimeline;
        if (activeDefinition == null || timeline == null)
        {
            return false;
        }

        // Passes null as the recipe key here, unlike the cache save, which passes the specific
        // recipe key.
        var hadAutoRecipeEvents = timeline.Events.Any(x =>
            SceneDirectorRecipeLookComposer.IsRecipeLookEvent(x, null) && !IsUserOwnedRecipeLookEvent(x));
        if (!hadAutoRecipeEvents)
        {
            return false;
        }

        SaveRecipeLookSessionCache(activeDefinition.Key, previousStrength, timeline);
        UpdateCreatorRecipeLookUi(true);
        OnApplyRecipeLookClick(this, new RoutedEventArgs());
        return true;
    }

    /// <summary>
    /// Only events of this recipe that are not user-owned are passed through the clone utility and
    /// stored. When there are none, nothing is written and any earlier entry under the same key
    /// stays. The entry also records the timing stamp and the base motion settings.
    /// </summary>
    private void SaveRecipeLookSessionCache(string recipeKey, SceneDirectorRecipeLookStrength strength, RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorTimeline timeline)
    {
        var generatedEvents = timeline.Events
            .Where(x => SceneDirectorRecipeLookComposer.IsRecipeLookEvent(x, recipeKey) && !IsUserOwnedRecipeLookEvent(x))
            .Select(RalmeDor.Core.Obdemex.SceneDirector.SceneDirectorEventCloneUtility.Clone)
            .ToList();

        if (generatedEvents.Count == 0)
        {
            return;
        }

        // The key embeds the current timing stamp, so events saved under a different timing or
        // duration land under a different key.
        var key = BuildRecipeLookSessionCacheKey(recipeKey, strength);
        _recipeLookSessionCache[key] = new RecipeLookSessionCacheEntry(
            recipeKey,
            strength,
            SceneDirectorRecipeLookComposer.BuildTimingStamp(_story, _sessionController.SessionState.TotalDurationSeconds),
            generatedEvents,
            SceneDirectorBaseMotionModeHelper.Normalize(_story.SceneDirectorBaseMotionMode),
            _story.SceneDirectorVideoSourceBaseMotionFinalRenderEnabled,
            DateTime.UtcNow);

        Log.Information("[CREATOR_RECIPE_SD_CACHE_SAVED] CardId={CardId} Recipe={Recipe} Strength={Strength} Events={Events} Key={Key}", _cardId, recipeKey, strength, generatedEvents.Count, key);
    }

    /// <summary>
    /// Looks up the entry for the current timing stamp and also compares the stored stamp, dropping
    /// the entry and returning false on a mismatch. On a hit, it removes every non-user recipe
    /// event, adds the cached events, restores the base motion settings, then sorts the timeline
    /// and marks it dirty.
    /// </summary>
    private bool TryRestoreRecipeLookSessionCache(string recipeKey, SceneDirectorRecipeLookStrength strength, RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorTimeline timeline)
    {
        var key = BuildRecipeLookSessionCacheKey(recipeKey, strength);
        if (!_recipeLookSessionCache.TryGetValue(key, out var cacheEntry))
        {
            return false;
        }

        var currentTimingStamp = SceneDirectorRecipeLookComposer.BuildTimingStamp(_story, _sessionController.SessionState.TotalDurationSeconds);
        if (!string.Equals(cacheEntry.TimingStamp, currentTimingStamp, StringComparison.Ordinal))
        {
            _recipeLookSessionCache.Remove(key);
            Log.Information("[CREATOR_RECIPE_SD_CACHE_INVALIDATED] CardId={CardId} Recipe={Recipe} Strength={Strength} Reason=TimingOrMediaChanged", _cardId, recipeKey, strength);
            return false;
        }

        RemoveAutoRecipeLookEvents(timeline);

        // Each cached event goes through the clone utility again before being added, as it did
        // when saved.
        foreach (var sceneEvent in cacheEntry.Events.Select(RalmeDor.Core.Obdemex.SceneDirector.SceneDirectorEventCloneUtility.Clone))
        {
            timeline.AddOrReplaceEvent(sceneEvent, sceneEvent.StartTimeSeconds, sceneEvent.MediaUnitId);
        }

        // Restoring a cached style also brings back the base motion mode and final-render flag
        // that were active when it was saved.
        _story.SceneDirectorBaseMotionMode = cacheEntry.BaseMotionMode;
        _story.SceneDirectorVideoSourceBaseMotionFinalRenderEnabled = cacheEntry.BaseMotionFinalRenderEnabled;
        timeline.SortEventsInPlace();
        timeline.MarkDirty();

        Log.Information("[CREATOR_RECIPE_SD_CACHE_RESTORED] CardId={CardId} Recipe={Recipe} Strength={Strength} Events={Events} Key={Key}", _cardId, recipeKey, strength, cacheEntry.Events.Count, key);
        return true;
    }

    /// <summary>
    /// Event IDs are collected into a list before any removal, so the events collection is not
    /// changed while it is being enumerated. Returns the number of IDs collected and logs only when
    /// that number is above zero.
    /// </summary>
    private int RemoveAutoRecipeLookEvents(RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorTimeline timeline)
    {
        var removalIds = timeline.Events
            .Where(x => SceneDirectorRecipeLookComposer.IsRecipeLookEvent(x, null) && !IsUserOwnedRecipeLookEvent(x))
            .Select(x => x.EventId)
            .ToList();

        foreach (var eventId in removalIds)
        {
            timeline.RemoveEvent(eventId);
        }

        if (removalIds.Count > 0)
        {
            Log.Information("[CREATOR_RECIPE_SD_AUTO_EVENTS_REMOVED] CardId={CardId} Count={Count} Reason=StyleOrStrengthSwitch", _cardId, removalIds.Count);
        }

        return removalIds.Count;
    }

    /// <summary>
    /// An event counts as user-owned when its source is User, when it has any lock state other than
    /// Unlocked, when it is in one of the four listed ownership states, or when its
    /// "sceneDirectorUserOwned" metadata value is 0.5 or higher (1 counts, 0 does not). The
    /// caching, removal and rebuild checks above all exclude such events.
    /// </summary>
    private static bool IsUserOwnedRecipeLookEvent(RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase sceneEvent)
    {
        if (sceneEvent.Source == RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventSource.User ||
            sceneEvent.LockState != RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventLockState.Unlocked)
        {
            return true;
        }

        if (sceneEvent.OwnershipState == RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorOwnershipState.LocalUntilApplied ||
            sceneEvent.OwnershipState == RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorOwnershipState.ProjectedUntilConflict ||
            sceneEvent.OwnershipState == RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorOwnershipState.Locked ||
            sceneEvent.OwnershipState == RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorOwnershipState.SourceProtected)
        {
            return true;
        }

        return sceneEvent.ProjectionNumericMetadata.TryGetValue("sceneDirectorUserOwned", out var userOwned) &&
               userOwned >= 0.5;
    }

    /// <summary>
    /// Joins with colons the card id in "N" format (no hyphens), the timing stamp, the recipe key
    /// and the strength name, so Bold yields a key ending in ":Bold". The recipe key is not
    /// case-normalized, so keys differing only in case stay separate.
    /// </summary>
    private string BuildRecipeLookSessionCacheKey(string recipeKey, SceneDirectorRecipeLookStrength strength)
    {
        var timingStamp = SceneDirectorRecipeLookComposer.BuildTimingStamp(_story, _sessionController.SessionState.TotalDurationSeconds);
        return $"{_cardId:N}:{timingStamp}:{recipeKey}:{strength}";
    }

    private void CaptureInteractiveSnapshot()
    {
        // A missing timeline is stored as int.MinValue, the same value HasTimelineMutation uses,
        // so a timeline that stays absent reports no change.
        _lastInteractiveRevision = _sessionController.ActiveTimeline?.Revision ?? int.MinValue;
        _lastInteractivePlayhead = _sessionController.SessionState.PlayheadSeconds;
        _lastSelectedTargetId = _sessionController.SessionState.Selection.SelectedTargetId;
        _lastSelectedEventId = _sessionController.SessionState.Selection.SelectedEventId;
    }

    private bool HasTimelineMutation()
    {
        return (_sessionController.ActiveTimeline?.Revision ?? int.MinValue) != _lastInteractiveRevision;
    }

    private bool HasSelectionMutation()
    {
        var selection = _sessionController.SessionState.Selection;
        return selection.SelectedTargetId != _lastSelectedTargetId ||
               selection.SelectedEventId != _lastSelectedEventId;
    }

    private bool HasPlayheadMutation()
    {
        // Movements of 0.01 seconds or less are ignored: 2.005 to 2.012 is not a mutation, while
        // 2.00 to 2.02 is.
        return Math.Abs(_sessionController.SessionState.PlayheadSeconds - _lastInteractivePlayhead) > 0.01d;
    }

    /// <summary>
    /// Derived state is brought up to date before the preview and stage sync so they read current
    /// data. The snapshot is taken after every refresh, so the next change check compares against
    /// this state. Elapsed time is logged under "Mutation".
    /// </summary>
    private void RefreshAfterMutation(string reason, string? shellMessage = null)
    {
        var sw = Stopwatch.StartNew();
        _sessionController.EnsureDerivedStateCurrent(reason);
        _previewCoordinator.SyncTimelineMutationState(reason);
        StageControl.SyncMediaToSessionPlayhead(force: false);
        StageControl.RefreshStage();
        ScrubRailControl.RefreshScrub();
        RefreshInspectorPanels();
        EventListControl?.RefreshList();
        RefreshLookAuditionSelectionState();
        RefreshDirectorStatusPanels();
        CaptureInteractiveSnapshot();
        UpdateShellStatus(shellMessage);
        TryLogRefreshTelemetry("Mutation", reason, sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// Lighter than RefreshAfterMutation: it skips the derived-state update and the media sync. It
    /// also starts the selected-event probe render, called without awaiting its result.
    /// </summary>
    private void RefreshAfterSelection(string reason, string? shellMessage = null)
    {
        var sw = Stopwatch.StartNew();
        _previewCoordinator.SyncSelectionState(reason);
        StageControl.RefreshStage();
        ScrubRailControl.RefreshScrub();
        RefreshInspectorPanels();
        EventListControl?.RefreshList();
        RefreshLookAuditionSelectionState();
        RefreshDirectorStatusPanels();
        CaptureInteractiveSnapshot();
        UpdateShellStatus(shellMessage);
        RenderSelectedEventProbeAfterQualityChangeAsync(reason, false);
        TryLogRefreshTelemetry("Selection", reason, sw.ElapsedMilliseconds);
    }
}

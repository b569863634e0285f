/*
 * Runs one editing session over a video story card's scene timeline. Open binds the story data and
 * its timeline and resets the session state, and Close unbinds them. Each command changes the
 * timeline or the session state, touches the session, and usually calls RebuildDerivedState. That
 * method recomputes hook suggestions, target suggestions, and the merge result with its projected
 * plan, but only when their cache keys have changed. The keys are the dismissal epoch, the media
 * unit id, the duration, the timeline revision and suggestion visibility. Read-side queries for
 * visible events, compare pairs, stage rendering and preview at the playhead read from the merge
 * result, and fall back to the committed timeline where noted. Commands that need a timeline
 * return false or throw when no session is open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneDirector;
using Serilog;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Owns a single SessionState instance for its whole lifetime. Open and Close reset that instance's
/// contents rather than replacing it, so bindings to SessionState stay valid across sessions.
/// </summary>
public sealed class SceneDirectorSessionController
{
    /// <summary>
    /// One instance is reused for every target-suggestion rebuild.
    /// </summary>
    private readonly SceneDirectorTargetSuggestionService _targetSuggestionService = new();
    /// <summary>
    /// Ids of dismissed hook suggestions. RebuildDerivedState filters regenerated suggestions
    /// against this set. Only Open clears it, so dismissals outlive Close until the next Open.
    /// </summary>
    private readonly HashSet<Guid> _dismissedHookSuggestionIds = new();
    /// <summary>
    /// Content keys from BuildHookSuggestionDismissKey, compared case-insensitively. A regenerated
    /// suggestion with a new id but the same kind, media unit, label, tag, effect and rounded times
    /// is still filtered out.
    /// </summary>
    private readonly HashSet<string> _dismissedHookSuggestionKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Hook suggestions left after dismissal filtering. This array, not the UI collection, feeds
    /// the merge service.
    /// </summary>
    private SceneDirectorEventBase[] _hookSuggestionCache = Array.Empty<SceneDirectorEventBase>();
    private SceneDirectorTargetSuggestion[] _targetSuggestionCache = Array.Empty<SceneDirectorTargetSuggestion>();
    /// <summary>
    /// Bumped on every dismissal. Because it differs from _lastHookSuggestionEpoch, the next
    /// rebuild regenerates the hook suggestions.
    /// </summary>
    private int _hookSuggestionEpoch;
    /// <summary>
    /// int.MinValue never equals a real epoch, so resetting to it forces a hook rebuild.
    /// </summary>
    private int _lastHookSuggestionEpoch = int.MinValue;
    /// <summary>
    /// Timeline revision of the last merge build. int.MinValue means no merge was built for a
    /// timeline, or a merge rebuild is being forced.
    /// </summary>
    private int _lastMergeRevision = int.MinValue;
    private bool _lastMergeSuggestionsVisible;
    private string? _lastHookMediaUnitId;
    private string? _lastTargetSuggestionMediaUnitId;
    /// <summary>
    /// NaN alone does not force a rebuild, because Math.Abs(NaN - x) &gt; 0.001 is false. The
    /// _targetSuggestionsInitialized flag is what triggers the first target-suggestion build.
    /// </summary>
    private double _lastTargetSuggestionDurationSeconds = double.NaN;
    private bool _targetSuggestionsInitialized;

    public SceneDirectorSessionState SessionState { get; } = new();

    /// <summary>
    /// Returns false unless the id resolves to an event whose Source is HookSuggestion. On success
    /// it records the id and content key, removes any committed copy, strips matching entries from
    /// the cache and the UI list, forces every cache layer to rebuild, and clears a selection that
    /// referenced the event.
    /// </summary>
    public bool DismissHookSuggestion(Guid eventId)
    {
        // Lookup order: the merge result's suggestion index, then the UI suggestion list, then
        // hook-sourced visible events, then the committed timeline. The first non-null match wins.
        var targetedEvent =
            SessionState.MergeResult?.FindHookSuggestion(eventId) ??
            SessionState.HookSuggestions.FirstOrDefault(x => x.EventId == eventId) ??
            SessionState.MergeResult?.VisibleEvents?.FirstOrDefault(x => x.EventId == eventId && x.Source == SceneDirectorEventSource.HookSuggestion) ??
            ActiveTimeline?.FindEvent(eventId);

        if (targetedEvent is null || targetedEvent.Source != SceneDirectorEventSource.HookSuggestion)
            return false;

        var dismissKey = BuildHookSuggestionDismissKey(targetedEvent);

        _dismissedHookSuggestionIds.Add(eventId);
        if (!string.IsNullOrWhiteSpace(dismissKey))
            _dismissedHookSuggestionKeys.Add(dismissKey);

        var removedCommitted = false;
        // A suggestion accepted through AcceptHookSuggestion keeps Source HookSuggestion, so
        // dismissing it also removes it from the timeline. A target edit that re-sourced it to
        // Manual protects it from removal.
        if (ActiveTimeline?.FindEvent(eventId)?.Source == SceneDirectorEventSource.HookSuggestion)
        {
            removedCommitted = ActiveTimeline.RemoveEvent(eventId, SessionState.PlayheadSeconds, SessionState.ActiveMediaUnitId);
        }

        // Filters by key as well as by id, so duplicate suggestions sharing the dismissed content
        // disappear together.
        _hookSuggestionCache = _hookSuggestionCache
            .Where(x =>
                x.EventId != eventId &&
                !string.Equals(BuildHookSuggestionDismissKey(x), dismissKey, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        SessionState.HookSuggestions = new ObservableCollection<SceneDirectorEventBase>(
            SessionState.HookSuggestions.Where(x =>
                x.EventId != eventId &&
                !string.Equals(BuildHookSuggestionDismissKey(x), dismissKey, StringComparison.OrdinalIgnoreCase)));
        // The epoch bump forces a hook rebuild. The sentinels force the merge rebuild and make
        // NeedsDerivedStateRebuild report stale until the rebuild below captures a fresh snapshot.
        _hookSuggestionEpoch++;
        _lastHookSuggestionEpoch = int.MinValue;
        _lastMergeRevision = int.MinValue;
        _lastDerivedDismissedSuggestionCount = -1;

        if (SessionState.Selection.ReferencesEvent(eventId))
            SessionState.Selection.Clear();

        // The session is marked dirty only when a committed timeline event was removed. Dismissing
        // an uncommitted suggestion leaves it clean.
        TouchSession(removedCommitted);
        RebuildDerivedState();
        Log.Information(
            "[SCENE_DIRECTOR_HOOK_SUGGESTION_DISMISSED] CardId={CardId} EventId={EventId} StableKey={StableKey} Label={Label} RemovedCommitted={RemovedCommitted} RebuildSuppressed=True",
            SessionState.ActiveCardId ?? "<none>",
            eventId,
            dismissKey,
            targetedEvent.Label ?? "<none>",
            removedCommitted);
        return true;
    }

    /// <summary>
    /// Returns the new mode. The pair count is logged only when entering compare mode, since
    /// GetActiveComparePair returns every visible event while the mode is off.
    /// </summary>
    public bool ToggleCompareMode()
    {
        SessionState.IsCompareMode = !SessionState.IsCompareMode;
        TouchSession(false);
        var pairCount = SessionState.IsCompareMode ? GetActiveComparePair().Count : 0;
        Log.Information("[SCENE_DIRECTOR_COMPARE_TOGGLE] CardId={CardId} IsCompareMode={IsCompareMode} PairCount={PairCount}",
            SessionState.ActiveCardId ?? "<none>",
            SessionState.IsCompareMode,
            pairCount);
        return SessionState.IsCompareMode;
    }

    /// <summary>
    /// Requires an event selection and only ever turns compare mode on. It returns true when
    /// ApplyCompareView produced a non-empty pair, which can include fallback pairs that do not
    /// contain the selection.
    /// </summary>
    public bool EnableCompareForCurrentSelection()
    {
        if (!SessionState.Selection.HasEventSelection || SessionState.Selection.SelectedEventId is null)
            return false;

        if (!SessionState.IsCompareMode)
            SessionState.IsCompareMode = true;

        TouchSession(false);
        var pair = GetActiveComparePair();
        Log.Information("[SCENE_DIRECTOR_COMPARE_ENABLE_FOR_SELECTION] CardId={CardId} EventId={EventId} PairCount={PairCount}",
            SessionState.ActiveCardId ?? "<none>",
            SessionState.Selection.SelectedEventId.Value,
            pair.Count);
        return pair.Count > 0;
    }

    /// <summary>
    /// Moves selection to the other event of the pair. If the first pair member is selected, the
    /// second is chosen; anything else, including no selection, selects the first. With pair [A, B]
    /// and B selected, A becomes selected.
    /// </summary>
    public bool SwapComparePairFocus()
    {
        if (!SessionState.IsCompareMode)
            return false;

        var pair = GetActiveComparePair().ToList();
        if (pair.Count < 2)
            return false;

        var selectedId = SessionState.Selection.SelectedEventId;
        var nextFocus = selectedId == pair[0].EventId ? pair[1] : pair[0];
        SessionState.Selection.SelectEvent(nextFocus.EventId);
        TouchSession(false);
        Log.Information("[SCENE_DIRECTOR_COMPARE_SWAP] CardId={CardId} SelectedEventId={SelectedEventId}",
            SessionState.ActiveCardId ?? "<none>", nextFocus.EventId);
        return true;
    }

    /// <summary>
    /// RebuildDerivedState sees the flipped flag through _lastMergeSuggestionsVisible, rebuilds the
    /// merge, and writes the flag back to the timeline so it persists.
    /// </summary>
    public bool ToggleSuggestionVisibility()
    {
        SessionState.SuggestionsVisible = !SessionState.SuggestionsVisible;
        RebuildDerivedState();
        TouchSession(false);
        Log.Information("[SCENE_DIRECTOR_SUGGESTIONS_TOGGLE] CardId={CardId} Visible={Visible}",
            SessionState.ActiveCardId ?? "<none>",
            SessionState.SuggestionsVisible);
        return SessionState.SuggestionsVisible;
    }

    /// <summary>
    /// Commits a copy of a merge-result suggestion rather than the suggestion object itself. The
    /// copy keeps Source HookSuggestion but is marked AcceptedSuggestion and unlocked. Returns
    /// false with no open timeline or no such suggestion.
    /// </summary>
    public bool AcceptHookSuggestion(Guid eventId)
    {
        if (ActiveTimeline is null)
            return false;

        var suggestion = SessionState.MergeResult.FindHookSuggestion(eventId);
        if (suggestion is null)
            return false;

        var clone = SceneDirectorEventCloneUtility.Clone(suggestion);
        clone.Source = SceneDirectorEventSource.HookSuggestion;
        clone.LockState = SceneDirectorEventLockState.Unlocked;
        clone.OwnershipState = SceneDirectorOwnershipState.AcceptedSuggestion;
        clone.Touch();
        ActiveTimeline.AddOrReplaceEvent(clone, SessionState.PlayheadSeconds, SessionState.ActiveMediaUnitId);

        TouchSession(isDirty: true);
        RebuildDerivedState();
        Log.Information("[SCENE_DIRECTOR_HOOK_ACCEPT] CardId={CardId} EventId={EventId} Label={Label}",
            SessionState.ActiveCardId ?? "<none>", eventId, suggestion.Label ?? "<none>");
        return true;
    }

    /// <summary>
    /// Toggles between Unlocked and Locked and adjusts ownership. Locking sets UserLockedManual for
    /// hook-sourced events or Unspecified ownership, and keeps other ownership. Any non-Unlocked
    /// state unlocks. On unlock, only UserLockedManual is reverted: to AcceptedSuggestion for
    /// hook-sourced events, otherwise to UserCreatedManual. A UsableManual event keeps that
    /// ownership through both directions.
    /// </summary>
    public bool ToggleLockCommittedEvent(Guid eventId)
    {
        if (ActiveTimeline is null)
            return false;

        var sceneEvent = ActiveTimeline.FindEvent(eventId);
        if (sceneEvent is null)
            return false;

        if (sceneEvent.LockState == SceneDirectorEventLockState.Unlocked)
        {
            sceneEvent.LockState = SceneDirectorEventLockState.Locked;
            sceneEvent.OwnershipState = sceneEvent.Source == SceneDirectorEventSource.HookSuggestion
                ? SceneDirectorOwnershipState.UserLockedManual
                : sceneEvent.OwnershipState == SceneDirectorOwnershipState.Unspecified
                    ? SceneDirectorOwnershipState.UserLockedManual
                    : sceneEvent.OwnershipState;
        }
        else
        {
            sceneEvent.LockState = SceneDirectorEventLockState.Unlocked;
            if (sceneEvent.OwnershipState == SceneDirectorOwnershipState.UserLockedManual)
                sceneEvent.OwnershipState = sceneEvent.Source == SceneDirectorEventSource.HookSuggestion
                    ? SceneDirectorOwnershipState.AcceptedSuggestion
                    : SceneDirectorOwnershipState.UserCreatedManual;
        }

        sceneEvent.Touch();
        // The event was mutated in place, so the timeline is told explicitly rather than through
        // an add or replace call.
        ActiveTimeline.MarkDirty(SessionState.PlayheadSeconds, SessionState.ActiveMediaUnitId);
        TouchSession(isDirty: true);
        RebuildDerivedState();
        Log.Information("[SCENE_DIRECTOR_EVENT_LOCK_TOGGLE] CardId={CardId} EventId={EventId} LockState={LockState}",
            SessionState.ActiveCardId ?? "<none>", eventId, sceneEvent.LockState);
        return true;
    }

    /// <summary>
    /// Throws on a null target or with no open timeline. Bound events are adjusted using the id of
    /// the binding the timeline returns, not the argument's id, and the returned binding is handed
    /// back to the caller.
    /// </summary>
    public SceneDirectorTargetBinding UpsertTarget(SceneDirectorTargetBinding target)
    {
        if (target is null)
            throw new ArgumentNullException(nameof(target));

        if (ActiveTimeline is null)
            throw new InvalidOperationException("Scene Director timeline is not open.");

        var normalized = ActiveTimeline.UpsertTarget(target, SessionState.PlayheadSeconds, SessionState.ActiveMediaUnitId);
        var adjustedEvents = MarkEventsBoundToEditedTarget(normalized.TargetId);
        SessionState.Touch(isDirty: true);
        RebuildDerivedState();
        Log.Information("[SCENE_DIRECTOR_TARGET_UPSERT] CardId={CardId} TargetId={TargetId} Kind={Kind} Revision={Revision} BoundEventsAdjusted={BoundEventsAdjusted}",
            SessionState.ActiveCardId ?? "<none>", normalized.TargetId, normalized.Kind, ActiveTimeline.Revision, adjustedEvents);
        return normalized;
    }

    /// <summary>
    /// Claims user authority over every event bound to the edited target, and returns how many were
    /// adjusted. An empty target id yields 0. UserLocked events are skipped entirely. Other locked
    /// states become UserLockedManual. Unlocked hook or override events, and those with
    /// suggestion-derived or usable ownership, become Manual with UsableManual. Unlocked events
    /// with Unspecified ownership become Manual with UserCreatedManual. Remaining unlocked events
    /// keep their source and ownership but are still claimed and counted.
    /// </summary>
    private int MarkEventsBoundToEditedTarget(Guid targetId)
    {
        if (ActiveTimeline is null || targetId == Guid.Empty)
            return 0;

        var affected = 0;
        foreach (var sceneEvent in ActiveTimeline.GetEventsBoundToTarget(targetId))
        {
            if (sceneEvent.LockState == SceneDirectorEventLockState.UserLocked)
                continue;

            if (sceneEvent.LockState != SceneDirectorEventLockState.Unlocked)
            {
                sceneEvent.OwnershipState = SceneDirectorOwnershipState.UserLockedManual;
            }
            else if (sceneEvent.Source == SceneDirectorEventSource.HookSuggestion ||
                     sceneEvent.Source == SceneDirectorEventSource.Override ||
                     sceneEvent.OwnershipState == SceneDirectorOwnershipState.UsableManual ||
                     sceneEvent.OwnershipState == SceneDirectorOwnershipState.AcceptedSuggestion ||
                     sceneEvent.OwnershipState == SceneDirectorOwnershipState.AiAdoptedManual ||
                     sceneEvent.OwnershipState == SceneDirectorOwnershipState.ImportedLegacyOverride ||
                     sceneEvent.OwnershipState == SceneDirectorOwnershipState.AiConfirmedSuggestion)
            {
                sceneEvent.Source = SceneDirectorEventSource.Manual;
                sceneEvent.OwnershipState = SceneDirectorOwnershipState.UsableManual;
            }
            else if (sceneEvent.OwnershipState == SceneDirectorOwnershipState.Unspecified)
            {
                sceneEvent.Source = SceneDirectorEventSource.Manual;
                sceneEvent.OwnershipState = SceneDirectorOwnershipState.UserCreatedManual;
            }

            SceneDirectorUserAuthorityGate.ClaimTargetEditAuthority(
                sceneEvent,
                SessionState.ActiveCardId,
                $"Target {targetId:D} edited");
            sceneEvent.Touch();
            affected++;
        }

        return affected;
    }

    /// <summary>
    /// Builds an uncommitted, disabled placeholder event for a target. It has zero intensity,
    /// marker parameters, and the "TargetOnly" toy, so no effect plays until one is chosen
    /// explicitly.
    /// </summary>
    public SceneDirectorLocalEffectEvent BuildDraftEventForTarget(SceneDirectorTargetBinding target)
    {
        if (target is null)
            throw new ArgumentNullException(nameof(target));

        if (ActiveTimeline is null)
            throw new InvalidOperationException("Scene Director timeline is not open.");

        // The window starts 0.2 s before the playhead and ends at the later of start + 0.9 and
        // playhead + 1.2, both clamped. With playhead 5 and duration 10: start 4.8, end max(5.7,
        // 6.2) = 6.2. With playhead 9.9: start 9.7, end 11.1 clamped to 10.
        var playhead = ClampSeconds(Math.Max(0d, SessionState.PlayheadSeconds - 0.2d));
        var endTime = ClampSeconds(Math.Max(playhead + 0.9d, SessionState.PlayheadSeconds + 1.2d));
        // If clamping leaves an empty window, the end is set to start + 1.2, lowered to the larger
        // of start + 0.2 and the duration.
        if (endTime <= playhead)
            endTime = Math.Min(playhead + 1.2d, Math.Max(playhead + 0.2d, SessionState.TotalDurationSeconds));

        var existingTargetEvents = ActiveTimeline.GetEventsBoundToTarget(target.TargetId);
        // A target with no events gives -1 through the null default, so the draft gets stack order
        // 0. With existing stack orders 0 and 3, the draft gets 4.
        var stackOrder = existingTargetEvents.DefaultIfEmpty(null).Select(x => x?.StackOrder ?? -1).DefaultIfEmpty(-1).Max() + 1;

        return new SceneDirectorLocalEffectEvent
        {
            EventId = Guid.NewGuid(),
            Source = SceneDirectorEventSource.Manual,
            OwnershipState = SceneDirectorOwnershipState.UserCreatedManual,
            LockState = SceneDirectorEventLockState.Unlocked,
            IsEnabled = false,
            StartTimeSeconds = playhead,
            EndTimeSeconds = endTime,
            StackOrder = Math.Max(0, stackOrder),
            Label = BuildDefaultEventLabel(target) + " · target only",
            EffectId = string.Empty,
            ToyId = "TargetOnly",
            TargetBinding = CloneTarget(target),
            PreviewMode = SceneDirectorPreviewQualityHint.SceneDirectorPreview,
            UsesSimplifiedLivePreview = true,
            NumericParams = new Dictionary<string, double>
            {
                ["Intensity"] = 0d,
                ["Spread"] = 0d,
                ["sceneDirectorTargetOnlyDraft"] = 1d
            },
            StringParams = new Dictionary<string, string>
            {
                ["Origin"] = "SceneDirectorDraft",
                ["ToyId"] = "TargetOnly",
                ["SceneDirectorTargetOnlyDraft"] = "true",
                ["SceneDirectorRequiresExplicitEffect"] = "true"
            }
        };
    }

    /// <summary>
    /// Builds the draft through BuildDraftEventForTarget, commits it to the timeline, marks the
    /// session dirty and rebuilds derived state. It has the same null and no-timeline
    /// preconditions.
    /// </summary>
    public SceneDirectorLocalEffectEvent EnsureDraftEventForTarget(SceneDirectorTargetBinding target)
    {
        if (target is null)
            throw new ArgumentNullException(nameof(target));

        if (ActiveTimeline is null)
            throw new InvalidOperationException("Scene Director timeline is not open.");

        var draft = BuildDraftEventForTarget(target);
        ActiveTimeline.AddOrReplaceEvent(draft, SessionState.PlayheadSeconds, SessionState.ActiveMediaUnitId);
        SessionState.Touch(isDirty: true);
        RebuildDerivedState();
        Log.Information("[SCENE_DIRECTOR_EVENT_DRAFT_CREATE] CardId={CardId} TargetId={TargetId} EventId={EventId} Start={Start:F3} End={End:F3}",
            SessionState.ActiveCardId ?? "<none>",
            target.TargetId,
            draft.EventId,
            draft.StartTimeSeconds,
            draft.EndTimeSeconds);
        return draft;
    }

    /// <summary>
    /// Touches, rebuilds and logs only when the timeline reports that a target was actually
    /// removed.
    /// </summary>
    public bool RemoveTarget(Guid targetId)
    {
        if (ActiveTimeline is null)
            return false;

        var removed = ActiveTimeline.RemoveTarget(targetId, SessionState.PlayheadSeconds, SessionState.ActiveMediaUnitId);
        if (removed)
        {
            SessionState.Touch(isDirty: true);
            RebuildDerivedState();
            Log.Information("[SCENE_DIRECTOR_TARGET_REMOVE] CardId={CardId} TargetId={TargetId} Revision={Revision}",
                SessionState.ActiveCardId ?? "<none>", targetId, ActiveTimeline.Revision);
        }
        return removed;
    }

    /// <summary>
    /// Null whenever no session is open. The methods above check it before committing changes.
    /// </summary>
    public SceneDirectorTimeline? ActiveTimeline { get; private set; }

    public VideoStoryCardData? ActiveStoryData { get; private set; }

    /// <summary>
    /// Starts a session. It normalizes legacy data, ensures and stamps the timeline, resets
    /// playback, loop, selection, audition, compare and paint state, and clears dismissals. It then
    /// binds the data and timeline, rebuilds derived state from empty caches, seeds the preview
    /// status, and records a committed snapshot. Throws on null data or a blank card id.
    /// </summary>
    public SceneDirectorTimeline Open(
        VideoStoryCardData data,
        string cardId,
        string? mediaUnitId = null,
        double totalDurationSeconds = 0d)
    {
        if (data is null)
            throw new ArgumentNullException(nameof(data));

        if (string.IsNullOrWhiteSpace(cardId))
            throw new ArgumentException("Card id is required.", nameof(cardId));

        var importedLegacy = SceneDirectorMigrationService.Normalize(data);
        var timeline = data.EnsureSceneDirectorTimeline();
        // The same model version number is written to both the timeline and the card data.
        timeline.ModelVersion = 14;
        data.SceneDirectorEnabled = true;
        data.SceneDirectorModelVersion = 14;

        SessionState.IsOpen = true;
        SessionState.ActiveCardId = cardId;
        SessionState.ActiveMediaUnitId = mediaUnitId;
        SessionState.TotalDurationSeconds = Math.Max(0d, totalDurationSeconds);
        SessionState.PlayheadSeconds = 0d;
        SessionState.LoopStartSeconds = 0d;
        // Default loop is the first 2 s, shortened to the clip. A zero duration gives a 0–0 loop.
        SessionState.LoopEndSeconds = Math.Min(SessionState.TotalDurationSeconds, 2d);
        SessionState.IsLoopArmed = false;
        SessionState.PlaybackState = SceneDirectorPlaybackState.Idle;
        SessionState.Selection = new SceneDirectorSelectionState();
        SessionState.Audition = new SceneDirectorHoverAuditionState();
        // Suggestion visibility is restored from the timeline. RebuildDerivedState writes it back,
        // keeping the two in step.
        SessionState.SuggestionsVisible = timeline.SuggestionsVisible;
        SessionState.SoloEventId = null;
        SessionState.IsCompareMode = false;
        SessionState.IsTimePaintArmed = false;
        _dismissedHookSuggestionIds.Clear();
        _dismissedHookSuggestionKeys.Clear();
        ActiveStoryData = data;
        ActiveTimeline = timeline;
        // The reset must precede the rebuild so caches keyed on epoch, media unit or revision from
        // a previous card cannot be mistaken as current.
        ResetDerivedStateCache();
        RebuildDerivedState();
        SeedRuntimePreviewStatusFromStory(data);
        // The snapshot is built from a clone of the timeline, and keeps the previously saved
        // timestamp when one exists.
        SessionState.CommittedSnapshot = SceneDirectorTimelineCloneUtility.CreateSnapshot(
            data,
            SceneDirectorTimelineCloneUtility.Clone(timeline),
            data.SceneDirectorCommittedSnapshot?.SavedAtUtc);

        Log.Information(
            "[SCENE_DIRECTOR_SESSION_OPEN] CardId={CardId} MediaUnitId={MediaUnitId} Revision={Revision} DurationSeconds={DurationSeconds:F3} ImportedLegacy={ImportedLegacy}",
            cardId,
            mediaUnitId ?? "<none>",
            timeline.Revision,
            SessionState.TotalDurationSeconds,
            importedLegacy);
        return timeline;
    }

    /// <summary>
    /// Rebuilds three layers in order, each behind its own key check. The hook layer is needed by
    /// the merge layer, which rebuilds whenever hooks do. A null media unit id is compared as the
    /// empty string. With no story or timeline, each layer rebuilds once to empty itself and then
    /// stays idle. The method ends by persisting visibility and capturing the snapshot that
    /// EnsureDerivedStateCurrent compares against.
    /// </summary>
    public void RebuildDerivedState()
    {
        var activeMediaUnitId = SessionState.ActiveMediaUnitId ?? string.Empty;
        var activeStoryData = ActiveStoryData;
        var activeTimeline = ActiveTimeline;

        var needsHookRebuild =
            activeStoryData is null
                ? _hookSuggestionCache.Length > 0
                : _lastHookSuggestionEpoch != _hookSuggestionEpoch ||
                  !string.Equals(_lastHookMediaUnitId, activeMediaUnitId, StringComparison.Ordinal);

        if (needsHookRebuild)
        {
            _hookSuggestionCache = activeStoryData is null
                ? Array.Empty<SceneDirectorEventBase>()
                : SceneDirectorHookSuggestionService.BuildSuggestions(activeStoryData, SessionState.TotalDurationSeconds, SessionState.ActiveMediaUnitId)
                    .Where(x => !_dismissedHookSuggestionIds.Contains(x.EventId))
                    .Where(x => !_dismissedHookSuggestionKeys.Contains(BuildHookSuggestionDismissKey(x)))
                    .ToArray();
            // The UI receives clones, so edits to SessionState.HookSuggestions entries do not
            // alter the cached suggestions the merge uses.
            SessionState.HookSuggestions = new ObservableCollection<SceneDirectorEventBase>(_hookSuggestionCache.Select(SceneDirectorEventCloneUtility.Clone));
            _lastHookSuggestionEpoch = _hookSuggestionEpoch;
            _lastHookMediaUnitId = activeMediaUnitId;
        }

        var needsTargetSuggestionRebuild =
            activeStoryData is null
                ? _targetSuggestionsInitialized
                : !_targetSuggestionsInitialized ||
                    !string.Equals(_lastTargetSuggestionMediaUnitId, activeMediaUnitId, StringComparison.Ordinal) ||
                    Math.Abs(_lastTargetSuggestionDurationSeconds - SessionState.TotalDurationSeconds) > 0.001d;

        if (needsTargetSuggestionRebuild)
        {
            _targetSuggestionCache = activeStoryData is null
                ? Array.Empty<SceneDirectorTargetSuggestion>()
                : _targetSuggestionService.Build(activeStoryData, SessionState.ActiveMediaUnitId, SessionState.TotalDurationSeconds).ToArray();
            SessionState.TargetSuggestions = new ObservableCollection<SceneDirectorTargetSuggestion>(_targetSuggestionCache.Select(x => x.Clone()));
            _targetSuggestionsInitialized = true;
            _lastTargetSuggestionMediaUnitId = activeMediaUnitId;
            _lastTargetSuggestionDurationSeconds = SessionState.TotalDurationSeconds;
        }

        var needsMergeRebuild =
            activeTimeline is null
                ? _lastMergeRevision != int.MinValue
                : _lastMergeRevision != activeTimeline.Revision ||
                  _lastMergeSuggestionsVisible != SessionState.SuggestionsVisible ||
                  needsHookRebuild;

        if (needsMergeRebuild)
        {
            // When the timeline is null, the merge and projection services receive null.
            // _lastMergeRevision then returns to int.MinValue, so this branch does not run again
            // until a timeline appears.
            SessionState.MergeResult = SceneDirectorHookMergeService.Build(activeTimeline, _hookSuggestionCache, SessionState.SuggestionsVisible);
            SessionState.ProjectedPlan = SceneDirectorRenderProjectionService.Build(activeTimeline, SessionState.MergeResult);
            _lastMergeRevision = activeTimeline?.Revision ?? int.MinValue;
            _lastMergeSuggestionsVisible = SessionState.SuggestionsVisible;
        }

        if (activeTimeline is not null)
            activeTimeline.SuggestionsVisible = SessionState.SuggestionsVisible;

        CaptureDerivedStateSnapshot();
    }

    /// <summary>
    /// Starts from the merge result's visible events, falls back to the committed events, then to
    /// an empty list, and copies whichever list it uses. Compare mode narrows to the pair before
    /// solo is applied, so a solo event outside the pair leaves the result empty.
    /// </summary>
    public IReadOnlyList<SceneDirectorEventBase> GetVisibleEvents()
    {
        IReadOnlyList<SceneDirectorEventBase> baseVisible =
            SessionState.MergeResult?.VisibleEvents?.ToList()
            ?? ActiveTimeline?.Events.ToList()
            ?? new List<SceneDirectorEventBase>();

        if (SessionState.IsCompareMode)
            baseVisible = ApplyCompareView(baseVisible);

        if (SessionState.SoloEventId is Guid soloEventId)
            baseVisible = baseVisible.Where(x => x.EventId == soloEventId).ToList();

        return baseVisible;
    }

    /// <summary>
    /// Orders by stack order, then start time.
    /// </summary>
    public IReadOnlyList<SceneDirectorEventBase> GetEventsForTarget(Guid targetId)
    {
        return GetVisibleEvents()
            .Where(x => IsEventBoundToTarget(x, targetId))
            .OrderBy(x => x.StackOrder)
            .ThenBy(x => x.StartTimeSeconds)
            .ToList();
    }

    /// <summary>
    /// Unlike GetVisibleEvents, it ignores solo. With compare mode off, ApplyCompareView returns
    /// the whole visible list unchanged.
    /// </summary>
    public IReadOnlyList<SceneDirectorEventBase> GetActiveComparePair()
    {
        var visible =
            SessionState.MergeResult?.VisibleEvents?.ToList()
            ?? ActiveTimeline?.Events.ToList()
            ?? new List<SceneDirectorEventBase>();
        return ApplyCompareView(visible);
    }

    /// <summary>
    /// Pair selection priority: a selected event that is visible is paired with its neighbor.
    /// Otherwise, with a resolvable selected target, the first two bound events by stack order then
    /// start. Otherwise, the first two events by start then stack order.
    /// </summary>
    private IReadOnlyList<SceneDirectorEventBase> ApplyCompareView(IReadOnlyList<SceneDirectorEventBase> visible)
    {
        if (!SessionState.IsCompareMode || visible.Count == 0)
            return visible;

        if (SessionState.Selection.HasEventSelection && SessionState.Selection.SelectedEventId is Guid selectedEventId)
        {
            var selectedEvent = visible.FirstOrDefault(x => x.EventId == selectedEventId);
            if (selectedEvent is not null)
                return BuildComparePair(visible, selectedEvent);
        }

        var selectedTargetId = ResolveSelectedTargetId();
        if (selectedTargetId is Guid selectedTarget)
        {
            var eventsForTarget = visible
                .Where(x => IsEventBoundToTarget(x, selectedTarget))
                .OrderBy(x => x.StackOrder)
                .ThenBy(x => x.StartTimeSeconds)
                .ToList();

            if (eventsForTarget.Count > 0)
                return eventsForTarget.Take(2).ToList();
        }

        return visible.OrderBy(x => x.StartTimeSeconds).ThenBy(x => x.StackOrder).Take(2).ToList();
    }

    /// <summary>
    /// Prefers a neighbor on the same target with the closest stack order, then the closest start.
    /// If none exists, it takes the event with the nearest start from any target. If the selection
    /// is selected at stack 2, start 4, then A at stack 3, start 10 beats B at stack 0, start 4.1.
    /// The result has one element when nothing else is visible.
    /// </summary>
    private IReadOnlyList<SceneDirectorEventBase> BuildComparePair(IReadOnlyList<SceneDirectorEventBase> visible, SceneDirectorEventBase selected)
    {
        var pair = new List<SceneDirectorEventBase> { selected };
        var targetId = TryGetTargetId(selected);

        SceneDirectorEventBase? neighbor = null;
        if (targetId is Guid currentTargetId)
        {
            neighbor = visible
                .Where(x => x.EventId != selected.EventId && IsEventBoundToTarget(x, currentTargetId))
                .OrderBy(x => Math.Abs(x.StackOrder - selected.StackOrder))
                .ThenBy(x => Math.Abs(x.StartTimeSeconds - selected.StartTimeSeconds))
                .ThenBy(x => x.StartTimeSeconds)
                .FirstOrDefault();
        }

        neighbor ??= visible
            .Where(x => x.EventId != selected.EventId)
            .OrderBy(x => Math.Abs(x.StartTimeSeconds - selected.StartTimeSeconds))
            .ThenBy(x => x.StackOrder)
            .FirstOrDefault();

        if (neighbor is not null)
            pair.Add(neighbor);

        return pair;
    }

    /// <summary>
    /// Merge-result lookup first, then the committed timeline, so committed events hidden from the
    /// merge can still be found.
    /// </summary>
    public SceneDirectorEventBase? FindVisibleEvent(Guid eventId)
    {
        return SessionState.MergeResult?.FindVisibleEvent(eventId)
               ?? ActiveTimeline?.FindEvent(eventId);
    }

    public void Close()
    {
        // Logged before the reset so the card id is still available.
        Log.Information("[SCENE_DIRECTOR_SESSION_CLOSE] CardId={CardId}", SessionState.ActiveCardId ?? "<none>");
        ActiveTimeline = null;
        ActiveStoryData = null;
        ResetDerivedStateCache();
        SessionState.ResetRuntimeState();
    }

    /// <summary>
    /// Copies the stored timing summary into the preview status and invalidation reason when a
    /// summary exists and the stored preview is not both present and fresh.
    /// </summary>
    private void SeedRuntimePreviewStatusFromStory(VideoStoryCardData data)
    {
        if (data is null)
            return;

        if (string.IsNullOrWhiteSpace(data.SceneDirectorBasePreviewTimingSummary))
            return;

        if (!string.IsNullOrWhiteSpace(data.SceneDirectorBasePreviewPath) && data.SceneDirectorBasePreviewFresh)
            return;

        SessionState.Preview.StatusText = data.SceneDirectorBasePreviewTimingSummary;
        SessionState.Preview.InvalidationReason = data.SceneDirectorBasePreviewTimingSummary;
        SessionState.Preview.HasVisiblePreview = false;
        SessionState.Preview.IsCacheHit = false;
    }

    /// <summary>
    /// Returns every cache key to a sentinel. The epoch 0 against last epoch int.MinValue forces a
    /// hook rebuild, and the cleared initialized flag forces a target-suggestion rebuild. The
    /// derived counters make NeedsDerivedStateRebuild report stale. The session collections are
    /// replaced with empty instances.
    /// </summary>
    private void ResetDerivedStateCache()
    {
        _hookSuggestionCache = Array.Empty<SceneDirectorEventBase>();
        _targetSuggestionCache = Array.Empty<SceneDirectorTargetSuggestion>();
        _hookSuggestionEpoch = 0;
        _lastHookSuggestionEpoch = int.MinValue;
        _lastMergeRevision = int.MinValue;
        _lastMergeSuggestionsVisible = false;
        _lastHookMediaUnitId = null;
        _lastTargetSuggestionMediaUnitId = null;
        _lastTargetSuggestionDurationSeconds = double.NaN;
        _targetSuggestionsInitialized = false;
        _lastDerivedRevision = int.MinValue;
        _lastDerivedSuggestionsVisible = true;
        _lastDerivedMediaUnitId = null;
        _lastDerivedDismissedSuggestionCount = -1;
        SessionState.HookSuggestions = new ObservableCollection<SceneDirectorEventBase>();
        SessionState.TargetSuggestions = new ObservableCollection<SceneDirectorTargetSuggestion>();
        SessionState.MergeResult = new SceneDirectorMergeResult();
        SessionState.ProjectedPlan = new SceneDirectorProjectedPlan();
    }

    /// <summary>
    /// Resolution order is target, mood field, attention field, then event. Once a selection kind
    /// matches, its result is returned even if null. For example, a selected mood field with no
    /// binding yields null without checking the event selection.
    /// </summary>
    private Guid? ResolveSelectedTargetId()
    {
        if (SessionState.Selection.HasTargetSelection && SessionState.Selection.SelectedTargetId is Guid targetId)
            return targetId;

        if (SessionState.Selection.HasMoodFieldSelection && SessionState.Selection.SelectedMoodFieldId is Guid moodFieldId)
            return ActiveTimeline?.FindMoodField(moodFieldId)?.TargetBinding?.TargetId;

        if (SessionState.Selection.HasAttentionFieldSelection && SessionState.Selection.SelectedAttentionFieldId is Guid attentionFieldId)
            return ActiveTimeline?.FindAttentionField(attentionFieldId)?.TargetBinding?.TargetId;

        if (SessionState.Selection.HasEventSelection && SessionState.Selection.SelectedEventId is Guid eventId)
            return TryGetTargetId(FindVisibleEvent(eventId));

        return null;
    }

    /// <summary>
    /// Only local-effect and behavior events carry a target binding. Every other kind never
    /// matches.
    /// </summary>
    private static bool IsEventBoundToTarget(SceneDirectorEventBase sceneEvent, Guid targetId)
    {
        return sceneEvent switch
        {
            SceneDirectorLocalEffectEvent effect => effect.TargetBinding?.TargetId == targetId,
            SceneDirectorBehaviorEvent behavior => behavior.TargetBinding?.TargetId == targetId,
            _ => false
        };
    }

    private static Guid? TryGetTargetId(SceneDirectorEventBase? sceneEvent)
    {
        return sceneEvent switch
        {
            SceneDirectorLocalEffectEvent effect when effect.TargetBinding is not null => effect.TargetBinding.TargetId,
            SceneDirectorBehaviorEvent behavior when behavior.TargetBinding is not null => behavior.TargetBinding.TargetId,
            _ => null
        };
    }

    private static SceneDirectorTargetBinding CloneTarget(SceneDirectorTargetBinding source)
    {
        return source.Clone();
    }

    /// <summary>
    /// Clamps to [0, duration]. A duration of zero or less removes the upper bound. With duration
    /// 10: 12 → 10 and -1 → 0. With duration 0: 12 stays 12.
    /// </summary>
    private double ClampSeconds(double seconds)
    {
        return Math.Max(0d, Math.Min(SessionState.TotalDurationSeconds <= 0d ? seconds : SessionState.TotalDurationSeconds, seconds));
    }

    private static string BuildDefaultEventLabel(SceneDirectorTargetBinding target)
    {
        return target.Kind switch
        {
            SceneDirectorTargetKind.Focus => "Point event",
            SceneDirectorTargetKind.Region => "Area event",
            SceneDirectorTargetKind.Ring => "Radius event",
            _ => "Scene event"
        };
    }

    /// <summary>
    /// Builds a lowercase, pipe-joined key from kind, media unit, label, semantic tag, effect token
    /// and start and end rounded to 2 decimals. For example, 1.234 and 1.2349 both become 1.23. The
    /// numbers are formatted by ToString with the current culture. Events not sourced from
    /// HookSuggestion get an empty key.
    /// </summary>
    private static string BuildHookSuggestionDismissKey(SceneDirectorEventBase? sceneEvent)
    {
        if (sceneEvent is null || sceneEvent.Source != SceneDirectorEventSource.HookSuggestion)
            return string.Empty;

        var semanticTag = string.Empty;
        var effectToken = string.Empty;
        if (sceneEvent is SceneDirectorLocalEffectEvent localEffect)
        {
            // When StringParams is null the call is skipped and the tag stays empty. When the key
            // is missing, TryGetValue sets it to null, which the join below maps back to empty.
            localEffect.StringParams?.TryGetValue("SemanticTag", out semanticTag);
            effectToken = localEffect.EffectId ?? string.Empty;
        }
        else if (sceneEvent is SceneDirectorTransitionEvent transition)
        {
            // Transitions use the directional hint, falling back to the gesture token.
            semanticTag = transition.DirectionalHint ?? transition.Gesture?.GestureToken ?? string.Empty;
            effectToken = transition.TransitionEffectId ?? string.Empty;
        }

        var mediaUnitId = sceneEvent.MediaUnitId ?? string.Empty;
        var label = sceneEvent.Label ?? string.Empty;
        var kind = sceneEvent.Kind.ToString();
        var start = Math.Round(sceneEvent.StartTimeSeconds, 2);
        var end = Math.Round(sceneEvent.EndTimeSeconds, 2);

        return string.Join("|", new object?[]
        {
            kind,
            mediaUnitId,
            label,
            semanticTag ?? string.Empty,
            effectToken,
            start,
            end
        }).ToLowerInvariant();
    }

    /// <summary>
    /// Clamps the requested time, enters Scrubbing without marking the session dirty, and returns
    /// the stored value. Callers can pass emitLog false to avoid one debug line per scrub step.
    /// </summary>
    public double SetPlayheadSeconds(double seconds, bool emitLog = true)
    {
        var clamped = ClampSeconds(seconds);
        SessionState.PlayheadSeconds = clamped;
        SessionState.PlaybackState = SceneDirectorPlaybackState.Scrubbing;
        SessionState.Touch(isDirty: false);
        if (emitLog)
            Log.Debug("[SCENE_DIRECTOR_PLAYHEAD_SET] CardId={CardId} Playhead={Playhead:F3}",
                SessionState.ActiveCardId ?? "<none>", clamped);
        return clamped;
    }

    /// <summary>
    /// Ignores moves under 5 ms and returns false for them. For example, 3.000 → 3.004 is dropped.
    /// Otherwise it records the time and the Playing or LoopPlaying state.
    /// </summary>
    public bool UpdatePlaybackPlayhead(double seconds)
    {
        var clamped = ClampSeconds(seconds);
        if (Math.Abs(SessionState.PlayheadSeconds - clamped) < 0.005d)
            return false;

        SessionState.PlayheadSeconds = clamped;
        SessionState.PlaybackState = SessionState.IsLoopArmed
            ? SceneDirectorPlaybackState.LoopPlaying
            : SceneDirectorPlaybackState.Playing;
        SessionState.Touch(isDirty: false);
        return true;
    }

    /// <summary>
    /// A relative move clamped and logged through SetPlayheadSeconds.
    /// </summary>
    public double NudgePlayhead(double deltaSeconds)
    {
        return SetPlayheadSeconds(SessionState.PlayheadSeconds + deltaSeconds);
    }

    /// <summary>
    /// Accepts the bounds in either order and enforces a 0.2 s minimum. For (5, 5): the end is
    /// clamped from 5.2. The final Math.Max is unclamped, so with duration 10, (9.9, 9.95) stores
    /// an end of 10.1. Setting a range also arms the loop.
    /// </summary>
    public void SetLoopRange(double startSeconds, double endSeconds)
    {
        var normalizedStart = ClampSeconds(Math.Min(startSeconds, endSeconds));
        var normalizedEnd = ClampSeconds(Math.Max(startSeconds, endSeconds));
        if (normalizedEnd <= normalizedStart)
            normalizedEnd = ClampSeconds(normalizedStart + 0.2d);

        SessionState.LoopStartSeconds = normalizedStart;
        SessionState.LoopEndSeconds = Math.Max(normalizedStart + 0.2d, normalizedEnd);
        SessionState.IsLoopArmed = true;
        SessionState.PlaybackState = SceneDirectorPlaybackState.LoopPlaying;
        SessionState.Touch(isDirty: false);
        Log.Debug("[SCENE_DIRECTOR_LOOP_SET] CardId={CardId} Start={Start:F3} End={End:F3}",
            SessionState.ActiveCardId ?? "<none>", SessionState.LoopStartSeconds, SessionState.LoopEndSeconds);
    }

    /// <summary>
    /// Disarming returns playback to Idle rather than to the previous state.
    /// </summary>
    public void ToggleLoopArm()
    {
        SessionState.IsLoopArmed = !SessionState.IsLoopArmed;
        SessionState.PlaybackState = SessionState.IsLoopArmed
            ? SceneDirectorPlaybackState.LoopPlaying
            : SceneDirectorPlaybackState.Idle;
        SessionState.Touch(isDirty: false);
        Log.Debug("[SCENE_DIRECTOR_LOOP_TOGGLE] CardId={CardId} IsLoopArmed={IsLoopArmed}",
            SessionState.ActiveCardId ?? "<none>", SessionState.IsLoopArmed);
    }

    public void TouchSession(bool isDirty)
    {
        SessionState.Touch(isDirty);
    }

    /// <summary>
    /// Normalizes the replacement, installs it, and writes it back to the bound story data. The
    /// merge revision is reset so the merge rebuilds even if the new timeline carries the old
    /// revision number. Hook and target suggestions keep their caches because their keys do not
    /// involve the timeline. The session is not marked dirty.
    /// </summary>
    public void ReplaceActiveTimeline(SceneDirectorTimeline replacement)
    {
        if (replacement is null) throw new ArgumentNullException(nameof(replacement));
        SceneDirectorMigrationService.NormalizeTimeline(replacement);
        ActiveTimeline = replacement;
        if (ActiveStoryData is not null)
        {
            ActiveStoryData.SceneDirector = replacement;
            ActiveStoryData.SceneDirectorModelVersion = 14;
        }

        SessionState.Touch(isDirty: false);
        _lastMergeRevision = int.MinValue;
        RebuildDerivedState();
        Log.Information("[SCENE_DIRECTOR_TIMELINE_REPLACED] CardId={CardId} Revision={Revision} Events={EventCount} Targets={TargetCount}",
            SessionState.ActiveCardId ?? "<none>", replacement.Revision, replacement.Events.Count, replacement.Targets.Count);
    }

    /// <summary>
    /// Returns false when the snapshot from the last rebuild still matches. With no open timeline
    /// it rebuilds on every call.
    /// </summary>
    public bool EnsureDerivedStateCurrent(string reason)
    {
        if (!NeedsDerivedStateRebuild())
            return false;

        RebuildDerivedState();
        Log.Debug("[SCENE_DIRECTOR_DERIVED_STATE_REFRESH] CardId={CardId} Revision={Revision} Reason={Reason}",
            SessionState.ActiveCardId ?? "<none>",
            ActiveTimeline?.Revision ?? -1,
            reason);
        return true;
    }

    /// <summary>
    /// Filters visible events through the stage rules and drops atmosphere lanes. Outside compare
    /// mode the result is sorted by start and then stack order. In compare mode the pair order is
    /// kept, so the selected event stays first.
    /// </summary>
    public IReadOnlyList<SceneDirectorEventBase> GetStageVisibleEvents()
    {
        var visible = GetVisibleEvents();
        if (visible.Count == 0)
            return visible;

        var withoutAtmosphere = visible
            .Where(ShouldRenderEventInStage)
            .Where(x => !SceneDirectorAmbientLayerRules.IsAtmosphereLane(x));

        if (!SessionState.IsCompareMode)
        {
            return withoutAtmosphere
                .OrderBy(x => x.StartTimeSeconds)
                .ThenBy(x => x.StackOrder)
                .ToList();
        }

        return withoutAtmosphere.ToList();
    }

    public IReadOnlyList<SceneDirectorEventBase> GetStageVisibleEventsForTarget(Guid targetId)
    {
        return GetStageVisibleEvents()
            .Where(x => IsEventBoundToTarget(x, targetId))
            .OrderBy(x => x.StackOrder)
            .ThenBy(x => x.StartTimeSeconds)
            .ToList();
    }

    /// <summary>
    /// The resolved selected target renders when it has no enabled events or has one near the
    /// playhead. Any target renders while its preview is active at the playhead or while a
    /// stage-visible event is bound to it.
    /// </summary>
    public bool ShouldRenderTargetInStage(Guid targetId)
    {
        var selectedTargetId = ResolveSelectedTargetId();
        if (selectedTargetId is Guid selected && selected == targetId)
        {
            var selectedEvents = GetTimelineEventsForTarget(targetId);
            if (selectedEvents.Count == 0)
                return true;

            if (selectedEvents.Any(IsEventNearStagePlayhead))
                return true;
        }

        return IsPreviewTargetActiveAtPlayhead(targetId) ||
               GetStageVisibleEvents().Any(x => TryGetTargetId(x) == targetId);
    }

    /// <summary>
    /// A preview window of 1 ms or less counts as active at any playhead. Otherwise the window is
    /// padded by 0.12 s on each side. For a 3–4 preview, playhead 4.1 is active and 4.2 is not.
    /// </summary>
    private bool IsPreviewTargetActiveAtPlayhead(Guid targetId)
    {
        var preview = SessionState.Preview;
        if (!preview.HasVisiblePreview || preview.TargetId != targetId)
            return false;

        var start = preview.PreviewStartTimeSeconds;
        var end = preview.PreviewEndTimeSeconds;
        if (end <= start + 0.001d)
            return true;

        var playhead = SessionState.PlayheadSeconds;
        return playhead >= start - 0.12d && playhead <= end + 0.12d;
    }

    /// <summary>
    /// Collapses only outside compare mode, for an unselected target without an active preview that
    /// has non-atmosphere events, none of which contain the playhead and the nearest of which is at
    /// least 2.5 s away. With events 2–3 and 8–9 and playhead 5.5, both distances are 2.5, so the
    /// target collapses.
    /// </summary>
    public bool ShouldCollapseTargetToAnchor(Guid targetId)
    {
        if (SessionState.IsCompareMode)
            return false;

        var selectedTargetId = ResolveSelectedTargetId();
        if (selectedTargetId is Guid selected && selected == targetId)
            return false;

        if (SessionState.Preview.HasVisiblePreview && SessionState.Preview.TargetId == targetId)
            return false;

        var events = GetTimelineEventsForTarget(targetId)
            .Where(x => !SceneDirectorAmbientLayerRules.IsAtmosphereLane(x))
            .ToList();
        if (events.Count == 0)
            return false;

        var playhead = SessionState.PlayheadSeconds;
        var containsPlayhead = events.Any(x => x.ContainsTime(playhead));
        if (containsPlayhead)
            return false;

        var nearestDistance = events.Min(x => GetDistanceToEventWindow(playhead, x));
        return nearestDistance >= 2.5d;
    }

    /// <summary>
    /// Picks the event nearest the playhead window, then the nearest start. On ties, Manual events
    /// come first, because ordering by descending bool puts true first. The earliest start decides
    /// after that.
    /// </summary>
    public SceneDirectorEventBase? FindAnchorRestoreEventForTarget(Guid targetId)
    {
        var playhead = SessionState.PlayheadSeconds;
        return GetTimelineEventsForTarget(targetId)
            .Where(x => !SceneDirectorAmbientLayerRules.IsAtmosphereLane(x))
            .OrderBy(x => GetDistanceToEventWindow(playhead, x))
            .ThenBy(x => Math.Abs(x.StartTimeSeconds - playhead))
            .ThenByDescending(x => x.Source == SceneDirectorEventSource.Manual)
            .ThenBy(x => x.StartTimeSeconds)
            .FirstOrDefault();
    }

    private bool HasTimelineEventsForTarget(Guid targetId)
    {
        return GetTimelineEventsForTarget(targetId).Count > 0;
    }

    /// <summary>
    /// Collects enabled, non-atmosphere events bound to the target, keyed by id. Committed events
    /// come first, and a hook suggestion is added only when no committed event shares its id, so
    /// the committed copy wins. Suggestions are read from the session list regardless of
    /// SuggestionsVisible. The final ordering ends on EventId so ties resolve deterministically.
    /// </summary>
    private List<SceneDirectorEventBase> GetTimelineEventsForTarget(Guid targetId)
    {
        var combined = new Dictionary<Guid, SceneDirectorEventBase>();

        if (ActiveTimeline is not null)
        {
            foreach (var sceneEvent in ActiveTimeline.Events.Where(x => x is not null && x.IsEnabled && !SceneDirectorAmbientLayerRules.IsAtmosphereLane(x) && IsEventBoundToTarget(x, targetId)))
                combined[sceneEvent.EventId] = sceneEvent;
        }

        foreach (var sceneEvent in SessionState.HookSuggestions.Where(x => x is not null && x.IsEnabled && !SceneDirectorAmbientLayerRules.IsAtmosphereLane(x) && IsEventBoundToTarget(x, targetId)))
        {
            if (!combined.ContainsKey(sceneEvent.EventId))
                combined[sceneEvent.EventId] = sceneEvent;
        }

        return combined.Values
            .OrderBy(x => x.StartTimeSeconds)
            .ThenBy(x => x.StackOrder)
            .ThenBy(x => x.EventId)
            .ToList();
    }

    private static double GetDistanceToEventWindow(double playheadSeconds, SceneDirectorEventBase sceneEvent)
    {
        return GetDistanceToEventWindow(playheadSeconds, sceneEvent.StartTimeSeconds, sceneEvent.EndTimeSeconds);
    }

    /// <summary>
    /// Zero inside the inclusive window, otherwise the gap to the nearer edge. For window 2–3:
    /// playhead 1.5 gives 0.5, and playhead 3.4 gives 0.4.
    /// </summary>
    private static double GetDistanceToEventWindow(double playheadSeconds, double startSeconds, double endSeconds)
    {
        if (playheadSeconds < startSeconds)
            return startSeconds - playheadSeconds;

        if (playheadSeconds > endSeconds)
            return playheadSeconds - endSeconds;

        return 0d;
    }

    /// <summary>
    /// Any unlisted mode reads as the current-plus-selected summary.
    /// </summary>
    public string GetOverlayVisibilitySummary()
    {
        return SessionState.OverlayVisibilityMode switch
        {
            SceneDirectorOverlayVisibilityMode.CurrentOnly => "current only",
            SceneDirectorOverlayVisibilityMode.SelectedOnly => "selected only",
            SceneDirectorOverlayVisibilityMode.Everything => "show all",
            _ => "current + selected"
        };
    }

    /// <summary>
    /// Only flips the flag and touches the session. Derived state is not rebuilt.
    /// </summary>
    public bool ToggleDetectionSuggestionVisibility()
    {
        SessionState.DetectionSuggestionsVisible = !SessionState.DetectionSuggestionsVisible;
        TouchSession(false);
        Log.Information("[SCENE_DIRECTOR_DETECTION_SUGGESTIONS_TOGGLE] CardId={CardId} Visible={Visible}",
            SessionState.ActiveCardId ?? "<none>",
            SessionState.DetectionSuggestionsVisible);
        return SessionState.DetectionSuggestionsVisible;
    }

    public string GetDetectionSuggestionSummary()
    {
        if (!SessionState.DetectionSuggestionsVisible)
            return "helper targets hidden";

        return "helper targets visible";
    }

    /// <summary>
    /// Cycles CurrentPlusSelected → CurrentOnly → SelectedOnly → Everything → CurrentPlusSelected.
    /// Any unlisted value restarts at CurrentPlusSelected.
    /// </summary>
    public SceneDirectorOverlayVisibilityMode CycleOverlayVisibilityMode()
    {
        SessionState.OverlayVisibilityMode = SessionState.OverlayVisibilityMode switch
        {
            SceneDirectorOverlayVisibilityMode.CurrentPlusSelected => SceneDirectorOverlayVisibilityMode.CurrentOnly,
            SceneDirectorOverlayVisibilityMode.CurrentOnly => SceneDirectorOverlayVisibilityMode.SelectedOnly,
            SceneDirectorOverlayVisibilityMode.SelectedOnly => SceneDirectorOverlayVisibilityMode.Everything,
            _ => SceneDirectorOverlayVisibilityMode.CurrentPlusSelected
        };
        TouchSession(false);
        Log.Information("[SCENE_DIRECTOR_OVERLAY_MODE] CardId={CardId} Mode={Mode}",
            SessionState.ActiveCardId ?? "<none>",
            SessionState.OverlayVisibilityMode);
        return SessionState.OverlayVisibilityMode;
    }

    public SceneDirectorEventBase? FindPrimaryPreviewEventAtPlayhead()
    {
        return FindPreviewEventsAtPlayhead().FirstOrDefault();
    }

    /// <summary>
    /// Enabled visible events containing the playhead, best-scored first. Ties go to non-atmosphere
    /// events, then lower stack order, earlier start and id.
    /// </summary>
    public IReadOnlyList<SceneDirectorEventBase> FindPreviewEventsAtPlayhead()
    {
        var playhead = SessionState.PlayheadSeconds;
        return GetVisibleEvents()
            .Where(x => x is not null && x.IsEnabled && x.ContainsTime(playhead))
            .OrderByDescending(ScorePreviewCandidate)
            .ThenBy(x => SceneDirectorAmbientLayerRules.IsAtmosphereLane(x) ? 1 : 0)
            .ThenBy(x => x.StackOrder)
            .ThenBy(x => x.StartTimeSeconds)
            .ThenBy(x => x.EventId)
            .ToList();
    }

    /// <summary>
    /// Additive score. A selected event adds 100, an event on the selected target adds 60, Manual
    /// source 40, manual ownership 30, and Transition 28, LocalEffect 10 or Behavior 6. A selected,
    /// manual, user-created local effect scores 100 + 40 + 30 + 10 = 180. A hook-sourced transition
    /// on the selected target scores 60 + 28 = 88.
    /// </summary>
    private int ScorePreviewCandidate(SceneDirectorEventBase sceneEvent)
    {
        var score = 0;

        if (SessionState.Selection.SelectedEventId is Guid selectedEventId && selectedEventId == sceneEvent.EventId)
            score += 100;

        var eventTargetId = TryGetTargetId(sceneEvent);
        var selectedTargetId = ResolveSelectedTargetId();
        if (selectedTargetId is Guid selectedTarget && eventTargetId is Guid targetId && selectedTarget == targetId)
            score += 60;

        if (sceneEvent.Source == SceneDirectorEventSource.Manual)
            score += 40;

        if (sceneEvent.OwnershipState is SceneDirectorOwnershipState.UsableManual
            or SceneDirectorOwnershipState.UserCreatedManual
            or SceneDirectorOwnershipState.UserLockedManual)
        {
            score += 30;
        }

        if (sceneEvent.Kind == SceneDirectorEventKind.Transition)
            score += 28;
        else if (sceneEvent.Kind == SceneDirectorEventKind.LocalEffect)
            score += 10;
        else if (sceneEvent.Kind == SceneDirectorEventKind.Behavior)
            score += 6;

        return score;
    }

    /// <summary>
    /// Only the count of dismissed ids is compared, not their contents. DismissHookSuggestion
    /// therefore also resets the stored count, so a repeated dismissal of a known id still reports
    /// stale.
    /// </summary>
    private bool NeedsDerivedStateRebuild()
    {
        return ActiveTimeline is null ||
               _lastDerivedRevision != ActiveTimeline.Revision ||
               _lastDerivedSuggestionsVisible != SessionState.SuggestionsVisible ||
               _lastDerivedDismissedSuggestionCount != _dismissedHookSuggestionIds.Count ||
               !string.Equals(_lastDerivedMediaUnitId, SessionState.ActiveMediaUnitId, StringComparison.Ordinal);
    }

    private void CaptureDerivedStateSnapshot()
    {
        _lastDerivedRevision = ActiveTimeline?.Revision ?? int.MinValue;
        _lastDerivedSuggestionsVisible = SessionState.SuggestionsVisible;
        _lastDerivedDismissedSuggestionCount = _dismissedHookSuggestionIds.Count;
        _lastDerivedMediaUnitId = SessionState.ActiveMediaUnitId;
    }

    /// <summary>
    /// A static logger tagged with a component name. It shadows Serilog's static Log class, which
    /// is why its initializer names that class with global::.
    /// </summary>
    private static readonly ILogger Log = global::Serilog.Log.ForContext("Component", "SceneDirectorSessionController");
    /// <summary>
    /// Snapshot of the inputs seen by the last RebuildDerivedState, read by
    /// NeedsDerivedStateRebuild. The sentinel values make the first check report stale.
    /// </summary>
    private bool _lastDerivedSuggestionsVisible = true;
    private int _lastDerivedDismissedSuggestionCount = -1;
    private string? _lastDerivedMediaUnitId;
    private int _lastDerivedRevision = int.MinValue;

    /// <summary>
    /// Disabled and atmosphere events never render. In compare mode every other event renders.
    /// Otherwise the overlay mode decides. CurrentOnly shows events containing the playhead, plus
    /// the selection when near it. SelectedOnly shows the selection near the playhead and events of
    /// the selected target near the playhead. Everything shows all events. The default shows events
    /// near the playhead plus the selection.
    /// </summary>
    private bool ShouldRenderEventInStage(SceneDirectorEventBase? sceneEvent)
    {
        if (sceneEvent is null || !sceneEvent.IsEnabled)
            return false;

        if (SceneDirectorAmbientLayerRules.IsAtmosphereLane(sceneEvent))
            return false;

        if (SessionState.IsCompareMode)
            return true;

        var playheadSeconds = SessionState.PlayheadSeconds;
        var containsPlayhead = sceneEvent.ContainsTime(playheadSeconds);
        var isSelected = SessionState.Selection.SelectedEventId is Guid selectedEventId && selectedEventId == sceneEvent.EventId;
        var eventTargetId = TryGetTargetId(sceneEvent);
        var selectedTargetId = ResolveSelectedTargetId();
        var matchesSelectedTarget = eventTargetId is Guid currentTargetId &&
                                    selectedTargetId is Guid selectedTarget &&
                                    currentTargetId == selectedTarget;
        var isNearPlayhead = IsEventVisibleByTime(sceneEvent, playheadSeconds, allowNearWindow: true);
        var isNearSelection = IsEventVisibleBySelection(sceneEvent, playheadSeconds);

        return SessionState.OverlayVisibilityMode switch
        {
            SceneDirectorOverlayVisibilityMode.CurrentOnly => containsPlayhead || (isSelected && isNearSelection),
            SceneDirectorOverlayVisibilityMode.SelectedOnly => (isSelected && isNearSelection) || (matchesSelectedTarget && isNearPlayhead),
            SceneDirectorOverlayVisibilityMode.Everything => true,
            _ => isNearPlayhead || (isSelected && isNearSelection)
        };
    }
    private bool IsEventNearStagePlayhead(SceneDirectorEventBase sceneEvent)
    {
        return IsEventVisibleByTime(sceneEvent, SessionState.PlayheadSeconds, allowNearWindow: true);
    }

    /// <summary>
    /// The selected event stays visible up to 0.35 s outside its window.
    /// </summary>
    private static bool IsEventVisibleBySelection(SceneDirectorEventBase sceneEvent, double playheadSeconds)
    {
        if (sceneEvent.ContainsTime(playheadSeconds))
            return true;

        return GetDistanceToEventWindow(playheadSeconds, sceneEvent) <= StageSelectedEventToleranceSeconds;
    }

    /// <summary>
    /// Visible inside the window or within 0.16 s of it. When near windows are allowed, transitions
    /// also stay visible up to 1.1 s away. A transition ending at 5.0 shows at playhead 5.8, but a
    /// local effect ending there does not.
    /// </summary>
    private static bool IsEventVisibleByTime(SceneDirectorEventBase sceneEvent, double playheadSeconds, bool allowNearWindow)
    {
        if (sceneEvent.ContainsTime(playheadSeconds))
            return true;

        var distance = GetDistanceToEventWindow(playheadSeconds, sceneEvent);
        if (distance <= StageCurrentEventToleranceSeconds)
            return true;

        if (!allowNearWindow)
            return false;

        return sceneEvent.Kind == SceneDirectorEventKind.Transition &&
               distance <= StageTransitionWindowSeconds;
    }

    private const double StageTransitionWindowSeconds = 1.1d;
    private const double StageCurrentEventToleranceSeconds = 0.16d;
    private const double StageSelectedEventToleranceSeconds = 0.35d;
}

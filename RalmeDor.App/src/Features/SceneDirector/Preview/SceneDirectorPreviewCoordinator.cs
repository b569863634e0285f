/*
 * Turns toy hovers, event selections, playhead moves and timeline edits into scene director
 * previews, publishing each result on the attached session's shared Preview and Audition state.
 * Each audition request goes through BeginPreviewRequest, which cancels the previous token source,
 * takes the next version number and publishes a busy preview. CompletePreviewRequest then drops
 * any result whose token, version or base-motion token is no longer current. Cache keys are the
 * invalidation service's key with the base-motion token and the quality token appended, so a
 * rewritten motion file or a profile change yields new keys. Local effects and transitions also
 * get real frames, stored in separate frame caches under a render key kept on the preview. Attach
 * must run first; until then most entry points return early or return false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using RalmeDor.App.Features.SceneDirector.Diagnostics;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.Preview
{
    /// <summary>
    /// Apart from its caches, the current preview lives on the attached controller's SessionState:
    /// each request replaces session.Preview with a new object, and clears mutate the current
    /// object in place. Every await here uses ConfigureAwait(true), so continuations resume on the
    /// captured context when one exists.
    /// </summary>
    public sealed class SceneDirectorPreviewCoordinator
    {
        private static readonly ILogger Log = global::Serilog.Log.ForContext("Component", "SceneDirectorPreviewCoordinator");
        private readonly SceneDirectorPreviewCache _cache;
        private readonly SceneDirectorPreviewInvalidationService _invalidationService;
        /// <summary>
        /// These helpers are created per coordinator rather than injected, so each coordinator owns
        /// its own transition and local-effect frame caches, separate from the preview-state cache
        /// passed to the constructor.
        /// </summary>
        private readonly SceneDirectorPreviewFallbackPolicy _fallbackPolicy = new();
        private readonly SceneDirectorLoopPreviewService _loopPreviewService = new();
        private readonly SceneDirectorRoiPreviewService _roiPreviewService = new();
        private readonly SceneDirectorGhostPreviewService _ghostPreviewService = new();
        private readonly SceneDirectorTransitionPreviewSourceResolver _transitionSourceResolver = new();
        private readonly SceneDirectorTransitionPreviewRenderer _transitionPreviewRenderer = new();
        private readonly SceneDirectorTransitionPreviewFrameCache _transitionFrameCache = new();
        private readonly SceneDirectorLocalEffectPreviewRenderer _localEffectPreviewRenderer = new();
        private readonly SceneDirectorLocalEffectPreviewFrameCache _localEffectFrameCache = new();
        private readonly SceneToyCatalog _previewToyCatalog = new();
        /// <summary>
        /// _telemetryStamps keeps one last-logged signature and timestamp per channel for
        /// ShouldLogTelemetry, and the lock serialises concurrent callers that read and replace
        /// those stamps.
        /// </summary>
        private readonly object _telemetryLock = new();
        private readonly Dictionary<string, PreviewTelemetryStamp> _telemetryStamps = new(StringComparer.Ordinal);
        private SceneDirectorSessionController? _sessionController;
        private SceneDirectorAuditionService? _auditionService;
        /// <summary>
        /// Belongs to the newest request only. CancelActivePreview cancels, disposes and nulls it,
        /// and BeginPreviewRequest replaces it, so every older request holds a token that is
        /// already cancelled.
        /// </summary>
        private CancellationTokenSource? _previewCts;
        /// <summary>
        /// Incremented once per BeginPreviewRequest. Example: request 7 is running when request 8
        /// begins; 7's token is cancelled and its version no longer matches, so
        /// IsPreviewRequestCurrent rejects it on either count.
        /// </summary>
        private long _previewRequestVersion;
        /// <summary>
        /// Starts at the enum's default value and changes only through SetQualityProfile.
        /// </summary>
        private SceneDirectorPreviewQualityProfileKind _qualityProfileKind;
        /// <summary>
        /// -1 marks an unknown revision, so after an Attach without a timeline, the first
        /// SyncTimelineMutationState treats any real revision as a mutation.
        /// </summary>
        private int _lastKnownRevision = -1;

        /// <summary>
        /// Appends the base-motion token as one more pipe-separated segment; key "K" becomes
        /// "K|BaseMotionPreview=v4-motion-visible|Mode=…|Preview=…|Timing=…|Input=…". A null key
        /// yields a leading empty segment. IsPreviewRequestCurrent later searches for this exact
        /// token inside the key.
        /// </summary>
        private string AppendActiveBaseMotionPreviewToken(string? cacheKey)
        {
            var token = BuildActiveBaseMotionPreviewToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                return cacheKey ?? string.Empty;
            }

            return string.Join("|", new[] { cacheKey ?? string.Empty, token });
        }

        /// <summary>
        /// Returns the same token that is appended to every audition cache key built here.
        /// </summary>
        public string GetActiveBaseMotionPreviewTokenForStage()
        {
            return BuildActiveBaseMotionPreviewToken();
        }

        /// <summary>
        /// Builds the token from the active story: the normalized mode, a file token for the base
        /// preview and one for its timing map, and the sanitized input fingerprint. File tokens
        /// include size and last-write ticks, so rewriting the preview file at the same path still
        /// changes the token, and previews keyed under the old token then fail
        /// PreviewCacheKeyMatchesActiveBaseMotionToken.
        /// </summary>
        private string BuildActiveBaseMotionPreviewToken()
        {
            var story = _sessionController?.ActiveStoryData;
            if (story is null)
            {
                // Without a story every key carries this fixed token, so previews built before a
                // story loads stop matching once one becomes active.
                return "BaseMotionPreview=no-story";
            }

            var normalizedMode = SceneDirectorBaseMotionModeHelper.Normalize(story.SceneDirectorBaseMotionMode);
            var previewPath = story.SceneDirectorBasePreviewPath ?? string.Empty;
            var timingMapPath = story.SceneDirectorBasePreviewTimingMapPath ?? string.Empty;
            var inputFingerprint = story.SceneDirectorBasePreviewInputFingerprint ?? string.Empty;

            return string.Join("|", new[]
            {
                "BaseMotionPreview=v4-motion-visible",
                $"Mode={SceneDirectorBaseMotionModeHelper.GetCacheToken(normalizedMode)}",
                $"Preview={BuildFileToken(previewPath)}",
                $"Timing={BuildFileToken(timingMapPath)}",
                $"Input={SanitizeToken(inputFingerprint)}"
            });
        }

        /// <summary>
        /// Tears down the preview layer for a base-motion swap and starts nothing new;
        /// SyncBaseMotionPreviewSwapState is the variant that restarts the selected or playhead
        /// event afterwards.
        /// </summary>
        public void CancelPreviewForBaseMotionSwap(string? reason)
        {
            if (_sessionController is null)
            {
                return;
            }

            var session = _sessionController.SessionState;
            // An audition bound to an event counts as a preview here even when the preview state
            // shows nothing, so its layer is cleared as well.
            var hadVisiblePreview = session.Preview.HasVisiblePreview || session.Preview.IsBusy || session.Audition.PreviewEventId is not null;
            // Cancelling first leaves any in-flight request with a cancelled token, so
            // CompletePreviewRequest refuses to republish it over the cleared state.
            CancelActivePreview();
            _auditionService?.Stop(session.Audition);

            if (hadVisiblePreview)
            {
                session.Preview.ClearVisiblePreview($"Base motion swap cleared stale preview layer ({NormalizeReason(reason)}).");
                // Marks the session as changed without counting a pending edit; the same call is
                // used after every preview-only change in this class.
                session.Touch(countsAsPendingEdit: false);
                NotifyPreviewStateChanged(reason);
            }

            Log.Information(
                "[SCENE_DIRECTOR_BASE_MOTION_PREVIEW_LAYER_ABORTED] CardId={CardId} Reason={Reason} CacheToken={CacheToken} HadPreview={HadPreview}",
                session.ActiveCardId ?? "<none>",
                NormalizeReason(reason),
                BuildActiveBaseMotionPreviewToken(),
                hadVisiblePreview);
        }

        /// <summary>
        /// Clears a stale preview after a base-motion change and restarts the preview on the
        /// selected visible event, or on the primary event at the playhead, unless Motion-Off
        /// suppression drops that event. The in-flight request is cancelled even when nothing was
        /// visible.
        /// </summary>
        public void SyncBaseMotionPreviewSwapState(string? reason)
        {
            if (_sessionController is null)
            {
                return;
            }

            var session = _sessionController.SessionState;
            CancelActivePreview();

            // A selected event that is no longer visible resolves to null here, and the next line
            // then falls back to the primary preview event at the playhead.
            var selectedVisible = session.Selection.SelectedEventId is { } selectedEventId
                ? _sessionController.FindVisibleEvent(selectedEventId)
                : null;
            var selectedPreview = selectedVisible ?? _sessionController.FindPrimaryPreviewEventAtPlayhead();
            var hadVisiblePreview = session.Preview.HasVisiblePreview || session.Preview.IsBusy;

            if (hadVisiblePreview)
            {
                session.Preview.ClearVisiblePreview($"Motion preview updated ({NormalizeReason(reason)}).");
                _auditionService?.Stop(session.Audition);
                session.Touch(countsAsPendingEdit: false);
                NotifyPreviewStateChanged(reason);
                Log.Information(
                    "[SCENE_DIRECTOR_BASE_MOTION_EVENT_PREVIEW_LAYER_CLEARED] CardId={CardId} Reason={Reason} CacheToken={CacheToken}",
                    session.ActiveCardId ?? "<none>",
                    NormalizeReason(reason),
                    BuildActiveBaseMotionPreviewToken());
            }

            // Under Motion Off an auto-suggested base-motion effect must not reappear, so it is
            // dropped here and the method ends on the skipped-resync branch.
            if (selectedPreview is not null && IsAutoBaseMotionEventSuppressedByCurrentMode(selectedPreview))
            {
                Log.Information(
                    "[SCENE_DIRECTOR_BASE_MOTION_EVENT_PREVIEW_RESYNC_SUPPRESSED] CardId={CardId} EventId={EventId} Effect={EffectId} Reason={Reason} CacheToken={CacheToken}",
                    session.ActiveCardId ?? "<none>",
                    selectedPreview.EventId,
                    (selectedPreview as SceneDirectorLocalEffectEvent)?.EffectId ?? "<none>",
                    NormalizeReason(reason),
                    BuildActiveBaseMotionPreviewToken());
                selectedPreview = null;
            }

            if (selectedPreview is not null)
            {
                // Fire-and-forget: the swap handler returns at once, and
                // StartEventPreviewWithoutBlockingAsync catches and logs any failure of the
                // audition.
                StartEventPreviewWithoutBlocking(selectedPreview, $"Base motion preview swap ({NormalizeReason(reason)})");
                Log.Information(
                    "[SCENE_DIRECTOR_BASE_MOTION_EVENT_PREVIEW_RESYNC_REQUESTED] CardId={CardId} EventId={EventId} Reason={Reason} CacheToken={CacheToken}",
                    session.ActiveCardId ?? "<none>",
                    selectedPreview.EventId,
                    NormalizeReason(reason),
                    BuildActiveBaseMotionPreviewToken());
            }
            else
            {
                Log.Information(
                    "[SCENE_DIRECTOR_BASE_MOTION_EVENT_PREVIEW_RESYNC_SKIPPED] CardId={CardId} Reason={Reason} HadVisiblePreview={HadVisiblePreview} CacheToken={CacheToken}",
                    session.ActiveCardId ?? "<none>",
                    NormalizeReason(reason),
                    hadVisiblePreview,
                    BuildActiveBaseMotionPreviewToken());
            }
        }

        /// <summary>
        /// Returns true only when every gate passes: the event is a local effect, the story's mode
        /// normalizes to Off, the effect id names base motion, the user has not claimed it (manual,
        /// edited or locked ownership always wins) and it came from an automatic source. Example:
        /// an AutoApplied "VS|Motion.Push" effect under Off is suppressed; the same effect marked
        /// UserEdited is not. With no active story the mode falls back to Scene before
        /// normalization.
        /// </summary>
        private bool IsAutoBaseMotionEventSuppressedByCurrentMode(SceneDirectorEventBase sceneEvent)
        {
            if (sceneEvent is not SceneDirectorLocalEffectEvent local)
            {
                return false;
            }

            var mode = SceneDirectorBaseMotionModeHelper.Normalize(_sessionController?.ActiveStoryData?.SceneDirectorBaseMotionMode ?? SceneDirectorBaseMotionMode.Scene);
            if (mode != SceneDirectorBaseMotionMode.Off)
            {
                return false;
            }

            if (!IsSceneDirectorBaseMotionEffectId(local.EffectId))
            {
                return false;
            }

            if (sceneEvent.OwnershipState is SceneDirectorOwnershipState.ManualMaterialised
                or SceneDirectorOwnershipState.UserEdited
                or SceneDirectorOwnershipState.UserLocked)
            {
                return false;
            }

            return sceneEvent.Source == SceneDirectorEventSource.AutoSuggestion
                || sceneEvent.LockState == SceneDirectorEventLockState.Suggested
                || sceneEvent.OwnershipState is SceneDirectorOwnershipState.Suggested
                    or SceneDirectorOwnershipState.AutoApplied
                    or SceneDirectorOwnershipState.HeroPack;
        }

        /// <summary>
        /// Trims the id, then matches case-insensitively: any id starting with "VS|Motion." or
        /// exactly "VS|BaseMotion". So " vs|basemotion " matches, while "VS|Motion" without the dot
        /// does not.
        /// </summary>
        private static bool IsSceneDirectorBaseMotionEffectId(string? effectId)
        {
            if (string.IsNullOrWhiteSpace(effectId))
            {
                return false;
            }

            var value = effectId.Trim();
            return value.StartsWith("VS|Motion.", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "VS|BaseMotion", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An ordinal substring test rather than equality, because in the key the token sits
        /// between the invalidation key and the quality token. A blank cache key fails.
        /// </summary>
        private bool PreviewCacheKeyMatchesActiveBaseMotionToken(string? cacheKey)
        {
            var token = BuildActiveBaseMotionPreviewToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(cacheKey)
                && cacheKey.IndexOf(token, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Fingerprints a file as "fullpath:length:lastWriteTicks". A blank path gives "none", a
        /// nonexistent file gives "missing:fullpath", and "raw:path" is returned when resolving or
        /// inspecting the path throws, for example on characters Path.GetFullPath rejects. Example:
        /// an existing 2048-byte file gives "&lt;full path&gt;:2048:&lt;ticks&gt;".
        /// </summary>
        private static string BuildFileToken(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "none";
            }

            try
            {
                var absolute = Path.GetFullPath(path.Trim());
                var file = new FileInfo(absolute);
                if (!file.Exists)
                {
                    return "missing:" + SanitizeToken(absolute);
                }

                return string.Join(":", new[]
                {
                    SanitizeToken(absolute),
                    file.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    file.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
            }
            catch
            {
                return "raw:" + SanitizeToken(path);
            }
        }

        /// <summary>
        /// Stops values from splitting the pipe-joined key: after trimming, each '|' becomes '¦'
        /// and each CR or LF becomes a space, so "a|b" becomes "a¦b". Blank input gives "none", so
        /// a blank fingerprint and a missing one produce the same token.
        /// </summary>
        private static string SanitizeToken(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "none";
            }

            return value.Trim().Replace("|", "¦").Replace("\r", " ").Replace("\n", " ");
        }
        /// <summary>
        /// Raised with the trimmed reason, or "unspecified". A handler that throws is logged at
        /// debug level and does not interrupt the caller. The clears in SyncSelectionState,
        /// SyncTimelineMutationState and the no-event branches of the playhead and playback syncs
        /// only touch the session and do not raise it.
        /// </summary>
        public event EventHandler<string>? PreviewStateChanged;

        /// <summary>
        /// Only the shared preview-state cache and the invalidation service are injected here; the
        /// session controller and the audition service arrive later through Attach.
        /// </summary>
        public SceneDirectorPreviewCoordinator(
            SceneDirectorPreviewCache cache,
            SceneDirectorPreviewInvalidationService invalidationService)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _invalidationService = invalidationService ?? throw new ArgumentNullException(nameof(invalidationService));
        }

        /// <summary>
        /// Must precede the request and sync calls. Recording the current timeline revision here
        /// means the first SyncTimelineMutationState does not mistake the already loaded timeline
        /// for a mutation.
        /// </summary>
        public void Attach(
            SceneDirectorSessionController sessionController,
            SceneDirectorAuditionService auditionService)
        {
            _sessionController = sessionController ?? throw new ArgumentNullException(nameof(sessionController));
            _auditionService = auditionService ?? throw new ArgumentNullException(nameof(auditionService));
            _lastKnownRevision = sessionController.ActiveTimeline?.Revision ?? -1;

            Log.Information(
                "[SCENE_DIRECTOR_PREVIEW_ATTACH] CardId={CardId} Revision={Revision}",
                sessionController.SessionState.ActiveCardId ?? "<none>",
                _lastKnownRevision);
        }

        /// <summary>
        /// Previews a catalog toy on a target before it exists on the timeline. Returns true when
        /// the preview is on screen, including when it already was; returns false on missing
        /// inputs, on cancellation during the warm-up, or when a newer request superseded this one.
        /// </summary>
        public async Task<bool> StartToyAuditionAsync(
            string toyId,
            SceneDirectorTargetBinding targetBinding)
        {
            if (_sessionController?.ActiveTimeline is null || _auditionService is null || targetBinding is null || string.IsNullOrWhiteSpace(toyId))
            {
                return false;
            }

            var session = _sessionController.SessionState;
            var timeline = _sessionController.ActiveTimeline!;
            var audition = session.Audition;
            // If the ROI service returns no normalized binding, a clone of the caller's binding is
            // used, so the caller's object itself is not stored.
            var normalizedTarget = _roiPreviewService.Normalize(targetBinding) ?? targetBinding.Clone();

            // The audition starts before the key is built, so its state is set even when the
            // unchanged-preview check below returns early.
            _auditionService.StartToyAudition(audition, toyId, session.PlayheadSeconds, normalizedTarget);
            // Key layout: invalidation key, base-motion token, quality token, joined by '|'. Event
            // and stack auditions layer their keys the same way, so after a quality or motion
            // change a new key cannot match an entry built under the old tokens.
            var cacheKey = AppendPreviewQualityToken(AppendActiveBaseMotionPreviewToken(_invalidationService.BuildToyAuditionCacheKey(session, timeline, toyId, normalizedTarget)));
            audition.LastCacheKey = cacheKey;

            // Repeated hovers over the same toy and target end here without cancelling or
            // restarting anything.
            if (session.Preview.HasVisiblePreview
                && !session.Preview.IsBusy
                && string.Equals(session.Preview.CacheKey, cacheKey, StringComparison.Ordinal))
            {
                return true;
            }

            var request = BeginPreviewRequest(
                session,
                normalizedTarget,
                cacheKey,
                ResolveToyLabel(toyId),
                toyId);

            // On a hit the stored preview state is reused, but its frames live in the separate
            // frame cache. If that cache no longer yields them, they are rendered again before the
            // entry is published.
            if (_cache.TryGet(cacheKey, out var cached))
            {
                if (!cached.HasRenderedPreview || !TryGetRenderedLocalEffectPreview(cached, out _))
                {
                    // A transient event with a fresh id represents the toy. The preview keeps the
                    // PreviewRenderKey from its first render, so the frame-cache lookup does not
                    // depend on this new id.
                    var cachedTransientEvent = BuildTransientToyPreviewEvent(toyId, normalizedTarget, session.PlayheadSeconds, cached);
                    await TryMaterializeLocalEffectPreviewAsync(session, cachedTransientEvent, cached, request.Token).ConfigureAwait(true);
                }

                if (!CompletePreviewRequest(session, request, cached, $"Preview ready from cache · {cached.PreviewLabel}"))
                {
                    return false;
                }

                LogDebugThrottled(
                    "ToyCacheHit",
                    $"{session.ActiveCardId}|{normalizedTarget.TargetId}|{toyId}",
                    "[SCENE_DIRECTOR_PREVIEW_CACHE_HIT] CardId={CardId} TargetId={TargetId} ToyId={ToyId} Rendered={Rendered} Frames={Frames}",
                    session.ActiveCardId ?? "<none>",
                    normalizedTarget.TargetId,
                    toyId,
                    cached.HasRenderedPreview,
                    cached.RenderedPreviewFrameCount);
                return true;
            }

            try
            {
                // The 72 ms warm-up acts as a debounce: when a newer hover begins during the wait,
                // this token is cancelled and the request ends here before building anything.
                await Task.Delay(PreviewWarmupDelayMs, request.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                LogDebugThrottled(
                    "ToyPreviewCanceled",
                    $"{session.ActiveCardId}|{normalizedTarget.TargetId}|{toyId}",
                    "[SCENE_DIRECTOR_PREVIEW_CANCELED] CardId={CardId} TargetId={TargetId} ToyId={ToyId}",
                    session.ActiveCardId ?? "<none>",
                    normalizedTarget.TargetId,
                    toyId);
                return false;
            }

            var sw = Stopwatch.StartNew();
            // durationMs is 0 here; the stopwatch measures the real time and writes it after
            // materialization.
            var preview = BuildPreviewState(session, normalizedTarget, toyId, cacheKey, durationMs: 0, _loopPreviewService, _roiPreviewService, _ghostPreviewService);
            var transientEvent = BuildTransientToyPreviewEvent(toyId, normalizedTarget, session.PlayheadSeconds, preview);
            await TryMaterializeLocalEffectPreviewAsync(session, transientEvent, preview, request.Token).ConfigureAwait(true);
            sw.Stop();
            preview.ComputeDurationMs = sw.ElapsedMilliseconds;
            // The result is cached even when a newer request has taken over meanwhile, so a later
            // hover on the same toy and target can reuse it. Only the publish step below checks
            // whether the request is current.
            _cache.Store(cacheKey, preview);
            preview.CacheEntryCount = _cache.Count;

            // False means the request was superseded; the session keeps whatever the newer request
            // published.
            if (!CompletePreviewRequest(session, request, preview, $"Preview ready · {preview.PreviewLabel}"))
            {
                return false;
            }

            LogDebugThrottled(
                "ToyPreviewReady",
                $"{session.ActiveCardId}|{normalizedTarget.TargetId}|{toyId}",
                "[SCENE_DIRECTOR_PREVIEW_READY] CardId={CardId} TargetId={TargetId} ToyId={ToyId} DurationMs={DurationMs}",
                session.ActiveCardId ?? "<none>",
                normalizedTarget.TargetId,
                toyId,
                preview.ComputeDurationMs);
            return true;
        }

        /// <summary>
        /// Keeps enabled events ordered by start, then stack order, then id, and auditions only the
        /// first. Example: enabled events at 2.0 s and 1.5 s plus a disabled one give the 1.5 s
        /// event as primary, with a stack count of 2. With no enabled events it returns false
        /// without touching the session.
        /// </summary>
        public Task<bool> StartEventAuditionAsync(IReadOnlyList<SceneDirectorEventBase>? sceneEvents)
        {
            var activeEvents = (sceneEvents ?? Array.Empty<SceneDirectorEventBase>())
                .Where(x => x?.IsEnabled == true)
                .OrderBy(x => x.StartTimeSeconds)
                .ThenBy(x => x.StackOrder)
                .ThenBy(x => x.EventId)
                .ToList();

            if (activeEvents.Count == 0)
            {
                return Task.FromResult(false);
            }

            if (activeEvents.Count == 1)
            {
                return StartEventAuditionAsync(activeEvents[0]);
            }

            var primary = activeEvents[0];

            // These writes change the primary event object itself, so the count, the id list and
            // the stack mode remain on it after the preview ends.
            primary.ProjectionNumericMetadata["sceneDirectorPreviewStackCount"] = activeEvents.Count;
            primary.ProjectionStringMetadata["SceneDirectorPreviewActiveEventIds"] = string.Join(
                ",",
                activeEvents.Select(x => x.EventId.ToString("D")));
            primary.ProjectionStringMetadata["SceneDirectorPreviewStackMode"] = "OverlappingEvents";

            return StartEventAuditionAsync(primary);
        }
        /// <summary>
        /// Previews one timeline event. Unlike the toy path, it records the event on Audition (id,
        /// a copy of the target, the anchor time) and re-checks currency right after the warm-up,
        /// before building and rendering. Returns false when suppressed, when no target resolves,
        /// on cancellation, or when superseded.
        /// </summary>
        public async Task<bool> StartEventAuditionAsync(SceneDirectorEventBase sceneEvent)
        {
            if (_sessionController?.ActiveTimeline is null || _auditionService is null || sceneEvent is null)
            {
                return false;
            }

            // Suppression clears whatever is showing instead of leaving an older preview, stops
            // the audition and raises PreviewStateChanged with the suppression text.
            if (IsAutoBaseMotionEventSuppressedByCurrentMode(sceneEvent))
            {
                var blockedSession = _sessionController.SessionState;
                CancelActivePreview();
                _auditionService?.Stop(blockedSession.Audition);
                blockedSession.Preview.ClearVisiblePreview("Motion is Off. Auto base-motion preview layer suppressed.");
                blockedSession.Touch(countsAsPendingEdit: false);
                NotifyPreviewStateChanged("Motion is Off. Auto base-motion preview layer suppressed.");
                Log.Information(
                    "[SCENE_DIRECTOR_BASE_MOTION_EVENT_PREVIEW_BLOCKED] CardId={CardId} EventId={EventId} Reason=MotionOffSuppressesAutoHookMotionLayer",
                    blockedSession.ActiveCardId ?? "<none>",
                    sceneEvent.EventId);
                return false;
            }

            var session = _sessionController.SessionState;
            var timeline = _sessionController.ActiveTimeline;
            // Transitions and full-frame scene effects resolve to a synthetic full-frame binding.
            // A null result, after ROI normalization, leads to the no-target preview.
            var targetBinding = _roiPreviewService.Normalize(ResolveTarget(sceneEvent));
            if (targetBinding is null)
            {
                ApplyMissingTargetFallback(session, sceneEvent);
                return false;
            }

            var auditionId = ResolveAuditionId(sceneEvent);
            // Events without any audition id still get a preview; only the audition service start
            // is skipped.
            if (!string.IsNullOrWhiteSpace(auditionId))
            {
                _auditionService.StartToyAudition(session.Audition, auditionId, sceneEvent.StartTimeSeconds, targetBinding);
            }
            session.Audition.PreviewEventId = sceneEvent.EventId;
            session.Audition.TargetBinding = targetBinding.Clone();
            session.Audition.AnchorTimeSeconds = sceneEvent.StartTimeSeconds;

            var cacheKey = AppendPreviewQualityToken(AppendActiveBaseMotionPreviewToken(_invalidationService.BuildEventAuditionCacheKey(session, timeline, sceneEvent, targetBinding)));
            session.Audition.LastCacheKey = cacheKey;

            if (session.Preview.HasVisiblePreview
                && !session.Preview.IsBusy
                && session.Audition.PreviewEventId == sceneEvent.EventId
                && string.Equals(session.Preview.CacheKey, cacheKey, StringComparison.Ordinal))
            {
                return true;
            }

            // A non-blank event label wins; otherwise the audition id, or failing that the kind
            // name, goes through the toy label table.
            var label = string.IsNullOrWhiteSpace(sceneEvent.Label)
                ? ResolveToyLabel(auditionId ?? sceneEvent.Kind.ToString())
                : sceneEvent.Label;
            var request = BeginPreviewRequest(
                session,
                targetBinding,
                cacheKey,
                label,
                auditionId,
                previewEventId: sceneEvent.EventId);

            if (_cache.TryGet(cacheKey, out var cached))
            {
                // On a cache hit the transition sources are resolved again, which rewrites
                // PreviewRenderKey from the current source fingerprint, so changed sources lead to
                // a different frame-cache key.
                if (sceneEvent is SceneDirectorTransitionEvent cachedTransition)
                {
                    ApplyTransitionPreviewSourceMetadata(session, cachedTransition, cached);
                    await TryMaterializeTransitionPreviewAsync(session, cachedTransition, cached, request.Token).ConfigureAwait(true);
                }
                else if (sceneEvent is SceneDirectorLocalEffectEvent cachedLocalEffect)
                {
                    await TryMaterializeLocalEffectPreviewAsync(session, cachedLocalEffect, cached, request.Token).ConfigureAwait(true);
                }

                if (!CompletePreviewRequest(session, request, cached, $"Preview ready from cache · {cached.PreviewLabel}"))
                {
                    return false;
                }

                LogDebugThrottled(
                    "EventCacheHit",
                    $"{session.ActiveCardId}|{sceneEvent.EventId}",
                    "[SCENE_DIRECTOR_EVENT_PREVIEW_CACHE_HIT] CardId={CardId} EventId={EventId} Label={Label}",
                    session.ActiveCardId ?? "<none>",
                    sceneEvent.EventId,
                    sceneEvent.Label ?? "<none>");
                return true;
            }

            try
            {
                // The event warm-up is 48 ms, shorter than the 72 ms toy warm-up; a newer request
                // cancels this wait in the same way.
                await Task.Delay(EventPreviewWarmupDelayMs, request.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                LogDebugThrottled(
                    "EventPreviewCanceled",
                    $"{session.ActiveCardId}|{sceneEvent.EventId}",
                    "[SCENE_DIRECTOR_EVENT_PREVIEW_CANCELED] CardId={CardId} EventId={EventId} Label={Label}",
                    session.ActiveCardId ?? "<none>",
                    sceneEvent.EventId,
                    sceneEvent.Label ?? "<none>");
                return false;
            }

            // Also rejects the request when the base-motion token changed during the delay without
            // any call that cancels the token.
            if (!IsPreviewRequestCurrent(request))
            {
                return false;
            }

            var sw = Stopwatch.StartNew();
            var preview = BuildEventPreviewState(session, sceneEvent, targetBinding, cacheKey, 0, _loopPreviewService, _ghostPreviewService);
            // The source metadata step must come first: it sets IsTransitionPreview, and without
            // that flag TryMaterializeTransitionPreviewAsync renders nothing.
            if (sceneEvent is SceneDirectorTransitionEvent transition)
            {
                ApplyTransitionPreviewSourceMetadata(session, transition, preview);
                await TryMaterializeTransitionPreviewAsync(session, transition, preview, request.Token).ConfigureAwait(true);
            }
            else if (sceneEvent is SceneDirectorLocalEffectEvent localEffect)
            {
                await TryMaterializeLocalEffectPreviewAsync(session, localEffect, preview, request.Token).ConfigureAwait(true);
            }

            sw.Stop();
            preview.ComputeDurationMs = sw.ElapsedMilliseconds;
            _cache.Store(cacheKey, preview);
            preview.CacheEntryCount = _cache.Count;

            if (!CompletePreviewRequest(session, request, preview, $"Preview ready · {preview.PreviewLabel}"))
            {
                return false;
            }

            LogDebugThrottled(
                "EventPreviewReady",
                $"{session.ActiveCardId}|{sceneEvent.EventId}",
                "[SCENE_DIRECTOR_EVENT_PREVIEW_READY] CardId={CardId} EventId={EventId} Label={Label} DurationMs={DurationMs}",
                session.ActiveCardId ?? "<none>",
                sceneEvent.EventId,
                sceneEvent.Label ?? "<none>",
                preview.ComputeDurationMs);

            // The completion log depends on the kind. Events that are neither transitions nor
            // local effects, such as behaviors, carry only ghost text and get no rendered frames
            // here.
            if (sceneEvent is SceneDirectorTransitionEvent materializedTransition)
            {
                LogDebugThrottled(
                    "TransitionPreviewMaterialized",
                    $"{session.ActiveCardId}|{materializedTransition.EventId}|{materializedTransition.TransitionEffectId}|{materializedTransition.StartTimeSeconds:0.000}|{materializedTransition.EndTimeSeconds:0.000}",
                    "[SD_TRANSITION_PREVIEW_MATERIALIZED] CardId={CardId} EventId={EventId} Effect={EffectId} Start={Start:F3}s End={End:F3}s Direction={Direction} Label={Label}",
                    session.ActiveCardId ?? "<none>",
                    materializedTransition.EventId,
                    materializedTransition.TransitionEffectId ?? "<none>",
                    materializedTransition.StartTimeSeconds,
                    materializedTransition.EndTimeSeconds,
                    materializedTransition.DirectionalHint ?? materializedTransition.Gesture?.GestureToken ?? "<none>",
                    materializedTransition.Label ?? "<none>");
            }
            else if (sceneEvent is SceneDirectorLocalEffectEvent materializedLocalEffect)
            {
                LogDebugThrottled(
                    "LocalEffectPreviewMaterialized",
                    $"{session.ActiveCardId}|{materializedLocalEffect.EventId}|{preview.RenderedPreviewEffectId ?? materializedLocalEffect.EffectId}|{materializedLocalEffect.StartTimeSeconds:0.000}|{materializedLocalEffect.EndTimeSeconds:0.000}",
                    "[SD_LOCAL_EFFECT_PREVIEW_MATERIALIZED] CardId={CardId} EventId={EventId} Effect={EffectId} Toy={ToyId} Start={Start:F3}s End={End:F3}s Label={Label} Rendered={Rendered} Frames={Frames} Status={Status}",
                    session.ActiveCardId ?? "<none>",
                    materializedLocalEffect.EventId,
                    preview.RenderedPreviewEffectId ?? materializedLocalEffect.EffectId ?? "<none>",
                    materializedLocalEffect.ToyId ?? ResolveAuditionId(sceneEvent) ?? "<none>",
                    materializedLocalEffect.StartTimeSeconds,
                    materializedLocalEffect.EndTimeSeconds,
                    materializedLocalEffect.Label ?? "<none>",
                    preview.HasRenderedPreview,
                    preview.RenderedPreviewFrameCount,
                    preview.RenderedPreviewRenderStatus ?? preview.PreviewSupportHint ?? "<none>");
            }
            else
            {
                LogDebugThrottled(
                    "GhostPreviewReady",
                    $"{session.ActiveCardId}|{sceneEvent.EventId}|{sceneEvent.Kind}|{sceneEvent.StartTimeSeconds:0.000}|{sceneEvent.EndTimeSeconds:0.000}",
                    "[SD_EFFECT_GHOST_PREVIEW_READY] CardId={CardId} EventId={EventId} Kind={Kind} Toy={ToyId} Start={Start:F3}s End={End:F3}s Label={Label}",
                    session.ActiveCardId ?? "<none>",
                    sceneEvent.EventId,
                    sceneEvent.Kind,
                    ResolveAuditionId(sceneEvent) ?? "<none>",
                    sceneEvent.StartTimeSeconds,
                    sceneEvent.EndTimeSeconds,
                    sceneEvent.Label ?? "<none>");
            }
            return true;
        }



        /// <summary>
        /// Cancels the in-flight request before any other check, so pending work stops even when
        /// nothing is attached. The session is cleared, touched and notified only when an audition,
        /// a visible preview or a busy request existed, so a stop with nothing showing raises no
        /// change event.
        /// </summary>
        public void StopAudition(string? reason)
        {
            CancelActivePreview();

            if (_sessionController is null || _auditionService is null)
            {
                return;
            }

            var session = _sessionController.SessionState;
            var hadPreview = session.Audition.IsActive || session.Preview.HasVisiblePreview || session.Preview.IsBusy;
            if (!hadPreview)
            {
                return;
            }

            _auditionService.Stop(session.Audition);
            session.Preview.ClearVisiblePreview(NormalizeReason(reason));
            _sessionController.TouchSession(isDirty: false);
            NotifyPreviewStateChanged(reason);
        }

        /// <summary>
        /// Delegates to SyncTimelineMutationState, which also runs the selection sync.
        /// </summary>
        public void SyncInteractiveState(string? reason)
        {
            SyncTimelineMutationState(reason);
        }

        /// <summary>
        /// Prefers an explicitly selected target, otherwise the target of the selected event. For
        /// transitions and full-frame effects that target is synthetic, with TargetId equal to the
        /// event id, matching the TargetId their previews carry, so reselecting the same event is
        /// not seen as a target change. A selected event that is no longer visible falls to the
        /// discard arm of ResolveTarget and yields null.
        /// </summary>
        private Guid? ResolveSelectionTargetId(SceneDirectorSelectionState selection)
        {
            if (!selection.HasSelection || _sessionController is null)
            {
                return null;
            }

            if (selection.SelectedTargetId is not null)
            {
                return selection.SelectedTargetId;
            }

            if (selection.SelectedEventId is null)
            {
                return null;
            }

            var target = ResolveTarget(_sessionController.FindVisibleEvent(selection.SelectedEventId.Value));
            return target?.TargetId;
        }

        private void NotifyPreviewStateChanged(string? reason)
        {
            try
            {
                PreviewStateChanged?.Invoke(this, NormalizeReason(reason));
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[SCENE_DIRECTOR_PREVIEW_STATE_CHANGED_NOTIFY_FAIL] Reason={Reason}", NormalizeReason(reason));
            }
        }

        /// <summary>
        /// Cancel runs the registered callbacks synchronously, so pending awaits on the old token,
        /// such as warm-up delays, observe the cancellation. A token already copied into a
        /// PreviewRequest still reports IsCancellationRequested after the source is disposed.
        /// Nulling in finally means the next BeginPreviewRequest always creates a fresh source,
        /// even if Cancel threw.
        /// </summary>
        private void CancelActivePreview()
        {
            if (_previewCts is null)
            {
                return;
            }

            try
            {
                _previewCts.Cancel();
                _previewCts.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SCENE_DIRECTOR_PREVIEW_CANCEL_FAILED]");
            }
            finally
            {
                _previewCts = null;
            }
        }

        /// <summary>
        /// Publishes the fallback policy's no-target preview under the fixed per-event key
        /// "event|&lt;id&gt;|no-target". It returns early when that preview is already showing and
        /// idle, so repeated syncs do not rebuild it.
        /// </summary>
        private void ApplyMissingTargetFallback(
            SceneDirectorSessionState session,
            SceneDirectorEventBase sceneEvent)
        {
            var cacheKey = $"event|{sceneEvent.EventId:D}|no-target";
            if (string.Equals(session.Preview.CacheKey, cacheKey, StringComparison.Ordinal)
                && session.Preview.HasVisiblePreview
                && !session.Preview.IsBusy)
            {
                return;
            }

            session.Preview = _fallbackPolicy.BuildNoTarget(
                session,
                cacheKey,
                "Preview waiting because this event has no valid target binding.");
            // Clearing PreviewEventId keeps IsEventPreviewActive false for this event, so the
            // no-target preview never counts as that event's preview.
            session.Audition.PreviewEventId = null;
            session.Touch(countsAsPendingEdit: false);

            LogWarningThrottled(
                "MissingTarget",
                $"{session.ActiveCardId}|{sceneEvent.EventId}",
                "[SCENE_DIRECTOR_EVENT_PREVIEW_NO_TARGET] CardId={CardId} EventId={EventId} Kind={Kind} Label={Label}",
                session.ActiveCardId ?? "<none>",
                sceneEvent.EventId,
                sceneEvent.Kind,
                sceneEvent.Label ?? "<none>");

            if (sceneEvent is SceneDirectorTransitionEvent transition)
            {
                // A transition reaches this point only when ROI normalization rejected its
                // synthetic full-frame target, because ResolveTarget always builds one for
                // transitions.
                Log.Error(
                    "[SD_TRANSITION_PREVIEW_MISSING] CardId={CardId} EventId={EventId} Effect={EffectId} Reason=NoPreviewTarget",
                    session.ActiveCardId ?? "<none>",
                    transition.EventId,
                    transition.TransitionEffectId ?? "<none>");
            }
        }

        /// <summary>
        /// Full-frame local effects and all transitions get a synthetic region covering the whole
        /// frame. Other local effects and behavior events use their own binding, which may be null,
        /// and any other event kind has no target.
        /// </summary>
        private static SceneDirectorTargetBinding? ResolveTarget(SceneDirectorEventBase sceneEvent)
        {
            return sceneEvent switch
            {
                SceneDirectorLocalEffectEvent local => IsTargetlessFullFrameSceneEffect(local)
                    ? BuildFullFramePreviewTarget(local)
                    : local.TargetBinding,
                SceneDirectorBehaviorEvent behavior => behavior.TargetBinding,
                SceneDirectorTransitionEvent transition => BuildTransitionPreviewTarget(transition),
                _ => null
            };
        }

        /// <summary>
        /// Any one of three signals marks a local effect as full-frame: a beat effect or toy id; a
        /// finite numeric flag of at least 0.5 in sceneDirectorFullFrame or sceneDirectorBeatLayer;
        /// or one of the string params, compared trimmed and case-insensitively. Example: a flag of
        /// 0.5 qualifies, 0.49 and NaN do not, and TargetPolicy " nonefullframe " qualifies.
        /// </summary>
        private static bool IsTargetlessFullFrameSceneEffect(SceneDirectorLocalEffectEvent? local)
        {
            if (local is null)
            {
                return false;
            }

            if (SceneDirectorEffectIds.IsSceneDirectorBeat(local.EffectId)
                || SceneDirectorEffectIds.IsSceneDirectorBeat(local.ToyId))
            {
                return true;
            }

            if (local.NumericParams is not null
                && ((local.NumericParams.TryGetValue("sceneDirectorFullFrame", out var fullFrameFlag)
                        && double.IsFinite(fullFrameFlag)
                        && fullFrameFlag >= 0.5)
                    || (local.NumericParams.TryGetValue("sceneDirectorBeatLayer", out var beatLayerFlag)
                        && double.IsFinite(beatLayerFlag)
                        && beatLayerFlag >= 0.5)))
            {
                return true;
            }

            return local.StringParams is not null
                && (TryFullFrameToken(local.StringParams, "TargetPolicy", "NoneFullFrame")
                    || TryFullFrameToken(local.StringParams, "StagePresentation", "FullFrame")
                    || TryFullFrameToken(local.StringParams, "TimelineLane", "Beats")
                    || TryFullFrameToken(local.StringParams, "SceneDirectorLayerMode", "Beat"));
        }

        private static bool TryFullFrameToken(
            Dictionary<string, string> values,
            string key,
            string expected)
        {
            return values.TryGetValue(key, out var value)
                && string.Equals(value?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A region over the unit square from (0,0) to (1,1) with radius 1, keyed by the event id,
        /// so selection comparisons line up with the preview's TargetId.
        /// </summary>
        private static SceneDirectorTargetBinding BuildFullFramePreviewTarget(
            SceneDirectorLocalEffectEvent local)
        {
            return new SceneDirectorTargetBinding
            {
                TargetId = local.EventId,
                Kind = SceneDirectorTargetKind.Region,
                XNorm = 0d,
                YNorm = 0d,
                WidthNorm = 1d,
                HeightNorm = 1d,
                RadiusNorm = 1d,
                Label = string.IsNullOrWhiteSpace(local.Label) ? "Full scene" : local.Label
            };
        }

        /// <summary>
        /// The same full-frame region as the scene-effect target, except that RadiusNorm keeps its
        /// default value.
        /// </summary>
        private static SceneDirectorTargetBinding BuildTransitionPreviewTarget(SceneDirectorTransitionEvent transition)
        {
            return new SceneDirectorTargetBinding
            {
                TargetId = transition.EventId,
                Kind = SceneDirectorTargetKind.Region,
                XNorm = 0d,
                YNorm = 0d,
                WidthNorm = 1d,
                HeightNorm = 1d,
                Label = string.IsNullOrWhiteSpace(transition.Label) ? "Transition preview" : transition.Label
            };
        }

        /// <summary>
        /// The first non-blank value wins, in this order. Local effects: toy id, behavior id,
        /// effect id. Behaviors: behavior id. Transitions: effect id, gesture style token, then the
        /// constant "SceneDirectorTransition". A local effect or behavior with none of these falls
        /// through to the event label, which may be null.
        /// </summary>
        private static string? ResolveAuditionId(SceneDirectorEventBase sceneEvent)
        {
            return sceneEvent switch
            {
                SceneDirectorLocalEffectEvent local when !string.IsNullOrWhiteSpace(local.ToyId) => local.ToyId,
                SceneDirectorLocalEffectEvent local when !string.IsNullOrWhiteSpace(local.BehaviorId) => local.BehaviorId,
                SceneDirectorLocalEffectEvent local when !string.IsNullOrWhiteSpace(local.EffectId) => local.EffectId,
                SceneDirectorBehaviorEvent behavior when !string.IsNullOrWhiteSpace(behavior.BehaviorId) => behavior.BehaviorId,
                SceneDirectorTransitionEvent transition when !string.IsNullOrWhiteSpace(transition.TransitionEffectId) => transition.TransitionEffectId,
                SceneDirectorTransitionEvent transition when !string.IsNullOrWhiteSpace(transition.Gesture?.StyleToken) => transition.Gesture.StyleToken,
                SceneDirectorTransitionEvent => "SceneDirectorTransition",
                _ => sceneEvent.Label
            };
        }

        /// <summary>
        /// Toy preview state: label and accent come from the toy tables, the loop service supplies
        /// the window without an event, and the direction and spread hints follow the normalized
        /// target's kind. The initial "Preview ready" StatusText is overwritten by the ghost
        /// service's text before returning.
        /// </summary>
        private static SceneDirectorPreviewState BuildPreviewState(
            SceneDirectorSessionState session,
            SceneDirectorTargetBinding target,
            string toyId,
            string cacheKey,
            long durationMs,
            SceneDirectorLoopPreviewService loopPreviewService,
            SceneDirectorRoiPreviewService roiPreviewService,
            SceneDirectorGhostPreviewService ghostPreviewService)
        {
            var accentHex = ResolveAccentHex(toyId);
            var label = ResolveToyLabel(toyId);
            var normalizedTarget = roiPreviewService.Normalize(target) ?? target;
            var range = loopPreviewService.ResolveLoopRange(session, sceneEvent: null, target: normalizedTarget);

            var preview = new SceneDirectorPreviewState
            {
                IsBusy = false,
                HasVisiblePreview = true,
                IsCacheHit = false,
                CardId = session.ActiveCardId,
                TargetId = target.TargetId,
                CacheKey = cacheKey,
                InvalidationReason = null,
                StatusText = $"Preview ready · {label}",
                PreviewToyId = toyId,
                PreviewLabel = label,
                AccentHex = accentHex,
                PreviewDirectionHint = ResolveTargetDirectionHint(normalizedTarget),
                PreviewSpreadHint = ResolveTargetSpreadHint(normalizedTarget),
                PreviewTimingHint = $"audition {range.PreviewStartTimeSeconds:0.00}s → {range.PreviewEndTimeSeconds:0.00}s",
                PreviewSupportHint = "hover only",
                PreviewCommitHint = "Click apply to commit this idea.",
                PreviewQuality = SceneDirectorPreviewQualityHint.Exact,
                PreviewTargetBinding = target.Clone(),
                PreviewStartTimeSeconds = range.PreviewStartTimeSeconds,
                PreviewEndTimeSeconds = range.PreviewEndTimeSeconds,
                ComputeDurationMs = durationMs,
                LastCompletedUtc = DateTime.UtcNow
            };

            preview.StatusText = ghostPreviewService.BuildGhostText(preview);
            return preview;
        }

        /// <summary>
        /// Event preview state: the id used for label and accent falls back from the audition id to
        /// the event label to the kind name. Full-frame scene effects then get fixed full-frame
        /// hints and their effect id. PreviewQuality starts as Exact; materialization may replace
        /// it.
        /// </summary>
        private static SceneDirectorPreviewState BuildEventPreviewState(
            SceneDirectorSessionState session,
            SceneDirectorEventBase sceneEvent,
            SceneDirectorTargetBinding target,
            string cacheKey,
            long durationMs,
            SceneDirectorLoopPreviewService loopPreviewService,
            SceneDirectorGhostPreviewService ghostPreviewService)
        {
            var toyId = ResolveAuditionId(sceneEvent) ?? sceneEvent.Label ?? sceneEvent.Kind.ToString();
            var accentHex = ResolveAccentHex(toyId);
            var label = string.IsNullOrWhiteSpace(sceneEvent.Label)
                ? ResolveToyLabel(toyId)
                : sceneEvent.Label;
            var range = loopPreviewService.ResolveLoopRange(session, sceneEvent, target);

            var preview = new SceneDirectorPreviewState
            {
                IsBusy = false,
                HasVisiblePreview = true,
                IsCacheHit = false,
                CardId = session.ActiveCardId,
                TargetId = target.TargetId,
                CacheKey = cacheKey,
                InvalidationReason = null,
                StatusText = $"Preview ready · {label}",
                PreviewToyId = toyId,
                PreviewLabel = label,
                AccentHex = accentHex,
                PreviewDirectionHint = ResolveEventDirectionHint(sceneEvent),
                PreviewSpreadHint = ResolveEventSpreadHint(sceneEvent),
                PreviewTimingHint = ResolveEventTimingHint(sceneEvent, range.PreviewStartTimeSeconds, range.PreviewEndTimeSeconds),
                PreviewSupportHint = ResolveEventSupportHint(sceneEvent),
                PreviewCommitHint = ResolveEventCommitHint(sceneEvent),
                PreviewQuality = SceneDirectorPreviewQualityHint.Exact,
                PreviewTargetBinding = target.Clone(),
                PreviewStartTimeSeconds = range.PreviewStartTimeSeconds,
                PreviewEndTimeSeconds = range.PreviewEndTimeSeconds,
                ComputeDurationMs = durationMs,
                LastCompletedUtc = DateTime.UtcNow
            };

            if (sceneEvent is SceneDirectorLocalEffectEvent sceneEffect && IsTargetlessFullFrameSceneEffect(sceneEffect))
            {
                preview.PreviewSupportHint = "Full-screen scene effect";
                preview.PreviewCommitHint = "Resize this scene effect in the timeline.";
                preview.PreviewSpreadHint = "full frame";
                preview.PreviewDirectionHint = "affects the whole video frame";
                preview.PreviewEffectId = sceneEffect.EffectId;
            }

            preview.StatusText = ghostPreviewService.BuildGhostText(preview);
            return preview;
        }

        /// <summary>
        /// Any kind outside the three listed gets a generic phrase; ResolveTargetSpreadHint below
        /// uses the same three-way split.
        /// </summary>
        private static string ResolveTargetDirectionHint(SceneDirectorTargetBinding target)
        {
            return target.Kind switch
            {
                SceneDirectorTargetKind.SinglePoint => "centered around a single hit point",
                SceneDirectorTargetKind.Radial => "pushes outward in a radial read",
                SceneDirectorTargetKind.Region => "frames a bounded region",
                _ => "stays anchored to the selected area"
            };
        }

        private static string ResolveTargetSpreadHint(SceneDirectorTargetBinding target)
        {
            return target.Kind switch
            {
                SceneDirectorTargetKind.SinglePoint => "tight falloff",
                SceneDirectorTargetKind.Radial => "medium spread",
                SceneDirectorTargetKind.Region => "framed zone",
                _ => "controlled spread"
            };
        }

        /// <summary>
        /// Transition: its directional hint, else its gesture token, else a default. Local effect:
        /// an explicit MutationDirectionHint param, else DirectionBias thresholds, with a missing
        /// bias counting as 0. Behavior: the MutationDirectionHint note token. Any other kind
        /// reaches the behavior lookup with a null cast and gets the default.
        /// </summary>
        private static string ResolveEventDirectionHint(SceneDirectorEventBase sceneEvent)
        {
            if (sceneEvent is SceneDirectorTransitionEvent transition)
            {
                if (!string.IsNullOrWhiteSpace(transition.DirectionalHint))
                {
                    return transition.DirectionalHint!;
                }

                return transition.Gesture?.GestureToken ?? "boundary transition";
            }

            if (sceneEvent is SceneDirectorLocalEffectEvent local)
            {
                if (local.StringParams.TryGetValue("MutationDirectionHint", out var localDirectionHint)
                    && !string.IsNullOrWhiteSpace(localDirectionHint))
                {
                    return localDirectionHint;
                }

                var localDirectionBias = local.NumericParams.TryGetValue("DirectionBias", out var localDirectionBiasValue)
                    ? localDirectionBiasValue
                    : 0d;
                // The thresholds are asymmetric: above 0.08 pushes outward and below -0.04 holds
                // tighter, so both 0.05 and -0.03 read as balanced.
                return localDirectionBias > 0.08d
                    ? "pushes outward"
                    : localDirectionBias < -0.04d
                        ? "holds tighter around the source"
                        : "stays balanced around the source";
            }

            var behavior = sceneEvent as SceneDirectorBehaviorEvent;
            return TryReadNoteToken(behavior?.Notes, "MutationDirectionHint") ?? "behavior-led focus";
        }

        /// <summary>
        /// Mirrors the direction lookup: transitions use the gesture style token, local effects an
        /// explicit hint or the Spread value, and everything else the behavior note token or a
        /// default.
        /// </summary>
        private static string ResolveEventSpreadHint(SceneDirectorEventBase sceneEvent)
        {
            if (sceneEvent is SceneDirectorTransitionEvent transition)
            {
                return !string.IsNullOrWhiteSpace(transition.Gesture?.StyleToken)
                    ? transition.Gesture!.StyleToken!
                    : "boundary overlay";
            }

            if (sceneEvent is SceneDirectorLocalEffectEvent local)
            {
                if (local.StringParams.TryGetValue("MutationSpreadHint", out var localSpreadHint)
                    && !string.IsNullOrWhiteSpace(localSpreadHint))
                {
                    return localSpreadHint;
                }

                // A missing Spread counts as 0.30, which reads as tight; 0.40 up to just below
                // 0.60 is medium, and 0.60 or more is wide.
                var localSpread = local.NumericParams.TryGetValue("Spread", out var localSpreadValue)
                    ? localSpreadValue
                    : 0.30d;
                return localSpread switch
                {
                    >= 0.60d => "wide spread",
                    >= 0.40d => "medium spread",
                    _ => "tight falloff"
                };
            }

            var behavior = sceneEvent as SceneDirectorBehaviorEvent;
            return TryReadNoteToken(behavior?.Notes, "MutationSpreadHint") ?? "expanded group read";
        }

        /// <summary>
        /// Example: a transition over 1.2–2.5 s with snap label "X" reads "1.20s → 2.50s · snapped
        /// to X"; without the label it ends with the image-boundary text. No format provider is
        /// given, so the decimal separator follows the current culture.
        /// </summary>
        private static string ResolveEventTimingHint(SceneDirectorEventBase sceneEvent, double start, double end)
        {
            if (sceneEvent is SceneDirectorTransitionEvent transition)
            {
                if (transition.ProjectionStringMetadata.TryGetValue("TransitionBoundarySnapTarget", out var snapLabel)
                    && !string.IsNullOrWhiteSpace(snapLabel))
                {
                    return $"{start:0.00}s → {end:0.00}s · snapped to {snapLabel}";
                }

                return $"{start:0.00}s → {end:0.00}s · snaps to image boundary";
            }

            if (sceneEvent is SceneDirectorLocalEffectEvent local
                && local.StringParams.TryGetValue("MutationTimingHint", out var timingHint)
                && !string.IsNullOrWhiteSpace(timingHint))
            {
                return $"{start:0.00}s → {end:0.00}s · {timingHint}";
            }

            return $"{start:0.00}s → {end:0.00}s";
        }

        /// <summary>
        /// Order matters: transitions are always full-frame. For local effects, SupportClusterKind
        /// beats MutationProfile, which beats a behavior id, and "Echo" in any case is the only
        /// cluster kind not reported as chain-aware. A local effect with none of these skips the
        /// behavior check and gets the direct-event text.
        /// </summary>
        private static string ResolveEventSupportHint(SceneDirectorEventBase sceneEvent)
        {
            if (sceneEvent is SceneDirectorTransitionEvent)
            {
                return "full-frame transition preview";
            }

            if (sceneEvent is SceneDirectorLocalEffectEvent local)
            {
                if (local.StringParams.TryGetValue("SupportClusterKind", out var clusterKind) && !string.IsNullOrWhiteSpace(clusterKind))
                {
                    return string.Equals(clusterKind, "Echo", StringComparison.OrdinalIgnoreCase)
                        ? "echo-aware support"
                        : "chain-aware support";
                }

                if (local.StringParams.TryGetValue("MutationProfile", out var variationProfile) && !string.IsNullOrWhiteSpace(variationProfile))
                {
                    return $"variant {variationProfile}";
                }

                if (!string.IsNullOrWhiteSpace(local.BehaviorId))
                {
                    return "behavior member";
                }
            }

            if (sceneEvent is SceneDirectorBehaviorEvent)
            {
                return "behavior shell";
            }

            return "direct event preview";
        }

        /// <summary>
        /// Local effects prefer MutationCommitHint, then the PreviewOnly commit mode. Everything
        /// else, including local effects with neither param, ends at the behavior note lookup,
        /// which has nothing to read for non-behavior events and so yields the default preview-only
        /// text.
        /// </summary>
        private static string ResolveEventCommitHint(SceneDirectorEventBase sceneEvent)
        {
            if (sceneEvent is SceneDirectorTransitionEvent)
            {
                return "Apply to snap this transition to the nearest image change.";
            }

            if (sceneEvent is SceneDirectorLocalEffectEvent local)
            {
                if (local.StringParams.TryGetValue("MutationCommitHint", out var commitHint) && !string.IsNullOrWhiteSpace(commitHint))
                {
                    return commitHint;
                }

                if (local.StringParams.TryGetValue("MutationCommitMode", out var commitMode)
                    && string.Equals(commitMode, "PreviewOnly", StringComparison.OrdinalIgnoreCase))
                {
                    return "Preview only. Use duplicate or replace to commit.";
                }
            }

            var behavior = sceneEvent as SceneDirectorBehaviorEvent;
            return TryReadNoteToken(behavior?.Notes, "MutationCommitHint") ?? "Preview only. Use duplicate or replace to commit.";
        }

        /// <summary>
        /// Parses "key=value" pairs separated by ';' and matches the key case-insensitively. The
        /// first matching pair wins, and a blank value yields null so callers use their default.
        /// Example: notes "MutationSpreadHint= wide ; x=1" with key MutationSpreadHint give "wide".
        /// </summary>
        private static string? TryReadNoteToken(string? notes, string key)
        {
            if (string.IsNullOrWhiteSpace(notes) || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            foreach (var token in notes.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = token.Trim();
                if (!trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var value = trimmed[(key.Length + 1)..].Trim();
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }

            return null;
        }

        /// <summary>
        /// Unknown ids, including null, pass through unchanged. Labels are not always derived from
        /// the id, as the PowerSurge entry shows.
        /// </summary>
        private static string ResolveToyLabel(string? toyId)
        {
            return toyId switch
            {
                "UnstableLight" => "Unstable Light",
                "PowerSurge" => "Arc Trace",
                "OminousPulse" => "Ominous Pulse",
                "DustBurst" => "Dust Burst",
                "RevealPulse" => "Reveal Pulse",
                "AttentionSweep" => "Attention Sweep",
                "SceneDirectorTransition" => "Transition",
                _ => toyId!
            };
        }

        /// <summary>
        /// Unknown or null ids get the same accent as UnstableLight; BeginPreviewRequest uses that
        /// same value as the default for its interim preview.
        /// </summary>
        private static string ResolveAccentHex(string? toyId)
        {
            return toyId switch
            {
                "UnstableLight" => "#47DEFF",
                "PowerSurge" => "#FFCB63",
                "OminousPulse" => "#A76BFF",
                "DustBurst" => "#86E8C1",
                "RevealPulse" => "#FF726A",
                "AttentionSweep" => "#FFD37A",
                "SceneDirectorTransition" => "#FFCB63",
                _ => "#47DEFF"
            };
        }

        /// <summary>
        /// True only for the event bound on Audition, and only while its preview is visible and not
        /// busy; false when nothing is attached.
        /// </summary>
        public bool IsEventPreviewActive(Guid eventId)
        {
            return _sessionController?.SessionState.Audition.PreviewEventId == eventId
                && _sessionController.SessionState.Preview.HasVisiblePreview
                && !_sessionController.SessionState.Preview.IsBusy;
        }

        /// <summary>
        /// Runs only while playing or holding. Returns true when it cleared a preview or when the
        /// started audition succeeded, and false when nothing changed or the audition failed. The
        /// first event at the playhead decides suppression and whether the current preview can
        /// stay, while all events at the playhead are passed on for stacking.
        /// </summary>
        public async Task<bool> SyncPlaybackPreviewAsync(string reason)
        {
            if (_sessionController is null)
            {
                return false;
            }

            var session = _sessionController.SessionState;
            if (session.PlaybackState != SceneDirectorPlaybackState.Playing
                && session.PlaybackState != SceneDirectorPlaybackState.Holding)
            {
                return false;
            }

            var previewEvents = _sessionController.FindPreviewEventsAtPlayhead();
            var activeEvent = previewEvents.FirstOrDefault();
            // A suppressed event is handled like a swap: cancel, stop the audition, and clear. It
            // returns true only when something was showing, busy or bound to that event.
            if (activeEvent is not null && IsAutoBaseMotionEventSuppressedByCurrentMode(activeEvent))
            {
                CancelActivePreview();
                _auditionService?.Stop(session.Audition);
                if (session.Preview.HasVisiblePreview || session.Preview.IsBusy || session.Audition.PreviewEventId == activeEvent.EventId)
                {
                    session.Preview.ClearVisiblePreview($"Playback preview cleared because Motion is Off ({NormalizeReason(reason)}).");
                    session.Touch(countsAsPendingEdit: false);
                    NotifyPreviewStateChanged(reason);
                    return true;
                }

                return false;
            }

            if (activeEvent is null)
            {
                // With nothing at the playhead only an idle visible preview is cleared; a busy
                // request is left to finish.
                if (session.Preview.HasVisiblePreview && !session.Preview.IsBusy)
                {
                    session.Preview.ClearVisiblePreview($"Playback preview cleared ({NormalizeReason(reason)}).");
                    _auditionService?.Stop(session.Audition);
                    session.Touch(countsAsPendingEdit: false);
                    return true;
                }

                return false;
            }

            // A ±0.02 s tolerance keeps frame-by-frame playhead updates from restarting the same
            // preview. Example: with a 3.00–4.50 s window, a playhead at 4.51 s keeps it, while
            // 4.53 s restarts the audition.
            if (IsEventPreviewActive(activeEvent.EventId)
                && session.Preview.PreviewStartTimeSeconds - 0.02 <= session.PlayheadSeconds
                && session.Preview.PreviewEndTimeSeconds + 0.02 >= session.PlayheadSeconds)
            {
                return false;
            }

            return await StartEventAuditionAsync(previewEvents).ConfigureAwait(true);
        }

        /// <summary>
        /// Starts a new request: snapshots the current preview, cancels the previous request,
        /// creates a fresh token source, takes the next version and publishes a busy preview. The
        /// snapshot is taken before cancelling and is a clone, so the busy state is set on a copy
        /// rather than on the previous preview object.
        /// </summary>
        private PreviewRequest BeginPreviewRequest(
            SceneDirectorSessionState session,
            SceneDirectorTargetBinding targetBinding,
            string cacheKey,
            string label,
            string? previewToyId,
            Guid? previewEventId = null)
        {
            var preservedBasePreview = session.Preview?.Clone() ?? new SceneDirectorPreviewState();
            // The last good preview stays visible while the new one is prepared only if it is
            // visible, has a target binding and was built under the current base-motion token;
            // after a motion swap it is discarded.
            var hasActiveBasePreview = preservedBasePreview.HasVisiblePreview
                && preservedBasePreview.PreviewTargetBinding is not null
                && PreviewCacheKeyMatchesActiveBaseMotionToken(preservedBasePreview.CacheKey);

            CancelActivePreview();
            _previewCts = new CancellationTokenSource();
            var version = Interlocked.Increment(ref _previewRequestVersion);

            // Set before publishing, so IsEventPreviewActive and the short-circuit checks already
            // see the new event while it is busy. Toy auditions pass null.
            session.Audition.PreviewEventId = previewEventId;

            // The interim window runs from 0.2 s before the playhead to 1.1 s after it, floored at
            // 0. Example: a playhead at 0.1 s gives 0.0–1.2 s, and 5.0 s gives 4.8–6.1 s.
            var preview = hasActiveBasePreview
                ? preservedBasePreview
                : new SceneDirectorPreviewState
                {
                    HasVisiblePreview = false,
                    CardId = session.ActiveCardId,
                    TargetId = targetBinding.TargetId,
                    PreviewToyId = previewToyId,
                    PreviewLabel = label,
                    AccentHex = preservedBasePreview.AccentHex ?? "#47DEFF",
                    PreviewQuality = session.ActivePreviewQuality,
                    PreviewTargetBinding = targetBinding.Clone(),
                    PreviewStartTimeSeconds = Math.Max(0, session.PlayheadSeconds - 0.20d),
                    PreviewEndTimeSeconds = Math.Max(0.2, session.PlayheadSeconds + 1.10d)
                };

            preview.IsBusy = true;
            preview.IsCacheHit = false;
            preview.CardId = session.ActiveCardId;
            preview.CacheKey = cacheKey;
            preview.StatusText = hasActiveBasePreview
                ? $"Preparing preview · {label} · keeping last good preview visible"
                : $"Preparing preview · {label}";
            preview.InvalidationReason = null;
            preview.ComputeDurationMs = 0;
            preview.CacheEntryCount = _cache.Count;
            session.Preview = preview;
            session.Touch(countsAsPendingEdit: false);

            // The token is copied into the request, so currency checks can still read it after
            // CancelActivePreview disposes the source.
            return new PreviewRequest(version, _previewCts.Token, cacheKey);
        }

        /// <summary>
        /// Publishes only a current request; otherwise it leaves the session untouched and returns
        /// false. The published object becomes session.Preview directly, whether it is a fresh
        /// state or one returned by the cache.
        /// </summary>
        private bool CompletePreviewRequest(
            SceneDirectorSessionState session,
            PreviewRequest request,
            SceneDirectorPreviewState preview,
            string statusText)
        {
            if (!IsPreviewRequestCurrent(request))
            {
                return false;
            }

            preview.IsBusy = false;
            preview.HasVisiblePreview = true;
            preview.StatusText = statusText;
            preview.CacheEntryCount = _cache.Count;
            preview.LastCompletedUtc = DateTime.UtcNow;
            session.Preview = preview;
            session.Touch(countsAsPendingEdit: false);
            NotifyPreviewStateChanged(statusText);
            return true;
        }

        /// <summary>
        /// Three conditions: the token is not cancelled, the version is still the newest, and the
        /// key still contains the active base-motion token. The last one catches a motion file
        /// change that came without any cancelling call.
        /// </summary>
        private bool IsPreviewRequestCurrent(PreviewRequest request)
        {
            return !request.Token.IsCancellationRequested
                && request.Version == Interlocked.Read(ref _previewRequestVersion)
                && PreviewCacheKeyMatchesActiveBaseMotionToken(request.CacheKey);
        }

        /// <summary>
        /// The returned task is discarded; the async wrapper catches and logs every exception, so
        /// the discarded task does not fault unobserved.
        /// </summary>
        private void StartEventPreviewWithoutBlocking(SceneDirectorEventBase sceneEvent, string reason)
        {
            _ = StartEventPreviewWithoutBlockingAsync(new[] { sceneEvent }, reason);
        }

        private void StartEventPreviewWithoutBlocking(IReadOnlyList<SceneDirectorEventBase> sceneEvents, string reason)
        {
            _ = StartEventPreviewWithoutBlockingAsync(sceneEvents, reason);
        }

        /// <summary>
        /// Drops nulls, then calls the list overload of StartEventAuditionAsync, which also drops
        /// disabled events. A false result is ignored. Failures are logged with throttling per
        /// card, event and reason, and the exception itself goes to the debug log.
        /// </summary>
        private async Task StartEventPreviewWithoutBlockingAsync(IReadOnlyList<SceneDirectorEventBase> sceneEvents, string reason)
        {
            var activeEvents = (sceneEvents ?? Array.Empty<SceneDirectorEventBase>())
                .Where(x => x is not null)
                .ToList();
            if (activeEvents.Count == 0)
            {
                return;
            }

            var primary = activeEvents[0];
            try
            {
                await StartEventAuditionAsync(activeEvents).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                LogDebugThrottled(
                    "EventPreviewBackgroundCanceled",
                    $"{_sessionController?.SessionState.ActiveCardId}|{primary.EventId}|{NormalizeReason(reason)}",
                    "[SCENE_DIRECTOR_EVENT_PREVIEW_BACKGROUND_CANCELED] CardId={CardId} EventId={EventId} Reason={Reason}",
                    _sessionController?.SessionState.ActiveCardId ?? "<none>",
                    primary.EventId,
                    NormalizeReason(reason));
            }
            catch (Exception ex)
            {
                LogWarningThrottled(
                    "EventPreviewBackgroundFailed",
                    $"{_sessionController?.SessionState.ActiveCardId}|{primary.EventId}|{NormalizeReason(reason)}",
                    "[SCENE_DIRECTOR_EVENT_PREVIEW_BACKGROUND_FAILED] CardId={CardId} EventId={EventId} Reason={Reason} Fix=Check preview target binding and event parameters.",
                    _sessionController?.SessionState.ActiveCardId ?? "<none>",
                    primary.EventId,
                    NormalizeReason(reason));
                Log.Debug(ex, "[SCENE_DIRECTOR_EVENT_PREVIEW_BACKGROUND_EXCEPTION] EventId={EventId}", primary.EventId);
            }
        }

        /// <summary>
        /// Renders real frames for a local effect and records the outcome on the preview. It stamps
        /// kind, quality and effect ids, computes the render key once, requires an active story,
        /// reuses frames from the local frame cache, and otherwise renders, stores and applies
        /// metadata. Returns true only when frames are available; failures leave HasRenderedPreview
        /// false with a status text.
        /// </summary>
        private async Task<bool> TryMaterializeLocalEffectPreviewAsync(
            SceneDirectorSessionState? session,
            SceneDirectorLocalEffectEvent? localEffect,
            SceneDirectorPreviewState? preview,
            CancellationToken cancellationToken)
        {
            if (session is null || localEffect is null || preview is null)
            {
                return false;
            }

            var story = _sessionController?.ActiveStoryData;
            var effectId = SceneDirectorLocalEffectPreviewRenderer.ResolveEffectId(localEffect);
            preview.IsTransitionPreview = false;
            // Quality is stamped before the render key is built, because the key embeds the
            // quality token resolved from PreviewQuality.
            preview.PreviewQuality = ActiveQualityProfile.QualityHint;
            preview.PreviewEffectId = effectId;
            preview.RenderedPreviewKind = "LocalEffect";
            preview.RenderedPreviewEffectId = effectId;

            // The key is computed only when absent, so a cached preview keeps the key of its first
            // render. That lets it find its frames again even though toy auditions use a new
            // transient event id each time.
            if (string.IsNullOrWhiteSpace(preview.PreviewRenderKey))
            {
                preview.PreviewRenderKey = BuildLocalEffectPreviewRenderKey(preview, localEffect, effectId);
            }

            var renderKey = preview.PreviewRenderKey ?? preview.CacheKey;

            if (string.IsNullOrWhiteSpace(renderKey))
            {
                preview.HasRenderedPreview = false;
                preview.RenderedPreviewFrameCount = 0;
                preview.RenderedPreviewRenderStatus = "Local effect preview render key is missing.";
                Log.Warning(
                    "[SD_LOCAL_EFFECT_PREVIEW_RENDER_KEY_MISSING] CardId={CardId} EventId={EventId} Effect={EffectId} CacheKey={CacheKey}",
                    session.ActiveCardId ?? "<none>",
                    localEffect.EventId,
                    effectId,
                    preview.CacheKey ?? "<none>");
                return false;
            }

            if (story is null)
            {
                preview.HasRenderedPreview = false;
                preview.RenderedPreviewFrameCount = 0;
                preview.RenderedPreviewRenderStatus = "Local effect preview waiting because ActiveStoryData is missing.";
                preview.PreviewSupportHint = preview.RenderedPreviewRenderStatus;
                Log.Warning(
                    "[SD_LOCAL_EFFECT_PREVIEW_RENDER_STORY_MISSING] CardId={CardId} EventId={EventId} Effect={EffectId} RenderKey={RenderKey}",
                    session.ActiveCardId ?? "<none>",
                    localEffect.EventId,
                    effectId,
                    renderKey);
                return false;
            }

            var repeatedRenderRequestInterval = TimeSpan.FromSeconds(10);
            var repeatedRenderRequestSignature = $"{session.ActiveCardId}|{localEffect.EventId:D}|{effectId}";
            // The log gate limits this debug line to once per card, event and effect every 10 s
            // and reports how many lines it held back.
            if (SceneDirectorLogGate.ShouldLog("SD_LOCAL_EFFECT_PREVIEW_RENDER_REQUEST", repeatedRenderRequestSignature, repeatedRenderRequestInterval, out var suppressedRepeatedRenderRequests))
            {
                SceneDirectorLogGate.WriteSuppressedSummary(Log, "SD_LOCAL_EFFECT_PREVIEW_RENDER_REQUEST", repeatedRenderRequestSignature, suppressedRepeatedRenderRequests, repeatedRenderRequestInterval);
                Log.Debug(
                    "[SD_LOCAL_EFFECT_PREVIEW_RENDER_REQUEST] CardId={CardId} EventId={EventId} Effect={EffectId} Toy={ToyId} CacheEntries={CacheEntries}",
                    session.ActiveCardId ?? "<none>",
                    localEffect.EventId,
                    effectId,
                    localEffect.ToyId ?? "<none>",
                    _localEffectFrameCache.Count);
            }

            if (_localEffectFrameCache.TryGet(renderKey, out var cachedRenderedPreview) && cachedRenderedPreview is not null)
            {
                ApplyRenderedLocalEffectPreviewMetadata(preview, cachedRenderedPreview, fromCache: true);
                return true;
            }

            var qualityProfile = ActiveQualityProfile;
            var renderResult = await _localEffectPreviewRenderer.RenderAsync(
                story,
                localEffect,
                preview,
                qualityProfile,
                cancellationToken).ConfigureAwait(true);

            if (!renderResult.Success || renderResult.RenderedPreview is null)
            {
                preview.HasRenderedPreview = false;
                preview.RenderedPreviewKind = "LocalEffect";
                preview.RenderedPreviewEffectId = effectId;
                preview.RenderedPreviewFrameCount = 0;
                preview.RenderedPreviewWidth = 0;
                preview.RenderedPreviewHeight = 0;
                preview.RenderedPreviewFrameRate = 0;
                preview.RenderedPreviewRenderStatus = renderResult.Status;
                preview.PreviewSupportHint = string.IsNullOrWhiteSpace(renderResult.Status)
                    ? "real local effect preview pending"
                    : "real local effect preview pending · " + renderResult.Status!;

                // A cancelled render is a normal handoff to a newer request and is logged at debug
                // level; any other failure becomes a detailed warning.
                if (SceneDirectorLogGate.IsCancellationStatus(renderResult.Status))
                {
                    var handoffInterval = TimeSpan.FromSeconds(8);
                    var handoffSignature = $"{session.ActiveCardId}|{localEffect.EventId:D}|{effectId}";
                    if (SceneDirectorLogGate.ShouldLog("SD_LOCAL_EFFECT_PREVIEW_RENDER_CANCELED_HANDOFF", handoffSignature, handoffInterval, out var suppressedHandoffs))
                    {
                        SceneDirectorLogGate.WriteSuppressedSummary(Log, "SD_LOCAL_EFFECT_PREVIEW_RENDER_CANCELED_HANDOFF", handoffSignature, suppressedHandoffs, handoffInterval);
                        Log.Debug(
                            "[SD_LOCAL_EFFECT_PREVIEW_RENDER_CANCELED_HANDOFF] CardId={CardId} EventId={EventId} Effect={EffectId} Toy={ToyId} Reason={Reason}",
                            session.ActiveCardId ?? "<none>",
                            localEffect.EventId,
                            effectId,
                            localEffect.ToyId ?? "<none>",
                            renderResult.Status ?? "<none>");
                    }
                    return false;
                }

                Log.Warning(
                    "[SD_LOCAL_EFFECT_PREVIEW_RENDER_FAILED_DETAILED] CardId={CardId} EventId={EventId} Effect={EffectId} Toy={ToyId} RenderKey={RenderKey} Reason={Reason} NextStep={NextStep}",
                    session.ActiveCardId ?? "<none>",
                    localEffect.EventId,
                    effectId,
                    localEffect.ToyId ?? "<none>",
                    SceneDirectorLogGate.NormalizeKey(renderKey, 180),
                    renderResult.Status ?? "<none>",
                    "Check local effect source resolution, effect registration, shader availability and GPU fallback logs.");
                return false;
            }

            // Frames are stored under the render key before the metadata is applied, so
            // TryGetRenderedLocalEffectPreview finds them through the key kept on the preview.
            _localEffectFrameCache.Store(renderKey, renderResult.RenderedPreview);
            ApplyRenderedLocalEffectPreviewMetadata(preview, renderResult.RenderedPreview, fromCache: false);

            var renderStoredLogInterval = TimeSpan.FromSeconds(15);
            var renderStoredSignature = $"{session.ActiveCardId}|{localEffect.EventId:D}|{effectId}|{renderResult.RenderedPreview.FrameCount}";
            if (SceneDirectorLogGate.ShouldLog("SD_LOCAL_EFFECT_PREVIEW_RENDER_STORED", renderStoredSignature, renderStoredLogInterval, out var suppressedRenderStoredLogs))
            {
                SceneDirectorLogGate.WriteSuppressedSummary(Log, "SD_LOCAL_EFFECT_PREVIEW_RENDER_STORED", renderStoredSignature, suppressedRenderStoredLogs, renderStoredLogInterval);
                Log.Debug(
                    "[SD_LOCAL_EFFECT_PREVIEW_RENDER_STORED] CardId={CardId} EventId={EventId} Effect={EffectId} Frames={Frames} Size={Width}x{Height} Fps={Fps:F1} CacheEntries={CacheEntries}",
                    session.ActiveCardId ?? "<none>",
                    localEffect.EventId,
                    effectId,
                    renderResult.RenderedPreview.FrameCount,
                    renderResult.RenderedPreview.Width,
                    renderResult.RenderedPreview.Height,
                    renderResult.RenderedPreview.FrameRate,
                    _localEffectFrameCache.Count);
            }
            return true;
        }

        /// <summary>
        /// Requires the rendered flag and the LocalEffect kind. Even then it returns false when the
        /// frame cache has no entry for the preview's render key, or for its cache key when no
        /// render key is set.
        /// </summary>
        public bool TryGetRenderedLocalEffectPreview(
            SceneDirectorPreviewState? preview,
            out SceneDirectorRenderedLocalEffectPreview? renderedPreview)
        {
            renderedPreview = null;

            if (preview is null || !preview.HasRenderedPreview)
            {
                return false;
            }

            if (!string.Equals(preview.RenderedPreviewKind, "LocalEffect", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var renderKey = preview.PreviewRenderKey ?? preview.CacheKey;
            return _localEffectFrameCache.TryGet(renderKey, out renderedPreview) && renderedPreview is not null;
        }

        /// <summary>
        /// Both callers pass non-null arguments, hence the null-forgiving operators. Copies the
        /// frame facts onto the preview, sets status and support text, stamps parity audit data,
        /// and reads four proof values back out of the render key.
        /// </summary>
        private void ApplyRenderedLocalEffectPreviewMetadata(
            SceneDirectorPreviewState? preview,
            SceneDirectorRenderedLocalEffectPreview? renderedPreview,
            bool fromCache)
        {
            preview!.HasRenderedPreview = true;
            preview!.RenderedPreviewKind = "LocalEffect";
            preview!.RenderedPreviewEffectId = renderedPreview!.EffectId;
            preview!.RenderedPreviewFrameCount = renderedPreview!.FrameCount;
            preview!.RenderedPreviewWidth = renderedPreview!.Width;
            preview!.RenderedPreviewHeight = renderedPreview!.Height;
            preview!.RenderedPreviewFrameRate = renderedPreview!.FrameRate;
            // The quality label is inferred from the frames, not from the active profile. For
            // example, 720 px wide or 24 fps labels Quality, while 480 px at 15 fps labels Fast.
            var appliedProfileKind = renderedPreview.Width >= 700 || renderedPreview.FrameRate >= 20d
                ? SceneDirectorPreviewQualityProfileKind.Quality
                : SceneDirectorPreviewQualityProfileKind.Fast;
            var appliedProfile = SceneDirectorPreviewQualityProfile.Resolve(appliedProfileKind);
            preview!.RenderedPreviewRenderStatus = fromCache
                ? $"{appliedProfile.UserLabel.ToLowerInvariant()} ready from frame cache · {renderedPreview!.FrameCount} frames · {renderedPreview!.Width}x{renderedPreview!.Height}"
                : $"{appliedProfile.UserLabel.ToLowerInvariant()} ready · {renderedPreview!.FrameCount} frames · {renderedPreview!.Width}x{renderedPreview!.Height}";
            preview!.PreviewQuality = appliedProfile.QualityHint;
            preview!.PreviewSupportHint = preview!.RenderedPreviewRenderStatus;
            SceneDirectorEffectParityAudit.StampPreview(
                preview,
                kind: "LocalEffect",
                effectId: renderedPreview.EffectId,
                renderKey: renderedPreview.RenderKey,
                frameCount: renderedPreview.FrameCount,
                width: renderedPreview.Width,
                height: renderedPreview.Height,
                fps: renderedPreview.FrameRate,
                status: preview.RenderedPreviewRenderStatus);
            // The proofs come from the render key's "plan=", "support=", "eventset=" and
            // "layerset=" segments; values that do not parse as numbers read as 0.
            preview.ParityPreviewPlanHash = ReadPreviewProof(renderedPreview.RenderKey, "plan");
            preview.ParityPreviewSupportBundleHash = ReadPreviewProof(renderedPreview.RenderKey, "support");
            preview.ParityPreviewEventSetHash = ReadPreviewProof(renderedPreview.RenderKey, "eventset");
            preview.ParityPreviewLayerSetHash = ReadPreviewProof(renderedPreview.RenderKey, "layerset");
            // The detailed parity log runs only for fresh renders, not when frames are reused from
            // the frame cache.
            if (!fromCache)
            {
                SceneDirectorEffectParityAudit.LogPreviewState(preview, "SD_PARITY_PREVIEW_LOCAL_RENDERED");
            }

            LogDebugThrottled(
                "LocalEffectPreviewRenderedReady",
                $"{preview.CardId}|{renderedPreview.RenderKey}|{renderedPreview.FrameCount}|{fromCache}",
                "[SD_LOCAL_EFFECT_PREVIEW_RENDER_READY] CardId={CardId} Effect={EffectId} Frames={Frames} Size={Width}x{Height} Fps={Fps:F1} FromCache={FromCache}",
                preview.CardId ?? "<none>",
                renderedPreview.EffectId,
                renderedPreview.FrameCount,
                renderedPreview.Width,
                renderedPreview.Height,
                renderedPreview.FrameRate,
                fromCache);
        }

        /// <summary>
        /// Builds an unsaved local effect so the local-effect renderer can render a toy that is not
        /// on the timeline. It starts at the preview window's start when that is positive, else at
        /// the playhead, never below 0, and lasts the clamped preview duration.
        /// </summary>
        private SceneDirectorLocalEffectEvent BuildTransientToyPreviewEvent(
            string? toyId,
            SceneDirectorTargetBinding targetBinding,
            double playheadSeconds,
            SceneDirectorPreviewState? preview)
        {
            var anchor = Math.Max(0, preview?.PreviewStartTimeSeconds > 0 ? preview!.PreviewStartTimeSeconds : playheadSeconds);
            var duration = ResolveTransientPreviewDuration(preview);
            var localEffect = new SceneDirectorLocalEffectEvent
            {
                EventId = Guid.NewGuid(),
                Source = SceneDirectorEventSource.AuditionPreview,
                OwnershipState = SceneDirectorOwnershipState.ManualMaterialised,
                StartTimeSeconds = anchor,
                EndTimeSeconds = anchor + duration,
                TargetBinding = targetBinding.Clone(),
                IsEnabled = true,
                PreviewMode = SceneDirectorPreviewQualityHint.Exact,
                UsesSimplifiedLivePreview = false
            };

            // Target and timing are assigned again after the catalog applies the toy, so these
            // values win over whatever Apply writes into the event.
            _previewToyCatalog.Apply(localEffect, toyId);
            localEffect.TargetBinding = targetBinding.Clone();
            localEffect.StartTimeSeconds = anchor;
            localEffect.EndTimeSeconds = anchor + duration;
            localEffect.ProjectionStringMetadata["SceneDirectorPreviewOnly"] = "true";
            localEffect.ProjectionStringMetadata["SceneDirectorPreviewSource"] = "ToyAudition";
            localEffect.StringParams["PreviewMode"] = "ToyAudition";
            // Records the render key on the event; it is empty when the preview has neither a
            // render key nor a cache key.
            localEffect.StringParams["PreviewRenderKey"] = preview?.PreviewRenderKey ?? preview?.CacheKey ?? string.Empty;
            localEffect.NormalizeTimeRange(0.15);
            return localEffect;
        }

        /// <summary>
        /// Scans the '|' segments for "token=number", matching the prefix case-insensitively and
        /// parsing with the invariant culture, and returns the first finite number. Example:
        /// "…|plan=12.5|…" with token "plan" gives 12.5, while "plan=no-preview-proof" fails to
        /// parse and the scan continues, ending at 0 if nothing matches.
        /// </summary>
        private static double ReadPreviewProof(string? renderKey, string token)
        {
            if (string.IsNullOrWhiteSpace(renderKey) || string.IsNullOrWhiteSpace(token))
            {
                return 0d;
            }

            var prefix = token + "=";
            foreach (var part in renderKey.Split('|'))
            {
                if (part.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && double.TryParse(part.Substring(prefix.Length), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
                    && double.IsFinite(value))
                {
                    return value;
                }
            }

            return 0d;
        }

        /// <summary>
        /// Pipe-joined render key: cache key, quality token, a literal kind tag, event id, effect
        /// id, start and end to 3 decimals, UpdatedAtUtc ticks, target geometry to 4 decimals, the
        /// ROI recipe token, the final-plan parity token and four proof segments. Because the ticks
        /// are included, any edit that stamps a new update time yields a new key and new frames.
        /// </summary>
        private static string BuildLocalEffectPreviewRenderKey(
            SceneDirectorPreviewState preview,
            SceneDirectorLocalEffectEvent localEffect,
            string effectId)
        {
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            var cacheKey = string.IsNullOrWhiteSpace(preview.CacheKey)
                ? "no-cache-key"
                : preview.CacheKey!.Trim();
            // The preview's binding wins over the event's own, so the key follows the normalized
            // target that was actually previewed.
            var target = preview.PreviewTargetBinding ?? localEffect.TargetBinding;
            var targetToken = target is null
                ? "no-target"
                : string.Join(':',
                    target.TargetId,
                    target.Kind,
                    target.XNorm.ToString("0.0000", invariant),
                    target.YNorm.ToString("0.0000", invariant),
                    target.WidthNorm.ToString("0.0000", invariant),
                    target.HeightNorm.ToString("0.0000", invariant),
                    target.RadiusNorm.ToString("0.0000", invariant));
            var roiRecipeToken = BuildRoiRecipePreviewKey(localEffect);
            var finalPlanParityToken = SceneDirectorPreviewFinalPlanParityContract.BuildPreviewCacheRevisionKey(localEffect, target, effectId);
            // Without a plan hash the segment reads "plan=no-preview-proof", which
            // ReadPreviewProof turns into 0.
            var actualPlanHash = localEffect.ProjectionStringMetadata.TryGetValue("SceneDirectorPreviewActualPlanHash", out var actualHash)
                ? actualHash
                : "no-preview-proof";

            return string.Join(
                "|",
                cacheKey,
                SceneDirectorPreviewQualityProfile.Resolve(preview.PreviewQuality).CacheToken,
                "LocalEffectRender",
                localEffect.EventId.ToString("N"),
                effectId,
                localEffect.StartTimeSeconds.ToString("0.000", invariant),
                localEffect.EndTimeSeconds.ToString("0.000", invariant),
                localEffect.UpdatedAtUtc.Ticks.ToString(invariant),
                targetToken,
                roiRecipeToken,
                finalPlanParityToken,
                "plan=" + actualPlanHash,
                "support=" + ReadString(localEffect.ProjectionStringMetadata, "SceneDirectorPreviewSupportBundleHash"),
                "eventset=" + ReadString(localEffect.ProjectionStringMetadata, "SceneDirectorPreviewEventSetHash"),
                "layerset=" + ReadString(localEffect.ProjectionStringMetadata, "SceneDirectorPreviewLayerSetHash"));
        }

        /// <summary>
        /// Missing or blank values become "0", so absent support, event-set and layer-set hashes
        /// also read back as proof 0.
        /// </summary>
        private static string ReadString(IReadOnlyDictionary<string, string>? values, string key)
        {
            return values is not null
                && values.TryGetValue(key, out var value)
                && !string.IsNullOrWhiteSpace(value)
                    ? value.Trim()
                    : "0";
        }

        /// <summary>
        /// Only recipes with sdRoiRecipeVersion of at least 0.5 contribute. Integer fields use the
        /// "0" format, influences keep 3 decimals, and missing or non-finite values count as 0.
        /// Example: version 1, anchor mode 2 and light 0.25, with the rest absent, give
        /// "roi:1:2:0:0.000:0.250:0.000:0.000:0".
        /// </summary>
        private static string BuildRoiRecipePreviewKey(SceneDirectorLocalEffectEvent localEffect)
        {
            var values = localEffect.NumericParams;
            if (values is null || !values.TryGetValue("sdRoiRecipeVersion", out var version) || version < 0.5d)
            {
                return "roi:none";
            }

            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            double Read(IReadOnlyDictionary<string, double> values, string key)
            {
                return values.TryGetValue(key, out var value) && double.IsFinite(value) ? value : 0d;
            }
            return string.Join(
                ":",
                "roi",
                version.ToString("0", invariant),
                Read(values, "sdAnchorMode").ToString("0", invariant),
                Read(values, "sdIntegrationProfile").ToString("0", invariant),
                Read(values, "sdFeatureResponse").ToString("0.000", invariant),
                Read(values, "sdLightInfluence").ToString("0.000", invariant),
                Read(values, "sdShadowInfluence").ToString("0.000", invariant),
                Read(values, "sdAtmosphereInfluence").ToString("0.000", invariant),
                Read(values, "sdRecipeLayerCount").ToString("0", invariant));
        }

        /// <summary>
        /// A window of 0.05 s or less, or a non-finite one, becomes 1.1 s, and the result is then
        /// clamped to 0.45–1.60 s. Examples: 0.30 s becomes 0.45 s, 3.0 s becomes 1.60 s, and a
        /// null preview spans 0 to 1.1 s, giving 1.1 s.
        /// </summary>
        private static double ResolveTransientPreviewDuration(SceneDirectorPreviewState? preview)
        {
            var start = preview?.PreviewStartTimeSeconds ?? 0d;
            var end = preview?.PreviewEndTimeSeconds ?? 1.1d;
            var duration = end - start;
            if (!double.IsFinite(duration) || duration <= 0.05d)
            {
                duration = 1.1d;
            }

            return Math.Clamp(duration, 0.45d, 1.60d);
        }

        /// <summary>
        /// True while a preview request is still being prepared; a preview that is only shown
        /// does not count.
        /// </summary>
        public bool HasActivePreview => _sessionController?.SessionState.Preview?.IsBusy == true;

        public SceneDirectorPreviewQualityProfileKind QualityProfileKind => _qualityProfileKind;

        public SceneDirectorPreviewQualityProfile ActiveQualityProfile =>
            SceneDirectorPreviewQualityProfile.Resolve(_qualityProfileKind);

        /// <summary>
        /// Switching profiles cancels the running request but neither clears nor restarts the
        /// visible preview; the next request builds its keys with the new quality token.
        /// </summary>
        public void SetQualityProfile(SceneDirectorPreviewQualityProfileKind kind, string? reason)
        {
            if (_qualityProfileKind == kind)
            {
                return;
            }

            _qualityProfileKind = kind;
            CancelActivePreview();
            Log.Information(
                "[SD_PREVIEW_QUALITY_PROFILE_CHANGED] Profile={Profile} Reason={Reason}",
                ActiveQualityProfile.UserLabel,
                reason ?? string.Empty);
        }

        /// <summary>
        /// With a blank key the quality token alone becomes the key.
        /// </summary>
        private string AppendPreviewQualityToken(string? cacheKey)
        {
            var profile = ActiveQualityProfile;
            return string.IsNullOrWhiteSpace(cacheKey)
                ? profile.CacheToken
                : cacheKey + "|" + profile.CacheToken;
        }

        /// <summary>
        /// Composite audition of the enabled local effects covering the playhead, ordered by stack
        /// order, then start, then id. A single effect goes through the single-event path. With two
        /// or more, the selected effect is primary (else the first) and supplies the target and
        /// audition id, and one composite is rendered over all of them.
        /// </summary>
        private async Task<bool> StartLocalEffectStackAuditionAsync(IReadOnlyList<SceneDirectorLocalEffectEvent> localEffects)
        {
            if (_sessionController?.ActiveTimeline is null || _auditionService is null)
            {
                return false;
            }

            var session = _sessionController.SessionState;
            var timeline = _sessionController.ActiveTimeline;
            var playhead = session.PlayheadSeconds;
            var effects = localEffects
                .Where(x => x is not null && x.IsEnabled && x.ContainsTime(playhead))
                .OrderBy(x => x.StackOrder)
                .ThenBy(x => x.StartTimeSeconds)
                .ThenBy(x => x.EventId)
                .ToList();

            if (effects.Count <= 1)
            {
                return effects.Count == 1 && await StartEventAuditionAsync(effects[0]).ConfigureAwait(true);
            }

            var primary = effects.FirstOrDefault(x => session.Selection.SelectedEventId == x.EventId) ?? effects[0];
            var targetBinding = _roiPreviewService.Normalize(ResolveTarget(primary));
            if (targetBinding is null)
            {
                ApplyMissingTargetFallback(session, primary);
                return false;
            }

            var primaryAuditionId = ResolveAuditionId(primary);
            if (!string.IsNullOrWhiteSpace(primaryAuditionId))
            {
                _auditionService.StartToyAudition(session.Audition, primaryAuditionId, playhead, targetBinding);
            }

            session.Audition.PreviewEventId = primary.EventId;
            session.Audition.TargetBinding = targetBinding.Clone();
            session.Audition.AnchorTimeSeconds = playhead;

            var effectSignature = string.Join("_", effects.Select(x => $"{x.EventId:N}-{x.UpdatedAtUtc.Ticks}-{x.StackOrder}"));
            // The key includes the timeline revision, the playhead to the millisecond, and each
            // effect's id, update ticks and stack order, so moving the playhead by even 1 ms
            // produces a new key and a cache miss.
            var cacheKey = AppendPreviewQualityToken(AppendActiveBaseMotionPreviewToken($"EventStack|{session.ActiveCardId}|{timeline.Revision}|{playhead:0.000}|{targetBinding.TargetId:N}|{effectSignature}"));
            session.Audition.LastCacheKey = cacheKey;

            if (session.Preview.HasVisiblePreview
                && !session.Preview.IsBusy
                && session.Audition.PreviewEventId == primary.EventId
                && string.Equals(session.Preview.CacheKey, cacheKey, StringComparison.Ordinal))
            {
                return true;
            }

            var stackLabel = effects.Count == 2 ? "2 active looks" : $"{effects.Count} active looks";
            var request = BeginPreviewRequest(
                session,
                targetBinding,
                cacheKey,
                stackLabel,
                primaryAuditionId,
                previewEventId: primary.EventId);

            if (_cache.TryGet(cacheKey, out var cached))
            {
                if (!cached.HasRenderedPreview || !TryGetRenderedLocalEffectPreview(cached, out _))
                {
                    await TryMaterializeLocalEffectStackPreviewAsync(session, effects, cached, request.Token).ConfigureAwait(true);
                }

                return CompletePreviewRequest(session, request, cached, $"Preview ready from cache · {stackLabel}");
            }

            try
            {
                await Task.Delay(EventPreviewWarmupDelayMs, request.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return false;
            }

            if (!IsPreviewRequestCurrent(request))
            {
                return false;
            }

            var sw = Stopwatch.StartNew();
            var preview = BuildEventPreviewState(session, primary, targetBinding, cacheKey, 0, _loopPreviewService, _ghostPreviewService);
            preview.PreviewLabel = stackLabel;
            preview.StatusText = $"Preview ready · {stackLabel}";
            preview.PreviewSupportHint = "composite preview";
            // The composite window spans the earliest start to the latest end, is never before 0
            // and is at least 0.2 s long. Example: effects at 1.0–2.0 s and 1.5–3.0 s give 1.0–3.0
            // s.
            preview.PreviewStartTimeSeconds = Math.Max(0d, effects.Min(x => x.StartTimeSeconds));
            preview.PreviewEndTimeSeconds = Math.Max(preview.PreviewStartTimeSeconds + 0.20d, effects.Max(x => x.EndTimeSeconds));
            // Stack metadata is written onto every effect object in the composite, not only onto
            // the primary.
            foreach (var effect in effects)
            {
                effect.ProjectionNumericMetadata["sceneDirectorPreviewStackCount"] = effects.Count;
                effect.ProjectionStringMetadata["SceneDirectorPreviewActiveEventIds"] = string.Join(
                    ",",
                    effects.Select(x => x.EventId.ToString("D")));
                effect.ProjectionStringMetadata["SceneDirectorPreviewStackMode"] = "Composite";
            }
            await TryMaterializeLocalEffectStackPreviewAsync(session, effects, preview, request.Token).ConfigureAwait(true);
            sw.Stop();
            preview.ComputeDurationMs = sw.ElapsedMilliseconds;
            _cache.Store(cacheKey, preview);
            preview.CacheEntryCount = _cache.Count;

            return CompletePreviewRequest(session, request, preview, $"Preview ready · {stackLabel}");
        }

        /// <summary>
        /// Same flow as the single local-effect materializer, but the renderer receives the whole
        /// list. The owner effect is the first in the list, in stack order, which can differ from
        /// the selected primary that supplied the target. On success the renderer's own status
        /// replaces the status text set by the metadata step.
        /// </summary>
        private async Task<bool> TryMaterializeLocalEffectStackPreviewAsync(
            SceneDirectorSessionState? session,
            IReadOnlyList<SceneDirectorLocalEffectEvent>? localEffects,
            SceneDirectorPreviewState? preview,
            CancellationToken cancellationToken)
        {
            if (session is null || localEffects is null || localEffects.Count == 0 || preview is null)
            {
                return false;
            }

            var story = _sessionController?.ActiveStoryData;
            var ownerEffect = localEffects[0];
            var ownerEffectId = SceneDirectorLocalEffectPreviewRenderer.ResolveEffectId(ownerEffect);
            preview.IsTransitionPreview = false;
            preview.PreviewQuality = ActiveQualityProfile.QualityHint;
            preview.PreviewEffectId = ownerEffectId;
            preview.RenderedPreviewKind = "LocalEffect";
            preview.RenderedPreviewEffectId = ownerEffectId;
            preview.PreviewSupportHint = "composite preview";

            if (string.IsNullOrWhiteSpace(preview.PreviewRenderKey))
            {
                preview.PreviewRenderKey = BuildLocalEffectStackPreviewRenderKey(preview, localEffects, ownerEffectId);
            }

            var renderKey = preview.PreviewRenderKey ?? preview.CacheKey;
            if (string.IsNullOrWhiteSpace(renderKey) || story is null)
            {
                preview.HasRenderedPreview = false;
                preview.RenderedPreviewFrameCount = 0;
                preview.RenderedPreviewRenderStatus = story is null
                    ? "Stack preview waiting because ActiveStoryData is missing."
                    : "Stack preview render key is missing.";
                return false;
            }

            if (_localEffectFrameCache.TryGet(renderKey, out var cachedRenderedPreview) && cachedRenderedPreview is not null)
            {
                ApplyRenderedLocalEffectPreviewMetadata(preview, cachedRenderedPreview, fromCache: true);
                return true;
            }

            var renderResult = await _localEffectPreviewRenderer.RenderStackAsync(
                story,
                localEffects,
                preview,
                ActiveQualityProfile,
                cancellationToken).ConfigureAwait(true);

            if (!renderResult.Success || renderResult.RenderedPreview is null)
            {
                preview.HasRenderedPreview = false;
                preview.RenderedPreviewKind = "LocalEffect";
                preview.RenderedPreviewEffectId = ownerEffectId;
                preview.RenderedPreviewFrameCount = 0;
                preview.RenderedPreviewRenderStatus = renderResult.Status;
                preview.PreviewSupportHint = string.IsNullOrWhiteSpace(renderResult.Status)
                    ? "composite preview pending"
                    : "composite preview pending · " + renderResult.Status!;
                return false;
            }

            _localEffectFrameCache.Store(renderKey, renderResult.RenderedPreview);
            ApplyRenderedLocalEffectPreviewMetadata(preview, renderResult.RenderedPreview, fromCache: false);
            preview.RenderedPreviewRenderStatus = renderResult.Status;
            return true;
        }

        /// <summary>
        /// The signature lists each effect's id, update ticks, stack order and times in list order,
        /// so reordering the stack also changes the key.
        /// </summary>
        private static string BuildLocalEffectStackPreviewRenderKey(
            SceneDirectorPreviewState preview,
            IReadOnlyList<SceneDirectorLocalEffectEvent> localEffects,
            string ownerEffectId)
        {
            var signature = string.Join(
                "|",
                localEffects.Select(x => $"{x.EventId:N}:{x.UpdatedAtUtc.Ticks}:{x.StackOrder}:{x.StartTimeSeconds:0.000}:{x.EndTimeSeconds:0.000}"));
            return string.Join(
                "|",
                preview.CacheKey ?? "stack",
                SceneDirectorPreviewQualityProfile.Resolve(preview.PreviewQuality).CacheToken,
                "LocalEffectStackRender",
                ownerEffectId,
                signature);
        }

        /// <summary>
        /// Reacts once per timeline revision: it invalidates for the selection's target (or the
        /// preview's), records the revision and, when entries were dropped or a preview was showing
        /// or busy, restarts the preview on the relevant event. After a restart it returns without
        /// running the selection sync; on every other path it ends with SyncSelectionState.
        /// </summary>
        public void SyncTimelineMutationState(string? reason)
        {
            if (_sessionController?.ActiveTimeline is null)
            {
                return;
            }

            var timeline = _sessionController.ActiveTimeline;
            var session = _sessionController.SessionState;

            if (_lastKnownRevision != timeline.Revision)
            {
                var changedTargetId = ResolveSelectionTargetId(session.Selection) ?? session.Preview.TargetId;
                var invalidated = _invalidationService.InvalidateForTimelineMutation(
                    _cache,
                    session.ActiveCardId,
                    changedTargetId);

                // Stored before any restart or clear, so each revision is invalidated once even
                // when this method returns early.
                _lastKnownRevision = timeline.Revision;

                if (invalidated > 0 || session.Preview.HasVisiblePreview || session.Preview.IsBusy)
                {
                    // Unlike the base-motion swap, a selected event that is no longer visible does
                    // not fall back to the playhead's event; the preview is cleared instead.
                    var selectedEvent = session.Selection.SelectedEventId is { } selectedEventId
                        ? _sessionController.FindVisibleEvent(selectedEventId)
                        : _sessionController.FindPrimaryPreviewEventAtPlayhead();
                    _auditionService?.Stop(session.Audition);

                    if (selectedEvent is not null)
                    {
                        StartEventPreviewWithoutBlocking(selectedEvent, $"Timeline mutation ({NormalizeReason(reason)})");
                        return;
                    }
                    else
                    {
                        session.Preview.ClearVisiblePreview(
                            $"Preview invalidated after timeline mutation ({NormalizeReason(reason)}).");
                        session.Touch(countsAsPendingEdit: false);
                    }
                }
            }

            SyncSelectionState(reason);
        }

        /// <summary>
        /// Acts only when a preview has a target and the selection now resolves to a different one,
        /// including no target at all. Example: with a preview on target A, selecting an event
        /// bound to B reports A and B to the invalidation service and previews B's event; clearing
        /// the selection clears the preview instead.
        /// </summary>
        public void SyncSelectionState(string? reason)
        {
            if (_sessionController is null)
            {
                return;
            }

            var session = _sessionController.SessionState;
            var currentTargetId = ResolveSelectionTargetId(session.Selection);
            var previousPreviewTargetId = session.Preview.TargetId;

            if (session.Preview.TargetId is not null && currentTargetId != session.Preview.TargetId)
            {
                _invalidationService.InvalidateForSelectionChange(
                    _cache,
                    session.ActiveCardId,
                    previousPreviewTargetId,
                    currentTargetId);

                var selectedEvent = session.Selection.SelectedEventId is { } selectedEventId
                    ? _sessionController.FindVisibleEvent(selectedEventId)
                    : null;
                _auditionService?.Stop(session.Audition);

                if (selectedEvent is not null)
                {
                    StartEventPreviewWithoutBlocking(selectedEvent, $"Selection changed ({NormalizeReason(reason)})");
                }
                else
                {
                    session.Preview.ClearVisiblePreview(
                        $"Preview cleared because the selection changed ({NormalizeReason(reason)}).");
                    session.Touch(countsAsPendingEdit: false);
                }
            }
        }

        /// <summary>
        /// Checks run in order. First, an idle visible preview whose window the playhead left by
        /// more than 0.02 s is cleared. Otherwise the events at the playhead decide suppression or
        /// a restart. With no event there, an event-bound preview is cleared, while a toy audition
        /// stays as long as the playhead is within 0.15 s of its window.
        /// </summary>
        public void SyncPlayheadState(string? reason)
        {
            if (_sessionController is null)
            {
                return;
            }

            var session = _sessionController.SessionState;
            var preview = session.Preview;
            var playheadSeconds = session.PlayheadSeconds;

            if (preview.HasVisiblePreview
                && !preview.IsBusy
                && IsPlayheadOutsidePreviewWindow(preview, playheadSeconds, 0.02d))
            {
                preview.ClearVisiblePreview(
                    $"Preview cleared because the playhead left the active preview window ({NormalizeReason(reason)}).");
                _auditionService?.Stop(session.Audition);
                session.Touch(countsAsPendingEdit: false);
                NotifyPreviewStateChanged(reason);
                return;
            }

            var previewEvents = _sessionController.FindPreviewEventsAtPlayhead();
            var activeEvent = previewEvents.FirstOrDefault();

            if (activeEvent is not null)
            {
                if (IsAutoBaseMotionEventSuppressedByCurrentMode(activeEvent))
                {
                    CancelActivePreview();
                    _auditionService?.Stop(session.Audition);
                    if (preview.HasVisiblePreview || preview.IsBusy || session.Audition.PreviewEventId == activeEvent.EventId)
                    {
                        preview.ClearVisiblePreview($"Preview cleared because Motion is Off ({NormalizeReason(reason)}).");
                        session.Touch(countsAsPendingEdit: false);
                        NotifyPreviewStateChanged(reason);
                    }
                    return;
                }

                // For an idle preview the ±0.02 s check above is stricter, so this ±0.15 s band
                // only changes the outcome while a request is busy. A different event at the
                // playhead always restarts.
                var activePreviewStillCurrent = preview.HasVisiblePreview
                    && session.Audition.PreviewEventId == activeEvent.EventId
                    && playheadSeconds >= preview.PreviewStartTimeSeconds - 0.15d
                    && playheadSeconds <= preview.PreviewEndTimeSeconds + 0.15d;

                if (!activePreviewStillCurrent)
                {
                    // All events at the playhead are passed, so the list overload stacks
                    // overlapping ones.
                    StartEventPreviewWithoutBlocking(previewEvents, $"Playhead sync ({NormalizeReason(reason)})");
                }

                return;
            }

            if (!preview.HasVisiblePreview)
            {
                return;
            }

            // A toy audition, which has no PreviewEventId, survives while the playhead stays near
            // its window; an event preview is cleared once its event is no longer at the playhead.
            if (playheadSeconds < preview.PreviewStartTimeSeconds - 0.15d
                || playheadSeconds > preview.PreviewEndTimeSeconds + 0.15d
                || session.Audition.PreviewEventId is not null)
            {
                preview.ClearVisiblePreview(
                    $"Preview cleared because the playhead left the active preview window ({NormalizeReason(reason)}).");
                _auditionService?.Stop(session.Audition);
                session.Touch(countsAsPendingEdit: false);
            }
        }

        /// <summary>
        /// Example: for a 2.00–3.00 s window with a tolerance of 0.02, playheads at 1.985 s and
        /// 3.015 s count as inside, and 3.03 s as outside.
        /// </summary>
        private static bool IsPlayheadOutsidePreviewWindow(
            SceneDirectorPreviewState preview,
            double playheadSeconds,
            double toleranceSeconds)
        {
            return playheadSeconds < preview.PreviewStartTimeSeconds - toleranceSeconds
                || playheadSeconds > preview.PreviewEndTimeSeconds + toleranceSeconds;
        }

        /// <summary>
        /// Keeps one stamp per channel, and a message is dropped only when the same signature
        /// repeats on that channel within the throttle. Example with 1200 ms: A at 0 ms logs, A at
        /// 800 ms is dropped without refreshing the stamp, and A at 1300 ms logs. A, B, A in quick
        /// succession all log, because each signature change replaces the stamp.
        /// </summary>
        private bool ShouldLogTelemetry(string channel, string signature, int throttleMs)
        {
            var now = DateTime.UtcNow;
            lock (_telemetryLock)
            {
                if (_telemetryStamps.TryGetValue(channel, out var stamp)
                    && string.Equals(stamp.Signature, signature, StringComparison.Ordinal)
                    && (now - stamp.TimestampUtc).TotalMilliseconds < throttleMs)
                {
                    return false;
                }

                _telemetryStamps[channel] = new PreviewTelemetryStamp(signature, now);
                return true;
            }
        }

        private void LogDebugThrottled(string channel, string signature, string messageTemplate, params object[] values)
        {
            if (ShouldLogTelemetry(channel, signature, DebugTelemetryThrottleMs))
            {
                Log.Debug(messageTemplate, values);
            }
        }

        private void LogWarningThrottled(string channel, string signature, string messageTemplate, params object[] values)
        {
            if (ShouldLogTelemetry(channel, signature, WarningTelemetryThrottleMs))
            {
                Log.Warning(messageTemplate, values);
            }
        }

        private static string NormalizeReason(string? reason)
        {
            return string.IsNullOrWhiteSpace(reason)
                ? "unspecified"
                : reason!.Trim();
        }

        /// <summary>
        /// Warm-up delays before an uncached preview is built (toys wait longer than events), and
        /// the per-channel throttle windows that ShouldLogTelemetry uses for debug and warning
        /// logs.
        /// </summary>
        private const int PreviewWarmupDelayMs = 72;
        private const int EventPreviewWarmupDelayMs = 48;
        private const int DebugTelemetryThrottleMs = 1200;
        private const int WarningTelemetryThrottleMs = 2500;

        /// <summary>
        /// Renders real transition frames. ApplyTransitionPreviewSourceMetadata must run first: it
        /// sets IsTransitionPreview and the source-based render key, and without the flag this
        /// method logs a warning and renders nothing. Frames come from the transition frame cache
        /// when possible, and the method returns true only when frames are available.
        /// </summary>
        private async Task<bool> TryMaterializeTransitionPreviewAsync(
            SceneDirectorSessionState? session,
            SceneDirectorTransitionEvent? transition,
            SceneDirectorPreviewState? preview,
            CancellationToken cancellationToken)
        {
            if (session is null || transition is null || preview is null)
            {
                return false;
            }

            if (!preview.IsTransitionPreview)
            {
                Log.Warning(
                    "[SD_TRANSITION_PREVIEW_RENDER_SKIPPED_NOT_TRANSITION] CardId={CardId} EventId={EventId} Effect={EffectId} PreviewLabel={PreviewLabel}",
                    session.ActiveCardId ?? "<none>",
                    transition.EventId,
                    transition.TransitionEffectId ?? "<none>",
                    preview.PreviewLabel ?? "<none>");
                return false;
            }

            // After a failed source resolution the render key equals the cache key, and rendering
            // is still attempted with that key.
            var renderKey = preview.PreviewRenderKey ?? preview.CacheKey;

            if (string.IsNullOrWhiteSpace(renderKey))
            {
                preview.HasRenderedTransitionPreview = false;
                preview.TransitionPreviewRenderStatus = "Transition preview render key is missing.";
                Log.Warning(
                    "[SD_TRANSITION_PREVIEW_RENDER_KEY_MISSING] CardId={CardId} EventId={EventId} Effect={EffectId} CacheKey={CacheKey} PreviewRenderKey={PreviewRenderKey} SourceStatus={SourceStatus} StartPath={StartPath} EndPath={EndPath}",
                    session.ActiveCardId ?? "<none>",
                    transition.EventId,
                    transition.TransitionEffectId ?? "<none>",
                    preview.CacheKey ?? "<none>",
                    preview.PreviewRenderKey ?? "<none>",
                    preview.TransitionPreviewSourceStatus ?? "<none>",
                    preview.TransitionStartSourcePath ?? "<none>",
                    preview.TransitionEndSourcePath ?? "<none>");
                return false;
            }

            var repeatedRenderRequestInterval = TimeSpan.FromSeconds(10);
            var repeatedRenderRequestSignature = $"{session.ActiveCardId}|{transition.EventId:D}|{transition.TransitionEffectId}";
            if (SceneDirectorLogGate.ShouldLog("SD_TRANSITION_PREVIEW_RENDER_REQUEST", repeatedRenderRequestSignature, repeatedRenderRequestInterval, out var suppressedRepeatedRenderRequests))
            {
                SceneDirectorLogGate.WriteSuppressedSummary(Log, "SD_TRANSITION_PREVIEW_RENDER_REQUEST", repeatedRenderRequestSignature, suppressedRepeatedRenderRequests, repeatedRenderRequestInterval);
                Log.Debug(
                    "[SD_TRANSITION_PREVIEW_RENDER_REQUEST] CardId={CardId} EventId={EventId} Effect={EffectId} SourceStatus={SourceStatus} CacheEntries={CacheEntries}",
                    session.ActiveCardId ?? "<none>",
                    transition.EventId,
                    transition.TransitionEffectId ?? "<none>",
                    preview.TransitionPreviewSourceStatus ?? "<none>",
                    _transitionFrameCache.Count);
            }

            if (_transitionFrameCache.TryGet(renderKey, out var cachedRenderedPreview) && cachedRenderedPreview is not null)
            {
                ApplyRenderedTransitionPreviewMetadata(preview, cachedRenderedPreview, fromCache: true);
                return true;
            }

            Log.Verbose(
                "[SD_TRANSITION_PREVIEW_RENDER_CACHE_MISS] CardId={CardId} EventId={EventId} Effect={EffectId} NextStep={NextStep}",
                session.ActiveCardId ?? "<none>",
                transition.EventId,
                transition.TransitionEffectId ?? "<none>",
                "Render low-res transition preview now.");

            var renderResult = await _transitionPreviewRenderer.RenderAsync(transition, preview, cancellationToken).ConfigureAwait(true);
            if (!renderResult.Success || renderResult.RenderedPreview is null)
            {
                preview.HasRenderedTransitionPreview = false;
                preview.TransitionPreviewFrameCount = 0;
                preview.TransitionPreviewWidth = 0;
                preview.TransitionPreviewHeight = 0;
                preview.TransitionPreviewFrameRate = 0;
                preview.TransitionPreviewRenderStatus = renderResult.Status;
                if (SceneDirectorLogGate.IsCancellationStatus(renderResult.Status))
                {
                    var handoffInterval = TimeSpan.FromSeconds(8);
                    var handoffSignature = $"{session.ActiveCardId}|{transition.EventId:D}|{transition.TransitionEffectId}";
                    if (SceneDirectorLogGate.ShouldLog("SD_TRANSITION_PREVIEW_RENDER_CANCELED_HANDOFF", handoffSignature, handoffInterval, out var suppressedHandoffs))
                    {
                        SceneDirectorLogGate.WriteSuppressedSummary(Log, "SD_TRANSITION_PREVIEW_RENDER_CANCELED_HANDOFF", handoffSignature, suppressedHandoffs, handoffInterval);
                        Log.Debug(
                            "[SD_TRANSITION_PREVIEW_RENDER_CANCELED_HANDOFF] CardId={CardId} EventId={EventId} Effect={EffectId} Reason={Reason}",
                            session.ActiveCardId ?? "<none>",
                            transition.EventId,
                            transition.TransitionEffectId ?? "<none>",
                            renderResult.Status ?? "<none>");
                    }
                    return false;
                }

                // Failures other than cancellation are logged twice: once as an unthrottled
                // detailed warning, and once as a throttled pending warning keyed by card, event
                // and status.
                Log.Warning(
                    "[SD_TRANSITION_PREVIEW_RENDER_FAILED_DETAILED] CardId={CardId} EventId={EventId} Effect={EffectId} RenderKey={RenderKey} SourceStatus={SourceStatus} StartToken={StartToken} EndToken={EndToken} StartPath={StartPath} EndPath={EndPath} Reason={Reason} NextStep={NextStep}",
                    session.ActiveCardId ?? "<none>",
                    transition.EventId,
                    transition.TransitionEffectId ?? "<none>",
                    SceneDirectorLogGate.NormalizeKey(renderKey, 180),
                    preview.TransitionPreviewSourceStatus ?? "<none>",
                    preview.TransitionStartSourceToken ?? "<none>",
                    preview.TransitionEndSourceToken ?? "<none>",
                    preview.TransitionStartSourcePath ?? "<none>",
                    preview.TransitionEndSourcePath ?? "<none>",
                    renderResult.Status ?? "<none>",
                    "Check source files, effect registration, shader compatibility, and whether video clips have image-compatible preview anchors.");
                LogWarningThrottled(
                    "TransitionPreviewRenderPending",
                    $"{session.ActiveCardId}|{transition.EventId}|{renderResult.Status}",
                    "[SD_TRANSITION_PREVIEW_RENDER_PENDING] CardId={CardId} EventId={EventId} Effect={EffectId} Reason={Reason}",
                    session.ActiveCardId ?? "<none>",
                    transition.EventId,
                    transition.TransitionEffectId ?? "<none>",
                    renderResult.Status);
                return false;
            }

            _transitionFrameCache.Store(renderKey, renderResult.RenderedPreview);
            ApplyRenderedTransitionPreviewMetadata(preview, renderResult.RenderedPreview, fromCache: false);

            var renderStoredLogInterval = TimeSpan.FromSeconds(15);
            var renderStoredSignature = $"{session.ActiveCardId}|{transition.EventId:D}|{transition.TransitionEffectId}|{renderResult.RenderedPreview.FrameCount}";
            if (SceneDirectorLogGate.ShouldLog("SD_TRANSITION_PREVIEW_RENDER_STORED", renderStoredSignature, renderStoredLogInterval, out var suppressedRenderStoredLogs))
            {
                SceneDirectorLogGate.WriteSuppressedSummary(Log, "SD_TRANSITION_PREVIEW_RENDER_STORED", renderStoredSignature, suppressedRenderStoredLogs, renderStoredLogInterval);
                Log.Debug(
                    "[SD_TRANSITION_PREVIEW_RENDER_STORED] CardId={CardId} EventId={EventId} Effect={EffectId} Frames={Frames} Size={Width}x{Height} Fps={Fps:F1} CacheEntries={CacheEntries}",
                    session.ActiveCardId ?? "<none>",
                    transition.EventId,
                    transition.TransitionEffectId ?? "<none>",
                    renderResult.RenderedPreview.FrameCount,
                    renderResult.RenderedPreview.Width,
                    renderResult.RenderedPreview.Height,
                    renderResult.RenderedPreview.FrameRate,
                    _transitionFrameCache.Count);
            }
            return true;
        }

        /// <summary>
        /// Unlike the local-effect getter it makes no kind check; the HasRenderedTransitionPreview
        /// flag and a frame-cache entry under the render key, or the cache key, are enough.
        /// </summary>
        public bool TryGetRenderedTransitionPreview(
            SceneDirectorPreviewState? preview,
            out SceneDirectorRenderedTransitionPreview? renderedPreview)
        {
            renderedPreview = null;

            if (preview is null || !preview.HasRenderedTransitionPreview)
            {
                return false;
            }

            var renderKey = preview.PreviewRenderKey ?? preview.CacheKey;
            return _transitionFrameCache.TryGet(renderKey, out renderedPreview) && renderedPreview is not null;
        }

        /// <summary>
        /// Transition frames always set the quality to Exact, unlike local-effect frames, whose
        /// label is inferred from size and frame rate.
        /// </summary>
        private void ApplyRenderedTransitionPreviewMetadata(
            SceneDirectorPreviewState? preview,
            SceneDirectorRenderedTransitionPreview? renderedPreview,
            bool fromCache)
        {
            preview!.HasRenderedTransitionPreview = true;
            preview!.TransitionPreviewFrameCount = renderedPreview!.FrameCount;
            preview!.TransitionPreviewWidth = renderedPreview!.Width;
            preview!.TransitionPreviewHeight = renderedPreview!.Height;
            preview!.TransitionPreviewFrameRate = renderedPreview!.FrameRate;
            preview!.TransitionPreviewRenderStatus = fromCache
                ? $"real transition preview ready from frame cache · {renderedPreview!.FrameCount} frames · {renderedPreview!.Width}x{renderedPreview!.Height}"
                : $"real transition preview ready · {renderedPreview!.FrameCount} frames · {renderedPreview!.Width}x{renderedPreview!.Height}";
            preview!.PreviewQuality = SceneDirectorPreviewQualityHint.Exact;
            preview!.PreviewSupportHint = preview!.TransitionPreviewRenderStatus;
            SceneDirectorEffectParityAudit.StampPreview(
                preview,
                kind: "Transition",
                effectId: renderedPreview.EffectId,
                renderKey: renderedPreview.RenderKey,
                frameCount: renderedPreview.FrameCount,
                width: renderedPreview.Width,
                height: renderedPreview.Height,
                fps: renderedPreview.FrameRate,
                status: preview.TransitionPreviewRenderStatus);
            if (!fromCache)
            {
                SceneDirectorEffectParityAudit.LogPreviewState(
                    preview,
                    "SD_PARITY_PREVIEW_TRANSITION_RENDERED");
            }

            LogDebugThrottled(
                "TransitionPreviewRenderedReady",
                $"{preview.CardId}|{renderedPreview.RenderKey}|{renderedPreview.FrameCount}|{fromCache}",
                "[SD_TRANSITION_PREVIEW_RENDER_READY] CardId={CardId} Effect={EffectId} Frames={Frames} Size={Width}x{Height} Fps={Fps:F1} FromCache={FromCache}",
                preview.CardId ?? "<none>",
                renderedPreview.EffectId,
                renderedPreview.FrameCount,
                renderedPreview.Width,
                renderedPreview.Height,
                renderedPreview.FrameRate,
                fromCache);
        }

        /// <summary>
        /// Marks the preview as a transition and resolves the source media at both boundaries. On
        /// success it records source tokens and paths and sets the render key to
        /// "cacheKey|TransitionSources|fingerprint". On failure the requested boundary ids stay as
        /// tokens, the render key falls back to the cache key, and the reason becomes the source
        /// status.
        /// </summary>
        private void ApplyTransitionPreviewSourceMetadata(
            SceneDirectorSessionState? session,
            SceneDirectorTransitionEvent? transition,
            SceneDirectorPreviewState? preview)
        {
            if (session is null || transition is null || preview is null)
            {
                return;
            }

            var story = _sessionController?.ActiveStoryData;
            var requestedStartToken = transition.BoundaryStartMediaUnitId ?? "<none>";
            var requestedEndToken = transition.BoundaryEndMediaUnitId ?? "<none>";
            var timingMapPath = story?.SceneDirectorBasePreviewTimingMapPath ?? "<none>";

            preview.IsTransitionPreview = true;
            preview.PreviewEffectId = transition.TransitionEffectId;
            preview.TransitionStartSourceToken = transition.BoundaryStartMediaUnitId;
            preview.TransitionEndSourceToken = transition.BoundaryEndMediaUnitId;
            Log.Debug(
                "[SD_TRANSITION_PREVIEW_SOURCE_RESOLVE_BEGIN] CardId={CardId} EventId={EventId} Effect={EffectId} RequestedStartToken={StartToken} RequestedEndToken={EndToken}",
                session.ActiveCardId ?? "<none>",
                transition.EventId,
                transition.TransitionEffectId ?? "<none>",
                requestedStartToken,
                requestedEndToken);

            if (!_transitionSourceResolver.TryResolve(story, transition, out var sourcePair, out var failureReason) || sourcePair is null)
            {
                preview.TransitionPreviewSourceStatus = failureReason;
                preview.PreviewRenderKey = preview.CacheKey;
                preview.PreviewSupportHint = string.IsNullOrWhiteSpace(failureReason)
                    ? "transition source resolver pending"
                    : "transition source pending · " + failureReason!;
                Log.Warning(
                    "[SD_TRANSITION_PREVIEW_SOURCE_RESOLVE_FAILED] CardId={CardId} EventId={EventId} Effect={EffectId} RequestedStartToken={StartToken} RequestedEndToken={EndToken} TimingMapPath={TimingMapPath} Reason={Reason} NextStep={NextStep}",
                    session.ActiveCardId ?? "<none>",
                    transition.EventId,
                    transition.TransitionEffectId ?? "<none>",
                    requestedStartToken,
                    requestedEndToken,
                    timingMapPath,
                    failureReason ?? "<none>",
                    "Check boundary metadata, BasePreviewTimingMap nodes, and whether both source files still exist.");
                LogWarningThrottled(
                    "TransitionPreviewSourceMissing",
                    $"{session.ActiveCardId}|{transition.EventId}|{failureReason}",
                    "[SD_TRANSITION_PREVIEW_SOURCE_PENDING] CardId={CardId} EventId={EventId} Effect={EffectId} Reason={Reason}",
                    session.ActiveCardId ?? "<none>",
                    transition.EventId,
                    transition.TransitionEffectId ?? "<none>",
                    failureReason);
                return;
            }

            preview.TransitionStartSourceToken = sourcePair.Start.SourceToken;
            preview.TransitionEndSourceToken = sourcePair.End.SourceToken;
            preview.TransitionStartSourcePath = sourcePair.Start.PhysicalPath;
            preview.TransitionEndSourcePath = sourcePair.End.PhysicalPath;
            preview.TransitionPreviewSourceFingerprint = sourcePair.CacheFingerprint;
            preview.TransitionPreviewSourceStatus = sourcePair.StatusText;
            // This runs on every event audition, including cache hits, so frames are always looked
            // up under the current source fingerprint.
            preview.PreviewRenderKey = string.Join("|", new[] { preview.CacheKey ?? string.Empty, "TransitionSources", sourcePair.CacheFingerprint });
            preview.PreviewSupportHint = sourcePair.HasVideoSource
                ? "real transition preview source pair ready · video-aware"
                : "real transition preview source pair ready";
            Log.Debug(
                "[SD_TRANSITION_PREVIEW_SOURCE_RESOLVE_OK] CardId={CardId} EventId={EventId} Effect={EffectId} ResolutionSource={ResolutionSource} HasVideoSource={HasVideoSource} StartToken={StartToken} EndToken={EndToken} Status={Status}",
                session.ActiveCardId ?? "<none>",
                transition.EventId,
                transition.TransitionEffectId ?? "<none>",
                sourcePair.ResolutionSource,
                sourcePair.HasVideoSource,
                sourcePair.Start.SourceToken,
                sourcePair.End.SourceToken,
                sourcePair.StatusText);
            LogDebugThrottled(
                "TransitionPreviewSourceResolved",
                $"{session.ActiveCardId}|{transition.EventId}|{sourcePair.CacheFingerprint}",
                "[SD_TRANSITION_PREVIEW_SOURCE_READY] CardId={CardId} EventId={EventId} Effect={EffectId} StartToken={StartToken} EndToken={EndToken} Source={Source}",
                session.ActiveCardId ?? "<none>",
                transition.EventId,
                transition.TransitionEffectId ?? "<none>",
                sourcePair.Start.SourceToken,
                sourcePair.End.SourceToken,
                sourcePair.ResolutionSource);
        }

        /// <summary>
        /// Snapshot of one request, holding its version, its token and its full cache key, which
        /// IsPreviewRequestCurrent compares with the latest state. A null key is stored as empty.
        /// </summary>
        private readonly struct PreviewRequest
        {
            public PreviewRequest(long version, CancellationToken token, string? cacheKey)
            {
                Version = version;
                Token = token;
                CacheKey = cacheKey ?? string.Empty;
            }

            public long Version { get; }

            public CancellationToken Token { get; }

            public string CacheKey { get; }
        }

        /// <summary>
        /// One stamp per telemetry channel: the last signature that was logged and when it was
        /// logged.
        /// </summary>
        private readonly struct PreviewTelemetryStamp
        {
            public PreviewTelemetryStamp(string signature, DateTime timestampUtc)
            {
                Signature = signature;
                TimestampUtc = timestampUtc;
            }

            public string Signature { get; }

            public DateTime TimestampUtc { get; }
        }
    }
}

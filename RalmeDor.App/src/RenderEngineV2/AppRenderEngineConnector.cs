/*
 * Connects the app to the render engine: the constructor builds a worker-limited scheduler and
 * engine and subscribes to the engine event bus for render and cancel requests. A render request
 * looks up the card, runs a ready-to-post check that can block it, then enqueues a job under a
 * per-card cancellation source that a cancel request can trigger. Interactive preview holds are
 * forwarded to the engine with a normalized reason. Static helpers pick an authoritative
 * video-story duration, decide which hook plan owns a render, clone a story card for render-only
 * changes, and spread beat-music clip offsets per preview variant.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Storage;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.RenderEngineV2;
using RalmeDor.Core.RenderEngineV2.Scheduler;
using RalmeDor.App.Features.ReadyToPost;
using RalmeDor.App.Features.Story.Integration.HookV2;
using RalmeDor.Core.Helpers;
using RalmeDor.App.Features.BeatMusic;

namespace RalmeDor.App.RenderEngineV2
{
    /// <summary>
    /// マルチアプリ対応統合版コネクター。RenderEngineを初期化後、イベントバスでレンダーリクエストを監聴し処理します。
    /// </summary>
    public partial class AppRenderEngineConnector
    {
        /// <summary>
        /// Returns the value held by _instance, so callers share one connector instead of
        /// constructing their own.
        /// </summary>
        public static AppRenderEngineConnector Instance => _instance.Value;

        /// <summary>
        /// Gives each preview variant its own source window inside every clip slot, then rebuilds
        /// beat matches and effect chips against the adjusted slots. Slots that are not clips, have
        /// no source path, or come from clips of 0.5s or less are kept unchanged.
        /// </summary>
        private static void ApplyVariantPreviewMediaDiversity(BeatMusicCardData data, string variantName)
        {
            if (data.MediaSlots == null || data.MediaSlots.Count == 0) return;

            List<BeatMusicMediaSlot> adjusted = new(data.MediaSlots.Count);
            // Counts only the clip slots that get adjusted, so skipped slots do not shift the
            // index that variant strategies use.
            int clipSeed = 0;
            foreach (BeatMusicMediaSlot slot in data.MediaSlots)
            {
                if (!string.Equals(slot.Kind, "Clip", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(slot.SourcePath))
                {
                    adjusted.Add(slot);
                    continue;
                }

                BeatMusicMediaEvidenceSummary? summary = data.MediaEvidence.FirstOrDefault(x =>
                    string.Equals(x.SourcePath, slot.SourcePath, StringComparison.OrdinalIgnoreCase));
                // Without evidence, the clip is assumed to run at least to the end of the current
                // window. Example: offset 3, slot 2s..4s gives 3 + 2 = 5s.
                double clipDuration = Math.Max(summary?.ClipDurationSeconds ?? 0, slot.SourceOffsetSeconds + Math.Max(0.25, slot.EndSeconds - slot.StartSeconds));
                if (clipDuration <= 0.5)
                {
                    adjusted.Add(slot);
                    continue;
                }

                double slotDuration = Math.Max(0.25, slot.EndSeconds - slot.StartSeconds);
                // Latest start that still fits the slot inside the clip. Example: a 10s clip and a
                // 2s slot give maxStart 8, so the offset stays in [0, 8].
                double maxStart = Math.Max(0, clipDuration - slotDuration);
                double offset = ResolveVariantSourceOffset(variantName, clipSeed, slot, summary, maxStart, slotDuration);
                // Appends to any existing evidence reason rather than replacing it, with one space
                // between the two parts.
                string reason = (slot.EvidenceReason ?? string.Empty).Trim();
                if (reason.Length > 0) reason += " ";
                reason += $"Variant window {variantName}: source {offset:0.000}s.";
                adjusted.Add(slot with
                {
                    SourceOffsetSeconds = Math.Round(offset, 3),
                    EvidenceReason = reason
                });
                clipSeed++;
            }

            data.MediaSlots = adjusted;

            // Beats and drops are limited to [0, duration]. Marker objects are used first; if
            // there are none, absolute marker seconds are shifted by the music segment start.
            double duration = Math.Max(1, data.EffectiveShortDurationSeconds());
            List<double> durBeats = data.BeatMarkers.Select(x => x.TimeSeconds).Where(x => x >= 0 && x <= duration).OrderBy(x => x).ToList();
            if (durBeats.Count == 0)
                durBeats = data.BeatMarkersSeconds.Select(x => x - data.MusicSegmentStartSeconds).Where(x => x >= 0 && x <= duration).OrderBy(x => x).ToList();

            List<double> drops = data.BeatMarkers.Where(x => x.IsDrop).Select(x => x.TimeSeconds).Where(x => x >= 0 && x <= duration).OrderBy(x => x).ToList();
            if (drops.Count == 0)
                drops = data.DropMarkersSeconds.Select(x => x - data.MusicSegmentStartSeconds).Where(x => x >= 0 && x <= duration).OrderBy(x => x).ToList();

            // With no beats at all, a half-second grid is used. Example: duration 3 gives 0, 0.5,
            // … 2.5, and duration 1 gives 0 and 0.5.
            if (durBeats.Count == 0) durBeats = Enumerable.Range(0, Math.Max(2, (int)Math.Round(duration * 2))).Select(i => i * 0.5).Where(x => x <= duration).ToList();
            // Two default drops at 42% and 84% of the duration. Example: 10s gives 4.2 and 8.4; 1s
            // gives 0.5 and 0.84.
            if (drops.Count == 0) drops = new List<double> { Math.Max(0.5, duration * 0.42), Math.Max(0.8, duration * 0.84) };

            // Runs after MediaSlots is replaced so matches and effects see the new source offsets.
            BeatMusicBeatMediaMatcher.BuildMatches(data, duration, durBeats, drops);
            data.EffectChips = BeatMusicEffectDirector.BuildEffects(data, duration, durBeats, drops);
        }

        /// <summary>
        /// Starts from the variant strategy's ratio of maxStart, seeded by a stable hash of
        /// variant, label and path. Named variants then pull the offset toward the action peak or
        /// best window, and the result is clamped to [0, maxStart]. A maxStart of 0.001 or less
        /// always gives 0.
        /// </summary>
        private static double ResolveVariantSourceOffset(string variantName, int slotIndex, BeatMusicMediaSlot slot, BeatMusicMediaEvidenceSummary? summary, double maxStart, double slotDuration)
        {
            if (maxStart <= 0.001) return 0;
            var strategy = BeatMusicVariantStrategy.Resolve(variantName);
            double actionPeak = summary?.ClipActionPeakSeconds ?? slot.ClipActionPeakSeconds;
            double bestStart = summary?.BestSourceWindowStartSeconds ?? slot.SourceOffsetSeconds;
            double offset = strategy.SourceRatio(slotIndex, 0, StableSeed(variantName, slot.Label, slot.SourcePath ?? string.Empty)) * maxStart;

            // Variant C places the peak 20%, 31% or 42% into the slot, rotating by slot index.
            // Example: peak 5s, 2s slot, index 1 gives 5 - 2*0.31 = 4.38s.
            if (variantName == "Variant C" && actionPeak > 0.01)
                offset = actionPeak - slotDuration * (0.20 + (slotIndex % 3) * 0.11);
            else if (variantName == "Variant B" && actionPeak > 0.01)
                offset = Lerp(offset, Math.Max(0, actionPeak - slotDuration * 0.48), 0.38);
            else if (variantName == "Variant A")
                offset = Lerp(offset, bestStart, 0.18);
            else if (variantName == "Variant D" && actionPeak > 0.01)
                offset = Lerp(offset, actionPeak - slotDuration * 0.30, 0.54);
            return ClampPreviewValue(offset, 0, maxStart);
        }

        /// <summary>
        /// Hashes the invariant-culture text of each part. Each character is XORed into the hash,
        /// then the hash is multiplied, and unchecked lets the value wrap. The same inputs give the
        /// same seed across runs, unlike string.GetHashCode.
        /// </summary>
        private static int StableSeed(params object[] parts)
        {
            unchecked
            {
                int hash = 216613626;
                foreach (object part in parts)
                {
                    string text = Convert.ToString(part, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                    for (int i = 0; i < text.Length; i++)
                        hash = (hash ^ text[i]) * 16777619;
                }
                // Math.Abs throws on int.MinValue, so that one value becomes 0 and the result is
                // always non-negative.
                return Math.Abs(hash == int.MinValue ? 0 : hash);
            }
        }

        private static double Lerp(double a, double b, double t)
        {
            // t is clamped to [0, 1], so the result always lies between a and b.
            return a + (b - a) * ClampPreviewValue(t, 0, 1);
        }

        private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _jobPollers = new();
        private readonly Render.RenderProgressAdapter _progressAdapter = new();
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<bool>> _jobCompletions = new();
        private readonly ConcurrentDictionary<Guid, bool> _gpuFallbackNoticesShown = new();
        /// <summary>
        /// One cancellation source per card id for external render requests; it is replaced,
        /// released or cancelled by the three methods below.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _externalRenderCancellations = new();

        public AppRenderEngineConnector()
        {
            try
            {
                var configProvider = new InlineConfigProvider(new RalmeDor.Core.RenderEngineV2.RenderEngineConfig());
                // Caps concurrent work at 2 CPU, 1 GPU and 4 TTS workers for the scheduler built
                // below.
                var quota = new WorkerQuota { MaxCpuWorkers = 2, MaxGpuWorkers = 1, MaxTtsWorkers = 4 };
                
                try
                {
                    // 多重購読防止のため、いったん解除してから登録
                    RalmeDor.Core.Infrastructure.EngineEventBus.RenderRequested -= OnExternalRenderRequested;
                    RalmeDor.Core.Infrastructure.EngineEventBus.RenderRequested += OnExternalRenderRequested;
                    RalmeDor.Core.Infrastructure.EngineEventBus.RenderCancelRequested -= OnExternalRenderCancelRequested;
                    RalmeDor.Core.Infrastructure.EngineEventBus.RenderCancelRequested += OnExternalRenderCancelRequested;
                    BootLog.Information("[ENGINEV2_EVENTBUS_WIRED] RenderRequested handler attached.");
                }
                catch (Exception ex)
                {
                    // A failed wiring is only logged, so the engine still starts, but bus-driven
                    // render and cancel requests will not reach this connector.
                    BootLog.Warning(ex, "[ENGINEV2_EVENTBUS_WIRE_FAIL] Failed to wire RenderRequested event. EngineV2 will continue without external render-request events. Fix=Check EngineEventBus implementation.");
                }

                var limiter = new WorkerLimiter(quota);
                var rules = new PriorityRules();
                var scheduler = new RenderScheduler(limiter, rules);
                _engine = new RenderEngine(scheduler, configProvider);
                BootLog.Information("[ENGINEV2_INIT] RenderEngineV2 successfully initialized.");
            }
            catch (Exception ex)
            {
                BootLog.Error(ex, "[ENGINEV2_INIT_FAIL] RenderEngineV2 failed to initialize.");
                // Rethrowing makes construction itself fail, so no connector exists without an
                // engine.
                throw; // RenderEngine 初期化失敗は致命的
            }
        }

        /// <summary>
        /// Build a job from an existing card and enqueue it. Keeps job uniqueness per-card (existing job will be replaced).
        /// </summary>
        public async Task<Guid> EnqueueCardRenderAsync(object card, CancellationToken ct = default)
        {
            // Only ObdemexCardData can be turned into a job; any other object throws
            // NotImplementedException. The job id is returned once the engine has accepted the
            // enqueue.
            if (card is RalmeDor.Core.Obdemex.Models.ObdemexCardData cc)
            {
                var job = BuildJobFromCard(cc);

                await _engine.EnqueueJobAsync(job, ct).ConfigureAwait(false);
                return job.JobId;
            }
            else
            {
                throw new NotImplementedException("Use EnqueueCardRenderAsync(ObdemexCardData) instead.");
            }
        }


        /// <summary>
        /// Removes characters the platform disallows in file names. If nothing visible remains,
        /// "render" is returned. Example: "a:b" becomes "ab" where ':' is invalid.
        /// </summary>
        private static string SanitizeFileName(string input)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var sanitized = new string(input.Where(c => !invalid.Contains(c)).ToArray());
            return string.IsNullOrWhiteSpace(sanitized) ? "render" : sanitized.Trim();
        }

        /// <summary>
        /// Registers a new source for the card. If one already exists, it is cancelled and disposed
        /// so the older request stops, and the new source takes its place.
        /// </summary>
        private CancellationTokenSource CreateExternalRenderCts(Guid cardId)
        {
            var cts = new CancellationTokenSource();
            return _externalRenderCancellations.AddOrUpdate(
                cardId,
                cts,
                (_, old) =>
                {
                    // Errors from cancelling or disposing the old source are ignored so the
                    // replacement always happens.
                    try { old.Cancel(); old.Dispose(); } catch { }
                    return cts;
                });
        }

        /// <summary>
        /// Removes the entry only if it is still the source passed in, so a request that finishes
        /// late does not drop a newer request's source.
        /// </summary>
        private void ReleaseExternalRenderCts(Guid cardId, CancellationTokenSource cts)
        {
            if (_externalRenderCancellations.TryGetValue(cardId, out var current) && ReferenceEquals(current, cts))
                _externalRenderCancellations.TryRemove(cardId, out _);
        }

        private void OnExternalRenderCancelRequested(Guid cardId)
        {
            try
            {
                // Taking the source out of the dictionary first means a repeated cancel for the
                // same card finds nothing and reports no active render. The cancelled event is
                // raised only when a source was actually found.
                if (_externalRenderCancellations.TryRemove(cardId, out var cts))
                {
                    cts.Cancel();
                    cts.Dispose();
                    RalmeDor.App.UI.UiFeedback.Toast("Render cancellation requested.");
                    Log.Information("[ENGINEV2_EXT_RENDER_CANCEL_REQUESTED] CardId={CardId}", cardId);
                    RalmeDor.Core.Infrastructure.EngineEventBus.RaiseCardRenderCancelled(cardId);
                }
                else
                {
                    RalmeDor.App.UI.UiFeedback.Toast("No active render found for this card.");
                    Log.Information("[ENGINEV2_EXT_RENDER_CANCEL_NO_ACTIVE] CardId={CardId}", cardId);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[ENGINEV2_EXT_RENDER_CANCEL_FAIL] CardId={CardId}", cardId);
            }
        }

        /// <summary>
        /// async void event handler: every failure must be caught here, since nothing awaits this
        /// method to observe an exception.
        /// </summary>
        private async void OnExternalRenderRequested(Guid cardId)
        {
            try
            {
                var card = RalmeDor.Core.Obdemex.Storage.GlobalCardStorage.Get(cardId);
                if (card is null)
                {
                    Log.Warning("[ENGINEV2_EXT_RENDER_IGNORED] Card not found. CardId={CardId}", cardId);
                    return;
                }

                var readyCheck = new ReadyToPostCheckService().Evaluate(card);
                // Blocking checks stop the request before any cancellation source is created.
                // Warnings alone still let the render go ahead with a status note.
                if (readyCheck.BlocksRender)
                {
                    Log.Warning("[READY_TO_POST_RENDER_BLOCKED] CardId={CardId} Title={Title} Summary={Summary} Blockers={Blockers}", card.Id, readyCheck.Title, readyCheck.Summary, readyCheck.BlockerCount);
                    RalmeDor.App.UI.UiFeedback.Toast(readyCheck.Title);
                    RalmeDor.App.UI.UiFeedback.SetStatus(readyCheck.Summary);
                    RalmeDor.App.UI.UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(5));
                    return;
                }

                if (readyCheck.WarningCount > 0)
                {
                    Log.Information("[READY_TO_POST_RENDER_AMBER_ALLOWED] CardId={CardId} Title={Title} Summary={Summary} Warnings={Warnings}", card.Id, readyCheck.Title, readyCheck.Summary, readyCheck.WarningCount);
                    RalmeDor.App.UI.UiFeedback.SetStatus("Rendering with notes: " + readyCheck.Summary);
                    RalmeDor.App.UI.UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(4));
                }

                Log.Information("[ENGINEV2_EXT_RENDER_ENQUEUE] CardId={CardId}", card.Id);
                // The source covers only the enqueue call below. It is released and disposed when
                // this handler returns, so a later cancel request finds no entry for the card.
                using var renderCts = CreateExternalRenderCts(card.Id);
                try
                {
                    await EnqueueCardRenderAsync(card, renderCts.Token).ConfigureAwait(false);
                }
                finally
                {
                    ReleaseExternalRenderCts(card.Id, renderCts);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[ENGINEV2_EXT_RENDER_FAIL] CardId={CardId}", cardId);
            }
        }

        /// <summary>
        /// Forwards a playback hold to the engine and returns a hold object with the same
        /// normalized reason, even when the engine call failed. Blank reasons become
        /// "InteractivePreview", matching the end method so begin and end pair up.
        /// </summary>
        public IDisposable BeginInteractivePreviewPlayback(string reason)
        {
            string safeReason = string.IsNullOrWhiteSpace(reason) ? "InteractivePreview" : reason.Trim();
            try
            {
                _engine.BeginInteractivePreviewPlayback(safeReason);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[RENDER_INTERACTIVE_HOLD_BEGIN_FAIL] Reason={Reason}", safeReason);
            }

            return new InteractivePreviewHold(this, safeReason);
        }

        public void EndInteractivePreviewPlayback(string reason)
        {
            string safeReason = string.IsNullOrWhiteSpace(reason) ? "InteractivePreview" : reason.Trim();
            try
            {
                _engine.EndInteractivePreviewPlayback(safeReason);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[RENDER_INTERACTIVE_HOLD_END_FAIL] Reason={Reason}", safeReason);
            }
        }

        /// <summary>
        /// Keep VS audio/story end authoritative for render and preview.
        /// </summary>
        private static double ResolveAuthoritativeVideoStoryDurationSeconds(VideoStoryCardData? vs)
        {
            // Checks sources in this order and takes the first one above 0.05s: the probed custom
            // narration file, the probed single reused voice file, the stored narration duration,
            // story end, beat 3 start, and beat 2 start plus 1s. It returns 0 when none applies.
            if (vs is null) return 0;

            string? narrationPath = vs.Audio?.UseCustomNarrationAudio == true
                && !string.IsNullOrWhiteSpace(vs.Audio.CustomNarrationAudioPath)
                && File.Exists(vs.Audio.CustomNarrationAudioPath)
                    ? vs.Audio.CustomNarrationAudioPath
                    : null;

            if (!string.IsNullOrWhiteSpace(narrationPath))
            {
                try
                {
                    double probedNarration = RalmeDor.Core.Helpers.FfmpegHelper.ProbeAudioDurationSeconds(narrationPath);
                    if (probedNarration > 0.05) return probedNarration;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[VS_BUILD_AUDIO_PROBE_FAIL] Audio={Audio}", narrationPath);
                }
            }

            // Take(2) is enough to tell whether exactly one distinct, existing voice file is
            // shared by all narration lines. With two or more, no probe is made and the stored
            // values are used.
            var reusableNarrationPaths = vs.GetNarrationLines()
                .Select(line => (line.VoiceAudioPath ?? string.Empty).Trim())
                .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(2)
                .ToList();
            if (reusableNarrationPaths.Count == 1)
            {
                string soleNarrationPath = reusableNarrationPaths[0];
                try
                {
                    double probedNarration = RalmeDor.Core.Helpers.FfmpegHelper.ProbeAudioDurationSeconds(soleNarrationPath);
                    if (probedNarration > 0.05) return probedNarration;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[VS_BUILD_REUSABLE_AUDIO_PROBE_FAIL] Audio={Audio}", soleNarrationPath);
                }
            }

            if (vs.NarrationDurationSeconds > 0.05) return vs.NarrationDurationSeconds;
            if (vs.StoryEndSeconds > 0.05) return vs.StoryEndSeconds;
            if (vs.Beat3StartSeconds.HasValue && vs.Beat3StartSeconds.Value > 0.05) return vs.Beat3StartSeconds.Value;
            // Beat 2 start is padded by one second. Example: 6.0 gives 7.0.
            if (vs.Beat2StartSeconds.HasValue && vs.Beat2StartSeconds.Value > 0.05) return vs.Beat2StartSeconds.Value + 1.0;

            return 0;
        }
        private static bool HasEffectiveBeatStructure(VideoStoryCardData? vs)
        {
            if (vs is null) return false;
            // Any scene-director render signal counts as a plan, and a plan overrides beat
            // markers, so beat structure counts only when no plan exists.
            bool hasPlan = vs.SceneDirectorRenderOverrideEnabled
                || (vs.SceneDirectorProjectedPlan?.RenderEventCount ?? 0) > 0
                || vs.SceneDirector?.HasAnyEvents() == true
                || vs.SceneDirector?.HasAnyTargets() == true
                || vs.SceneDirector?.HasAnyMoodFields() == true
                || vs.SceneDirector?.HasAnyAttentionFields() == true;
            if (hasPlan) return false;
            return vs.BeatMarkersEnabled || (vs.Beat2StartSeconds.HasValue && vs.Beat2StartSeconds.Value > 0.05) || (vs.Beat3StartSeconds.HasValue && vs.Beat3StartSeconds.Value > 0.05);
        }

        private static bool IsAuthorityLockedHookPlan(HookPlan? plan)
        {
            return plan?.HookAuthorityLocked == true;
        }

        private static bool HasHookExecutionPlan(HookPlan? plan)
        {
            return plan?.HookExecutionPlan is not null;
        }

        private static bool IsHookMasterPlanSource(string? source)
        {
            // Matches sources whose text starts with "HOOK_EXECUTION", ignoring case.
            return !string.IsNullOrWhiteSpace(source)
                && source.StartsWith("HOOK_EXECUTION", StringComparison.OrdinalIgnoreCase);
        }

        private static HookPlan? ResolveEffectiveHookPlan(VideoStoryCardData? vs)
        {
            // Use the shared resolver so Package-side save/check code sees the same
            // Hook Plan that the render path uses.
            return HookAuthorityStateResolver.ResolveAppliedAuthorityPlan(vs, allowUpgrade: true);
        }

        private static bool HasAnyHookPlanCandidate(VideoStoryCardData? vs)
        {
            var hook = vs?.HookEngine;
            if (hook is null) return false;

            // Keep package-side no-plan detection authority aligned with resolver behavior.
            if (HookAuthorityStateResolver.ResolveAppliedAuthorityPlan(vs, allowUpgrade: false) is not null)
                return true;

            // Suggestion presence alone is not authority-capable.
            return hook.Suggestions.Any(x => x?.Plan is not null);
        }

        /// <summary>
        /// Explains, for the error message, why no locked plan was found. The checks run in order
        /// (applied plan, selected suggestion, any suggestion) and the first failing one is
        /// reported.
        /// </summary>
        private static string ResolveHookAuthorityMissReason(VideoStoryCardData? vs)
        {
            var hook = vs?.HookEngine;
            if (hook is null) return "NoHookState";

            if (hook.AppliedPlan is not null && !IsAuthorityLockedHookPlan(hook.AppliedPlan))
                return "AppliedPlanMissingAuthorityLock";

            // The bounds check lets a negative or stale selected index fall through to the general
            // suggestion check.
            if (hook.SelectedSuggestionIndex >= 0 && hook.SelectedSuggestionIndex < hook.Suggestions.Count)
            {
                var selectedPlan = hook.Suggestions[hook.SelectedSuggestionIndex]?.Plan;
                if (selectedPlan is not null && !IsAuthorityLockedHookPlan(selectedPlan))
                    return "SelectedSuggestionMissingAuthorityLock";
            }

            bool hasUnlockedSuggestion = hook.Suggestions.Any(x => x?.Plan is not null && !IsAuthorityLockedHookPlan(x.Plan));
            if (hasUnlockedSuggestion)
                return "SuggestionsPresentButNotAuthorityLocked";

            return "NoAuthorityPlan";
        }

        /// <summary>
        /// Returns null when there is no hook state, nothing applied or suggested, no resolved
        /// plan, or the plan is not authority-locked. Those cases leave the render to other paths.
        /// A locked plan without an execution plan throws instead.
        /// </summary>
        private static HookPlan? EnsureHookAuthorityOwnership(VideoStoryCardData? vs)
        {
            var hook = vs?.HookEngine;
            if (hook is null) return null;

            if (hook.AppliedPlan is null && !hook.Suggestions.Any())
                return null;

            var plan = HookAuthorityStateResolver.ResolveAppliedAuthorityPlan(vs, allowUpgrade: true);
            if (plan is null)
                return null;

            if (!IsAuthorityLockedHookPlan(plan))
                return null;

            if (!HasHookExecutionPlan(plan))
            {
                throw new InvalidOperationException(
                    "[VS_HOOK_EXECUTION_REQUIRED] Hook Engine must remain the sole owner from apply to render. " +
                    "Fix=Open Hook Engine, apply an authority-locked plan that already contains HookExecutionPlan, then render. " +
                    $"Reason={ResolveHookAuthorityMissReason(vs)}.");
            }

            return plan;
        }

        private static VideoStoryCardData CloneVideoStoryForRenderOverlay(VideoStoryCardData source)
        {
            if (source is null)
                throw new ArgumentNullException(nameof(source));

            // Keep the normal card object untouched. Hook Engine overwrites many visual fields;
            // writing that render-only plan straight into the user card is what could leak into
            // manual VideoStory rendering. Copy public scalar/object properties, then detach
            // collections so Clips/StoryLines/Media lists cannot be mutated through the clone.
            var clone = new VideoStoryCardData();
            // Only public instance properties that can be both read and written are copied. Values
            // are assigned by reference, so non-collection objects remain shared with the source
            // card.
            foreach (var property in typeof(VideoStoryCardData).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || !property.CanWrite)
                    continue;

                if (property.Name == nameof(VideoStoryCardData.Clips)
                    || property.Name == nameof(VideoStoryCardData.StoryLines)
                    || property.Name == nameof(VideoStoryCardData.OrderedStillImagePaths)
                    || property.Name == nameof(VideoStoryCardData.AdditionalImagePaths))
                {
                    continue;
                }

                try
                {
                    // A failed property copy leaves the clone's default value for that property.
                    property.SetValue(clone, property.GetValue(source));
                }
                catch
                {
                    // Keep rendering resilient against older cards or optional properties added/removed across versions.
                }
            }

            // New collections hold the same element references as the source, so adding or
            // removing items on the clone does not change the card's lists.
            clone.Clips = source.Clips is { } clips
                ? new System.Collections.ObjectModel.ObservableCollection<VideoStoryClipData>(clips)
                : new System.Collections.ObjectModel.ObservableCollection<VideoStoryClipData>();
            clone.StoryLines = source.StoryLines is { } lines
                ? new System.Collections.ObjectModel.ObservableCollection<VideoStoryLineData>(lines)
                : new System.Collections.ObjectModel.ObservableCollection<VideoStoryLineData>();
            clone.OrderedStillImagePaths = source.OrderedStillImagePaths is { } stills
                ? new System.Collections.ObjectModel.ObservableCollection<string>(stills)
                : new System.Collections.ObjectModel.ObservableCollection<string>();
            clone.AdditionalImagePaths = source.AdditionalImagePaths is { } evidence
                ? new System.Collections.ObjectModel.ObservableCollection<string>(evidence)
                : new System.Collections.ObjectModel.ObservableCollection<string>();

            return clone;
        }
    }
}

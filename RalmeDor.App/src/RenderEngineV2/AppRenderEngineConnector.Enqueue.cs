/*
 * Queues card renders and turns every refusal or failure into a short message for the user. Each
 * public entry runs gates first (null card, Ranking kind, license, and for VideoStory in the
 * fire-and-forget path a ready-to-post check), then a toolchain check, and only then builds and
 * queues an engine job. After queueing, each route registers the job-to-card mapping, raises a
 * pending event, notifies the progress adapter and starts progress polling, and failures in those
 * steps are only logged. The waiting variant puts a completion source into _jobCompletions before
 * queueing and returns its result. _lastRenderFailureUserMessage holds the most recent user-facing
 * reason across calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RalmeDor.App.Services;
using RalmeDor.App.UI;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.RenderEngineV2;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.VideoStory.Metamorphosis;
using RalmeDor.Core.Services;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Models;
using RalmeDor.App.Services.Rendering.Ranking;
using RalmeDor.App.Render;
using RalmeDor.App.Features.ReadyToPost;
using RalmeDor.App.ObdemexCanvas.Views;
using Serilog;

namespace RalmeDor.App.RenderEngineV2
{
    /// <summary>
    /// Connects AIAutomationMaker render triggers with EngineV2 RenderEngine.
    /// </summary>
    public partial class AppRenderEngineConnector
    {
        /// <summary>
        /// Returns true only when the license service allows the Render feature for this card and
        /// route tag. A denial shows the service's reason as a toast and as status, cleared after 6
        /// seconds. If the check itself throws, the exception is logged and false is returned, so
        /// rendering stays blocked whenever the license state cannot be read.
        /// </summary>
        private bool EnsureLicenseAllowsRender(Guid cardId, string routeTag)
        {
            try
            {
                if (!Core.Licensing.LicenseService.Instance.IsCardFeatureAllowed(
                        Core.Licensing.LicenseFeatures.Render,
                        cardId,
                        routeTag,
                        out var reason))
                {
                    Log.Warning("[LIC_GATE_RENDER_BLOCK] Route={Route} Card={CardId} Reason={Reason}", routeTag, cardId, reason);
                    UiFeedback.Toast(reason);
                    UiFeedback.SetStatus(reason);
                    UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(6));
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[LIC_GATE_RENDER_FAILCLOSED] Route={Route} Card={CardId}", routeTag, cardId);
                UiFeedback.Toast("License check failed. Rendering/export is disabled.");
                return false;
            }
        }

        // -------------------------------------------------------
        // 1) IAutomationHook compatibility: enqueue one card
        // -------------------------------------------------------
        public async Task<bool> EnqueueCardRenderAsync(ObdemexCardData card, CancellationToken ct = default)
        {
            // A null card returns false with no user feedback and leaves
            // _lastRenderFailureUserMessage unchanged.
            if (card == null)
                return false;

            // Ranking cards are turned away before any license or toolchain work, and the reason
            // is kept in _lastRenderFailureUserMessage so callers can show it later.
            if (card.Kind == ObdemexCardKind.Ranking)
            {
                _lastRenderFailureUserMessage = "Ranking Card is disabled for Early Access.";
                Log.Information("[EA_RANKING_RENDER_BLOCKED] Card={CardId} Route=EnqueueCardRenderAsync", card.Id);
                UiFeedback.Toast(_lastRenderFailureUserMessage);
                UiFeedback.SetStatus(_lastRenderFailureUserMessage);
                UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(5));
                return false;
            }

            if (card.Kind == ObdemexCardKind.VideoStory)
            {
                // Only VideoStory cards get the ready-to-post evaluation. When it blocks, the
                // Summary becomes the stored failure message and the status text, while the
                // shorter Title is what appears in the toast.
                var readyResult = new ReadyToPostCheckService().Evaluate(card);
                if (readyResult.BlocksRender)
                {
                    _lastRenderFailureUserMessage = readyResult.Summary;
                    Log.Warning("[READY_TO_POST_QUEUE_BLOCK] Card={CardId} Title={Title} Summary={Summary} Blockers={Blockers}",
                        card.Id, readyResult.Title, readyResult.Summary, readyResult.BlockerCount);
                    UiFeedback.Toast(readyResult.Title);
                    UiFeedback.SetStatus(readyResult.Summary);
                    UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(5));
                    return false;
                }
            }

            // The license is checked after the kind and ready-to-post gates, so a card that those
            // gates reject never reaches the license service.
            if (!EnsureLicenseAllowsRender(card.Id, nameof(EnqueueCardRenderAsync)))
                return false;

            // The previous failure message is cleared only after every gate has passed, so a later
            // failure inside the try block can set a fresh message.
            _lastRenderFailureUserMessage = null;

            try
            {
                // A false result here returns without reaching the catch, so
                // PublishRenderFailureToUser is not called for a declined toolchain install.
                if (!await EnsureRenderToolchainReadyOrOfferInstallAsync(card, ct).ConfigureAwait(false))
                    return false;

                // Keep FFmpeg status fresh (lazy/startup - will not block)
                await FfmpegHelper.CheckStatusAsync();

                if (card.Kind == ObdemexCardKind.Ranking)
                {
                    return await EnqueueRankingRenderAsync(card, ct);
                }

                if (card.Kind == ObdemexCardKind.VideoStory)
                {
                    // Route ObdeMex VideoStory through the real Metamorphosis renderer/preview contract when the story is eligible.
                    // Fall back to the regular VideoStory render path for non-Metamorphosis VideoStory jobs.
                    if (await TryEnqueueVideoStoryMetamorphosisAsync(card, ct).ConfigureAwait(false))
                        return true;

                    // Reached when the Metamorphosis route did not take the card. Its result is
                    // returned directly, so this method adds no registration, events or polling of
                    // its own for VideoStory cards.
                    return await EnqueueVideoStoryRenderAsync(card, ct);
                }

                // Every other kind builds a job from the card and queues it. Only a failure up to
                // and including EnqueueJobAsync makes this method return false.
                var job = BuildJobFromCard(card);

                await _engine.EnqueueJobAsync(job, ct);

                try
                {
                    // Maps the engine job id back to the card id. A failure is logged and ignored
                    // because the job is already queued.
                    RenderJobRegistry.Register(job.JobId, card.Id);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[JOBMAP_REGISTER_FAIL]");
                }

                try
                {
                    EngineEventBus.RaiseCardRenderPending(card.Id);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[EVENTBUS_RAISE_FAIL] Event=CardRenderPending Card={CardId}", card.Id);
                }

                Log.Information("[ENGINE_JOB_ENQUEUED] Card={CardId} Slides={Slides}", card.Id, job.Slides?.Count ?? 0);
                Log.Information("[ENGINEV2_JOB] Card={CardId} Job={JobId}", card.Id, job.JobId);

                // notify adapter that we started a render for this card
                try
                {
                    // The adapter is told about the new job before polling starts, so progress
                    // reported by polling refers to a render the adapter already knows.
                    _progressAdapter.OnRenderStarted(card, job.JobId);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[ADAPTER_ONRENDERSTART_FAIL] Card={CardId} Job={JobId}", card.Id, job.JobId);
                }

                // start polling for progress (fire-and-forget)
                StartProgressPolling(card, job.JobId, ct, suppressProgressEvents: false); // intentionally fire-and-forget
                // True means the job was queued, not that it rendered; the outcome arrives later
                // through polling and events.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the toolchain check, the status refresh, job building or
                // queueing ends here. Cancellation through ct is handled the same way and returns
                // false with a user message.
                PublishRenderFailureToUser(card.Id, ex, "ENGINEV2_JOB_FAIL");
                Log.Error(ex, "[ENGINEV2_JOB_FAIL] Card={CardId}", card.Id);
                return false;
            }
        }

        /// <summary>
        /// Enqueue a single card for rendering and await job completion (or timeout).
        /// Returns true only if the RenderEngine reports Completed.
        /// </summary>
        public async Task<bool> EnqueueCardRenderAndWaitAsync(ObdemexCardData card, CancellationToken ct = default)
        {
            // Follows the same gates as EnqueueCardRenderAsync except for the ready-to-post check.
            // VideoStory cards are not routed separately here and go through BuildJobFromCard like
            // other kinds.
            if (card == null)
                return false;

            if (card.Kind == ObdemexCardKind.Ranking)
            {
                _lastRenderFailureUserMessage = "Ranking Card is disabled for Early Access.";
                Log.Information("[EA_RANKING_RENDER_BLOCKED] Card={CardId} Route=EnqueueCardRenderAndWaitAsync", card.Id);
                UiFeedback.Toast(_lastRenderFailureUserMessage);
                UiFeedback.SetStatus(_lastRenderFailureUserMessage);
                UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(5));
                return false;
            }

            if (!EnsureLicenseAllowsRender(card.Id, nameof(EnqueueCardRenderAndWaitAsync)))
                return false;

            _lastRenderFailureUserMessage = null;

            try
            {
                if (!await EnsureRenderToolchainReadyOrOfferInstallAsync(card, ct).ConfigureAwait(false))
                    return false;

                // Keep FFmpeg status fresh (lazy/startup - will not block)
                await FfmpegHelper.CheckStatusAsync();

                if (card.Kind == ObdemexCardKind.Ranking)
                {
                    return await EnqueueRankingRenderAsync(card, waitForCompletion: true, ct).ConfigureAwait(false);
                }

                var job = BuildJobFromCard(card);

                // Register a completion source for the job
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The completion source is stored under the job id before the job is queued, so a
                // completion that polling sees right after queueing still finds it.
                // RunContinuationsAsynchronously stops the awaiting caller's continuation from
                // running inline on the thread that completes the source. The method's final await
                // returns whatever value that completion source is given.
                _jobCompletions[job.JobId] = tcs;

                await _engine.EnqueueJobAsync(job, ct);

                try
                {
                    RenderJobRegistry.Register(job.JobId, card.Id);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[JOBMAP_REGISTER_FAIL]");
                }

                try
                {
                    EngineEventBus.RaiseCardRenderPending(card.Id);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[EVENTBUS_RAISE_FAIL] Event=CardRenderPending Card={CardId}", card.Id);
                }

                Log.Information("[ENGINE_JOB_ENQUEUED] Card={CardId} Slides={Slides}", card.Id, job.Slides?.Count ?? 0);
                Log.Information("[ENGINEV2_JOB] Card={CardId} Job={JobId}", card.Id, job.JobId);

                // notify adapter
                try
                {
                    // An adapter failure is logged and the method still goes on to poll and wait
                    // for the job result.
                    _progressAdapter.OnRenderStarted(card, job.JobId);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[ADAPTER_ONRENDERSTART_FAIL] Card={CardId} Job={JobId}", card.Id, job.JobId);
                }

                // start polling, and return when the EngineV2 job completes or polling loop ends
                StartProgressPolling(card, job.JobId, ct, suppressProgressEvents: false);

                // Wait for job completion (completion source will be completed when polling sees job complete)
                return await tcs.Task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The route tag differs from the fire-and-forget path, so logs show which entry
                // point failed.
                PublishRenderFailureToUser(card.Id, ex, "ENGINEV2_JOB_FAIL_WAIT");
                Log.Error(ex, "[ENGINEV2_JOB_FAIL_WAIT] Card={CardId}", card?.Id);
                return false;
            }
        }

        /// <summary>
        /// Publish a short user-facing reason when the render queue attempt fails.
        /// </summary>
        private void PublishRenderFailureToUser(Guid cardId, Exception ex, string routeTag)
        {
            // The whole feedback step is guarded because callers run it from their own catch
            // blocks, where a second exception would escape to the caller. This status stays for 8
            // seconds, longer than the 5 and 6 second gate messages.
            try
            {
                var message = BuildRenderFailureUserMessage(ex);
                _lastRenderFailureUserMessage = message;
                Log.Warning("[RENDER_USER_FIX_HINT] Route={Route} Card={CardId} Message={Message}", routeTag, cardId, message);
                UiFeedback.Toast(message);
                UiFeedback.SetStatus(message);
                UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(8));
            }
            catch (Exception feedbackEx)
            {
                Log.Warning(feedbackEx, "[RENDER_USER_FIX_HINT_FAIL] Route={Route} Card={CardId}", routeTag, cardId);
            }
        }

        private static string BuildRenderFailureUserMessage(Exception ex)
        {
            // Matching uses the full ToString text, which includes the exception type, message,
            // inner exceptions and stack trace, so a tag raised deep inside a wrapped exception is
            // still found. A null exception gives an empty string and falls through to the generic
            // message.
            var text = (ex?.ToString() ?? string.Empty);
            if (text.Contains("[VS_SD_IMAGE_ROUTING_FAILED]", StringComparison.OrdinalIgnoreCase))
                return "Render blocked: Scene Director has an effect outside the current image timing. Open Scene Director, move the final effect onto the last image, then save and render again.";
            // The specific tags are checked before the broad "ffmpeg" match. For example, an
            // exception whose message starts with [VS_BUILD_IMAGE_SLIDE_INVALID] and whose stack
            // trace mentions ffmpeg still gets the missing-image message.
            if (text.Contains("[VS_BUILD_IMAGE_SLIDE_INVALID]", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("[VS_TIMELINE_IMAGE_SOURCE_UNRESOLVED]", StringComparison.OrdinalIgnoreCase))
                return "Render blocked: one image file is missing or cannot be read. Replace the missing image, then render again.";
            if (text.Contains("ffmpeg", StringComparison.OrdinalIgnoreCase))
                return "Render blocked: FFmpeg could not process one media file. Check the audio/video path, then render again.";

            return "Render failed before the job could start. Check the card inputs, then try Render again.";
        }

        // -------------------------------------------------------
        // 2) Enqueue many cards (batch)
        // -------------------------------------------------------
        public async Task<bool> EnqueueBatchRenderAsync(List<ObdemexCardData> cards, CancellationToken ct = default)
        {
            // A null or empty list counts as failure, not as a batch with nothing to do.
            if (cards == null || cards.Count == 0)
                return false;

            var allOk = true;

            // Cards are queued one after another, each awaited, and a failing card does not stop
            // the rest. The result is true only if every card returned true, and a null entry
            // counts as a failure.
            foreach (var card in cards)
            {
                var ok = await EnqueueCardRenderAsync(card, ct);
                if (!ok) allOk = false;
            }

            return allOk;
        }

        /// <summary>
        /// Overload used by the fire-and-forget path; the render itself is still awaited to its
        /// end.
        /// </summary>
        private Task<bool> EnqueueRankingRenderAsync(ObdemexCardData card, CancellationToken ct)
        {
            return EnqueueRankingRenderAsync(card, waitForCompletion: false, ct);
        }

        /// <summary>
        /// Renders a ranking card directly through the CPU FFmpeg flow rather than the engine
        /// queue, so no job id, registry entry or polling is involved. In the shown code
        /// waitForCompletion only appears in the failure log entry.
        /// </summary>
        private async Task<bool> EnqueueRankingRenderAsync(ObdemexCardData card, bool waitForCompletion, CancellationToken ct)
        {
            try
            {
                // The pending event is raised before the license check, so listeners see it even
                // when the license later refuses the render.
                EngineEventBus.RaiseCardRenderPending(card.Id);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[EVENTBUS_RAISE_FAIL] Event=CardRenderPending Card={CardId}", card.Id);
            }

            if (!EnsureLicenseAllowsRender(card.Id, nameof(EnqueueRankingRenderAsync)))
                return false;

            try
            {
                var settings = SettingsService.Current;
                // A blank output folder setting falls back to an "output" folder next to the
                // application. CreateDirectory does nothing if the folder already exists.
                var outputFolder = string.IsNullOrWhiteSpace(settings.OutputFolder)
                    ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "output")
                    : settings.OutputFolder;
                Directory.CreateDirectory(outputFolder);

                // The file name comes from the Title, or else the first script line, or else the
                // literal "ranking".
                var baseName = string.IsNullOrWhiteSpace(card.Title)
                    ? card.ScriptLines.FirstOrDefault() ?? "ranking"
                    : card.Title;
                var safeName = SanitizeFileName(baseName);
                // The first 8 hex characters of the card id keep names unique across cards with
                // the same title. For example, a title that sanitizes to Top5 and an id starting
                // 3f2a9c1b give Top5_3f2a9c1b.mp4.
                var shortId = card.Id.ToString("N").Substring(0, 8);
                var outputPath = Path.Combine(outputFolder, safeName + "_" + shortId + ".mp4");
                // The output path is written to the card before rendering starts, so it is already
                // set even if the render later fails or is cancelled.
                card.OutputPath = outputPath;

                // A zero or negative Fps setting falls back to 30.
                var fps = settings.Fps > 0 ? settings.Fps : 30;
                Log.Information("[RC_RENDER_ROUTE] Card={CardId} Kind={Kind} Path=CPU_FFMPEG", card.Id, card.Kind);

                // Output is fixed at 1080x1920 portrait. The limits cap the video at 600 seconds
                // and 500 segments and require 500 MB free disk (524,288,000 bytes). They allow 20
                // minutes of rendering, 10 seconds for startup and 30 minutes of total wall-clock
                // time. The resolved FFmpeg path is preferred, and the settings path is used only
                // when it returns null.
                var renderSettings = new RankingCpuRenderFlow.RenderSettings
                {
                    Width = 1080,
                    Height = 1920,
                    Fps = fps,
                    OutputPath = outputPath,
                    FfmpegPath = FfmpegHelper.GetResolvedFfmpegPath() ?? settings.FfmpegPath,
                    MaxTotalDurationSeconds = 600,
                    MinFreeDiskBytes = 500L * 1024 * 1024,
                    RenderTimeout = TimeSpan.FromMinutes(20),
                    StartupTimeout = TimeSpan.FromSeconds(10),
                    MaxSegments = 500,
                    StallTimeout = TimeSpan.Zero,
                    MaxWallClockRuntime = TimeSpan.FromMinutes(30)
                };

                await RankingCpuRenderFlow.RenderAsync(card, renderSettings, ct).ConfigureAwait(false);

                try
                {
                    // Both completion notifications share one guard, so if the adapter throws, the
                    // complete event is skipped, but the render still counts as successful.
                    _progressAdapter.OnRenderCompleted(card, true);
                    EngineEventBus.RaiseCardRenderComplete(card.Id);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[RC_RANKING_COMPLETE_EVENT_FAIL] Card={CardId}", card.Id);
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is caught before the general handler, so a cancelled render raises
                // the cancelled event instead of the failed one.
                Log.Information("[RC_RENDER_CANCELLED] Card={CardId}", card.Id);
                try
                {
                    EngineEventBus.RaiseCardRenderCancelled(card.Id);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[EVENTBUS_RAISE_FAIL] Event=CardRenderCancelled Card={CardId}", card.Id);
                }
                return false;
            }
            catch (Exception ex)
            {
                // Other failures are logged and raise the failed event, but no toast or status is
                // shown from this method.
                Log.Error(ex, "[RC_RENDER_FAILED] Card={CardId} WaitForCompletion={WaitForCompletion}", card.Id, waitForCompletion);
                try
                {
                    EngineEventBus.RaiseCardRenderFailed(card.Id);
                }
                catch (Exception raiseEx)
                {
                    Log.Warning(raiseEx, "[EVENTBUS_RAISE_FAIL] Event=CardRenderFailed Card={CardId}", card.Id);
                }
                return false;
            }
        }

        private Task<bool> EnqueueVideoStoryRenderAsync(ObdemexCardData card, CancellationToken ct)
        {
            return EnqueueVideoStoryRenderAsync(card, false, ct);
        }

        /// <summary>
        /// Narration is always synced from the source script first. The remaining checks run only
        /// when Beat Markers are enabled, because beats need a real narration duration. Every
        /// problem is thrown as an InvalidOperationException carrying a bracketed tag and a Fix
        /// hint.
        /// </summary>
        private async Task EnsureVideoStoryNarrationReadyAsync(ObdemexCardData card, VideoStoryCardData vs, CancellationToken ct)
        {
            if (card == null)
                throw new ArgumentNullException(nameof(card));
            if (vs == null)
                throw new ArgumentNullException(nameof(vs));

            SyncNarrationFromSourceScript(card, vs);

            if (!vs.BeatMarkersEnabled)
                return;

            // Custom audio counts only when it is switched on, a path is set, and the file exists
            // on disk.
            var hasCustomAudio = (vs.Audio?.UseCustomNarrationAudio ?? false)
                && !string.IsNullOrWhiteSpace(vs.Audio?.CustomNarrationAudioPath)
                && File.Exists(vs.Audio.CustomNarrationAudioPath);

            if (vs.GetNarrationLines().Count == 0 && !hasCustomAudio)
                throw new InvalidOperationException("[VS_NARRATION_MISSING] Beat Markers are enabled but no narration lines exist. Fix=Add narration text, enable custom story audio, or disable Beat Markers.");

            var preflight = new HookEngineNarrationPreflightService();
            var (ok, _, preflightAudioPath, preflightDuration, preflightMessage) =
                await preflight.EnsureNarrationAsync(vs, ct).ConfigureAwait(false);

            // Durations of 0.05 seconds or less are treated as no audio. For example, a preflight
            // result of 0.04 s throws even when ok is true.
            if (!ok || preflightDuration <= 0.05)
                throw new InvalidOperationException("[VS_NARRATION_PREFLIGHT_FAIL] StoryCard render requires real narration duration but preflight failed. Message=" + preflightMessage + " Fix=Check TTS setup or narration audio path.");

            string? audioPath;
            // The preflight audio file is preferred, and the custom narration file is used only
            // when the preflight path is empty or missing on disk.
            if (!string.IsNullOrWhiteSpace(preflightAudioPath) && File.Exists(preflightAudioPath))
                audioPath = preflightAudioPath;
            else if ((vs.Audio?.UseCustomNarrationAudio ?? false)
                     && !string.IsNullOrWhiteSpace(vs.Audio?.CustomNarrationAudioPath)
                     && File.Exists(vs.Audio.CustomNarrationAudioPath))
                audioPath = vs.Audio.CustomNarrationAudioPath;
            else
                audioPath = null;

            // A probed duration replaces the preflight one only when it is above 0.05 s. For
            // example, preflight 12.0 s and probe 12.48 s give 12.48 s, while a probe of 0 or a
            // probe exception keeps 12.0 s.
            var durationSeconds = preflightDuration;
            if (!string.IsNullOrWhiteSpace(audioPath))
            {
                try
                {
                    var probed = FfmpegHelper.ProbeAudioDurationSeconds(audioPath);
                    if (probed > 0.05)
                        durationSeconds = probed;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[VS_NARRATION_PROBE_FAIL] Card={CardId} Audio={Audio}", card.Id, audioPath);
                }
            }

            if (durationSeconds <= 0.05)
                throw new InvalidOperationException("[VS_NARRATION_DURATION_INVALID] Narration audio exists but its duration is invalid. Fix=Regenerate the narration or choose a valid custom narration file.");

            Log.Information("[VS_NARRATION_PREFLIGHT_OK] Card={CardId} Duration={Duration:F3}s Audio={Audio}", card.Id, durationSeconds, audioPath ?? "<null>");
            Log.Information("[VS_NARRATION_AUTHORITY_READY] Card={CardId} Duration={Duration:F3}s Audio={Audio}", card.Id, durationSeconds, audioPath ?? "<null>");
        }

        /// <summary>
        /// Validates a VideoStory card, prepares narration, checks Metamorphosis eligibility and
        /// queues an engine job. It returns the job id without waiting for the render. Validation
        /// problems are thrown rather than shown, so the caller decides how to report them.
        /// </summary>
        private async Task<Guid> EnqueueVideoStoryViaRenderJobAsync(ObdemexCardData card, CancellationToken ct)
        {
            if (card == null)
                throw new ArgumentNullException(nameof(card));

            if (card.Kind != ObdemexCardKind.VideoStory)
                throw new InvalidOperationException("[VS_RENDER_INVALID] Card.Kind is not VideoStory. Fix=Ensure correct card type.");

            var vs = card.VideoStory;
            if (vs == null)
                throw new InvalidOperationException("[VS_GUARD_NO_DATA] Card.Kind=VideoStory but VideoStory data is null. Fix=Ensure VideoStoryCardData is initialized.");

            await EnsureVideoStoryNarrationReadyAsync(card, vs, ct).ConfigureAwait(false);

            var metamorphosisEligible = false;
            var reason = string.Empty;
            try
            {
                if (vs.MetamorphosisEnabled)
                {
                    // Eligibility is tested only when Metamorphosis is enabled. An enabled story
                    // that fails the planner throws with the planner's reason, or "(unknown)" when
                    // the reason is blank.
                    metamorphosisEligible = MetamorphosisPlanner.TryBuild(vs, out _, out reason);
                    if (!metamorphosisEligible)
                    {
                        throw new InvalidOperationException("[METAMORPHOSIS_NOT_ELIGIBLE] MetamorphosisEnabled=true but validation failed. Reason="
                            + (string.IsNullOrWhiteSpace(reason) ? "(unknown)" : reason)
                            + " Fix=Enable Beat Markers and set Beat2+Beat3, ensure StoryEndSeconds is valid, and provide an ordered story image sequence.");
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // Rethrowing keeps both the not-eligible error and any InvalidOperationException
                // from the planner itself out of the general handler below, which would otherwise
                // hide them.
                throw;
            }
            catch (Exception ex)
            {
                // Unexpected errors from the planner are logged and treated as not eligible, so
                // the card can still render if it has clips.
                Log.Warning(ex, "[METAMORPHOSIS_ELIGIBILITY_CHECK_FAIL] Card={CardId} Fix=Check Metamorphosis fields/beat markers.", card.Id);
                metamorphosisEligible = false;
            }

            // A card must either pass Metamorphosis or have at least one renderable clip; with
            // neither, nothing is queued.
            if (!metamorphosisEligible && !vs.HasAnyRenderableClip())
                throw new InvalidOperationException("[VS_GUARD_NO_CLIPS] VideoStory card has no renderable clips. Fix=Add at least one valid video clip (or enable Metamorphosis with a valid ordered story image sequence + beats).");

            // A verified Scene Director preview job is used when one can be built, and a null
            // result falls back to the standard job built from the card.
            var job = TryBuildVerifiedSceneDirectorPreviewRenderJob(card) ?? BuildJobFromCard(card);

            await _engine.EnqueueJobAsync(job, ct).ConfigureAwait(false);

            try
            {
                RenderJobRegistry.Register(job.JobId, card.Id);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[JOBMAP_REGISTER_FAIL] Card={CardId} Job={JobId}", card.Id, job.JobId);
            }

            try
            {
                EngineEventBus.RaiseCardRenderPending(card.Id);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[EVENTBUS_RAISE_FAIL] Event=CardRenderPending Card={CardId}", card.Id);
            }

            try
            {
                _progressAdapter.OnRenderStarted(card, job.JobId);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[ADAPTER_ONRENDERSTART_FAIL] Card={CardId} Job={JobId}", card.Id, job.JobId);
            }

            Log.Information("[VS_RENDER_ENQUEUED] Card={CardId} Job={JobId} Clips={Clips} Lines={Lines}",
                card.Id, job.JobId, vs.Clips?.Count ?? 0, vs.StoryLines?.Count ?? 0);

            try
            {
                // Polling start is guarded here as well, so a failure to start it is logged and
                // the caller still receives the id of the job that is already queued.
                StartProgressPolling(card, job.JobId, ct, suppressProgressEvents: false);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_PROGRESS_POLL_START_FAIL] Card={CardId} Job={JobId}", card.Id, job.JobId);
            }

            return job.JobId;
        }

        /// <summary>
        /// The motion mode comes from the card's VideoStory data, and a null card passes null to
        /// the resolver. The call is then handed to the overload that takes an explicit mode.
        /// </summary>
        public Task<string> RenderSceneDirectorBasePreviewAsync(ObdemexCardData card, string? narrationAudioPath = null, CancellationToken ct = default)
        {
            var motionMode = SceneDirectorBaseMotionModeHelper.Resolve(card?.VideoStory);
            return RenderSceneDirectorBasePreviewAsync(card, narrationAudioPath, motionMode, ct);
        }
    }
}

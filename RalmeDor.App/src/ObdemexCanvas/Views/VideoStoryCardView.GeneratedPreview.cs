/*
 * Handles the generated-video side of the Story card: it picks which rendered video to show, asks
 * the render engine for a hook preview when none fits, and loads the chosen file into the clip
 * player either paused or playing. The card also hosts the Hook Engine and base motion dialogs,
 * keeps a deduplicated issue list, wires up the player and the render events on load and unload,
 * and deletes the card's render temp folder. TryResolveGeneratedPreviewPath is the single place
 * that picks a file, and the render, refresh and play paths each call it again after rendering.
 * Rendering writes the path, plan hash and freshness into Story.HookEngine, and those fields
 * decide whether a hook preview still counts. One _generatedPreviewCts is shared by rendering and
 * source loading, so starting either one cancels whichever is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;
using Serilog;
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.Features.Story.Integration.HookV2;
using RalmeDor.App.ObdemexCanvas.Preview.VideoStory;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Media.Sources;
using RalmeDor.Core.Models;
using RalmeDor.Core.Services;
using RalmeDor.App.UI;
using RalmeDor.App.Features.Story.Preview;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    public partial class VideoStoryCardView : UserControl
    {
        /// <summary>
        /// Briefly highlights a tab. Null is ignored. The border is swapped and the opacity pulses
        /// 0.55→1.0 over 320 ms with auto-reverse and two repeats, which is 2 × 640 = 1280 ms in
        /// all; FillBehavior.Stop then returns opacity to its base value.
        /// </summary>
        private static void PulseCreatorTargetCue(TabItem? tab)
        {
            if (tab is null)
            {
                return;
            }

            // The original border values are captured here so the timer below can put them back.
            var originalBrush = tab.BorderBrush;
            var originalThickness = tab.BorderThickness;

            tab.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF2C46D")!);
            tab.BorderThickness = new Thickness(2);
            tab.BeginAnimation(OpacityProperty, new DoubleAnimation
            {
                From = 0.55,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(320),
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(2),
                FillBehavior = FillBehavior.Stop
            });

            // One-shot timer: the tick stops it before restoring, so the border is reset once
            // after 760 ms, while the opacity pulse (1280 ms) is still running.
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(760)
            };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                tab.BorderBrush = originalBrush;
                tab.BorderThickness = originalThickness;
            };
            timer.Start();
        }

        /// <summary>
        /// Picks the video to show, in strict priority order. First comes the hook's last preview
        /// if it is full-timeline; then the newest full-timeline file in the card's preview folder;
        /// then the card's final render; then the hook preview even if it is partial; then the
        /// newest preview file of any kind. The label tells the user which kind was chosen. It
        /// returns false only when none of the five yields a file.
        /// </summary>
        private bool TryResolveGeneratedPreviewPath(out string path, out string label)
        {
            path = null;
            label = string.Empty;

            string? appliedHookPath = null;
            var hook = Story?.HookEngine;
            // The hook's last preview counts only when it is marked fresh, still matches the
            // applied plan (see IsHookPreviewCurrent), has a path and the file is on disk. Any
            // failed check drops it from both hook-based steps below.
            if (hook is not null &&
                hook.LastPreviewFresh &&
                IsHookPreviewCurrent(hook) &&
                !string.IsNullOrWhiteSpace(hook.LastPreviewPath) &&
                File.Exists(hook.LastPreviewPath))
            {
                appliedHookPath = hook.LastPreviewPath;
            }

            if (!string.IsNullOrWhiteSpace(appliedHookPath) && IsFullTimelinePreviewPath(appliedHookPath))
            {
                path = appliedHookPath;
                label = "story preview";
                return true;
            }

            if (TryGetLatestGeneratedPreviewPath(out var latestFullPreviewPath, requireFullTimeline: true))
            {
                path = latestFullPreviewPath;
                label = "story preview";
                return true;
            }

            if (!string.IsNullOrWhiteSpace(Card?.OutputPath) && File.Exists(Card.OutputPath))
            {
                path = Card.OutputPath;
                label = "final render";
                return true;
            }

            if (!string.IsNullOrWhiteSpace(appliedHookPath))
            {
                path = appliedHookPath;
                // GetAppliedHookPlan only returns authority-locked plans, so this reads
                // "authoritative" exactly when a locked plan is applied.
                label = GetAppliedHookPlan()?.HookAuthorityLocked == true
                    ? "authoritative hook preview"
                    : "quick hook check";
                return true;
            }

            if (TryGetLatestGeneratedPreviewPath(out var latestGeneratedPath, requireFullTimeline: false))
            {
                path = latestGeneratedPath;
                label = IsFullTimelinePreviewPath(latestGeneratedPath)
                    ? "story preview"
                    : GetAppliedHookPlan()?.HookAuthorityLocked == true
                        ? "authoritative hook preview"
                        : "quick hook check";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the newest preview_*.mp4 by last write time (UTC) under the app folder's
        /// Temp/VideoStoryPreview/&lt;card id as 32 hex digits, no dashes&gt;. It returns false
        /// when there is no card, no folder, or no matching file. With requireFullTimeline, partial
        /// hook clips are filtered out before the newest one is picked.
        /// </summary>
        private bool TryGetLatestGeneratedPreviewPath(out string path, bool requireFullTimeline)
        {
            path = null;
            var card = Card;
            if (card is null)
            {
                return false;
            }

            var dir = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "Temp",
                "VideoStoryPreview",
                card.Id.ToString("N"));

            if (!Directory.Exists(dir))
            {
                return false;
            }

            var candidates = Directory.GetFiles(dir, "preview_*.mp4")
                .Where(File.Exists);

            if (requireFullTimeline)
            {
                candidates = candidates.Where(IsFullTimelinePreviewPath);
            }

            var latest = candidates
                .OrderByDescending(file => File.GetLastWriteTimeUtc(file))
                .FirstOrDefault();

            if (string.IsNullOrWhiteSpace(latest))
            {
                return false;
            }

            path = latest;
            return true;
        }

        /// <summary>
        /// When no locked plan is applied, the freshness flag alone decides. Otherwise the stored
        /// hash must be non-empty and equal the plan's PlanHash, ignoring case, so re-applying a
        /// different plan makes older previews stale even if they are flagged fresh.
        /// </summary>
        private bool IsHookPreviewCurrent(RalmeDor.Core.Obdemex.HookEngine.HookEngineState hook)
        {
            var plan = GetAppliedHookPlan();
            if (plan is null)
            {
                return hook.LastPreviewFresh;
            }

            return !string.IsNullOrWhiteSpace(hook.LastPreviewPlanHash) &&
                   string.Equals(hook.LastPreviewPlanHash, plan.PlanHash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null both when there is no hook state and when the applied plan is not
        /// authority-locked, so callers treat an unlocked plan the same as none.
        /// </summary>
        private HookPlan GetAppliedHookPlan()
        {
            var hook = Story?.HookEngine;
            if (hook is null)
            {
                return null;
            }
            return hook.AppliedPlan?.HookAuthorityLocked == true ? hook.AppliedPlan : null;
        }

        /// <summary>
        /// Renders a preview through the render engine for the locked hook plan and records it in
        /// Story.HookEngine, so that the next TryResolveGeneratedPreviewPath call picks it up. It
        /// returns false without rendering when the card, the story or a locked plan is missing,
        /// and also on cancellation or failure. Only failure adds a user-visible issue.
        /// </summary>
        private async Task<bool> EnsureHookPreviewExistsAsync(string reason, bool fullPreview, bool replaceExisting = false)
        {
            var card = Card;
            var story = Story;
            var plan = GetAppliedHookPlan();
            if (card is null || story is null || plan is null)
            {
                return false;
            }

            // Without replaceExisting it skips rendering when the hook is flagged fresh and any
            // video resolves, which includes a final render or an older preview file.
            if (!replaceExisting &&
                story.HookEngine?.LastPreviewFresh == true &&
                TryResolveGeneratedPreviewPath(out var existing, out _))
            {
                return true;
            }

            // With replaceExisting it skips only if a full-timeline video already resolves.
            // Because resolution ranks full-timeline files first, a partial result here means no
            // full one exists, so the render goes ahead.
            if (replaceExisting && fullPreview &&
                TryResolveGeneratedPreviewPath(out var currentExisting, out _) &&
                IsFullTimelinePreviewPath(currentExisting))
            {
                return true;
            }

            try
            {
                // Cancels any render or source load still running on the shared token before
                // starting this one.
                _generatedPreviewCts?.Cancel();
                _generatedPreviewCts?.Dispose();
                _generatedPreviewCts = new CancellationTokenSource();

                // Duration fallback chain, where values of 0.05 s or less count as unset. Example:
                // narration 0, story end 0, plan.PreviewSeconds 4 → Math.Max(4, 6) = 6 seconds.
                var narrationDuration = story.NarrationDurationSeconds > 0.05
                    ? story.NarrationDurationSeconds
                    : story.StoryEndSeconds > 0.05
                        ? story.StoryEndSeconds
                        : Math.Max(plan.PreviewSeconds, 6);

                var revealEligibility = StoryRevealIntegrationService.Shared.EvaluateEligibility(story, narrationDuration);
                var revealSession = revealEligibility.IsEligible
                    ? StoryRevealIntegrationService.Shared.GetOrBuild(story, narrationDuration)
                    : null;
                if (revealSession?.PreviewPlan == null && revealEligibility.IsEligible)
                {
                    VideoStoryPreviewPlanCompiler.BuildFullPreviewPlan(story, narrationDuration);
                }

                // revealSession can be null here when the story is not eligible, and the builder
                // receives that null as is.
                var gmadActionSnapshot = new GmadActionWindowPreviewBuilder().Build(story, revealSession, revealSession?.PreviewPlan);
                // A full preview always uses the plan's length. A quick preview uses the GMAD
                // window's suggested head length when a window exists, else the plan's length;
                // e.g. a window suggesting 3.5 s with a 6 s plan gives 3.5.
                var effectivePreviewSeconds = fullPreview
                    ? plan.PreviewSeconds
                    : gmadActionSnapshot.HasWindow
                        ? gmadActionSnapshot.SuggestedHeadSeconds
                        : plan.PreviewSeconds;

                UpdatePreviewStatusWithClipContext(fullPreview
                    ? "Rendering full generated Story preview..."
                    : $"Rendering GMAD action window preview ({effectivePreviewSeconds:0.#}s) from the current NLRS/GMAD contract...");

                Log.Information("[VS_GENERATED_PREVIEW_RENDER_BEGIN] Card={CardId} Reason={Reason} Seconds={Seconds} FullPreview={FullPreview}",
                    card.Id, reason, effectivePreviewSeconds, fullPreview);

                // ConfigureAwait(true) resumes on the UI thread, which the writes to story state
                // and the inspector refresh below depend on.
                var path = await AppRenderEngineConnector.Instance.RenderVideoStoryPreviewAsync(
                    card,
                    fullPreview,
                    effectivePreviewSeconds,
                    _generatedPreviewCts.Token).ConfigureAwait(true);

                // Storing the plan hash with the path is what lets IsHookPreviewCurrent later
                // reject this file once a different plan is applied.
                story.HookEngine ??= new HookEngineState();
                story.HookEngine.LastPreviewPath = path;
                story.HookEngine.LastPreviewPlanHash = plan.PlanHash;
                story.HookEngine.LastPreviewFresh = true;
                story.HookEngine.LastPreviewError = null;
                _generatedPreviewIsPlaying = false;
                RefreshNlrsInspector();

                Log.Information("[VS_GENERATED_PREVIEW_RENDER_READY] Card={CardId} Reason={Reason} Path={Path} FullPreview={FullPreview}",
                    card.Id, reason, path, fullPreview);
                return true;
            }
            catch (OperationCanceledException)
            {
                _generatedPreviewIsPlaying = false;
                RefreshNlrsInspector();
                Log.Information("[VS_GENERATED_PREVIEW_RENDER_CANCELLED] Card={CardId} Reason={Reason}", card?.Id, reason);
                return false;
            }
            catch (Exception ex)
            {
                _generatedPreviewIsPlaying = false;
                RefreshNlrsInspector();
                Log.Error(ex, "[VS_GENERATED_PREVIEW_RENDER_FAIL] Card={CardId} Reason={Reason}", card?.Id, reason);
                AddIssue("VS_GENERATED_PREVIEW_FAIL", "The generated Story preview could not be rendered.", "Check FFmpeg / RenderEngine logs and try Hook Engine → Apply again.", false);
                return false;
            }
        }

        /// <summary>
        /// Refreshes the preview surface by loading the best available video into the player
        /// paused, without playing it. Rendering is attempted only when allowHookPreviewRender is
        /// set, and then only as a quick (non-full) preview. Every failure is caught and logged, so
        /// fire-and-forget callers never see an exception.
        /// </summary>
        private async Task RefreshGeneratedPreviewSurfaceAsync(string reason, bool allowHookPreviewRender)
        {
            try
            {
                if (!TryResolveGeneratedPreviewPath(out var path, out var label))
                {
                    if (!allowHookPreviewRender)
                    {
                        return;
                    }

                    // Render a quick preview, then resolve again, since the render only records
                    // the path in hook state.
                    if (!await EnsureHookPreviewExistsAsync(reason, fullPreview: false).ConfigureAwait(true))
                    {
                        return;
                    }

                    if (!TryResolveGeneratedPreviewPath(out path, out label))
                    {
                        return;
                    }
                }

                var hasFinalOutput = !string.IsNullOrWhiteSpace(Card?.OutputPath) && File.Exists(Card.OutputPath);
                var hasGeneratedPreview = TryGetLatestGeneratedPreviewPath(out _, requireFullTimeline: false);

                // Even after a path resolved, a locked plan with no files in the preview folder
                // and no final render means the path came from hook state.
                // EnsureHookPreviewExistsAsync is asked again, and its result replaces the path
                // and label only when it succeeds and a path resolves.
                if (allowHookPreviewRender && GetAppliedHookPlan() is not null && !hasGeneratedPreview && !hasFinalOutput)
                {
                    if (await EnsureHookPreviewExistsAsync(reason, fullPreview: false).ConfigureAwait(true) &&
                        TryResolveGeneratedPreviewPath(out var generatedPath, out var generatedLabel))
                    {
                        path = generatedPath;
                        label = generatedLabel;
                    }
                }

                if (_clipPlayer is null || string.IsNullOrWhiteSpace(path))
                {
                    return;
                }

                // A fresh token for the source load, so a later refresh or play request cancels
                // this load.
                _generatedPreviewCts?.Cancel();
                _generatedPreviewCts?.Dispose();
                _generatedPreviewCts = new CancellationTokenSource();

                // The current playback is stopped before the player source is swapped.
                StopPreviewInternal("GeneratedPreview:" + reason);
                await _clipPlayer.SetSourceAsync(path, _generatedPreviewCts.Token).ConfigureAwait(true);
                // The player is left paused so the user starts review with Play;
                // _generatedPreviewIsPlaying mirrors that.
                _clipPlayer.Pause();

                _activeGeneratedPreviewPath = path;
                _activeGeneratedPreviewLabel = label;
                _generatedPreviewIsPlaying = false;
                UpdatePreviewStatusWithClipContext("Generated preview ready (" + label + "). Press Play to review the current Story result.");
                RefreshNlrsInspector();

                Log.Information("[VS_GENERATED_PREVIEW_SURFACE_READY] Card={CardId} Reason={Reason} Kind={Kind} Path={Path}",
                    Card?.Id, reason, label, path);
            }
            catch (OperationCanceledException)
            {
                _generatedPreviewIsPlaying = false;
                RefreshNlrsInspector();
                Log.Information("[VS_GENERATED_PREVIEW_SURFACE_CANCELLED] Card={CardId} Reason={Reason}", Card?.Id, reason);
            }
            catch (Exception ex)
            {
                _generatedPreviewIsPlaying = false;
                RefreshNlrsInspector();
                Log.Warning(ex, "[VS_GENERATED_PREVIEW_SURFACE_FAIL] Card={CardId} Reason={Reason}", Card?.Id, reason);
            }
        }

        /// <summary>
        /// Plays a full-timeline preview, rendering one when nothing resolves or when only a
        /// partial hook clip exists. With restart, the player is seeked to 0 after the source
        /// loads. It returns true only once playback has started and the state and status have been
        /// updated.
        /// </summary>
        private async Task<bool> TryPlayGeneratedPreviewAsync(bool restart)
        {
            if (!TryResolveGeneratedPreviewPath(out var path, out var label))
            {
                if (!await EnsureHookPreviewExistsAsync(restart ? "RestartGenerated" : "PlayGenerated", fullPreview: true).ConfigureAwait(true))
                {
                    return false;
                }
                if (!TryResolveGeneratedPreviewPath(out path, out label))
                {
                    return false;
                }
            }
            else if (!IsFullTimelinePreviewPath(path))
            {
                // replaceExisting is needed here: without it, the fresh partial clip would satisfy
                // the early return and no full render would happen.
                if (!await EnsureHookPreviewExistsAsync(restart ? "RestartGeneratedFull" : "PlayGeneratedFull", fullPreview: true, replaceExisting: true).ConfigureAwait(true))
                {
                    return false;
                }
                if (!TryResolveGeneratedPreviewPath(out path, out label))
                {
                    return false;
                }
            }

            if (_clipPlayer is null || string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                StopPreviewInternal(restart ? "RestartGenerated" : "PlayGenerated");
                _generatedPreviewCts?.Cancel();
                _generatedPreviewCts?.Dispose();
                _generatedPreviewCts = new CancellationTokenSource();

                // The seek must follow SetSourceAsync, because seeking before the new source is
                // loaded would apply to the old one.
                await _clipPlayer.SetSourceAsync(path, _generatedPreviewCts.Token).ConfigureAwait(true);
                if (restart)
                {
                    _clipPlayer.SeekSeconds(0);
                }
                _clipPlayer.Play();

                _activeGeneratedPreviewPath = path;
                _activeGeneratedPreviewLabel = label;
                _generatedPreviewIsPlaying = true;
                UpdatePreviewStatusWithClipContext("Playing generated preview (" + label + ").");
                RefreshNlrsInspector();

                Log.Information("[VS_GENERATED_PREVIEW_PLAY] Card={CardId} Kind={Kind} Path={Path}", Card?.Id, label, path);
                return true;
            }
            catch (OperationCanceledException)
            {
                _generatedPreviewIsPlaying = false;
                RefreshNlrsInspector();
                Log.Information("[VS_GENERATED_PREVIEW_PLAY_CANCELLED] Card={CardId}", Card?.Id);
                return false;
            }
            catch (Exception ex)
            {
                _generatedPreviewIsPlaying = false;
                RefreshNlrsInspector();
                Log.Error(ex, "[VS_GENERATED_PREVIEW_PLAY_FAIL] Card={CardId} Path={Path}", Card?.Id, path);
                return false;
            }
        }

        // ========== CARD RENDER EVENT HANDLERS ==========

        private void OnCardRenderPending(Guid cardId)
        {
            Dispatcher.BeginInvoke(() =>
            {
            });
        }

        private void OnCardRenderProgress(Guid cardId, double progress, string stage)
        {
            Dispatcher.BeginInvoke(() =>
            {
            });
        }

        private void OnCardRenderComplete(Guid cardId)
        {
            Dispatcher.BeginInvoke(() =>
            {
            });
        }

        private void OnCardRenderFailed(Guid cardId)
        {
            Dispatcher.BeginInvoke(() =>
            {
            });
        }

        private void OnCardRenderCancelled(Guid cardId)
        {
            Dispatcher.BeginInvoke(() =>
            {
            });
        }

        /// <summary>
        /// Opens the Hook Engine as a modal dialog and then re-syncs the card from whatever the
        /// user applied. If no authority-locked plan was applied, the last hook preview is marked
        /// stale with an error, so that resolution stops offering it. The narration timing delegate
        /// is handed to the window for it to use.
        /// </summary>
        private void OnOpenHookEngine(object sender, RoutedEventArgs e)
        {
            var card = Card;
            var story = Story;
            if (card is null || story is null)
            {
                Log.Warning("[VS_HOOK_WINDOW_OPEN_BLOCKED] Reason=CardOrStoryMissing Card={CardId}", Card?.Id);
                return;
            }

            try
            {
                // Hook state is created before the window opens, so the dialog and the checks
                // after it never see a null HookEngine.
                story.HookEngine ??= new HookEngineState();

                var window = new VideoStoryHookEngineWindow(card, TryPrepareNarrationWithTimingAsync)
                {
                    Owner = Window.GetWindow(this)
                };

                window.ShowDialog();

                // allowUpgrade is passed as true here; hasRenderablePlan is taken from
                // GetAppliedHookPlan separately and is what gates rendering below.
                var appliedAuthority = HookAuthorityStateResolver.HasAppliedAuthorityPlan(story, allowUpgrade: true);
                var appliedPlan = GetAppliedHookPlan();
                var hasRenderablePlan = appliedPlan is not null;

                if (!appliedAuthority && story.HookEngine is not null)
                {
                    story.HookEngine.LastPreviewFresh = false;
                    story.HookEngine.LastPreviewError = "Hook Engine was closed without an authority-locked applied plan.";
                }

                // Deferred to a later dispatcher turn after the dialog returns. The preview
                // refresh may render only when a locked plan exists, and its task is discarded,
                // which relies on the method catching its own errors.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    InlineGmadPanel.RefreshFromStory(story);
                    RefreshNlrsInspector();
                    _ = RefreshGeneratedPreviewSurfaceAsync("HookEngineClosed", allowHookPreviewRender: hasRenderablePlan);
                }));

                // AppliedPlan is the raw applied plan, while EffectivePlan is that plan only when
                // authority-locked, so the two differ when an unlocked plan was applied.
                Log.Information(
                    "[VS_HOOK_WINDOW_CLOSED] Card={CardId} Suggestions={Count} AppliedPlan={Applied} EffectivePlan={Effective} HasAppliedPlan={HasAppliedPlan} HasRenderablePlan={HasRenderablePlan}",
                    card.Id,
                    story.HookEngine?.Suggestions?.Count ?? 0,
                    story.HookEngine?.AppliedPlan?.HookType.ToString() ?? "<none>",
                    appliedPlan?.HookType.ToString() ?? "<none>",
                    appliedAuthority,
                    hasRenderablePlan);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[VS_HOOK_WINDOW_OPEN_FAIL] Card={CardId}", card.Id);
            }
        }

        /// <summary>
        /// async void event handler, so every exception is caught inside. Clips are imported only
        /// when the dialog returns true and produced at least one video.
        /// </summary>
        private async void OnOpenBaseMotionBuilder(object sender, RoutedEventArgs e)
        {
            try
            {
                var card = Card;
                if (card is null) return;

                var window = new RalmeDor.App.Views.Tools.BaseMotionBuilderWindow(card.Id)
                {
                    Owner = Window.GetWindow(this)
                };

                var ok = window.ShowDialog() == true;
                if (!ok) return;

                var outputs = window.GeneratedVideos;
                if (outputs is null || outputs.Count == 0) return;

                await ImportDroppedClipsAsBatchAsync(outputs).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[VS_UI][BASEMOTION_OPEN_FAIL]");
                AddIssue("VS_BASEMOTION_OPEN_FAIL", "Base motion tool failed.", "Check logs for VS_UI[BASEMOTION_OPEN_FAIL].", false);
            }
        }

        /// <summary>
        /// Any failure while toggling is swallowed, leaving the panel as it was.
        /// </summary>
        private void OnToggleIssues(object sender, RoutedEventArgs e)
        {
            try
            {
                var show = IssuesToggle?.IsChecked == true;
                IssuesPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Records an issue on the card, deduplicated by code and message (ignoring case) together
        /// with criticality. A duplicate only gets its suggested fix updated, with no toast; a new
        /// issue collapses the panel and shows a toast. All errors are swallowed, so callers in
        /// catch blocks cannot throw from here.
        /// </summary>
        private void AddIssue(string code, string message, string fix, bool isCritical = false)
        {
            try
            {
                var card = Card;
                if (card is null) return;

                var existing = card.Issues.FirstOrDefault(x =>
                    x != null &&
                    string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.Message, message, StringComparison.OrdinalIgnoreCase) &&
                    x.IsCritical == isCritical);
                if (existing != null)
                {
                    existing.SuggestedAction = fix;
                    return;
                }

                card.Issues.Add(new RenderIssue
                {
                    Code = code,
                    Message = message,
                    SuggestedAction = fix,
                    CanAutoFix = false,
                    IsCritical = isCritical
                });

                // Dispatcher.Invoke is synchronous; when called on the UI thread it runs inline. A
                // toast failure does not undo the added issue.
                Dispatcher.Invoke(() =>
                {
                    IssuesToggle.IsChecked = false;
                    IssuesPanel.Visibility = Visibility.Collapsed;
                    try { UiFeedback.Toast("Issue detected — click ⚠ to view details."); } catch { }
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the preview player on the media element with the shared sources and subscribes to
        /// the static render event bus; OnUnloaded reverses both. Each step that may fail logs a
        /// warning and is skipped rather than stopping the load. The whole method falls back to an
        /// issue on failure.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _previewController = new VideoStoryPreviewController();
                _clipPlayer = new WpfMediaElementVideoStoryClipPlayer(PreviewMediaElement, _sources);
                _previewController.SetPlayer(_clipPlayer);
                _previewController.StatusChanged += OnPreviewStatusChanged;

                // Subscribe to card render events
                EngineEventBus.CardRenderPending += OnCardRenderPending;
                // EngineEventBus events are static, so these subscriptions keep the view reachable
                // until OnUnloaded removes them.
                EngineEventBus.CardRenderProgress += OnCardRenderProgress;
                EngineEventBus.CardRenderComplete += OnCardRenderComplete;
                EngineEventBus.CardRenderFailed += OnCardRenderFailed;
                EngineEventBus.CardRenderCancelled += OnCardRenderCancelled;

                try
                {
                    // With no story or audio settings, audio defaults to on, so the preview starts
                    // unmuted.
                    var previewWithAudio = Story?.Audio?.PreviewWithAudio ?? true;
                    var muted = !previewWithAudio;
                    MuteToggle.IsChecked = muted;
                    _previewController.SetMuted(muted);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[VS_UI][MUTE_INIT_FAIL] Non-blocking.");
                }

                // Thumbnail warm-up is queued at Loaded priority. ConfigureAwait(false) lets its
                // continuation leave the UI thread, which only affects the logging that follows.
                _ = Dispatcher.InvokeAsync(new Func<Task>(async () =>
                {
                    try
                    {
                        await WarmupThumbnailsAsync().ConfigureAwait(false);
                    }
                    catch (Exception exWarm)
                    {
                        Log.Warning(exWarm, "[VS_UI][THUMB_WARMUP_FAIL] Non-blocking.");
                    }
                }), DispatcherPriority.Loaded);

                UpdateAmbientUi();
                UpdateCustomNarrationUi();
                SyncCaptionUi();
                var story = Story;
                // An ambient track that is enabled but missing is reported and switched off.
                // _suppressAmbientPrompt is true only while the checkbox is unchecked
                // programmatically and is reset right after.
                if (story?.Audio is not null && story.Audio.EnableAmbient)
                {
                    var path = story.Audio.AmbientAudioPath;
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    {
                        AddIssue(
                            code: "VS_AMBIENT_PATH_INVALID",
                            message: "Ambient enabled but file is missing.",
                            fix: "Choose a valid ambient audio file (Audio Mood → Ambient file).",
                            isCritical: false);

                        _suppressAmbientPrompt = true;
                        story.Audio.EnableAmbient = false;

                        if (AmbientEnabledCheckBox is not null)
                        {
                            AmbientEnabledCheckBox.IsChecked = false;
                        }

                        _suppressAmbientPrompt = false;
                    }
                }

                // Same treatment for custom narration: a missing file is reported, the flag is
                // turned off and the checkbox is cleared under its own suppression flag.
                if (story?.Audio is not null && story.Audio.UseCustomNarrationAudio)
                {
                    var path = story.Audio.CustomNarrationAudioPath;
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    {
                        AddIssue(
                            code: "VS_CUSTOM_NARRATION_PATH_INVALID",
                            message: "Custom narration is enabled but the file is missing.",
                            fix: "Choose a valid story audio file or switch back to AI narration.",
                            isCritical: false);

                        _suppressCustomNarrationPrompt = true;
                        story.Audio.UseCustomNarrationAudio = false;

                        if (CustomNarrationEnabledCheckBox is not null)
                        {
                            CustomNarrationEnabledCheckBox.IsChecked = false;
                        }

                        _suppressCustomNarrationPrompt = false;
                    }
                }

                // The prompts are armed on a later Loaded-priority turn, after the load-time
                // checkbox changes above have been applied.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _ambientPromptArmed = true;
                    _customNarrationPromptArmed = true;
                }), DispatcherPriority.Loaded);

                RefreshBeatMarkerQuickUi();

                RefreshMetamorphosisUi();
                RefreshRevealSourceUi();
                SyncStillImageSequenceToCardSlides();
                // On load the surface only shows existing files; allowHookPreviewRender false
                // means opening a card never starts a render.
                _ = Dispatcher.BeginInvoke(new Action(() => _ = RefreshGeneratedPreviewSurfaceAsync("Loaded", allowHookPreviewRender: false)), DispatcherPriority.Loaded);
                RefreshNlrsInspector();

                Log.Information("[VS_UI][LOADED] Card={CardId}", Card?.Id);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[VS_UI][LOADED_FAIL] Fix=Check VideoStory preview dependencies.");
                AddIssue("VS_UI_LOADED_FAIL", "VideoStory preview failed to initialize.", "Check logs for VS_UI[LOADED_FAIL].", false);
            }
        }

        /// <summary>
        /// Undoes OnLoaded: stops playback, detaches the status handler and bus events, drops the
        /// controller and player so the next load builds new ones, and collapses the issues panel.
        /// Failures only log a warning.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                StopPreviewInternal("Unloaded");

                if (_previewController is not null)
                {
                    _previewController.StatusChanged -= OnPreviewStatusChanged;
                }

                // Unsubscribe from card render events
                EngineEventBus.CardRenderPending -= OnCardRenderPending;
                EngineEventBus.CardRenderProgress -= OnCardRenderProgress;
                EngineEventBus.CardRenderComplete -= OnCardRenderComplete;
                EngineEventBus.CardRenderFailed -= OnCardRenderFailed;
                EngineEventBus.CardRenderCancelled -= OnCardRenderCancelled;

                _previewController = null;
                _clipPlayer = null;

                IssuesPanel.Visibility = Visibility.Collapsed;
                IssuesToggle.IsChecked = false;

                Log.Information("[VS_UI][UNLOADED] Card={CardId}", Card?.Id);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][UNLOADED_FAIL] Non-blocking.");
            }
        }

        /// <summary>
        /// Deletes the card's render engine scratch folder, &lt;system
        /// temp&gt;/RalmeDor/RenderEngineV2/VideoStory/&lt;card id&gt;, recursively. This is a
        /// different folder from the app-relative preview folder searched by
        /// TryGetLatestGeneratedPreviewPath. No card (Guid.Empty) or a missing folder is a no-op,
        /// and a failed delete is only logged.
        /// </summary>
        private void CleanupCardTemp(string reason)
        {
            try
            {
                var cardId = Card?.Id ?? Guid.Empty;
                if (cardId == Guid.Empty)
                {
                    return;
                }

                var baseTemp = Path.Combine(
                    Path.GetTempPath(),
                    "RalmeDor",
                    "RenderEngineV2",
                    "VideoStory",
                    cardId.ToString("N"));

                if (!Directory.Exists(baseTemp))
                {
                    Log.Debug("[VS_TEMP_CLEANUP_SKIP] Reason={Reason} DirMissing Card={CardId} Dir={Dir}",
                        reason, cardId, baseTemp);
                    return;
                }

                Directory.Delete(baseTemp, true);

                Log.Information("[VS_TEMP_CLEANUP_OK] Reason={Reason} Card={CardId} Dir={Dir}",
                    reason, cardId, baseTemp);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_TEMP_CLEANUP_FAIL] Reason={Reason} Card={CardId}", reason, Card?.Id);
            }
        }
    }
}

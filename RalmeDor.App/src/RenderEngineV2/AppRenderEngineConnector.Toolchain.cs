/*
 * Blocks video rendering until FFmpeg and FFprobe are present, and adds small preview and story
 * helpers. EnsureRenderToolchainReadyOrOfferInstallAsync checks the toolchain status and asks the
 * user for download consent on the UI thread. It then runs the guided install under a shared lock
 * and checks again before a render goes ahead. Every refusal goes through
 * BlockRenderForMissingToolchain, which fails the card and returns false. Self-heal progress
 * reports become card progress values and text, which PublishRenderToolchainProgress sends to the
 * card, the event bus and the status bar.
 */
#nullable disable
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Services;
using RalmeDor.App.Services.Support;
using RalmeDor.App.UI;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace RalmeDor.App.RenderEngineV2
{
    public partial class AppRenderEngineConnector
    {
        /// <summary>
        /// Builds a silent stereo 48 kHz WAV of the requested length in previewDir with FFmpeg's
        /// lavfi null source and returns its path. It throws InvalidOperationException when FFmpeg
        /// is unresolved, exits non-zero or leaves no file.
        /// </summary>
        private async Task<string> CreateSilentPreviewAudioAsync(string previewDir, Guid cardId, double durationSeconds, CancellationToken ct)
        {
            // Keeps the -t value positive, so a zero or negative duration becomes 0.1 s.
            durationSeconds = Math.Max(0.1, durationSeconds);
            var ffmpegExe = RalmeDor.Core.Helpers.FfmpegHelper.GetResolvedFfmpegPath();
            if (string.IsNullOrWhiteSpace(ffmpegExe)) throw new InvalidOperationException("[VS_PREVIEW_FFMPEG_MISSING] FFmpeg path unresolved. Fix=Configure FFmpeg in Settings.");
            var outAudio = Path.Combine(previewDir, "preview_silent.wav");
            // Invariant culture keeps a dot as the decimal separator whatever the system locale,
            // and "0.###" rounds to milliseconds, so 2.34567 becomes "2.346". The -y flag
            // overwrites any earlier preview_silent.wav.
            var args = $"-y -f lavfi -i anullsrc=r=48000:cl=stereo -t {durationSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} -ac 2 -ar 48000 \"{outAudio}\"";
            Log.Information("[VS_PREVIEW_SILENT_AUDIO_BUILD] Card={CardId} Dur={Dur:F3}s Path={Path}", cardId, durationSeconds, outAudio);
            // Runs the blocking process work on the thread pool. The token only stops the delegate
            // from starting if it is already cancelled.
            await Task.Run(() =>
            {
                using var proc = new Process
                {
                    StartInfo = new ProcessStartInfo { FileName = ffmpegExe, Arguments = args, UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true },
                    EnableRaisingEvents = false
                };
                proc.Start();
                // If cancellation arrives while FFmpeg runs, the process is killed, and errors
                // from Kill, such as the process having already exited, are ignored.
                ct.Register(() => { try { if (!proc.HasExited) proc.Kill(); } catch { } });
                // Both redirected streams are read to the end before WaitForExit, and stderr is
                // kept for the failure message.
                var stderr = proc.StandardError.ReadToEnd(); proc.StandardOutput.ReadToEnd(); proc.WaitForExit();
                // A non-zero exit and a missing output file both count as failure, and FFmpeg's
                // stderr is appended to the message.
                if (proc.ExitCode != 0 || !File.Exists(outAudio)) throw new InvalidOperationException("[VS_PREVIEW_SILENT_AUDIO_FAIL] Could not create silent preview audio. Fix=Check FFmpeg path and write permissions. StdErr=" + stderr);
            }, ct).ConfigureAwait(false);
            return outAudio;
        }
        /// <summary>
        /// Internal entry points that forward unchanged arguments to this class's preview and
        /// enqueue methods.
        /// </summary>
        internal Task<string> RenderBridgePreviewAsync(ObdemexCardData card, bool fullPreview, double headSeconds, CancellationToken ct = default) => RenderVideoStoryPreviewAsync(card, fullPreview, headSeconds, ct);
        internal Task<bool> EnqueueBridgeRenderAsync(ObdemexCardData card, CancellationToken ct = default) => EnqueueCardRenderAsync(card, ct);

        static AppRenderEngineConnector()
        {
            Log.Debug("[TUNING_BRIDGE_AUTOSTART_DISABLED] Source=AppRenderEngineConnector Reason=LegacyCleanupWave6");
        }
        /// <summary>
        /// Replaces the story lines with the trimmed, non-blank lines of script.txt in the card's
        /// source folder, but only when that text differs from the current narration. A missing
        /// card, story, folder or file, or an empty script, leaves the story unchanged. Exceptions
        /// are logged as warnings and swallowed.
        /// </summary>
        internal static void SyncNarrationFromSourceScript(ObdemexCardData card, VideoStoryCardData story)
        {
            try
            {
                if (card is null || story is null || string.IsNullOrWhiteSpace(card.SourceFolder)) return;
                var scriptPath = Path.Combine(card.SourceFolder, "script.txt");
                if (!File.Exists(scriptPath)) return;
                var scriptLines = File.ReadAllLines(scriptPath).Select(x => (x ?? string.Empty).Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
                if (scriptLines.Length == 0) return;
                // Both sides are joined with a blank line between lines and compared ordinally.
                // For example, narration "A","B" and script lines "A", "", " B " both give
                // "A\n\nB", so nothing is rewritten.
                var currentText = string.Join("\n\n", story.GetNarrationLines().Select(x => (x.Text ?? string.Empty).Trim()));
                var incomingText = string.Join("\n\n", scriptLines);
                if (string.Equals(currentText, incomingText, StringComparison.Ordinal)) return;
                // Clear removes every entry in StoryLines before the list is rebuilt from the
                // script.
                story.StoryLines.Clear();
                // The first script line becomes the FactHook and the rest become Explanation, with
                // OrderIndex matching the script position. Three lines give FactHook 0,
                // Explanation 1 and Explanation 2.
                for (int i = 0; i < scriptLines.Length; i++) story.StoryLines.Add(new VideoStoryLineData { Role = i == 0 ? VideoStoryLineRole.FactHook : VideoStoryLineRole.Explanation, OrderIndex = i, Text = scriptLines[i] });
                Log.Information("[VS_SCRIPT_SYNC_PREFLIGHT] Card={CardId} SourceFolder={SourceFolder} Lines={Count}", card.Id, card.SourceFolder, story.StoryLines.Count);
            }
            catch (Exception ex) { Log.Warning(ex, "[VS_SCRIPT_SYNC_PREFLIGHT_FAIL] Card={CardId} SourceFolder={SourceFolder}", card?.Id, card?.SourceFolder ?? string.Empty); }
        }


        /// <summary>
        /// Returns true only when metamorphosis is enabled on the card's video story, the planner
        /// builds a plan and the render-job enqueue completes. Every other case, exceptions
        /// included, returns false so the caller can fall back to the legacy route.
        /// </summary>
        private async Task<bool> TryEnqueueVideoStoryMetamorphosisAsync(ObdemexCardData card, CancellationToken ct)
        {
            if (card is null) return false;
            try
            {
                var rt = card.VideoStory;
                if (rt is null) return false;
                if (!rt.MetamorphosisEnabled) return false;
                if (!RalmeDor.Core.RenderEngineV2.VideoStory.Metamorphosis.MetamorphosisPlanner.TryBuild(rt, out var plan, out var reason))
                {
                    MetaLog.Information("[METAMORPHOSIS_MODE] enabled=true eligible=false Card={CardId} Reason={Reason} Action=FallbackToLegacy", card.Id, reason);
                    return false;
                }
                // The plan is only logged here, and the enqueue call below receives the card
                // rather than the plan.
                MetaLog.Information("[METAMORPHOSIS_MODE] enabled=true eligible=true Card={CardId} StoryEnd={End:F3}s T1={T1S:F3}-{T1E:F3} T2={T2S:F3}-{T2E:F3} Effects={E1}/{E2}",
                    card.Id, plan.StoryEndSeconds, plan.Transition1.StartSec, plan.Transition1.EndSec, plan.Transition2.StartSec, plan.Transition2.EndSec, plan.Transition1.EffectId, plan.Transition2.EffectId);
                await EnqueueVideoStoryViaRenderJobAsync(card, ct).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                MetaLog.Error(ex, "[METAMORPHOSIS_ROUTE_FAIL] Card={CardId} Action=FallbackToLegacy", card?.Id);
                return false;
            }
        }

        /// <summary>
        /// Ready only when the facts "ffmpeg.ok" and "ffprobe.ok" both exist and equal "true",
        /// ignoring case. A null status or a missing fact means not ready.
        /// </summary>
        private static bool IsRequiredRenderToolchainReady(ToolchainStatus status)
        {
            if (status is null) return false;
            var ffmpegOk = status.Facts.TryGetValue("ffmpeg.ok", out var ffmpeg) && string.Equals(ffmpeg, "true", StringComparison.OrdinalIgnoreCase);
            var ffprobeOk = status.Facts.TryGetValue("ffprobe.ok", out var ffprobe) && string.Equals(ffprobe, "true", StringComparison.OrdinalIgnoreCase);
            return ffmpegOk && ffprobeOk;
        }

        /// <summary>
        /// Returns true when the render may proceed. The steps are a quick check, a decline-window
        /// check, a consent prompt, then under the lock a second check, saving settings, a
        /// self-heal of "ffmpeg_zip" and a final check. Every failure path ends in
        /// BlockRenderForMissingToolchain, which returns false.
        /// </summary>
        private async Task<bool> EnsureRenderToolchainReadyOrOfferInstallAsync(ObdemexCardData card, CancellationToken ct)
        {
            if (card is null) return false;

            try
            {
                PublishRenderToolchainProgress(card, 0.01, "Checking render tools");
                ToolchainStatus status = await ToolchainBootstrapper.VerifyAsync(ct).ConfigureAwait(false);
                if (IsRequiredRenderToolchainReady(status)) return true;

                // An issue count of -1 means there was no status at all, and "<missing>" marks an
                // absent fact.
                Log.Warning("[RENDER_TOOLCHAIN_GATE_MISSING] Card={CardId} Issues={Issues} FfmpegOk={FfmpegOk} FfprobeOk={FfprobeOk}",
                    card.Id,
                    status?.Issues.Count ?? -1,
                    status?.Facts.TryGetValue("ffmpeg.ok", out var ffmpegOk) == true ? ffmpegOk : "<missing>",
                    status?.Facts.TryGetValue("ffprobe.ok", out var ffprobeOk) == true ? ffprobeOk : "<missing>");

                // While a recent refusal's window is still open, the render is blocked without
                // prompting again.
                if (DateTime.UtcNow < _renderToolchainDeclinedUntilUtc)
                {
                    return BlockRenderForMissingToolchain(card, "Render blocked. FFmpeg + FFprobe are required. Open Tool Setup when you are ready to download them.", "RENDER_TOOLCHAIN_GATE_DECLINED_SESSION");
                }

                PublishRenderToolchainProgress(card, 0.03, "Render tools missing");
                UiFeedback.SetStatus("Render tools missing. Waiting for download permission…", 0.03);
                // Consent is asked before the gate lock is taken.
                bool approved = await AskRenderToolchainDownloadConsentAsync().ConfigureAwait(false);
                if (!approved)
                {
                    // Opens a 20-minute window during which the gate above blocks renders without
                    // prompting.
                    _renderToolchainDeclinedUntilUtc = DateTime.UtcNow.AddMinutes(20);
                    return BlockRenderForMissingToolchain(card, "Render canceled. FFmpeg + FFprobe are required to create the final video.", "RENDER_TOOLCHAIN_GATE_USER_DECLINED");
                }

                // Checking again after getting the lock lets a render that waited behind another
                // install use the finished tools without a second download. The finally block
                // releases the lock on every return path inside.
                await RenderToolchainGateLock.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    status = await ToolchainBootstrapper.VerifyAsync(ct).ConfigureAwait(false);
                    if (IsRequiredRenderToolchainReady(status))
                    {
                        PublishRenderToolchainProgress(card, 0.99, "Render tools ready. Starting render");
                        UiFeedback.SetStatus("Render tools ready. Starting render…", 0.99);
                        return true;
                    }

                    SettingsService settings = SettingsService.Current;
                    if (settings is null)
                    {
                        return BlockRenderForMissingToolchain(card, "Render blocked. Settings are not available, so render tools cannot be configured.", "RENDER_TOOLCHAIN_GATE_SETTINGS_MISSING");
                    }

                    // The folder is created, and saved to settings with the consent flags before
                    // the download starts, so these choices persist even if the install fails.
                    string toolsFolder = ResolveRenderToolsFolder(settings);
                    Directory.CreateDirectory(toolsFolder);
                    settings.ToolsFolder = toolsFolder;
                    settings.ToolchainConsentAccepted = true;
                    settings.ToolchainOnboardingSeen = true;
                    await settings.SaveAsync().ConfigureAwait(false);

                    // Consent was given, so the decline window is cleared.
                    _renderToolchainDeclinedUntilUtc = DateTime.MinValue;
                    PublishRenderToolchainProgress(card, 0.06, "Preparing FFmpeg + FFprobe download");
                    UiFeedback.SetStatus("Preparing FFmpeg + FFprobe download…", 0.06);

                    // Each self-heal report is mapped into the 0.08 to 0.90 band of card progress,
                    // between the 0.06 preparing step and the 0.92 verify step.
                    var progress = new Progress<ToolchainBootstrapper.SelfHealProgress>(p => PublishSelfHealProgressToRenderCard(card, p));
                    ToolchainStatus installStatus = await ToolchainBootstrapper.RunGuidedSelfHealAsync(toolsFolder, new[] { "ffmpeg_zip" }, progress, ct).ConfigureAwait(false);

                    PublishRenderToolchainProgress(card, 0.92, "Verifying FFmpeg + FFprobe");
                    status = await ToolchainBootstrapper.VerifyAsync(ct).ConfigureAwait(false);
                    if (IsRequiredRenderToolchainReady(status))
                    {
                        // Resets FfmpegHelper's cached status after a successful install. A
                        // failure here is only logged at debug level and does not stop the render.
                        try { RalmeDor.Core.Helpers.FfmpegHelper.ResetCachedStatus(); }
                        catch (Exception ex) { Log.Debug(ex, "[RENDER_TOOLCHAIN_GATE_FFMPEG_CACHE_RESET_FAIL]"); }

                        PublishRenderToolchainProgress(card, 0.99, "Tools ready. Starting render");
                        UiFeedback.Toast("Render tools installed. Starting video render now.");
                        UiFeedback.SetStatus("Render tools installed. Starting video render now.", 0.99);
                        Log.Information("[RENDER_TOOLCHAIN_GATE_READY_AFTER_INSTALL] Card={CardId} ToolsFolder={ToolsFolder}", card.Id, toolsFolder);
                        return true;
                    }

                    // Reports the larger of the install's and the final check's issue counts. For
                    // example, 1 and 2 give "2 issue(s)", and when both are zero the count is left
                    // out of the message.
                    int remainingIssues = Math.Max(installStatus?.Issues.Count ?? 0, status?.Issues.Count ?? 0);
                    string blockedMessage = remainingIssues > 0
                        ? $"Render tools could not be verified after download ({remainingIssues} issue(s)). Open Tool Setup or choose the FFmpeg folder manually in Settings."
                        : "Render tools could not be verified after download. Open Tool Setup or choose the FFmpeg folder manually in Settings.";
                    return BlockRenderForMissingToolchain(card, blockedMessage, "RENDER_TOOLCHAIN_GATE_VERIFY_AFTER_INSTALL_FAILED");
                }
                finally
                {
                    RenderToolchainGateLock.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation at any point, including while waiting for the lock, becomes a
                // blocked render with a cancel message instead of propagating.
                return BlockRenderForMissingToolchain(card, "Render canceled while preparing render tools.", "RENDER_TOOLCHAIN_GATE_CANCELED");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[RENDER_TOOLCHAIN_GATE_FAIL] Card={CardId}", card.Id);
                return BlockRenderForMissingToolchain(card, "Render blocked. Required render tools could not be prepared. Open Tool Setup or choose the FFmpeg folder manually in Settings.", "RENDER_TOOLCHAIN_GATE_EXCEPTION");
            }
        }

        /// <summary>
        /// Stores the message, completes the card's render as failed, raises the failed event, and
        /// shows the message as a toast and as a status that clears after 8 s. Errors while giving
        /// this feedback are logged, and the method always returns false so callers can return its
        /// result directly.
        /// </summary>
        private bool BlockRenderForMissingToolchain(ObdemexCardData card, string message, string reasonTag)
        {
            try
            {
                _lastRenderFailureUserMessage = message;
                card.CompleteRender(false);
                EngineEventBus.RaiseCardRenderFailed(card.Id);
                UiFeedback.Toast(message);
                UiFeedback.SetStatus(message);
                UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(8));
                Log.Warning("[RENDER_TOOLCHAIN_GATE_BLOCKED] Reason={Reason} Card={CardId} Message={Message}", reasonTag, card.Id, message);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[RENDER_TOOLCHAIN_GATE_BLOCK_FEEDBACK_FAIL] Reason={Reason} Card={CardId}", reasonTag, card?.Id);
            }

            return false;
        }

        private static string ResolveRenderToolsFolder(SettingsService settings)
        {
            string configured = settings.ToolsFolder;
            if (!string.IsNullOrWhiteSpace(configured)) return configured.Trim();
            // A configured folder is trimmed and used; otherwise the path falls back to a "tools"
            // folder under the application base directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools");
        }

        /// <summary>
        /// Shows the consent dialog on the WPF UI thread. It calls it directly when already on that
        /// thread or when no application dispatcher exists, and otherwise marshals it with
        /// InvokeAsync and awaits the answer.
        /// </summary>
        private static async Task<bool> AskRenderToolchainDownloadConsentAsync()
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess()) return AskRenderToolchainDownloadConsentOnUiThread();
            return await dispatcher.InvokeAsync(AskRenderToolchainDownloadConsentOnUiThread, DispatcherPriority.Normal);
        }

        private static void PublishSelfHealProgressToRenderCard(ObdemexCardData card, ToolchainBootstrapper.SelfHealProgress p)
        {
            if (card is null || p is null) return;

            // Converts Percent into a fraction from 0 to 1, and treats zero or negative values as
            // 0.
            double tool = p.Percent > 0 ? Math.Clamp(p.Percent / 100.0, 0.0, 1.0) : 0.0;
            // Each stage gets a fixed point in the band, and downloading spans 0.12 to 0.66. For
            // example, 50% gives 0.12 + 0.5 × 0.54 = 0.39. Unknown stages use 0.12 + fraction ×
            // 0.68, which falls between 0.12 and 0.80.
            double progress = p.Stage switch
            {
                "Pending" => 0.08,
                "Info" => 0.08,
                "Downloading" => 0.120 + (tool * 0.540),
                "Extracting" => 0.70,
                "Copying" => 0.78,
                "Validating" => 0.86,
                "Done" => 0.90,
                "Failed" => 0.90,
                _ => Math.Max(0.08, Math.Min(0.9, 0.120 + (tool * 0.680)))
            };

            string text = BuildRenderToolchainProgressText(p);
            PublishRenderToolchainProgress(card, progress, text);
        }

        /// <summary>
        /// Reports whose ToolId is "global" pass their own message through. Other reports get fixed
        /// text by stage, and Failed or unknown stages prefer the report's message when it is
        /// present.
        /// </summary>
        private static string BuildRenderToolchainProgressText(ToolchainBootstrapper.SelfHealProgress p)
        {
            if (p is null) return "Preparing render tools";

            if (p.ToolId == "global")
            {
                return !string.IsNullOrWhiteSpace(p.Message) ? p.Message.Trim() : "Preparing render tools";
            }

            return p.Stage switch
            {
                "Pending" => "Preparing FFmpeg + FFprobe…",
                "Downloading" => p.Percent > 0 ? $"Downloading FFmpeg package… {p.Percent:0}%" : "Downloading FFmpeg package…",
                "Extracting" => "Extracting FFmpeg + FFprobe…",
                "Copying" => "Copying render tools…",
                "Validating" => "Checking FFmpeg + FFprobe…",
                "Done" => "Render tools downloaded and checked.",
                "Failed" => string.IsNullOrWhiteSpace(p.Message) ? "Render tool download failed." : p.Message.Trim(),
                _ => string.IsNullOrWhiteSpace(p.Message) ? "Preparing render tools" : p.Message.Trim()
            };
        }

        /// <summary>
        /// Clamps progress to the 0 to 1 range and substitutes default text for a blank stage. It
        /// then raises a pending event if the card is not rendering yet, and updates the card, the
        /// event bus and the status bar. All failures are logged at debug level and swallowed, so
        /// progress reporting never interrupts the gate.
        /// </summary>
        private static void PublishRenderToolchainProgress(ObdemexCardData card, double progress, string stage)
        {
            try
            {
                double clamped = Math.Clamp(progress, 0.0, 1.0);
                string text = string.IsNullOrWhiteSpace(stage) ? "Preparing render tools" : stage.Trim();

                try
                {
                    // The pending event has its own try block so that a failure there still lets
                    // the progress update run.
                    if (!card.IsRendering) EngineEventBus.RaiseCardRenderPending(card.Id);
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "[RENDER_TOOLCHAIN_GATE_PENDING_EVENT_FAIL] Card={CardId}", card.Id);
                }

                card.UpdateRenderProgress(clamped, text);
                EngineEventBus.RaiseCardRenderProgress(card.Id, clamped, text);
                UiFeedback.SetStatus(text, clamped);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[RENDER_TOOLCHAIN_GATE_PROGRESS_FAIL] Card={CardId}", card?.Id);
            }
        }
    }
}

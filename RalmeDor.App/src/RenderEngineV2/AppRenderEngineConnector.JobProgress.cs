/*
 * Tracks render jobs from the moment their effect plan is logged until they finish, and tidies
 * creator output and temp folders along the way. LogBuildPlanProof stores a one-line proof summary
 * of the VideoStory effect plan under the job id. StartProgressPolling later takes that summary
 * when the job reaches a terminal state. For each job, the background poller turns engine status
 * into a UI stage string, progress events and a once-per-job GPU fallback notice. At the end it
 * raises a completion, cancel or fail event and resolves any waiting completion source. State
 * shared across calls lives in the static _nlrsProofByJob map and the instance maps _jobPollers,
 * _gpuFallbackNoticesShown and _jobCompletions, all keyed by job id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Services;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Models;
using RalmeDor.Core.RenderEngineV2;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Infrastructure;
using RalmeDor.App.Render;
using RalmeDor.App.UI;

namespace RalmeDor.App.RenderEngineV2
{
    public partial class AppRenderEngineConnector
    {
        /// <summary>
        /// Writes a full field-by-field proof line when the plan is NLRS, and otherwise a short
        /// fallback line. In both cases the plan is registered first so the poller can report it
        /// when the job ends.
        /// </summary>
        private static void LogBuildPlanProof(VideoStoryBuildContext context)
        {
            var renderCard = context.Card;
            var renderJob = context.Job;
            var effectPlan = context.EffectPlan;
            // This runs before the IsNlrs check, so every call stores a summary for the job, even
            // for a null plan. A summary stored earlier for the same job is replaced.
            RegisterNlrsProof(renderJob.JobId, renderCard.Id, effectPlan);

            if (effectPlan != null && effectPlan.IsNlrs)
            {
                // The same IsHookMasterPlanSource result picks both the log tag and the OwnerState
                // label, so the tag and the label always agree.
                var proofPrefix = IsHookMasterPlanSource(effectPlan.PlanSource)
                    ? "[VS_RENDER_PROOF_HOOK_EXECUTION]"
                    : "[VS_RENDER_PROOF_ORDERED]";
                // Placeholders are filled in order. Stored beats fall back to the live beat and
                // then to "null". A transition prints as "start->end" only when both ends are set,
                // so 1.2 and 1.7 give "1.200->1.700", and a missing end gives "null".
                Log.Information(
                    proofPrefix +
                    " Job={JobId} Card={CardId} OwnerState={OwnerState} Source={Source} Fingerprint={Fingerprint} StoryContract={StoryContract} CompiledTimeline={CompiledTimeline} StoredBeat2={StoredBeat2} StoredBeat3={StoredBeat3} TransitionAB={TransitionAB} TransitionBC={TransitionBC} Beat2={Beat2} Beat3={Beat3} Segments={Segments} PayoffProtection={PayoffProtection} Filmic={Filmic} FilmicProtected={FilmicProtected} FilmicLateLocks={FilmicLateLocks} Summary={Summary}",
                    renderJob.JobId,
                    renderCard.Id,
                    IsHookMasterPlanSource(effectPlan.PlanSource)
                        ? "HookExecutionPlan"
                        : "OrderedStory",
                    effectPlan.PlanSource,
                    effectPlan.PlanFingerprint,
                    effectPlan.StoryContractFingerprint,
                    effectPlan.CompiledTimelineFingerprint,
                    effectPlan.StoredBeat2Seconds?.ToString("F3") ?? effectPlan.Beat2Seconds?.ToString("F3") ?? "null",
                    effectPlan.StoredBeat3Seconds?.ToString("F3") ?? effectPlan.Beat3Seconds?.ToString("F3") ?? "null",
                    effectPlan.CompiledTransition1StartSeconds is not null && effectPlan.CompiledTransition1EndSeconds is not null
                        ? $"{effectPlan.CompiledTransition1StartSeconds.Value:F3}->{effectPlan.CompiledTransition1EndSeconds.Value:F3}"
                        : "null",
                    effectPlan.CompiledTransition2StartSeconds is not null && effectPlan.CompiledTransition2EndSeconds is not null
                        ? $"{effectPlan.CompiledTransition2StartSeconds.Value:F3}->{effectPlan.CompiledTransition2EndSeconds.Value:F3}"
                        : "null",
                    effectPlan.Beat2Seconds?.ToString("F3") ?? "null",
                    effectPlan.Beat3Seconds?.ToString("F3") ?? "null",
                    effectPlan.Segments.Count,
                    effectPlan.HasPayoffProtection,
                    effectPlan.FilmicHookStrategy ?? string.Empty,
                    effectPlan.FilmicProtectedZoneCount,
                    effectPlan.FilmicLateRevealZoneCount,
                    effectPlan.PlanSummary);
                // Returning here keeps the NLRS path from also writing the short fallback line
                // below.
                return;
            }

            // Reached when there is no plan at all or the plan is not NLRS. A non-NLRS plan can
            // still carry a hook-master source, so the tag is chosen again here.
            var orderedProofPrefix = effectPlan != null && IsHookMasterPlanSource(effectPlan.PlanSource)
                ? "[VS_RENDER_PROOF_HOOK_EXECUTION]"
                : "[VS_RENDER_PROOF_ORDERED]";
            // A plan's own source wins. Only when there is no plan does AuthorityLockedPlan decide
            // between the missing-hook and ordered-fallback markers.
            var ownerState = effectPlan?.PlanSource
                ?? (context.AuthorityLockedPlan ? "HOOK_EXECUTION_MISSING" : "ORDERED_STORY_FALLBACK");
            // Arguments bind by position: the OwnerState slot gets the label chosen from
            // AuthorityLockedPlan, and the Source slot gets ownerState. Reason falls back to a
            // fixed sentence when the plan or its ActivationReason is null.
            Log.Information(
                orderedProofPrefix +
                " Job={JobId} Card={CardId} OwnerState={OwnerState} Source={Source} Reason={Reason}",
                context.Job.JobId,
                context.Card.Id,
                context.AuthorityLockedPlan ? "HookExecutionPlanMissing" : "OrderedStoryFallback",
                ownerState,
                effectPlan?.ActivationReason ?? "Beat mode active but no ordered-story plan was produced.");
        }

        /// <summary>
        /// Builds the proof as one "Key=value; " string so it fits on a single log line later.
        /// Empty job ids are ignored. A null plan records only the card and "Source=None".
        /// </summary>
        private static void RegisterNlrsProof(Guid jobId, Guid cardId, VideoStoryEffectPlan? plan)
        {
            if (jobId == Guid.Empty)
                return;

            if (plan == null)
            {
                _nlrsProofByJob[jobId] = $"Card={cardId} Source=None";
                return;
            }

            // Invariant culture keeps numbers such as 1.5 as "1.500" whatever the machine locale
            // is, so the stored text stays the same across systems.
            var beat2 = plan.Beat2Seconds?.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) ?? "null";
            var beat3 = plan.Beat3Seconds?.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) ?? "null";
            // A missing stored beat reuses the already formatted live beat, which may itself be
            // "null".
            var storedBeat2 = plan.StoredBeat2Seconds?.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) ?? beat2;
            var storedBeat3 = plan.StoredBeat3Seconds?.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) ?? beat3;
            // The first transition is labelled CompiledA and the second CompiledC. Either end
            // being null collapses the pair to "null".
            var compiledA = plan.CompiledTransition1StartSeconds is not null && plan.CompiledTransition1EndSeconds is not null
                ? plan.CompiledTransition1StartSeconds.Value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
                  + "->" + plan.CompiledTransition1EndSeconds.Value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
                : "null";
            var compiledC = plan.CompiledTransition2StartSeconds is not null && plan.CompiledTransition2EndSeconds is not null
                ? plan.CompiledTransition2StartSeconds.Value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
                  + "->" + plan.CompiledTransition2EndSeconds.Value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
                : "null";
            // The owner state is worked out once and then written into the summary text, so the
            // OwnerState field and the Owner= entry inside Summary name the same owner.
            var ownerState = ResolveProofOwnerState(plan);
            var normalizedPlanSummary = NormalizeProofPlanSummary(plan, ownerState);
            // Free-text fields pass through Safe, so line breaks cannot split the entry and no
            // single field exceeds 240 characters. Segments is read directly and must not be null.
            var summary = $"Card={cardId}; " +
                          $"Source={Safe(plan.PlanSource)}; " +
                          $"OwnerState={ownerState}; " +
                          $"Fingerprint={Safe(plan.PlanFingerprint)}; " +
                          $"StoryContract={Safe(plan.StoryContractFingerprint)}; " +
                          $"CompiledTimeline={Safe(plan.CompiledTimelineFingerprint)}; " +
                          $"StoredBeat2={storedBeat2}; " +
                          $"StoredBeat3={storedBeat3}; " +
                          $"CompiledA={compiledA}; " +
                          $"CompiledC={compiledC}; " +
                          $"Beat2={beat2}; " +
                          $"Beat3={beat3}; " +
                          $"Segments={plan.Segments.Count}; " +
                          $"PayoffProtection={plan.HasPayoffProtection}; " +
                          $"GMADState={Safe(plan.GmadUiState)}; " +
                          $"GMADReadiness={Safe(plan.GmadReadinessSummary)}; " +
                          $"GMADFallback={Safe(plan.GmadFallbackSummary)}; " +
                          $"GMADParity={Safe(plan.GmadParityFingerprint)}; " +
                          $"GMADProof={Safe(plan.GmadRenderProofSummary)}; " +
                          $"Summary={Safe(normalizedPlanSummary)}";
            // Indexer assignment overwrites, so the latest registration for a job wins.
            _nlrsProofByJob[jobId] = summary;
        }

        /// <summary>
        /// Removing while reading means a proof is reported at most once; a second call for the
        /// same job returns false.
        /// </summary>
        private static bool TryTakeNlrsProof(Guid jobId, out string? summary)
            => _nlrsProofByJob.TryRemove(jobId, out summary);

        /// <summary>
        /// The order of the checks matters. A source such as "HOOK_EXECUTION_SCENE_DIRECTOR"
        /// contains SCENE_DIRECTOR, so it maps to the combined state, not "HookExecutionPlan". A
        /// null, blank or unrecognised source gives "CompatibilityFallback".
        /// </summary>
        private static string ResolveProofOwnerState(VideoStoryEffectPlan plan)
        {
            if (!string.IsNullOrWhiteSpace(plan.PlanSource) &&
                plan.PlanSource.IndexOf("SCENE_DIRECTOR", StringComparison.OrdinalIgnoreCase) >= 0)
                return "HookExecutionStructure+SceneDirectorVisuals";

            if (!string.IsNullOrWhiteSpace(plan.PlanSource) &&
                plan.PlanSource.StartsWith("HOOK_EXECUTION", StringComparison.OrdinalIgnoreCase))
                return "HookExecutionPlan";

            return "CompatibilityFallback";
        }

        /// <summary>
        /// Rewrites the two known owner tokens to the resolved owner and prepends one if none is
        /// present. For example, "Beats ok" with owner HookExecutionPlan becomes
        /// "Owner=HookExecutionPlan; Beats ok", and an empty summary becomes just
        /// "Owner=HookExecutionPlan".
        /// </summary>
        private static string NormalizeProofPlanSummary(VideoStoryEffectPlan plan, string ownerState)
        {
            if (string.IsNullOrWhiteSpace(plan.PlanSummary))
                return $"Owner={ownerState}";

            var normalized = plan.PlanSummary
                .Replace("Owner=HookExecutionPlan", $"Owner={ownerState}", StringComparison.OrdinalIgnoreCase)
                .Replace("Owner=OrderedStoryFallback", $"Owner={ownerState}", StringComparison.OrdinalIgnoreCase);

            // The check ignores case, so a summary that already names the resolved owner in any
            // casing is left without a duplicate prefix.
            if (!normalized.Contains($"Owner={ownerState}", StringComparison.OrdinalIgnoreCase))
                normalized = $"Owner={ownerState}; {normalized}";

            return normalized;
        }

        /// <summary>
        /// Null, empty or whitespace values become "(empty)", so a key is never followed by
        /// nothing.
        /// </summary>
        private static string Safe(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "(empty)";

            // CR and LF become spaces before trimming, so "a\r\nb" turns into "a  b" and stays on
            // one line.
            value = value.Replace("\r", " ").Replace("\n", " ").Trim();
            // A 300-character value keeps only its first 240 characters; shorter values pass
            // through whole.
            return value.Length <= 240 ? value : value[..240];
        }

        /// <summary>
        /// Deletes earlier outputs whose names start with safeName_uniqueSuffix, except the file at
        /// keepOutputPath. It also removes the RenderDiagnostics subfolder.
        /// </summary>
        private static void CleanOldCreatorOutputArtifacts(
            string? outputDir,
            string safeName,
            string uniqueSuffix,
            string keepOutputPath)
        {
            // A blank or missing folder means there is nothing to clean.
            if (string.IsNullOrWhiteSpace(outputDir) || !Directory.Exists(outputDir))
                return;

            // Only an explicit false opts out. A null settings object or a true value lets cleanup
            // run.
            if (SettingsService.Current?.KeepCreatorOutputFolderClean == false)
                return;

            try
            {
                // The pattern matches any file name that begins with the prefix, so with prefix
                // "clip_ab" both "clip_ab.mp4" and "clip_ab2.srt" are considered.
                var prefix = $"{safeName}_{uniqueSuffix}";
                foreach (var path in Directory.EnumerateFiles(outputDir, prefix + "*", SearchOption.TopDirectoryOnly))
                {
                    // Comparing full paths without regard to case protects the output being kept
                    // even when its path is spelled differently. An invalid keepOutputPath throws
                    // here, and the outer catch then ends the whole cleanup.
                    if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(keepOutputPath), StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Only the extensions accepted by IsCreatorOutputCleanupCandidate are deleted;
                    // other files that share the prefix stay.
                    if (!IsCreatorOutputCleanupCandidate(Path.GetExtension(path), path))
                        continue;

                    TryDeleteOutputArtifact(path);
                }

                // The diagnostics folder is removed as a whole, whatever the prefix, and a failure
                // to delete it is ignored without logging.
                var diagnosticsDir = Path.Combine(outputDir, "RenderDiagnostics");
                if (Directory.Exists(diagnosticsDir))
                {
                    try { Directory.Delete(diagnosticsDir, recursive: true); }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Cleanup is best effort, so failures are logged at debug level only and never
                // reach the caller.
                Log.Debug(ex, "[OUTPUT_HYGIENE_CLEANUP_FAIL] OutputDir={OutputDir} SafeName={SafeName} Suffix={Suffix}",
                    outputDir, safeName, uniqueSuffix);
            }
        }

        /// <summary>
        /// Accepts video (.mp4), subtitle files (.srt, .vtt, .ass) and JSON files whose names start
        /// with render_diagnostic. Any other JSON, or a file with no extension, is kept.
        /// </summary>
        private static bool IsCreatorOutputCleanupCandidate(string extension, string path)
        {
            if (string.IsNullOrWhiteSpace(extension))
                return false;

            if (extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase))
                return true;

            if (extension.Equals(".srt", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".vtt", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".ass", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return extension.Equals(".json", StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(path).StartsWith("render_diagnostic", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Catching here, per file, means one locked file is skipped and logged while the
        /// enumeration loop goes on.
        /// </summary>
        private static void TryDeleteOutputArtifact(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[OUTPUT_HYGIENE_DELETE_SKIP] Path={Path}", path);
            }
        }

        /// <summary>
        /// Removes the per-card VideoStory scratch directory.
        /// </summary>
        private static void CleanupVideoStoryTemp(Guid cardId, Guid jobId, string reason)
        {
            try
            {
                // The scratch folder is per card: its name is the card id in "N" form, 32 hex
                // digits without hyphens. The job id and the reason only appear in the log.
                var vsRoot = Path.Combine(Path.GetTempPath(), "RalmeDor", "RenderEngineV2", "VideoStory");
                var dir = Path.Combine(vsRoot, cardId.ToString("N"));
                if (!Directory.Exists(dir))
                {
                    Log.Debug(
                        "[VS_TEMP_CLEANUP_SKIP] DirMissing Card={CardId} Job={JobId} Reason={Reason}",
                        cardId, jobId, reason);
                    return;
                }
                // The recursive delete removes everything under the card folder. A failure such as
                // a file still in use is logged as a warning and not rethrown.
                Directory.Delete(dir, recursive: true);
                Log.Information(
                    "[VS_TEMP_CLEANUP_OK] Card={CardId} Job={JobId} Reason={Reason} Dir={Dir}",
                    cardId, jobId, reason, dir);
            }
            catch (Exception ex)
            {
                Log.Warning(
                    ex,
                    "[VS_TEMP_CLEANUP_FAIL] Card={CardId} Job={JobId} Reason={Reason}",
                    cardId, jobId, reason);
            }
        }

        /// <summary>
        /// Works as a priority ladder in which the first matching rule sets the text. For example,
        /// a status with one preflight error returns its summary, even if encoder or frame data are
        /// also present.
        /// </summary>
        private string BuildRenderStage(RenderJobStatus? status)
        {
            if (status is null)
                return "Rendering";

            // The suffix appears only when the expected duration is above 0.05 s. A value of 12.34
            // gives " • target ~12.3s".
            var targetSuffix = status.ExpectedDurationSeconds > 0.05
                ? $" • target ~{status.ExpectedDurationSeconds:0.0}s"
                : string.Empty;

            // Preflight errors outrank everything else and omit the duration suffix.
            if (status.PreflightErrorCount > 0)
                return string.IsNullOrWhiteSpace(status.PreflightSummary)
                    ? "Render preflight blocked"
                    : status.PreflightSummary;

            // While in the preflight stage, the text reports the warning count when there are
            // warnings.
            if (string.Equals(status.Message, "Preflight", StringComparison.OrdinalIgnoreCase))
                return status.PreflightWarningCount > 0
                    ? $"Preflight passed with {status.PreflightWarningCount} warning(s){targetSuffix}"
                    : $"Preflight{targetSuffix}";

            if (status.StreamingRenderCoreActive && status.ExpectedFrameCount > 0)
            {
                // The larger of the two counters is shown, so 118 written and 120 read out of 300
                // shows "frames 120/300".
                var streamFrame = Math.Max(status.StreamFramesWritten, status.StreamFramesRead);
                return $"Streaming render • frames {streamFrame}/{status.ExpectedFrameCount}{targetSuffix}";
            }

            if (status.GpuFullPathActive)
                return $"Full GPU pipeline active{targetSuffix}";

            // This branch needs a non-blank fallback reason. Without one, a CPU fallback status
            // falls through to the checks below.
            if (status.CpuFallbackActive && !string.IsNullOrWhiteSpace(status.CpuFallbackReason))
                return (status.GpuEffectsActive
                    ? "GPU effects active • CPU encode fallback"
                    : "CPU fallback active - GPU acceleration unavailable") + targetSuffix;

            if (status.GpuPipelineWarningActive && !string.IsNullOrWhiteSpace(status.GpuPipelineSummary))
                return $"{status.GpuPipelineSummary}{targetSuffix}";

            if (status.GpuEffectsActive && !string.IsNullOrWhiteSpace(status.ActiveEncoderName))
                return $"GPU effects active • encoding with {status.ActiveEncoderName}{targetSuffix}";

            if (!string.IsNullOrWhiteSpace(status.ActiveEncoderName))
                return $"Encoding with {status.ActiveEncoderName}{targetSuffix}";

            // A null message falls back to the state enum name.
            var baseMessage = status.Message ?? status.State.ToString();
            if (status.ExpectedFrameCount > 0 && status.ProducedFrameCount > 0)
                return $"{baseMessage} • frames {status.ProducedFrameCount}/{status.ExpectedFrameCount}{targetSuffix}";

            // Memory risk shows only when no frame counts were reported. The comparison with "Low"
            // is case-sensitive, so "low" still shows.
            if (!string.IsNullOrWhiteSpace(status.MemoryRiskLevel) &&
                status.MemoryRiskLevel != "Low" &&
                status.EstimatedRawFrameMegabytes > 0)
            {
                return $"{baseMessage} • raw frame memory {status.EstimatedRawFrameMegabytes:0} MB ({status.MemoryRiskLevel}){targetSuffix}";
            }

            return $"{baseMessage}{targetSuffix}";
        }

        /// <summary>
        /// Tells the user about CPU fallback or a partial GPU pipeline, once per job. Any exception
        /// is logged here so the polling loop is not interrupted.
        /// </summary>
        private void TryShowGpuFallbackNotice(RenderJobStatus? status)
        {
            try
            {
                if (status is null || (!status.CpuFallbackActive && !status.GpuPipelineWarningActive))
                    return;

                // TryAdd fails for a job that is already recorded, so repeated polls showing the
                // same fallback produce only one toast. Nothing in this file removes the entry.
                if (!_gpuFallbackNoticesShown.TryAdd(status.JobId, true))
                    return;

                // When both flags are set, the CPU fallback reason is used, not the pipeline
                // warning.
                var summary = status.CpuFallbackActive
                    ? (string.IsNullOrWhiteSpace(status.CpuFallbackReason)
                        ? "GPU acceleration is unavailable. Obvovo is using CPU fallback."
                        : status.CpuFallbackReason.Trim())
                    : (string.IsNullOrWhiteSpace(status.GpuPipelineWarning)
                        ? "GPU-first pipeline used a CPU boundary."
                        : status.GpuPipelineWarning.Trim());

                var url = status.CpuFallbackHelpUrl;
                var snapshot = status.DiagnosticSnapshotPath;

                // The main button opens the driver page when a help URL exists and otherwise the
                // diagnostics. The second button is offered only when a snapshot path exists. Both
                // callbacks capture the local url and snapshot values.
                UiFeedback.InteractiveToast(
                    status.CpuFallbackActive
                        ? (status.GpuEffectsActive
                            ? "GPU effects are active. Encoder fallback is using CPU; render may be slower."
                            : "GPU unavailable. CPU fallback is active; render will be slower.")
                        : "GPU pipeline is partially active. One stage is using CPU fallback.",
                    string.IsNullOrWhiteSpace(url) ? "Open diagnostics" : "Open driver page",
                    () => OpenRenderSupportTargetAsync(url, snapshot),
                    string.IsNullOrWhiteSpace(snapshot) ? null : "Diagnostics folder",
                    string.IsNullOrWhiteSpace(snapshot) ? null : () => OpenRenderDiagnosticsFolderAsync(snapshot));

                UiFeedback.SetStatus(
                    (status.CpuFallbackActive ? "GPU fallback active. " : "GPU pipeline notice. ") + summary,
                    autoRevertSeconds: null);

                Log.Warning(
                    "[UI_GPU_FALLBACK_NOTICE] Job={JobId} Reason={Reason} DriverUrl={Url} Snapshot={Snapshot}",
                    status.JobId,
                    summary,
                    url ?? string.Empty,
                    snapshot ?? string.Empty);
            }
            catch (Exception ex)
            {
                Log.Warning(
                    ex,
                    "[UI_GPU_FALLBACK_NOTICE_FAIL] Job={JobId}",
                    status?.JobId);
            }
        }

        /// <summary>
        /// A help URL takes priority; without one, the snapshot's folder is opened.
        /// </summary>
        private static Task OpenRenderSupportTargetAsync(string? url, string? snapshotPath)
        {
            if (!string.IsNullOrWhiteSpace(url))
                return OpenShellAsync(url);

            return OpenRenderDiagnosticsFolderAsync(snapshotPath);
        }

        private static Task OpenRenderDiagnosticsFolderAsync(string? snapshotPath)
        {
            if (string.IsNullOrWhiteSpace(snapshotPath))
                return Task.CompletedTask;

            // Opens the folder that contains the snapshot file. A missing folder quietly does
            // nothing.
            var folder = Path.GetDirectoryName(snapshotPath);
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return Task.CompletedTask;

            return OpenShellAsync(folder);
        }

        /// <summary>
        /// UseShellExecute hands the target to the operating system shell, which opens a URL or
        /// folder with its default handler. The work is synchronous, so a completed task is
        /// returned.
        /// </summary>
        private static Task OpenShellAsync(string target)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(target))
                    Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[UI_OPEN_RENDER_SUPPORT_TARGET_FAIL] Target={Target}", target);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Raises <see cref="EngineEventBus.CardRenderFinalOutputReady"/> once a non-preview output
        /// exists on disk. Preview-like outputs are suppressed.
        /// </summary>
        private static void TryRaiseFinalOutputReady(ObdemexCardData card, Guid jobId)
        {
            try
            {
                // A null card or empty job id means no event can be tied to a render.
                if (card is null || jobId == Guid.Empty)
                    return;

                var outputPath = card.OutputPath;
                if (string.IsNullOrWhiteSpace(outputPath))
                {
                    Log.Debug(
                        "[FINAL_OUTPUT_READY_SUPPRESSED] Card={CardId} Job={JobId} Reason=OutputPathEmpty",
                        card?.Id, jobId);
                    return;
                }

                // GetFullPath resolves relative paths against the current directory, and an
                // invalid path throws into the catch below.
                var normalized = Path.GetFullPath(outputPath);
                // Preview outputs are filtered out before the disk check, so a preview file that
                // exists still never raises the event.
                if (IsRenderPreviewOutput(normalized))
                {
                    Log.Debug(
                        "[FINAL_OUTPUT_READY_SUPPRESSED] Card={CardId} Job={JobId} Output={Output} Reason=PreviewOutput",
                        card.Id, jobId, normalized);
                    return;
                }

                if (!File.Exists(normalized))
                {
                    Log.Debug(
                        "[FINAL_OUTPUT_READY_SUPPRESSED] Card={CardId} Job={JobId} Output={Output} Reason=FileMissing",
                        card.Id, jobId, normalized);
                    return;
                }

                // Reached only when the path is set, is not a preview, and exists on disk.
                EngineEventBus.RaiseCardRenderFinalOutputReady(card.Id, jobId, normalized);
                Log.Information(
                    "[FINAL_OUTPUT_READY_RAISED] Card={CardId} Job={JobId} Output={Output}",
                    card.Id, jobId, normalized);
            }
            catch (Exception ex)
            {
                Log.Warning(
                    ex,
                    "[FINAL_OUTPUT_READY_RAISE_FAIL] Card={CardId} Job={JobId}",
                    card?.Id, jobId);
            }
        }

        /// <summary>
        /// True when the path points at a SceneDirector / VideoStory preview artifact
        /// (Temp\SceneDirectorPreview, Temp\VideoStoryPreview, or a preview filename prefix).
        /// </summary>
        private static bool IsRenderPreviewOutput(string path)
        {
            // Forward slashes are turned into backslashes first, so
            // "C:/Temp/VideoStoryPreview/a.mp4" matches as well. A name such as "preview_1.mp4"
            // matches anywhere by its file name alone.
            if (string.IsNullOrWhiteSpace(path))
                return false;

            var normalized = path.Replace('/', '\\');
            var fileName = System.IO.Path.GetFileName(normalized);

            return normalized.Contains(@"\Temp\SceneDirectorPreview\", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains(@"\Temp\VideoStoryPreview\", StringComparison.OrdinalIgnoreCase) ||
                   fileName.StartsWith("scene_director_", StringComparison.OrdinalIgnoreCase) ||
                   fileName.StartsWith("preview_", StringComparison.OrdinalIgnoreCase);
        }

        // Background task that polls GetJobStatusAsync and publishes progress to
        // the adapter so the UI stays updated.
        private void StartProgressPolling(ObdemexCardData card, Guid jobId, CancellationToken externalCt, bool suppressProgressEvents)
        {
            // Starts at most one poller per job. A null card or empty id starts nothing.
            if (card is null) return;
            if (jobId == Guid.Empty) return;
            // ContainsKey is a quick early exit; TryAdd below is what actually decides which
            // caller owns the poller when two calls race.
            if (_jobPollers.ContainsKey(jobId)) return;

            // The linked source stops polling when the caller cancels, and it also lets the
            // finally block dispose the poller's own token.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
            if (!_jobPollers.TryAdd(jobId, cts))
                return;

            _ = Task.Run(async () =>
            {
                try
                {
                    // Cheap cooperative polling loop using engine public API.
                    while (!cts.IsCancellationRequested)
                    {
                        RenderJobStatus? status = null;
                        try
                        {
                            // A failed or cancelled query leaves status null. The loop then waits
                            // and tries again, and when cancellation caused the failure, the
                            // following Task.Delay throws and ends the loop.
                            status = await _engine.GetJobStatusAsync(jobId, cts.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            Log.Debug("[JOBSTATUS_QUERY_CANCELLED] Job={JobId} Card={CardId}", jobId, card.Id);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "[JOBSTATUS_QUERY_FAILED] Job={JobId} Card={CardId}", jobId, card.Id);
                        }

                        if (status is not null)
                        {
                            try
                            {
                                // The stage is built even when events are suppressed. Suppression
                                // only skips the UI notices and events; terminal handling below
                                // still resolves awaiters and cleans up.
                                var stage = BuildRenderStage(status);
                                if (!suppressProgressEvents)
                                {
                                    TryShowGpuFallbackNotice(status);
                                    _progressAdapter.OnRenderProgress(card, status.Progress, stage);
                                    EngineEventBus.RaiseCardRenderProgress(card.Id, status.Progress, stage);
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                Log.Debug("[CARD_PROGRESS_UPDATE_CANCELLED] Job={JobId} Card={CardId}", jobId, card.Id);
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "[CARD_PROGRESS_UPDATE_ERROR] Job={JobId} Card={CardId}", jobId, card.Id);
                                // A failure while updating progress raises CardRenderFailed but
                                // does not stop polling, so a later terminal status can still
                                // raise its own event.
                                try { EngineEventBus.RaiseCardRenderFailed(card.Id); }
                                catch (Exception ebx) { Log.Warning(ebx, "[EVENTBUS_RAISE_FAIL] Event=CardRenderFailed Card={CardId}", card.Id); }
                            }

                            // Completed, Failed and Cancelled are the terminal states. Any other
                            // state keeps the loop going.
                            if (status.State == RenderJobState.Completed
                                || status.State == RenderJobState.Failed
                                || status.State == RenderJobState.Cancelled)
                            {
                                try
                                {
                                    var completed = status.State == RenderJobState.Completed;
                                    if (!suppressProgressEvents)
                                    {
                                        // The adapter receives only success or failure, while the
                                        // event bus tells cancel apart from fail. Only Completed
                                        // goes on to check for a final output file.
                                        _progressAdapter.OnRenderCompleted(card, completed);

                                        if (status.State == RenderJobState.Completed)
                                        {
                                            EngineEventBus.RaiseCardRenderComplete(card.Id);
                                            TryRaiseFinalOutputReady(card, jobId);
                                        }
                                        else if (status.State == RenderJobState.Cancelled)
                                            EngineEventBus.RaiseCardRenderCancelled(card.Id);
                                        else
                                            EngineEventBus.RaiseCardRenderFailed(card.Id);
                                    }

                                    // Fulfil any awaiter waiting on this JobId.
                                    if (_jobCompletions.TryRemove(jobId, out var tcs))
                                        tcs.TrySetResult(completed);

                                    // A proof is taken only for VideoStory cards, so entries
                                    // registered for other kinds of card stay in the map.
                                    if (card.Kind == ObdemexCardKind.VideoStory &&
                                        TryTakeNlrsProof(jobId, out var nlrsProof))
                                    {
                                        // Matching is plain text over the stored summary. Any
                                        // source starting with HOOK_EXECUTION, scene-director
                                        // variants included, counts as hook-driven.
                                        var fromHook = nlrsProof!.Contains("Source=HOOK_EXECUTION", StringComparison.OrdinalIgnoreCase)
                                            || nlrsProof.Contains("OwnerState=HookExecutionPlan", StringComparison.OrdinalIgnoreCase);
                                        var completePrefix = fromHook
                                            ? "[VS_RENDER_COMPLETE_PROOF_HOOK_EXECUTION]"
                                            : "[VS_RENDER_COMPLETE_PROOF_ORDERED]";
                                        var terminalPrefix = fromHook
                                            ? "[VS_RENDER_TERMINATED_HOOK_EXECUTION]"
                                            : "[VS_RENDER_TERMINATED_ORDERED]";
                                        if (status.State == RenderJobState.Completed)
                                        {
                                            Log.Information(
                                                completePrefix + " Job={JobId} Card={CardId} Proof={Proof}",
                                                jobId,
                                                card.Id,
                                                nlrsProof);
                                        }
                                        else
                                        {
                                            Log.Warning(
                                                terminalPrefix + " Job={JobId} Card={CardId} State={State} Proof={Proof}",
                                                jobId,
                                                card.Id,
                                                status.State,
                                                nlrsProof);
                                        }
                                    }

                                    // Scratch files are kept after success and deleted after
                                    // failure or cancel, with the state name logged as the reason.
                                    if (card.Kind == ObdemexCardKind.VideoStory)
                                    {
                                        if (!completed)
                                            CleanupVideoStoryTemp(card.Id, jobId, status.State.ToString());
                                        else
                                            Log.Debug(
                                                "[VS_TEMP_CLEANUP_SKIP] Card={CardId} Job={JobId} Reason=Success",
                                                card.Id, jobId);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(ex, "[CARD_RENDER_TERMINAL_HANDLER_FAIL] Job={JobId} Card={CardId} State={State}", jobId, card.Id, status.State);
                                }

                                // Returning ends the loop after the first terminal status, so the
                                // terminal events fire once per poller.
                                return;
                            }
                        }

                        // Waiting with the token makes cancellation throw
                        // OperationCanceledException here, which the outer catch logs at debug
                        // level.
                        await Task.Delay(ProgressPollInterval, cts.Token).ConfigureAwait(false);
                        status = null;
                    }
                }
                catch (OperationCanceledException) { Log.Debug("[RC_PROGRESS_POLLING_CANCELLED] Job={JobId} Card={CardId}", jobId, card.Id); }
                catch (Exception ex) { Log.Warning(ex, "[JOBSTATUS_POLL_LOOP_FAIL] Job={JobId} Card={CardId}", jobId, card.Id); }
                finally
                {
                    // The poller entry is removed first, so a later call can start polling the
                    // same job id again, even if the registry removal or disposal fails.
                    _jobPollers.TryRemove(jobId, out _);

                    try { RenderJobRegistry.Remove(jobId); }
                    catch (Exception ex) { Log.Warning(ex, "[RENDER_JOB_REGISTRY_REMOVE_FAIL] Job={JobId}", jobId); }

                    try { cts.Dispose(); }
                    catch (Exception ex) { Log.Warning(ex, "[CTS_DISPOSE_FAIL] Job={JobId}", jobId); }
                }
            }, cts.Token);
        }

        /// <summary>
        /// Exposes the last user-facing failure message; this file only reads the field and never
        /// sets it.
        /// </summary>
        public string? LastRenderFailureUserMessage => _lastRenderFailureUserMessage;
    }
}

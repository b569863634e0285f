/*
 * Gathers what is known about a render job into one serializable snapshot and writes it, with
 * several companion reports, to a per-job diagnostics folder. FromJob collects effect ids from the
 * job's slides and lets the GPU effect island capture Scene Director local effects. It then runs a
 * chain of evaluators, each later stage receiving earlier results: performance budget, regression
 * gauntlet, release proof pack and packaging readiness, plus a separate GPU production audit.
 * WriteNearOutputOrTemp serializes the snapshot to JSON and passes each sub-report to its writer
 * in the same folder. RenderDiagnosticsPathResolver reads the current settings to decide whether
 * reports are written and under which logs root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.Services;

namespace RalmeDor.Core.RenderEngineV2.Diagnostics
{
    /// <summary>
    /// Most report references are nullable, and the WhenWritingNull option used on write leaves any
    /// that stay null out of the JSON.
    /// </summary>
    public sealed class RenderDiagnosticSnapshot
    {
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public Guid JobId { get; set; }
        public string JobName { get; set; } = string.Empty;
        public string CardKind { get; set; } = string.Empty;
        public RenderExecutionMode ExecutionMode { get; set; }
        public string ActiveEncoder { get; set; } = string.Empty;
        /// <summary>
        /// FromJob sets this for both CpuFallback and GpuEffectsCpuEncode, so a run with GPU
        /// effects and CPU encoding also counts as fallback.
        /// </summary>
        public bool CpuFallbackActive { get; set; }
        public string CpuFallbackReason { get; set; } = string.Empty;
        public string DriverSupportUrl { get; set; } = string.Empty;
        public string OutputPath { get; set; } = string.Empty;
        public string AudioPath { get; set; } = string.Empty;
        public RenderTimelineContract? Timeline { get; set; }
        public RenderPreflightReport? Preflight { get; set; }
        public RenderHardwareProbeResult? Hardware { get; set; }
        public GpuEffectIslandReport? GpuEffectIsland { get; set; }
        public GpuPipelineReport? GpuPipeline { get; set; }
        public RalmeDor.Core.RenderEngineV2.NativeGpu.NativeGpuPipelineDecision? NativeGpuPipeline { get; set; }
        public RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces.NativeGpuSurfaceContractReport? NativeGpuSurfaceContract { get; set; }
        public RalmeDor.Core.RenderEngineV2.NativeGpu.VideoDecode.NativeGpuVideoDecodeContractReport? NativeGpuVideoDecodeContract { get; set; }
        public RalmeDor.Core.RenderEngineV2.NativeGpu.EffectGraph.NativeGpuEffectGraphContractReport? NativeGpuEffectGraphContract { get; set; }
        public RalmeDor.Core.RenderEngineV2.NativeGpu.Encoder.NativeGpuEncoderBoundaryContractReport? NativeGpuEncoderBoundaryContract { get; set; }
        public RalmeDor.Core.RenderEngineV2.NativeGpu.BeatCard.NativeGpuBeatCardMainPathContractReport? NativeGpuBeatCardMainPathContract { get; set; }
        public RalmeDor.Core.RenderEngineV2.NativeGpu.StoryVideo.NativeGpuStoryVideoAdoptionContractReport? NativeGpuStoryVideoAdoptionContract { get; set; }
        public RalmeDor.Core.RenderEngineV2.NativeGpu.HeroFx.NativeGpuHeroFxProContractReport? NativeGpuHeroFxProContract { get; set; }
        public RalmeDor.Core.RenderEngineV2.NativeGpu.Preview.NativeGpuPreviewSystemContractReport? NativeGpuPreviewSystemContract { get; set; }
        public RalmeDor.Core.RenderEngineV2.NativeGpu.FinalAudit.NativeGpuFinalAuditContractReport? NativeGpuFinalAuditContract { get; set; }
        public RalmeDor.Core.RenderEngineV2.NativeGpu.FinalOutput.NativeGpuFinalOutputBackendContractReport? NativeGpuFinalOutputBackendContract { get; set; }
        public RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces.NativeGpuSurfaceRuntimeSnapshot? NativeGpuSurfaceRuntime { get; set; }
        public Streaming.RenderFrameStreamStats? FrameStream { get; set; }
        public RalmeDor.Core.RenderEngineV2.Gpu.GpuResourceRuntimeSnapshot? GpuResourceRuntime { get; set; }
        /// <summary>
        /// FromJob sets this and SceneDirectorVisuallyWeakLocalEffectCount from the same list it
        /// stores in SceneDirectorLocalEffects, so they match that list when the snapshot is built.
        /// </summary>
        public int SceneDirectorLocalEffectCount { get; set; }
        public IReadOnlyList<SceneDirectorLocalEffectDiagnosticRecord> SceneDirectorLocalEffects { get; set; } = Array.Empty<SceneDirectorLocalEffectDiagnosticRecord>();
        public string[] SceneDirectorLocalEffectIds { get; set; } = Array.Empty<string>();
        public int SceneDirectorVisuallyWeakLocalEffectCount { get; set; }
        public SceneDirectorDiagnosticGateReport? SceneDirectorDiagnosticGate { get; set; }
        public SceneDirectorAmbientAcceptancePack? SceneDirectorAmbientAcceptancePack { get; set; }
        public SceneDirectorRegressionGauntletReport? SceneDirectorRegressionGauntlet { get; set; }
        public SceneDirectorPerformanceBudgetReport? SceneDirectorPerformanceBudget { get; set; }
        public SceneDirectorReleaseProofPack? SceneDirectorReleaseProofPack { get; set; }
        public SceneDirectorPackagingReadinessReport? SceneDirectorPackagingReadiness { get; set; }
        public GpuProductionAuditReport? GpuProductionAudit { get; set; }
        public bool StreamingRenderCoreActive { get; set; }
        public string[] EffectIds { get; set; } = Array.Empty<string>();
        public string LastError { get; set; } = string.Empty;
        /// <summary>
        /// Stays empty until WriteNearOutputOrTemp runs, and is reset to empty when JSON reports
        /// are disabled.
        /// </summary>
        public string SnapshotPath { get; set; } = string.Empty;

        /// <summary>
        /// Only job is checked for null. A null encoder, fallback reason, last error or hardware
        /// driver link becomes an empty string, and CreatedUtc keeps its default, the moment this
        /// object is constructed.
        /// </summary>
        public static RenderDiagnosticSnapshot FromJob(
            RenderJob job,
            RenderTimelineContract timeline,
            RenderHardwareProbeResult hardware,
            string activeEncoder,
            RenderExecutionMode mode,
            string? fallbackReason = null,
            string? lastError = null)
        {
            if (job == null) throw new ArgumentNullException(nameof(job));

            var slides = job.Slides ?? Array.Empty<SlideRenderInfo>();
            // Each non-null slide contributes its EffectId, or its CardEffectType name when the id
            // is blank, or "None" if neither is set. Duplicates are dropped case-insensitively,
            // keeping the first spelling. Example: ids "Glow", "glow" and a blank id with no card
            // type yield ["Glow", "None"].
            var effectIds = slides
                .Where(s => s != null)
                .Select(s => string.IsNullOrWhiteSpace(s.EffectId) ? s.CardEffectType?.ToString() ?? "None" : s.EffectId)
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // This must run before SceneDirectorLocalEffects and the gate are read below, because
            // it refreshes them from the current slides. Without an effect island, the list is
            // empty and the gate is null.
            job.GpuEffectIsland?.CaptureSceneDirectorLocalEffectsFromSlides(slides);
            var sceneDirectorEffects = job.GpuEffectIsland?.SceneDirectorLocalEffects ?? Array.Empty<SceneDirectorLocalEffectDiagnosticRecord>();
            var sceneDirectorGate = job.GpuEffectIsland?.SceneDirectorDiagnosticGate;
            // The ambient pack is built only when either ambient flag is on. Otherwise an empty
            // pack still flows into the budget, gauntlet, proof pack and readiness steps.
            var sceneDirectorAmbientPack = (SceneDirectorAmbientRuntimeFlags.EnableAmbientAcceptancePackFiles || SceneDirectorAmbientRuntimeFlags.EnableHardAmbientQualityGate)
                ? SceneDirectorAmbientAcceptancePackBuilder.Build(sceneDirectorGate)
                : SceneDirectorAmbientAcceptancePack.Empty();
            // Resource counters are snapshotted for this job's id, while the surface counters
            // snapshot takes no job id.
            var gpuResourceRuntime = RalmeDor.Core.RenderEngineV2.Gpu.GpuResourceRuntimeCounters.Snapshot(job.JobId);
            var nativeGpuSurfaceRuntime = RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces.GpuResourceSurfaceCounters.Snapshot();
            // Order matters here: the budget feeds the gauntlet, both feed the proof pack, and all
            // three feed packaging readiness.
            var performanceBudget = SceneDirectorPerformanceBudgetEvaluator.Evaluate(job, timeline, job.FrameStreamStats, gpuResourceRuntime, sceneDirectorAmbientPack);
            var regressionGauntlet = SceneDirectorRegressionGauntletEvaluator.Evaluate(
                job,
                timeline,
                mode,
                sceneDirectorGate,
                sceneDirectorAmbientPack,
                sceneDirectorEffects,
                effectIds,
                performanceBudget);
            var releaseProofPack = SceneDirectorReleaseProofPackBuilder.Build(
                job,
                timeline,
                sceneDirectorGate,
                sceneDirectorAmbientPack,
                regressionGauntlet,
                performanceBudget,
                sceneDirectorEffects,
                effectIds,
                gpuResourceRuntime);
            var packagingReadiness = SceneDirectorPackagingReadinessEvaluator.Evaluate(
                job,
                timeline,
                sceneDirectorGate,
                sceneDirectorAmbientPack,
                regressionGauntlet,
                performanceBudget,
                releaseProofPack,
                sceneDirectorEffects,
                effectIds,
                gpuResourceRuntime);
            // The production audit takes none of the Scene Director results. It uses only the job,
            // timeline, hardware, pipeline report, resource counters and effect ids.
            var gpuProductionAudit = GpuProductionAuditEvaluator.Evaluate(
                job,
                timeline,
                hardware,
                job.GpuPipelineReport,
                gpuResourceRuntime,
                effectIds);
            return new RenderDiagnosticSnapshot
            {
                JobId = job.JobId,
                JobName = job.Name ?? string.Empty,
                CardKind = job.CardKind.ToString(),
                ExecutionMode = mode,
                ActiveEncoder = activeEncoder ?? string.Empty,
                CpuFallbackActive = mode == RenderExecutionMode.CpuFallback || mode == RenderExecutionMode.GpuEffectsCpuEncode,
                CpuFallbackReason = fallbackReason ?? string.Empty,
                DriverSupportUrl = hardware?.DriverSupportUrl ?? string.Empty,
                OutputPath = job.OutputSettings?.OutputPath ?? string.Empty,
                AudioPath = job.AudioPath ?? string.Empty,
                Timeline = timeline,
                Preflight = job.PreflightReport,
                Hardware = hardware,
                GpuEffectIsland = job.GpuEffectIsland,
                GpuPipeline = job.GpuPipelineReport,
                NativeGpuPipeline = job.NativeGpuPipelineDecision,
                NativeGpuSurfaceContract = job.NativeGpuSurfaceContract,
                NativeGpuVideoDecodeContract = job.NativeGpuVideoDecodeContract,
                NativeGpuEffectGraphContract = job.NativeGpuEffectGraphContract,
                NativeGpuEncoderBoundaryContract = job.NativeGpuEncoderBoundaryContract,
                NativeGpuBeatCardMainPathContract = job.NativeGpuBeatCardMainPathContract,
                NativeGpuStoryVideoAdoptionContract = job.NativeGpuStoryVideoAdoptionContract,
                NativeGpuHeroFxProContract = job.NativeGpuHeroFxProContract,
                NativeGpuPreviewSystemContract = job.NativeGpuPreviewSystemContract,
                NativeGpuFinalAuditContract = job.NativeGpuFinalAuditContract,
                NativeGpuFinalOutputBackendContract = job.NativeGpuFinalOutputBackendContract,
                NativeGpuSurfaceRuntime = nativeGpuSurfaceRuntime,
                FrameStream = job.FrameStreamStats,
                GpuResourceRuntime = gpuResourceRuntime,
                SceneDirectorLocalEffects = sceneDirectorEffects,
                SceneDirectorLocalEffectCount = sceneDirectorEffects.Count,
                SceneDirectorLocalEffectIds = job.GpuEffectIsland?.SceneDirectorLocalEffectIds ?? Array.Empty<string>(),
                SceneDirectorVisuallyWeakLocalEffectCount = sceneDirectorEffects.Count(x => x.VisuallyWeak),
                SceneDirectorDiagnosticGate = sceneDirectorGate,
                SceneDirectorAmbientAcceptancePack = sceneDirectorAmbientPack,
                SceneDirectorRegressionGauntlet = regressionGauntlet,
                SceneDirectorPerformanceBudget = performanceBudget,
                SceneDirectorReleaseProofPack = releaseProofPack,
                SceneDirectorPackagingReadiness = packagingReadiness,
                GpuProductionAudit = gpuProductionAudit,
                StreamingRenderCoreActive = job.StreamingRenderCoreActive,
                EffectIds = effectIds,
                LastError = lastError ?? string.Empty
            };
        }

        /// <summary>
        /// Returns the path of the JSON written, or an empty string when reports are disabled in
        /// settings. The folder comes from ResolveSnapshotDirectory, with a temp fallback. Errors
        /// from creating the directory or writing the snapshot are not caught here.
        /// </summary>
        public string WriteNearOutputOrTemp()
        {
            if (!RenderDiagnosticsPathResolver.JsonReportsEnabled)
            {
                SnapshotPath = string.Empty;
                return SnapshotPath;
            }

            string dir = ResolveSnapshotDirectory();
            Directory.CreateDirectory(dir);
            // The file name embeds the job id in 32-digit "N" form, so writing again for the same
            // job overwrites the earlier snapshot.
            SnapshotPath = Path.Combine(dir, $"render_diagnostic_{JobId:N}.json");
            var opts = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };
            File.WriteAllText(SnapshotPath, JsonSerializer.Serialize(this, opts));
            // The ambient pack file is written only under its own flag, even when the pack was
            // built only because the hard quality gate flag is on.
            if (SceneDirectorAmbientRuntimeFlags.EnableAmbientAcceptancePackFiles)
                SceneDirectorAmbientAcceptancePackWriter.TryWrite(dir, SceneDirectorAmbientAcceptancePack);
            SceneDirectorRegressionGauntletWriter.TryWrite(dir, SceneDirectorRegressionGauntlet);
            SceneDirectorPerformanceBudgetWriter.TryWrite(dir, SceneDirectorPerformanceBudget);
            SceneDirectorReleaseProofPackWriter.TryWrite(dir, SceneDirectorReleaseProofPack);
            SceneDirectorPackagingReadinessWriter.TryWrite(dir, SceneDirectorPackagingReadiness);
            // Companion reports go to the same folder after the main JSON, so they are only
            // written when the snapshot write succeeded.
            GpuProductionAuditWriter.TryWrite(dir, GpuProductionAudit);
            return SnapshotPath;
        }

        /// <summary>
        /// If the settings-based resolver throws, this falls back to
        /// RalmeDor/logs/RenderDiagnostics/&lt;job id&gt; under the system temp path.
        /// </summary>
        private string ResolveSnapshotDirectory()
        {
            try
            {
                return RenderDiagnosticsPathResolver.ResolveRenderDiagnosticsFolder(JobId);
            }
            catch
            {
                return Path.Combine(Path.GetTempPath(), "RalmeDor", "logs", "RenderDiagnostics", JobId.ToString("N"));
            }
        }
    }

    public static class RenderDiagnosticsPathResolver
    {
        /// <summary>
        /// Missing settings count as enabled for JSON reports and for keeping the creator output
        /// folder clean, while both HeroFx switches default to off.
        /// </summary>
        public static bool JsonReportsEnabled => SettingsService.Current?.EnableRenderDiagnosticJsonReports ?? true;
        /// <summary>
        /// Forensic reports require both the forensic setting and the verbose-logging setting to be
        /// on.
        /// </summary>
        public static bool HeroFxForensicReportsEnabled => (SettingsService.Current?.EnableHeroFxForensicDebugReports ?? false)
            && (SettingsService.Current?.EnableHeroFxVerboseDebugLogging ?? false);
        public static bool VerboseDebugLoggingEnabled => SettingsService.Current?.EnableHeroFxVerboseDebugLogging ?? false;
        public static bool KeepCreatorOutputFolderClean => SettingsService.Current?.KeepCreatorOutputFolderClean ?? true;

        public static string ResolveLogsRoot()
        {
            // A non-blank configured LogsFolder wins. Otherwise logs go under RalmeDor/logs in the
            // local application data folder.
            var folder = SettingsService.Current?.LogsFolder;
            if (!string.IsNullOrWhiteSpace(folder)) return folder;
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "RalmeDor", "logs");
        }

        public static string ResolveRenderDiagnosticsFolder(Guid? jobId = null)
        {
            var root = Path.Combine(ResolveLogsRoot(), "RenderDiagnostics");
            // A missing or empty job id returns the shared RenderDiagnostics root instead of a
            // per-job subfolder.
            return jobId.HasValue && jobId.Value != Guid.Empty ? Path.Combine(root, jobId.Value.ToString("N")) : root;
        }

        public static string ResolveHeroFxDiagnosticsFolder(Guid? jobId = null)
        {
            var root = Path.Combine(ResolveLogsRoot(), "HeroFXDiagnostics");
            return jobId.HasValue && jobId.Value != Guid.Empty ? Path.Combine(root, jobId.Value.ToString("N")) : root;
        }

        /// <summary>
        /// The folder sits under RenderScratch in the logs root, named after the sanitized bucket
        /// (or "RenderScratch" when the bucket is blank), and is created before returning.
        /// </summary>
        public static string ResolveTransientRenderFolder(string bucket, string? outputPath = null)
        {
            var safeBucket = SanitizeFileName(string.IsNullOrWhiteSpace(bucket) ? "RenderScratch" : bucket);
            var folder = Path.Combine(ResolveLogsRoot(), "RenderScratch", safeBucket);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Replaces each character the OS forbids in file names with '_' and trims the result, and
        /// blank input returns "item". Example: "a/b" becomes "a_b", since '/' is invalid in file
        /// names on all platforms.
        /// </summary>
        public static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "item";
            foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
            return string.IsNullOrWhiteSpace(value) ? "item" : value.Trim();
        }
    }
}

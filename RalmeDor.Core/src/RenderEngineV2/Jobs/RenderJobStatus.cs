/*
 * A settable status snapshot for one job. It repeats run details that RenderJob also keeps, such
 * as execution mode, encoder name and the CPU fallback fields, and adds progress, frame counts,
 * streaming buffer counters, GPU stage flags, preflight counts and memory estimates. It contains
 * no logic, and nothing here ties its fields to one another.
 */
using System;
using RalmeDor.Core.RenderEngineV2.Diagnostics;

namespace RalmeDor.Core.RenderEngineV2.Jobs
{
    public sealed class RenderJobStatus
    {
        public Guid JobId { get; set; }
        public RenderJobState State { get; set; }
        public double Progress { get; set; }
        public string? Message { get; set; }
        public RenderExecutionMode ExecutionMode { get; set; }
        public string? ActiveEncoderName { get; set; }
        public bool CpuFallbackActive { get; set; }
        public string? CpuFallbackReason { get; set; }
        public string? CpuFallbackHelpUrl { get; set; }
        public string? DiagnosticSnapshotPath { get; set; }
        public double ExpectedDurationSeconds { get; set; }
        /// <summary>
        /// ExpectedFrameCount and ProducedFrameCount are separate values, and nothing here keeps
        /// the produced count at or below the expected one.
        /// </summary>
        public int ExpectedFrameCount { get; set; }
        public int ProducedFrameCount { get; set; }
        public bool StreamingRenderCoreActive { get; set; }
        public int StreamingBufferCapacity { get; set; }
        /// <summary>
        /// Written and read stream frame counts are stored separately. Any backlog between them is
        /// not stored here.
        /// </summary>
        public int StreamFramesWritten { get; set; }
        public int StreamFramesRead { get; set; }
        public bool GpuEffectsActive { get; set; }
        public string? GpuEffectBackendName { get; set; }
        public int GpuEffectFallbackCount { get; set; }
        public bool GpuPipelineActive { get; set; }
        public bool GpuFullPathActive { get; set; }
        public bool GpuPipelineWarningActive { get; set; }
        public string? GpuPipelineSummary { get; set; }
        public string? GpuPipelineWarning { get; set; }
        public bool GpuDecodeActive { get; set; }
        public bool GpuOverlayActive { get; set; }
        public bool GpuOverlayCpuFallback { get; set; }
        public bool GpuReadbackRequired { get; set; }
        public int PreflightErrorCount { get; set; }
        public int PreflightWarningCount { get; set; }
        public string? PreflightSummary { get; set; }
        public string? MemoryRiskLevel { get; set; }
        public double EstimatedRawFrameMegabytes { get; set; }

        public RenderJobStatus()
        {
        }

        /// <summary>
        /// Sets only the id, state, progress and message. Every other field keeps its default of
        /// false, zero or null until assigned.
        /// </summary>
        public RenderJobStatus(Guid jobId, RenderJobState state, double progress, string? message = null)
        {
            JobId = jobId;
            State = state;
            Progress = progress;
            Message = message;
        }
    }
}

/*
 * Turns an encoder boundary plan into a report on whether native GPU main rendering can hand its
 * frames to a hardware encoder over an NV12 surface, and runs that evaluation for a render job.
 * The validator gates on the job's settings and on the executor also implementing
 * INativeGpuEncoderBoundaryProvider, then calls the provider and records the outcome in
 * GpuResourceRuntimeCounters. The report's factories set the starting states. FromPlan derives
 * readiness from a plan and then lets collected errors veto it, and BuildSummary condenses the
 * result into one diagnostic line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Encoder
{
    /// <summary>
    /// Runtime visibility report for Category E. This does not encode media by itself;
    /// it proves whether the native renderer selected a valid GPU/NV12 encoder boundary or
    /// whether a visible fallback path must own the job.
    /// </summary>
    public sealed class NativeGpuEncoderBoundaryContractReport
    {
        public bool ContractRequired { get; set; } = true;
        public bool ContractAvailable { get; set; }
        public bool CanRunNativeMain { get; set; }
        public bool HardwareEncoderAvailable { get; set; }
        public bool NativeNv12SurfaceAvailable { get; set; }
        public bool EncoderCompatibleNv12Available { get; set; }
        public bool FfmpegRawvideoBridgeRequired { get; set; }
        public bool CpuReadbackBridgeAllowed { get; set; }
        public bool CpuRgbaToNv12FallbackRequired { get; set; }
        public bool ZeroCopyHardwareEncoderAvailable { get; set; }
        public int PlannedEncoderReadyFrames { get; set; }
        public long EstimatedPipeBytesPerFrame { get; set; }
        public string SelectedEncoderName { get; set; } = string.Empty;
        public string SelectedPixelFormat { get; set; } = string.Empty;
        public string BoundaryKind { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        /// <summary>
        /// FromPlan sets this to the plan the report was built from; the Missing and NotRequired
        /// factories leave it null.
        /// </summary>
        public NativeGpuEncoderBoundaryPlan? Plan { get; set; }
        private readonly List<string> _notes = new();
        private readonly List<string> _errors = new();
        public IReadOnlyList<string> Notes => _notes;
        public IReadOnlyList<string> Errors => _errors;

        /// <summary>
        /// Marks the contract as required but unavailable, so BuildSummary reports MISSING; a blank
        /// reason is replaced with a default and any other is trimmed.
        /// </summary>
        public static NativeGpuEncoderBoundaryContractReport Missing(string reason)
        {
            return new NativeGpuEncoderBoundaryContractReport
            {
                ContractRequired = true,
                ContractAvailable = false,
                CanRunNativeMain = false,
                Reason = string.IsNullOrWhiteSpace(reason) ? "Native GPU Encoder Boundary contract is missing." : reason.Trim()
            };
        }

        /// <summary>
        /// FromPlan given a NotRequired plan leaves ContractAvailable false, but this factory
        /// reports the contract as available and native main as runnable.
        /// </summary>
        public static NativeGpuEncoderBoundaryContractReport NotRequired(string reason)
        {
            return new NativeGpuEncoderBoundaryContractReport
            {
                ContractRequired = false,
                ContractAvailable = true,
                CanRunNativeMain = true,
                Reason = string.IsNullOrWhiteSpace(reason) ? "Native GPU Encoder Boundary is not required for this job." : reason.Trim()
            };
        }

        public static NativeGpuEncoderBoundaryContractReport FromPlan(NativeGpuEncoderBoundaryPlan plan)
        {
            if (plan == null) return Missing("Native encoder boundary plan is null.");
            // Only the two D3D11 NV12 boundary kinds count as available, so a CpuFallback or
            // NotRequired plan gives ContractAvailable false and a MISSING summary.
            // EncoderCompatibleNv12Available needs both the NV12 input format and an available
            // NV12 surface, so a P010 plan is never compatible here.
            var report = new NativeGpuEncoderBoundaryContractReport
            {
                ContractRequired = plan.BoundaryKind != NativeGpuEncoderBoundaryKind.NotRequired,
                ContractAvailable = plan.BoundaryKind is NativeGpuEncoderBoundaryKind.D3D11Nv12SurfaceToHardwareEncoder or NativeGpuEncoderBoundaryKind.D3D11Nv12SurfaceToFfmpegRawvideoBridge,
                HardwareEncoderAvailable = plan.HardwareEncoderAvailable,
                NativeNv12SurfaceAvailable = plan.Nv12SurfaceAvailable,
                EncoderCompatibleNv12Available = plan.InputPixelFormat == NativeGpuEncoderInputPixelFormat.Nv12 && plan.Nv12SurfaceAvailable,
                FfmpegRawvideoBridgeRequired = plan.FfmpegRawvideoBridgeRequired,
                CpuReadbackBridgeAllowed = plan.CpuReadbackBridgeAllowed,
                ZeroCopyHardwareEncoderAvailable = plan.ZeroCopyHardwareEncoderAvailable,
                PlannedEncoderReadyFrames = plan.PlannedEncoderReadyFrames,
                EstimatedPipeBytesPerFrame = plan.EstimatedPipeBytesPerFrame,
                SelectedEncoderName = plan.EncoderName,
                SelectedPixelFormat = plan.InputPixelFormat.ToString(),
                BoundaryKind = plan.BoundaryKind.ToString(),
                Reason = plan.Reason,
                Plan = plan
            };
            // Native main needs all four conditions at once; the checks below can turn it off but
            // never back on.
            report.CanRunNativeMain = report.ContractAvailable && report.HardwareEncoderAvailable && report.NativeNv12SurfaceAvailable && report.EncoderCompatibleNv12Available;
            // The rawvideo bridge path stays runnable but is recorded as a note, so it shows up in
            // diagnostics and is not passed off as zero-copy.
            if (plan.BoundaryKind == NativeGpuEncoderBoundaryKind.D3D11Nv12SurfaceToFfmpegRawvideoBridge)
            {
                report.AddNote("Native NV12 surface production is ready, but the current FFmpeg CLI boundary still needs an explicit rawvideo bridge. This is accepted for Category E and must remain visible in diagnostics.");
            }
            if (plan.HardwareEncoderRequired && !report.HardwareEncoderAvailable)
            {
                report.AddError("Hardware encoder is required for Native-E, but none is available/selected.");
            }
            if (plan.Nv12SurfaceRequired && !report.NativeNv12SurfaceAvailable)
            {
                report.AddError("Native NV12 encoder surface is required for Native-E, but the plan cannot provide it.");
            }
            // This check does not consult EvenDimensionsRequired, so any plan without even output
            // dimensions gets an error.
            if (!plan.EvenDimensionsAvailable)
            {
                report.AddError("NV12 encoder surfaces require even output dimensions.");
            }
            // Any error overrides the earlier result; for example, a plan that meets the four
            // conditions above but has EvenDimensionsAvailable false ends with CanRunNativeMain
            // false.
            if (report.Errors.Count > 0)
            {
                report.CanRunNativeMain = false;
            }
            return report;
        }

        /// <summary>
        /// Blank values are dropped and others are trimmed before storing; AddError follows the
        /// same rule, and both lists are exposed read-only.
        /// </summary>
        public void AddNote(string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) _notes.Add(value.Trim());
        }

        public void AddError(string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) _errors.Add(value.Trim());
        }

        public string BuildSummary()
        {
            // READY follows CanRunNativeMain alone, so an available contract whose errors vetoed
            // native main shows BLOCKED, and an unavailable one shows MISSING. Only the first
            // three errors are appended, joined by ' | '.
            var state = CanRunNativeMain ? "READY" : ContractAvailable ? "BLOCKED" : "MISSING";
            var errors = _errors.Count == 0 ? string.Empty : " Errors=" + string.Join(" | ", _errors.Take(3));
            return $"{state}; Required={ContractRequired}; Encoder={SelectedEncoderName}; Format={SelectedPixelFormat}; Boundary={BoundaryKind}; NativeNv12={NativeNv12SurfaceAvailable}; Hardware={HardwareEncoderAvailable}; Bridge={FfmpegRawvideoBridgeRequired}; ZeroCopy={ZeroCopyHardwareEncoderAvailable}; Frames={PlannedEncoderReadyFrames}; Reason={Reason}{errors}";
        }
    }

    /// <summary>
    /// Runtime validator for the Native GPU Encoder Boundary. It deliberately validates the
    /// executor-provided plan instead of treating FFmpeg CLI availability as a native surface.
    /// </summary>
    public static class NativeGpuEncoderBoundaryContractValidator
    {
        /// <summary>
        /// A null job returns at once without recording anything. Every other rejection returns a
        /// Missing report and records a not-ready evaluation with zero frames and bytes; only a
        /// report from the provider passes its own values to the counters.
        /// </summary>
        public static NativeGpuEncoderBoundaryContractReport Evaluate(RenderJob job, INativeGpuPipelineExecutor executor)
        {
            if (job == null) return NativeGpuEncoderBoundaryContractReport.Missing("RenderJob is null.");
            // A null OutputSettings counts the same as the flag being false.
            if (job.OutputSettings?.EnableNativeGpuEncoderBoundary != true)
            {
                var disabled = NativeGpuEncoderBoundaryContractReport.Missing("EnableNativeGpuEncoderBoundary is false.");
                GpuResourceRuntimeCounters.NativeEncoderBoundaryContractEvaluated(true, false, false, false, 0, 0);
                return disabled;
            }
            if (executor is not INativeGpuEncoderBoundaryProvider provider)
            {
                var unsupported = NativeGpuEncoderBoundaryContractReport.Missing("Native executor does not implement INativeGpuEncoderBoundaryProvider.");
                GpuResourceRuntimeCounters.NativeEncoderBoundaryContractEvaluated(true, false, false, false, 0, 0);
                return unsupported;
            }
            try
            {
                // A provider that returns null is treated as missing, and that outcome is still
                // recorded in the counters.
                var report = provider.EvaluateEncoderBoundaryContract(job) ?? NativeGpuEncoderBoundaryContractReport.Missing("Native encoder boundary provider returned null.");
                GpuResourceRuntimeCounters.NativeEncoderBoundaryContractEvaluated(report.ContractRequired, report.CanRunNativeMain, report.NativeNv12SurfaceAvailable, report.FfmpegRawvideoBridgeRequired, report.PlannedEncoderReadyFrames, report.EstimatedPipeBytesPerFrame);
                return report;
            }
            catch (Exception ex)
            {
                // Exceptions thrown by the provider or by the counter call inside the try become a
                // Missing report that carries the exception message.
                var failed = NativeGpuEncoderBoundaryContractReport.Missing("Native encoder boundary evaluation failed: " + ex.Message);
                GpuResourceRuntimeCounters.NativeEncoderBoundaryContractEvaluated(true, false, false, false, 0, 0);
                return failed;
            }
        }
    }
}

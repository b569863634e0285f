/*
 * Holds the inputs for one render and records how it ran: identity and scheduling fields, the
 * graph and output settings, slides and audio clips, and a set of native GPU contract reports and
 * flags that nothing in this class assigns. ApplySchedulerDefaults resolves the scheduler class
 * and adjusts priority and pause behaviour. It reads OutputSettings, so it gives the intended
 * result only after those settings are in place. MarkCpuFallback and MarkGpuEncode each set the
 * execution mode and the fallback fields together, and both use GpuEffectIsland to decide whether
 * GPU effects took part. EnsureGpuPipelineReport creates the stage report that
 * BuildGpuPipelineWarning later reads.
 */
using System;
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Graph;
using RalmeDor.Core.RenderEngineV2.NativeGpu;
using RalmeDor.Core.RenderEngineV2.NativeGpu.BeatCard;
using RalmeDor.Core.RenderEngineV2.NativeGpu.EffectGraph;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Encoder;
using RalmeDor.Core.RenderEngineV2.NativeGpu.FinalAudit;
using RalmeDor.Core.RenderEngineV2.NativeGpu.HeroFx;
using RalmeDor.Core.RenderEngineV2.NativeGpu.FinalOutput;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Preview;
using RalmeDor.Core.RenderEngineV2.NativeGpu.StoryVideo;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;
using RalmeDor.Core.RenderEngineV2.NativeGpu.VideoDecode;
using static RalmeDor.Core.RenderEngineV2.Scheduler.PriorityRules;
using RalmeDor.Core.RenderEngineV2.Streaming;

namespace RalmeDor.Core.RenderEngineV2.Jobs
{
    public class RenderJob
    {
        /// <summary>
        /// Keys of warnings this job has already raised, compared with the default ordinal,
        /// case-sensitive string comparer.
        /// </summary>
        private readonly HashSet<string> _raisedWarnings = [];

        /// <summary>
        /// HashSet.Add returns false for a key already present. For example,
        /// TryRaiseWarningOnce("x") returns true the first time and false after that, while "X"
        /// still counts as a new key.
        /// </summary>
        public bool TryRaiseWarningOnce(string key) => _raisedWarnings.Add(key);

        public List<FrameContainer> GeneratedFrames { get; set; } = [];
        public int InteractivePlaybackHoldReleaseDelayMilliseconds { get; set; } = 450;
        public int StreamingFrameCap { get; set; } = int.MaxValue;
        public GpuEffectIslandReport GpuEffectIsland { get; set; } = new();
        public GpuPipelineReport GpuPipelineReport { get; set; } = new();
        public string NativeGpuBeatVariantName { get; set; } = string.Empty;
        public string NativeGpuBeatContractSource { get; set; } = string.Empty;
        public string NativeGpuStoryVideoContractSource { get; set; } = string.Empty;
        public string NativeGpuHeroFxProContractSource { get; set; } = string.Empty;
        public string NativeGpuPreviewQualityTier { get; set; } = string.Empty;
        public string NativeGpuPreviewContractSource { get; set; } = string.Empty;
        /// <summary>
        /// A gain of -12 dB scales amplitude by 10^(-12/20), or about 0.25.
        /// </summary>
        public double DuckingAmountDb { get; set; } = -12.0;
        /// <summary>
        /// Both lists default to empty arrays rather than null, so EnumerateValidSlides can loop
        /// over Slides without a null check unless a caller assigns null.
        /// </summary>
        public IReadOnlyList<SceneDirectorAudioClip> SceneDirectorAudioClips { get; set; } = Array.Empty<SceneDirectorAudioClip>();
        public IReadOnlyList<SlideRenderInfo> Slides { get; set; } = Array.Empty<SlideRenderInfo>();

        /// <summary>
        /// Each job gets a new id and creation time. TryDequeueBest in RenderJobQueue uses
        /// CreatedUtc as its tie-breaker, so the older of two equally scored jobs wins. Priority
        /// starts at Normal, and ApplySchedulerDefaults may lower or raise it.
        /// </summary>
        public RenderJob()
        {
            JobId = Guid.NewGuid();
            CreatedUtc = DateTime.UtcNow;
            Priority = RenderJobPriority.Normal;
            GraphDefinition = new RenderGraphDefinition();
            OutputSettings = new RenderOutputSettings();
        }

        public Guid JobId { get; set; }
        public Guid OriginCardId { get; set; }
        public string? Name { get; set; }

        /// <summary>
        /// The Obdemex card kind this job was built from.
        /// Operational helper for distinguishing VideoStory jobs from Beat/Projector jobs.
        /// </summary>
        public ObdemexCardKind CardKind { get; set; }

        /// <summary>
        /// Returns true when this job was built from a VideoStory card.
        /// </summary>
        public bool IsVideoStoryJob() => CardKind == ObdemexCardKind.VideoStory;

        public DateTime CreatedUtc { get; set; }
        public RenderJobPriority Priority { get; set; }
        public RenderJobSchedulerClass SchedulerClass { get; set; }
        public bool PauseWhenInteractivePlaybackActive { get; set; }
        public DateTime? StartedUtc { get; set; }

        /// <summary>
        /// Normalizes scheduler behavior for draft compositor previews without changing manual export jobs.
        /// Old preview jobs stored through OutputSettings are still recognized for compatibility.
        /// </summary>
        public void ApplySchedulerDefaults()
        {
            // Auto is resolved first so the checks below see a concrete class. A null
            // OutputSettings makes the comparison not equal to true, which yields Manual.
            if (SchedulerClass == RenderJobSchedulerClass.Auto)
            {
                SchedulerClass = OutputSettings?.InteractivePreviewRenderPriority == true
                    ? RenderJobSchedulerClass.InteractivePreview
                    : RenderJobSchedulerClass.Manual;
            }

            // A draft preview pauses during interactive playback. Only a priority still at Normal
            // is lowered to Low, and any other priority a caller chose is kept.
            if (SchedulerClass == RenderJobSchedulerClass.DraftPreview)
            {
                PauseWhenInteractivePlaybackActive = true;
                if (Priority == RenderJobPriority.Normal)
                    Priority = RenderJobPriority.Low;
            }

            // Interactive previews end at Critical, including ones just resolved from Auto. For
            // example, Auto with InteractivePreviewRenderPriority true becomes InteractivePreview
            // with Critical priority, and PauseWhenInteractivePlaybackActive is left unchanged.
            if (SchedulerClass == RenderJobSchedulerClass.InteractivePreview && Priority != RenderJobPriority.Critical)
                Priority = RenderJobPriority.Critical;
        }

        public RenderGraphDefinition GraphDefinition { get; set; }
        public RenderOutputSettings OutputSettings { get; set; }
        public RenderTimelineContract? TimelineContract { get; set; }
        public RenderPreflightReport? PreflightReport { get; set; }
        public RenderHardwareProbeResult? HardwareProbe { get; set; }
        public RenderDiagnosticSnapshot? DiagnosticSnapshot { get; set; }
        public RenderFrameStream? FrameStream { get; set; }
        public bool StreamingRenderCoreActive { get; set; }
        public bool CaptureGeneratedFramesForDiagnostics { get; set; }
        /// <summary>
        /// Read through FrameStream, so it is null whenever no stream is attached.
        /// </summary>
        public RenderFrameStreamStats? FrameStreamStats => FrameStream?.Stats;
        public NativeGpuPipelineDecision? NativeGpuPipelineDecision { get; set; }
        public NativeGpuSurfaceContractReport? NativeGpuSurfaceContract { get; set; }
        public NativeGpuVideoDecodeContractReport? NativeGpuVideoDecodeContract { get; set; }
        public NativeGpuEffectGraphContractReport? NativeGpuEffectGraphContract { get; set; }
        public NativeGpuEncoderBoundaryContractReport? NativeGpuEncoderBoundaryContract { get; set; }
        public NativeGpuBeatCardMainPathContractReport? NativeGpuBeatCardMainPathContract { get; set; }
        public NativeGpuStoryVideoAdoptionContractReport? NativeGpuStoryVideoAdoptionContract { get; set; }
        public NativeGpuHeroFxProContractReport? NativeGpuHeroFxProContract { get; set; }
        public NativeGpuPreviewSystemContractReport? NativeGpuPreviewSystemContract { get; set; }
        public NativeGpuFinalAuditContractReport? NativeGpuFinalAuditContract { get; set; }
        public NativeGpuFinalOutputBackendContractReport? NativeGpuFinalOutputBackendContract { get; set; }
        public bool NativeGpuBeatCardMainPathRequired { get; set; }
        public bool NativeGpuBeatCardPreviewJob { get; set; }
        public bool NativeGpuStoryVideoAdoptionRequired { get; set; }
        public bool NativeGpuStoryVideoPreviewJob { get; set; }
        public bool NativeGpuHeroFxProRequired { get; set; }
        public bool NativeGpuPreviewSystemRequired { get; set; }
        public bool NativeGpuPreviewJob { get; set; }
        public RenderExecutionMode ExecutionMode { get; set; }
        public string? ActiveEncoderName { get; set; }
        public bool CpuFallbackActive { get; set; }
        public string? CpuFallbackReason { get; set; }
        public string? CpuFallbackHelpUrl { get; set; }
        public string? DiagnosticSnapshotPath { get; set; }

        /// <summary>
        /// Normalizes job-level GPU-first pipeline reporting. Existing callers may not publish stage
        /// reports yet; this creates the contract object without changing legacy slide rendering.
        /// </summary>
        public void EnsureGpuPipelineReport()
        {
            // A report with no stages is treated like a missing one and rebuilt from
            // OutputSettings. A report that already has stages is kept, so repeated calls don't
            // discard stage data already recorded.
            if (GpuPipelineReport == null || GpuPipelineReport.Stages.Count == 0)
            {
                GpuPipelineReport = GpuPipelineReport.Create(OutputSettings);
            }
        }

        public string BuildGpuPipelineWarning()
        {
            // Returns an empty string, never null, when there is no report or the report records
            // no CPU fallback, so an empty result means no warning.
            if (GpuPipelineReport == null || !GpuPipelineReport.HasCpuFallback)
            {
                return string.Empty;
            }

            // Uses the first recorded fallback reason, and falls back to the generic sentence only
            // when that reason is blank.
            return string.IsNullOrWhiteSpace(GpuPipelineReport.FirstFallbackReason)
                ? "GPU-first pipeline used a CPU fallback."
                : GpuPipelineReport.FirstFallbackReason;
        }

        public void MarkCpuFallback(string reason, string helpUrl, string snapshotPath)
        {
            // With GPU effect execution the mode is GpuWithCpuFallback, otherwise plain
            // CpuFallback, so the mode records whether any GPU work happened before the fallback.
            ExecutionMode = GpuEffectIsland.HasGpuExecution
                ? RenderExecutionMode.GpuWithCpuFallback
                : RenderExecutionMode.CpuFallback;
            CpuFallbackActive = true;
            // A blank reason becomes a default message, and any other reason is trimmed, so "  no
            // device \n" is stored as "no device". helpUrl and snapshotPath are stored as given,
            // even when null or empty.
            CpuFallbackReason = string.IsNullOrWhiteSpace(reason) ? "GPU acceleration is unavailable." : reason.Trim();
            CpuFallbackHelpUrl = helpUrl;
            DiagnosticSnapshotPath = snapshotPath;
        }

        public void MarkGpuEncode(string encoderName, string snapshotPath)
        {
            // GPU effects plus GPU encode gives GpuFullPath, and encode alone gives GpuEncode. The
            // fallback flag and reason are cleared, but CpuFallbackHelpUrl keeps any value set by
            // an earlier MarkCpuFallback.
            ExecutionMode = GpuEffectIsland.HasGpuExecution
                ? RenderExecutionMode.GpuFullPath
                : RenderExecutionMode.GpuEncode;
            ActiveEncoderName = encoderName;
            CpuFallbackActive = false;
            CpuFallbackReason = null;
            DiagnosticSnapshotPath = snapshotPath;
        }

        // Global Music Settings
        public string? AudioPath { get; set; }
        public string? AmbientAudioPath { get; set; }
        public bool EnableAmbient { get; set; }
        public bool PreserveVideoTimeline { get; set; }

        /// <summary>
        /// Lazily yields slides in their stored order, skipping null entries and slides whose
        /// DurationSeconds is zero or negative, so a 0-second slide is dropped and a 0.5-second
        /// slide is kept. As an iterator, it reads Slides when enumerated, not when called.
        /// </summary>
        public IEnumerable<SlideRenderInfo> EnumerateValidSlides()
        {
            foreach (var slide in Slides)
            {
                if (slide != null && slide.HasValidDuration())
                    yield return slide;
            }
        }
    }
}

/*
 * Counts GPU rendering, video decode, encoder input, scheduling and audit events for one render
 * job at a time. Callers record an event through a small method that changes one static field with
 * Interlocked, or they set a gauge, such as a pool or cache depth, with a volatile write.
 * Reset(jobId) takes the Sync lock, stores the job id and start time, and zeroes every field,
 * partly inline and partly through one helper per counter group. Snapshot reads each value with a
 * volatile read into a new GpuResourceRuntimeSnapshot and runs the group fillers, which also
 * derive the averages. Only after that does it format the one-line Summary from the filled
 * snapshot, so the fillers must run before the summary is built.
 */
namespace RalmeDor.Core.RenderEngineV2.Gpu;

/// <summary>
/// Process-wide counters for one render job at a time. Recorders update single fields with
/// Interlocked, Reset clears everything under Sync, and Snapshot copies the values and builds a
/// one-line summary.
/// </summary>
public static class GpuResourceRuntimeCounters
{
    /// <summary>
    /// The lock object is taken only by Reset. No recorder and not Snapshot enter it, so it orders
    /// resets against each other and nothing else. It is private and readonly, so no outside code
    /// can lock on the same object.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// This is set when the type is initialized. Before the first Reset, a snapshot's StartedUtc is
    /// the moment the class was first used, and each Reset moves it forward. It is written inside
    /// Sync, but Snapshot reads it with a plain read.
    /// </summary>
    private static DateTime _startedUtc = DateTime.UtcNow;

    /// <summary>
    /// Encoder-input group: packed NV12 producer outcomes, preferred encoder inputs and surfaces,
    /// and the three encoder-pipe frame paths. Only ResetCategoryABEncoderInputCounters clears this
    /// group, and only FillCategoryABEncoderInputSnapshot copies it, so a new field here needs a
    /// line in both.
    /// </summary>
    private static int _gpuPackedNv12ProducedFromResidentSurface;
    private static int _gpuPackedNv12ProducedFromCpuBoundaryUpload;
    private static int _gpuPackedNv12ProducerSkipped;
    private static int _gpuPackedNv12ProducerFailed;
    private static int _gpuPackedNv12PreferredFramesAttached;
    private static int _gpuPackedNv12PreferredFramesUsed;
    private static int _gpuPackedNv12PreferredFramesUsedWithResidentSurface;
    private static int _gpuPackedNv12PreferredFramesInvalidated;
    private static int _gpuPreferredEncoderSurfaceFramesAttached;
    private static int _gpuPreferredEncoderSurfaceFramesUsed;
    private static int _gpuPreferredEncoderSurfaceReadbackAvoided;
    private static int _gpuPreferredEncoderSurfaceFramesInvalidated;
    private static int _encoderPipeDirectNv12Frames;
    private static int _encoderPipeCpuConvertedNv12Frames;
    private static int _encoderPipeDirectRgbaFrames;
    /// <summary>
    /// This is the only long in the encoder group because it sums bytes from all three pipe paths.
    /// For example, 100 frames of 33,177,600 bytes add 3,317,760,000, which is beyond int.MaxValue
    /// of 2,147,483,647.
    /// </summary>
    private static long _encoderPipeInputBytes;

    /// <summary>
    /// Video-decode group: decode plans, the way raw RGBA frames left the decoder, and segmented
    /// input producers. ResetCategoryCVideoDecodeCounters and FillCategoryCVideoDecodeSnapshot
    /// handle these together with the native decode contract counters below.
    /// </summary>
    private static int _videoDecodePlans;
    private static int _videoDecodeHardwarePlans;
    private static int _videoDecodeCpuPlans;
    private static int _videoDecodeFallbackRetries;
    private static int _videoDecodeRawRgbaStdoutFrames;
    private static int _videoDecodeRawRgbaTempFrames;
    private static int _videoDecodeHardwareToCpuRgbaFrames;
    private static int _videoDecodeCpuRgbaFrames;
    private static int _videoDecodeRepeatedFrames;
    /// <summary>
    /// Actual and expected raw RGBA bytes are longs, for the same overflow reason as the encoder
    /// byte total. Frames add clamped int sizes, and plans add clamped long estimates.
    /// </summary>
    private static long _videoDecodeRawRgbaBytes;
    private static long _videoDecodeExpectedRawRgbaBytes;
    private static int _videoDecodeWholeClipRiskWarnings;
    private static int _videoInputSegmentProducerRuns;
    private static int _videoInputDecodeSegments;
    private static int _videoInputHardwareDecodeSegments;
    private static int _videoInputCpuDecodeSegments;
    private static int _videoInputPacketsProduced;
    private static int _videoInputLoopSingleProcessSegments;
    /// <summary>
    /// Segment expected bytes and packet bytes are also longs. Each is clamped at 0 before it is
    /// added, so both totals only grow between resets.
    /// </summary>
    private static long _videoInputSegmentExpectedBytes;
    private static long _videoInputPacketBytes;

    /// <summary>
    /// Native decode contract tallies. Each evaluation raises the evaluated count and,
    /// independently, up to three flag counts. As a result, required, ready and fallback-required
    /// need not add up to the evaluated count.
    /// </summary>
    private static int _nativeVideoDecodeContractsEvaluated;
    private static int _nativeVideoDecodeContractsRequired;
    private static int _nativeVideoDecodeContractsReady;
    private static int _nativeVideoDecodeSurfaceFramesPlanned;
    private static int _nativeVideoDecodeFallbacksRequired;

    /// <summary>
    /// Scheduler and production-audit group, cleared and copied by the HIJ helpers.
    /// SchedulerJobStarted feeds the job-start counters, and the two worker methods feed the slot
    /// waits and acquisitions.
    /// </summary>
    private static int _schedulerInteractiveHoldsStarted;
    private static int _schedulerInteractiveHoldsEnded;
    private static int _schedulerInteractiveHoldWaitLoops;
    private static int _schedulerDraftJobsDelayedByHold;
    private static int _schedulerJobsStartedInteractive;
    private static int _schedulerJobsStartedDraft;
    private static int _schedulerJobsStartedFinal;
    private static int _schedulerJobsStartedAnalysis;
    private static int _schedulerJobsStartedEncode;
    private static int _schedulerGpuSlotWaitLoops;
    private static int _schedulerCpuSlotWaitLoops;
    private static int _schedulerTtsSlotWaitLoops;
    private static int _schedulerGpuSlotsAcquired;
    private static int _schedulerCpuSlotsAcquired;
    private static int _schedulerTtsSlotsAcquired;
    private static int _productionAuditReports;
    private static int _productionAuditWarnings;
    private static int _productionAuditFailures;
    /// <summary>
    /// Holds the sum of scores clamped to 0..100. Each report adds at most 100, so the sum stays
    /// within int for about 21 million reports. The average divides this sum by the report count.
    /// </summary>
    private static int _productionAuditScoreSum;

    /// <summary>
    /// Holds the id stored by the latest Reset. Snapshot reports it only when the caller passes no
    /// id of its own.
    /// </summary>
    private static Guid _jobId;

    /// <summary>
    /// Shader and sampler cache hit/miss pairs. These fields, down to the frame-packet group, have
    /// no helper. Reset zeroes them inline, and Snapshot reads them in its object initializer, so a
    /// new field of this kind needs a line in both places.
    /// </summary>
    private static int _pixelShaderHits;
    private static int _pixelShaderMisses;

    private static int _samplerHits;
    private static int _samplerMisses;

    /// <summary>
    /// Render-target and staging pool events. Hits, misses and returns each come from separate
    /// recorder calls, so nothing here forces the returns to match the hits plus misses.
    /// </summary>
    private static int _rtHits;
    private static int _rtMisses;
    private static int _rtReturned;

    private static int _stagingHits;
    private static int _stagingMisses;
    private static int _stagingReturned;

    private static int _singlePasses;
    private static int _dualPasses;

    /// <summary>
    /// Surface-chain tallies fed by SurfaceChainStarted, SurfacePass and SurfaceChainReadback.
    /// Chain readbacks are kept apart from the general readback count, and the summary prints the
    /// two side by side.
    /// </summary>
    private static int _surfaceChainsStarted;
    private static int _surfaceChainPasses;
    private static int _surfaceChainReadbacks;
    private static int _surfaceChainPlannedPasses;

    /// <summary>
    /// Static-image tallies. Only StaticImageSourceRun writes them, and it adds to all three in one
    /// call.
    /// </summary>
    private static int _staticImageSourceRuns;
    private static int _staticImageSourceFrames;
    private static int _staticImageSourceAvoidedUploads;

    /// <summary>
    /// Effect quality and look counters. Each one is raised by its own parameterless method, one
    /// event per call.
    /// </summary>
    private static int _effectQualityContractsApplied;
    private static int _effectQualityParamsClamped;
    private static int _effectQualityBlendGuardsApplied;
    private static int _effectLookLinearBlends;
    private static int _effectLookDitheredFrames;
    private static int _effectLookTemporalSmoothingFrames;

    /// <summary>
    /// Overlay and source-offset frame counters. The three overlay paths are separate fields, and
    /// no rule here limits a frame to just one of them.
    /// </summary>
    private static int _gpuOverlayCompositeFrames;
    private static int _gpuOverlayRasterizedFrames;
    private static int _gpuOverlayFallbackFrames;
    private static int _videoSourceOffsetSeekFrames;

    /// <summary>
    /// General readback count raised by Readback. Surface-chain readbacks go into a separate field.
    /// </summary>
    private static int _readbacks;

    /// <summary>
    /// Constant-buffer creations are counted apart from pool hits and misses. The summary shows
    /// only the pool hit/miss/return/live figures and leaves the created count out.
    /// </summary>
    private static int _constantBuffers;
    private static int _constantBufferPoolHits;
    private static int _constantBufferPoolMisses;
    private static int _constantBuffersReturned;

    /// <summary>
    /// Surface batches: runs count once per batch, passes are summed from each batch's declared
    /// count, and suppressed flushes are counted per call.
    /// </summary>
    private static int _surfaceBatchRuns;
    private static int _surfaceBatchPasses;
    private static int _surfaceBatchFlushesSuppressed;

    /// <summary>
    /// Surface bundle pool events. The live figure printed beside them in the summary comes from
    /// the pooled-surfaces gauge, not from these counters.
    /// </summary>
    private static int _surfaceBundlePoolHits;
    private static int _surfaceBundlePoolMisses;
    private static int _surfaceBundlesReturned;

    /// <summary>
    /// Pool depth gauges. UpdatePoolDepths overwrites them instead of incrementing them, so a
    /// snapshot shows the last reported depth rather than a running total.
    /// </summary>
    private static int _pooledRt;
    private static int _pooledStaging;
    private static int _pooledSurfaces;
    private static int _pooledConstantBuffers;

    /// <summary>
    /// Material texture cache events plus a live-depth gauge. The gauge is overwritten by
    /// UpdateMaterialTextureCacheDepth, while the other four fields only grow between resets.
    /// </summary>
    private static int _materialTextureHits;
    private static int _materialTextureMisses;
    private static int _materialTextureFallbacks;
    private static int _materialTextureEvictions;
    private static int _liveMaterialTextures;

    /// <summary>
    /// The support-map cache follows the material cache pattern and also counts stores. Its
    /// evictions and live depth follow the same batch and gauge rules.
    /// </summary>
    private static int _supportMapHits;
    private static int _supportMapMisses;
    private static int _supportMapStores;
    private static int _supportMapEvictions;
    private static int _liveSupportMapTextures;

    /// <summary>
    /// MotionAnchor tallies. The confidence sum is kept in thousandths so that it fits an int and
    /// can be added with Interlocked, which has int and long Add overloads but none for double.
    /// </summary>
    private static int _motionAnchorFieldsGenerated;
    private static int _motionAnchorFieldsWithTemporal;
    private static int _motionAnchorAnchorsGenerated;
    private static int _motionAnchorParamsApplied;
    private static int _motionAnchorConfidenceMilliSum;

    /// <summary>
    /// ProFX graph counters. The stage total is fed only by the stage count passed to
    /// ProFxGraphBuilt.
    /// </summary>
    private static int _proFxGraphsBuilt;
    private static int _proFxGraphStagesBuilt;
    private static int _proFxGraphSkipped;

    /// <summary>
    /// GPU frame packet counters. The mismatch count is raised both when a packet is created and
    /// when its CPU boundary is updated.
    /// </summary>
    private static int _gpuFramePacketsCreated;
    private static int _gpuFramePacketsWithResidentSurface;
    private static int _gpuFramePacketsWithCpuBoundary;
    private static int _gpuFramePacketsCpuOnly;
    private static int _gpuFramePacketsEncoderBoundary;
    private static int _gpuFramePacketsGpuCpuMismatch;
    private static int _gpuFramePacketsCpuBoundaryUpdated;

    /// <summary>
    /// Native encoder boundary contract tallies. The estimated pipe bytes field is a long because
    /// it holds bytes per frame multiplied by planned frames.
    /// </summary>
    private static int _nativeEncoderBoundaryContractsEvaluated;
    private static int _nativeEncoderBoundaryContractsRequired;
    private static int _nativeEncoderBoundaryContractsReady;
    private static int _nativeEncoderBoundaryNv12SurfacesReady;
    private static int _nativeEncoderBoundaryFfmpegBridgeRequired;
    private static int _nativeEncoderBoundaryFramesPlanned;
    private static long _nativeEncoderBoundaryEstimatedPipeBytes;

    /// <summary>
    /// Native residency counters. Each has its own parameterless recorder and its own slot at the
    /// end of the summary's native section.
    /// </summary>
    private static int _nativeTrueSurfaceDecodeFrames;
    private static int _nativeCpuUploadBridgeFrames;
    private static int _nativeFfmpegStdoutBridgeFrames;
    private static int _nativeSurfaceEncodeSamples;
    private static int _nativeMemoryEncodeSamples;
    private static int _nativeEncodeReadbackFrames;


    /// <summary>
    /// Called only from Reset, inside the Sync lock.
    /// </summary>
    private static void ResetCategoryABEncoderInputCounters()
    {
        _gpuPackedNv12ProducedFromResidentSurface = 0;
        _gpuPackedNv12ProducedFromCpuBoundaryUpload = 0;
        _gpuPackedNv12ProducerSkipped = 0;
        _gpuPackedNv12ProducerFailed = 0;
        _gpuPackedNv12PreferredFramesAttached = 0;
        _gpuPackedNv12PreferredFramesUsed = 0;
        _gpuPackedNv12PreferredFramesUsedWithResidentSurface = 0;
        _gpuPackedNv12PreferredFramesInvalidated = 0;
        _gpuPreferredEncoderSurfaceFramesAttached = 0;
        _gpuPreferredEncoderSurfaceFramesUsed = 0;
        _gpuPreferredEncoderSurfaceReadbackAvoided = 0;
        _gpuPreferredEncoderSurfaceFramesInvalidated = 0;
        _encoderPipeDirectNv12Frames = 0;
        _encoderPipeCpuConvertedNv12Frames = 0;
        _encoderPipeDirectRgbaFrames = 0;
        _encoderPipeInputBytes = 0;
    }

    /// <summary>
    /// Each recorder in this group is a single atomic increment, so concurrent render threads do
    /// not lose counts against each other.
    /// </summary>
    public static void GpuPackedNv12ProducedFromResidentSurface()
    {
        Interlocked.Increment(ref _gpuPackedNv12ProducedFromResidentSurface);
    }

    public static void GpuPackedNv12ProducedFromCpuBoundaryUpload()
    {
        Interlocked.Increment(ref _gpuPackedNv12ProducedFromCpuBoundaryUpload);
    }

    public static void GpuPackedNv12ProducerSkipped()
    {
        Interlocked.Increment(ref _gpuPackedNv12ProducerSkipped);
    }

    public static void GpuPackedNv12ProducerFailed()
    {
        Interlocked.Increment(ref _gpuPackedNv12ProducerFailed);
    }

    public static void GpuFramePacketPreferredEncoderInputAttached(string format, bool hadResidentSurface)
    {
        // Only frames whose normalized format equals "nv12", ignoring case, are counted. Other
        // formats attach without any trace here.
        if (string.Equals(GpuFrameFormatPolicy.Normalize(format), "nv12", StringComparison.OrdinalIgnoreCase))
        {
            // For example, a format that GpuFrameFormatPolicy.Normalize turns into "NV12" or
            // "nv12" passes the case-insensitive check and is counted.
            Interlocked.Increment(ref _gpuPackedNv12PreferredFramesAttached);
        }
    }

    public static void GpuFramePacketPreferredEncoderInputUsed(string format, bool hadResidentSurface)
    {
        // Non-NV12 formats return before either counter moves. That keeps used-with-resident a
        // subset of used.
        if (!string.Equals(GpuFrameFormatPolicy.Normalize(format), "nv12", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Interlocked.Increment(ref _gpuPackedNv12PreferredFramesUsed);
        // Counts frames that had a resident surface. This value is never larger than the used
        // count above.
        if (hadResidentSurface)
        {
            Interlocked.Increment(ref _gpuPackedNv12PreferredFramesUsedWithResidentSurface);
        }
    }

    /// <summary>
    /// Counts every invalidation with no format filter, unlike attach and use. This count can
    /// therefore include frames the NV12 attach count skipped.
    /// </summary>
    public static void GpuFramePacketPreferredEncoderInputInvalidated()
    {
        Interlocked.Increment(ref _gpuPackedNv12PreferredFramesInvalidated);
    }

    public static void GpuFramePacketPreferredEncoderSurfaceAttached(string format, bool encoderReady, bool hadResidentSurface)
    {
        // Every call adds one, whatever format is passed, so this count is not limited to NV12 the
        // way the packed-input attach count is.
        Interlocked.Increment(ref _gpuPreferredEncoderSurfaceFramesAttached);
    }

    public static void GpuFramePacketPreferredEncoderSurfaceUsed(bool avoidedReadback)
    {
        // Surface frames are counted without any format check, unlike the NV12 preferred-input
        // pair above.
        Interlocked.Increment(ref _gpuPreferredEncoderSurfaceFramesUsed);
        // Readback-avoided is a subset of used surface frames.
        if (avoidedReadback)
        {
            Interlocked.Increment(ref _gpuPreferredEncoderSurfaceReadbackAvoided);
        }
    }

    public static void GpuFramePacketPreferredEncoderSurfaceInvalidated()
    {
        Interlocked.Increment(ref _gpuPreferredEncoderSurfaceFramesInvalidated);
    }

    public static void EncoderPipeDirectNv12Frame(long bytes)
    {
        Interlocked.Increment(ref _encoderPipeDirectNv12Frames);
        // Frame counts always grow, but byte totals grow only for positive sizes. A zero or
        // negative size still counts the frame.
        if (bytes > 0)
        {
            // All three encoder-pipe paths share this one byte total.
            Interlocked.Add(ref _encoderPipeInputBytes, bytes);
        }
    }

    public static void EncoderPipeCpuConvertedNv12Frame(long bytes)
    {
        // Same rule as the direct NV12 path: the frame always counts, and only a positive size
        // reaches the shared byte total.
        Interlocked.Increment(ref _encoderPipeCpuConvertedNv12Frames);
        if (bytes > 0)
        {
            Interlocked.Add(ref _encoderPipeInputBytes, bytes);
        }
    }

    public static void EncoderPipeDirectRgbaFrame(long bytes)
    {
        // RGBA frames share the byte total with the two NV12 paths. EncoderPipeInputBytes
        // therefore cannot be split by path, and only the frame counts can.
        Interlocked.Increment(ref _encoderPipeDirectRgbaFrames);
        if (bytes > 0)
        {
            Interlocked.Add(ref _encoderPipeInputBytes, bytes);
        }
    }

    /// <summary>
    /// Copies the encoder-input counters into the snapshot with volatile reads.
    /// </summary>
    private static void FillCategoryABEncoderInputSnapshot(GpuResourceRuntimeSnapshot snapshot)
    {
        // Each field is read on its own, not as a group. For example, if a used-with-resident call
        // lands between the read of the used count and the read of the resident count, the copied
        // resident count can be one above the copied used count.
        snapshot.GpuPackedNv12ProducedFromResidentSurface = Volatile.Read(ref _gpuPackedNv12ProducedFromResidentSurface);
        snapshot.GpuPackedNv12ProducedFromCpuBoundaryUpload = Volatile.Read(ref _gpuPackedNv12ProducedFromCpuBoundaryUpload);
        snapshot.GpuPackedNv12ProducerSkipped = Volatile.Read(ref _gpuPackedNv12ProducerSkipped);
        snapshot.GpuPackedNv12ProducerFailed = Volatile.Read(ref _gpuPackedNv12ProducerFailed);
        snapshot.GpuPackedNv12PreferredFramesAttached = Volatile.Read(ref _gpuPackedNv12PreferredFramesAttached);
        snapshot.GpuPackedNv12PreferredFramesUsed = Volatile.Read(ref _gpuPackedNv12PreferredFramesUsed);
        snapshot.GpuPackedNv12PreferredFramesUsedWithResidentSurface = Volatile.Read(ref _gpuPackedNv12PreferredFramesUsedWithResidentSurface);
        snapshot.GpuPackedNv12PreferredFramesInvalidated = Volatile.Read(ref _gpuPackedNv12PreferredFramesInvalidated);
        snapshot.GpuPreferredEncoderSurfaceFramesAttached = Volatile.Read(ref _gpuPreferredEncoderSurfaceFramesAttached);
        snapshot.GpuPreferredEncoderSurfaceFramesUsed = Volatile.Read(ref _gpuPreferredEncoderSurfaceFramesUsed);
        snapshot.GpuPreferredEncoderSurfaceReadbackAvoided = Volatile.Read(ref _gpuPreferredEncoderSurfaceReadbackAvoided);
        snapshot.GpuPreferredEncoderSurfaceFramesInvalidated = Volatile.Read(ref _gpuPreferredEncoderSurfaceFramesInvalidated);
        snapshot.EncoderPipeDirectNv12Frames = Volatile.Read(ref _encoderPipeDirectNv12Frames);
        snapshot.EncoderPipeCpuConvertedNv12Frames = Volatile.Read(ref _encoderPipeCpuConvertedNv12Frames);
        snapshot.EncoderPipeDirectRgbaFrames = Volatile.Read(ref _encoderPipeDirectRgbaFrames);
        snapshot.EncoderPipeInputBytes = Volatile.Read(ref _encoderPipeInputBytes);
    }


    /// <summary>
    /// Called only from Reset, inside Sync. It also clears the native decode contract counters,
    /// which have no helper of their own.
    /// </summary>
    private static void ResetCategoryCVideoDecodeCounters()
    {
        _videoDecodePlans = 0;
        _videoDecodeHardwarePlans = 0;
        _videoDecodeCpuPlans = 0;
        _videoDecodeFallbackRetries = 0;
        _videoDecodeRawRgbaStdoutFrames = 0;
        _videoDecodeRawRgbaTempFrames = 0;
        _videoDecodeHardwareToCpuRgbaFrames = 0;
        _videoDecodeCpuRgbaFrames = 0;
        _videoDecodeRepeatedFrames = 0;
        _videoDecodeRawRgbaBytes = 0;
        _videoDecodeExpectedRawRgbaBytes = 0;
        _videoDecodeWholeClipRiskWarnings = 0;
        _videoInputSegmentProducerRuns = 0;
        _videoInputDecodeSegments = 0;
        _videoInputHardwareDecodeSegments = 0;
        _videoInputCpuDecodeSegments = 0;
        _videoInputPacketsProduced = 0;
        _videoInputLoopSingleProcessSegments = 0;
        _videoInputSegmentExpectedBytes = 0;
        _videoInputPacketBytes = 0;
        _nativeVideoDecodeContractsEvaluated = 0;
        _nativeVideoDecodeContractsRequired = 0;
        _nativeVideoDecodeContractsReady = 0;
        _nativeVideoDecodeSurfaceFramesPlanned = 0;
        _nativeVideoDecodeFallbacksRequired = 0;
    }

    public static void NativeVideoDecodeContractEvaluated(bool required, bool ready, int plannedSurfaceFrames, bool fallbackRequired)
    {
        // Required, ready and fallback-required are independent flags. Each one only adds to its
        // own counter.
        Interlocked.Increment(ref _nativeVideoDecodeContractsEvaluated);
        if (required)
        {
            Interlocked.Increment(ref _nativeVideoDecodeContractsRequired);
        }

        if (ready)
        {
            Interlocked.Increment(ref _nativeVideoDecodeContractsReady);
        }

        if (fallbackRequired)
        {
            Interlocked.Increment(ref _nativeVideoDecodeFallbacksRequired);
        }

        // Planned surface frames are clamped at 0. A negative plan cannot lower the total.
        Interlocked.Add(ref _nativeVideoDecodeSurfaceFramesPlanned, Math.Max(0, plannedSurfaceFrames));
    }

    public static void VideoDecodePlan(GpuVideoDecodeDecision decision, long expectedCpuRgbaBytes)
    {
        // Every plan counts once here and once in exactly one of the hardware or CPU buckets.
        // Hardware plans plus CPU plans therefore equal total plans, apart from reads that race a
        // recorder.
        Interlocked.Increment(ref _videoDecodePlans);
        // A null decision counts as a CPU plan. Only an explicit true for hardware decode goes to
        // the hardware bucket.
        if (decision?.UseHardwareDecode == true)
        {
            Interlocked.Increment(ref _videoDecodeHardwarePlans);
        }
        else
        {
            Interlocked.Increment(ref _videoDecodeCpuPlans);
        }

        // Negative expected sizes add nothing, so expected bytes only grow between resets.
        Interlocked.Add(ref _videoDecodeExpectedRawRgbaBytes, Math.Max(0, expectedCpuRgbaBytes));
    }

    public static void VideoDecodeFallbackRetry()
    {
        Interlocked.Increment(ref _videoDecodeFallbackRetries);
    }

    public static void VideoDecodeWholeClipRiskWarning()
    {
        Interlocked.Increment(ref _videoDecodeWholeClipRiskWarnings);
    }

    public static void VideoDecodeRepeatedFrame()
    {
        // Repeated frames are counted apart from the RGBA frame buckets and add no bytes.
        Interlocked.Increment(ref _videoDecodeRepeatedFrames);
    }

    public static void VideoDecodeCpuRgbaFrame(bool hardwareDecode, int bytes, bool tempFile)
    {
        // Each CPU RGBA frame lands in exactly one transport bucket, temp file or stdout. It also
        // lands in exactly one decode bucket, hardware or CPU. Both pairs therefore sum to the
        // same frame count.
        if (tempFile)
        {
            Interlocked.Increment(ref _videoDecodeRawRgbaTempFrames);
        }
        else
        {
            Interlocked.Increment(ref _videoDecodeRawRgbaStdoutFrames);
        }

        if (hardwareDecode)
        {
            Interlocked.Increment(ref _videoDecodeHardwareToCpuRgbaFrames);
        }
        else
        {
            Interlocked.Increment(ref _videoDecodeCpuRgbaFrames);
        }

        // The int is widened to long before clamping. Totals accumulate in a long, so many large
        // frames fit.
        Interlocked.Add(ref _videoDecodeRawRgbaBytes, Math.Max(0, (long)bytes));
    }

    public static void VideoInputSegmentProducerRun(int segmentMaxFrames, bool loopSingleProcess)
    {
        Interlocked.Increment(ref _videoInputSegmentProducerRuns);
        // Loop-single-process runs are counted per producer run and are a subset of those runs.
        if (loopSingleProcess)
        {
            Interlocked.Increment(ref _videoInputLoopSingleProcessSegments);
        }
    }

    public static void VideoInputDecodeSegment(GpuVideoDecodeDecision decision, int frames, long expectedBytes)
    {
        Interlocked.Increment(ref _videoInputDecodeSegments);
        // The same rule as the plan counter: a null decision or no hardware decode is counted as a
        // CPU segment.
        if (decision?.UseHardwareDecode == true)
        {
            Interlocked.Increment(ref _videoInputHardwareDecodeSegments);
        }
        else
        {
            Interlocked.Increment(ref _videoInputCpuDecodeSegments);
        }

        // A negative expected size adds nothing, so the segment byte total only grows between
        // resets.
        Interlocked.Add(ref _videoInputSegmentExpectedBytes, Math.Max(0, expectedBytes));
    }

    public static void VideoInputPacketProduced(int bytes)
    {
        Interlocked.Increment(ref _videoInputPacketsProduced);
        // Packet sizes are clamped at 0 and widened into the long byte total.
        Interlocked.Add(ref _videoInputPacketBytes, Math.Max(0, bytes));
    }

    /// <summary>
    /// Copies the decode and native decode contract counters into the snapshot passed in and
    /// returns nothing. Snapshot must call it before it builds Summary, which prints several of
    /// these values.
    /// </summary>
    private static void FillCategoryCVideoDecodeSnapshot(GpuResourceRuntimeSnapshot snapshot)
    {
        snapshot.VideoDecodePlans = Volatile.Read(ref _videoDecodePlans);
        snapshot.VideoDecodeHardwarePlans = Volatile.Read(ref _videoDecodeHardwarePlans);
        snapshot.VideoDecodeCpuPlans = Volatile.Read(ref _videoDecodeCpuPlans);
        snapshot.VideoDecodeFallbackRetries = Volatile.Read(ref _videoDecodeFallbackRetries);
        snapshot.VideoDecodeRawRgbaStdoutFrames = Volatile.Read(ref _videoDecodeRawRgbaStdoutFrames);
        snapshot.VideoDecodeRawRgbaTempFrames = Volatile.Read(ref _videoDecodeRawRgbaTempFrames);
        snapshot.VideoDecodeHardwareToCpuRgbaFrames = Volatile.Read(ref _videoDecodeHardwareToCpuRgbaFrames);
        snapshot.VideoDecodeCpuRgbaFrames = Volatile.Read(ref _videoDecodeCpuRgbaFrames);
        snapshot.VideoDecodeRepeatedFrames = Volatile.Read(ref _videoDecodeRepeatedFrames);
        snapshot.VideoDecodeRawRgbaBytes = Volatile.Read(ref _videoDecodeRawRgbaBytes);
        snapshot.VideoDecodeExpectedRawRgbaBytes = Volatile.Read(ref _videoDecodeExpectedRawRgbaBytes);
        snapshot.VideoDecodeWholeClipRiskWarnings = Volatile.Read(ref _videoDecodeWholeClipRiskWarnings);
        snapshot.VideoInputSegmentProducerRuns = Volatile.Read(ref _videoInputSegmentProducerRuns);
        snapshot.VideoInputDecodeSegments = Volatile.Read(ref _videoInputDecodeSegments);
        snapshot.VideoInputHardwareDecodeSegments = Volatile.Read(ref _videoInputHardwareDecodeSegments);
        snapshot.VideoInputCpuDecodeSegments = Volatile.Read(ref _videoInputCpuDecodeSegments);
        snapshot.VideoInputPacketsProduced = Volatile.Read(ref _videoInputPacketsProduced);
        snapshot.VideoInputLoopSingleProcessSegments = Volatile.Read(ref _videoInputLoopSingleProcessSegments);
        snapshot.VideoInputSegmentExpectedBytes = Volatile.Read(ref _videoInputSegmentExpectedBytes);
        snapshot.VideoInputPacketBytes = Volatile.Read(ref _videoInputPacketBytes);
        snapshot.NativeVideoDecodeContractsEvaluated = Volatile.Read(ref _nativeVideoDecodeContractsEvaluated);
        snapshot.NativeVideoDecodeContractsRequired = Volatile.Read(ref _nativeVideoDecodeContractsRequired);
        snapshot.NativeVideoDecodeContractsReady = Volatile.Read(ref _nativeVideoDecodeContractsReady);
        snapshot.NativeVideoDecodeSurfaceFramesPlanned = Volatile.Read(ref _nativeVideoDecodeSurfaceFramesPlanned);
        snapshot.NativeVideoDecodeFallbacksRequired = Volatile.Read(ref _nativeVideoDecodeFallbacksRequired);
    }



    /// <summary>
    /// MotionAnchorV2 tallies, kept apart from the MotionAnchor fields above.
    /// ResetCategoryEMotionTrackingCounters clears them, and FillCategoryEMotionTrackingSnapshot
    /// copies them.
    /// </summary>
    private static int _motionAnchorV2Fields;
    private static int _motionAnchorV2TrackedAnchors;
    private static int _motionAnchorV2PredictedAnchors;
    private static int _motionAnchorV2RoleAnchors;
    /// <summary>
    /// Tracking quality is summed in thousandths, the same int-based scheme used for MotionAnchor
    /// confidence, so Interlocked.Add can be used.
    /// </summary>
    private static int _motionAnchorV2TrackingMilliSum;
    private static int _motionAnchorV2ParamsApplied;

    private static void ResetCategoryEMotionTrackingCounters()
    {
        _motionAnchorV2Fields = 0;
        _motionAnchorV2TrackedAnchors = 0;
        _motionAnchorV2PredictedAnchors = 0;
        _motionAnchorV2RoleAnchors = 0;
        _motionAnchorV2TrackingMilliSum = 0;
        _motionAnchorV2ParamsApplied = 0;
    }

    public static void MotionAnchorV2Field(int anchors, int predictedAnchors, int roleAnchors, double trackingQuality)
    {
        // Counts one field and adds its anchors. Predicted and role anchors go to their own totals
        // and are not checked against the tracked count, so they need not be subsets of it.
        Interlocked.Increment(ref _motionAnchorV2Fields);
        Interlocked.Add(ref _motionAnchorV2TrackedAnchors, Math.Max(0, anchors));
        Interlocked.Add(ref _motionAnchorV2PredictedAnchors, Math.Max(0, predictedAnchors));
        Interlocked.Add(ref _motionAnchorV2RoleAnchors, Math.Max(0, roleAnchors));
        // Quality is clamped to 0..1 and stored in thousandths so an int sum can hold it. For
        // example, 0.8734 adds 874 and 1.7 adds 1000. Each field adds at most 1000, so the sum
        // stays within int for about 2.1 million fields.
        Interlocked.Add(ref _motionAnchorV2TrackingMilliSum, (int)Math.Round(Math.Clamp(trackingQuality, 0, 1) * 1000.0));
    }

    public static void MotionAnchorV2ParamsApplied()
    {
        // Counts one applied event per call. By contrast, ImageMotionDepthParamsApplied adds a
        // batch.
        Interlocked.Increment(ref _motionAnchorV2ParamsApplied);
    }

    private static void FillCategoryEMotionTrackingSnapshot(GpuResourceRuntimeSnapshot snapshot)
    {
        // The field count is read once, so the zero check and the divisor use the same value.
        int fields = Volatile.Read(ref _motionAnchorV2Fields);
        snapshot.MotionAnchorV2Fields = fields;
        snapshot.MotionAnchorV2TrackedAnchors = Volatile.Read(ref _motionAnchorV2TrackedAnchors);
        snapshot.MotionAnchorV2PredictedAnchors = Volatile.Read(ref _motionAnchorV2PredictedAnchors);
        snapshot.MotionAnchorV2RoleAnchors = Volatile.Read(ref _motionAnchorV2RoleAnchors);
        snapshot.MotionAnchorV2ParamsApplied = Volatile.Read(ref _motionAnchorV2ParamsApplied);
        // Turns thousandths back into a mean. For example, sums 874 + 500 over 2 fields give 1.374
        // / 2 = 0.687. With no fields this is 0, not a division by zero.
        snapshot.MotionAnchorV2AverageTrackingQuality = fields <= 0
            ? 0
            : Volatile.Read(ref _motionAnchorV2TrackingMilliSum) / 1000.0 / Math.Max(1, fields);
    }


    /// <summary>
    /// Temporal history group: planned and executed stages, cache lookups, surface lifecycle events
    /// and a live-depth gauge. Only its own helpers clear and copy it.
    /// </summary>
    private static int _temporalHistoryStagesPlanned;
    private static int _temporalHistoryStagesExecuted;
    private static int _temporalHistoryStagesWithHit;
    private static int _temporalHistoryCacheHits;
    private static int _temporalHistoryCacheMisses;
    private static int _temporalHistorySurfacesCreated;
    private static int _temporalHistorySurfacesStored;
    private static int _temporalHistorySurfacesEvicted;
    private static int _liveTemporalHistorySurfaces;

    private static void ResetCategoryFTemporalHistoryCounters()
    {
        _temporalHistoryStagesPlanned = 0;
        _temporalHistoryStagesExecuted = 0;
        _temporalHistoryStagesWithHit = 0;
        _temporalHistoryCacheHits = 0;
        _temporalHistoryCacheMisses = 0;
        _temporalHistorySurfacesCreated = 0;
        _temporalHistorySurfacesStored = 0;
        _temporalHistorySurfacesEvicted = 0;
        _liveTemporalHistorySurfaces = 0;
    }

    /// <summary>
    /// Planned stages are counted separately from executions, and nothing here ties a planned stage
    /// to a later executed one.
    /// </summary>
    public static void TemporalHistoryStagePlanned() => Interlocked.Increment(ref _temporalHistoryStagesPlanned);

    public static void TemporalHistoryStageExecuted(bool historyHit)
    {
        // Stages-with-hit is a subset of executed stages.
        Interlocked.Increment(ref _temporalHistoryStagesExecuted);
        if (historyHit)
        {
            Interlocked.Increment(ref _temporalHistoryStagesWithHit);
        }
    }

    /// <summary>
    /// Cache hits and misses are separate calls. A hit rate must be worked out from the two
    /// snapshot fields, because no ratio is stored.
    /// </summary>
    public static void TemporalHistoryCacheHit() => Interlocked.Increment(ref _temporalHistoryCacheHits);

    public static void TemporalHistoryCacheMiss() => Interlocked.Increment(ref _temporalHistoryCacheMisses);

    /// <summary>
    /// Created, stored and evicted are plain event counts. The live depth is not derived from them
    /// but set directly by UpdateTemporalHistorySurfaceDepth.
    /// </summary>
    public static void TemporalHistorySurfaceCreated() => Interlocked.Increment(ref _temporalHistorySurfacesCreated);

    public static void TemporalHistorySurfaceStored() => Interlocked.Increment(ref _temporalHistorySurfacesStored);

    public static void TemporalHistorySurfaceEvicted() => Interlocked.Increment(ref _temporalHistorySurfacesEvicted);

    public static void UpdateTemporalHistorySurfaceDepth(int live)
    {
        // This is a gauge, not a counter. Each call replaces the live depth, and negatives are
        // stored as 0.
        Volatile.Write(ref _liveTemporalHistorySurfaces, Math.Max(0, live));
    }

    /// <summary>
    /// Copies the temporal history counters and the live gauge. The summary does not print these,
    /// so they appear only in the snapshot's own fields.
    /// </summary>
    private static void FillCategoryFTemporalHistorySnapshot(GpuResourceRuntimeSnapshot snapshot)
    {
        snapshot.TemporalHistoryStagesPlanned = Volatile.Read(ref _temporalHistoryStagesPlanned);
        snapshot.TemporalHistoryStagesExecuted = Volatile.Read(ref _temporalHistoryStagesExecuted);
        snapshot.TemporalHistoryStagesWithHit = Volatile.Read(ref _temporalHistoryStagesWithHit);
        snapshot.TemporalHistoryCacheHits = Volatile.Read(ref _temporalHistoryCacheHits);
        snapshot.TemporalHistoryCacheMisses = Volatile.Read(ref _temporalHistoryCacheMisses);
        snapshot.TemporalHistorySurfacesCreated = Volatile.Read(ref _temporalHistorySurfacesCreated);
        snapshot.TemporalHistorySurfacesStored = Volatile.Read(ref _temporalHistorySurfacesStored);
        snapshot.TemporalHistorySurfacesEvicted = Volatile.Read(ref _temporalHistorySurfacesEvicted);
        snapshot.LiveTemporalHistorySurfaces = Volatile.Read(ref _liveTemporalHistorySurfaces);
    }



    /// <summary>
    /// Image motion depth group. Confidence is summed in thousandths, and the average is taken over
    /// every estimated profile, usable or not.
    /// </summary>
    private static int _imageMotionDepthProfilesEstimated;
    private static int _imageMotionDepthProfilesUsable;
    private static int _imageMotionDepthConfidenceMilliSum;
    private static int _imageMotionDepthParamsApplied;
    private static int _imageMotionDepthFramesPlanned;
    private static int _imageMotionDepthFramesWithProfile;

    private static void ResetCategoryGImageMotionCounters()
    {
        _imageMotionDepthProfilesEstimated = 0;
        _imageMotionDepthProfilesUsable = 0;
        _imageMotionDepthConfidenceMilliSum = 0;
        _imageMotionDepthParamsApplied = 0;
        _imageMotionDepthFramesPlanned = 0;
        _imageMotionDepthFramesWithProfile = 0;
    }

    public static void ImageMotionDepthProfileEstimated(bool usable, double confidence)
    {
        Interlocked.Increment(ref _imageMotionDepthProfilesEstimated);
        // Usable profiles are a subset of estimated ones.
        if (usable)
        {
            Interlocked.Increment(ref _imageMotionDepthProfilesUsable);
        }

        // Confidence is clamped to 0..1 and summed in thousandths. For example, 0.9996 rounds to
        // 1000.
        Interlocked.Add(ref _imageMotionDepthConfidenceMilliSum, (int)Math.Round(Math.Clamp(confidence, 0, 1) * 1000.0));
    }

    public static void ImageMotionDepthFramePlanned(bool hasProfile)
    {
        Interlocked.Increment(ref _imageMotionDepthFramesPlanned);
        // Frames with a profile are a subset of planned frames.
        if (hasProfile)
        {
            Interlocked.Increment(ref _imageMotionDepthFramesWithProfile);
        }
    }

    /// <summary>
    /// Adds a batch of applied params in one call. A count of 4 adds 4, and a count of -1 adds 0.
    /// </summary>
    public static void ImageMotionDepthParamsApplied(int count)
    {
        Interlocked.Add(ref _imageMotionDepthParamsApplied, Math.Max(0, count));
    }

    private static void FillCategoryGImageMotionSnapshot(GpuResourceRuntimeSnapshot snapshot)
    {
        // Read once so the average and the reported profile count agree.
        int profiles = Volatile.Read(ref _imageMotionDepthProfilesEstimated);
        snapshot.ImageMotionDepthProfilesEstimated = profiles;
        snapshot.ImageMotionDepthProfilesUsable = Volatile.Read(ref _imageMotionDepthProfilesUsable);
        snapshot.ImageMotionDepthParamsApplied = Volatile.Read(ref _imageMotionDepthParamsApplied);
        snapshot.ImageMotionDepthFramesPlanned = Volatile.Read(ref _imageMotionDepthFramesPlanned);
        snapshot.ImageMotionDepthFramesWithProfile = Volatile.Read(ref _imageMotionDepthFramesWithProfile);
        // Mean confidence over all estimated profiles, usable or not. For example, 1,800 over 3
        // profiles gives 0.6, and zero profiles gives 0.
        snapshot.ImageMotionDepthAverageConfidence = profiles <= 0
            ? 0
            : Volatile.Read(ref _imageMotionDepthConfidenceMilliSum) / 1000.0 / Math.Max(1, profiles);
    }


    /// <summary>
    /// Called only from Reset, inside Sync. It covers both the scheduler fields and the
    /// production-audit fields.
    /// </summary>
    private static void ResetCategoryHIJFinalAuditCounters()
    {
        _schedulerInteractiveHoldsStarted = 0;
        _schedulerInteractiveHoldsEnded = 0;
        _schedulerInteractiveHoldWaitLoops = 0;
        _schedulerDraftJobsDelayedByHold = 0;
        _schedulerJobsStartedInteractive = 0;
        _schedulerJobsStartedDraft = 0;
        _schedulerJobsStartedFinal = 0;
        _schedulerJobsStartedAnalysis = 0;
        _schedulerJobsStartedEncode = 0;
        _schedulerGpuSlotWaitLoops = 0;
        _schedulerCpuSlotWaitLoops = 0;
        _schedulerTtsSlotWaitLoops = 0;
        _schedulerGpuSlotsAcquired = 0;
        _schedulerCpuSlotsAcquired = 0;
        _schedulerTtsSlotsAcquired = 0;
        _productionAuditReports = 0;
        _productionAuditWarnings = 0;
        _productionAuditFailures = 0;
        _productionAuditScoreSum = 0;
    }

    /// <summary>
    /// Hold starts and ends are counted separately, and nothing here pairs them. Their difference
    /// is the number of open holds only if every start is matched by an end.
    /// </summary>
    public static void SchedulerInteractiveHoldStarted()
    {
        Interlocked.Increment(ref _schedulerInteractiveHoldsStarted);
    }

    public static void SchedulerInteractiveHoldEnded()
    {
        Interlocked.Increment(ref _schedulerInteractiveHoldsEnded);
    }

    public static void SchedulerInteractiveHoldWaitLoop(bool draftPreview)
    {
        Interlocked.Increment(ref _schedulerInteractiveHoldWaitLoops);
        // Draft-delayed is a subset of wait loops and only rises for draft-preview waits.
        if (draftPreview)
        {
            Interlocked.Increment(ref _schedulerDraftJobsDelayedByHold);
        }
    }

    public static void SchedulerJobStarted(string schedulerClass)
    {
        // Null becomes empty, and matching ignores case and surrounding spaces. Any class not
        // listed, including empty, is counted as a final job.
        string normalized = (schedulerClass ?? string.Empty).Trim().ToLowerInvariant();
        // For example, " DraftPreview " trims and lower-cases to draftpreview and lands in the
        // draft bucket. "Final" and "draft" both fall through to the default.
        switch (normalized)
        {
            case "interactivepreview":
                Interlocked.Increment(ref _schedulerJobsStartedInteractive);
                break;
            case "draftpreview":
                Interlocked.Increment(ref _schedulerJobsStartedDraft);
                break;
            case "analysis":
                Interlocked.Increment(ref _schedulerJobsStartedAnalysis);
                break;
            case "encode":
                Interlocked.Increment(ref _schedulerJobsStartedEncode);
                break;
            // The fallback bucket for everything not named above. Adding a new class here without
            // its own case would inflate the final count.
            default:
                Interlocked.Increment(ref _schedulerJobsStartedFinal);
                break;
        }
    }

    public static void SchedulerWorkerWait(string workerType)
    {
        // Null or unknown worker types are dropped silently. Only GPU, CPU and TTS, after trimming
        // and upper-casing, are counted.
        string normalized = (workerType ?? string.Empty).Trim().ToUpperInvariant();
        // For example, " gpu " becomes GPU and is counted. "GPU0" matches none of the three names
        // and changes nothing.
        if (normalized == "GPU")
        {
            Interlocked.Increment(ref _schedulerGpuSlotWaitLoops);
        }
        else if (normalized == "CPU")
        {
            Interlocked.Increment(ref _schedulerCpuSlotWaitLoops);
        }
        else if (normalized == "TTS")
        {
            Interlocked.Increment(ref _schedulerTtsSlotWaitLoops);
        }
    }

    public static void SchedulerWorkerAcquired(string workerType)
    {
        // Uses the same normalization as SchedulerWorkerWait, so wait and acquire counts line up
        // per worker type.
        string normalized = (workerType ?? string.Empty).Trim().ToUpperInvariant();
        if (normalized == "GPU")
        {
            Interlocked.Increment(ref _schedulerGpuSlotsAcquired);
        }
        else if (normalized == "CPU")
        {
            Interlocked.Increment(ref _schedulerCpuSlotsAcquired);
        }
        else if (normalized == "TTS")
        {
            Interlocked.Increment(ref _schedulerTtsSlotsAcquired);
        }
    }

    public static void ProductionAuditReport(int warnings, int failures, int score)
    {
        Interlocked.Increment(ref _productionAuditReports);
        // Negative warning or failure counts are treated as 0, so totals only grow between resets.
        Interlocked.Add(ref _productionAuditWarnings, Math.Max(0, warnings));
        Interlocked.Add(ref _productionAuditFailures, Math.Max(0, failures));
        // Each report adds a score clamped to 0..100, so the average below also lies in 0..100.
        // For example, scores 80 and 120 sum to 180, and over 2 reports the average is 90.
        Interlocked.Add(ref _productionAuditScoreSum, Math.Clamp(score, 0, 100));
    }

    private static void FillCategoryHIJFinalAuditSnapshot(GpuResourceRuntimeSnapshot snapshot)
    {
        // Read once so the reported count and the average divisor agree.
        int reports = Volatile.Read(ref _productionAuditReports);
        snapshot.SchedulerInteractiveHoldsStarted = Volatile.Read(ref _schedulerInteractiveHoldsStarted);
        snapshot.SchedulerInteractiveHoldsEnded = Volatile.Read(ref _schedulerInteractiveHoldsEnded);
        snapshot.SchedulerInteractiveHoldWaitLoops = Volatile.Read(ref _schedulerInteractiveHoldWaitLoops);
        snapshot.SchedulerDraftJobsDelayedByHold = Volatile.Read(ref _schedulerDraftJobsDelayedByHold);
        snapshot.SchedulerJobsStartedInteractive = Volatile.Read(ref _schedulerJobsStartedInteractive);
        snapshot.SchedulerJobsStartedDraft = Volatile.Read(ref _schedulerJobsStartedDraft);
        snapshot.SchedulerJobsStartedFinal = Volatile.Read(ref _schedulerJobsStartedFinal);
        snapshot.SchedulerJobsStartedAnalysis = Volatile.Read(ref _schedulerJobsStartedAnalysis);
        snapshot.SchedulerJobsStartedEncode = Volatile.Read(ref _schedulerJobsStartedEncode);
        snapshot.SchedulerGpuSlotWaitLoops = Volatile.Read(ref _schedulerGpuSlotWaitLoops);
        snapshot.SchedulerCpuSlotWaitLoops = Volatile.Read(ref _schedulerCpuSlotWaitLoops);
        snapshot.SchedulerTtsSlotWaitLoops = Volatile.Read(ref _schedulerTtsSlotWaitLoops);
        snapshot.SchedulerGpuSlotsAcquired = Volatile.Read(ref _schedulerGpuSlotsAcquired);
        snapshot.SchedulerCpuSlotsAcquired = Volatile.Read(ref _schedulerCpuSlotsAcquired);
        snapshot.SchedulerTtsSlotsAcquired = Volatile.Read(ref _schedulerTtsSlotsAcquired);
        snapshot.ProductionAuditReports = reports;
        snapshot.ProductionAuditWarnings = Volatile.Read(ref _productionAuditWarnings);
        snapshot.ProductionAuditFailures = Volatile.Read(ref _productionAuditFailures);
        // The sum is an int, divided as a double. The Math.Max(1, ...) guard matches the other
        // averages, so the divisor is never zero.
        snapshot.ProductionAuditAverageScore = reports <= 0
            ? 0
            : Volatile.Read(ref _productionAuditScoreSum) / (double)Math.Max(1, reports);
    }

    /// <summary>
    /// Sets a new job id and start time and clears every counter group. The whole reset runs under
    /// Sync, so two concurrent resets cannot interleave. Recorders do not take Sync, so an
    /// increment racing a reset may survive or be lost.
    /// </summary>
    public static void Reset(Guid jobId)
    {
        lock (Sync)
        {
            // Snapshot does not take Sync, so one that runs during a reset can pair this new id
            // with counter values that have not been zeroed yet.
            _jobId = jobId;
            // The start time moves with the job id, so a snapshot's StartedUtc..CapturedUtc span
            // covers only the current job.
            _startedUtc = DateTime.UtcNow;
            // Counters without a group helper are zeroed inline here. A field added to that
            // top-level list also needs a line in Snapshot's initializer.
            _pixelShaderHits = 0;
            _pixelShaderMisses = 0;
            _samplerHits = 0;
            _samplerMisses = 0;
            _rtHits = 0;
            _rtMisses = 0;
            _rtReturned = 0;
            _stagingHits = 0;
            _stagingMisses = 0;
            _stagingReturned = 0;
            _singlePasses = 0;
            _dualPasses = 0;
            _surfaceChainsStarted = 0;
            _surfaceChainPasses = 0;
            _surfaceChainReadbacks = 0;
            _surfaceChainPlannedPasses = 0;
            _staticImageSourceRuns = 0;
            _staticImageSourceFrames = 0;
            _staticImageSourceAvoidedUploads = 0;
            _effectQualityContractsApplied = 0;
            _effectQualityParamsClamped = 0;
            _effectQualityBlendGuardsApplied = 0;
            _effectLookLinearBlends = 0;
            _effectLookDitheredFrames = 0;
            _effectLookTemporalSmoothingFrames = 0;
            _gpuOverlayCompositeFrames = 0;
            _gpuOverlayRasterizedFrames = 0;
            _gpuOverlayFallbackFrames = 0;
            _videoSourceOffsetSeekFrames = 0;
            _readbacks = 0;
            _constantBuffers = 0;
            _constantBufferPoolHits = 0;
            _constantBufferPoolMisses = 0;
            _constantBuffersReturned = 0;
            _surfaceBatchRuns = 0;
            _surfaceBatchPasses = 0;
            _surfaceBatchFlushesSuppressed = 0;
            _surfaceBundlePoolHits = 0;
            _surfaceBundlePoolMisses = 0;
            _surfaceBundlesReturned = 0;
            _pooledRt = 0;
            _pooledStaging = 0;
            _pooledSurfaces = 0;
            _pooledConstantBuffers = 0;
            _materialTextureHits = 0;
            _materialTextureMisses = 0;
            _materialTextureFallbacks = 0;
            _materialTextureEvictions = 0;
            _liveMaterialTextures = 0;
            _supportMapHits = 0;
            _supportMapMisses = 0;
            _supportMapStores = 0;
            _supportMapEvictions = 0;
            _liveSupportMapTextures = 0;
            _motionAnchorFieldsGenerated = 0;
            _motionAnchorFieldsWithTemporal = 0;
            _motionAnchorAnchorsGenerated = 0;
            _motionAnchorParamsApplied = 0;
            _motionAnchorConfidenceMilliSum = 0;
            _proFxGraphsBuilt = 0;
            _proFxGraphStagesBuilt = 0;
            _proFxGraphSkipped = 0;
            _gpuFramePacketsCreated = 0;
            _gpuFramePacketsWithResidentSurface = 0;
            _gpuFramePacketsWithCpuBoundary = 0;
            _gpuFramePacketsCpuOnly = 0;
            _gpuFramePacketsEncoderBoundary = 0;
            _gpuFramePacketsGpuCpuMismatch = 0;
            _gpuFramePacketsCpuBoundaryUpdated = 0;
            // Each counter group has its own reset helper. A new group must be added both here and
            // in Snapshot, or its values will carry over across jobs or never be reported.
            ResetCategoryABEncoderInputCounters();
            ResetCategoryCVideoDecodeCounters();
            ResetCategoryFTemporalHistoryCounters();
            ResetCategoryEMotionTrackingCounters();
            ResetCategoryGImageMotionCounters();
            ResetNativeEEncoderBoundaryCounters();
            ResetCategoryHIJFinalAuditCounters();
            ResetNativeGpuResidencyTruthCounters();
        }
    }

    /// <summary>
    /// The shader, sampler, pool, pass and constant-buffer recorders below are single atomic
    /// increments with no arguments to check.
    /// </summary>
    public static void PixelShaderHit() => Interlocked.Increment(ref _pixelShaderHits);

    public static void PixelShaderMiss() => Interlocked.Increment(ref _pixelShaderMisses);

    public static void SamplerHit() => Interlocked.Increment(ref _samplerHits);

    public static void SamplerMiss() => Interlocked.Increment(ref _samplerMisses);

    public static void RenderTargetPoolHit() => Interlocked.Increment(ref _rtHits);

    public static void RenderTargetPoolMiss() => Interlocked.Increment(ref _rtMisses);

    public static void RenderTargetReturned() => Interlocked.Increment(ref _rtReturned);

    public static void StagingPoolHit() => Interlocked.Increment(ref _stagingHits);

    public static void StagingPoolMiss() => Interlocked.Increment(ref _stagingMisses);

    public static void StagingReturned() => Interlocked.Increment(ref _stagingReturned);

    public static void SinglePass() => Interlocked.Increment(ref _singlePasses);

    public static void DualPass() => Interlocked.Increment(ref _dualPasses);

    /// <summary>
    /// This is the only place that raises SurfaceChainPasses. The chain-start method adds to the
    /// planned total, not to this one.
    /// </summary>
    public static void SurfacePass() => Interlocked.Increment(ref _surfaceChainPasses);

    /// <summary>
    /// General readbacks. SurfaceChainReadback counts into a separate field, and the summary prints
    /// the two as "Readbacks N + surface-chain M".
    /// </summary>
    public static void Readback() => Interlocked.Increment(ref _readbacks);

    /// <summary>
    /// Counts creations without regard to pool hits or misses, so created need not equal misses.
    /// </summary>
    public static void ConstantBufferCreated() => Interlocked.Increment(ref _constantBuffers);

    public static void ConstantBufferPoolHit() => Interlocked.Increment(ref _constantBufferPoolHits);

    public static void ConstantBufferPoolMiss() => Interlocked.Increment(ref _constantBufferPoolMisses);

    public static void ConstantBufferReturned() => Interlocked.Increment(ref _constantBuffersReturned);

    public static void SurfaceBatchStarted(int passCount)
    {
        Interlocked.Increment(ref _surfaceBatchRuns);
        // Batch passes are totaled from the declared count. Negatives are treated as 0.
        Interlocked.Add(ref _surfaceBatchPasses, Math.Max(0, passCount));
    }

    /// <summary>
    /// Counts one suppressed flush per call, apart from batch runs and their passes.
    /// </summary>
    public static void SurfaceBatchFlushSuppressed() => Interlocked.Increment(ref _surfaceBatchFlushesSuppressed);

    /// <summary>
    /// Bundle hits, misses and returns are separate counters. The live bundle figure in the summary
    /// is the surfaces gauge set by UpdatePoolDepths.
    /// </summary>
    public static void SurfaceBundlePoolHit() => Interlocked.Increment(ref _surfaceBundlePoolHits);

    public static void SurfaceBundlePoolMiss() => Interlocked.Increment(ref _surfaceBundlePoolMisses);

    public static void SurfaceBundleReturned() => Interlocked.Increment(ref _surfaceBundlesReturned);

    public static void EffectQualityContractApplied() => Interlocked.Increment(ref _effectQualityContractsApplied);

    public static void EffectQualityParamClamped() => Interlocked.Increment(ref _effectQualityParamsClamped);

    public static void EffectQualityBlendGuardApplied() => Interlocked.Increment(ref _effectQualityBlendGuardsApplied);

    public static void EffectLookLinearBlend() => Interlocked.Increment(ref _effectLookLinearBlends);

    public static void EffectLookDitheredFrame() => Interlocked.Increment(ref _effectLookDitheredFrames);

    public static void EffectLookTemporalSmoothingFrame() => Interlocked.Increment(ref _effectLookTemporalSmoothingFrames);

    /// <summary>
    /// Overlay composite, rasterized and fallback frames each have their own counter. One frame can
    /// be reported to more than one of them if the callers do so.
    /// </summary>
    public static void GpuOverlayCompositeFrame() => Interlocked.Increment(ref _gpuOverlayCompositeFrames);

    public static void GpuOverlayRasterizedFrame() => Interlocked.Increment(ref _gpuOverlayRasterizedFrames);

    public static void GpuOverlayFallbackFrame() => Interlocked.Increment(ref _gpuOverlayFallbackFrames);

    public static void VideoSourceOffsetSeekFrame() => Interlocked.Increment(ref _videoSourceOffsetSeekFrames);

    public static void MaterialTextureCacheHit() => Interlocked.Increment(ref _materialTextureHits);

    public static void MaterialTextureCacheMiss() => Interlocked.Increment(ref _materialTextureMisses);

    public static void MaterialTextureFallback() => Interlocked.Increment(ref _materialTextureFallbacks);

    /// <summary>
    /// Evictions may arrive in batches. The default is one, and negative batches add nothing.
    /// </summary>
    public static void MaterialTextureEvicted(int count = 1) => Interlocked.Add(ref _materialTextureEvictions, Math.Max(0, count));

    /// <summary>
    /// Live depth is overwritten with the latest value rather than accumulated.
    /// </summary>
    public static void UpdateMaterialTextureCacheDepth(int live) => Volatile.Write(ref _liveMaterialTextures, Math.Max(0, live));

    /// <summary>
    /// The support-map cache mirrors the material cache and adds a store count. A store is counted
    /// on its own, not as part of a miss.
    /// </summary>
    public static void SupportMapTextureCacheHit() => Interlocked.Increment(ref _supportMapHits);

    public static void SupportMapTextureCacheMiss() => Interlocked.Increment(ref _supportMapMisses);

    public static void SupportMapTextureCacheStore() => Interlocked.Increment(ref _supportMapStores);

    /// <summary>
    /// Same batch rule as MaterialTextureEvicted: a count of 3 adds 3, a count of -2 adds 0, and no
    /// argument adds 1.
    /// </summary>
    public static void SupportMapTextureCacheEvicted(int count = 1) => Interlocked.Add(ref _supportMapEvictions, Math.Max(0, count));

    /// <summary>
    /// A gauge like the material depth. Writing 7 and then 5 leaves 5, not 12.
    /// </summary>
    public static void UpdateSupportMapTextureCacheDepth(int live) => Volatile.Write(ref _liveSupportMapTextures, Math.Max(0, live));

    public static void MotionAnchorFieldGenerated(int anchors, bool usedTemporalHistory, double confidence)
    {
        // Counts one field, the subset built with temporal history, its anchors and its clamped
        // confidence. Snapshot divides the confidence sum by the field count to get
        // MotionAnchorAverageConfidence.
        Interlocked.Increment(ref _motionAnchorFieldsGenerated);
        if (usedTemporalHistory)
        {
            Interlocked.Increment(ref _motionAnchorFieldsWithTemporal);
        }

        Interlocked.Add(ref _motionAnchorAnchorsGenerated, Math.Max(0, anchors));
        // Same thousandths scheme as the V2 tracking quality. A confidence of 0.25 adds 250, and
        // anything outside 0..1 is clamped first.
        Interlocked.Add(ref _motionAnchorConfidenceMilliSum, (int)Math.Round(Math.Clamp(confidence, 0, 1) * 1000.0));
    }

    public static void MotionAnchorParamsApplied() => Interlocked.Increment(ref _motionAnchorParamsApplied);

    public static void ProFxGraphBuilt(int stageCount)
    {
        Interlocked.Increment(ref _proFxGraphsBuilt);
        // Stage totals come from the declared count on each build.
        Interlocked.Add(ref _proFxGraphStagesBuilt, Math.Max(0, stageCount));
    }

    public static void ProFxGraphStageBuilt()
    {
    }

    public static void ProFxGraphSkipped() => Interlocked.Increment(ref _proFxGraphSkipped);

    public static void SurfaceChainStarted(int plannedPassCount)
    {
        Interlocked.Increment(ref _surfaceChainsStarted);
        // Planned passes are summed when a chain starts. Executed passes are counted one by one
        // through SurfacePass, so the summary can show executed/planned.
        Interlocked.Add(ref _surfaceChainPlannedPasses, Math.Max(0, plannedPassCount));
    }

    public static void SurfaceChainReadback() => Interlocked.Increment(ref _surfaceChainReadbacks);

    public static void StaticImageSourceRun(int frameCount)
    {
        // Negative frame counts count as 0, so the frame and avoided-upload totals never go down.
        int safeFrames = Math.Max(0, frameCount);
        Interlocked.Increment(ref _staticImageSourceRuns);
        Interlocked.Add(ref _staticImageSourceFrames, safeFrames);
        // Every frame after the first reuses the one upload. For example, 30 frames add 29 avoided
        // uploads, and 0 or 1 frames add none.
        Interlocked.Add(ref _staticImageSourceAvoidedUploads, Math.Max(0, safeFrames - 1));
    }

    /// <summary>
    /// Updates only render-target and staging depths. The surface and constant-buffer depths are
    /// read back and written unchanged.
    /// </summary>
    public static void UpdatePoolDepths(int renderTargets, int stagingTextures)
    {
        // Forwards to the four-argument overload, so all the clamping happens in one place.
        UpdatePoolDepths(
            renderTargets,
            stagingTextures,
            Volatile.Read(ref _pooledSurfaces),
            Volatile.Read(ref _pooledConstantBuffers));
    }

    /// <summary>
    /// All four pool depths are gauges clamped at 0, each written with a volatile store.
    /// </summary>
    public static void UpdatePoolDepths(int renderTargets, int stagingTextures, int surfaces, int constantBuffers)
    {
        // These are four separate volatile writes, not one atomic update. A snapshot taken during
        // the call can see some depths from this call and others from the previous one.
        Volatile.Write(ref _pooledRt, Math.Max(0, renderTargets));
        Volatile.Write(ref _pooledStaging, Math.Max(0, stagingTextures));
        Volatile.Write(ref _pooledSurfaces, Math.Max(0, surfaces));
        Volatile.Write(ref _pooledConstantBuffers, Math.Max(0, constantBuffers));
    }

    /// <summary>
    /// Values are read one at a time without Sync. Under concurrent recording, a snapshot can mix
    /// moments slightly, for example a hit count newer than its miss count.
    /// </summary>
    public static GpuResourceRuntimeSnapshot Snapshot(Guid? jobId = null)
    {
        // JobId falls back to the id from the last Reset, but StartedUtc always comes from the
        // last Reset, even when a different id is passed in. The MotionAnchor average at the end
        // of the initializer uses the thousandths scheme: a sum of 750 over 3 fields gives 0.25,
        // and no fields gives 0.
        GpuResourceRuntimeSnapshot snapshot = new()
        {
            JobId = jobId ?? _jobId,
            StartedUtc = _startedUtc,
            CapturedUtc = DateTime.UtcNow,
            PixelShaderCacheHits = Volatile.Read(ref _pixelShaderHits),
            PixelShaderCacheMisses = Volatile.Read(ref _pixelShaderMisses),
            SamplerCacheHits = Volatile.Read(ref _samplerHits),
            SamplerCacheMisses = Volatile.Read(ref _samplerMisses),
            RenderTargetPoolHits = Volatile.Read(ref _rtHits),
            RenderTargetPoolMisses = Volatile.Read(ref _rtMisses),
            RenderTargetsReturned = Volatile.Read(ref _rtReturned),
            StagingPoolHits = Volatile.Read(ref _stagingHits),
            StagingPoolMisses = Volatile.Read(ref _stagingMisses),
            StagingTexturesReturned = Volatile.Read(ref _stagingReturned),
            SingleInputPasses = Volatile.Read(ref _singlePasses),
            DualInputPasses = Volatile.Read(ref _dualPasses),
            SurfaceChainsStarted = Volatile.Read(ref _surfaceChainsStarted),
            SurfaceChainPasses = Volatile.Read(ref _surfaceChainPasses),
            SurfaceChainReadbacks = Volatile.Read(ref _surfaceChainReadbacks),
            SurfaceChainPlannedPasses = Volatile.Read(ref _surfaceChainPlannedPasses),
            StaticImageSourceRuns = Volatile.Read(ref _staticImageSourceRuns),
            StaticImageSourceFrames = Volatile.Read(ref _staticImageSourceFrames),
            StaticImageSourceAvoidedUploads = Volatile.Read(ref _staticImageSourceAvoidedUploads),
            EffectQualityContractsApplied = Volatile.Read(ref _effectQualityContractsApplied),
            EffectQualityParamsClamped = Volatile.Read(ref _effectQualityParamsClamped),
            EffectQualityBlendGuardsApplied = Volatile.Read(ref _effectQualityBlendGuardsApplied),
            EffectLookLinearBlends = Volatile.Read(ref _effectLookLinearBlends),
            EffectLookDitheredFrames = Volatile.Read(ref _effectLookDitheredFrames),
            EffectLookTemporalSmoothingFrames = Volatile.Read(ref _effectLookTemporalSmoothingFrames),
            GpuOverlayCompositeFrames = Volatile.Read(ref _gpuOverlayCompositeFrames),
            GpuOverlayRasterizedFrames = Volatile.Read(ref _gpuOverlayRasterizedFrames),
            GpuOverlayFallbackFrames = Volatile.Read(ref _gpuOverlayFallbackFrames),
            VideoSourceOffsetSeekFrames = Volatile.Read(ref _videoSourceOffsetSeekFrames),
            Readbacks = Volatile.Read(ref _readbacks),
            ConstantBuffersCreated = Volatile.Read(ref _constantBuffers),
            ConstantBufferPoolHits = Volatile.Read(ref _constantBufferPoolHits),
            ConstantBufferPoolMisses = Volatile.Read(ref _constantBufferPoolMisses),
            ConstantBuffersReturned = Volatile.Read(ref _constantBuffersReturned),
            SurfaceBatchRuns = Volatile.Read(ref _surfaceBatchRuns),
            SurfaceBatchPasses = Volatile.Read(ref _surfaceBatchPasses),
            SurfaceBatchFlushesSuppressed = Volatile.Read(ref _surfaceBatchFlushesSuppressed),
            SurfaceBundlePoolHits = Volatile.Read(ref _surfaceBundlePoolHits),
            SurfaceBundlePoolMisses = Volatile.Read(ref _surfaceBundlePoolMisses),
            SurfaceBundlesReturned = Volatile.Read(ref _surfaceBundlesReturned),
            LivePooledRenderTargets = Volatile.Read(ref _pooledRt),
            LivePooledStagingTextures = Volatile.Read(ref _pooledStaging),
            LivePooledRenderTargetSurfaces = Volatile.Read(ref _pooledSurfaces),
            LivePooledConstantBuffers = Volatile.Read(ref _pooledConstantBuffers),
            MaterialTextureCacheHits = Volatile.Read(ref _materialTextureHits),
            MaterialTextureCacheMisses = Volatile.Read(ref _materialTextureMisses),
            MaterialTextureFallbacks = Volatile.Read(ref _materialTextureFallbacks),
            MaterialTextureEvictions = Volatile.Read(ref _materialTextureEvictions),
            LiveMaterialTextures = Volatile.Read(ref _liveMaterialTextures),
            SupportMapTextureCacheHits = Volatile.Read(ref _supportMapHits),
            SupportMapTextureCacheMisses = Volatile.Read(ref _supportMapMisses),
            SupportMapTextureCacheStores = Volatile.Read(ref _supportMapStores),
            SupportMapTextureCacheEvictions = Volatile.Read(ref _supportMapEvictions),
            LiveSupportMapTextures = Volatile.Read(ref _liveSupportMapTextures),
            MotionAnchorFieldsGenerated = Volatile.Read(ref _motionAnchorFieldsGenerated),
            MotionAnchorFieldsWithTemporal = Volatile.Read(ref _motionAnchorFieldsWithTemporal),
            MotionAnchorAnchorsGenerated = Volatile.Read(ref _motionAnchorAnchorsGenerated),
            MotionAnchorParamsApplied = Volatile.Read(ref _motionAnchorParamsApplied),
            ProFxGraphsBuilt = Volatile.Read(ref _proFxGraphsBuilt),
            ProFxGraphStagesBuilt = Volatile.Read(ref _proFxGraphStagesBuilt),
            ProFxGraphSkipped = Volatile.Read(ref _proFxGraphSkipped),
            GpuFramePacketsCreated = Volatile.Read(ref _gpuFramePacketsCreated),
            GpuFramePacketsWithResidentSurface = Volatile.Read(ref _gpuFramePacketsWithResidentSurface),
            GpuFramePacketsWithCpuBoundary = Volatile.Read(ref _gpuFramePacketsWithCpuBoundary),
            GpuFramePacketsCpuOnly = Volatile.Read(ref _gpuFramePacketsCpuOnly),
            GpuFramePacketsEncoderBoundary = Volatile.Read(ref _gpuFramePacketsEncoderBoundary),
            GpuFramePacketsGpuCpuMismatch = Volatile.Read(ref _gpuFramePacketsGpuCpuMismatch),
            GpuFramePacketsCpuBoundaryUpdated = Volatile.Read(ref _gpuFramePacketsCpuBoundaryUpdated),
            MotionAnchorAverageConfidence = Volatile.Read(ref _motionAnchorFieldsGenerated) <= 0
                ? 0
                : Volatile.Read(ref _motionAnchorConfidenceMilliSum) / 1000.0 / Math.Max(1, Volatile.Read(ref _motionAnchorFieldsGenerated))
        };

        // The group fillers run after the initializer and before the summary. The summary reads
        // their results, so they must come first.
        FillCategoryABEncoderInputSnapshot(snapshot);
        // These fillers write into separate fields, so their order among themselves does not
        // change any value. They only have to finish before Summary is built.
        FillCategoryCVideoDecodeSnapshot(snapshot);
        FillCategoryFTemporalHistorySnapshot(snapshot);
        FillCategoryEMotionTrackingSnapshot(snapshot);
        FillCategoryGImageMotionSnapshot(snapshot);
        FillNativeEEncoderBoundarySnapshot(snapshot);
        FillCategoryHIJFinalAuditSnapshot(snapshot);
        FillNativeGpuResidencyTruthSnapshot(snapshot);

        // One line for logs. Several snapshot fields, such as byte totals and required-contract
        // counts, are not part of it.
        snapshot.Summary =
            $"Shaders hit/miss {snapshot.PixelShaderCacheHits}/{snapshot.PixelShaderCacheMisses}; " +
            $"RT pool hit/miss {snapshot.RenderTargetPoolHits}/{snapshot.RenderTargetPoolMisses}; Staging hit/miss {snapshot.StagingPoolHits}/{snapshot.StagingPoolMisses}; " +
            $"Single/Dual passes {snapshot.SingleInputPasses}/{snapshot.DualInputPasses}; Static image batches {snapshot.StaticImageSourceRuns}/{snapshot.StaticImageSourceFrames} frames; " +
            $"Quality contracts/clamped/guards {snapshot.EffectQualityContractsApplied}/{snapshot.EffectQualityParamsClamped}/{snapshot.EffectQualityBlendGuardsApplied}; Look linear/dither/smooth {snapshot.EffectLookLinearBlends}/{snapshot.EffectLookDitheredFrames}/{snapshot.EffectLookTemporalSmoothingFrames}; " +
            $"Overlay GPU/raster/fallback {snapshot.GpuOverlayCompositeFrames}/{snapshot.GpuOverlayRasterizedFrames}/{snapshot.GpuOverlayFallbackFrames}; Video source offset frames {snapshot.VideoSourceOffsetSeekFrames}; " +
            $"Surface chains {snapshot.SurfaceChainsStarted} with {snapshot.SurfaceChainPasses}/{snapshot.SurfaceChainPlannedPasses} passes; Readbacks {snapshot.Readbacks} + surface-chain {snapshot.SurfaceChainReadbacks}; " +
            $"Surface batches {snapshot.SurfaceBatchRuns}/{snapshot.SurfaceBatchPasses}, flushes suppressed {snapshot.SurfaceBatchFlushesSuppressed}; Surface bundles hit/miss/return/live {snapshot.SurfaceBundlePoolHits}/{snapshot.SurfaceBundlePoolMisses}/{snapshot.SurfaceBundlesReturned}/{snapshot.LivePooledRenderTargetSurfaces}; " +
            $"CB pool hit/miss/return/live {snapshot.ConstantBufferPoolHits}/{snapshot.ConstantBufferPoolMisses}/{snapshot.ConstantBuffersReturned}/{snapshot.LivePooledConstantBuffers}; Material cache hit/miss/fallback/live {snapshot.MaterialTextureCacheHits}/{snapshot.MaterialTextureCacheMisses}/{snapshot.MaterialTextureFallbacks}/{snapshot.LiveMaterialTextures}; " +
            $"Support map hit/miss/store/evict/live {snapshot.SupportMapTextureCacheHits}/{snapshot.SupportMapTextureCacheMisses}/{snapshot.SupportMapTextureCacheStores}/{snapshot.SupportMapTextureCacheEvictions}/{snapshot.LiveSupportMapTextures}; " +
            $"Motion anchors fields/temporal/anchors/applied/avg {snapshot.MotionAnchorFieldsGenerated}/{snapshot.MotionAnchorFieldsWithTemporal}/{snapshot.MotionAnchorAnchorsGenerated}/{snapshot.MotionAnchorParamsApplied}/{snapshot.MotionAnchorAverageConfidence:F3}; " +
            $"MotionAnchorV2 fields/tracked/predicted/roles/params/quality {snapshot.MotionAnchorV2Fields}/{snapshot.MotionAnchorV2TrackedAnchors}/{snapshot.MotionAnchorV2PredictedAnchors}/{snapshot.MotionAnchorV2RoleAnchors}/{snapshot.MotionAnchorV2ParamsApplied}/{snapshot.MotionAnchorV2AverageTrackingQuality:F3}; " +
            $"ProFX graphs/stages/skipped {snapshot.ProFxGraphsBuilt}/{snapshot.ProFxGraphStagesBuilt}/{snapshot.ProFxGraphSkipped}; GPU frame packets created/resident/cpu-only/boundary/mismatch {snapshot.GpuFramePacketsCreated}/{snapshot.GpuFramePacketsWithResidentSurface}/{snapshot.GpuFramePacketsCpuOnly}/{snapshot.GpuFramePacketsEncoderBoundary}/{snapshot.GpuFramePacketsGpuCpuMismatch}; " +
            $"GPU NV12 producer resident/upload/attached/used/skipped/failed {snapshot.GpuPackedNv12ProducedFromResidentSurface}/{snapshot.GpuPackedNv12ProducedFromCpuBoundaryUpload}/{snapshot.GpuPackedNv12PreferredFramesAttached}/{snapshot.GpuPackedNv12PreferredFramesUsed}/{snapshot.GpuPackedNv12ProducerSkipped}/{snapshot.GpuPackedNv12ProducerFailed}; Encoder surfaces attached/used/readbackAvoided/invalidated {snapshot.GpuPreferredEncoderSurfaceFramesAttached}/{snapshot.GpuPreferredEncoderSurfaceFramesUsed}/{snapshot.GpuPreferredEncoderSurfaceReadbackAvoided}/{snapshot.GpuPreferredEncoderSurfaceFramesInvalidated}; Encoder pipe directNV12/cpuNV12/directRGBA {snapshot.EncoderPipeDirectNv12Frames}/{snapshot.EncoderPipeCpuConvertedNv12Frames}/{snapshot.EncoderPipeDirectRgbaFrames}; " +
            $"Video decode plans hw/cpu/retry {snapshot.VideoDecodeHardwarePlans}/{snapshot.VideoDecodeCpuPlans}/{snapshot.VideoDecodeFallbackRetries}, segmented producers/segments/packets {snapshot.VideoInputSegmentProducerRuns}/{snapshot.VideoInputDecodeSegments}/{snapshot.VideoInputPacketsProduced}, segment hw/cpu {snapshot.VideoInputHardwareDecodeSegments}/{snapshot.VideoInputCpuDecodeSegments}, rawRGBA stdout/temp frames {snapshot.VideoDecodeRawRgbaStdoutFrames}/{snapshot.VideoDecodeRawRgbaTempFrames}, hwToCpu/cpu frames {snapshot.VideoDecodeHardwareToCpuRgbaFrames}/{snapshot.VideoDecodeCpuRgbaFrames}, rawRGBA MiB {snapshot.VideoDecodeRawRgbaBytes / 1024.0 / 1024.0:F1}; " +
            $"Native-E encoder eval/ready/nv12/bridge/frames {snapshot.NativeEncoderBoundaryContractsEvaluated}/{snapshot.NativeEncoderBoundaryContractsReady}/{snapshot.NativeEncoderBoundaryNv12SurfacesReady}/{snapshot.NativeEncoderBoundaryFfmpegBridgeRequired}/{snapshot.NativeEncoderBoundaryFramesPlanned}; Native residency truth decodeSurface/cpuUpload/stdout/surfaceEncode/memoryEncode/readback {snapshot.NativeTrueSurfaceDecodeFrames}/{snapshot.NativeCpuUploadBridgeFrames}/{snapshot.NativeFfmpegStdoutBridgeFrames}/{snapshot.NativeSurfaceEncodeSamples}/{snapshot.NativeMemoryEncodeSamples}/{snapshot.NativeEncodeReadbackFrames}; " +
            $"Scheduler holds {snapshot.SchedulerInteractiveHoldsStarted}/{snapshot.SchedulerInteractiveHoldsEnded}, waits GPU/CPU/TTS {snapshot.SchedulerGpuSlotWaitLoops}/{snapshot.SchedulerCpuSlotWaitLoops}/{snapshot.SchedulerTtsSlotWaitLoops}; Production audit reports/warn/fail/score {snapshot.ProductionAuditReports}/{snapshot.ProductionAuditWarnings}/{snapshot.ProductionAuditFailures}/{snapshot.ProductionAuditAverageScore:F1}.";
        // Returns a new snapshot object on each call. Taking a snapshot does not clear anything,
        // so the counters keep running until the next Reset.
        return snapshot;
    }

    public static void GpuFramePacketCreated(bool hasGpu, bool hasCpu, bool gpuCpuMismatch)
    {
        Interlocked.Increment(ref _gpuFramePacketsCreated);
        // These flags are independent. One packet can raise several of the counters below.
        if (hasGpu)
        {
            Interlocked.Increment(ref _gpuFramePacketsWithResidentSurface);
        }

        if (hasCpu)
        {
            Interlocked.Increment(ref _gpuFramePacketsWithCpuBoundary);
        }

        // CPU-only means a CPU copy without a GPU surface. A packet with both is counted as
        // resident and as CPU-boundary, but not here.
        if (!hasGpu && hasCpu)
        {
            Interlocked.Increment(ref _gpuFramePacketsCpuOnly);
        }

        if (gpuCpuMismatch)
        {
            Interlocked.Increment(ref _gpuFramePacketsGpuCpuMismatch);
        }
    }

    public static void GpuFramePacketReachedCpuBoundary(bool hadGpu, string reason)
    {
        // Every call adds one to the encoder-boundary field, which the summary labels "boundary".
        Interlocked.Increment(ref _gpuFramePacketsEncoderBoundary);
    }

    public static void GpuFramePacketCpuBoundaryUpdated(bool gpuCpuMismatch)
    {
        Interlocked.Increment(ref _gpuFramePacketsCpuBoundaryUpdated);
        // Mismatches are counted both at creation and on each CPU-boundary update. The total is a
        // count of events, not of distinct packets.
        if (gpuCpuMismatch)
        {
            Interlocked.Increment(ref _gpuFramePacketsGpuCpuMismatch);
        }
    }

    /// <summary>
    /// Called only from Reset, inside Sync. It clears the native encoder boundary contract
    /// counters, including the long byte estimate.
    /// </summary>
    private static void ResetNativeEEncoderBoundaryCounters()
    {
        _nativeEncoderBoundaryContractsEvaluated = 0;
        _nativeEncoderBoundaryContractsRequired = 0;
        _nativeEncoderBoundaryContractsReady = 0;
        _nativeEncoderBoundaryNv12SurfacesReady = 0;
        _nativeEncoderBoundaryFfmpegBridgeRequired = 0;
        _nativeEncoderBoundaryFramesPlanned = 0;
        _nativeEncoderBoundaryEstimatedPipeBytes = 0;
    }

    public static void NativeEncoderBoundaryContractEvaluated(
        bool required,
        bool ready,
        bool nv12SurfaceReady,
        bool ffmpegBridgeRequired,
        int plannedFrames,
        long estimatedBytesPerFrame)
    {
        // Each boolean is counted on its own. Ready, NV12-surface-ready and bridge-required can
        // all rise from one evaluation.
        Interlocked.Increment(ref _nativeEncoderBoundaryContractsEvaluated);
        if (required)
        {
            Interlocked.Increment(ref _nativeEncoderBoundaryContractsRequired);
        }

        if (ready)
        {
            Interlocked.Increment(ref _nativeEncoderBoundaryContractsReady);
        }

        if (nv12SurfaceReady)
        {
            Interlocked.Increment(ref _nativeEncoderBoundaryNv12SurfacesReady);
        }

        if (ffmpegBridgeRequired)
        {
            Interlocked.Increment(ref _nativeEncoderBoundaryFfmpegBridgeRequired);
        }

        // Planned frames are added even when no byte estimate is given. Negative values add
        // nothing.
        Interlocked.Add(ref _nativeEncoderBoundaryFramesPlanned, Math.Max(0, plannedFrames));
        // Pipe bytes are only estimated when both inputs are positive. For example, 3,110,400
        // bytes per frame times 300 frames adds 933,120,000. The long field holds sums far beyond
        // int.
        if (plannedFrames > 0 && estimatedBytesPerFrame > 0)
        {
            Interlocked.Add(ref _nativeEncoderBoundaryEstimatedPipeBytes, estimatedBytesPerFrame * Math.Max(1, plannedFrames));
        }
    }

    /// <summary>
    /// Copies all seven encoder boundary fields. The summary prints five of them and leaves out the
    /// required count and the byte estimate.
    /// </summary>
    private static void FillNativeEEncoderBoundarySnapshot(GpuResourceRuntimeSnapshot snapshot)
    {
        snapshot.NativeEncoderBoundaryContractsEvaluated = Volatile.Read(ref _nativeEncoderBoundaryContractsEvaluated);
        snapshot.NativeEncoderBoundaryContractsRequired = Volatile.Read(ref _nativeEncoderBoundaryContractsRequired);
        snapshot.NativeEncoderBoundaryContractsReady = Volatile.Read(ref _nativeEncoderBoundaryContractsReady);
        snapshot.NativeEncoderBoundaryNv12SurfacesReady = Volatile.Read(ref _nativeEncoderBoundaryNv12SurfacesReady);
        snapshot.NativeEncoderBoundaryFfmpegBridgeRequired = Volatile.Read(ref _nativeEncoderBoundaryFfmpegBridgeRequired);
        snapshot.NativeEncoderBoundaryFramesPlanned = Volatile.Read(ref _nativeEncoderBoundaryFramesPlanned);
        snapshot.NativeEncoderBoundaryEstimatedPipeBytes = Volatile.Read(ref _nativeEncoderBoundaryEstimatedPipeBytes);
    }

    /// <summary>
    /// Called only from Reset, inside Sync, and the last helper in its sequence.
    /// </summary>
    private static void ResetNativeGpuResidencyTruthCounters()
    {
        _nativeTrueSurfaceDecodeFrames = 0;
        _nativeCpuUploadBridgeFrames = 0;
        _nativeFfmpegStdoutBridgeFrames = 0;
        _nativeSurfaceEncodeSamples = 0;
        _nativeMemoryEncodeSamples = 0;
        _nativeEncodeReadbackFrames = 0;
    }

    /// <summary>
    /// Each residency recorder is a single increment with no arguments. The six counts are
    /// independent, so no one of them bounds another.
    /// </summary>
    public static void NativeTrueSurfaceDecodeFrame()
    {
        Interlocked.Increment(ref _nativeTrueSurfaceDecodeFrames);
    }

    public static void NativeCpuUploadBridgeFrame()
    {
        Interlocked.Increment(ref _nativeCpuUploadBridgeFrames);
    }

    public static void NativeFfmpegStdoutBridgeFrame()
    {
        Interlocked.Increment(ref _nativeFfmpegStdoutBridgeFrames);
    }

    public static void NativeSurfaceEncodeSample()
    {
        Interlocked.Increment(ref _nativeSurfaceEncodeSamples);
    }

    public static void NativeMemoryEncodeSample()
    {
        Interlocked.Increment(ref _nativeMemoryEncodeSamples);
    }

    public static void NativeEncodeReadbackFrame()
    {
        Interlocked.Increment(ref _nativeEncodeReadbackFrames);
    }

    /// <summary>
    /// The last filler that Snapshot runs before it builds the summary. The summary prints all six
    /// of the fields it copies.
    /// </summary>
    private static void FillNativeGpuResidencyTruthSnapshot(GpuResourceRuntimeSnapshot snapshot)
    {
        snapshot.NativeTrueSurfaceDecodeFrames = Volatile.Read(ref _nativeTrueSurfaceDecodeFrames);
        snapshot.NativeCpuUploadBridgeFrames = Volatile.Read(ref _nativeCpuUploadBridgeFrames);
        snapshot.NativeFfmpegStdoutBridgeFrames = Volatile.Read(ref _nativeFfmpegStdoutBridgeFrames);
        snapshot.NativeSurfaceEncodeSamples = Volatile.Read(ref _nativeSurfaceEncodeSamples);
        snapshot.NativeMemoryEncodeSamples = Volatile.Read(ref _nativeMemoryEncodeSamples);
        snapshot.NativeEncodeReadbackFrames = Volatile.Read(ref _nativeEncodeReadbackFrames);
    }
}

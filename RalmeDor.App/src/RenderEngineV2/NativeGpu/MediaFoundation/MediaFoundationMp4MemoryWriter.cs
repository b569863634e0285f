/*
 * Encodes a stream of GPU frame packets into an MP4 file through a Media Foundation sink writer,
 * sending every frame as a CPU memory sample. EncodeAsync reads the first packet to pick NV12 or
 * BGRA input for the whole run, starts the writer, and then sends each packet through
 * ResolveFrameForWriter and WriteMemorySample. Frames come from a ready NV12 encoder frame, an
 * RGBA or BGRA CPU frame, or a readback of a native surface, converted on the CPU when needed.
 * MediaFoundationEncodeStats counts how each frame was obtained. FinishWriter finalizes the file
 * and Dispose releases the writer and readback bridge.
 */
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.App.Effects.Gpu.D3D11;
using System.IO;
using Serilog;

namespace RalmeDor.App.RenderEngineV2.NativeGpu.MediaFoundation;

/// <summary>
/// Per-encode counters filled by the writer below; all fields start at zero except WriterMode.
/// </summary>
internal sealed class MediaFoundationEncodeStats
{
    public int FramesWritten { get; set; }
    public int SurfacePacketFrames { get; set; }
    public int SurfaceSampleFrames { get; set; }
    public int MemorySampleFrames { get; set; }
    public int ReadbackFrames { get; set; }
    public int Nv12PreferredFrames { get; set; }
    public int PreferredEncoderSurfaceFrames { get; set; }
    public int PreferredEncoderSurfaceReadbackAvoidedFrames { get; set; }
    public int CpuConvertedNv12Frames { get; set; }
    public int BgraMemorySampleFrames { get; set; }
    public int RejectedGpuCpuMismatchFrames { get; set; }
    public int MissingSurfaceFrames { get; set; }
    public string WriterMode { get; set; } = "Memory";
    public string SurfaceFallbackReason { get; set; } = string.Empty;
    /// <summary>
    /// For stats from EncodeAsync in this file this is always true, because WriterMode is "Memory"
    /// and every written frame increments MemorySampleFrames.
    /// </summary>
    public bool UsedMemoryFallback => MemorySampleFrames > 0 || ReadbackFrames > 0 || string.Equals(WriterMode, "Memory", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Needs at least one frame, every frame counted as a surface sample, and no memory, readback
    /// or mismatch frames. The writer in this file never increments SurfaceSampleFrames, so its
    /// stats give false here.
    /// </summary>
    public bool IsPureSurfaceEncode => FramesWritten > 0 && SurfaceSampleFrames == FramesWritten && MemorySampleFrames == 0 && ReadbackFrames == 0 && RejectedGpuCpuMismatchFrames == 0;
}

/// <summary>
/// Memory-sample encoder path.
/// Produces valid MP4 bytes through Media Foundation without ffmpeg rawvideo stdin.
/// Uses explicit COM bridge methods and sample buffer conversion.
/// </summary>
internal sealed class MediaFoundationMp4MemoryWriter : IDisposable
{
    private static readonly ILogger Log = global::Serilog.Log.ForContext<MediaFoundationMp4MemoryWriter>();
    private readonly string _outputPath;
    private readonly int _width;
    private readonly int _height;
    private readonly double _fps;
    private readonly int _bitrate;
    /// <summary>
    /// Null until BeginWriter runs; set back to null only during the NV12 fallback.
    /// </summary>
    private object? _sinkWriter;
    /// <summary>
    /// Stream index returned by AddStream; every sample is written to this stream.
    /// </summary>
    private int _streamIndex;
    /// <summary>
    /// Created on the first packet that needs a surface readback, then reused for the rest of the
    /// run.
    /// </summary>
    private D3D11NativeGpuSurfaceReadbackBridge? _readbackBridge;
    /// <summary>
    /// Fixed once the first packet is seen and used for every later frame.
    /// </summary>
    private WriterInputMode _inputMode = WriterInputMode.Bgra32;

    /// <summary>
    /// An fps of zero or less becomes 30. A bitrate of zero or less is taken from the quality
    /// profile, which receives the fps argument as passed and not the defaulted value.
    /// </summary>
    public MediaFoundationMp4MemoryWriter(string outputPath, int width, int height, double fps, int bitrate = 0)
    {
        _outputPath = outputPath ?? throw new ArgumentNullException(nameof(outputPath));
        _width = width;
        _height = height;
        _fps = fps > 0 ? fps : 30.0;
        _bitrate = bitrate > 0 ? bitrate : NativeGpuEncoderQualityProfile.ResolveBitrateBitsPerSecond(width, height, fps);
    }

    /// <summary>
    /// The encode throws at once if Media Foundation is unavailable. If it throws mid-stream
    /// FinishWriter is not reached, but Dispose still releases the writer.
    /// </summary>
    public async Task<MediaFoundationEncodeStats> EncodeAsync(IAsyncEnumerable<GpuFramePacket> packets, CancellationToken ct)
    {
        if (!D3D11NativeGpuMediaFoundationServices.IsAvailable(out string reason))
        {
            throw new InvalidOperationException(reason);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_outputPath) ?? ".");
        var stats = new MediaFoundationEncodeStats { WriterMode = "Memory" };
        int frameIndex = 0;

        await using var e = packets.GetAsyncEnumerator(ct);
        // An empty stream still starts and finalizes a BGRA writer, so the output holds zero
        // frames, and the returned stats are all zero.
        if (!await e.MoveNextAsync().ConfigureAwait(false))
        {
            BeginWriter(WriterInputMode.Bgra32);
            FinishWriter();
            Log.Warning("[NATIVE_GPU_MF_MP4_MEMORY_WRITER_EMPTY] Output={Output} Reason=No packets reached MediaFoundation writer.", _outputPath);
            return stats;
        }

        using (var first = e.Current)
        {
            // The first packet decides the input mode: NV12 only if its preferred encoder frame is
            // NV12 with data.
            _inputMode = PreferNv12(first) ? WriterInputMode.Nv12 : WriterInputMode.Bgra32;
            try
            {
                BeginWriter(_inputMode);
            }
            catch (Exception ex) when (_inputMode == WriterInputMode.Nv12)
            {
                Log.Warning(ex,
                    "[NATIVE_GPU_MF_MP4_NV12_INPUT_FALLBACK] Output={Output} Reason=MediaFoundation rejected NV12 input type; falling back to BGRA memory samples without FFmpeg rawvideo pipe.",
                    _outputPath);
                TryDispose(_sinkWriter);
                _sinkWriter = null;
                _inputMode = WriterInputMode.Bgra32;
                BeginWriter(_inputMode);
            }

            WriteFrame(first, frameIndex++, stats);
        }

        while (await e.MoveNextAsync().ConfigureAwait(false))
        {
            // Checked between packets, so cancellation takes effect at the next packet boundary.
            ct.ThrowIfCancellationRequested();
            // Each packet is disposed right after its frame is written.
            using var packet = e.Current;
            WriteFrame(packet, frameIndex++, stats);
        }

        FinishWriter();
        Log.Information(
            "[NATIVE_GPU_MF_MP4_MEMORY_WRITER_DONE] Output={Output} Frames={Frames} SurfacePackets={SurfacePackets} Readbacks={Readbacks} InputMode={InputMode} Nv12Preferred={Nv12Preferred} CpuConvertedNv12={CpuConvertedNv12} BgraSamples={BgraSamples} Bitrate={Bitrate}",
            _outputPath,
            stats.FramesWritten,
            stats.SurfacePacketFrames,
            stats.ReadbackFrames,
            _inputMode,
            stats.Nv12PreferredFrames,
            stats.CpuConvertedNv12Frames,
            stats.BgraMemorySampleFrames,
            _bitrate);
        return stats;
    }

    /// <summary>
    /// Every frame is counted as both written and a memory sample. The other counters record where
    /// the bytes came from, and a frame can add to more than one of them.
    /// </summary>
    private void WriteFrame(GpuFramePacket packet, int frameIndex, MediaFoundationEncodeStats stats)
    {
        var encodeFrame = ResolveFrameForWriter(packet, stats);
        WriteMemorySample(encodeFrame.Data, frameIndex);
        stats.FramesWritten++;
        stats.MemorySampleFrames++;
        GpuResourceRuntimeCounters.NativeMemoryEncodeSample();

        if (packet.HasGpuFrame)
        {
            stats.SurfacePacketFrames++;
        }

        if (encodeFrame.FromPreferredNv12)
        {
            stats.Nv12PreferredFrames++;
        }

        if (encodeFrame.CpuConvertedNv12)
        {
            stats.CpuConvertedNv12Frames++;
        }

        if (string.Equals(GpuFrameFormatPolicy.Normalize(encodeFrame.PixelFormat), "bgra", StringComparison.OrdinalIgnoreCase))
        {
            stats.BgraMemorySampleFrames++;
        }
    }

    /// <summary>
    /// Returns false for a null packet, a missing preferred frame, a format other than nv12, or
    /// null or empty data.
    /// </summary>
    private static bool PreferNv12(GpuFramePacket packet)
    {
        var frame = packet?.PreferredEncoderInputFrame;
        return frame != null
               && string.Equals(GpuFrameFormatPolicy.Normalize(frame.PixelFormat), "nv12", StringComparison.OrdinalIgnoreCase)
               && frame.Data != null
               && frame.Data.Length > 0;
    }

    /// <summary>
    /// The order follows what the sink writer requires: create the writer, add the H.264 output
    /// stream, set the input type on that stream, and only then call BeginWriting. The bitrate is
    /// set best-effort, so a failure there does not stop the writer.
    /// </summary>
    private void BeginWriter(WriterInputMode inputMode)
    {
        _sinkWriter = CreateSinkWriter(_outputPath);

        Guid videoSubtype = MediaFoundationAttributeWriter.GetGuidValue("VideoFormatGuids", "H264");
        var outputType = CreateVideoType(videoSubtype);
        TrySetInt32(outputType, "AvgBitrate", _bitrate);
        _streamIndex = AddStream(_sinkWriter, outputType);

        // Several GUID names are tried because the lookup is by name and only one spelling may
        // exist.
        Guid inputSubtype = inputMode == WriterInputMode.Nv12
            ? ResolveVideoFormatGuid("NV12", "Nv12", "Yuv420")
            : ResolveVideoFormatGuid("Rgb32", "RGB32");
        var inputType = CreateVideoType(inputSubtype);
        SetInputType(_sinkWriter, _streamIndex, inputType);

        Invoke(_sinkWriter, "BeginWriting");
        Log.Information(
            "[NATIVE_GPU_MF_MP4_MEMORY_WRITER_BEGIN] Output={Output} Size={W}x{H} Fps={Fps:F3} InputMode={InputMode} Bitrate={Bitrate} RawPipe=false MemorySamples=true",
            _outputPath,
            _width,
            _height,
            _fps,
            inputMode,
            _bitrate);
    }

    /// <summary>
    /// Returns the GUID for the first name that resolves; if none does, it throws with the last
    /// lookup error as the inner exception.
    /// </summary>
    private static Guid ResolveVideoFormatGuid(params string[] names)
    {
        Exception? last = null;
        foreach (string name in names)
        {
            try
            {
                return MediaFoundationAttributeWriter.GetGuidValue("VideoFormatGuids", name);
            }
            catch (Exception ex)
            {
                last = ex;
            }
        }

        throw new InvalidOperationException("No matching MediaFoundation video format GUID found for: " + string.Join(",", names), last);
    }

    /// <summary>
    /// Output and input types share the same frame size, frame rate and 1:1 pixel aspect; only the
    /// subtype differs. The interlace value is set best-effort.
    /// </summary>
    private object CreateVideoType(Guid subtype)
    {
        var attrs = MediaFoundationAttributeWriter.CreateMediaType();
        MediaFoundationAttributeWriter.SetGuid(attrs, "MajorType", MediaFoundationAttributeWriter.GetGuidValue("MediaTypeGuids", "Video"));
        MediaFoundationAttributeWriter.SetGuid(attrs, "Subtype", subtype);
        MediaFoundationAttributeWriter.SetUInt64(attrs, "FrameSize", D3D11NativeGpuMediaFoundationServices.PackRatio(_width, _height));
        MediaFoundationAttributeWriter.SetUInt64(attrs, "FrameRate", D3D11NativeGpuMediaFoundationServices.PackFrameRate(_fps));
        MediaFoundationAttributeWriter.SetUInt64(attrs, "PixelAspectRatio", D3D11NativeGpuMediaFoundationServices.PackRatio(1, 1));
        TrySetInt32(attrs, "InterlaceMode", 2);
        return attrs;
    }

    /// <summary>
    /// In NV12 mode a ready NV12 frame is used as-is, and otherwise an RGBA or BGRA frame is
    /// converted to NV12 on the CPU. In BGRA mode a BGRA frame passes through and any other frame
    /// is checked as RGBA and swizzled. Later packets are not rechecked by PreferNv12, so short
    /// NV12 data fails in ValidateFrameBytes.
    /// </summary>
    private EncodeFrame ResolveFrameForWriter(GpuFramePacket packet, MediaFoundationEncodeStats stats)
    {
        if (_inputMode == WriterInputMode.Nv12)
        {
            var preferredFrame = packet.PreferredEncoderInputFrame;
            if (preferredFrame != null && string.Equals(GpuFrameFormatPolicy.Normalize(preferredFrame.PixelFormat), "nv12", StringComparison.OrdinalIgnoreCase))
            {
                ValidateFrameBytes(preferredFrame.Data, "nv12");
                return new EncodeFrame(preferredFrame.Data, "nv12", fromPreferredNv12: true, cpuConvertedNv12: false);
            }

            var raw = ResolveRgbCpuFrame(packet, stats);
            var nv12 = ConvertRgbFrameToNv12(raw);
            return new EncodeFrame(nv12, "nv12", fromPreferredNv12: false, cpuConvertedNv12: true);
        }

        var rgbRaw = ResolveRgbCpuFrame(packet, stats);
        if (string.Equals(GpuFrameFormatPolicy.Normalize(rgbRaw.PixelFormat), "bgra", StringComparison.OrdinalIgnoreCase))
        {
            ValidateFrameBytes(rgbRaw.Data, "bgra");
            return new EncodeFrame(rgbRaw.Data, "bgra", fromPreferredNv12: false, cpuConvertedNv12: false);
        }

        ValidateFrameBytes(rgbRaw.Data, "rgba");
        return new EncodeFrame(ConvertRgbaToBgra(rgbRaw), "bgra", fromPreferredNv12: false, cpuConvertedNv12: false);
    }

    /// <summary>
    /// Order of preference: an existing RGBA or BGRA CPU frame, then a GPU readback of the native
    /// surface if the bridge can read it back, then RequireCpuFrame, which must yield RGBA or BGRA
    /// or this method throws. A readback frame is returned without a format check.
    /// </summary>
    private RawFrame ResolveRgbCpuFrame(GpuFramePacket packet, MediaFoundationEncodeStats stats)
    {
        if (packet.CpuFrame != null)
        {
            string cpuFormat = GpuFrameFormatPolicy.Normalize(packet.CpuFrame.PixelFormat);
            if (cpuFormat == "rgba" || cpuFormat == "bgra")
            {
                return packet.CpuFrame;
            }
        }

        if (packet.NativeSurfaceFrame != null)
        {
            _readbackBridge ??= new D3D11NativeGpuSurfaceReadbackBridge(GpuD3D11SharedContext.Instance.Executor);
            if (_readbackBridge.CanReadback(packet.NativeSurfaceFrame, out _))
            {
                stats.ReadbackFrames++;
                GpuResourceRuntimeCounters.NativeEncodeReadbackFrame();
                return _readbackBridge.ReadbackToRawFrame(packet.NativeSurfaceFrame, "MediaFoundationMp4MemoryWriter.SurfaceReadbackBoundary");
            }
        }

        var raw = packet.RequireCpuFrame("MediaFoundationMp4MemoryWriter.CpuBoundary");
        string format = GpuFrameFormatPolicy.Normalize(raw.PixelFormat);
        if (format == "rgba" || format == "bgra")
        {
            return raw;
        }

        throw new InvalidOperationException("[NATIVE_GPU_MF_WRITER_UNSUPPORTED_CPU_FRAME] Format=" + raw.PixelFormat + " Source=" + packet.SourceStage);
    }

    /// <summary>
    /// Only a minimum is enforced: null or shorter than one frame's estimated size throws, and
    /// longer data is accepted.
    /// </summary>
    private void ValidateFrameBytes(byte[] data, string pixelFormat)
    {
        long expected = GpuFrameFormatPolicy.EstimateBytes(_width, _height, 1, pixelFormat);
        if (data == null || data.Length < expected)
        {
            throw new InvalidOperationException($"[NATIVE_GPU_MF_WRITER_FRAME_BYTES_INVALID] Format={pixelFormat} Expected={expected} Actual={data?.Length ?? 0}");
        }
    }

    /// <summary>
    /// The sample and buffer are disposed even when WriteSample throws.
    /// </summary>
    private void WriteMemorySample(byte[] data, int frameIndex)
    {
        object mediaBuffer = CreateMemoryBuffer(data);
        object sample = CreateSample(mediaBuffer, frameIndex, _fps);
        try
        {
            MediaFoundationNativeComBridge.SinkWriterWriteSample(_sinkWriter!, _streamIndex, sample);
        }
        finally
        {
            TryDispose(sample);
            TryDispose(mediaBuffer);
        }
    }

    private object CreateMemoryBuffer(byte[] data)
    {
        var buffer = MediaFoundationNativeComBridge.CreateMemoryBuffer(data.Length);
        CopyToBuffer(buffer, data);
        return buffer;
    }

    /// <summary>
    /// Timestamps come from the frame index and not from packet timing, with a fixed one-frame
    /// duration. At 30 fps, frame 3 gets time 1,000,000 and duration 333,333.
    /// </summary>
    private static object CreateSample(object buffer, int frameIndex, double fps)
    {
        var sample = MediaFoundationNativeComBridge.CreateSample();
        MediaFoundationNativeComBridge.SampleAddBuffer(sample, buffer);
        long time = ToMfTime(frameIndex, fps);
        long duration = ToMfTime(1, fps);
        MediaFoundationNativeComBridge.SampleSetTime(sample, time);
        MediaFoundationNativeComBridge.SampleSetDuration(sample, duration);
        return sample;
    }

    /// <summary>
    /// Media Foundation time is in 100-nanosecond units. An fps below 1 is treated as 1, so each
    /// frame lasts at most 10,000,000 units.
    /// </summary>
    private static long ToMfTime(int frames, double fps)
    {
        return (long)Math.Round((frames * 10000000.0) / Math.Max(1.0, fps));
    }

    private void FinishWriter()
    {
        // Does nothing if no writer was started.
        if (_sinkWriter == null) return;
        MediaFoundationNativeComBridge.SinkWriterFinalize(_sinkWriter);
    }

    /// <summary>
    /// Swallows any failure, so a key the attribute writer cannot set is skipped.
    /// </summary>
    private static void TrySetInt32(object? attributes, string keyName, int value)
    {
        try { MediaFoundationAttributeWriter.SetInt32(attributes, keyName, value); }
        catch { }
    }

    private static object CreateSinkWriter(string path)
    {
        return MediaFoundationNativeComBridge.CreateSinkWriter(path, null);
    }

    private static int AddStream(object writer, object outputType)
    {
        return MediaFoundationNativeComBridge.SinkWriterAddStream(writer, outputType);
    }

    private static void SetInputType(object writer, int stream, object inputType)
    {
        MediaFoundationNativeComBridge.SinkWriterSetInputMediaType(writer, stream, inputType, null);
    }

    private static void CopyToBuffer(object buffer, byte[] data)
    {
        MediaFoundationBufferAccess.CopyToBuffer(buffer, data, "MediaFoundationMp4MemoryWriter.MemorySampleWrite");
    }


    /// <summary>
    /// Builds NV12 as a full-resolution Y plane followed by one interleaved U,V pair per 2x2 block,
    /// using the common BT.601 limited-range integer coefficients. For 1920x1080 the Y plane is
    /// 2,073,600 bytes and the buffer 3,110,400.
    /// </summary>
    private byte[] ConvertRgbFrameToNv12(RawFrame raw)
    {
        // BGRA input is first swizzled to RGBA so both loops read R, G and B at offsets 0, 1 and
        // 2.
        byte[] src = GpuFrameFormatPolicy.Normalize(raw.PixelFormat) == "bgra"
            ? ConvertBgraToRgba(raw.Data)
            : raw.Data;
        ValidateFrameBytes(src, "rgba");
        int width = _width;
        int height = _height;
        int ySize = width * height;
        // Offset where the interleaved chroma plane starts, equal to the Y plane size.
        int uvSize = ySize;
        byte[] nv12 = new byte[ySize + (ySize / 2)];

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int p = ((y * width) + x) * 4;
                byte r = src[p + 0];
                byte g = src[p + 1];
                byte b = src[p + 2];
                // White (255,255,255) gives (220*255+128)>>8 = 219, plus 16 = 235.
                nv12[(y * width) + x] = ClampByte(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
            }
        }

        for (int y = 0; y < height; y += 2)
        {
            for (int x = 0; x < width; x += 2)
            {
                int rSum = 0;
                int gSum = 0;
                int bSum = 0;
                // Counts the pixels actually averaged, so a block cut off by an odd right or
                // bottom edge averages fewer pixels.
                int count = 0;
                for (int yy = 0; yy < 2 && y + yy < height; yy++)
                {
                    for (int xx = 0; xx < 2 && x + xx < width; xx++)
                    {
                        int p = (((y + yy) * width) + (x + xx)) * 4;
                        rSum += src[p + 0];
                        gSum += src[p + 1];
                        bSum += src[p + 2];
                        count++;
                    }
                }

                int r = rSum / Math.Max(1, count);
                int g = gSum / Math.Max(1, count);
                int b = bSum / Math.Max(1, count);
                // Each chroma row covers two image rows and holds width bytes of U,V pairs, and x
                // is even so pairs stay aligned. For width 8 with y=2 and x=4 this gives 64+8+4 =
                // 76.
                int uvIndex = uvSize + ((y / 2) * width) + x;
                // Skips a pair whose V byte would fall past the end of the buffer.
                if (uvIndex + 1 < nv12.Length)
                {
                    // U first, then V. Mid-gray (128,128,128) gives 128 for both, since each
                    // coefficient row sums to zero.
                    nv12[uvIndex + 0] = ClampByte((((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128));
                    nv12[uvIndex + 1] = ClampByte((((112 * r - 94 * g - 18 * b + 128) >> 8) + 128));
                }
            }
        }

        return nv12;
    }

    private static byte[] ConvertRgbaToBgra(RawFrame raw)
    {
        return ConvertRgbaToBgra(raw.Data ?? Array.Empty<byte>());
    }

    /// <summary>
    /// Swaps bytes 0 and 2 of each 4-byte pixel. Trailing bytes that do not fill a whole pixel stay
    /// zero in the output.
    /// </summary>
    private static byte[] ConvertRgbaToBgra(byte[] src)
    {
        byte[] dst = new byte[src.Length];
        for (int i = 0; i + 3 < src.Length; i += 4)
        {
            dst[i + 0] = src[i + 2];
            dst[i + 1] = src[i + 1];
            dst[i + 2] = src[i + 0];
            dst[i + 3] = src[i + 3];
        }

        return dst;
    }

    /// <summary>
    /// The same byte swap as ConvertRgbaToBgra, since exchanging R and B works in both directions.
    /// </summary>
    private static byte[] ConvertBgraToRgba(byte[] src)
    {
        byte[] dst = new byte[src.Length];
        for (int i = 0; i + 3 < src.Length; i += 4)
        {
            dst[i + 0] = src[i + 2];
            dst[i + 1] = src[i + 1];
            dst[i + 2] = src[i + 0];
            dst[i + 3] = src[i + 3];
        }

        return dst;
    }

    private static byte ClampByte(int value)
    {
        return (byte)Math.Max(0, Math.Min(255, value));
    }

    /// <summary>
    /// Calls a method by name through the services' best-match invoker; here it is used only for
    /// BeginWriting.
    /// </summary>
    private static object Invoke(object target, string method, params object?[] args)
        => D3D11NativeGpuMediaFoundationServices.InvokeBest(target, method, args);

    private static bool SetProperty(object target, string name, object value)
    {
        return false;
    }

    /// <summary>
    /// Releases without finalizing, so a file that never reached FinishWriter is left unfinished.
    /// Readback bridge errors are swallowed.
    /// </summary>
    public void Dispose()
    {
        try { _readbackBridge?.Dispose(); }
        catch { }
        TryDispose(_sinkWriter);
    }

    private static void TryInvoke(object target, string method, params object?[] args)
    {
        try { Invoke(target, method, args); } catch { }
    }

    /// <summary>
    /// Disposes only values that implement IDisposable and swallows any error.
    /// </summary>
    private static void TryDispose(object? value)
    {
        try { if (value is IDisposable d) d.Dispose(); } catch { }
    }

    /// <summary>
    /// A null data array becomes empty and a null format becomes bgra.
    /// </summary>
    private sealed class EncodeFrame
    {
        public EncodeFrame(byte[] data, string pixelFormat, bool fromPreferredNv12, bool cpuConvertedNv12)
        {
            Data = data ?? Array.Empty<byte>();
            PixelFormat = pixelFormat ?? "bgra";
            FromPreferredNv12 = fromPreferredNv12;
            CpuConvertedNv12 = cpuConvertedNv12;
        }

        public byte[] Data { get; }
        public string PixelFormat { get; }
        public bool FromPreferredNv12 { get; }
        public bool CpuConvertedNv12 { get; }
    }

    private enum WriterInputMode
    {
        Bgra32,
        Nv12
    }
}

/*
 * Encodes a stream of GPU frame packets into an H.264 MP4 file through a Media Foundation sink
 * writer that takes D3D11 NV12 textures directly as samples. EncodeAsync checks that the services
 * are available and builds a D3D device-manager bridge from the shared executor device. It then
 * resolves one NV12 texture per packet, attaching or converting an encoder surface on the packet
 * when needed. The sink writer starts lazily from the first resolved texture, and each texture is
 * written as a timed DXGI surface sample before the writer is finalized. Packets are held until
 * after finalization, and Dispose releases the sink writer and bridge that EncodeAsync leaves in
 * fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;
using Serilog;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RalmeDor.App.RenderEngineV2.NativeGpu.MediaFoundation;

internal sealed class MediaFoundationMp4SurfaceWriter : IDisposable
{
    private static readonly ILogger Log = Serilog.Log.ForContext<MediaFoundationMp4SurfaceWriter>();

    /// <summary>
    /// Export settings are fixed at construction; the frame size and rate are declared in both
    /// media types, and ResolveTexture rejects textures whose size differs.
    /// </summary>
    private readonly string _outputPath;
    private readonly int _width;
    private readonly int _height;
    private readonly double _fps;
    private readonly int _bitrate;

    /// <summary>
    /// Created in EncodeAsync; its sink-writer attributes are handed to CreateSinkWriter so the
    /// writer shares the renderer's D3D11 device. Released in Dispose.
    /// </summary>
    private MediaFoundationD3D11DeviceManagerBridge? _bridge;

    // Skutečný MF object.
    private object? _sinkWriter;
    /// <summary>
    /// Stream index returned by AddStream in BeginWriter; every WriteSample call targets it.
    /// </summary>
    private int _streamIndex;

    /// Creates a MediaFoundation H.264 MP4 writer bound directly to renderer-owned D3D11 surfaces.
    /// The constructor only validates primitive export settings; GPU/MF objects are created during encode start.
    public MediaFoundationMp4SurfaceWriter(string outputPath, int width, int height, double fps, int bitrate)
    {
        _outputPath = outputPath ?? throw new ArgumentNullException(nameof(outputPath));
        _width = width;
        _height = height;
        // A zero or negative rate falls back to 30 fps, so ToMfTime and the frame-rate attribute
        // never see it. The bitrate is floored, so a requested 1,000,000 becomes 2,500,000.
        _fps = fps > 0 ? fps : 30.0;
        _bitrate = Math.Max(2_500_000, bitrate);
    }

    /// <summary>
    /// Drives the whole encode: for each packet it resolves a texture, starts the writer on the
    /// first one, writes a sample and advances frameIndex. After the loop it finalizes and returns
    /// the counters. Any missing surface throws and aborts the encode, and the finally block still
    /// disposes every packet seen so far.
    /// </summary>
    public async Task<MediaFoundationEncodeStats> EncodeAsync(IAsyncEnumerable<GpuFramePacket> packets, CancellationToken ct)
    {
        if (!D3D11NativeGpuMediaFoundationServices.IsAvailable(out var reason))
            throw new InvalidOperationException(reason);

        // The `_bridge is null` test covers a TryCreate that reports success without producing a
        // bridge, so later code can rely on a non-null bridge.
        if (!MediaFoundationD3D11DeviceManagerBridge.TryCreate(GpuD3D11SharedContext.Instance.Executor.Device, out _bridge, out reason) || _bridge is null)
            throw new InvalidOperationException("[NATIVE_GPU_MF_SURFACE_WRITER_D3D_MANAGER_FAILED] " + reason);

        // Path.GetDirectoryName returns null for a root path, which is why "." is used as the
        // fallback.
        Directory.CreateDirectory(Path.GetDirectoryName(_outputPath) ?? ".");

        var stats = new MediaFoundationEncodeStats
        {
            WriterMode = "D3D11Surface"
        };

        var frameIndex = 0;
        var packetsToDispose = new List<GpuFramePacket>(256);
        // Tracks whether BeginWriter has run, because the NV12 input format is only known once the
        // first texture has been resolved.
        var writerStarted = false;

        try
        {
            await foreach (var packet in packets.WithCancellation(ct).ConfigureAwait(false))
            {
                ct.ThrowIfCancellationRequested();

                // Important: do not dispose the packet here. MediaFoundation encodes asynchronously enough that
                // immediate per-sample disposal frees D3D textures still owned by an in-flight NVENC/MF sample.
                // We keep the input packets in this scope until SinkWriter.Finalize completes.
                packetsToDispose.Add(packet);

                // Rejections here throw rather than skip, so output frame indices stay contiguous
                // with packet order and the sample timestamps match.
                var texture = ResolveTexture(packet, frameIndex, stats, out var textureReason);
                if (texture is null)
                {
                    throw new InvalidOperationException(
                        $"[NATIVE_GPU_MF_SURFACE_WRITER_SURFACE_MISSING] Frame={frameIndex} Reason={textureReason} Action=AbortStreamingEncode");
                }

                if (!writerStarted)
                {
                    // ResolveTexture has already required NV12, so the format check inside
                    // BeginWriter acts as a second guard on the first frame.
                    BeginWriter(texture.Description.Format);
                    writerStarted = true;
                    Log.Information(
                        "[NATIVE_GPU_MF_SURFACE_WRITER_STREAMING_BEGIN_V1] Output={Output} FirstFrame={Frame} Format={Format} Reason=Write samples while packets/surfaces are still owned; do not pre-collect Texture2D wrappers that may be disposed before encode.",
                        _outputPath,
                        frameIndex,
                        texture.Description.Format);
                }

                WriteTextureSample(texture, frameIndex, stats);
                if (packet.HasGpuFrame)
                    stats.SurfacePacketFrames++;
                frameIndex++;

                // Gives control back after each frame, even when the enumerator completes
                // synchronously, so the caller's scheduler is not held for the whole encode.
                await Task.Yield();
            }

            // An empty packet stream lands here; FinishWriter is then never reached, and no sink
            // writer was ever created.
            if (!writerStarted || frameIndex == 0)
                throw new InvalidOperationException("[NATIVE_GPU_MF_SURFACE_WRITER_NO_FRAMES] No GPU surface packets were available for MediaFoundation encode.");

            // Finalize has to finish before the finally block disposes packets whose textures may
            // still back in-flight samples.
            FinishWriter();

            Log.Information(
                "[NATIVE_GPU_MF_MP4_SURFACE_WRITER_DONE] Output={Output} Frames={Frames} SurfaceSamples={SurfaceSamples} PreferredEncoderSurfaces={PreferredSurfaces} ReadbackAvoided={ReadbackAvoided} MemorySamples=0 Readbacks=0 Bitrate={Bitrate} StreamingWrite=true",
                _outputPath,
                stats.FramesWritten,
                stats.SurfaceSampleFrames,
                stats.PreferredEncoderSurfaceFrames,
                stats.PreferredEncoderSurfaceReadbackAvoidedFrames,
                _bitrate);

            return stats;
        }
        finally
        {
            foreach (var packet in packetsToDispose)
            {
                // Dispose errors are swallowed so that one failing packet does not stop the rest
                // from being released. This block also runs when the encode throws.
                try { packet.Dispose(); } catch { }
            }
        }
    }

    /// <summary>
    /// Releases the sink writer before the bridge whose attributes it was created with. Either may
    /// be null if EncodeAsync never reached them.
    /// </summary>
    public void Dispose()
    {
        MediaFoundationReflectionUtils.TryDispose(_sinkWriter);
        _bridge?.Dispose();
    }

    /// <summary>
    /// Configures the writer in the order Media Foundation requires. It adds an H.264 output stream
    /// carrying the bitrate, sets the NV12 input type on the returned stream index, and only then
    /// calls BeginWriting. Calling WriteSample before this has run would have no stream to target.
    /// </summary>
    private void BeginWriter(Format inputFormat)
    {
        if (inputFormat != Format.NV12)
        {
            throw new InvalidOperationException(
                "[NATIVE_GPU_MF_SURFACE_WRITER_REQUIRES_NV12] Format=" + inputFormat);
        }

        _sinkWriter = CreateSinkWriter(_outputPath, _bridge?.CreateSinkWriterAttributes());

        var outputType = CreateVideoType(MediaFoundationAttributeWriter.GetGuidValue("VideoFormatGuids", "H264"));
        // The bitrate is set with the tolerant helper, so a failing attribute write leaves the
        // encoder's default rather than aborting setup.
        TrySetInt32(outputType, "AvgBitrate", _bitrate);
        _streamIndex = AddStream(_sinkWriter, outputType);

        // Two spellings of the NV12 key are tried, because ResolveVideoFormatGuid takes the first
        // name that the attribute writer can resolve.
        var inputType = CreateVideoType(ResolveVideoFormatGuid("NV12", "Nv12"));
        SetInputType(_sinkWriter, _streamIndex, inputType);

        MediaFoundationNativeComBridge.SinkWriterBeginWriting(_sinkWriter!);
        Log.Information(
            "[NATIVE_GPU_MF_MP4_SURFACE_WRITER_BEGIN] Output={Output} Size={W}x{H} Fps={Fps:F3} Format=NV12 Bitrate={Bitrate} RawPipe=false MemorySamples=false WrapperReflection=false",
            _outputPath,
            _width,
            _height,
            _fps,
            _bitrate);
    }

    /// <summary>
    /// Only the native bridge path is used; when it fails, its reason is carried into the exception
    /// text for diagnosis.
    /// </summary>
    private static object CreateSinkWriter(string path, object? attributes)
    {
        if (MediaFoundationNativeSinkWriterBridge.TryCreate(path, attributes, out var nativeWriter, out var nativeReason) && nativeWriter is not null)
            return nativeWriter;

        throw new InvalidOperationException($"MFCreateSinkWriterFromURL could not create a D3D11 SinkWriter. NativeReason={nativeReason}");
    }

    /// <summary>
    /// Timestamps are in Media Foundation 100-nanosecond units derived from the frame index. At 30
    /// fps, frame 3 starts at 1,000,000 and lasts 333,333. The sample wraps subresource 0 of the
    /// texture, and its lease is released right after WriteSample returns.
    /// </summary>
    private void WriteTextureSample(ID3D11Texture2D texture, int frameIndex, MediaFoundationEncodeStats stats)
    {
        var startMf = ToMfTime(frameIndex, _fps);
        var durationMf = ToMfTime(1, _fps);

        using var lease = MediaFoundationNativeSurfaceSampleBridge.CreateDxgiSurfaceSample(texture, 0, startMf, durationMf);
        MediaFoundationNativeSinkWriterBridge.WriteSample(_sinkWriter!, _streamIndex, lease.SamplePointer);
        stats.FramesWritten++;
        stats.SurfaceSampleFrames++;
        GpuResourceRuntimeCounters.NativeSurfaceEncodeSample();
    }

    /// <summary>
    /// Builds a media type shared by input and output, differing only in subtype. Major type,
    /// subtype, frame size and frame rate use throwing setters because they are required. Pixel
    /// aspect ratio and interlace mode go through Try helpers, so a rejected optional attribute is
    /// ignored.
    /// </summary>
    private object CreateVideoType(Guid subtype)
    {
        var type = MediaFoundationAttributeWriter.CreateMediaType();
        MediaFoundationAttributeWriter.SetGuid(type, "MajorType", MediaFoundationAttributeWriter.GetGuidValue("MediaTypeGuids", "Video"));
        MediaFoundationAttributeWriter.SetGuid(type, "Subtype", subtype);
        MediaFoundationAttributeWriter.SetUInt64(type, "FrameSize", D3D11NativeGpuMediaFoundationServices.PackRatio(_width, _height));
        MediaFoundationAttributeWriter.SetUInt64(type, "FrameRate", D3D11NativeGpuMediaFoundationServices.PackFrameRate(_fps));
        TrySetUInt64(type, "PixelAspectRatio", D3D11NativeGpuMediaFoundationServices.PackRatio(1, 1));
        TrySetInt32(type, "InterlaceMode", 2);
        return type;
    }


    /// <summary>
    /// Runs a chain of gates, each of which bumps a stats counter and returns null with a reason on
    /// failure. The gates are: a packet exists, it carries a GPU frame, it passes the authority
    /// policy, an NV12 encoder surface can be ensured, and the best surface resolves to a live
    /// texture of the configured size and NV12 format. Only a texture that passes every gate
    /// increments the preferred-surface counters.
    /// </summary>
    private ID3D11Texture2D? ResolveTexture(GpuFramePacket packet, int frameIndex, MediaFoundationEncodeStats stats, out string reason)
    {
        reason = string.Empty;

        if (packet is null)
        {
            stats.MissingSurfaceFrames++;
            reason = "Packet is null.";
            return null;
        }

        if (!packet.HasGpuFrame)
        {
            stats.MissingSurfaceFrames++;
            reason = "Packet has no GPU-resident frame.";
            return null;
        }

        if (!GpuFrameAuthorityPolicy.CanUseGpuSurfaceForNativeEncode(packet, out var encoderSurfaceGuardReason))
        {
            stats.RejectedGpuCpuMismatchFrames++;
            reason = $"[NATIVE_GPU_MF_SURFACE_WRITER_STALE_GPU_REJECTED] Frame={frameIndex} {encoderSurfaceGuardReason}";
            // The warning is throttled to frames 0–3 and then every 120th frame (120, 240, …),
            // while the counter still counts every rejection.
            if (frameIndex < 4 || frameIndex % 120 == 0)
                Log.Warning("{Reason}", reason);
            return null;
        }

        if (!EnsureNv12PreferredSurface(packet, frameIndex, stats, out reason))
            return null;

        // The best surface is queried again after EnsureNv12PreferredSurface, because that call
        // may have attached a new preferred encoder surface to the packet.
        var bestSurface = packet.ResolveBestEncoderSurface();
        var texture = ResolveTextureObject(bestSurface?.NativeResource, out var textureReason);

        if (texture is null)
        {
            stats.MissingSurfaceFrames++;
            reason = $"Packet has no resolvable NV12 D3D11 Texture2D native resource. NativeResource={DescribeNative(bestSurface?.NativeResource)}";
            return null;
        }

        if (texture.NativePointer == IntPtr.Zero)
        {
            stats.MissingSurfaceFrames++;
            reason = $"Resolved D3D11 Texture2D is already disposed. NativeResource={textureReason}";
            return null;
        }

        var desc = texture.Description;

        if (desc.Width != _width || desc.Height != _height)
        {
            stats.MissingSurfaceFrames++;
            reason = $"Resolved D3D11 Texture2D size mismatch. Expected={_width}x{_height} Actual={desc.Width}x{desc.Height} NativeResource={textureReason}";
            return null;
        }
        if (desc.Format != Format.NV12)
        {
            stats.MissingSurfaceFrames++;
            reason = $"Native surface writer requires DXGI NV12. Actual={desc.Format} NativeResource={textureReason}";
            return null;
        }

        stats.PreferredEncoderSurfaceFrames++;
        stats.PreferredEncoderSurfaceReadbackAvoidedFrames++;
        stats.Nv12PreferredFrames++;
        GpuResourceRuntimeCounters.GpuFramePacketPreferredEncoderSurfaceUsed(true);
        reason = textureReason;
        return texture;
    }
    /// <summary>
    /// Ensures that the packet's best encoder surface is NV12. If it already is, the method returns
    /// at once. Otherwise it picks a live source texture in the order GpuFrame, then
    /// NativeSurfaceFrame, then the best surface. An NV12 source is attached as a reference frame;
    /// any other format goes through GpuEncoderSurfaceHandoff. Exceptions are turned into false
    /// plus a reason rather than thrown.
    /// </summary>
    private static bool EnsureNv12PreferredSurface(GpuFramePacket packet, int frameIndex, MediaFoundationEncodeStats stats, out string reason)
    {
        reason = string.Empty;

        if (stats is null)
        {
            reason = "MediaFoundation encode stats object is null; refusing NV12 handoff instead of throwing.";
            return false;
        }

        if (packet is null)
        {
            stats.MissingSurfaceFrames++;
            reason = "Packet is null; no D3D11 texture can be resolved for NV12 encoder surface conversion.";
            return false;
        }

        if (packet.IsDisposed)
        {
            stats.MissingSurfaceFrames++;
            reason = "Packet is already disposed; no D3D11 texture can be resolved for NV12 encoder surface conversion.";
            return false;
        }

        // The best surface is checked first, so a packet whose preferred surface is already NV12
        // needs no attach or conversion.
        var bestTexture = TryResolveLiveTexture(packet.ResolveBestEncoderSurface()?.NativeResource, "BestEncoderSurface", out var bestReason);
        if (TryReadTextureDescription(bestTexture, out var bestDescription, out var bestDescriptionReason) && bestDescription.Format == Format.NV12)
            return true;

        var gpuTexture = TryResolveLiveTexture(packet.GpuFrame?.NativeResource, "GpuFrame", out var gpuReason);
        var nativeTexture = TryResolveLiveTexture(packet.NativeSurfaceFrame?.NativeResource, "NativeSurfaceFrame", out var nativeReason);

        ID3D11Texture2D? sourceTexture = null;
        Texture2DDescription sourceDescription = default;
        string sourceSlotName = string.Empty;
        var gpuDescriptionReason = string.Empty;
        var nativeDescriptionReason = string.Empty;
        var fallbackDescriptionReason = string.Empty;

        // For example, if the best surface is null and GpuFrame holds a live non-NV12 texture,
        // GpuFrame becomes the source and the handoff branch below runs. NativeSurfaceFrame is
        // only considered when GpuFrame cannot be described.
        if (TryReadTextureDescription(gpuTexture, out var candidateGpuDescription, out gpuDescriptionReason))
        {
            sourceTexture = gpuTexture;
            sourceDescription = candidateGpuDescription;
            sourceSlotName = gpuReason;
        }
        else if (TryReadTextureDescription(nativeTexture, out var candidateNativeDescription, out nativeDescriptionReason))
        {
            sourceTexture = nativeTexture;
            sourceDescription = candidateNativeDescription;
            sourceSlotName = nativeReason;
        }
        else if (TryReadTextureDescription(bestTexture, out var candidateBestDescription, out fallbackDescriptionReason))
        {
            sourceTexture = bestTexture;
            sourceDescription = candidateBestDescription;
            sourceSlotName = bestReason;
        }

        if (sourceTexture is null)
        {
            stats.MissingSurfaceFrames++;
            // Every slot's resolve and description reason is joined into one message, so a failure
            // shows why each candidate was unusable.
            reason = "No live source D3D11 texture available for NV12 encoder surface conversion. " +
                     $"Best={bestReason}; BestDesc={bestDescriptionReason}; " +
                     $"Gpu={gpuReason}; GpuDesc={gpuDescriptionReason}; " +
                     $"Native={nativeReason}; NativeDesc={nativeDescriptionReason}; " +
                     $"FallbackDesc={fallbackDescriptionReason}";
            return false;
        }

        // An NV12 source needs no conversion; it is wrapped as an encoder-reference frame with a
        // zero duration and a per-frame name.
        if (sourceDescription.Format == Format.NV12)
        {
            try
            {
                var referenceFrame = D3D11NativeGpuSurfaceFrameFactory.FromTexture(
                    sourceTexture,
                    packet.Timestamp,
                    TimeSpan.Zero,
                    frameIndex,
                    NativeGpuSurfaceSourceKind.EncoderReference,
                    "MediaFoundationSurfaceWriter.Frame" + frameIndex + ".ExistingNv12Reference",
                    false,
                    true);

                packet.SetPreferredEncoderSurfaceFrame(
                    referenceFrame,
                    "MediaFoundation surface writer attached an existing live NV12 texture as writer-owned encoder reference.");

                reason = $"Existing live NV12 source attached as preferred encoder surface. Source={sourceSlotName}";
                return true;
            }
            catch (Exception ex)
            {
                stats.MissingSurfaceFrames++;
                reason = $"Resolved source texture is already NV12 but could not be attached as encoder-ready reference: {ex.GetType().Name}: {ex.Message} Source={sourceSlotName} Size={sourceDescription.Width}x{sourceDescription.Height} Best={bestReason}; BestDesc={bestDescriptionReason}";
                return false;
            }
        }

        // For a non-NV12 source, the handoff fills `reason` itself on failure, so only the counter
        // is bumped here.
        try
        {
            if (!GpuEncoderSurfaceHandoff.TryAttachPreferredEncoderSurface(
                    packet,
                    sourceTexture,
                    packet.Timestamp,
                    TimeSpan.Zero,
                    frameIndex,
                    $"MediaFoundationSurfaceWriter.Frame{frameIndex}",
                    out reason))
            {
                stats.MissingSurfaceFrames++;
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            stats.MissingSurfaceFrames++;
            reason = $"NV12 encoder surface conversion threw {ex.GetType().Name}: {ex.Message} Source={sourceSlotName} Format={sourceDescription.Format} Size={sourceDescription.Width}x{sourceDescription.Height}";
            return false;
        }
    }

    /// <summary>
    /// Produces reasons of the form "slot=kind", for example "GpuFrame=GpuTextureLease.Texture",
    /// with a suffix added when the native pointer is zero or cannot be read. The caller reuses
    /// this string as the source slot name.
    /// </summary>
    private static ID3D11Texture2D? TryResolveLiveTexture(object? nativeResource, string slotName, out string reason)
    {
        var texture = ResolveTextureObject(nativeResource, out var descriptionReason);
        if (texture is null)
        {
            reason = $"{slotName}={descriptionReason}";
            return null;
        }

        try
        {
            if (texture.NativePointer == IntPtr.Zero)
            {
                reason = $"{slotName}={descriptionReason}:disposed-native-pointer";
                return null;
            }
        }
        catch (Exception ex)
        {
            reason = $"{slotName}={descriptionReason}:native-pointer-read-failed:{ex.GetType().Name}:{ex.Message}";
            return null;
        }

        reason = $"{slotName}={descriptionReason}";
        return texture;
    }

    /// <summary>
    /// Treats a null texture, a zero native pointer, a non-positive size or a throwing Description
    /// read as unusable. On every failure path `description` is left at its default.
    /// </summary>
    private static bool TryReadTextureDescription(ID3D11Texture2D? texture, out Texture2DDescription description, out string reason)
    {
        description = default;

        if (texture is null)
        {
            reason = "Texture=null";
            return false;
        }

        try
        {
            if (texture.NativePointer == IntPtr.Zero)
            {
                reason = "Texture disposed/native pointer is zero.";
                return false;
            }

            description = texture.Description;
            if (description.Width <= 0 || description.Height <= 0)
            {
                reason = $"Texture description has invalid size {description.Width}x{description.Height}.";
                return false;
            }

            reason = $"TextureDescription Format={description.Format} Size={description.Width}x{description.Height}";
            return true;
        }
        catch (Exception ex)
        {
            reason = $"Texture description read failed: {ex.GetType().Name}: {ex.Message}";
            description = default;
            return false;
        }
    }

    private static void TrySetUInt64(object attributes, string keyName, long value)
    {
        try { MediaFoundationAttributeWriter.SetUInt64(attributes, keyName, value); } catch { }
    }

    /// <summary>
    /// Accepts three resource shapes: a raw Texture2D, a render-target surface lease, or a texture
    /// lease. The returned reason names which one matched. For anything else it returns null, with
    /// the object's type name as the reason.
    /// </summary>
    private static ID3D11Texture2D? ResolveTextureObject(object? nativeResource, out string reason)
    {
        if (nativeResource is ID3D11Texture2D tex)
        {
            reason = "Texture2D";
            return tex;
        }

        if (nativeResource is GpuRenderTargetSurfaceLease surfaceLease)
        {
            reason = "GpuRenderTargetSurfaceLease.Texture";
            return surfaceLease.Texture;
        }

        if (nativeResource is GpuTextureLease lease)
        {
            reason = "GpuTextureLease.Texture";
            return lease.Texture;
        }

        reason = DescribeNative(nativeResource);
        return null;
    }

    private static bool IsSupportedSurfaceFormat(Format format)
    {
        return format == Format.NV12;
    }

    private static string DescribeNative(object? nativeResource)
    {
        if (nativeResource is null)
            return "null";

        // FullName can be null for some types, such as open generic parameters, hence the fallback
        // to Name.
        return nativeResource.GetType().FullName ?? nativeResource.GetType().Name;
    }

    /// <summary>
    /// Each name is tried in turn and lookup exceptions are swallowed. The method throws, listing
    /// every name tried, only when none resolves.
    /// </summary>
    private static Guid ResolveVideoFormatGuid(params string[] names)
    {
        foreach (var name in names)
        {
            try
            {
                return MediaFoundationAttributeWriter.GetGuidValue("VideoFormatGuids", name);
            }
            catch
            {
                // try next
            }
        }

        throw new InvalidOperationException("No matching MediaFoundation video format GUID found for: " + string.Join(",", names));
    }

    private static int AddStream(object writer, object outputType)
    {
        return MediaFoundationNativeComBridge.SinkWriterAddStream(writer, outputType);
    }

    private static void SetInputType(object writer, int stream, object inputType)
    {
        // No encoding-parameter attributes are passed for the input type.
        MediaFoundationNativeComBridge.SinkWriterSetInputMediaType(writer, stream, inputType, null);
    }

    private static long ToMfTime(int frames, double fps)
    {
        // Converts a frame count to 100-nanosecond units, with the rate clamped to at least 1. For
        // example, one frame at 29.97 fps rounds to 333,667, and frame 10 at 0.5 fps uses a rate
        // of 1 and gives 100,000,000.
        return (long)Math.Round((frames * 10_000_000.0) / Math.Max(1.0, fps));
    }

    /// <summary>
    /// Does nothing when no writer was created, because finalizing requires a writer that has begun
    /// writing.
    /// </summary>
    private void FinishWriter()
    {
        if (_sinkWriter is null)
            return;

        MediaFoundationNativeComBridge.SinkWriterFinalize(_sinkWriter);
    }

    /// <summary>
    /// Failures are swallowed so that optional attributes the type rejects do not abort setup.
    /// </summary>
    private static void TrySetInt32(object attributes, string keyName, int value)
    {
        try { MediaFoundationAttributeWriter.SetInt32(attributes, keyName, value); } catch { }
    }
}

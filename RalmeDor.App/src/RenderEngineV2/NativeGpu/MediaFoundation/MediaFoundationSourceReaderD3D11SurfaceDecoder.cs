using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;
using RalmeDor.Core.RenderEngineV2.NativeGpu.VideoInput;
using Vortice.Direct3D11;

namespace RalmeDor.App.RenderEngineV2.NativeGpu.MediaFoundation;

/// <summary>
/// Reads the first video stream through an IMFSourceReader bound to the D3D11 device manager, so
/// decoded NV12 frames stay on the GPU. Each output frame is turned by the video processor into an
/// owned BGRA texture of the requested size; the reader and the device manager live only for one
/// DecodeAsync enumeration.
/// </summary>
internal sealed class MediaFoundationSourceReaderD3D11SurfaceDecoder
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<MediaFoundationSourceReaderD3D11SurfaceDecoder>();

    /// <summary>
    /// Source reader pseudo stream indices (MF_SOURCE_READER_ALL_STREAMS, FIRST_VIDEO_STREAM).
    /// </summary>
    private const int AllStreams = -2;
    private const int FirstVideoStream = -4;

    /// <summary>
    /// IMFDXGIBuffer slots, counted after the three IUnknown methods.
    /// </summary>
    private const int IMFDXGIBuffer_GetResource = 3;
    private const int IMFDXGIBuffer_GetSubresourceIndex = 4;

    private static readonly Guid IMFDXGIBufferGuid = new("e7174cfa-1c9e-48b1-8866-626226bfc258");
    private static readonly Guid ID3D11Texture2DGuid = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");

    private readonly ID3D11Device _device;

    public MediaFoundationSourceReaderD3D11SurfaceDecoder(ID3D11Device device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
    }

    public async IAsyncEnumerable<NativeGpuDecodedSurfaceFrame> DecodeAsync(
        NativeGpuVideoSurfaceDecodeRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (!request.IsValid(out string reason)) throw new ArgumentException(reason, nameof(request));

        // The decoder uses the shared immediate context from Media Foundation's own threads.
        using (ID3D11Multithread? multithread = _device.QueryInterfaceOrNull<ID3D11Multithread>())
            multithread?.SetMultithreadProtected(true);

        // Disposal runs in reverse declaration order: the colour bridge, then the reader, then the
        // manager. The reader is therefore always released before the device manager it was bound
        // to.
        if (!MediaFoundationD3D11DeviceManagerBridge.TryCreate(_device, out MediaFoundationD3D11DeviceManagerBridge? manager, out reason) || manager == null)
            throw new InvalidOperationException("[NATIVE_GPU_MF_SOURCE_READER_MANAGER_FAIL] " + reason);

        using MediaFoundationD3D11DeviceManagerBridge managerScope = manager;
        using MediaFoundationComObject reader = OpenReader(request.VideoPath, manager);

        // Source reader positions are in 100-ns units, so 2.5 s seeks to 25,000,000. A start of
        // zero or less skips the seek and reads from the beginning.
        if (request.SourceStartSeconds > 0)
            MediaFoundationNativeComBridge.SourceReaderSetCurrentPosition(reader, (long)Math.Round(request.SourceStartSeconds * 10_000_000.0));

        using var colorBridge = new GpuNv12DecodeSurfaceToRgbaBridge(_device);
        double frameSeconds = 1.0 / request.FrameRate;
        int produced = 0;
        int samples = 0;

        // Ends after FrameCount frames, at end of stream, or on cancellation. A short stream
        // yields fewer frames than requested and does not throw.
        while (produced < request.FrameCount)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A successful read can return no sample, for example a stream gap, and end of stream
            // can arrive together with a last sample. Both cases are handled below.
            if (!MediaFoundationNativeComBridge.SourceReaderReadSample(reader, out MediaFoundationComObject sample, out bool endOfStream, out _, out long timestamp, out reason))
                throw new InvalidOperationException("[NATIVE_GPU_MF_SOURCE_READER_READ_FAIL] " + reason);

            using (sample)
            {
                if (sample != null)
                {
                    samples++;
                    // Sample timestamps are in 100-ns units.
                    double sampleSeconds = timestamp / 10_000_000.0;

                    // A sample serves every output frame whose time it has reached, give or take
                    // half an output frame: samples before the start (the seek lands on the key
                    // frame before it) are skipped, and a slower source repeats a sample.
                    while (produced < request.FrameCount &&
                           sampleSeconds >= request.SourceStartSeconds + ((produced - 0.5) * frameSeconds))
                    {
                        // Example: with start 2.0 s at 30 fps, frame 3 needs a sample at or after
                        // 2.0 + 2.5 × 0.0333 = 2.0833 s. The frame is built while the sample is
                        // still alive, before the using block releases it.
                        yield return CreateFrame(colorBridge, sample, request, produced, frameSeconds);
                        produced++;
                    }
                }
            }

            if (endOfStream)
                break;

            // This is the method's only await. It gives up the thread between reads instead of
            // running the whole decode synchronously.
            await Task.Yield();
        }

        Log.Debug(
            "[NATIVE_GPU_MF_SOURCE_READER_DECODE_END] Path={Path} Start={Start:0.000} Frames={Produced}/{Requested} Samples={Samples}",
            request.VideoPath,
            request.SourceStartSeconds,
            produced,
            request.FrameCount,
            samples);
    }

    /// <summary>
    /// The attributes are released as soon as the reader exists, whether creation succeeds or not.
    /// Any later configuration failure disposes the reader before rethrowing.
    /// </summary>
    private static MediaFoundationComObject OpenReader(string path, MediaFoundationD3D11DeviceManagerBridge manager)
    {
        object attributes = manager.CreateSourceReaderAttributes()
            ?? throw new InvalidOperationException("[NATIVE_GPU_MF_SOURCE_READER_ATTRIBUTES_FAIL] Native source reader attributes are not available.");

        MediaFoundationComObject reader;
        try
        {
            reader = MediaFoundationNativeComBridge.CreateSourceReaderFromUrl(path, attributes);
        }
        finally
        {
            MediaFoundationReflectionUtils.TryDispose(attributes);
        }

        try
        {
            // Deselecting everything first, then selecting only the first video stream, keeps
            // audio and other streams from producing samples.
            MediaFoundationNativeComBridge.SourceReaderSetStreamSelection(reader, AllStreams, false);
            MediaFoundationNativeComBridge.SourceReaderSetStreamSelection(reader, FirstVideoStream, true);

            using MediaFoundationComObject outputType = MediaFoundationNativeComBridge.CreateMediaType();
            MediaFoundationNativeComBridge.AttributeSetGuid(
                outputType,
                D3D11NativeGpuMediaFoundationServices.ResolveGuid("MediaTypeAttributeKeys", "MajorType"),
                D3D11NativeGpuMediaFoundationServices.ResolveGuid("MediaTypeGuids", "Video"));
            MediaFoundationNativeComBridge.AttributeSetGuid(
                outputType,
                D3D11NativeGpuMediaFoundationServices.ResolveGuid("MediaTypeAttributeKeys", "Subtype"),
                D3D11NativeGpuMediaFoundationServices.ResolveGuid("VideoFormatGuids", "NV12"));
            // Requesting NV12 makes the reader insert whatever decoder produces that type. The
            // colour bridge expects NV12 input.
            MediaFoundationNativeComBridge.SourceReaderSetCurrentMediaType(reader, FirstVideoStream, outputType);
            return reader;
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Frame times come from the output index, not the sample time, so repeated samples still get
    /// evenly spaced times. At 30 fps, index 3 is 0.1 s, measured from the requested start.
    /// </summary>
    private static NativeGpuDecodedSurfaceFrame CreateFrame(
        GpuNv12DecodeSurfaceToRgbaBridge colorBridge,
        MediaFoundationComObject sample,
        NativeGpuVideoSurfaceDecodeRequest request,
        int frameIndex,
        double frameSeconds)
    {
        string debugName = request.SourceId + ":" + frameIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ID3D11Texture2D color;

        // Only the first buffer of the sample is read.
        using (MediaFoundationComObject buffer = MediaFoundationNativeComBridge.SampleGetBufferByIndex(sample, 0))
        using (ID3D11Texture2D decoded = GetDxgiTexture(buffer, out int subresourceIndex))
        {
            color = colorBridge.ConvertToOwnedRgbaTexture(decoded, request.Width, request.Height, debugName, subresourceIndex);
        }

        // The converted texture belongs to this method until the surface takes it with
        // ownsNativeResource, and it is disposed if that step throws.
        try
        {
            TimeSpan timestamp = TimeSpan.FromSeconds(frameIndex * frameSeconds);
            NativeGpuSurfaceFrame surface = D3D11NativeGpuSurfaceFrameFactory.FromTexture(
                color,
                timestamp,
                TimeSpan.FromSeconds(frameSeconds),
                frameIndex,
                NativeGpuSurfaceSourceKind.VideoDecode,
                debugName,
                ownsNativeResource: true,
                isEncoderReady: false);

            return new NativeGpuDecodedSurfaceFrame(surface, frameIndex, timestamp, request.SourceId);
        }
        catch
        {
            color.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The decoder's texture is usually one slice of a texture array, so the subresource index
    /// travels with it. The returned wrapper owns the reference GetResource added.
    /// </summary>
    private static ID3D11Texture2D GetDxgiTexture(MediaFoundationComObject buffer, out int subresourceIndex)
    {
        // QueryInterface adds a reference to the buffer. The finally block releases it on every
        // path.
        IntPtr bufferPtr = MediaFoundationNativeComBridge.RequireNativePointer(buffer, "IMFDXGIBuffer");
        Guid bufferIid = IMFDXGIBufferGuid;
        MediaFoundationNativeComBridge.ThrowIfFailed(
            Marshal.QueryInterface(bufferPtr, in bufferIid, out IntPtr dxgiBuffer),
            "IMFMediaBuffer::QueryInterface(IMFDXGIBuffer)");

        try
        {
            var getResource = MediaFoundationNativeComBridge.ReadVTableFunction<GetResourceDelegate>(dxgiBuffer, IMFDXGIBuffer_GetResource);
            Guid textureIid = ID3D11Texture2DGuid;
            MediaFoundationNativeComBridge.ThrowIfFailed(getResource(dxgiBuffer, ref textureIid, out IntPtr texturePtr), "IMFDXGIBuffer::GetResource");
            var texture = new ID3D11Texture2D(texturePtr);

            var getIndex = MediaFoundationNativeComBridge.ReadVTableFunction<GetSubresourceIndexDelegate>(dxgiBuffer, IMFDXGIBuffer_GetSubresourceIndex);
            int hr = getIndex(dxgiBuffer, out uint index);
            // The texture is disposed before throwing so the reference GetResource added does not
            // leak.
            if (hr < 0)
            {
                texture.Dispose();
                MediaFoundationNativeComBridge.ThrowIfFailed(hr, "IMFDXGIBuffer::GetSubresourceIndex");
            }

            subresourceIndex = (int)index;
            return texture;
        }
        finally
        {
            Marshal.Release(dxgiBuffer);
        }
    }

    /// <summary>
    /// These delegates must match the native vtable signatures exactly, including the HRESULT
    /// return.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetResourceDelegate(IntPtr self, ref Guid riid, out IntPtr resource);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetSubresourceIndexDelegate(IntPtr self, out uint index);
}

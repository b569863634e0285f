/*
 * Wraps one subresource of a Direct3D 11 texture in a Media Foundation sample. It creates a DXGI
 * surface media buffer over the texture, sets the buffer's current length to a size estimate,
 * creates an empty sample, attaches the buffer, then stamps the sample time and duration. The COM
 * methods are called by reading function pointers from each object's vtable at fixed slot indexes
 * and invoking them through stdcall delegates. Each HRESULT goes through
 * MediaFoundationNativeComBridge.ThrowIfFailed. On success both raw pointers pass to a
 * MediaFoundationSurfaceSampleLease; on failure the finally block releases whichever pointers this
 * method still holds.
 */
using System;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Format = Vortice.DXGI.Format;

namespace RalmeDor.App.RenderEngineV2.NativeGpu.MediaFoundation;

/// <summary>
/// Creates IMFSample instances around DXGI surfaces via MFCreateDXGISurfaceBuffer.
/// Keeps ownership explicit: the returned lease owns both IMFMediaBuffer and IMFSample COM refs.
/// </summary>
internal static class MediaFoundationNativeSurfaceSampleBridge
{
    /// <summary>
    /// Slot indexes into each object's COM vtable, read by the helpers below. Each slot must match
    /// the delegate signature read from it, or an unrelated native method is called with mismatched
    /// arguments.
    /// </summary>
    private const int IMFMediaBuffer_SetCurrentLength_VTableIndex = 6;
    private const int IMFSample_SetSampleTime_VTableIndex = 36;
    private const int IMFSample_SetSampleDuration_VTableIndex = 38;
    private const int IMFSample_AddBuffer_VTableIndex = 42;

    /// <summary>
    /// Interface id passed as riid to MFCreateDXGISurfaceBuffer, naming the interface that
    /// texture.NativePointer is handed over as.
    /// </summary>
    private static readonly Guid ID3D11Texture2DGuid = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateDXGISurfaceBuffer(
        ref Guid riid,
        IntPtr punkSurface,
        uint uSubresourceIndex,
        [MarshalAs(UnmanagedType.Bool)] bool fBottomUpWhenLinear,
        out IntPtr ppBuffer);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateSample(out IntPtr ppIMFSample);

    public static MediaFoundationSurfaceSampleLease CreateDxgiSurfaceSample(
        ID3D11Texture2D texture,
        uint subresourceIndex,
        long sampleTime,
        long sampleDuration)
    {
        // Both checks run before any native call, so failing here leaves nothing to release.
        if (texture == null) throw new ArgumentNullException(nameof(texture));
        if (texture.NativePointer == IntPtr.Zero)
            throw new InvalidOperationException("Texture2D native pointer is null; cannot create MF DXGI surface buffer.");

        IntPtr bufferPtr = IntPtr.Zero;
        IntPtr samplePtr = IntPtr.Zero;
        // These flags mark which COM references this method must still release. The finally block
        // drops only flagged pointers, and the flags are cleared once the lease holds them.
        bool bufferOwnedLocally = false;
        bool sampleOwnedLocally = false;

        try
        {
            // Copied to a local because the import takes the GUID by ref, and C# does not allow
            // passing a static readonly field by ref outside a static constructor.
            Guid iid = ID3D11Texture2DGuid;
            MediaFoundationNativeComBridge.ThrowIfFailed(
                MFCreateDXGISurfaceBuffer(
                    ref iid,
                    texture.NativePointer,
                    subresourceIndex,
                    false,
                    out bufferPtr),
                "MFCreateDXGISurfaceBuffer(ID3D11Texture2D)");

            if (bufferPtr == IntPtr.Zero)
                throw new InvalidOperationException("MFCreateDXGISurfaceBuffer returned a null IMFMediaBuffer pointer.");

            // From here on, any throw releases the buffer in finally: from the length estimate,
            // sample creation, AddBuffer or the timestamp calls.
            bufferOwnedLocally = true;

            // The length is set before the buffer joins the sample. A zero or oversized estimate
            // throws here.
            int bufferLengthBytes = EstimateCurrentLengthBytes(texture);
            SetCurrentLength(bufferPtr, bufferLengthBytes);

            MediaFoundationNativeComBridge.ThrowIfFailed(MFCreateSample(out samplePtr), "MFCreateSample");
            if (samplePtr == IntPtr.Zero)
                throw new InvalidOperationException("MFCreateSample returned a null IMFSample pointer.");

            sampleOwnedLocally = true;

            AddBuffer(samplePtr, bufferPtr);
            SetSampleTime(samplePtr, sampleTime);
            SetSampleDuration(samplePtr, sampleDuration);

            // The flags are cleared only after the lease is constructed, so if construction
            // throws, finally still releases both pointers. After that, finally releases neither.
            var lease = new MediaFoundationSurfaceSampleLease(samplePtr, bufferPtr, bufferLengthBytes);
            sampleOwnedLocally = false;
            bufferOwnedLocally = false;
            return lease;
        }
        finally
        {
            if (sampleOwnedLocally && samplePtr != IntPtr.Zero)
                Marshal.Release(samplePtr);

            if (bufferOwnedLocally && bufferPtr != IntPtr.Zero)
                Marshal.Release(bufferPtr);
        }
    }

    /// <summary>
    /// Reads SetCurrentLength from the buffer's vtable and calls it with the buffer as self. A
    /// failing HRESULT becomes an exception labelled with the call name.
    /// </summary>
    private static void SetCurrentLength(IntPtr bufferPtr, int currentLength)
    {
        var fn = MediaFoundationNativeComBridge.ReadVTableFunction<SetCurrentLengthNativeDelegate>(
            bufferPtr,
            IMFMediaBuffer_SetCurrentLength_VTableIndex);

        MediaFoundationNativeComBridge.ThrowIfFailed(
            fn(bufferPtr, currentLength),
            "IMFMediaBuffer::SetCurrentLength(DXGI surface)");
    }

    /// <summary>
    /// Attaches the buffer pointer to the sample through the sample's vtable slot. It runs before
    /// the time and duration are set.
    /// </summary>
    private static void AddBuffer(IntPtr samplePtr, IntPtr bufferPtr)
    {
        var fn = MediaFoundationNativeComBridge.ReadVTableFunction<AddBufferNativeDelegate>(
            samplePtr,
            IMFSample_AddBuffer_VTableIndex);

        MediaFoundationNativeComBridge.ThrowIfFailed(
            fn(samplePtr, bufferPtr),
            "IMFSample::AddBuffer(DXGI surface buffer)");
    }

    private static void SetSampleTime(IntPtr samplePtr, long sampleTime)
    {
        var fn = MediaFoundationNativeComBridge.ReadVTableFunction<SetSampleTimeNativeDelegate>(
            samplePtr,
            IMFSample_SetSampleTime_VTableIndex);

        MediaFoundationNativeComBridge.ThrowIfFailed(
            fn(samplePtr, sampleTime),
            "IMFSample::SetSampleTime");
    }

    private static void SetSampleDuration(IntPtr samplePtr, long sampleDuration)
    {
        var fn = MediaFoundationNativeComBridge.ReadVTableFunction<SetSampleDurationNativeDelegate>(
            samplePtr,
            IMFSample_SetSampleDuration_VTableIndex);

        MediaFoundationNativeComBridge.ThrowIfFailed(
            fn(samplePtr, sampleDuration),
            "IMFSample::SetSampleDuration");
    }

    /// <summary>
    /// Best-effort byte length estimation for DXGI surface wrapper buffers.
    /// This is not a packed CPU-memory layout guarantee; it is a defensible non-zero length for wrapper buffer semantics.
    /// </summary>
    private static int EstimateCurrentLengthBytes(ID3D11Texture2D texture)
    {
        // Zero dimensions are clamped to 1, so the pixel count is at least 1. Example: 1920x1080
        // gives 2,073,600 pixels. NV12 yields 3,110,400 bytes and P010 yields 6,220,800; any other
        // format uses 4 bytes per pixel, giving 8,294,400.
        Texture2DDescription desc = texture.Description;
        uint width = Math.Max(1u, desc.Width);
        uint height = Math.Max(1u, desc.Height);

        // The product of two uints can exceed the range of long, in which case checked throws
        // OverflowException.
        long pixelCount = checked((long)width * height);
        long estimated = desc.Format switch
        {
            Format.NV12 => pixelCount * 3L / 2L,
            Format.P010 => pixelCount * 3L,
            _ => pixelCount * 4L
        };

        // The native length is a 32-bit int, so larger estimates throw. Example: 32768x32768 at 4
        // bytes is 4,294,967,296, which is above int.MaxValue.
        if (estimated <= 0L || estimated > int.MaxValue)
            throw new InvalidOperationException($"Unsupported DXGI surface byte length for MediaFoundation sample: {estimated}.");

        return (int)estimated;
    }

    /// <summary>
    /// Each delegate mirrors a native method whose first argument is the COM object itself and
    /// whose return value is an HRESULT.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetCurrentLengthNativeDelegate(IntPtr self, int currentLength);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int AddBufferNativeDelegate(IntPtr self, IntPtr buffer);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetSampleTimeNativeDelegate(IntPtr self, long sampleTime);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetSampleDurationNativeDelegate(IntPtr self, long sampleDuration);
}

using System;
using System.Runtime.InteropServices;

namespace RalmeDor.App.RenderEngineV2.NativeGpu.MediaFoundation;

/// <summary>
/// Owns one IMFSample and its DXGI surface IMFMediaBuffer; disposing releases both COM
/// references once.
/// </summary>
public sealed class MediaFoundationSurfaceSampleLease : IDisposable
{
    private IntPtr _samplePointer;
    private IntPtr _bufferPointer;

    public MediaFoundationSurfaceSampleLease(IntPtr samplePointer, IntPtr bufferPointer, int bufferLengthBytes)
    {
        // The buffer pointer may be zero, in which case only the sample is released. The sample
        // pointer may not be zero.
        if (samplePointer == IntPtr.Zero) throw new ArgumentException("Sample pointer is null.", nameof(samplePointer));
        _samplePointer = samplePointer;
        _bufferPointer = bufferPointer;
        BufferLengthBytes = bufferLengthBytes;
    }

    public IntPtr SamplePointer => _samplePointer;

    public int BufferLengthBytes { get; }

    /// <summary>
    /// Interlocked.Exchange lets only the first Dispose call see non-zero pointers, so each
    /// reference is released at most once even under concurrent calls.
    /// </summary>
    public void Dispose()
    {
        IntPtr sample = System.Threading.Interlocked.Exchange(ref _samplePointer, IntPtr.Zero);
        IntPtr buffer = System.Threading.Interlocked.Exchange(ref _bufferPointer, IntPtr.Zero);
        if (sample != IntPtr.Zero) Marshal.Release(sample);
        if (buffer != IntPtr.Zero) Marshal.Release(buffer);
    }
}

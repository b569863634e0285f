/*
 * Builds and leases D3D11 constant buffers. GpuConstantBufferLease wraps a buffer taken from
 * GpuD3D11ResourceCache and, on its first Dispose, hands the buffer and its recorded size back
 * through ReturnConstantBuffer. GpuConstantBufferUtils pads the data to a multiple of 16 bytes and
 * creates a default-usage constant buffer from the padded bytes, counting each creation.
 */
using System;
using System.Collections.Concurrent;
using Serilog;
using SkiaSharp;
using Vortice.Mathematics;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace RalmeDor.App.Effects.Gpu.D3D11;

internal sealed class GpuConstantBufferLease : IDisposable
{
    private readonly GpuD3D11ResourceCache _owner;
    /// <summary>
    /// The size is passed back unchanged on return; the constructor does not check it against the
    /// buffer.
    /// </summary>
    private readonly int _sizeInBytes;
    private bool _returned;
    public ID3D11Buffer Buffer { get; }

    public GpuConstantBufferLease(GpuD3D11ResourceCache owner, ID3D11Buffer buffer, int sizeInBytes)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        Buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
        _sizeInBytes = sizeInBytes;
    }

    public void Dispose()
    {
        // Later Dispose calls do nothing, so a lease returns its buffer at most once; the flag is
        // a plain bool with no locking.
        if (_returned) return;
        _returned = true;
        _owner.ReturnConstantBuffer(Buffer, _sizeInBytes);
    }
}

internal static class GpuConstantBufferUtils
{
    /// <summary>
    /// ByteWidth is the padded length, so 20 bytes of data give a 32-byte buffer.
    /// </summary>
    public static ID3D11Buffer CreateConstantBuffer(ID3D11Device device, byte[] data)
    {
        if (device == null) throw new ArgumentNullException(nameof(device));
        byte[] alignedData = AlignConstantBufferBytes(data);
        var description = new BufferDescription
        {
            Usage = ResourceUsage.Default,
            ByteWidth = (uint)alignedData.Length,
            BindFlags = BindFlags.ConstantBuffer,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None,
            StructureByteStride = 0
        };

        RalmeDor.Core.RenderEngineV2.Gpu.GpuResourceRuntimeCounters.ConstantBufferCreated();
        return VorticeD3D11Factory.CreateBufferFromBytes(device, description, alignedData);
    }

    public static byte[] AlignConstantBufferBytes(byte[] data)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (data.Length == 0) throw new ArgumentException("Constant buffer data cannot be empty.", nameof(data));
        const int alignment = 16;
        // For 20 bytes, (20 + 15) / 16 * 16 = 32, and the 12 padding bytes stay zero. For 32
        // bytes, the input array itself is returned rather than a copy.
        int alignedLength = ((data.Length + alignment - 1) / alignment) * alignment;
        if (alignedLength == data.Length) return data;
        byte[] aligned = new byte[alignedLength];
        Buffer.BlockCopy(data, 0, aligned, 0, data.Length);
        return aligned;
    }
}

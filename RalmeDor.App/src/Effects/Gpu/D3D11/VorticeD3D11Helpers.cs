/*
 * Thin wrappers over Vortice Direct3D 11 calls. VorticeD3D11Context prepares a fullscreen draw and
 * sets or clears pixel-shader slots on a device context. VorticeD3D11Factory checks its arguments,
 * then creates textures, buffers, views, states and shaders. It also maps and unmaps subresource 0
 * and wraps foreign native objects as Vortice interfaces. Argument checks throw .NET exceptions up
 * front, and neither class keeps any state between calls.
 */
using System;
using System.Reflection;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace RalmeDor.App.Effects.Gpu.D3D11;

internal static class VorticeD3D11Context
{
    /// <summary>
    /// Sets a viewport covering width by height pixels with depth range 0 to 1, removes the input
    /// layout, selects triangle lists and unbinds the geometry, hull, domain and compute shaders.
    /// It does not set the vertex or pixel shader, render targets or draw. With no input layout,
    /// the vertex shader has to produce positions without vertex buffer input.
    /// </summary>
    public static void BindFullscreenPipeline(ID3D11DeviceContext context, int width, int height)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        context.RSSetViewport(0f, 0f, width, height, 0f, 1f);
        context.IASetInputLayout(null);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.GSSetShader(null);
        context.HSSetShader(null);
        context.DSSetShader(null);
        context.CSSetShader(null);
    }

    /// <summary>
    /// Rejects negative slots before the cast to uint, which would otherwise turn -1 into a huge
    /// slot number. Passing a null view unbinds the slot.
    /// </summary>
    public static void SetPixelShaderResource(
        ID3D11DeviceContext context,
        int slot,
        ID3D11ShaderResourceView? view)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        if (slot < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(slot));
        }

        context.PSSetShaderResource((uint)slot, view);
    }

    /// <summary>
    /// Applies the same slot check as SetPixelShaderResource, for samplers; a null sampler unbinds
    /// the slot.
    /// </summary>
    public static void SetPixelSampler(
        ID3D11DeviceContext context,
        int slot,
        ID3D11SamplerState? sampler)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        if (slot < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(slot));
        }

        context.PSSetSampler((uint)slot, sampler);
    }

    /// <summary>
    /// Applies the same slot check for pixel constant buffers; a null buffer unbinds the slot.
    /// </summary>
    public static void SetPixelConstantBuffer(
        ID3D11DeviceContext context,
        int slot,
        ID3D11Buffer? buffer)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        if (slot < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(slot));
        }

        context.PSSetConstantBuffer((uint)slot, buffer);
    }

    /// <summary>
    /// Unbinds pixel shader resource slots 0 to 15, sampler slots 0 to 7 and constant buffer slots
    /// 0 to 7. It then removes the shader from all six stages, including vertex and pixel. Slots
    /// above those ranges keep whatever was bound.
    /// </summary>
    public static void ClearPixelBindings(ID3D11DeviceContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        for (int slot = 0; slot <= 15; slot++)
        {
            SetPixelShaderResource(context, slot, null);
        }

        for (int slot = 0; slot <= 7; slot++)
        {
            SetPixelSampler(context, slot, null);
        }

        for (int slot = 0; slot <= 7; slot++)
        {
            SetPixelConstantBuffer(context, slot, null);
        }

        context.PSSetShader(null);
        context.VSSetShader(null);
        context.GSSetShader(null);
        context.HSSetShader(null);
        context.DSSetShader(null);
        context.CSSetShader(null);
    }
}

internal static class VorticeD3D11Factory
{
    public static ID3D11Texture2D CreateTexture2D(ID3D11Device device, Texture2DDescription description)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        return device.CreateTexture2D(description);
    }

    /// <summary>
    /// Pins the array only for the create call, which is when Direct3D reads the initial data. The
    /// slice pitch is the larger of the row pitch and the array length. For example, rowPitch 1024
    /// with 4096 bytes gives 4096, while a 512-byte array with rowPitch 1024 gives 1024.
    /// </summary>
    public static unsafe ID3D11Texture2D CreateTexture2DFromBytes(
        ID3D11Device device,
        Texture2DDescription description,
        byte[] data,
        int rowPitch)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        if (rowPitch <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rowPitch));
        }

        fixed (byte* ptr = data)
        {
            var initialData = new SubresourceData((IntPtr)ptr, (uint)rowPitch, (uint)Math.Max(rowPitch, data.Length));
            return device.CreateTexture2D(description, initialData);
        }
    }

    public static ID3D11Buffer CreateBuffer(ID3D11Device device, BufferDescription description)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        return device.CreateBuffer(description);
    }

    public static ID3D11RasterizerState CreateRasterizerState(ID3D11Device device, RasterizerDescription description)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        return device.CreateRasterizerState(description);
    }

    /// <summary>
    /// No pitch is passed, so the buffer size comes from the description's byte width, and the
    /// array should be at least that long.
    /// </summary>
    public static unsafe ID3D11Buffer CreateBufferFromBytes(
        ID3D11Device device,
        BufferDescription description,
        byte[] data)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        fixed (byte* ptr = data)
        {
            var initialData = new SubresourceData((IntPtr)ptr);
            return device.CreateBuffer(description, initialData);
        }
    }

    /// <summary>
    /// Null or empty bytecode is rejected with an ArgumentException before the device is called;
    /// CreateVertexShader below does the same.
    /// </summary>
    public static ID3D11PixelShader CreatePixelShader(ID3D11Device device, byte[] bytecode)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        if (bytecode == null || bytecode.Length == 0)
        {
            throw new ArgumentException("Pixel shader bytecode is empty.", nameof(bytecode));
        }

        return device.CreatePixelShader(bytecode);
    }

    public static ID3D11VertexShader CreateVertexShader(ID3D11Device device, byte[] bytecode)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        if (bytecode == null || bytecode.Length == 0)
        {
            throw new ArgumentException("Vertex shader bytecode is empty.", nameof(bytecode));
        }

        return device.CreateVertexShader(bytecode);
    }

    public static ID3D11ShaderResourceView CreateShaderResourceView(ID3D11Device device, ID3D11Texture2D texture)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        if (texture == null)
        {
            throw new ArgumentNullException(nameof(texture));
        }

        return device.CreateShaderResourceView(texture);
    }

    public static ID3D11ShaderResourceView CreateShaderResourceView(
        ID3D11Device device,
        ID3D11Texture2D texture,
        ShaderResourceViewDescription description)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        if (texture == null)
        {
            throw new ArgumentNullException(nameof(texture));
        }

        return device.CreateShaderResourceView(texture, description);
    }

    public static ID3D11RenderTargetView CreateRenderTargetView(ID3D11Device device, ID3D11Texture2D texture)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        if (texture == null)
        {
            throw new ArgumentNullException(nameof(texture));
        }

        return device.CreateRenderTargetView(texture);
    }

    public static ID3D11SamplerState CreateSamplerState(ID3D11Device device, SamplerDescription description)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        return device.CreateSamplerState(description);
    }

    /// <summary>
    /// Maps subresource 0 only, which is the whole buffer or a texture's first subresource.
    /// CheckError turns a failed result into an exception, so no mapping is returned on failure.
    /// Each successful Map should be paired with Unmap on the same resource.
    /// </summary>
    public static MappedSubresource Map(
        ID3D11DeviceContext context,
        ID3D11Resource resource,
        MapMode mode,
        MapFlags flags = MapFlags.None)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        if (resource == null)
        {
            throw new ArgumentNullException(nameof(resource));
        }

        context.Map(resource, 0, mode, flags, out MappedSubresource mappedResource).CheckError();
        return mappedResource;
    }

    public static void Unmap(ID3D11DeviceContext context, ID3D11Resource resource)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        if (resource == null)
        {
            throw new ArgumentNullException(nameof(resource));
        }

        context.Unmap(resource, 0);
    }

    /// <summary>
    /// Returns the object unchanged if it is already a Vortice device. Otherwise it reads a
    /// NativePointer property by reflection and wraps that pointer. Null input, a missing or zero
    /// pointer, or a wrapper constructor that throws all give null rather than an exception.
    /// </summary>
    public static ID3D11Device? TryWrapDevice(object? nativeDevice)
    {
        if (nativeDevice == null)
        {
            return null;
        }

        if (nativeDevice is ID3D11Device direct)
        {
            return direct;
        }

        IntPtr pointer = TryReadNativePointer(nativeDevice);
        if (pointer == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            return new ID3D11Device(pointer);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Follows the same steps as TryWrapDevice, but for a 2D texture.
    /// </summary>
    public static ID3D11Texture2D? TryWrapTexture2D(object? nativeResource)
    {
        if (nativeResource == null)
        {
            return null;
        }

        if (nativeResource is ID3D11Texture2D direct)
        {
            return direct;
        }

        IntPtr pointer = TryReadNativePointer(nativeResource);
        if (pointer == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            return new ID3D11Texture2D(pointer);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Looks for an instance property named NativePointer, public or not, on the object's runtime
    /// type. A missing property, a null value or any value that is not an IntPtr gives IntPtr.Zero.
    /// </summary>
    public static IntPtr TryReadNativePointer(object? nativeResource)
    {
        if (nativeResource == null)
        {
            return IntPtr.Zero;
        }

        PropertyInfo? property = nativeResource.GetType().GetProperty(
            "NativePointer",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        object? value = property?.GetValue(nativeResource);
        if (value is IntPtr pointer)
        {
            return pointer;
        }

        return IntPtr.Zero;
    }
}

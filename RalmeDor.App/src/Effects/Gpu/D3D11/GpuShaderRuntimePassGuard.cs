using System;
using Serilog;
using RalmeDor.Core.RenderEngineV2.Gpu;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using Color = Vortice.Mathematics.Color4;

namespace RalmeDor.App.Effects.Gpu.D3D11;

/// <summary>
/// GPU SRV/RTV alias protection for fullscreen passes.
///
/// If a pass writes to the same D3D11 resource that is also bound as an input SRV,
/// a later pass can receive a zero/stale frame. Such a pass is blocked with an error.
/// </summary>
internal static class GpuShaderRuntimePassGuard
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(GpuShaderRuntimePassGuard));

    /// <summary>
    /// Resets pipeline state, rejects output aliasing any input, then binds, clears and sizes the
    /// output and sets the pixel shader. Non-positive sizes throw.
    /// </summary>
    public static void PrepareFullscreenPass(
        ID3D11DeviceContext context,
        ID3D11RenderTargetView rtv,
        ID3D11PixelShader pixelShader,
        int width,
        int height,
        string kernelOrLabel,
        params ID3D11ShaderResourceView?[] inputSrvs)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));
        if (rtv == null) throw new ArgumentNullException(nameof(rtv));
        if (pixelShader == null) throw new ArgumentNullException(nameof(pixelShader));
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));

        // A pass must never leave SRVs bound across the output boundary.
        // If an SRV is still bound while the next pass clears/binds a RTV,
        // D3D11 can warn about SRV-and-RTV hazards and the pass may
        // read stale/zero data.
        VorticeD3D11Context.ClearPixelBindings(context);
        // The old output is unbound before the alias check so nothing from the previous pass stays
        // attached.
        context.UnsetRenderTargets();

        // Effect kernels own their alpha result, so they must not inherit
        // any blend or depth state. Both are reset before binding the output.
        context.OMSetDepthStencilState(null, 0);
        context.OMSetBlendState(null);

        // Writing a resource that is also being sampled is blocked with an exception instead of
        // being rendered.
        if (TryDetectSrvRtvAlias(rtv, inputSrvs, out var aliasReason))
        {
            Log.Error("[GPU_SHADER_RESOURCE_ALIAS_BLOCKED] Kernel={Kernel} Size={W}x{H} Reason={Reason}",
                Safe(kernelOrLabel), width, height, aliasReason);
            throw new InvalidOperationException("[GPU_SHADER_RESOURCE_ALIAS_BLOCKED] " + aliasReason);
        }

        context.OMSetRenderTargets(rtv);
        // The output is cleared to opaque black, so pixels the shader does not write are black
        // rather than stale.
        context.ClearRenderTargetView(rtv, new Color(0f, 0f, 0f, 1f));
        context.RSSetViewport(0, 0, width, height);

        // No input layout is bound. The vertex shader is expected to build the fullscreen triangle
        // from vertex IDs alone.
        context.IASetInputLayout(null);
        context.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleList);
        context.GSSetShader(null);
        context.HSSetShader(null);
        context.DSSetShader(null);
        context.CSSetShader(null);
        context.PSSetShader(pixelShader);
    }

    public static void FinishFullscreenPass(ID3D11DeviceContext context, bool flushAtEnd)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        // Unbind PS SRVs/samplers and the output so the next pass never
        // writes a RTV while one of this pass's SRVs is still active.
        VorticeD3D11Context.ClearPixelBindings(context);
        context.OMSetDepthStencilState(null, 0);
        context.OMSetBlendState(null);
        context.UnsetRenderTargets();

        // Without a flush the commands stay queued, and the counter records each flush that was
        // skipped.
        if (flushAtEnd) context.Flush();
        else GpuResourceRuntimeCounters.SurfaceBatchFlushSuppressed();
    }

    private static bool TryDetectSrvRtvAlias(
        ID3D11RenderTargetView rtv,
        ID3D11ShaderResourceView?[]? inputSrvs,
        out string reason)
    {
        reason = string.Empty;

        var rtvResource = TryGetViewResourcePointer(rtv);
        // If the output resource cannot be resolved, no alias can be detected and the pass is
        // allowed.
        if (rtvResource == IntPtr.Zero || inputSrvs == null || inputSrvs.Length == 0) return false;

        for (int i = 0; i < inputSrvs.Length; i++)
        {
            var srv = inputSrvs[i];
            if (srv == null) continue;

            var srvResource = TryGetViewResourcePointer(srv);
            if (srvResource != IntPtr.Zero && srvResource == rtvResource)
            {
                reason = $"Input SRV t{i} and output RTV resolve to the same D3D11 resource.";
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses reflection across several property names. It returns zero when none yields a native
    /// pointer.
    /// </summary>
    private static IntPtr TryGetViewResourcePointer(object view)
    {
        try
        {
            var type = view.GetType();
            foreach (var propertyName in new[] { "Resource", "Texture", "Texture2D" })
            {
                var prop = type.GetProperty(propertyName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                var value = prop?.GetValue(view);
                var ptr = TryReadNativePointer(value);
                (value as IDisposable)?.Dispose();
                if (ptr != IntPtr.Zero) return ptr;
            }
        }
        catch
        {
            // Diagnostics only; the wrapper may not expose the underlying resource.
        }

        return IntPtr.Zero;
    }

    private static IntPtr TryReadNativePointer(object? value)
    {
        if (value == null) return IntPtr.Zero;
        if (value is IntPtr ip) return ip;

        var valueType = value.GetType();
        var nativeProp = valueType.GetProperty("NativePointer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        var nativeValue = nativeProp?.GetValue(value);
        if (nativeValue is IntPtr nativeIp) return nativeIp;
        if (nativeValue is nint nativeNint) return nativeNint;
        return IntPtr.Zero;
    }

    private static string Safe(string? value) => string.IsNullOrWhiteSpace(value) ? "UnknownShader" : value.Trim();
}

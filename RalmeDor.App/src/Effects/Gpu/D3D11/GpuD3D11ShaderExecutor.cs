/*
 * Holds a D3D11 device and context and runs single- and dual-input fullscreen pixel-shader passes
 * on them. Each pass checks disposal, lets GpuShaderRuntimePassGuard prepare the context, binds
 * inputs at t0 (and t1), the runtime material atlas at t3/t7, sampler s0 and constant buffer b0,
 * then hands the draw to GpuFullscreenPass and lets the guard finish. The surface-graph and
 * material passes of the same class share these fields and this order. Dispose releases the atlas
 * provider, registry, vertex shader, context, device and fullscreen pass in sequence, logging
 * failures instead of throwing.
 */
using Serilog;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using RalmeDor.Core.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
namespace RalmeDor.App.Effects.Gpu.D3D11;

/// <summary>
/// Executes HLSL D3D11 shaders on WPF/D3D11 textures with correct viewport/scissor/input assembler setup.
/// </summary>
public sealed partial class GpuD3D11ShaderExecutor : IDisposable
{
    /// <summary>
    /// Performs the target clear, state setup and three-vertex draw for every pass in this class.
    /// </summary>
    private readonly GpuFullscreenPass _fullscreenPass;

    private bool _disposed;
    private ID3D11VertexShader? _fullscreenVs;
    /// <summary>
    /// Supplies the runtime material atlas SRV that the passes bind at t3 and t7.
    /// </summary>
    private readonly GpuHeroFxMaterialAtlasSrvProvider _heroFxMaterialAtlasProvider;
    /// <summary>
    /// Resolves material texture requests to SRVs for RunFullscreenMaterialPass.
    /// </summary>
    private readonly GpuMaterialTextureRegistry _materialTextureRegistry;

    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }

    public void RunFullscreenPass(
        ID3D11RenderTargetView rtv,
        ID3D11PixelShader pixelShader,
        ID3D11ShaderResourceView inputSrv,
        ID3D11SamplerState sampler,
        ID3D11Buffer constantBuffer,
        int width,
        int height,
        bool flushAtEnd = true)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(GpuD3D11ShaderExecutor));

        GpuShaderRuntimePassGuard.PrepareFullscreenPass(
            Context,
            rtv,
            pixelShader,
            width,
            height,
            "FullscreenPass",
            inputSrv);

        VorticeD3D11Context.SetPixelShaderResource(Context, 0, inputSrv);
        // The result is ignored. With no atlas available, t3 and t7 keep whatever was bound
        // before.
        BindRuntimeMaterialAtlasForLegacyPass();
        // Only s0 is bound here, while the multi-texture passes also bind s1.
        VorticeD3D11Context.SetPixelSampler(Context, 0, sampler);
        VorticeD3D11Context.SetPixelConstantBuffer(Context, 0, constantBuffer);

        _fullscreenPass.Draw(rtv, pixelShader, width, height);

        GpuShaderRuntimePassGuard.FinishFullscreenPass(
            Context,
            flushAtEnd);
    }

    /// <summary>
    /// Same sequence as the single-input overload, with the second input at t1. Both inputs are
    /// handed to the guard.
    /// </summary>
    public void RunFullscreenPass(
        ID3D11RenderTargetView rtv,
        ID3D11PixelShader pixelShader,
        ID3D11ShaderResourceView inputSrv0,
        ID3D11ShaderResourceView inputSrv1,
        ID3D11SamplerState sampler,
        ID3D11Buffer constantBuffer,
        int width,
        int height,
        bool flushAtEnd = true)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(GpuD3D11ShaderExecutor));

        GpuShaderRuntimePassGuard.PrepareFullscreenPass(
            Context,
            rtv,
            pixelShader,
            width,
            height,
            "FullscreenPassDual",
            inputSrv0,
            inputSrv1);

        VorticeD3D11Context.SetPixelShaderResource(Context, 0, inputSrv0);
        VorticeD3D11Context.SetPixelShaderResource(Context, 1, inputSrv1);

        BindRuntimeMaterialAtlasForLegacyPass();
        VorticeD3D11Context.SetPixelSampler(Context, 0, sampler);
        VorticeD3D11Context.SetPixelConstantBuffer(Context, 0, constantBuffer);

        _fullscreenPass.Draw(rtv, pixelShader, width, height);

        GpuShaderRuntimePassGuard.FinishFullscreenPass(
            Context,
            flushAtEnd);
    }

    /// <summary>
    /// Takes the first manifest resource whose name ends with suffix, compared case-insensitively.
    /// If several match, whichever the assembly lists first wins, while GpuFullscreenPass's loader
    /// rejects such ambiguity.
    /// </summary>
    private static byte[] LoadEmbeddedBytesBySuffix(string suffix)
    {
        Assembly asm = typeof(GpuD3D11ShaderExecutor).Assembly;

        string? resName = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

        if (resName == null)
            throw new FileNotFoundException($"Embedded resource '{suffix}' not found.");

        using Stream? s = asm.GetManifestResourceStream(resName);
        if (s == null)
            throw new InvalidOperationException($"Stream null: {resName}");

        using MemoryStream ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // The flag is set before anything is released, so a repeated call returns early even if
        // the first one threw partway.
        _disposed = true;

        try
        {
            _heroFxMaterialAtlasProvider?.Dispose();
            _materialTextureRegistry?.Dispose();
            _fullscreenVs?.Dispose();
            // ClearState unbinds everything from the context, then Flush submits pending commands
            // before the context is released.
            Context?.ClearState();
            Context?.Flush();
            Context?.Dispose();
            Device?.Dispose();
            _fullscreenPass?.Dispose();
        }
        catch (Exception ex)
        {
            // An exception here stops the remaining releases in the sequence. It is logged and not
            // rethrown.
            Log.Error(ex, "[GPU_EXECUTOR_DISPOSE_FAIL]");
        }
    }

    private static readonly global::Serilog.ILogger Log = global::Serilog.Log.ForContext<GpuD3D11ShaderExecutor>();
}

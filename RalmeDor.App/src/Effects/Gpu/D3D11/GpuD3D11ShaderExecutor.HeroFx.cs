/*
 * Adds two multi-texture fullscreen passes to the executor, plus the helper that binds the shared
 * material atlas. Both public passes follow the same order: check disposal, let
 * GpuShaderRuntimePassGuard prepare the context, bind inputs, samplers and constant buffer, write
 * throttled logs, draw through _fullscreenPass, then let the guard finish the pass. The
 * surface-graph pass binds the caller's SRVs by list position and then the runtime atlas at t3 and
 * t7. When the provider has an atlas, it replaces whatever caller input sat at t3 or t7. The
 * material pass resolves each requested texture through the material texture registry and counts
 * bound and fallback slots for its log line.
 */
using Serilog;
using RalmeDor.Core.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Vortice.Direct3D11;
using Vortice.Mathematics;

namespace RalmeDor.App.Effects.Gpu.D3D11;

/// <summary>
/// HeroFX-specific D3D11 helpers.
/// </summary>
public sealed partial class GpuD3D11ShaderExecutor
{
    /// <summary>
    /// HeroFX-only multi-texture pass. The normal slot0/slot1 path remains untouched.
    /// Additional SRVs are bound at slots 2..7.
    /// </summary>
    public void RunFullscreenHeroFxSurfaceGraphPass(
        ID3D11RenderTargetView rtv,
        ID3D11PixelShader pixelShader,
        IReadOnlyList<ID3D11ShaderResourceView?> inputSrvs,
        ID3D11SamplerState sampler,
        ID3D11Buffer constantBuffer,
        int width,
        int height,
        string debugLabel,
        bool flushAtEnd = true)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(GpuD3D11ShaderExecutor));

        // Only t0 is mandatory. Later entries may be null, and the binding loop below skips them.
        if (inputSrvs is null || inputSrvs.Count == 0 || inputSrvs[0] is null)
            throw new ArgumentException("HeroFX SurfaceGraph requires at least t0.", nameof(inputSrvs));

        // At most eight inputs are kept, for t0..t7. With ten inputs, entries 8 and 9 are dropped.
        // The null-forgiving operator only silences the compiler, so null entries stay in the
        // array and reach the guard as they are.
        ID3D11ShaderResourceView[] safeInputs = inputSrvs.Take(8).ToArray()!;
        GpuShaderRuntimePassGuard.PrepareFullscreenPass(
            Context,
            rtv,
            pixelShader,
            width,
            height,
            string.IsNullOrWhiteSpace(debugLabel) ? "HeroFxSurfaceGraph" : debugLabel,
            safeInputs);

        // The slot index equals the list position. A null at position 2 leaves t2 untouched by
        // this loop, while position 3 still goes to t3.
        for (int i = 0; i < safeInputs.Length; i++)
        {
            if (safeInputs[i] is not null)
                VorticeD3D11Context.SetPixelShaderResource(Context, i, safeInputs[i]);
        }

        // This runs after the caller inputs, so an available atlas overwrites caller entries at t3
        // and t7. The returned flag only feeds the two log lines.
        bool materialAtlasBound = BindRuntimeMaterialAtlasForLegacyPass();

        // The same sampler goes to s0 and s1, so shaders declaring either register sample
        // identically.
        VorticeD3D11Context.SetPixelSampler(Context, 0, sampler);
        VorticeD3D11Context.SetPixelSampler(Context, 1, sampler);
        VorticeD3D11Context.SetPixelConstantBuffer(Context, 0, constantBuffer);

        // The throttle key combines label and size, so each distinct label and size pair is
        // throttled separately.
        if (LogThrottle.ShouldLog($"HEROFX_SURFACEGRAPH_BIND|{debugLabel}|{width}x{height}", TimeSpan.FromSeconds(10), out _))
        {
            Log.Debug(
                "[HEROFX_SURFACEGRAPH_BIND] Label={Label} Inputs={Inputs} Size={W}x{H} MaterialAtlasV1={MaterialAtlasV1} MaterialAtlasBound={MaterialAtlasBound} Slots=t0,t1,t2,t3,t4,t5,t7",
                debugLabel,
                string.Join(",", safeInputs.Select((s, i) => s is not null ? $"t{i}" : $"t{i}:null")),
                width,
                height,
                true,
                materialAtlasBound);
        }

        if (LogThrottle.ShouldLog($"HEROFX_MATERIAL_ATLAS_RUNTIME|{debugLabel}|{width}x{height}", TimeSpan.FromSeconds(12), out _))
        {
            // Fallbacks is 1 when no atlas was bound and 0 otherwise.
            Log.Information(
                "[HEROFX_MATERIAL_ATLAS_RUNTIME] Label={Label} MaterialAtlasV1=true Bound={Bound} Fallbacks={Fallbacks} PreviewFinalParity=true Source=RuntimeMasterAtlas",
                debugLabel,
                materialAtlasBound,
                materialAtlasBound ? 0 : 1);
        }

        // Draw clears the target and draws, then unbinds only t0, s0, b0 and the pixel shader. The
        // other slots bound above are not reset by Draw.
        _fullscreenPass.Draw(rtv, pixelShader, width, height);

        GpuShaderRuntimePassGuard.FinishFullscreenPass(
            Context,
            flushAtEnd);
    }

    /// <summary>
    /// User Effect Workbench material pass. This is intentionally an opt-in path for user
    /// FX shaders; normal media FX continue through the legacy input/config pass methods.
    /// Missing material textures are counted as fallbacks and logged.
    /// </summary>
    public void RunFullscreenMaterialPass(
        ID3D11RenderTargetView rtv,
        ID3D11PixelShader pixelShader,
        ID3D11ShaderResourceView sourceSrv,
        MaterialBindingSet bindingSet,
        ID3D11SamplerState sampler,
        ID3D11Buffer constantBuffer,
        int width,
        int height,
        bool flushAtEnd = true)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(GpuD3D11ShaderExecutor));
        // Only the source SRV is required. A null binding set is replaced by
        // MaterialBindingSet.Empty, and missing material textures are counted as fallbacks rather
        // than rejected.
        if (sourceSrv is null)
            throw new ArgumentNullException(nameof(sourceSrv));

        MaterialBindingSet safeBindingSet = bindingSet ?? MaterialBindingSet.Empty;
        int bound = 0;
        int fallbacks = 0;
        // Collects one registry status per request, comma-separated. For example, statuses "a"
        // then "b" give "a,b".
        string resolved = string.Empty;

        // The same "MaterialPass" fallback label is used again in the log below.
        GpuShaderRuntimePassGuard.PrepareFullscreenPass(
            Context,
            rtv,
            pixelShader,
            width,
            height,
            string.IsNullOrWhiteSpace(safeBindingSet.DebugLabel) ? "MaterialPass" : safeBindingSet.DebugLabel,
            sourceSrv);

        VorticeD3D11Context.SetPixelShaderResource(Context, 0, sourceSrv);
        VorticeD3D11Context.SetPixelSampler(Context, 0, sampler);
        VorticeD3D11Context.SetPixelSampler(Context, 1, sampler);
        VorticeD3D11Context.SetPixelConstantBuffer(Context, 0, constantBuffer);

        foreach (MaterialTextureBindingRequest request in safeBindingSet.EnumerateRequests())
        {
            // The registry applies the set's MissingPolicy and returns a status for each request,
            // whether or not an SRV comes back.
            ID3D11ShaderResourceView? srv = _materialTextureRegistry.TryGetSrv(
                request.Texture,
                safeBindingSet.MissingPolicy,
                out string status);

            resolved += string.IsNullOrEmpty(resolved) ? status : "," + status;
            // A null SRV leaves that slot as it was and adds one fallback.
            if (srv is null)
            {
                fallbacks++;
                continue;
            }

            // The numeric value of the slot enum is used directly as the t-register index.
            int safeSlot = (int)request.Slot;
            VorticeD3D11Context.SetPixelShaderResource(Context, safeSlot, srv);
            bound++;

            // An atlas request is also mirrored to t7 for kernels that read the legacy register.
            // It still counts once in bound.
            if (request.Slot == MaterialTextureSlot.MaterialAtlas)
                VorticeD3D11Context.SetPixelShaderResource(Context, 7, srv);
        }

        // When the set names no atlas and opts in, the provider's runtime atlas fills t3 and t7,
        // the same registers BindRuntimeMaterialAtlasForLegacyPass uses.
        if (safeBindingSet.MaterialAtlas is null && safeBindingSet.BindRuntimeMasterAtlasWhenMissing)
        {
            ID3D11ShaderResourceView? atlasSrv = _heroFxMaterialAtlasProvider.TryGetMaterialAtlasSrv();
            if (atlasSrv is not null)
            {
                VorticeD3D11Context.SetPixelShaderResource(Context, 3, atlasSrv);
                VorticeD3D11Context.SetPixelShaderResource(Context, 7, atlasSrv);
                bound++;
            }
            else
            {
                // The set opted in, but the provider has no atlas, so this counts one more
                // fallback.
                fallbacks++;
            }
        }

        if (LogThrottle.ShouldLog($"GPU_MATERIAL_BINDING_SET|{safeBindingSet.DebugLabel}|{width}x{height}", TimeSpan.FromSeconds(10), out _))
        {
            Log.Information(
                "[GPU_MATERIAL_BINDING_SET] Label={Label} Bound={Bound} Fallbacks={Fallbacks} Policy={Policy} SharedShaderData={SharedShaderData} SharedEffect={SharedEffect} Protection={Protection} SourcePreserving={SourcePreserving} Quality={Quality} Slots=t0,t1,t2,t3,t4 Legacy=t7 Status={Status}",
                string.IsNullOrWhiteSpace(safeBindingSet.DebugLabel) ? "MaterialPass" : safeBindingSet.DebugLabel,
                bound,
                fallbacks,
                safeBindingSet.MissingPolicy,
                safeBindingSet.HasSharedShaderData,
                string.IsNullOrWhiteSpace(safeBindingSet.SharedShaderEffectId) ? "<none>" : safeBindingSet.SharedShaderEffectId,
                safeBindingSet.SharedShaderProtectionReady,
                safeBindingSet.SharedShaderSourcePreserving,
                string.IsNullOrWhiteSpace(safeBindingSet.SharedShaderQualityPolicy) ? "<none>" : safeBindingSet.SharedShaderQualityPolicy,
                resolved);
        }

        _fullscreenPass.Draw(rtv, pixelShader, width, height);

        GpuShaderRuntimePassGuard.FinishFullscreenPass(
            Context,
            flushAtEnd);
    }

    /// <summary>
    /// Returns false without touching any slot when the provider has no atlas. Otherwise it binds
    /// the same SRV to both registers and returns true.
    /// </summary>
    private bool BindRuntimeMaterialAtlasForLegacyPass()
    {
        ID3D11ShaderResourceView? atlasSrv = _heroFxMaterialAtlasProvider.TryGetMaterialAtlasSrv();
        if (atlasSrv is null)
            return false;

        // Primary HeroFX material atlas slot.
        VorticeD3D11Context.SetPixelShaderResource(Context, 3, atlasSrv);
        // Legacy compatibility slot for kernels that used t7/LineMaterial naming.
        VorticeD3D11Context.SetPixelShaderResource(Context, 7, atlasSrv);
        return true;
    }

    /// <summary>
    /// Unbinds t0..t8, both samplers, b0, both shaders and the render targets, covering every
    /// binding the passes in this class set.
    /// </summary>
    private void ClearMaterialBindings()
    {
        for (int slot = 0; slot <= 8; slot++)
        {
            VorticeD3D11Context.SetPixelShaderResource(Context, slot, null);
        }

        VorticeD3D11Context.SetPixelSampler(Context, 0, null);
        VorticeD3D11Context.SetPixelSampler(Context, 1, null);
        VorticeD3D11Context.SetPixelConstantBuffer(Context, 0, null);
        Context.PSSetShader(null);
        Context.VSSetShader(null);
        Context.UnsetRenderTargets();
    }
}

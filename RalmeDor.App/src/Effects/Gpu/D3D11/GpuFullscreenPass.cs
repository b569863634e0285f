/*
 * Draws one fullscreen triangle using a vertex shader loaded once from an embedded .cso resource
 * and a solid rasterizer state with no culling. The constructor creates both objects. Draw
 * validates its arguments, binds and clears the target, sets viewport, topology and states, draws
 * three vertices without a vertex buffer or input layout, then unbinds t0, s0, b0 and the pixel
 * shader. Callers must bind their shader resources, samplers and constant buffer before calling
 * Draw. Dispose releases only the two owned objects, once.
 */
using Serilog;
using SharpGen.Runtime;
using RalmeDor.Core.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Mathematics;

namespace RalmeDor.App.Effects.Gpu.D3D11
{
    /// <summary>
    /// Internal object used by GpuD3D11ShaderExecutor to draw a fullscreen triangle.
    /// Owns its own vertex shader and rasterizer state and disposes them.
    /// </summary>
    internal sealed class GpuFullscreenPass : IDisposable
    {
        // Embedded resource location:
        // .../Effects/Gpu/Shader/FullscreenTriangleVS.cso
        private const string RequiredNamespacePrefix = "RalmeDor.App.Effects.Gpu.Shader.";

        /// <summary>
        /// Combined with the prefix, the lookup must match exactly one resource ending in
        /// "RalmeDor.App.Effects.Gpu.Shader.FullscreenTriangleVS.cso".
        /// </summary>
        private const string VertexShaderFileName = "FullscreenTriangleVS.cso";

        /// <summary>
        /// The device and context are borrowed from the caller and are never disposed here.
        /// </summary>
        private readonly ID3D11Device _device;
        private readonly ID3D11DeviceContext _ctx;

        private readonly ID3D11VertexShader _vertexShader;

        private readonly ID3D11RasterizerState _rasterNoCull;

        private bool _disposed;

        public GpuFullscreenPass(ID3D11Device device, ID3D11DeviceContext ctx)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));

            // Load vertex shader once
            byte[] vsBytes = LoadEmbeddedKernelBytes(VertexShaderFileName);
            _vertexShader = VorticeD3D11Factory.CreateVertexShader(_device, vsBytes);

            // CullMode.None draws the triangle whatever its winding. Scissor is off, so only the
            // viewport bounds the output, and Draw binds no depth-stencil view.
            RasterizerDescription rasterDesc = new RasterizerDescription(CullMode.None, FillMode.Solid)
            {
                FrontCounterClockwise = false,
                DepthClipEnable = true,
                ScissorEnable = false,
                MultisampleEnable = false,
                AntialiasedLineEnable = false
            };

            _rasterNoCull = VorticeD3D11Factory.CreateRasterizerState(_device, rasterDesc);
        }

        public void Draw(
            ID3D11RenderTargetView outputRtv,
            ID3D11PixelShader pixelShader,
            int width,
            int height)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(GpuFullscreenPass));

            if (outputRtv is null)
                throw new ArgumentNullException(nameof(outputRtv));
            if (pixelShader is null)
                throw new ArgumentNullException(nameof(pixelShader));
            // Zero or negative sizes are rejected before any context state changes.
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));

            // Setup pipeline
            _ctx.OMSetRenderTargets(outputRtv, null);

            // Clear render target
            bool debugMagenta = string.Equals(
                Environment.GetEnvironmentVariable("OBVOVO_GPU_DEBUG_MAGENTA_CLEAR"),
                "1",
                StringComparison.OrdinalIgnoreCase);

            // The target is cleared before every draw, so the pass never blends over earlier
            // contents; setting OBVOVO_GPU_DEBUG_MAGENTA_CLEAR to 1 clears to opaque magenta
            // so undrawn pixels stand out.
            _ctx.ClearRenderTargetView(outputRtv, debugMagenta
                ? new Color4(1.0f, 0.0f, 1.0f, 1.0f)
                : new Color4(0.0f, 0.0f, 0.0f, 0.0f));

            // Setup viewport scale
            _ctx.RSSetViewport(0.0f, 0.0f, width, height, 0.0f, 1.0f);

            // Setup states: Rasterizer, InputLayout, Topology
            _ctx.IASetInputLayout(null);
            // With a null input layout and no vertex buffer set here, the three vertices carry no
            // attributes, so the vertex shader must produce positions by itself.
            _ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);

            // Null depth-stencil and blend states select the D3D11 defaults. Default blending
            // writes pixel shader output straight to the freshly cleared target.
            _ctx.OMSetDepthStencilState(null);
            _ctx.RSSetState(_rasterNoCull);

            // No blending needed if output is fresh
            _ctx.OMSetBlendState(null);

            // Set shaders
            _ctx.VSSetShader(_vertexShader);
            _ctx.PSSetShader(pixelShader);

            // Draw 3 vertices (Fullscreen Triangle)
            _ctx.Draw(3, 0);

            // Cleanup slots so we don't hold dangling references
            VorticeD3D11Context.SetPixelShaderResource(_ctx, 0, null);
            // Only slot 0 resources are cleared here. Higher t-slots, s1 and the vertex shader
            // stay bound until something else resets them.
            VorticeD3D11Context.SetPixelSampler(_ctx, 0, null);
            VorticeD3D11Context.SetPixelConstantBuffer(_ctx, 0, null);
            _ctx.PSSetShader(null);
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Set first, so later Draw calls throw ObjectDisposedException even if releasing
            // fails.
            _disposed = true;

            try
            {
                // Any exception during release is swallowed, so Dispose never throws.
                _rasterNoCull?.Dispose();
                _vertexShader?.Dispose();
            }
            catch { }
        }

        // ------------------------------------------------------------
        // Embedded kernel loader
        // ------------------------------------------------------------
        private static byte[] LoadEmbeddedKernelBytes(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("Kernel file name is required.", nameof(fileName));

            Assembly asm = typeof(GpuFullscreenPass).Assembly;
            string expectedSuffix = RequiredNamespacePrefix + fileName;

            // The name must end with prefix plus file name, compared case-insensitively. Exactly
            // one match is accepted: zero and several both throw.
            string[] matches = asm.GetManifestResourceNames()
                .Where(n => n.EndsWith(expectedSuffix, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            if (matches.Length == 0)
            {
                // Lists every resource under the prefix, sorted, so the exception shows what is
                // actually embedded.
                string available = string.Join("\n",
                    asm.GetManifestResourceNames()
                        .Where(n => n.StartsWith(RequiredNamespacePrefix, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(x => x));
                throw new FileNotFoundException(
                    $"[GPU_KERNEL_MISSING] Embedded kernel '{fileName}' not found under '{RequiredNamespacePrefix}'.\n" +
                    $"Available:\n{available}");
            }

            if (matches.Length > 1)
            {
                // Several matches would make the chosen shader depend on resource order, so the
                // error lists them all instead.
                throw new InvalidOperationException(
                    $"[GPU_KERNEL_AMBIGUOUS] Multiple embedded kernels match '{fileName}':\n" +
                    string.Join("\n", matches));
            }

            string resName = matches[0];

            using Stream? s = asm.GetManifestResourceStream(resName);
            if (s == null)
                throw new InvalidOperationException($"[GPU_KERNEL_STREAM_NULL] {resName}");

            using MemoryStream ms = new();
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }
}

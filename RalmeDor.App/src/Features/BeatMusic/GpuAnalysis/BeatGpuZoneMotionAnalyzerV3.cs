/*
 * Measures motion and brightness between two 160x90 GPU frames in 15 zones and turns the result
 * into a beat motion sample. TryAnalyzePair checks the sizes and runs an inline pixel shader over
 * a 15x1 target, one pixel per zone, using both frames. GetBytecode compiles that shader once and
 * caches it. The call reads the 15 pixels back and BuildSample maps their channels into the
 * sample. Exceptions are logged and returned as false with a reason.
 */
using Serilog;
using RalmeDor.App.Effects.Gpu.D3D11;
using System;
using Vortice.Direct3D11;

namespace RalmeDor.App.Features.BeatMusic.GpuAnalysis;

/// <summary>
/// Native D3D11 Feature-1 analyzer.
///
/// The sampling pass runs on GPU and reduces each 160x90 source frame into
/// 15 motion/color zones. Only 15 RGBA pixels are read back for beat analysis.
/// No CPU pixel scan over the full frame happens in this analyzer.
/// </summary>
internal static class BeatGpuZoneMotionAnalyzerV3
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(BeatGpuZoneMotionAnalyzerV3));
    /// <summary>
    /// Width of the output row; the shader uses each pixel column as a zone id, so this must match
    /// the 15 cases in the HLSL Zone function.
    /// </summary>
    private const int ZoneCount = 15;
    private static readonly object ShaderGate = new();
    private static byte[]? _bytecode;

    public static bool TryAnalyzePair(
        ID3D11Texture2D? previous,
        ID3D11Texture2D? current,
        double timeSeconds,
        out BeatGpuZoneMotionSample? sample,
        out string reason)
    {
        sample = null;
        reason = string.Empty;
        if (previous == null || current == null)
        {
            reason = "missing textures";
            return false;
        }

        var pd = previous.Description;
        var cd = current.Description;
        // The shader hard-codes a 160x90 grid in its loops and UVs, so other sizes are rejected.
        if (pd.Width != 160 || pd.Height != 90 || cd.Width != 160 || cd.Height != 90)
        {
            reason = $"GPU zone analyzer expects 160x90 textures. Prev={pd.Width}x{pd.Height} Curr={cd.Width}x{cd.Height}";
            return false;
        }

        try
        {
            GpuD3D11ShaderExecutor executor = GpuD3D11SharedContext.Instance.Executor;

            using ID3D11ShaderResourceView srvPrev = VorticeD3D11Factory.CreateShaderResourceView(executor.Device, previous);
            using ID3D11ShaderResourceView srvCurr = VorticeD3D11Factory.CreateShaderResourceView(executor.Device, current);
            using ID3D11Texture2D zones = GpuTextureUtils.CreateRenderTargetRgba(executor.Device, ZoneCount, 1);
            using ID3D11RenderTargetView rtvZones = VorticeD3D11Factory.CreateRenderTargetView(executor.Device, zones);
            using ID3D11PixelShader ps = VorticeD3D11Factory.CreatePixelShader(executor.Device, GetBytecode());
            using ID3D11SamplerState sampler = GpuTextureUtils.CreateLinearClampSampler(executor.Device);
            // Views, target, shader and sampler are created for each call and disposed when it
            // ends; only the compiled bytecode is reused.
            using var cache = new GpuD3D11ResourceCache(executor.Device);

            // The previous frame goes to slot 0 and the current frame to slot 1, matching the
            // t0/t1 registers in the HLSL.
            executor.RunFullscreenPass(
                rtvZones,
                ps,
                srvPrev,
                srvCurr,
                sampler,
                constantBuffer: null,
                width: ZoneCount,
                height: 1);

            // The readback gives 4 bytes per zone in RGBA order, 60 bytes in all.
            byte[] pixels = GpuTextureUtils.ReadBackRgbaFromRgbaTexture(executor.Device, executor.Context, cache, zones, ZoneCount, 1);
            sample = BuildSample(timeSeconds, pixels);
            reason = "GPU pixelshader zone reduction complete; CPU readback is 14 RGBA pixels only.";
            return true;
        }
        catch (Exception ex)
        {
            reason = ex.GetType().Name + ": " + ex.Message;
            Log.Warning(ex, "[BEAT_GPU_ZONE_REDUCTION_FALLBACK_V3] Reason={Reason}", reason);
            return false;
        }
    }

    /// <summary>
    /// Red is a zone's motion, green its mean current luma and blue its mean previous luma. Zone 14
    /// is the whole frame, so it comes first and supplies the whole-frame luma; byte 58 is its blue
    /// channel (14*4+2).
    /// </summary>
    private static BeatGpuZoneMotionSample BuildSample(double t, byte[] p)
    {
        // An index past the buffer yields 0 instead of throwing.
        double V(int i) => i < 0 || i * 4 >= p.Length ? 0 : Math.Clamp(p[i * 4] / 255.0, 0, 1);
        double L(int i) => i < 0 || i * 4 + 1 >= p.Length ? 0 : Math.Clamp(p[i * 4 + 1] / 255.0, 0, 1);
        return new BeatGpuZoneMotionSample(
            t,
            V(14), V(0), V(1), V(2), V(3), V(4), V(5), V(6), V(7), V(8), V(9), V(10), V(11), V(12), V(13),
            L(14),
            p.Length >= 60 ? p[58] / 255.0 : 0);
    }

    private static byte[] GetBytecode()
    {
        lock (ShaderGate)
        {
            // ??= assigns only after a successful compile, so a failed compile throws and the next
            // call tries again.
            _bytecode ??= NativeHlslCompiler.CompileSourceToBytes(Hlsl, "BeatGpuZoneMotionAnalyzerV3.inline.hlsl", "main", "ps_4_0");
            return _bytecode;
        }
    }

    /// <summary>
    /// Each pixel loops over the full grid, skips points outside its zone rectangle, and samples
    /// both frames at pixel centres. It sums Rec. 709 luma and the absolute luma difference. The
    /// mean difference is divided by 0.1333333 and saturated: a mean of 0.0667 gives 0.5, and
    /// 0.1333 or more gives 1. Ids outside 0–14 use the whole frame.
    /// </summary>
    private const string Hlsl = """

Texture2D PrevFrame : register(t0);
Texture2D CurrFrame : register(t1);
SamplerState LinearClamp : register(s0);
float Luma(float3 c){ return dot(c, float3(0.2126,0.7152,0.0722)); }
void Zone(int id, out int x0, out int y0, out int w, out int h){
    x0=0; y0=0; w=160; h=90;
    if(id==0){x0=0;y0=0;w=160;h=31;} else if(id==1){x0=0;y0=24;w=160;h=38;} else if(id==2){x0=42;y0=34;w=76;h=30;}
    else if(id==3){x0=34;y0=42;w=92;h=28;} else if(id==4){x0=0;y0=58;w=160;h=32;} else if(id==5){x0=0;y0=70;w=160;h=20;}
    else if(id==6){x0=0;y0=0;w=78;h=90;} else if(id==7){x0=82;y0=0;w=78;h=90;} else if(id==8){x0=20;y0=38;w=60;h=36;}
    else if(id==9){x0=80;y0=38;w=60;h=36;} else if(id==10){x0=0;y0=0;w=78;h=36;} else if(id==11){x0=82;y0=0;w=78;h=36;}
    else if(id==12){x0=0;y0=68;w=78;h=22;} else if(id==13){x0=82;y0=68;w=78;h=22;} else if(id==14){x0=0;y0=0;w=160;h=90;}
}
float4 main(float4 pos : SV_Position) : SV_Target{
    int id=(int)floor(pos.x); int x0,y0,w,h; Zone(id,x0,y0,w,h);
    float sum=0, curr=0, prev=0; int count=0;
    [loop] for(int y=0;y<90;y++){ if(y<y0 || y>=y0+h) continue; [loop] for(int x=0;x<160;x++){ if(x<x0 || x>=x0+w) continue;
        float2 uv=(float2(x+0.5,y+0.5)/float2(160.0,90.0)); float pl=Luma(PrevFrame.SampleLevel(LinearClamp,uv,0).rgb); float cl=Luma(CurrFrame.SampleLevel(LinearClamp,uv,0).rgb);
        sum += abs(cl-pl); curr += cl; prev += pl; count++; }}
    float inv = count>0 ? 1.0/count : 0.0; float diff=saturate((sum*inv)/0.1333333);
    return float4(diff, saturate(curr*inv), saturate(prev*inv), 1.0);
}
""";
}

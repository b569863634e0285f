/*
 * Packs story shader inputs into byte arrays for a GPU constant buffer. Each Build fills a
 * sequential, float-only struct, marshals it into a temporary unmanaged block, copies that block
 * into a new managed array and frees the block in a finally. V1 carries 16 floats (64 bytes); V2
 * carries 24 parameters plus nine layer-contract floats for 40 floats (160 bytes). Field order
 * fixes the byte offsets, so reordering or inserting a field shifts every later value.
 */
using System;
using System.Runtime.InteropServices;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>Builds the 64-byte story constant buffer payload.</summary>
public static class GpuStoryCbV1
{
    /// <summary>
    /// Sequential layout with 4-byte packing puts the 16 floats back to back with no gaps, giving
    /// exactly 64 bytes; Padding fills the sixteenth slot and is always written as 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct Cb
    {
        public float Progress, Intensity, Fade, Seed, Time, ResolutionX, ResolutionY;
        public float ParamA, ParamB, ParamC, ParamD, ParamE, ParamF, ParamG, ParamH;
        public float Padding;
    }

    /// <summary>
    /// Width and height become floats; any of the eight generic parameters left out defaults to 0.
    /// </summary>
    public static byte[] Build(int width, int height, float progress, float intensity, float fade,
                                float seed, float time,
                                float paramA = 0f, float paramB = 0f, float paramC = 0f, float paramD = 0f,
                                float paramE = 0f, float paramF = 0f, float paramG = 0f, float paramH = 0f)
    {
        var s = new Cb
        {
            Progress = progress, Intensity = intensity, Fade = fade, Seed = seed, Time = time,
            ResolutionX = width, ResolutionY = height,
            ParamA = paramA, ParamB = paramB, ParamC = paramC, ParamD = paramD,
            ParamE = paramE, ParamF = paramF, ParamG = paramG, ParamH = paramH,
            Padding = 0f,
        };
        // StructureToPtr gets false because the freshly allocated block holds no earlier structure
        // to release, and the finally frees the block even when a copy throws.
        var size = Marshal.SizeOf<Cb>();
        var bytes = new byte[size];
        var ptr = IntPtr.Zero;
        try
        {
            ptr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(s, ptr, false);
            Marshal.Copy(ptr, bytes, 0, size);
            return bytes;
        }
        finally
        {
            if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
        }
    }
}

/// <summary>
/// Story constant buffer payload with the full parameter set and the layer contract fields.
/// </summary>
public static class GpuStoryCbV2
{
    /// <summary>
    /// Seven frame values, 24 parameters and nine contract fields make 40 floats, 160 bytes, a
    /// multiple of the 16 bytes a Direct3D constant buffer size must be.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct Cb
    {
        public float Progress, Intensity, Fade, Seed, Time, ResolutionX, ResolutionY;
        public float ParamA, ParamB, ParamC, ParamD, ParamE, ParamF, ParamG, ParamH;
        public float ParamI, ParamJ, ParamK, ParamL, ParamM, ParamN, ParamO, ParamP;
        public float ParamQ, ParamR, ParamS, ParamT, ParamU, ParamV, ParamW, ParamX;

        // Layer contract - all floats for HLSL CB alignment.
        public float LayerRole;
        public float LayerBlendMode;
        public float LayerExecutionOrder;
        public float ContractVersion;
        public float LayerFlags;
        public float WindowStartNormalized;
        public float WindowEndNormalized;
        public float LayerIntensityWeight;
        public float Padding;
    }

    /// <summary>
    /// Uses the default contract envelope, so callers without layer data still get the full
    /// 160-byte layout.
    /// </summary>
    public static byte[] Build(int width, int height, float progress, float intensity, float fade,
                                float seed, float time, StoryShaderParamSet p)
        => Build(width, height, progress, intensity, fade, seed, time, p, StoryShaderContractEnvelope.Default);

    public static byte[] Build(int width, int height, float progress, float intensity, float fade,
                                float seed, float time, StoryShaderParamSet p,
                                StoryShaderContractEnvelope contract)
    {
        // Each contract value is stored as a float, and BlendMode is cast to int first, so the
        // shader receives the enum's numeric value.
        var s = new Cb
        {
            Progress = progress,
            Intensity = intensity,
            Fade = fade,
            Seed = seed,
            Time = time,
            ResolutionX = width,
            ResolutionY = height,
            ParamA = p.A,
            ParamB = p.B,
            ParamC = p.C,
            ParamD = p.D,
            ParamE = p.E,
            ParamF = p.F,
            ParamG = p.G,
            ParamH = p.H,
            ParamI = p.I,
            ParamJ = p.J,
            ParamK = p.K,
            ParamL = p.L,
            ParamM = p.M,
            ParamN = p.N,
            ParamO = p.O,
            ParamP = p.P,
            ParamQ = p.Q,
            ParamR = p.R,
            ParamS = p.S,
            ParamT = p.T,
            ParamU = p.U,
            ParamV = p.V,
            ParamW = p.W,
            ParamX = p.X,
            LayerRole = contract.LayerRole,
            LayerBlendMode = (int)contract.BlendMode,
            LayerExecutionOrder = contract.ExecutionOrder,
            ContractVersion = contract.ContractVersion,
            LayerFlags = contract.Flags,
            WindowStartNormalized = contract.WindowStartNormalized,
            WindowEndNormalized = contract.WindowEndNormalized,
            LayerIntensityWeight = contract.IntensityWeight,
            Padding = 0f,
        };
        // Same allocate, marshal, copy and free sequence as V1, sized from this larger struct.
        var size = Marshal.SizeOf<Cb>();
        var bytes = new byte[size];
        var ptr = IntPtr.Zero;
        try
        {
            ptr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(s, ptr, false);
            Marshal.Copy(ptr, bytes, 0, size);
            return bytes;
        }
        finally { if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr); }
    }
}

/*
 * Defines two immutable value types for story shaders: a set of twenty-four float slots named A
 * through X, and an envelope of contract metadata. The parameter set can be built from sixteen
 * values, which leaves the extended slots Q..X at zero, or from all twenty-four. WithExtended
 * copies A..P and replaces only Q..X.
 */
using System;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// Slots are raw floats with no range checks, and their meaning comes from the consumer; the motion
/// bridge, for example, reads Q..X as depth confidence, subject lock, layer separation, signed
/// parallax T/U and three depth levels.
/// </summary>
public readonly struct StoryShaderParamSet
{
    public readonly float A;
    public readonly float B;
    public readonly float C;
    public readonly float D;
    public readonly float E;
    public readonly float F;
    public readonly float G;
    public readonly float H;
    public readonly float I;
    public readonly float J;
    public readonly float K;
    public readonly float L;
    public readonly float M;
    public readonly float N;
    public readonly float O;
    public readonly float P;
    public readonly float Q;
    public readonly float R;
    public readonly float S;
    public readonly float T;
    public readonly float U;
    public readonly float V;
    public readonly float W;
    public readonly float X;

    /// <summary>
    /// Q..X are set to zero here, and the motion bridge treats values at or below 0.001 as absent,
    /// so a set built this way receives its defaults there.
    /// </summary>
    public StoryShaderParamSet(float a, float b, float c, float d, float e, float f, float g, float h, float i, float j, float k, float l, float m, float n, float o, float p)
        : this(a, b, c, d, e, f, g, h, i, j, k, l, m, n, o, p, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f)
    {
    }

    public StoryShaderParamSet(
        float a,
        float b,
        float c,
        float d,
        float e,
        float f,
        float g,
        float h,
        float i,
        float j,
        float k,
        float l,
        float m,
        float n,
        float o,
        float p,
        float q,
        float r,
        float s,
        float t,
        float u,
        float v,
        float w,
        float x)
    {
        A = a;
        B = b;
        C = c;
        D = d;
        E = e;
        F = f;
        G = g;
        H = h;
        I = i;
        J = j;
        K = k;
        L = l;
        M = m;
        N = n;
        O = o;
        P = p;
        Q = q;
        R = r;
        S = s;
        T = t;
        U = u;
        V = v;
        W = w;
        X = x;
    }

    /// <summary>
    /// This returns a new set and leaves the original unchanged, because every field is readonly.
    /// </summary>
    public StoryShaderParamSet WithExtended(
        float q,
        float r,
        float s,
        float t,
        float u,
        float v,
        float w,
        float x)
    {
        return new StoryShaderParamSet(A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, q, r, s, t, u, v, w, x);
    }
}

public readonly struct StoryShaderContractEnvelope
{
    /// <summary>
    /// The default is contract version 1 with Replace blending, the full 0..1 window, weight 1, and
    /// zero role, order and flags; each access builds a fresh value.
    /// </summary>
    public static StoryShaderContractEnvelope Default => new(
        contractVersion: 1,
        blendMode: StoryShaderBlendMode.Replace,
        layerRole: 0f,
        executionOrder: 0f,
        windowStartNormalized: 0f,
        windowEndNormalized: 1f,
        intensityWeight: 1f,
        flags: 0f);

    /// <summary>
    /// Arguments are stored as given, without validation of the window bounds or the weight.
    /// </summary>
    public StoryShaderContractEnvelope(
        int contractVersion,
        StoryShaderBlendMode blendMode,
        float layerRole,
        float executionOrder,
        float windowStartNormalized,
        float windowEndNormalized,
        float intensityWeight,
        float flags)
    {
        ContractVersion = contractVersion;
        BlendMode = blendMode;
        LayerRole = layerRole;
        ExecutionOrder = executionOrder;
        WindowStartNormalized = windowStartNormalized;
        WindowEndNormalized = windowEndNormalized;
        IntensityWeight = intensityWeight;
        Flags = flags;
    }

    public int ContractVersion { get; }

    public StoryShaderBlendMode BlendMode { get; }

    public float LayerRole { get; }

    public float ExecutionOrder { get; }

    public float WindowStartNormalized { get; }

    public float WindowEndNormalized { get; }

    public float IntensityWeight { get; }

    public float Flags { get; }
}
